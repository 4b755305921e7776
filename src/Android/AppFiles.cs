/*
 * Holds two static Java file handles that any code can set and read.
 */
using BeldaTra.Core;
using BeldaTra.Misc;
using BeldaTra.Interfaces;
using Xamarin.Forms;
using System.IO;

using Xamarin.Auth;


namespace BeldaTra.Android
{
	public static class AppFiles
	{
		public static Java.IO.File _file;
		public static Java.IO.File _dir;
	}
}
