/*
 * Sends the account-related server calls for the partial API class. These cover linking a Facebook
 * login, saving non-posting social account links, fetching and caching the selected social
 * accounts, reading the hub URL, deleting scheduled posts, uploading images and sending posts.
 * Most public methods queue work on the thread pool, build an endpoint from ApiHost (usually with
 * QueryStringAuth appended) and show the network indicator while the request runs. They report the
 * outcome through an event instead of a return value. The _Sync and Sync methods block their
 * caller and return the result directly, and the queued methods reuse them.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BeldaTra.Enums;
using RestSharp;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Interfaces;
using Xamarin.Forms;

namespace BeldaTra.Core
{
  public partial class API
  {
    /// <summary>
    /// Posts the token to the authenticated connect endpoint on a worker thread. It raises
    /// ConnectedFacebook with the server's ok flag, or with false after any exception, so callers
    /// learn the result only through that event.
    /// </summary>
    public void ConnectFacebookToAccount(string token)
    {
      // Connects the current facebook user to the currently able to be accessed account.
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
      {
        MainDispatch.LogInfo("Connecting Facebook to Account...");

        // The indicator is fetched before the try so that the catch block can also hide it; both
        // paths hide it exactly once.
        var networkIndicator = DependencyService.Get<INetworkIndicator>();
        networkIndicator.Show();

				try
				{
          string host = ApiHost;
					string endpoint = string.Format("{0}/connect_facebook_for_login?{1}", host, this.QueryStringAuth);
					HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Method = "POST";

					using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
					{
            // The body is built by concatenation with the token inserted as-is: a token abc gives
            // {"fb_login_token":"abc"}.
            string json = "{\"fb_login_token\":\"" + token + "\"}";
						streamWriter.Write(json);
						streamWriter.Flush();
						streamWriter.Close();
					}

					// GetResponse throws a WebException for error status codes, so server errors
					// end in the catch below and are reported as false.
					var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

					using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
					{
            var responseData = streamReader.ReadToEnd();
            var responseJson = JObject.Parse(responseData);

            // The indicator is hidden before the event fires, so handlers see it already off.
            networkIndicator.Hide();
            // A response without an ok field makes ToObject throw before the event fires, and the
            // catch then raises it once with false.
            if (this.ConnectedFacebook != null) { this.ConnectedFacebook(responseJson["ok"].ToObject<bool>()); }

            if (!responseJson["ok"].ToObject<bool>())
            {
              MainDispatch.LogError("Failed to Connect Facebook to Account: " + responseJson.ToString());
            }
            else
            {
              MainDispatch.LogError("Connected Facebook to account.");
            }
          }
				}
        catch (Exception e)
        {
          networkIndicator.Hide();
          MainDispatch.LogError("Failed to Connect Facebook to Account. Exception: " + e.ToString());
          if (this.ConnectedFacebook != null) { this.ConnectedFacebook(false); }
        }
      }));
    }

    /// <summary>
    /// Exchanges a Facebook token for this service's username and login token and stores both in
    /// secure storage. It then raises FacebookTokenUploadComleted(success, username, loginToken). A
    /// refused token passes nulls, while an exception passes empty strings.
    /// </summary>
    public void UploadFacebookLoginAccessToken(string token)
    {
      // Uploads an access token to the server to get an account associated with a given Facebook account.
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
      {
        MainDispatch.LogInfo("Uploading Facebook Access Token...");
        var networkIndicator = DependencyService.Get<INetworkIndicator>();
        networkIndicator.Show();

				try
				{
					string host = ApiHost;
					// Unlike ConnectFacebookToAccount, this endpoint is called without
					// QueryStringAuth.
					string endpoint = string.Format("{0}/facebook_login", host);
					HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Method = "POST";

					using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
					{
						string json = "{\"fb_login_token\":\"" + token + "\"}";
						streamWriter.Write(json);
						streamWriter.Flush();
						streamWriter.Close();
					}

					var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

					using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
					{
            var responseData = streamReader.ReadToEnd();
            var responseJson = JObject.Parse(responseData);

            networkIndicator.Hide();
            
            if (!responseJson["ok"].ToObject<bool>())
            {
              MainDispatch.LogError("Failed to Upload Facebook Access Token. Response: " + responseData);
              if (this.FacebookTokenUploadComleted != null) { this.FacebookTokenUploadComleted(false, null, null); }
            }
            else
            {
              MainDispatch.LogInfo("Uploaded Facebook Login Token Successfully.");

              // Both fields must be present. A missing one throws into the catch, which reports
              // failure even though ok was true, and nothing is saved.
              string login_token = responseJson["login_token"].ToString();
              string username = responseJson["username"].ToString();

              // SaveStringSecure takes the value first and the storage key second, as in every
              // call in this file.
              DependencyService.Get<ILocalStorage>().SaveStringSecure(username, "USERINFO_UN");
              DependencyService.Get<ILocalStorage>().SaveStringSecure(login_token, "USERINFO_TOKENPASS");

              if (this.FacebookTokenUploadComleted != null) { this.FacebookTokenUploadComleted(true, username, login_token); }             
            }            
          }
				}
        catch (Exception e)
        {
          networkIndicator.Hide();
          MainDispatch.LogError("Failed to Upload Facebook Access Token. Exception: " + e.ToString());
          if (this.FacebookTokenUploadComleted != null) { this.FacebookTokenUploadComleted(false, string.Empty, string.Empty); }
        }
      }));
    }

    /// <summary>
    /// Stores a public profile link for a network. The platform id is taken from the last path
    /// segment of the link. AddedNonpostingAccount reports true only when the server accepts the
    /// link and the selected accounts can be reloaded afterwards.
    /// </summary>
    public void SetNonPostingAccountURL(SocialNetwork network, string url)
    {
      // Set's the forward facing URL of a given social network.  Used on the end user room to render a social account link.
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
      {
				MainDispatch.LogInfo("Updating Non Posting Account...");

				var networkIndicator = DependencyService.Get<INetworkIndicator>();
				networkIndicator.Show();

				try
				{
          // Networks outside the four cases leave platformString empty, and the request is still
          // sent with that empty platform.
          string platformString = string.Empty;
          string platformId = string.Empty;

					switch (network)
					{
						case SocialNetwork.GooglePlus:
							platformString = "Google";
							break;
						case SocialNetwork.Instagram:
							platformString = "Instagram";
							break;
						case SocialNetwork.Pinterest:
							platformString = "Pinterest";
							break;
						case SocialNetwork.Yelp:
							platformString = "Yelp";
							break;
					}

					// Trimming one trailing slash makes the last segment the id. For example,
					// "site/name/" becomes "site/name"; the last slash is at index 4, so
					// everything before index 5 is removed, leaving "name". A link with no slash
					// gives index 0 and uses the whole link as the id.
					if (url.EndsWith("/")) { url = url.Remove(url.Length - 1); }

					int platformIdIndex = (url.LastIndexOf("/") + 1);
					platformId = url.Remove(0, platformIdIndex);

					string host = ApiHost;

					// The scheme is added after the id is extracted so the id is unaffected.
					// Contains matches anywhere in the string, not only at the start.
					if (!url.Contains("http://") && !url.Contains("https://"))
					{
            url = "https://" + url;
					}

          string endpoint = string.Format("{0}/set_non_posting_social_accounts?{1}", host, this.QueryStringAuth);
					HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
					httpWebRequest.ContentType = "application/json";
					httpWebRequest.Method = "POST";

					using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
					{
						// The server expects an array; this sends a single-element array for the
						// one network being updated.
						string json = "[{\"platform\":\"" + platformString +
							"\",\"platform_id\":\"" + platformId +
							"\",\"link\":\"" + url +							
							"\"}]";
						streamWriter.Write(json);
						streamWriter.Flush();
						streamWriter.Close();
					}

          var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

          // Read the response.
					using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
					{
						var responseData = streamReader.ReadToEnd();
						var responseJson = JObject.Parse(responseData);
						if (responseJson["ok"].ToObject<bool>())
						{
              MainDispatch.LogInfo("Updated Non-Posting Accounts Successfully.");
              // This reload runs synchronously on the same worker thread. Because
              // GetSelectedSocialAccounts_Sync falls back to the cache, a failed fetch can still
              // count as success if cached data parses.
              List<SocialAccount> personalAccounts = this.GetSelectedSocialAccounts_Sync();
              if (personalAccounts != null)
              {
								if (this.AddedNonpostingAccount != null) { this.AddedNonpostingAccount(true); }
							}
              else
              {
								if (this.AddedNonpostingAccount != null) { this.AddedNonpostingAccount(false); }
							}
						}
						else
						{
						  MainDispatch.LogInfo("Failed to update Non-Posting Accounts. Response: " + responseData);
							if (this.AddedNonpostingAccount != null) { this.AddedNonpostingAccount(false); }
						}
					}

					// On the normal path the indicator is hidden only after the event has been
					// raised.
					networkIndicator.Hide();

				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to Update Non Posting Account with Exception: " + e.ToString());
					networkIndicator.Hide();
					if (this.AddedNonpostingAccount != null) { this.AddedNonpostingAccount(false); }
				}

      }));
    } // setNonPostingAccountURL

    /// <summary>
    /// Blocks the caller while it downloads the account list, keeping only selected accounts. If
    /// the download or parse fails it rebuilds the list from the secure cache. It returns null only
    /// when both fail, and an empty list when no account is selected.
    /// </summary>
    public List<SocialAccount> GetSelectedSocialAccounts_Sync()
    {
      MainDispatch.LogInfo("Getting Selected Social Accounts...");

			var localStorage = DependencyService.Get<ILocalStorage>();

      string host = ApiHost;
			string endpoint = string.Format("{0}/social_accounts.json?{1}", host, this.QueryStringAuth);

			// This empty list is always replaced, either by a parse result or by null.
			List<SocialAccount> socialAccountList = new List<SocialAccount>();
			using (var client = new WebClient())
			{
        try
        {          
          // Save the response to DataStore

          string response = client.DownloadString(endpoint);
					// The response is stored, in the secure cache and under a non-secure key, only
					// once the accounts are read from it.
					JArray jarray = JArray.Parse(response);
					socialAccountList = this.ParseSocialAccountJson(jarray);
					localStorage.SaveStringSecure(response, "SocialAccounts");
          // A second copy goes into plain storage under a different key; the cache fallback below
          // reads only the secure copy.
          localStorage.SaveString(response, "USER_SOCIAL_ACCOUNTS");
				}
				catch (Exception e)
				{
					MainDispatch.LogError("Failed to refresh Social Account Data. Exception: " + e.ToString());

          MainDispatch.LogInfo("Trying to load social accounts from Cache...");
          try
					{
						// A missing or unparsable cached value throws here and is handled by the
						// inner catch.
						string savedResponse = localStorage.GetStringSecure("SocialAccounts");
						JArray jarray = JArray.Parse(savedResponse);
						socialAccountList = this.ParseSocialAccountJson(jarray);
					}
					catch (Exception innere)
					{
            MainDispatch.LogError("Failed to load Social Account data from Cache. Exception: " + innere.ToString());
            // Null lets callers tell "no data at all" apart from an empty list meaning no account
            // is selected.
            socialAccountList = null;
					}
				}
			}

      MainDispatch.LogInfo("Got Selected Social Accounts.");      

      return socialAccountList;
    } // getSelectedSocialAccounts

    /// <summary>
    /// Checks every selected account again: a valid one goes to succeeded, an invalid one with a
    /// token to failed, and one never signed in (no token) to lacking.
    /// </summary>
    public Task RevalidateAllAccounts(Action<SocialAccount> succeeded, Action<SocialAccount> failed, Action<SocialAccount> lacking)
    {
      return Task.Run(() =>
      {
        // A null result is treated as an empty list, so no callback runs. The callbacks execute on
        // the task's thread-pool thread, one account at a time.
        foreach (var account in GetSelectedSocialAccounts_Sync() ?? new List<SocialAccount>())
        {
          // The token check comes first, so an account without a token goes to lacking even if its
          // Valid flag is true.
          if (string.IsNullOrEmpty(account.Token))
            lacking(account);
          else if (account.Valid)
            succeeded(account);
          else
            failed(account);
        }
      });
    }

    /// <summary>
    /// Maps each array entry whose selected value is 1 to a SocialAccount. The fields read directly
    /// must exist; if any entry lacks one, the lookup returns null and ToString or ToObject throws,
    /// aborting the whole parse and sending the caller to its fallback.
    /// </summary>
    private List<SocialAccount> ParseSocialAccountJson(JArray jarray)
    {
      List<SocialAccount> list = new List<SocialAccount>();
			foreach (JToken account in jarray)
			{
        if (account["selected"].ToObject<int>() != 1)
				{
          continue;
				}

				SocialAccount personalAccount = new SocialAccount();

        personalAccount.Username = account["username"].ToString();
        personalAccount.BrandID = account["brand_id"].ToString();
        personalAccount.Platform = account["platform"].ToString();
        personalAccount.PlatformID = account["platform_id"].ToString();
        personalAccount.Token = account["token"].ToString();
        personalAccount.Secret = account["secret"].ToString();
        personalAccount.Valid = account["valid"].ToObject<bool>();
				// Only entries with selected equal to 1 reach this line, and 1 converts to true,
				// so every returned account has Selected set.
				personalAccount.Selected = account["selected"].ToObject<bool>();
				personalAccount.Network = SocialAccount.StringToSocialNetwork(account["platform"].ToString());

				// reverb is optional; when it is absent ReverbEnabled keeps its default.
				if (account["reverb"] != null)
				{
          personalAccount.ReverbEnabled = account["reverb"].ToObject<bool>();
				}
				// An empty avatar_url counts as absent and falls through to the Facebook fallback
				// below.
				if ((account["avatar_url"] != null) && (!string.IsNullOrEmpty(account["avatar_url"].ToString())))
				{
          if (personalAccount.Network == SocialNetwork.Twitter)
          {
						// Normal is too small of an image to be accpetable, Get back the default
						string url = account["avatar_url"].ToString();
						// Every "_normal" occurrence is removed, so ".../pic_normal.jpg" becomes
						// ".../pic.jpg".
						if (url.Contains("_normal")) { url = url.Replace("_normal", string.Empty); }

						personalAccount.AvatarUrl = url;
					}
					else
					{
						personalAccount.AvatarUrl = account["avatar_url"].ToString();
					}
				}
				else if ((personalAccount.Network == SocialNetwork.Facebook_page) || (personalAccount.Network == SocialNetwork.Facebook_profile))
				{
          personalAccount.AvatarUrl = string.Format("https://graph.facebook.com/{0}/picture?type=large&width=100&height=100", personalAccount.PlatformID);
				}

        list.Add(personalAccount);
      }

      return list;
    } // parseSocialAccountJson

    /// <summary>
    /// Blocking version of GetLikeableHubUrl. It reads hubsite_url from the user endpoint, stores
    /// it securely and returns it, or returns an empty string after any failure, including a
    /// missing field.
    /// </summary>
    public string GetLikeableHubUrlSync()
    {
      MainDispatch.LogInfo("Getting Likeable Hub URL...");

			try
			{
				// The indicator is looked up again on each use rather than held in a variable, so
				// the catch can hide it without sharing state.
				DependencyService.Get<INetworkIndicator>().Show();
				var localStorage = DependencyService.Get<ILocalStorage>();

  			string host = ApiHost;
	  		string endpoint = string.Format("{0}/user.json?{1}", host, this.QueryStringAuth);

				using (var client = new WebClient())
				{
          var response = client.DownloadString(endpoint);
					JToken rootUser = JObject.Parse(response);
					localStorage.SaveStringSecure(rootUser["hubsite_url"].ToString(), "USERINFO_HUB_URL");
					DependencyService.Get<INetworkIndicator>().Hide();
					return rootUser["hubsite_url"].ToString();
				}
			}
			catch (System.Exception e)
			{
        DependencyService.Get<INetworkIndicator>().Hide();
        MainDispatch.LogError("Failed to Get Likeable Hub URL with Exception: " + e.ToString());
        return string.Empty;
      }
    }

    /// <summary>
    /// Performs the same request as GetLikeableHubUrlSync on a worker thread. Success raises
    /// GotLikeableHubUrl on the main thread, while failure raises it with an empty string on the
    /// worker thread, so handlers must cope with either thread.
    /// </summary>
    public void GetLikeableHubUrl()
    {  
      MainDispatch.LogInfo("Getting Likeable Hub URL...");    

      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
      {       
				try
				{
					DependencyService.Get<INetworkIndicator>().Show();
					var localStorage = DependencyService.Get<ILocalStorage>();

					string host = ApiHost;
					string endpoint = string.Format("{0}/user.json?{1}", host, this.QueryStringAuth);

					using (var client = new WebClient())
					{
            var response = client.DownloadString(endpoint);
						JToken rootUser = JObject.Parse(response);
						localStorage.SaveStringSecure(rootUser["hubsite_url"].ToString(), "USERINFO_HUB_URL");

						// Hiding the indicator and raising the event are both marshalled to the
						// main thread on success; the secure save has already happened on the
						// worker.
						Device.BeginInvokeOnMainThread(() =>
						{
							string hubUrl = rootUser["hubsite_url"].ToString();
							MainDispatch.LogInfo("Got Likeable Hub URL Successfully. URL = " + hubUrl);
							DependencyService.Get<INetworkIndicator>().Hide();
							if (this.GotLikeableHubUrl != null) { this.GotLikeableHubUrl(hubUrl); }
						});
					}
				}
				catch (System.Exception e)
				{
					// On failure the event fires before the indicator is hidden.
					if (this.GotLikeableHubUrl != null) { this.GotLikeableHubUrl(string.Empty); }

					DependencyService.Get<INetworkIndicator>().Hide();
					MainDispatch.LogError("Failed to Get Likeable Hub URL with Exception: " + e.ToString());
				}
      }));
    }

    /// <summary>
    /// Runs GetSelectedSocialAccounts_Sync on a worker thread and raises GotSelectedSocialAccounts
    /// there, possibly with null when neither the server nor the cache produced a list.
    /// </summary>
    public void GetSelectedSocialAccounts()
    {
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
      {
        var accounts = GetSelectedSocialAccounts_Sync();
        if (GotSelectedSocialAccounts != null)
        {
          GotSelectedSocialAccounts(accounts);
        }
      }));

    }

    /// <summary>
    /// Posts a post id to the delete endpoint on a worker thread and raises DeletePostCompleted
    /// with the server's ok flag.
    /// </summary>
    public void DeletePost(string postId)
    {
			// Deletes a scheduled post on the server... if it hasn't been posted yet.

			System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
			{
				MainDispatch.LogInfo("Deleting Upcoming Post with Post ID: " + postId);

				var networkIndicator = DependencyService.Get<INetworkIndicator>();
				networkIndicator.Show();

				try
				{
					string host = ApiHost;
          string endpoint = string.Format("{0}/delete_post?{1}", host, this.QueryStringAuth);
          HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(endpoint);
          httpWebRequest.ContentType = "application/json";
          httpWebRequest.Method = "POST";

					using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
					{
						// The id is inserted as a JSON string: post id 42 gives {"post_id":"42"}.
						string json = "{\"post_id\":\"" + postId + "\"}";
						streamWriter.Write(json);
						streamWriter.Flush();
						streamWriter.Close();
					}

					var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

					using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
					{
						var responseData = streamReader.ReadToEnd();
						var responseJson = JObject.Parse(responseData);

						// DeletePostCompleted is raised before logging. On the exception path only
						// the log and the indicator are touched, and no event is raised.
						this.DeletePostCompleted(responseJson["ok"].ToObject<bool>());

						if (!responseJson["ok"].ToObject<bool>())
						{
						  MainDispatch.LogError("Failed to Delete Upcoming Post. Response: " + responseData);
						}
						else
						{
              MainDispatch.LogInfo("Deleted Upcoming Post Successfully.");
						}
					}

					networkIndicator.Hide();
				}
				catch (Exception e)
				{
					networkIndicator.Hide();
					MainDispatch.LogError("Failed to Delete Upcoming Post. Exception: " + e.ToString());
				}
			}));
		} // DeletePost

    /// <summary>
    /// Runs UploadImageSync on a worker thread and raises UploadedImage on the main thread with the
    /// returned URL, or with an empty string on failure.
    /// </summary>
    public void UploadImage(string filePath)
    {
      System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
      {        
        string resultImage = this.UploadImageSync(filePath);
				if (UploadedImage != null)
				{
					Device.BeginInvokeOnMainThread(() =>
					{
						this.UploadedImage(resultImage);
					});
				}
			}));
    }

    /// <summary>
    /// Sends the file as a multipart POST through RestSharp and returns the url field of an ok
    /// response. Any failure, from reading the file to parsing the reply, returns an empty string.
    /// </summary>
    public string UploadImageSync(string filePath)
    {
			// Uploads an image to S3 and returns the URL.

			try
			{
				MainDispatch.LogInfo("Uploading Image to S3...");

				var networkIndicator = DependencyService.Get<INetworkIndicator>();
				networkIndicator.Show();
				string host = ApiHost;
				// The whole file is read into memory before the request is built, and an
				// unreadable path throws into the catch.
				byte[] fileBytes = File.ReadAllBytes(filePath);
				var client = new RestClient(host);
        var request = new RestRequest(string.Format("/image_upload?{0}", this.QueryStringAuth), Method.POST);
				// The field name is image_upload, with a fixed file name and JPEG content type
				// whatever the actual file is.
				request.AddFile("image_upload", fileBytes, "temp_image.jpg", "image/jpg");
				IRestResponse response = client.Execute(request);
				Console.WriteLine(response);
				// A transport failure that leaves Content empty or non-JSON makes Parse throw,
				// which also yields an empty string.
				JObject responseJson = JObject.Parse(response.Content);
				networkIndicator.Hide();

				if (responseJson["ok"].ToObject<bool>())
				{
          MainDispatch.LogInfo("Uploaded Image for Post Successfully.");
          return responseJson["url"].ToString();
				}
				else
				{
					MainDispatch.LogError("Failed to Upload Image for Post. Response: " + responseJson);
					return string.Empty;
				}
			}
			catch (Exception e)
			{
				// The earlier networkIndicator variable is scoped inside the try, so the catch
				// hides the indicator through a fresh lookup.
				DependencyService.Get<INetworkIndicator>().Hide();
				MainDispatch.LogError("Failed to Upload Image for Post with Exception: " + e.ToString());
				return string.Empty;
			}
    } // UploadImageSync

    public void SendPostJSON(string json, string pendingId, string imagePath = null)
    {
			// Send's a Post to the server.  Post json parameter should comeback from the NewPostViewController.
			// Post Image is optional, but can be set if we need to upload an image to go along with the post.
			// This overload is the clean overload, and just sends the data over without precautions for failed requests.
					string finalImageUrl = string.Empty;
					// The image upload and the JSON edit below run synchronously on the caller's
					// thread before anything is queued. A malformed json argument therefore throws
					// to the caller rather than being logged.
					if (imagePath != null)
					{
						if (File.Exists(imagePath))
						{
							finalImageUrl = this.UploadImageSync(imagePath);
							// A missing file or a failed upload does not stop the post; it is then
							// sent without an image URL.
							if (!string.IsNullOrEmpty(finalImageUrl))
							{
								MainDispatch.LogInfo("Uploaded Image for Post");
							}
							else
							{
								MainDispatch.LogError("Failed to Upload Image for Post.  Uploaded File URL is empty or null.");
							}
						}
            else
            {
              MainDispatch.LogInfo("Can't Upload Post Image. Image does not exist at path: " + imagePath);
            }
					}

					string postJson = string.Empty;

				JObject postObj = JObject.Parse(json);

				if (!string.IsNullOrEmpty(finalImageUrl))
				{
          // Every element of details receives the same image_url. details must exist whenever an
          // upload succeeded, otherwise this loop throws to the caller.
          foreach (JToken jt in postObj["details"])
					{
						jt["image_url"] = finalImageUrl;
					}
				}

				postJson = postObj.ToString();

        MainDispatch.LogInfo("Sending post...");
				string host = ApiHost;
        // The endpoint and final body are fixed before queueing, so the worker only performs the
        // POST.
        string endpoint = string.Format("{0}/post?{1}", host, this.QueryStringAuth);

        System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(delegate (object a)
				{
          var networkIndicator = DependencyService.Get<INetworkIndicator>();
					try
					{
						networkIndicator.Show();
						var httpWebRequest = (HttpWebRequest)WebRequest.Create(endpoint);
						httpWebRequest.ContentType = "application/json";
						httpWebRequest.Method = "POST";
            // TimeSpan.FromSeconds(10) is exactly 10000 ms, so the ceiling stays at 10000. A
            // timeout raises a WebException that lands in the catch below.
            httpWebRequest.Timeout = (int)Math.Ceiling(TimeSpan.FromSeconds(10).TotalMilliseconds);

            using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
							{
								streamWriter.Write(postJson);
								streamWriter.Flush();
								streamWriter.Close();
							}

							var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

							using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
							{
								var responseData = streamReader.ReadToEnd();
								var responseJson = JObject.Parse(responseData);

                // The event is raised with the server's ok flag before the branch below handles
                // success and failure.
                if (this.PostUploadCompleted != null) { this.PostUploadCompleted(responseJson["ok"].ToObject<bool>()); }

                if (!responseJson["ok"].ToObject<bool>())
								{
                  if (this.PostUploadCompleted != null) { this.PostUploadCompleted(false); }

                  MainDispatch.LogError("Failed to Send Post. Response: " + responseData);
								}
								else
								{
									MainDispatch.LogInfo("Submitted Post Successfully.");
                  // Only a successful send marks the pending post as finished with true. Failure
                  // and exception paths leave the pending entry as it was.
                  PendingPostsManager.MainManager.FinishedPendingPost(pendingId, true);
								}						
            }

						networkIndicator.Hide();
					}
					catch (Exception e)
          {
            if (this.PostUploadCompleted != null) { this.PostUploadCompleted(false); }
            
            networkIndicator.Hide();
            MainDispatch.LogError("Failed to Send Post with Exception: " + e.ToString());
          }
        }
        ));
    } // SendPostJSON



  } // class
} //namespace
