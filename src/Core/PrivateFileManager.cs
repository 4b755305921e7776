using System;
using System.IO;
using Xamarin.Forms;
using BeldaTra.Interfaces;

namespace BeldaTra.Core
{
	/// <summary>
	/// Keeps a copy of a post that could not be sent in the app's private documents, named by its
	/// publish time.
	/// </summary>
	public static class PrivateFileManager
	{
		public static void SavePostToLocalStorage (byte[] image, DateTime publishDate, string json)
		{
			string folder = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "saved_posts");
			Directory.CreateDirectory (folder);
			string name = Path.Combine (folder, publishDate.ToString ("yyyyMMddHHmmss"));
			File.WriteAllText (name + ".json", json);
			if (image != null)
				File.WriteAllBytes (name + ".jpg", image);
		}
	}
}
