using System;
using System.IO;
using Xamarin.Forms;
using BeldaTra.Interfaces;

namespace BeldaTra.Core
{
	/// <summary>
	/// Puts a post's image into the image bucket through the API's image upload.
	/// </summary>
	public static class S3BucketWriter
	{
		/// <summary>
		/// committed gets whether the bucket took the image; failed runs when the image could not
		/// be handed to the bucket at all.
		/// </summary>
		public static void WriteImageToBucket (string fileName, byte[] image, Action<bool> committed, Action failed)
		{
			string path;
			try {
				path = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), fileName);
				File.WriteAllBytes (path, image);
			} catch (Exception) {
				failed ();
				return;
			}
			string url = new API ().UploadImageSync (path);
			File.Delete (path);
			committed (!string.IsNullOrEmpty (url));
		}
	}
}
