/*
 * Talks to the backend over HTTP to send posts, list upcoming posts, reset passwords, log in, load
 * the news feed and cache idea images. Most methods queue their work on the thread pool and report
 * back through events (PostUploadCompleted, GetUpcomingPostsCompleted, SentPasswordReset,
 * CheckLoginFinished, LoginCompleted, LoadedNewsFeed). Some of these events are marshalled to the
 * main thread with Device.BeginInvokeOnMainThread and others are raised on the worker thread.
 * LogInUser writes queryStringAuth, either username plus bcrypt hash or username plus login token,
 * and the posting and news requests append QueryStringAuth to their URLs. Outgoing posts are
 * tracked through PendingPostsManager: AddPendingPost runs before the request and
 * FinishedPendingPost runs after it.
 */
using System;
using Xamarin.Forms;
using System.Net;
using Newtonsoft.Json.Linq;
using System.IO;
using RestSharp;
using System.Collections.Generic;
using BeldaTra.Utils;
using static BeldaTra.Analytics.Dispatch;
using System.Text;
using BeldaTra.Interfaces;
using Newtonsoft.Json;
using BeldaTra.Misc;
using System.Threading;
using System.Threading.Tasks;

using Android.Runtime;
using BeldaTra.Enums;
using System.Web;
using DevOne.Security.Cryptography.BCrypt;



namespace BeldaTra.Core
{
	public partial class API
	{
		#region Functionality

		#region Posting
		/// <summary>
		/// Any image upload happens synchronously on the caller's thread through UploadImageSync,
		/// and only the POST itself is queued. editingImageState 0 or -1 uploads the pending post's
		/// stored image, 1 reuses editingImageUrl, and any other value sends no image URL.
		/// </summary>
		public void SendPost(PostDetails postData, DateTime postDate, string postId, string pendingId, int editingImageState, string editingImageUrl = null, bool isFormerGPost = false)
		{
			// Listeners get true here before anything is sent, then a second raise with the
			// server's "ok" flag once the request finishes.
			if (PostUploadCompleted != null)
				PostUploadCompleted (true);

			string postImageUrl = string.Empty;

			if (editingImageState == 0 || editingImageState == -1) {
				// The image is expected at PendingPostDirectory/pendingId/post_image.jpg.
				var currentPostPath = Path.Combine (PendingPostsManager.MainManager.PendingPostDirectory, pendingId, "post_image.jpg");
				if (File.Exists (currentPostPath)) {
					postImageUrl = UploadImageSync (currentPostPath); 
					// A failed upload leaves postImageUrl empty, and the post is still sent, just
					// without an image.
					if (!String.IsNullOrEmpty (postImageUrl)) {
						MainDispatch.LogInfo ("Uploaded Image for Post");
					} else {
						MainDispatch.LogError ("Failed to Upload Image for Post");
					}
				}
				else
					MainDispatch.LogInfo ("Can't Upload Post Image. Image does not exist at path: " + currentPostPath);
			} else if (editingImageState == 1) {
				postImageUrl = editingImageUrl;
			}

			// Every entry gets the same URL, and this overwrites any ImageUrl an entry already
			// had, even with an empty string.
			for (int i = 0; i < postData.PostData.Count; i++) {
				postData.PostData [i].ImageUrl = postImageUrl;
			}

			MainDispatch.LogInfo ("Sending post...");
			string postJson = String.Empty;

			var apiHost = ApiHost;

			var endpoint = string.Format ("{0}/post?{1}", apiHost, QueryStringAuth);

			MainDispatch.LogInfo ("API Input post Date: " + postDate.ToString ("F"));
			// The Utilities.GetTime value is sent as a string alongside the "F"-formatted date
			// from publishDateJson.
			var unixTimestamp = Utilities.GetTime (postDate);
			MainDispatch.LogInfo ("Post Date Timestamp: " + unixTimestamp);

			// Each real newline becomes the two characters backslash and n, which mutates the
			// caller's PostData. GetUpcomingPosts turns them back into newlines for "self" posts.
			foreach (PostData pd in postData.PostData) {
                pd.Message = pd.Message.Replace(System.Environment.NewLine, "\\n");
            }

            var publishDateJson = postDate.ToString ("F");
            var postDetailsJson = postData.JsonEncode();
			// The details are JSON-encoded first and then embedded as a string inside the outer
			// post JSON.
			PostObject localPostObject = new PostObject(postDetailsJson, publishDateJson, unixTimestamp.ToString(), postId);
			// For a former G post, postId is also recorded as the former ID.
			if (isFormerGPost) {
				localPostObject.SetFormerGPostID (postId);
			}
			postJson = localPostObject.JsonEncode ();

			// The pending entry is registered under pendingId before the request is queued, so
			// each FinishedPendingPost call below closes this same entry.
			PendingPostsManager.MainManager.AddPendingPost (postJson, pendingId, postImageUrl);	

			// SendPost returns here, while the request runs on a pool thread.
			ThreadPool.QueueUserWorkItem (delegate {
				try {
					DependencyService.Get<INetworkIndicator>().Show();
					var httpWebRequest = (HttpWebRequest)WebRequest.Create (endpoint);
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Method = "POST";
					// TimeSpan of 10 s gives 10000 ms.
					httpWebRequest.Timeout = (int) Math.Ceiling (TimeSpan.FromSeconds(10).TotalMilliseconds);


					Console.WriteLine(postJson);

					// The body has to be fully written and closed before GetResponse is called.
					using (var streamWriter = new StreamWriter (httpWebRequest.GetRequestStream ())) {
						streamWriter.Write (postJson);
						streamWriter.Flush ();
						streamWriter.Close ();
					}

					// HttpWebRequest throws WebException on a non-success status, which lands in
					// the catch and marks the pending post failed.
					var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse ();
					using (var streamReader = new StreamReader (httpResponse.GetResponseStream ())) {
						var responseText = streamReader.ReadToEnd ();
						var responseJson = JObject.Parse (responseText);
						// Raised on the worker thread, not on the main thread. A response with no
						// "ok" field throws here, and the catch handles it.
						if (PostUploadCompleted != null)
							PostUploadCompleted (responseJson ["ok"].ToObject<bool> ());
						if (!responseJson ["ok"].ToObject<bool> ()) {
							MainDispatch.LogError ("Failed to Send Post. Response: " + responseText);
							PendingPostsManager.MainManager.FinishedPendingPost (pendingId, false);
						} else {
							MainDispatch.LogInfo ("Submitted Post Successfully.");
							PendingPostsManager.MainManager.FinishedPendingPost (pendingId, true);
						}
							
					}
					// The indicator is hidden on both paths, here and in the catch.
					DependencyService.Get<INetworkIndicator>().Hide();
				} catch (Exception ex) {
					DependencyService.Get<INetworkIndicator>().Hide();
					MainDispatch.LogError ("Failed to Send Post with Exception: " + ex.ToString ());
					PendingPostsManager.MainManager.FinishedPendingPost (pendingId, false);
				}
			});
		}



		/// <summary>
		/// Fetches all upcoming posts and saves the raw response securely under
		/// UPCOMING_POSTS_SOURCE. It builds one TableViewItem per post and passes the list to
		/// GetUpcomingPostsCompleted on the main thread, or passes null on any failure.
		/// </summary>
		public void GetUpcomingPosts(string imageUploadBase)
		{
			ThreadPool.QueueUserWorkItem (delegate {
				try{
					
					MainDispatch.LogInfo("Getting Upcoming Posts...");
					DependencyService.Get<INetworkIndicator>().Show();

					var tableItems = new List<TableViewItem>();

					JObject responseJson = null;
					try{
						var apiHost = ApiHost;
						var client = new RestClient(apiHost);
						var request = new RestRequest(string.Format("/all_upcoming_posts.json?{0}", QueryStringAuth));
						request.Method = Method.GET;
						var response = (RestResponse)client.Execute(request);
						responseJson = JObject.Parse(response.Content);
						if(responseJson["ok"].ToObject<bool>())
						{
							JArray postsArray = responseJson["posts"].ToObject<JArray>();

							DependencyService.Get<ILocalStorage>().SaveStringSecure(response.Content, "UPCOMING_POSTS_SOURCE");


								// Iterates backwards, so items come out in reverse server order:
								// posts A, B, C become items C, B, A.
								for(int i = postsArray.Count - 1; i > -1; i--)
								{
									// A malformed post is logged and skipped, and the remaining
									// posts are still listed.
									try
									{
												JToken postItem = postsArray[i];
												TableViewItem tableItem = new TableViewItem();

												// Posts come in two shapes. "self" (in any case)
												// stores details as a JSON array of per-platform
												// entries, and every other ptype stores them as an
												// object keyed by network name.
												if(postItem["ptype"].ToString().ToLower() == "self")
												{
													// Details arrive as a string and are parsed here.
													// The first entry supplies the title and the image.
													JArray detailsArray = JArray.Parse(postItem["details"].ToString());
													tableItem.Title = detailsArray[0]["message"].ToString();
                                                    // Reverses the newline escaping done in SendPost.
                                                    if(tableItem.Title.Contains("\\n"))
                                                        tableItem.Title = tableItem.Title.Replace("\\n", Environment.NewLine);

													// Publish is converted to local time and shown in
													// "g" format, which is short date plus short time.
													tableItem.Detail = postItem["publish"].ToObject<DateTime>().ToLocalTime().ToString("g");

													// "image" is joined to imageUploadBase by plain
													// concatenation with no separator added, so base
													// "B/" and image "x.jpg" give "B/x.jpg". Only when
													// "image" is missing or empty is "image_url" used
													// unchanged.
													if(detailsArray[0]["image"] != null && !String.IsNullOrEmpty(detailsArray[0]["image"].ToString()))
													{
														tableItem.ImageUrl = String.Format("{0}{1}", imageUploadBase, detailsArray[0]["image"].ToString());
													}	
													else if(detailsArray[0]["image_url"] != null && !String.IsNullOrEmpty(detailsArray[0]["image_url"].ToString()))
													{
														tableItem.ImageUrl = detailsArray[0]["image_url"].ToString();
													}

													// A source_type of -1 gives the item a fixed cell
													// color, a "REFER A FRIEND AD" label and white
													// sub-detail text.
													if(postItem["source_type"] != null && postItem["source_type"].ToObject<int>() == -1)
													{
														tableItem.CellColor = Xamarin.Forms.Color.FromHex("f1ad51");
														tableItem.SubDetailText = "REFER A FRIEND AD";
														tableItem.SubDetailtextColor = Xamarin.Forms.Color.White;
													}

													// Page and profile variants collapse to one name,
													// and other networks are dropped. Duplicates stay,
													// so a Facebook page plus a Facebook profile give
													// "facebook|facebook".
													List<SocialNetwork> networksPosting = new List<SocialNetwork>();
													foreach(var detail in detailsArray)
														networksPosting.Add(SocialAccount.StringToSocialNetwork(detail["platform"].ToString()));
													
													string storageString = string.Empty;
													foreach(var network in networksPosting)
													{
														if(network == SocialNetwork.Facebook_page || network == SocialNetwork.Facebook_profile)
															storageString += "facebook|";
														else if(network == SocialNetwork.LinkedIn_page || network == SocialNetwork.LinkedIn_profile)
															storageString += "linkedin|";
														else if(network == SocialNetwork.Twitter)
															storageString += "twitter|";
													}
													// Trims the trailing separator, so
													// "facebook|twitter|" becomes "facebook|twitter".
													if(storageString.EndsWith("|"))
														storageString = storageString.Remove(storageString.Length - 1);
													tableItem.Storage = storageString;

													tableItems.Add(tableItem);
												}
												else{
													// Here details is an object that may hold facebook,
													// twitter and linkedin keys.
													JObject detailsArray = JObject.Parse(postItem["details"].ToString());

													JObject imageObject = null;

													string storageString = string.Empty;
													string messageString = string.Empty;

													// Networks are checked in the fixed order facebook,
													// twitter, linkedin. The first one with a non-empty
													// message supplies the title. An empty message
													// leaves messageString empty, so the next network's
													// message is used. Every network present is appended
													// to Storage in that order.
													if(detailsArray["facebook"] != null){
														if(messageString == string.Empty)
														{
															messageString = detailsArray["facebook"]["message"].ToString();
															if(detailsArray["facebook"]["attachment"] != null)
															{
																imageObject = detailsArray["facebook"]["attachment"].ToObject<JObject>();
															}
														}
														storageString += "facebook|";
													}
													if(detailsArray["twitter"] != null){
														if(messageString == string.Empty){
															messageString = detailsArray["twitter"]["message"].ToString();
															if(detailsArray["twitter"]["attachment"] != null){
																imageObject = detailsArray["twitter"]["attachment"].ToObject<JObject>();
															}
														}
														storageString += "twitter|";	
													}
													if(detailsArray["linkedin"] != null){
														if(messageString == string.Empty){
															messageString = detailsArray["linkedin"]["message"].ToString();
															if(detailsArray["linkedin"]["attachment"] != null){
																imageObject = detailsArray["linkedin"]["attachment"].ToObject<JObject>();
															}
														}
														storageString += "linkedin|";
													}
                                                    if (storageString.EndsWith("|"))
                                                        storageString = storageString.Remove(storageString.Length - 1);

													tableItem.Storage = storageString;


													tableItem.Title = messageString;
													// Detail is "{local date} - {ptype}", unlike "self"
													// posts, which show only the date.
													tableItem.Detail = String.Format("{0} - {1}", postItem["publish"].ToObject<DateTime>().ToLocalTime().ToString("g"), postItem["ptype"].ToString());

													// Only attachments whose type is "image_url" (in any
													// case) are used, and their "data" field holds the
													// URL.
													if(imageObject != null && imageObject["type"].ToString().ToLower() == "image_url"){
														string imageUrl = imageObject["data"].ToString();
														if(!String.IsNullOrEmpty(imageUrl))
														{
															tableItem.ImageUrl = imageUrl;
														}
													}	
													tableItems.Add(tableItem);
												}
									}
									catch(Exception ex)
									{
										MainDispatch.LogError("Failed Getting Upcoming Posts with Exception: " + ex.ToString());
									}
								}


							// The success log and the event happen only when someone is
							// subscribed.
							if(GetUpcomingPostsCompleted != null)
							{
								MainDispatch.LogInfo("Got Upcoming Posts Successfully.");
								Device.BeginInvokeOnMainThread(() =>{
									GetUpcomingPostsCompleted(tableItems);
								});
							}
						}
						else
						{
							// A response with ok false reaches listeners as a null list.
							MainDispatch.LogError("Failed Getting Upcoming Posts. Response: " + response.Content);
							if(GetUpcomingPostsCompleted != null)
								Device.BeginInvokeOnMainThread(() =>{
									GetUpcomingPostsCompleted(null);
								});
						}
						// Hidden here on success, and by the catches otherwise.
						DependencyService.Get<INetworkIndicator>().Hide();
					}
					catch(Exception ex)
					{
						// Inner catch: request, parse or "ok" lookup failures.
						MainDispatch.LogError("Failed Getting Upcoming Posts with Exception: " + ex.ToString());
						Device.BeginInvokeOnMainThread(() =>{
							if(GetUpcomingPostsCompleted != null)
								GetUpcomingPostsCompleted(null);
						});
						DependencyService.Get<INetworkIndicator>().Hide();
					}
				}catch(Exception ex)
				{
					// Outer catch: covers failures before the inner try, such as the indicator
					// call. Like the inner one, it passes null.
					MainDispatch.LogError("Failed Getting Upcoming Posts with Exception: " + ex.ToString());
					Device.BeginInvokeOnMainThread(() =>{
						if(GetUpcomingPostsCompleted != null)
							GetUpcomingPostsCompleted(null);
					});
					DependencyService.Get<INetworkIndicator>().Hide();
				}
			});
		}
		#endregion

		#region Authentication
		/// <summary>
		/// POSTs {username} as JSON. SentPasswordReset gets (true, null), (false, server "error"
		/// text) or (false, exception text), always on the main thread.
		/// </summary>
		public void RequestPasswordReset(string username)
		{
			ThreadPool.QueueUserWorkItem (delegate {
				try{
					MainDispatch.LogInfo("Sending password reset to: " + username);
					DependencyService.Get<INetworkIndicator>().Show();

					var apiHost = ApiHost;
					var client = new RestClient(apiHost);
					var request = new RestRequest("/request_password_reset", Method.POST);
					request.RequestFormat = DataFormat.Json;
					request.AddBody(new {
						username = username
					});
					MainDispatch.LogInfo("Sending Login Request...");

					var response = (RestResponse)client.Execute(request);
					var loginResult = JObject.Parse(response.Content);
					if(loginResult["ok"].ToObject<bool>())
					{
						MainDispatch.LogInfo("Sent Password reset successfully.");
						if(SentPasswordReset != null)
							Device.BeginInvokeOnMainThread(() =>{
								SentPasswordReset(true, null);
							});
					}
					else
					{
						// The server's "error" value is passed to the listener as is.
						var error = loginResult["error"].ToString();
						MainDispatch.LogInfo("Failed to reset password: " + error);
						if(SentPasswordReset != null)
							Device.BeginInvokeOnMainThread(() =>{
								SentPasswordReset(false, error);
							});
					}
				}
				catch(Exception ex)
				{
					MainDispatch.LogError("Failed to reset password: " + ex.ToString());
					if(SentPasswordReset != null)
						Device.BeginInvokeOnMainThread(() =>{
							SentPasswordReset(false, ex.ToString());
						});
				}
			});
		}

		/// <summary>
		/// Hashes the password, sends username and hash as query parameters to user.json, and
		/// treats a response containing "id" as a valid login. CheckLoginFinished is raised on the
		/// worker thread. Any exception, including an HTTP error from DownloadString, reports
		/// (false, null).
		/// </summary>
		public void CheckValidLogin(string username, string password)
		{
			ThreadPool.QueueUserWorkItem (delegate {
				try{
					MainDispatch.LogInfo("Checking valid login...");
					// bcrypt cost 8, which is 2^8 rounds. A new salt is made on every call, so the
					// same password gives a different hash string each time.
					var salt = BCryptHelper.GenerateSalt(8);
					var passwordHash = BCryptHelper.HashPassword(password, salt);

					var queryString = string.Format("username={0}&bcrypt_pw={1}", username, passwordHash);

					var apiHost = ApiHost;
					var endpoint = string.Format("{0}/user.json?{1}", apiHost, queryString);
					using (var webClient = new WebClient ()) {
						var json = webClient.DownloadString (endpoint);
						var userDataJson = JObject.Parse (json);
						if(userDataJson["id"] != null){
							MainDispatch.LogInfo("Login is valid.");

							if(CheckLoginFinished != null)
							{
								// The second argument is null when SaveAccountLocally returns true
								// and "NO_MATCH" when it returns false. The login counts as valid
								// either way.
								if(SaveAccountLocally(username, passwordHash))
									CheckLoginFinished(true, null);
								else
									CheckLoginFinished(true, "NO_MATCH");
							}
						}
						else
						{
							MainDispatch.LogError("Login is invalid");
							if(CheckLoginFinished != null)
								CheckLoginFinished(false, null);
						}
					}
				}
				catch(Exception ex)
				{
					MainDispatch.LogError("Login is invalid. Exception: " + ex.ToString());
					if(CheckLoginFinished != null)
						CheckLoginFinished(false, null);
				}
			});
		}


		/// <summary>
		/// Logs in with a stored bcrypt hash; true when the server accepted it.
		/// </summary>
		public Task<bool> AuthenticateUser(string username, string passwordHash)
		{
			// Bridges the LoginCompleted event to a Task.
			var result = new TaskCompletionSource<bool> ();
			// Only code 1 completes the task with true, and every other code gives false.
			// TrySetResult makes later raises on this completed source do nothing instead of
			// throwing.
			LoginCompleted += (int code) => result.TrySetResult (code == 1);
			// passwordIsHashed is true, so the hash is sent exactly as given.
			LogInUser (username, passwordHash, true);
			return result.Task;
		}

		/// <summary>
		/// LoginCompleted gets 1 on success, -101, -110 or -100 for the matching server error
		/// strings, -1337 for any other server error and -1 on exception, all raised on the worker
		/// thread. On success it stores credentials, profile, social accounts and user.json.
		/// </summary>
		public void LogInUser(string username, string password, bool passwordIsHashed = false)
		{
			ThreadPool.QueueUserWorkItem (delegate {
				try{
					MainDispatch.LogInfo("Logging User In...");
					DependencyService.Get<INetworkIndicator>().Show();

					// The salt is used only when the password arrives unhashed.
					var salt = BCryptHelper.GenerateSalt(8);
					string passwordHash = string.Empty;
					if(!passwordIsHashed)
						passwordHash = BCryptHelper.HashPassword(password, salt);
					else
						passwordHash = password;


					// A stored login token takes precedence over the password for both the query
					// string and the body. Only when there is no token is the hash used and saved
					// as USERINFO_BPASS.
					var loginTokenPass = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_TOKENPASS");
					if(!String.IsNullOrEmpty(loginTokenPass))
						queryStringAuth = string.Format("username={0}&login_token={1}", username, loginTokenPass);
					else
					{
						queryStringAuth = string.Format("username={0}&bcrypt_pw={1}", username, passwordHash);
						DependencyService.Get<ILocalStorage>().SaveStringSecure(passwordHash, "USERINFO_BPASS");
					}

					var apiHost = ApiHost;
					var client = new RestClient(apiHost);
					// Login is a JSON POST that always carries login_source "MOBILE".
					var request = new RestRequest("/postuser.json", Method.POST);
					request.RequestFormat = DataFormat.Json;
					if(!String.IsNullOrEmpty(loginTokenPass))
					{
						request.AddBody(new {
							username = username,
							login_token = loginTokenPass,
							login_source = "MOBILE"
						});
					}
					else
					{
						request.AddBody(new {
							username = username,
							bcrypt_pw = passwordHash,
							login_source = "MOBILE"
						});
					}
					MainDispatch.LogInfo("Sending Login Request...");

					var response = (RestResponse)client.Execute(request);
					var loginResult = JObject.Parse(response.Content);

					// Failure only when "ok" is present and false. A response without "ok" goes
					// down the success path.
					if(loginResult["ok"] != null && !loginResult["ok"].ToObject<bool>()){
						DependencyService.Get<INetworkIndicator>().Hide();
						var error = loginResult["error"].ToString();
						// Maps server error strings to the fixed negative codes listed above.
						if(error == "ulc_101"){
							if(LoginCompleted != null)
								LoginCompleted(-101);
						}
						else if(error == "ulc_110"){
							if(LoginCompleted != null)
								LoginCompleted(-110);
						}
						else if(error == "ulc_100"){
							if(LoginCompleted != null)
								LoginCompleted(-100);
						}
						else{
							if(LoginCompleted != null)
								LoginCompleted(-1337);
						}

						// Returning here skips all local storage.
						return;
					}

					MainDispatch.LogInfo("Downloaded User Data Successfully.");
					var socialAccountsJson = loginResult["social_accounts"].ToObject<JArray>();

					// Stores the username and "password" values exactly as the server returned
					// them.
					DependencyService.Get<ILocalStorage>().SaveStringSecure(loginResult["username"].ToString(), "USERINFO_UN");
					DependencyService.Get<ILocalStorage>().SaveStringSecure(loginResult["password"].ToString(), "USERINFO_PASS");
					// Prefers hubsite_url and falls back to huburl.
					if(loginResult["hubsite_url"] != null)
						DependencyService.Get<ILocalStorage>().SaveStringSecure(loginResult["hubsite_url"].ToString(), "USERINFO_HUB_URL");
					else if(loginResult["huburl"] != null)
						DependencyService.Get<ILocalStorage>().SaveStringSecure(loginResult["huburl"].ToString(), "USERINFO_HUB_URL");

					// A returned login_token replaces the query auth and the stored token, so the
					// next LogInUser takes the token path.
					if(loginResult["login_token"] != null){
						queryStringAuth = string.Format("username={0}&login_token={1}", username, loginResult["login_token"].ToString());
						DependencyService.Get<ILocalStorage>().SaveStringSecure(loginResult["login_token"].ToString(), "USERINFO_TOKENPASS");
					}

					if(loginResult["subscription_type"] != null)
					{
						var subscriptionType = loginResult["subscription_type"].ToString();
						DependencyService.Get<ILocalStorage>().SaveStringSecure(subscriptionType, "SUBSCRIPTION_TYPE");
						MainDispatch.LogInfo("User's Account type is: " + subscriptionType);
					}

					var localStorage = DependencyService.Get<ILocalStorage>();
					// Each of these fields is read with ToString. A missing one throws, which
					// reports -1 after some values above are already saved.
					var legacyUser = new UserData {
						Username = username,
						Password = loginResult["password"].ToString(),
						Email = loginResult["email"].ToString(),
						FirstName = loginResult["first_name"].ToString(),
						LastName = loginResult["last_name"].ToString(),
						Id = loginResult["id"].ToString(),
						MobileNumber = loginResult["mobile"].ToString()
					};
					// LegacyUser receives the full response text and the social accounts JSON.
					LegacyUser.SetLegacyUser(legacyUser, loginResult.ToString(), socialAccountsJson.ToString());
					// Social accounts go through SaveString, not SaveStringSecure.
					localStorage.SaveString(socialAccountsJson.ToString(), "USER_SOCIAL_ACCOUNTS");
					// Saves the hash when no token was stored before this call, otherwise the
					// token read at the start, not a newly returned one.
					if(String.IsNullOrEmpty(loginTokenPass))
						SaveAccountLocally(username, passwordHash);
					else
						SaveAccountLocally(username, loginTokenPass);


					// user.json in the documents folder holds only profile fields, without any
					// password.
					var userData = new JObject();

					userData.Add("username", username);
					userData.Add("email", loginResult["email"].ToString());
					userData.Add("first_name", loginResult["first_name"].ToString());
					userData.Add("last_name", loginResult["last_name"].ToString());
					userData.Add("id", loginResult["id"].ToString());
					userData.Add("mobile", loginResult["mobile"].ToString());

					var userDataPath = System.IO.Path.Combine(localStorage.PathToDocumentFolder(), "user.json");
					if(File.Exists(userDataPath))
						File.Delete(userDataPath);
					File.WriteAllText(userDataPath, userData.ToString());
					MainDispatch.LogInfo("User logged in successfully and set User data successfully.");
					if(LoginCompleted != null)
						LoginCompleted(1);
					


				}
				catch(Exception ex)
				{
					// Any exception, whether network, parse or missing field, reports -1.
					if(LoginCompleted != null)
						LoginCompleted(-1);
					DependencyService.Get<INetworkIndicator>().Hide();
					MainDispatch.LogError("Failed to Log User in with Exception: " + ex.ToString());
				}
			});
		}
		#endregion


		#region News

		/// <summary>
		/// Setup runs on the caller's thread and the download runs asynchronously. The result is
		/// sorted and passed to LoadedNewsFeed with true on the main thread. On failure the error
		/// is only logged and LoadedNewsFeed is not raised.
		/// </summary>
		public void AddNewsFeedItems(int startSequence, LocationCoordinates coords = null)
		{
			MainDispatch.LogInfo ("Adding News Feed Items");
			DependencyService.Get<INetworkIndicator>().Show ();

			var localStorage = DependencyService.Get<ILocalStorage> ();
			var localSubscriptions = System.IO.Path.Combine (localStorage.PathToDocumentFolder(), "news_subscriptions_local.json");

			string tagString = string.Empty;
			if (File.Exists (localSubscriptions)) {
				var newsArray = JArray.Parse (
					File.ReadAllText (localSubscriptions)
				);
				// Tags are URL-encoded and comma-joined: ["a b","c"] gives "&tags=a+b,c" after the
				// trim below. An empty file array adds no tags parameter.
				if (newsArray.Count > 0) {
					tagString = "&tags=";
					foreach (var newsItem in newsArray)
						tagString += System.Web.HttpUtility.UrlEncode(newsItem.ToString()) + ",";
				}
				if(tagString.EndsWith(","))
					tagString = tagString.Remove(tagString.Length - 1);
			}

			var apiHost = ApiHost;
			// The logged URL is the same request without QueryStringAuth, so credentials stay out
			// of the log.
			var endpoint = string.Format("{0}/articles.json?{1}&limit=50&before_item={2}{3}", apiHost, QueryStringAuth, startSequence, tagString);
			var loggedEndpoint = string.Format("{0}/articles.json?limit=50&before_item={1}{2}", apiHost, startSequence, tagString);

			if (coords != null) {
				// Coordinates are appended to both URLs so the log matches the real request.
				endpoint = string.Format ("{0}&long={1}&lat={2}", endpoint, coords.Longitude, coords.Latitude);
				loggedEndpoint = string.Format ("{0}&long={1}&lat={2}", loggedEndpoint, coords.Longitude, coords.Latitude);
			}

			MainDispatch.LogInfo ("News Feed URL: " + loggedEndpoint);
			WebClient webClient = new WebClient();
            // The response is decoded as UTF-8.
            webClient.Encoding = System.Text.Encoding.UTF8;
			webClient.DownloadStringAsync(new Uri(endpoint));
			webClient.DownloadStringCompleted += (sender, e) => {
				try {
					// e.Result throws when the download failed, which sends control to the catch.
					List<FeedItem> newItems = JsonConvert.DeserializeObject<List<FeedItem>> (e.Result);
					// Sorts by Sequence in descending order: 5, 9, 7 becomes 9, 7, 5.
					newItems.Sort (delegate(FeedItem s1, FeedItem s2) {
						return s2.Sequence.CompareTo (s1.Sequence);
					});

					Device.BeginInvokeOnMainThread (() => {
						if (LoadedNewsFeed != null) {
							MainDispatch.LogInfo ("Added News Feed Items Successfully.");
							LoadedNewsFeed (newItems, true);
						}
						DependencyService.Get<INetworkIndicator>().Hide ();
					}); 
				} catch (Exception ex) {
					DependencyService.Get<INetworkIndicator>().Hide ();
					MainDispatch.LogError ("Failed to Add News Feed Items with Exception: " + ex.ToString ());
				}
			};
		}
		/// <summary>
		/// Caches an image as ideas_image_cache/id.jpg on a pool thread. An existing file is never
		/// downloaded again, so the first copy saved for an id stays. Errors are logged and nothing
		/// is reported to the caller.
		/// </summary>
		private void DownloadAndSaveIdeasImage(string url, string id){
			ThreadPool.QueueUserWorkItem (delegate {
				try {
					var path = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "ideas_image_cache");

					if(!Directory.Exists(path))
						Directory.CreateDirectory(path);

					var imagePath = Path.Combine (path, id + ".jpg");

					if (!File.Exists (imagePath)) {
						byte[] dlData = null;
						using (WebClient wc = new WebClient ()) {
							dlData = wc.DownloadData (url);
						}
						// A null download is logged and no file is written.
						if (dlData != null) {
							File.WriteAllBytes (imagePath, dlData);
						} else {
							MainDispatch.LogError ("Failed to save Ideas Image. Downloaded data is null.");
						}
					}
				} catch (Exception e) {
					MainDispatch.LogError ("Failed to save Ideas Image. Exception: " + e.ToString ());
				}
			});
		}
		#endregion

		#endregion
	}
}
