using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace BeldaTra.Core
{
	/// <summary>
	/// Sends a pending post's JSON to the submission endpoint in the user's name and hands back the
	/// response, whose Response-Message header says what happened to the post.
	/// </summary>
	public static class PendingPostSubmitter
	{
		/// <summary>
		/// Pending ids whose image upload is still running.
		/// </summary>
		public static ICollection<string> IsUploadingToS3 = new HashSet<string> ();

		public static async Task<HttpWebResponse> SubmitPostAsync (Uri endpoint, string json)
		{
			var request = (HttpWebRequest)WebRequest.Create (endpoint + "?" + new API ().QueryStringAuth);
			request.ContentType = "application/json";
			request.Method = "POST";
			using (var writer = new StreamWriter (await request.GetRequestStreamAsync ())) {
				writer.Write (json);
			}
			try {
				return (HttpWebResponse)await request.GetResponseAsync ();
			} catch (WebException e) when (e.Response != null) {
				// A refused post still answers with its status and Response-Message.
				return (HttpWebResponse)e.Response;
			}
		}
	}
}
