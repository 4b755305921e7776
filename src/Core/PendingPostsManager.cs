using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BeldaTra.Controls;
using BeldaTra.Utils;
using Newtonsoft.Json;
using BeldaTra.Misc;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using BeldaTra.Interfaces;
using BeldaTra.Analytics;

namespace BeldaTra.Core
{

	/// <summary>
	/// The shared pending posts manager.
	/// </summary>
	public class PendingPostsManager
	{
		/// <summary>
		/// Shared lazily-created instance; creation is not locked, so simultaneous first access can
		/// create two.
		/// </summary>
		private static PendingPostsManager _manager = null;

		public PendingPostsManager ()
		{
		}

		public event ShouldRefreshPendingPostsDelegate ShouldRefreshPendingPosts;

		/// <summary>
		/// Gets the shared manager.
		/// </summary>
		/// <value>The shared manager.</value>
		public static PendingPostsManager MainManager
		{
			get
			{
				if (_manager == null)
				{
					_manager = new PendingPostsManager ();
					return _manager;
				}
				else
					return _manager;
			}
		}

		/// <summary>
		/// Not called anywhere in this class.
		/// </summary>
		private void AppEnteredForeground()
		{
			TrySubmitErrorPosts ();
		}

		/// <summary>
		/// Gets the pending post directory.
		/// </summary>
		/// <value>The pending post directory.</value>
		public String PendingPostDirectory
		{
			get
			{
				return Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "pending_posts");
			}
		}

		/// <summary>
		/// Generates the identifier used for Pending Posts.
		/// </summary>
		/// <returns>The identifier.</returns>
		public string GenerateId()
		{
			// The GUID keeps ids unique; the sortable timestamp suffix, e.g.
			// "..._2024-01-01T09:30:00", contains colons and is used as a folder name.
			return string.Format ("{0}_{1}", Guid.NewGuid ().ToString (), DateTime.Now.ToString ("s"));
		}

		/// <summary>
		/// Determines whether there are pending posts.
		/// </summary>
		/// <returns><c>true</c> if there are pending posts; otherwise, <c>false</c>.</returns>
		public bool HasPendingPosts ()
		{
			if (Directory.Exists (PendingPostDirectory))
			{
				// Counts every subfolder, whether or not it holds a failed post.
				var posts = Directory.GetDirectories (PendingPostDirectory);

				if (posts.Length > 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Tries to submit error posts that failed last attempt.
		/// </summary>
		public void TrySubmitErrorPosts()
		{
			// Runs on a background thread; Directory.GetDirectories throws if the pending folder
			// is missing, which lands in the catch and is logged.
			var thread = new Thread(new ThreadStart(() => {

				Dispatch.MainDispatch.LogInfo ("Trying to submit failed pending posts...");

				try
				{
					List<String> errorPosts = new List<string> ();
					var directories = Directory.GetDirectories (PendingPostDirectory);

					foreach (String directory in directories)
					{
						// Only posts marked failed by FinishedPendingPost are retried; posts still
						// uploading have no error.json.
						if (File.Exists (Path.Combine (directory, "error.json")))
						{
							errorPosts.Add (directory);
						}
					}

					API api = new API ();

					Dispatch.MainDispatch.LogInfo ("Trying to submit " + errorPosts.Count + " posts.");

					foreach (String errorPost in errorPosts)
					{
						var data = File.ReadAllText (Path.Combine (errorPost, "data.json" ));
						var imagePath = Path.Combine (errorPost, "image.txt");
						var imageUrl = File.Exists (imagePath) ? File.ReadAllText (imagePath) : null;
						// The id is the last path segment after '/', which is the folder name used
						// elsewhere as the key.
						var id = errorPost.Remove (0, errorPost.LastIndexOf ('/') + 1);

						// An empty image.txt means no remote image, so the saved photo (if any) is
						// sent to be uploaded.
						if (string.IsNullOrEmpty (imageUrl))
						{
							imageUrl = File.Exists (Path.Combine (errorPost, "post_image.jpg")) ? Path.Combine (errorPost, "post_image.jpg") : null;
						}

						Dispatch.MainDispatch.LogInfo ("Submitting Pending Post...");
						api.SendPostJSON (data, id, imageUrl);
					}
				} catch
				{
					Dispatch.MainDispatch.LogError("Failed to submit failed pending posts.");
				}

			}));
			thread.Start ();
		}

		/// <summary>
		/// Finisheds the pending post.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="successful">If set to <c>true</c> successful.</param>
		public void FinishedPendingPost(string id, bool successful)
		{
			if (successful)
			{
				// Deletes every file, then the folder; Directory.Delete without recursion fails if
				// a subfolder remains.
				var files = Directory.GetFiles (Path.Combine (PendingPostDirectory, id), "*", SearchOption.AllDirectories);

				foreach (String file in files)
				{
					// GetFiles returns full paths, so Path.Combine yields the file path itself.
					var removePath = Path.Combine (PendingPostDirectory, id, file);
					File.Delete (removePath);
				}

				Directory.Delete (Path.Combine (PendingPostDirectory, id));
				Dispatch.MainDispatch.LogInfo ("Uploaded Pending Post Successfully. Deleted Local copy.");

				if(ShouldRefreshPendingPosts != null)
				{
					ShouldRefreshPendingPosts.Invoke();
				}
			}
			else
			{
				// Marks the post for retry by TrySubmitErrorPosts.
				File.WriteAllText (Path.Combine (PendingPostDirectory, id, "error.json"), "{error:true}");
			}
		}

		/// <summary>
		/// Gets the pending posts.
		/// </summary>
		/// <returns>The pending posts.</returns>
		public List<TableViewItem> GetPendingPosts()
		{
			// Returns null, not an empty list, when the pending folder has never been created.
			if (Directory.Exists (PendingPostDirectory))
			{
				var posts = new List<TableViewItem> ();
				var directories = Directory.EnumerateDirectories (PendingPostDirectory);

				foreach (String directory in directories)
				{
					var id = directory.Remove (0, directory.LastIndexOf ('/') + 1);
					var item = new TableViewItem ();
					// A folder without data.json, or with an empty "details" array, throws and
					// ends the whole listing.
					var data = File.ReadAllText (Path.Combine (PendingPostDirectory, id, "data.json"));
					var dataJson = JObject.Parse (data);

					item.Detail = string.Format ("{0}", dataJson ["publish_date_readable"].ToString ());
					var details = JArray.Parse (dataJson ["details"].ToString ());

					item.Title = details [0] ["message"].ToString ();

					// A non-empty remote URL in image.txt wins over a local post_image.jpg.
					if (File.Exists (Path.Combine (PendingPostDirectory, id, "image.txt")))
					{
						var remoteUrl = File.ReadAllText (Path.Combine (PendingPostDirectory, id, "image.txt"));

						if (!string.IsNullOrEmpty (remoteUrl))
						{
							item.ImageUrl = remoteUrl;
						}
						else if (File.Exists (Path.Combine (PendingPostDirectory, id, "post_image.jpg")))
						{
							item.ImageUrl = "file://" + Path.Combine (PendingPostDirectory, id, "post_image.jpg");
						}
					}
					else if (File.Exists (Path.Combine (PendingPostDirectory, id, "post_image.jpg")))
					{
						item.ImageUrl = "file://" + Path.Combine (PendingPostDirectory, id, "post_image.jpg");
					}

					// Storage carries the folder id so a row can be matched back to its post.
					item.Storage = id.ToString ();

					posts.Add (item);
				}

				return posts;
			}
			return null;
		}

		/// <summary>
		/// Prepares the cache directory for pending posts.
		/// </summary>
		/// <param name="id">Identifier.</param>
		public void PrepareDirectory(string id)
		{
			var path = Path.Combine (MainManager.PendingPostDirectory, id);

			if (!Directory.Exists (path))
			{
				Directory.CreateDirectory (path);
			}
		}

		/// <summary>
		/// The posts waiting in the pending folder.
		/// </summary>
		public List<PendingPost> Posts
		{
			get
			{
				if (!Directory.Exists (PendingPostDirectory))
					return new List<PendingPost> ();
				return Directory.GetDirectories (PendingPostDirectory).Select (d => new PendingPost { PostId = Path.GetFileName (d) }).ToList ();
			}
		}

		/// <summary>
		/// The submission JSON of a post: the /post fields (one details entry per active tab, its
		/// own text or else the master text), the pending id, the master text and the image.
		/// </summary>
		public static string CreatePendingPostJson(string pendingId, string message, DateTime postDate, List<string> platformMessages, byte[] image, List<TabImageButton> activeButtons, string imageFileName, string editPostId = null)
		{
			var details = new PostDetails ();
			foreach (var button in activeButtons)
			{
				string text = string.IsNullOrEmpty (platformMessages [button.PlatformMessageIndex]) ? platformMessages [0] : platformMessages [button.PlatformMessageIndex];
				details.PostData.Add (new PostData (button.Account.PlatformID, button.Account.Username, button.Account.Platform, text.Replace (Environment.NewLine, "\\n"), imageFileName ?? string.Empty));
			}
			var post = JObject.Parse (new PostObject (details.JsonEncode (), postDate.ToString ("F"), Utilities.GetTime (postDate).ToString (), pendingId).JsonEncode ());
			post ["message"] = message;
			post ["image_file_name"] = imageFileName;
			post ["image_data"] = image == null ? null : Convert.ToBase64String (image);
			// An edited upcoming post names the post it replaces.
			if (editPostId != null)
				post ["edit_post_id"] = editPostId;
			return post.ToString (Formatting.None);
		}

		/// <summary>
		/// Queues a post that could not be sent now, with each tab's text (platformMessages); it is
		/// marked failed, so TrySubmitErrorPosts sends it to /post on the next resume.
		/// </summary>
		public Task AddPendingPost(string id, DateTime postDate, string message, List<string> platformMessages, string imageUrl, byte[] image, List<TabImageButton> activeButtons, string imageFileName)
		{
			return Task.Run (() => {
				PrepareDirectory (id);
				// The details are kept as an array, whose entries SendPostJSON gives the uploaded
				// photo's address on the retry.
				var post = JObject.Parse (CreatePendingPostJson (id, message, postDate, platformMessages, null, activeButtons, imageFileName));
				post ["details"] = JArray.Parse ((string)post ["details"]);
				File.WriteAllText (Path.Combine (PendingPostDirectory, id, "data.json"), post.ToString (Formatting.None));
				File.WriteAllText (Path.Combine (PendingPostDirectory, id, "image.txt"), imageUrl);
				if (image != null)
					File.WriteAllBytes (Path.Combine (PendingPostDirectory, id, "post_image.jpg"), image);
				FinishedPendingPost (id, false);
			});
		}

		/// <summary>
		/// Sends a post again and drops its local copy once the server has it.
		/// </summary>
		public async Task SavePendingPost(string json)
		{
			var response = await PendingPostSubmitter.SubmitPostAsync (new Uri (App.MainEndpointUrl + "/api/post/submit"), json);
			var message = response.GetResponseHeader ("Response-Message");
			response.Close ();
			var id = JObject.Parse (json) ["post_id"].ToString ();
			if (message == "pending post received" && Directory.Exists (Path.Combine (PendingPostDirectory, id)))
				FinishedPendingPost (id, true);
		}

		/// <summary>
		/// Drops the local copy; remote also deletes the post on the server.
		/// </summary>
		public Task DeletePendingPost(string id, bool remote)
		{
			return Task.Run (() => {
				if (Directory.Exists (Path.Combine (PendingPostDirectory, id)))
					FinishedPendingPost (id, true);
				if (remote)
					new API ().DeletePost (id);
			});
		}

		/// <summary>
		/// Adds the post to the pending cache queue.
		/// </summary>
		/// <param name="json">Json.</param>
		/// <param name="id">Identifier.</param>
		/// <param name="imageUrl">Image URL.</param>
		public void AddPendingPost(string json, string id, string imageUrl = null)
		{
			Dispatch.MainDispatch.LogInfo ("Adding Post to Pending...");

			// Files are written on a background thread, so the post may not be on disk yet when
			// this returns.
			var thread = new Thread(new ThreadStart(() => {
				try
				{
					if(!Directory.Exists(PendingPostDirectory))
					{
						Directory.CreateDirectory(PendingPostDirectory);
					}

					if(!Directory.Exists(Path.Combine(PendingPostDirectory, id)))
					{
						Directory.CreateDirectory(Path.Combine(PendingPostDirectory, id));
					}

					Console.WriteLine(Path.Combine(PendingPostDirectory, id));

					File.WriteAllText(Path.Combine(PendingPostDirectory, id, "data.json"), json);

					// Only a non-null URL writes image.txt; an empty string still writes an empty
					// file.
					if(imageUrl != null)
					{
						File.WriteAllText (Path.Combine (PendingPostDirectory, id, "image.txt"), imageUrl);
					}

					Dispatch.MainDispatch.LogInfo("Added Pending Post Successfully.");
				} catch (Exception e)
				{
					Dispatch.MainDispatch.LogError("Failed to add Pending Post with Exception: " + e.ToString());
				}
			}));
			thread.Start ();
		}
	}

	/// <summary>
	/// A post in the pending folder, named by its pending id.
	/// </summary>
	public class PendingPost
	{
		public string PostId { get; set; }
	}
}
