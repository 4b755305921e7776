using System;
using System.Net;

namespace BeldaTra.Core
{
	/// <summary>
	/// Puts a post's image into the image bucket under its file name, where the post's details
	/// name it.
	/// </summary>
	public static class S3BucketWriter
	{
		/// <summary>
		/// committed gets whether the bucket took the image; failed runs when there is no image to
		/// hand to the bucket.
		/// </summary>
		public static void WriteImageToBucket (string fileName, byte[] image, Action<bool> committed, Action failed)
		{
			if (image == null || image.Length == 0) {
				failed ();
				return;
			}
			try {
				using (var client = new WebClient ()) {
					client.Headers [HttpRequestHeader.ContentType] = "image/jpeg";
					client.UploadData (new API ().ApiHost + "/uploads/" + Uri.EscapeDataString (fileName), "PUT", image);
				}
			} catch (WebException) {
				committed (false);
				return;
			}
			committed (true);
		}
	}
}
