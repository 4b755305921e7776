/*
 * Sends authenticated requests to the backend at ApiHost for hubsite (website) settings, Twitter
 * post actions, Facebook listening and analytics data, and the user's social accounts. Most public
 * methods queue their work on the thread pool, build a URL that carries the auth in
 * QueryStringAuth, parse the JSON reply, and report the outcome through an event whose argument is
 * the reply's "ok" flag or the parsed data. SetReverb and ReplyToTweet instead run on the caller's
 * thread through RestSharp. Some methods raise their event on the main thread through
 * Device.BeginInvokeOnMainThread, while others raise it on the pool thread. SetHubsiteImage first
 * calls GetHubsiteDataSync to learn the site uuid it must address. Exceptions are caught and
 * logged through MainDispatch, and most methods then report false or null to their listeners.
 */
using System;
using System.Net;
using System.Threading;
using Xamarin.Forms;
using BeldaTra.Interfaces;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using BeldaTra.Enums;
using BeldaTra.Misc;
using BeldaTra.Controls;
using RestSharp;
using System.Security.Cryptography;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Facebook.Analytics;

namespace BeldaTra.Core
{
	public partial class API
	{
		#region LOGGED IN METHODS

		/// <summary>
		/// Sets the Hubsite image and calls the DidSetHubsiteData event
		/// </summary>
		public void SetHubsiteImage(string imageurl, HubsiteImageType imageType)
		{
			// Returns at once. The fetch and the POST both happen on a pool thread, and callers
			// learn the result only through DidSetHubsiteData.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					// A blocking GET runs before the POST because the update must name the site's
					// uuid. If it fails, control goes to the catch and listeners get false.
					var hubsiteData = this.GetHubsiteDataSync();

					// If the reply has no "site" object, the first indexer yields null and the
					// second throws. The catch below handles that.
					var siteId = hubsiteData ["site"] ["uuid"].ToString();

					JObject json = new JObject();
					JObject jsonUpdates = new JObject();

					// Each image type sets exactly one key. Any other enum value leaves "updates"
					// empty, and the POST is still sent.
					if (imageType == HubsiteImageType.BackgroundImage)
						jsonUpdates.Add("background_image", imageurl);
					else if(imageType == HubsiteImageType.LargeImage)
						jsonUpdates.Add("big_image", imageurl);
					else if(imageType == HubsiteImageType.SmallImage)
						jsonUpdates.Add("small_image", imageurl);


					// The payload shape is {"uuid": siteId, "updates": {...}}, the same one
					// SetHubsiteData posts to the same endpoint.
					json.Add("uuid", siteId);
					json.Add("updates", jsonUpdates);
					var host = this.ApiHost;
					// Authentication travels in the query string, not in the JSON body.
					var destination = $"{host}/set_website_data?{this.QueryStringAuth}";

					var httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(destination);
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Method = "POST";

					Console.WriteLine(json);

					// TextWriter.Write(object) writes the JObject's ToString(), so the body is
					// indented JSON text.
					using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
					{
						streamWriter.Write(json);
						streamWriter.Flush();
						streamWriter.Close();
					}

					// GetResponse throws a WebException for error status codes. That exception
					// lands in the catch, so listeners get false.
					var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

					using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
					{
						var result = streamReader.ReadToEnd();
						Console.WriteLine(result);

						// A reply that is not a JSON object, or that lacks "ok", throws here or in
						// the later reads and is reported as false.
						var resultJson = JObject.Parse(result);

						// Listeners run on the main thread so they can update the UI. The "ok"
						// value is read again inside the lambda rather than captured as a bool.
						Device.BeginInvokeOnMainThread(()=>
						{
							DependencyService.Get<INetworkIndicator>().Hide();

							if (DidSetHubsiteData != null)
								DidSetHubsiteData(resultJson["ok"].ToObject<bool>());
						});

						// The log runs on the pool thread and may be written before the queued
						// main-thread callback executes.
						if (resultJson["ok"].ToObject<bool>())
						{							
							MainDispatch.LogInfo("Set Hubsite Data Successfully.");
						}
						else
						{							
							MainDispatch.LogError("Failed to Set Hubsite data. Response: " + resultJson.ToString());
						}
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to Set Hubsite data. Exception: " + e.ToString());

					// The failure path mirrors success: the indicator is hidden and false is
					// raised, both on the main thread.
					Device.BeginInvokeOnMainThread(()=>
					{
						DependencyService.Get<INetworkIndicator>().Hide();

						if (DidSetHubsiteData != null)
							DidSetHubsiteData(false);
					});

				}
			}));
		}

		/// <summary>
		/// Sets the hubsite fields and calls the DidSetHubsiteData event
		/// </summary>
		public void SetHubsiteData(string themeType, string siteUuid, Dictionary<string, ExtendedEditor> fields, Dictionary<string, string> imageFieldsAndUrls)
		{
			// The caller supplies siteUuid, so unlike SetHubsiteImage this method makes no prior
			// fetch. The method returns before the request runs.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					// The indicator is shown from the pool thread. It is hidden later on the main
					// thread on both paths.
					DependencyService.Get<INetworkIndicator>().Show();				
					MainDispatch.LogInfo("Setting Hubsite Data (Type 1)...");

					JObject json = new JObject();
					// Theme names are normalized, for example "Dark Blue" becomes "dark_blue".
					json.Add("theme", themeType.Replace(' ', '_').ToLower());

					// Only the eight known keys map to server fields, and any other key is
					// skipped. "URL" produces two properties, for example "myshop" gives path
					// "myshop" and path_with_uppercases "MYSHOP".
					foreach(var f in fields) {
						if (f.Key == "URL") {
							json.Add("path", f.Value.Text);
							json.Add("path_with_uppercases", f.Value.Text.ToUpper());
						} else if (f.Key == "Title") {
							json.Add("title", f.Value.Text);
						} else if (f.Key == "Subtitle") {
							json.Add("byline", f.Value.Text);
						} else if (f.Key == "About") {
							json.Add("about", f.Value.Text);
						} else if (f.Key == "Hours") {
							json.Add("hours", f.Value.Text);
						} else if (f.Key == "Address") {
							json.Add("address", f.Value.Text);
						} else if (f.Key == "Phone") {
							json.Add("phone", f.Value.Text);
						} else if (f.Key == "Website") {
							json.Add("website", f.Value.Text);
						}
					}

					// Image entries are copied under their given key names. A null or empty
					// dictionary adds nothing. If a key repeats a property already added from
					// fields, JObject.Add throws, and the catch reports false.
					if (imageFieldsAndUrls != null && imageFieldsAndUrls.Count > 0) {
						foreach (var imageProp in imageFieldsAndUrls) {
							json.Add (imageProp.Key, imageProp.Value);
						}
					}

					JObject jsonPayload = new JObject();
					jsonPayload.Add("uuid", siteUuid);
					jsonPayload.Add("updates", json);
					var host = this.ApiHost;
					var destination = $"{host}/set_website_data?{this.QueryStringAuth}";

					var httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(destination);
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Method = "POST";

					using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
					{
						// The JObject is written through its ToString(), so the server receives
						// indented JSON.
						streamWriter.Write(jsonPayload);
						streamWriter.Flush();
						streamWriter.Close();
					}

					// Error status codes throw here and are reported as false by the catch.
					var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

					using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
					{
						var result = streamReader.ReadToEnd();
						var resultJson = JObject.Parse(result);


						// Success or server-side failure both reach listeners on the main thread,
						// carrying the reply's "ok" flag.
						Device.BeginInvokeOnMainThread(()=>
						{
							DependencyService.Get<INetworkIndicator>().Hide();

							if (DidSetHubsiteData != null)
								DidSetHubsiteData(resultJson["ok"].ToObject<bool>());
						});

						if (resultJson["ok"].ToObject<bool>())
						{							
							MainDispatch.LogInfo("Set Hubsite Data Successfully.");
						}
						else
						{							
							MainDispatch.LogError("Failed to Set Hubsite data. Response: " + resultJson.ToString());
						}
					}
				}
				catch (Exception e)
				{
					// Any failure, whether building the payload, the network call or parsing, ends
					// here. The indicator is hidden and false is raised on the main thread.
					MainDispatch.LogError("Failed to Set Hubsite data. Exception: " + e.ToString());

					Device.BeginInvokeOnMainThread(()=>
					{
						DependencyService.Get<INetworkIndicator>().Hide();

						if (DidSetHubsiteData != null)
							DidSetHubsiteData(false);
					});

				}
			}));

		}

		/// <summary>
		/// Gets the HubSite data and calls the GotHubSiteData event
		/// </summary>
		public void GetHubSiteData()
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{				
				// A network or parse error is logged and GotHubSiteData is not raised; on success
				// the event is raised on the pool thread, not the main thread.
				try {
					// The event receives the whole parsed reply, which includes the "site" object
					// that SetHubsiteImage reads its uuid from.
					JObject jsonObj = GetHubsiteDataSync();

					if (GotHubSiteData != null)
						GotHubSiteData(jsonObj);

					MainDispatch.LogInfo("Got Hubsite Data");
				} catch (Exception e) {
					MainDispatch.LogError("Failed to Get Hubsite Data. Exception: " + e.ToString());
				}
			}));
		}

		/// <summary>
		/// Blocks the calling thread. It returns the parsed reply or throws on network or parse
		/// errors, so a caller never gets null from a completed call. Both callers run it on a pool
		/// thread.
		/// </summary>
		private JObject GetHubsiteDataSync() {
			MainDispatch.LogInfo("Getting Hubsite Data...");

			string host = this.ApiHost;
			string destination = $"{host}/website.json?{this.QueryStringAuth}";

			JObject jsonObj = null;

			using (WebClient client = new WebClient())
			{
				string response = client.DownloadString(destination);

				// JObject.Parse accepts only a JSON object, so an array or other top-level value
				// throws.
				jsonObj = JObject.Parse (response);			
			}

			return jsonObj;
		}

		/// <summary>
		/// Sets the reverb and calls the SetReverbFinished event
		/// </summary>
		public void SetReverb(SocialAccount account, bool reverbEnabled)
		{
			// Runs entirely on the caller's thread, including the network round trip.
			// SetReverbFinished is raised on that same thread.
			try {
				MainDispatch.LogInfo("Setting Reverb for " + account.Username + "'s account...");
				// The indicator is hidden before the event on both paths, so listeners always see
				// it hidden.
				DependencyService.Get<INetworkIndicator>().Show();

				var host = this.ApiHost;

				var client = new RestClient(host);

				var request = new RestRequest($"/edit_social_account?{this.QueryStringAuth}", Method.POST);
				request.RequestFormat = DataFormat.Json;

				// The flag is sent as a number, 1 for true and 0 for false.
				int reverb = Convert.ToInt32(reverbEnabled);
				// The anonymous type's property names become the JSON keys: platform, platform_id
				// and reverb_enabled.
				var reverbData = new {platform = account.Platform, platform_id = account.PlatformID, reverb_enabled = reverb};
				request.AddBody(reverbData); 

				// RestSharp does not throw on a failed request here. A failure shows up as empty
				// or non-JSON content, which makes Parse throw, and the catch reports false.
				var response = (RestResponse)client.Execute(request);

				var jsonResult = JObject.Parse(response.Content);

				DependencyService.Get<INetworkIndicator>().Hide();

				// The event carries the server's "ok" flag. A reply without "ok" throws, and the
				// catch then raises false.
				if (SetReverbFinished != null)
					SetReverbFinished(jsonResult["ok"].ToObject<bool>());

				if (jsonResult ["ok"].ToObject<bool>())
				{					
					MainDispatch.LogInfo("Set Reverb");
				}
				else
				{					
					MainDispatch.LogError("Failed to Set Reverb. Response: " + jsonResult);
				}
			} catch (Exception e) {
				DependencyService.Get<INetworkIndicator>().Hide();
				MainDispatch.LogError("Failed to Set Reverb with Exception: " + e.ToString());

				if (SetReverbFinished != null)
					SetReverbFinished(false);
			}
		}

		/// <summary>
		/// Favorites the tweet and calls the FavoritedTweet event
		/// </summary>
		public void FavoriteTweet(TwitterListeningPostData data, bool keywords)
		{
			// The tweet id goes in the query of a GET request. FavoritedTweet is raised on the
			// pool thread, not the main thread, and keywords is passed back to listeners unchanged
			// without affecting the request.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo("Favoriting Tweet...");				
					var host = this.ApiHost;
					var url = $"{host}/favorite_tweet?{this.QueryStringAuth}&tweet_id={data.Id}";

					using (var client = new WebClient())
					{
						var result = client.DownloadString(url);

						var resultJson = JObject.Parse(result);

						// Listeners run before the log call. An exception thrown by a listener
						// goes to the catch, which raises the event again with false.
						if (FavoritedTweet != null)
							FavoritedTweet(resultJson["ok"].ToObject<bool>(), keywords);

						if (resultJson ["ok"].ToObject<bool>())
						{
							MainDispatch.LogInfo("Favorited Tweet");
						}
						else
						{							
							MainDispatch.LogError("Failed to Favorited Tweet");
						}
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to Favorite Tweet with Exception: " + e.ToString());
					if (FavoritedTweet != null)
						FavoritedTweet(false, keywords);
				}
			}));
		}

		/// <summary>
		/// Unfavorites the tweet and calls the UnFavoritedTweet event
		/// </summary>
		public void UnfavoriteTweet(TwitterListeningPostData data, bool keywords)
		{
			// Same flow as FavoriteTweet against the unfavorite endpoint. UnfavoritedTweet is
			// raised on the pool thread with the "ok" flag, or false on any exception.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo("Unfavoriting Tweet...");					
					var host = this.ApiHost;
					var url = $"{host}/unfavorite_tweet?{this.QueryStringAuth}&tweet_id={data.Id}";

					using (var client = new WebClient())
					{
						var result = client.DownloadString(url);

						var resultJson = JObject.Parse(result);

						if (UnfavoritedTweet != null)
							UnfavoritedTweet(resultJson["ok"].ToObject<bool>(), keywords);

						if (resultJson ["ok"].ToObject<bool>())
						{
							MainDispatch.LogInfo("Unfavorited Tweet");
						}
						else
						{							
							MainDispatch.LogError("Failed to Unfavorited Tweet");
						}
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to Unfavorite Tweet with Exception: " + e.ToString());

					if (UnfavoritedTweet != null)
						UnfavoritedTweet(false, keywords);
				}
			}));
		}

		/// <summary>
		/// Retweets the tweet and calls the RetweetedTweet event
		/// </summary>
		public void RetweetTweet(TwitterListeningPostData data, bool keywords)
		{
			// Same flow as FavoriteTweet against the retweet endpoint. RetweetedTweet is raised on
			// the pool thread.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo("Retweeting Tweet...");					
					var host = this.ApiHost;
					var url = $"{host}/retweet_tweet?{this.QueryStringAuth}&tweet_id={data.Id}";

					using (var client = new WebClient())
					{
						var result = client.DownloadString(url);

						var resultJson = JObject.Parse(result);

						if (RetweetedTweet != null)
							RetweetedTweet(resultJson["ok"].ToObject<bool>(), keywords);

						if (resultJson ["ok"].ToObject<bool>())
						{							
							MainDispatch.LogInfo("Retweeted Tweet");
						}
						else
						{							
							MainDispatch.LogError("Failed to Retweet Tweet");
						}
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to Retweet Tweet with Exception: " + e.ToString());
					if (RetweetedTweet != null)
						RetweetedTweet(false, keywords);
				}
			}));
		}

		/// <summary>
		/// Deletes the tweet and calls the DeletedTweet event
		/// </summary>
		public void DeleteTweet(TwitterListeningPostData data, bool keywords)
		{
			// Same flow as FavoriteTweet against the delete endpoint. DeletedTweet is raised on
			// the pool thread, and keywords is echoed back.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo("Deleting Tweet...");				
					var host = this.ApiHost;
					var url = $"{host}/delete_tweet?{this.QueryStringAuth}&tweet_id={data.Id}";

					using (var client = new WebClient())
					{
						var result = client.DownloadString(url);

						var resultJson = JObject.Parse(result);

						if (DeletedTweet != null)
							DeletedTweet(resultJson["ok"].ToObject<bool>(), keywords);

						if (resultJson ["ok"].ToObject<bool>())
						{							
							MainDispatch.LogInfo("Deleted Tweet");
						}
						else
						{							
							MainDispatch.LogError("Failed to Delete Tweet");
						}
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to Delete Tweet with Exception: " + e.ToString());
					if (DeletedTweet != null)
						DeletedTweet(false, keywords);
				}
			}));
		}

		/// <summary>
		/// Replies to the tweet and calls the RepliedToTweet event.
		/// </summary>
		public void ReplyToTweet(TwitterListeningPostData data, string message, bool keywords)
		{
			// Runs synchronously on the caller's thread, like SetReverb, so the caller waits for
			// the network round trip.
			try {
				MainDispatch.LogInfo("Sending Reply to Tweet...");
				DependencyService.Get<INetworkIndicator>().Show();

				var host = this.ApiHost;
				var client = new RestClient(host);

				var request = new RestRequest($"/reply_tweet?{this.QueryStringAuth}", Method.POST);
				request.RequestFormat = DataFormat.Json;

				// The body is {"reply": message, "tweet_id": data.Id}. The tweet id travels in the
				// body here, unlike the other tweet actions, which put it in the query.
				request.AddBody(new { reply = message, tweet_id = data.Id }); 

				// Request failures appear as unparseable content. The Parse below then throws, and
				// listeners get false.
				var response = (RestResponse)client.Execute(request);

				var jsonResult = JObject.Parse(response.Content);

				DependencyService.Get<INetworkIndicator>().Hide();

				if (RepliedToTweet != null)
					RepliedToTweet(jsonResult["ok"].ToObject<bool>(), keywords);

				if (jsonResult ["ok"].ToObject<bool>())
				{					
					MainDispatch.LogInfo("Replied to Tweet Successfully");
				}
				else
				{					
					MainDispatch.LogError("Failed to  Reply to Tweet. Response: " + jsonResult);
				}
			} catch (Exception e) {
				DependencyService.Get<INetworkIndicator>().Hide();
				MainDispatch.LogError("Failed to Reply to Tweet with Exception: " + e.ToString());
				if (RepliedToTweet != null)
					RepliedToTweet(false, keywords);
			}
		}

		/// <summary>
		/// Deletes the facebook listening item and calls the DeletedFacebookListeningItem event
		/// </summary>
		public void DeleteFacebookListeningItem(FacebookListeningPostData data)
		{
			// Both the source platform id and the item id go in the query. Only exceptions are
			// logged, and server-side failure is reported only through the event's false argument.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo("Deleting Facebook Post...");				
					var host = this.ApiHost;

					var url = $"{host}/facebook_delete?{this.QueryStringAuth}&source_id={data.SourcePlatformId}&id={data.Id}";

					using (var client = new WebClient())
					{
						var result = client.DownloadString(url);

						var resultJson = JObject.Parse(result);

						// The event is raised on the pool thread with the reply's "ok" flag.
						if (DeletedFacebookListeningItem != null)
							DeletedFacebookListeningItem(resultJson["ok"].ToObject<bool>());
					}
				}
				catch (Exception e)
				{
					MainDispatch.LogError(e.ToString());
					if (DeletedFacebookListeningItem != null)
						DeletedFacebookListeningItem(false);
				}
			}));
		}

		/// <summary>
		/// Gets the single facebook analytics and calls the GotSingleFacebookAnalyticsItem event
		/// </summary>
		public void GetSingleFacebookAnalytics(string postId)
		{			
			// There is no per-post endpoint. The full analytics list is downloaded and filtered on
			// the client by postId.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo($"Getting Facebook Analytics Data for Post: {postId}...");

					DependencyService.Get<INetworkIndicator>().Show();

					var host = this.ApiHost;
					List<FacebookAnalyticsData> parsedData = null;
					var endpoint = $"{host}/analytics.json?{this.QueryStringAuth}";

					string rawData = string.Empty;

					using (var client = new WebClient())
					{
						rawData = client.DownloadString(endpoint); 
					}

					// Deserializes the whole array into FacebookAnalyticsData objects. Malformed
					// JSON throws into the catch below.
					parsedData = JsonConvert.DeserializeObject<List<FacebookAnalyticsData>>(rawData);

					// The search runs on the main thread. The first entry whose Stats.Id equals
					// postId wins. With no match, listeners get null, the same value the failure
					// path sends.
					Device.BeginInvokeOnMainThread(()=>
					{
						FacebookAnalyticsData singlePostData = null;

						foreach(var f in parsedData)
						{
							if (f.Stats.Id == postId)
							{
								singlePostData = f;
								break;
							}
						}

						MainDispatch.LogInfo($"Got Single Facebook Analytics Data.");

						if (GotSingleFacebookAnalyticsItem != null)
							GotSingleFacebookAnalyticsItem(singlePostData);

						DependencyService.Get<INetworkIndicator>().Hide();
					});					
				}
				catch (Exception e)
				{
					// Exceptions raised before the main-thread hop land here. The event is raised
					// with null on the pool thread, not the main thread.
					DependencyService.Get<INetworkIndicator>().Hide();
					MainDispatch.LogError("Failed to Get Single Facebook Analytics Data with Exception: " + e.ToString());
					if (GotSingleFacebookAnalyticsItem != null)
						GotSingleFacebookAnalyticsItem(null);
				}
			}));
		}

		/// <summary>
		/// Gets the facebook analytics data and calls the GotFacebookAnalyticsData event
		/// </summary>
		public void GetFacebookAnalyticsData()
		{			
			// Fetches the same analytics endpoint as GetSingleFacebookAnalytics but hands the full
			// list to listeners unfiltered.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{
					MainDispatch.LogInfo("Getting Facebook Analytics Data...");

					DependencyService.Get<INetworkIndicator>().Show();

					var host = this.ApiHost;
					List<FacebookAnalyticsData> parsedData = null;
					var endpoint = $"{host}/analytics.json?{this.QueryStringAuth}";

					string rawData = string.Empty;

					using (var client = new WebClient())
					{
						rawData = client.DownloadString(endpoint); 
					}

					parsedData = JsonConvert.DeserializeObject<List<FacebookAnalyticsData>>(rawData);

					// The list is delivered on the main thread, and the indicator is hidden after
					// listeners run.
					Device.BeginInvokeOnMainThread(()=>
					{
						MainDispatch.LogInfo("Got Facebook Analytics Data.");

						if (GotFacebookAnalyticsData != null)
							GotFacebookAnalyticsData(parsedData);

						DependencyService.Get<INetworkIndicator>().Hide();
					});					
				}
				catch (Exception e)
				{
					// On failure, listeners get null on the pool thread rather than the main
					// thread.
					DependencyService.Get<INetworkIndicator>().Hide();
					MainDispatch.LogError("Failed to Get Facebook Analytics Data with Exception: " + e.ToString());
					if (GotFacebookAnalyticsData != null)
						GotFacebookAnalyticsData(null);
				}
			}));
		}

		/// <summary>
		/// Gets the social account profile image and calls the GotSocialAccountImage event
		/// </summary>
		public void GetSocialAccountProfileImage(string accountId, SocialNetwork network)
		{
			// Downloads every social account and picks the image URL for the matching selected
			// account. As a side effect, it refreshes the locally stored account list.
			ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
			{
				try
				{					
					string imageUrl = null;

					MainDispatch.LogInfo("Getting Social Account profile Image...");				
					DependencyService.Get<INetworkIndicator>().Show();

					var localStorage = DependencyService.Get<ILocalStorage>();

					var host = this.ApiHost;

					var url = $"{host}/social_accounts.json?{this.QueryStringAuth}";

					using (var client = new WebClient())
					{
						var result = client.DownloadString(url);

						var socialAccounts = JArray.Parse(result);

						foreach(var account in socialAccounts)
						{
							// An account matches only if all three conditions hold: selected is 1,
							// platform_id equals accountId, and the platform string maps to the
							// requested network. The loop does not stop at a match, so with
							// several matches the last one decides the URL.
							if (account["selected"].ToObject<int>() == 1 && 
								accountId == account["platform_id"].ToString() && 
								network == SocialAccount.StringToSocialNetwork(account["platform"].ToString()))
							{
								// A non-empty avatar_url is preferred. Facebook pages and profiles
								// without one fall back to a Graph API picture URL built from
								// accountId. Other networks without an avatar leave imageUrl null.
								if (account["avatar_url"] != null && !string.IsNullOrEmpty(account["avatar_url"].ToString()))
								{
									imageUrl = account["avatar_url"].ToString();
								}
								else if (SocialAccount.StringToSocialNetwork(account["platform"].ToString()) == SocialNetwork.Facebook_page ||
									SocialAccount.StringToSocialNetwork(account["platform"].ToString()) == SocialNetwork.Facebook_profile)
								{
									imageUrl = $"https://graph.facebook.com/{accountId}/picture?type=large&width=100&height=100";
								}
							}
						}

						//update the social accounts
						localStorage.SaveStringSecure(result, "SocialAccounts");
						// The same raw JSON is stored under two keys, once through the secure
						// store and once as a plain string. This happens only after the download
						// and parse succeed.
						localStorage.SaveString(result, "USER_SOCIAL_ACCOUNTS");
					}
						
					// imageUrl may be null even on success, either when no account matched or when
					// no avatar could be derived.
					Device.BeginInvokeOnMainThread(()=>
					{
						MainDispatch.LogInfo("Got Social Account Profile Image for account: " + network);

						if (GotSocialAccountImage != null)
							GotSocialAccountImage(imageUrl);

						DependencyService.Get<INetworkIndicator>().Hide();
					});					
				}
				catch (Exception e)
				{
					// On failure, GotSocialAccountImage is not raised, so listeners waiting on it
					// receive nothing.
					DependencyService.Get<INetworkIndicator>().Hide();
					MainDispatch.LogError("Failed to Get Social Account Profile Image with Exception: " + e.ToString());
				}
			}));		
		}	
		#endregion
	}
}
