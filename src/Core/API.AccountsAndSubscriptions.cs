/*
 * Keeps a list of saved usernames and hashed passwords in an encrypted file in the documents
 * folder, and wraps backend calls for news subscriptions, social account removal, Facebook
 * comments and likes, and Twitter listening keywords. The account-store methods each read the
 * whole file, decrypt it with StringCipher.DefaultPassword and parse a JSON array; when they
 * change the list, they rewrite the whole file. Each backend request is built from ApiHost plus
 * QueryStringAuth, and apart from the listening-keyword list each reply is judged by an "ok" flag
 * in its JSON. Most network methods queue their work on the thread pool and report through events,
 * passing false or null on failure; SaveListeningKeyword and RemoveListeningKeyword run on the
 * caller's thread. Fetched or updated subscriptions are cached in news_subscriptions_local.json,
 * and listening keywords are kept in local storage under TWITTER_KEYWORD_TERMS.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Collections.Generic;

using Xamarin.Forms;

using Parse;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using RestSharp;

using BeldaTra.Interfaces;
using BeldaTra.Misc;
using BeldaTra.Utils;

using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Core
{
	/// <summary>
	/// API Wrapper. This wraps all calls to the backend API.
	/// </summary>
	public partial class API
	{
		/// <summary>
		/// Adds a username and hashed-password pair to the encrypted account store. Returns true
		/// only when an entry was appended to an existing store. A duplicate username leaves the
		/// file untouched and returns false, and creating the file with its first entry also
		/// returns false. Decrypt or parse failures are not caught here and reach the caller.
		/// </summary>
		public bool SaveAccountLocally (string username, string hashedPassword)
		{
			string account_store_path = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "saved_accounts.likeable");

			if (File.Exists (account_store_path)) {
				string encryptedJsonData = string.Empty;
				using (StreamReader file = File.OpenText(account_store_path)) {
					encryptedJsonData = file.ReadToEnd ();
				}
				// The file holds one encrypted string, which after decryption must be a JSON array
				// of objects with "username" and "password" keys, the shape every reader in this
				// file expects.
				string jsonData = StringCipher.Decrypt (encryptedJsonData, StringCipher.DefaultPassword);
				JArray arr = JArray.Parse (jsonData);

				var newJObject = new JObject ();
				newJObject.Add ("username", username);
				newJObject.Add ("password", hashedPassword);

				// The new entry is written only when no entry has this username, and the file is
				// then rewritten in full.
				if (!arr.Any (t => t ["username"].ToString () == username)) {
					arr.Add (newJObject);
					string newJsonData = arr.ToString ();
					string newEncrypedJsonData = StringCipher.Encrypt (newJsonData, StringCipher.DefaultPassword);

					using (StreamWriter file = File.CreateText(account_store_path)) {
						file.Write (newEncrypedJsonData);
					}

					MainDispatch.LogInfo ("Appended and saved account store.");
					return true;
				} else {
					MainDispatch.LogInfo ("Did not alter account store. An entry with that username alread exists.");
					return false;
				}

			} else {
				// The readers in this file look up "username" and "password", so the names
				// StoredAccount serializes to must match those keys for this first entry to be
				// found later.
				var account = new StoredAccount{ Username = username, HashedPassword = hashedPassword };
				string newJsonData = JsonConvert.SerializeObject (new StoredAccount[] { account });
				string newEncrypedJsonData = StringCipher.Encrypt (newJsonData, StringCipher.DefaultPassword);

				using (StreamWriter file = File.CreateText(account_store_path)) {
					file.Write (newEncrypedJsonData);
				}
				MainDispatch.LogInfo ("Created and saved account store.");
				return false;
			}
		}
		/// <summary>
		/// Removes every entry whose username equals the account's, then re-encrypts and rewrites
		/// the store. Does nothing when the file is missing, and uses only the argument's Username.
		/// </summary>
		public void RemoveStoredAccount (StoredAccount account)
		{
			string account_store_path = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "saved_accounts.likeable");

			if (File.Exists (account_store_path)) {
				string encryptedJsonData = string.Empty;
				using (StreamReader file = File.OpenText(account_store_path)) {
					encryptedJsonData = file.ReadToEnd ();
				}
				string jsonData = StringCipher.Decrypt (encryptedJsonData, StringCipher.DefaultPassword);
				JArray arr = JArray.Parse (jsonData);
				// This substring test over the whole serialized array only decides whether to
				// rewrite; the exact comparison below decides which entries survive. Example:
				// removing "ann" when only "anna" is stored passes this test, and the file is
				// rewritten with "anna" kept.
				if (arr.ToString ().Contains(account.Username)) {
					// Surviving entries are rebuilt as StoredAccount objects, so only their
					// username and password are carried into the rewritten file.
					List<StoredAccount> list = new List<StoredAccount> ();
					foreach (JToken token in arr) {
						if (token ["username"].ToString () != account.Username) {
							list.Add (new StoredAccount { Username = token ["username"].ToString (), HashedPassword = token ["password"].ToString () });
						}
					}
					string newJsonData = JsonConvert.SerializeObject (list.ToArray ());
					string newEncrypedJsonData = StringCipher.Encrypt (newJsonData, StringCipher.DefaultPassword);

					using (StreamWriter file = File.CreateText(account_store_path)) {
						file.Write (newEncrypedJsonData);
					}
					MainDispatch.LogInfo ("Removed entry and saved account store.");
				} else {
					MainDispatch.LogInfo ("Did not alter account store. No entry with that username exists.");
				}

			}
		}
		/// <summary>
		/// Returns null when no store file exists and an empty list when the stored array is empty,
		/// so callers must handle both. Each entry needs both keys, because a missing one makes
		/// ToString throw on null, and nothing here catches that.
		/// </summary>
		public List<StoredAccount> GetStoredAccounts ()
		{
			string account_store_path = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "saved_accounts.likeable");

			if (File.Exists (account_store_path)) {
				List<StoredAccount> list = new List<StoredAccount>();
				string encryptedJsonData = string.Empty;
				using (StreamReader file = File.OpenText(account_store_path)) {
					encryptedJsonData = file.ReadToEnd ();
				}
				string jsonData = StringCipher.Decrypt (encryptedJsonData, StringCipher.DefaultPassword);
				JArray arr = JArray.Parse (jsonData);
				foreach (JToken token in arr) {
					StoredAccount account = new StoredAccount ();
					account.Username = token ["username"].ToString ();
					account.HashedPassword = token ["password"].ToString ();
					list.Add (account);
				}
				return list;
			}
			return null;
		}

		/// <summary>
		/// Requests all_subscriptions.json on a thread-pool worker, so GotSubscriptionTags runs off
		/// the UI thread. The handler gets (false, null) when the server answers "ok": false, or
		/// when the download or parse throws; a missing "ok" key also throws and ends in the catch.
		/// </summary>
		public void GetNewsTagSubscriptions ()
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				try {

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/all_subscriptions.json?onlynames=1&{1}", baseUrl, QueryStringAuth);

					using (var client = new WebClient()) {
						string data = client.DownloadString(url);
						JObject response = JObject.Parse(data);
						// With no handler attached, the response is still downloaded and parsed,
						// but nothing is reported.
						if (GotSubscriptionTags != null) {
							if(response["ok"].ToObject<bool>()) {
								GotSubscriptionTags(true, response["subscriptions"].ToObject<JArray>());
							} else {
								GotSubscriptionTags(false, null);
							}
						}
					}

				} catch (Exception e) {
					MainDispatch.LogError ("Failed to get news subscriptions. Exception: " + e.ToString ());
					if (GotSubscriptionTags != null) {
						GotSubscriptionTags (false, null);
					}
				}
			}));
		}
		/// <summary>
		/// Works like GetNewsTagSubscriptions but for the user's own subscriptions. On success it
		/// also writes them to news_subscriptions_local.json, the same cache
		/// SetNewsTagSubscriptions updates.
		/// </summary>
		public void GetMyNewsSubscriptions ()
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				try {

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/my_subscriptions.json?{1}", baseUrl, QueryStringAuth);

					using (var client = new WebClient()) {
						string data = client.DownloadString(url);
						JObject response = JObject.Parse(data);
						if (GotMySubscriptions != null) {
							if(response["ok"].ToObject<bool>()) {
								// The cache write sits inside the handler check, so the file is
								// refreshed only when GotMySubscriptions has a subscriber. An
								// exception thrown by the handler falls into the catch below,
								// which calls the handler again with (false, null).
								string jsonPath = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "news_subscriptions_local.json");
								File.WriteAllText (jsonPath, response["subscriptions"].ToObject<JArray>().ToString());
								if (GotMySubscriptions != null) {
									GotMySubscriptions (true, response["subscriptions"].ToObject<JArray>());
								}
							} else {
								if (GotMySubscriptions != null) {
									GotMySubscriptions (false, null);
								}
							}
						}
					}

				} catch (Exception e) {
					MainDispatch.LogError ("Failed to get my news subscriptions. Exception: " + e.ToString ());
					if (GotMySubscriptions != null) {
						GotMySubscriptions (false, null);
					}
				}
			}));
		}
		/// <summary>
		/// On a thread-pool worker, replaces the user's subscriptions with the given tags through a
		/// PUT whose JSON body is {"subscriptions": tags}. On success the list returned by the
		/// server, not the argument, is cached locally and passed to SetNewsSubscriptions; failures
		/// pass null.
		/// </summary>
		public void SetNewsTagSubscriptions (JArray tags)
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				MainDispatch.LogInfo ("Setting news tag subscriptions...");
				DependencyService.Get<INetworkIndicator> ().Show ();
				try {

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/update_subscriptions?{1}", baseUrl, QueryStringAuth);

					var httpRequest = (HttpWebRequest)WebRequest.Create (url);
					httpRequest.ContentType = "application/json";
					httpRequest.Method = "PUT";

					var bodyJson = new JObject ();
					bodyJson.Add ("subscriptions", tags);

					// The body must be fully written and the stream closed before GetResponse
					// sends the request. A non-success HTTP status makes GetResponse throw a
					// WebException, which the catch turns into a null report.
					using (var writer = new StreamWriter (httpRequest.GetRequestStream ())) {
						string json = bodyJson.ToString ();
						writer.Write (json);
						writer.Flush ();
						writer.Close();
					}

					var httpResponse = (HttpWebResponse)httpRequest.GetResponse ();
					string jsonData = null;
					using (var streamReader = new StreamReader (httpResponse.GetResponseStream ())) {
						jsonData = streamReader.ReadToEnd ();
					}
					JObject data = JObject.Parse (jsonData);
					if (data ["ok"].ToObject<bool> ()) {
						MainDispatch.LogInfo ("Set news subscriptions successfully.");
						JArray tgs = data["subscriptions"].ToObject<JArray>();
						string jsonPath = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "news_subscriptions_local.json");
						File.WriteAllText (jsonPath, tgs.ToString());
						if (SetNewsSubscriptions != null) {
							SetNewsSubscriptions (tgs);
						}
					} else {
						MainDispatch.LogError ("Failed to set news subscriptions.");
						if (SetNewsSubscriptions != null) {
							SetNewsSubscriptions (null);
						}
					}

				} catch (Exception e) {
					DependencyService.Get<INetworkIndicator> ().Hide();
					MainDispatch.LogError ("Failed to set news tags. Exception: " + e.ToString ());
					if (SetNewsSubscriptions != null) {
						SetNewsSubscriptions (null);
					}
				}
			}));
		}

		/// <summary>
		/// Asks the backend to delete the account identified by its Platform and PlatformID, which
		/// go into the query string unencoded. On success, GetSelectedSocialAccounts_Sync runs on
		/// this same worker before RemovedSocialAccount fires, so the handler runs only after that
		/// call has returned. The handler gets the server's "ok" value, or false on an exception.
		/// </summary>
		public void RemoveSocialAccount (SocialAccount account)
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				MainDispatch.LogInfo ("Removing Social Account...");
				DependencyService.Get<INetworkIndicator> ().Show ();
				try {

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/delete_social_account?{1}&platform={2}&platform_id={3}", baseUrl, QueryStringAuth, account.Platform, account.PlatformID);

					var httpRequest = (HttpWebRequest)WebRequest.Create (url);
					httpRequest.ContentType = "application/json";
					httpRequest.Method = "GET";

					var httpResponse = (HttpWebResponse)httpRequest.GetResponse ();
					using (var streamReader = new StreamReader (httpResponse.GetResponseStream ())) {
						string jsonData = streamReader.ReadToEnd ();
						JObject data = JObject.Parse (jsonData);
						if (!data ["ok"].ToObject<bool> ()) {
							MainDispatch.LogError ("Failed to Remove Social Account. Response: " + jsonData);
						} else {
							MainDispatch.LogInfo ("Removed Social Account Successfully.");
							this.GetSelectedSocialAccounts_Sync();
						}
						DependencyService.Get<INetworkIndicator> ().Hide();
						if (RemovedSocialAccount != null) {
							RemovedSocialAccount(data ["ok"].ToObject<bool>());
						}
					}

				} catch (Exception e) {
					DependencyService.Get<INetworkIndicator> ().Hide();
					MainDispatch.LogError ("Failed to Remove Social Account. Exception: " + e.ToString ());
					if (RemovedSocialAccount != null) {
						RemovedSocialAccount(false);
					}
				}
			}));
		}
		/// <summary>
		/// Only the comment text is URL-encoded; postId and sourceId go into the query as given, so
		/// they must already be URL-safe. The handler fires with the "ok" value before the result
		/// is logged.
		/// </summary>
		public void CommentFacebookPost (string postId, string comment, string sourceId)
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				MainDispatch.LogInfo ("Commenting on Facebook Post...");
				DependencyService.Get<INetworkIndicator> ().Show ();
				try {

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/facebook_comment?{1}&id={2}&message={3}&source_id={4}", baseUrl, QueryStringAuth, postId, HttpUtility.UrlEncode(comment), sourceId);

					var httpRequest = (HttpWebRequest)WebRequest.Create (url);
					httpRequest.ContentType = "application/json";
					httpRequest.Method = "GET";

					var httpResponse = (HttpWebResponse)httpRequest.GetResponse ();
					using (var streamReader = new StreamReader (httpResponse.GetResponseStream ())) {
						string jsonData = streamReader.ReadToEnd ();
						JObject data = JObject.Parse (jsonData);
						DependencyService.Get<INetworkIndicator> ().Hide();
						if (CommentedOnFacebookPost != null) {
							CommentedOnFacebookPost (data ["ok"].ToObject<bool> ());
						}
						if (!data ["ok"].ToObject<bool> ()) {
							MainDispatch.LogError ("Failed to Comment on Facebook Post. Response: " + jsonData);
						} else {
							MainDispatch.LogInfo ("Commented on Facebook Post Successfully.");
						}
					}

				} catch (Exception e) {
					DependencyService.Get<INetworkIndicator> ().Hide();
					MainDispatch.LogError ("Failed to Like Facebook Post. Exception: " + e.ToString ());
					if (CommentedOnFacebookPost != null) {
						CommentedOnFacebookPost(false);
					}
				}
			}));
		}
		/// <summary>
		/// The unlike flag picks facebook_unlike instead of facebook_like with identical
		/// parameters. Both directions report through LikedFacebookPost with only a bool, so a
		/// handler must track for itself which action it started.
		/// </summary>
		public void LikeFacebookPost (string postId, string sourceId, bool unlike = false)
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				if(!unlike) {
					MainDispatch.LogInfo ("'Likeing' Facebook Post...");
				} else {
					MainDispatch.LogInfo ("'Unlikeing' Facebook Post...");
				}
				DependencyService.Get<INetworkIndicator> ().Show ();
				try {

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/facebook_like?{1}&id={2}&source_id={3}", baseUrl, QueryStringAuth, postId, sourceId);
					if(unlike) {
						url = string.Format ("{0}/facebook_unlike?{1}&id={2}&source_id={3}", baseUrl, QueryStringAuth, postId, sourceId);
					}

					var httpRequest = (HttpWebRequest)WebRequest.Create (url);
					httpRequest.ContentType = "application/json";
					httpRequest.Method = "GET";

					var httpResponse = (HttpWebResponse)httpRequest.GetResponse ();
					using (var streamReader = new StreamReader (httpResponse.GetResponseStream ())) {
						string jsonData = streamReader.ReadToEnd ();
						JObject data = JObject.Parse (jsonData);
						DependencyService.Get<INetworkIndicator> ().Hide();
						if (LikedFacebookPost != null) {
							LikedFacebookPost (data ["ok"].ToObject<bool> ());
						}
						if (!data ["ok"].ToObject<bool> ()) {
							if(!unlike) {
								MainDispatch.LogError ("Failed to Like Facebook Post. Response: " + jsonData);
							} else {
								MainDispatch.LogError ("Failed to Unlike Facebook Post. Response: " + jsonData);
							}
						} else {
							if(!unlike) {
								MainDispatch.LogInfo ("Liked Facebook Post Successfully.");
							} else {
								MainDispatch.LogInfo ("Unliked Facebook Post Successfully.");
							}
						}
					}

				} catch (Exception e) {
					DependencyService.Get<INetworkIndicator> ().Hide();
					MainDispatch.LogError ("Failed to Like Facebook Post. Exception: " + e.ToString ());
					if (LikedFacebookPost != null) {
						LikedFacebookPost(false);
					}
				}
			}));
		}

		/// <summary>
		/// Forwards to GetTwitterListeningData with its flag set to true.
		/// </summary>
		public void GetTwitterKeywordListeningData ()
		{
			GetTwitterListeningData (true);
		}
		/// <summary>
		/// Unlike the queued calls above, this runs on the caller's thread and blocks until
		/// RestSharp's Execute returns. The body is serialized as JSON {"platform": "Twitter",
		/// "query": keyword}. SavedListeningKeyword receives the "ok" value, or false on any
		/// exception.
		/// </summary>
		public void SaveListeningKeyword (string keyword)
		{
			try {
				MainDispatch.LogInfo ("Saving Listening Keyword...");
				DependencyService.Get<INetworkIndicator> ().Show ();

				string baseHost = ApiHost;
				var client = new RestClient (baseHost);
				var request = new RestRequest (string.Format ("/set_listening_query?{0}", QueryStringAuth), RestSharp.Method.POST);
				request.RequestFormat = DataFormat.Json;
				request.AddBody (new { platform = "Twitter", query = keyword });
				var result = (RestResponse)client.Execute (request);
				// If Content is empty or is not a JSON object, JObject.Parse throws and the catch
				// reports false.
				JObject data = JObject.Parse (result.Content);
				DependencyService.Get<INetworkIndicator> ().Hide();
				if (data ["ok"].ToObject<bool> ()) {
					MainDispatch.LogInfo ("Saved Listening Query.");
				} else {
					MainDispatch.LogError ("Failed to Save Listening Query. Response: " + result.Content);
				}
				if (SavedListeningKeyword != null) {
					SavedListeningKeyword (data ["ok"].ToObject<bool> ());
				}
			} catch (Exception e) {
				DependencyService.Get<INetworkIndicator> ().Hide();
				MainDispatch.LogError ("Failed to Save Listening Query with Exception: " + e.ToString ());
				if (SavedListeningKeyword != null) {
					SavedListeningKeyword (false);
				}
			}
		}
		/// <summary>
		/// Uses the same set_listening_query endpoint as SaveListeningKeyword, but the body carries
		/// the keyword's Id as query_id and "delete": true instead of the query text. It also
		/// blocks the caller's thread.
		/// </summary>
		public void RemoveListeningKeyword (TwitterKeyword keyword)
		{
			try {
				MainDispatch.LogInfo ("Removing Listening Keyword...");
				DependencyService.Get<INetworkIndicator> ().Show ();

				string baseHost = ApiHost;
				var client = new RestClient (baseHost);
				var request = new RestRequest (string.Format ("/set_listening_query?{0}", QueryStringAuth), RestSharp.Method.POST);
				request.RequestFormat = DataFormat.Json;
				// The @ only marks an identifier, so the anonymous property is serialized as
				// "delete".
				request.AddBody (new { platform = "Twitter", query_id = keyword.Id, @delete = true });
				var result = (RestResponse)client.Execute(request);
				JObject data = JObject.Parse (result.Content);
				DependencyService.Get<INetworkIndicator> ().Hide();
				if (data ["ok"].ToObject<bool> ()) {
					MainDispatch.LogInfo ("Removed Listening Query.");
				} else {
					MainDispatch.LogError ("Failed to Remove Listening Query. Response: " + result.Content);
				}
				if (RemovedListeningKeyword != null) {
					RemovedListeningKeyword (data ["ok"].ToObject<bool> ());
				}
			} catch (Exception e) {
				DependencyService.Get<INetworkIndicator> ().Hide();
				MainDispatch.LogError ("Failed to Remove Listening Query with Exception: " + e.ToString ());
				if (RemovedListeningKeyword != null) {
					RemovedListeningKeyword (false);
				}
			}
		}
		/// <summary>
		/// Loads listening queries on a thread-pool worker. The response must be a top-level JSON
		/// array; otherwise JArray.Parse throws and the handler gets null. Handlers therefore see
		/// null for a failure and an empty array when no keywords exist.
		/// </summary>
		public void GetListeingKeywords ()
		{
			ThreadPool.QueueUserWorkItem (new WaitCallback ((a) => {
				try {

					MainDispatch.LogInfo ("Getting Listeing Keywords...");

					string baseUrl = ApiHost;
					string url = string.Format ("{0}/listening_queries.json?{1}", baseUrl, QueryStringAuth);

					List<TwitterKeyword> keywords = new List<TwitterKeyword> ();

					JArray data = null;
					using (var client = new WebClient()) {
						string jsonData = client.DownloadString(url);
						 data = JArray.Parse (jsonData);
					}
					// An empty list returns early, after saving it as TWITTER_KEYWORD_TERMS, so the
					// keyword feed reports "no keywords" instead of searching the previous terms.
					if (data.Count == 0) {
						DependencyService.Get<ILocalStorage>().SaveString(data.ToString(), "TWITTER_KEYWORD_TERMS");
						MainDispatch.LogInfo ("Got Listening Keywords. No Keywords have been added yet.");
						if (GotListeingKeywords != null) {
							GotListeingKeywords (new TwitterKeyword[] { });
						}
						return;
					}
					// Entries without "query" are left out of the handler's list but stay in the
					// raw array saved below. An entry with "query" but no "id" throws on ToString,
					// and the whole call then reports null.
					foreach (JToken token in data) {
						if(token["query"] != null) {
							keywords.Add (new TwitterKeyword (token["query"].ToString(), token["id"].ToString()));
						}
					}

					// The raw server array, not the filtered keyword list, is what gets stored
					// under TWITTER_KEYWORD_TERMS.
					DependencyService.Get<ILocalStorage>().SaveString(data.ToString(), "TWITTER_KEYWORD_TERMS");

					if (GotListeingKeywords != null) {
						GotListeingKeywords(keywords.ToArray());
					}

					MainDispatch.LogInfo ("Got Listening Keywords");
				} catch (Exception e) {
					MainDispatch.LogError ("Failed to Get Listening Keywords with Exception: " + e.ToString ());
					if (GotListeingKeywords != null) {
						GotListeingKeywords (null);
					}
				}
			}));
		}

	}
}
