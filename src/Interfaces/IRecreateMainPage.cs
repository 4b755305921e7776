/*
 * Contract for reloading the main page, either plainly or with a storytelling message and image
 * and a post tutorial flag that defaults to false.
 */
using BeldaTra.Pages;
using BeldaTra.Core;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	public interface IRecreateMainPage
	{
		void ReloadMainPage();
		void ReloadMainPage(string storytellingmessage, ImageSource storytellingImage, bool showPostTut = false);
	}
}
