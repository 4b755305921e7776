/*
 * Wraps the app's HTTP back end: each public method queues its work on the thread pool, sends one
 * request to ApiHost, parses the JSON reply and reports the outcome through one of the events
 * declared below instead of a return value. The constructor builds a single credential query
 * string from values in secure local storage plus an Android app version tag. Every authenticated
 * request appends that string in encoded form through QueryStringAuth. Calls return at once, so
 * callers must subscribe to the matching event before calling, and handlers may run on the main
 * thread or on a pool thread depending on the method.
 */
using System;
using RestSharp;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using BeldaTra.Facebook;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BeldaTra.Interfaces;
using BeldaTra.Misc;
using static BeldaTra.Analytics.Dispatch;
using System.Linq;
using Android.Content;


namespace BeldaTra.Core {
    public partial class API {
        /// <summary>
        /// Host roots for the three environments; the constructor assigns only ProdApiHost to
        /// ApiHost.
        /// </summary>
        public readonly string ProdApiHost = "https://api.service.example";
        public readonly string DevApiHost = "http://dev.service.example:8080";
        public readonly string StagingApiHost = "https://staging.service.example";

        /// <summary>
        /// Raw credentials in the form "username=u&amp;login_token=t&amp;sign=android_1.2_12" (or
        /// with bcrypt_pw instead of login_token). Set once in the constructor and only read
        /// afterwards.
        /// </summary>
        private string queryStringAuth;

        #region Properties

        #region API DEFINITIONS

        #region HUB PAGE DEFINITIONS

        /// <summary>
        /// Results come back through these events; the methods shown here raise DidRemoveGPost,
        /// DidLoadResources, DidLoadInbox, GotSignupQuestions, CreatedAccount and
        /// DidSetHubsiteData, each after checking that there is a subscriber.
        /// </summary>
        public event DidLoadResourcesDelegate DidLoadResources;
        public event SetSocialAccountSelectedDelegate SetSocialAccountActive;
        public event SentPasswordResetDelegate SentPasswordReset;
        public event GetOwnedSubscriptions GotMySubscriptions;
        public event SetNewsSubscriptions SetNewsSubscriptions;
        public event SetReverbDelegate SetReverbFinished;
        public event SavedListeningKeywordDelegate SavedListeningKeyword;
        public event FinishedGettingFacebookListeningData GotFacebookListeningData;
        public event FinishedGettingLinkedInListeningData GotLinkedInListeningData;

        #endregion

        #region POST PAGE DEFINITIONS

        public event SendLegacyLoginFinished LoginCompleted;

        public event SendPostFinished PostUploadCompleted;

        public event GetUpcomingPostsDelegate GetUpcomingPostsCompleted;

        public event DeletePostDelegate DeletePostCompleted;

        #endregion

        #region NEWS FEED

        public event LoadNewsFeedDelegate LoadedNewsFeed;

        public event LoadedNewsItemDelegate LoadedNewsItem;

        public event SelectedSocialAccountsDelegate GotSelectedSocialAccounts;

        public event LoadedIdeasDelegate LoadedIdeasFeed;

        #endregion

        #region SOCIAL ACCOUNTS

        public event GetTorriRexUrlFinished GotLikeableHubUrl;

        public event UploadFacebookAccessTokenCompleted FacebookTokenUploadComleted;

        public event AddNonpostingSocialAccountCompleted AddedNonpostingAccount;

        public event FinishedLikeingFacebookPost LikedFacebookPost;

        public event FinishedCommentingOnFacebookPost CommentedOnFacebookPost;

        public event FinishedRemovingSocialAccount RemovedSocialAccount;

        public event ConnectedFacebookToAccount ConnectedFacebook;

        #endregion

        #region PROFILE PAGE
        public event GotSubscriptionTagsDelegate GotSubscriptionTags;
        #endregion

        #region LOGIN PAGE

        public event CheckLoginFinishedDelegate CheckLoginFinished;

        #endregion

        #region IM OVERDUE SIMPLIFYIN' THIS APP

        public event GotSocialAccountProfileImage GotSocialAccountImage;

        public event GotFacebookAnalyticsDataDelegate GotFacebookAnalyticsData;

        public event FinishedGettingTwitterListeningData GotTwitterListeningData;

        public event GotSingleFacebookAnalyticsDelegate GotSingleFacebookAnalyticsItem;

        public event DeletedFacebookListeningItemDelegate DeletedFacebookListeningItem;

        public event FavoritedTweetDelegate FavoritedTweet;

        public event UnfavoritedTweetDelegate UnfavoritedTweet;

        public event RetweetedTweetDelegate RetweetedTweet;

        public event DeletedTweetDelegate DeletedTweet;

        public event RepliedToTweetDelegate RepliedToTweet;

        public event FinishedGettingTwitterKeywordListeningData GotTwitterKeywordListeningData;

        public event GotListeningKeywordsDelegate GotListeingKeywords;

        public event RemovedListeningKeywordDelegate RemovedListeningKeyword;

        public event GotHubSiteDataDelegate GotHubSiteData;

        public event SetHubsiteDataDelegate DidSetHubsiteData;

        public event CreatedAccountDelegate CreatedAccount;

        public event GotSignupQuestionsDelegate GotSignupQuestions;

        public event UploadedImageDelegate UploadedImage;

        public event DidLoadInboxDelegate DidLoadInbox;

        public event RemoveGPostDelegate DidRemoveGPost;

        #endregion

        #endregion


        /// <summary>
        /// The value every authenticated URL here appends after '?', so requests carry a single
        /// auth parameter rather than the raw pairs.
        /// </summary>
        public string QueryStringAuth {
            get {
                return QueryStringAuthHashed;
            }
        }

        /// <summary>
        /// The sign pair is appended last in the constructor, so cutting at the last '&amp;' drops
        /// it: "username=a&amp;login_token=t&amp;sign=android_1.2_12" becomes
        /// "username=a&amp;login_token=t". With no stored credentials the string starts with
        /// "&amp;sign=", the last '&amp;' is at index 0, and the result is empty.
        /// </summary>
        public string QueryStringAuthWithoutSign {
            get {
                return queryStringAuth.Remove(queryStringAuth.LastIndexOf('&'));
            }
        }

        /// <summary>
        /// The raw pairs are converted to JSON by QueryStringToJson, then passed to
        /// EncryptAndEncode, and the output is placed in one "auth=" pair.
        /// </summary>
        public string QueryStringAuthHashed {
            get {
                return string.Format("auth={0}", ParameterObfuscator.EncryptAndEncode(ParameterObfuscator.QueryStringToJson(queryStringAuth)));
            }
        }

        /// <summary>
        /// Only the constructor sets this, so every request uses the production host.
        /// </summary>
        public string ApiHost { get; private set; }

        public bool DevelopmentMode { get; private set; }

        #endregion

        /// <summary>
        /// Needs the Forms DependencyService to provide ILocalStorage and needs
        /// App.AndroidMainActivity to be set before any instance is created, because both are read
        /// here.
        /// </summary>
        public API() {
            ApiHost = ProdApiHost;
            queryStringAuth = null;

            // Both credential kinds are read up front; they decide which pair goes into the auth
            // string below.
            var UsingTokenLogin = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_TOKENPASS");
            var bcrypt = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_BPASS");

            // The bcrypt pair is written first, so a stored login token, checked next, replaces
            // it; when both are stored, only username and login_token are sent.
            if (!string.IsNullOrEmpty(bcrypt)) {
                var username = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_UN");
                queryStringAuth = String.Format(
                    "username={0}&bcrypt_pw={1}",
                    username, bcrypt);
            }

            // Runs after the bcrypt branch and overwrites its result.
            if (!string.IsNullOrEmpty(UsingTokenLogin)) {
                var username = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_UN");
                queryStringAuth = String.Format(
                    "username={0}&login_token={1}",
                    username, UsingTokenLogin);
            }
            
            var platformName = string.Empty;
            var platformVersion = string.Empty;
            var platformVersionCode = string.Empty;

            // The platform tag is fixed to Android; version name and version code both come from
            // the package info of the main activity.
            platformName = "android";
            platformVersion = App.AndroidMainActivity.PackageManager.GetPackageInfo(App.AndroidMainActivity.PackageName, 0).VersionName;
            platformVersionCode = App.AndroidMainActivity.PackageManager.GetPackageInfo(App.AndroidMainActivity.PackageName, 0).VersionCode.ToString();

            // Appended even when no credentials were found; formatting a null string gives an
            // empty one, so the result is just "&sign=android_<name>_<code>".
            queryStringAuth = String.Format("{0}&sign={1}_{2}_{3}", queryStringAuth, platformName, platformVersion, platformVersionCode);

            MainDispatch.LogInfo("New API Instance Created. API Host = " + ApiHost);

            // SaveStringSecure takes the value first and the key second, matching its other uses
            // in this class, so the current host is stored under "HOST_NAME".
            DependencyService.Get<ILocalStorage>().SaveStringSecure(ApiHost, "HOST_NAME");
        }

        #region Hub Page


        #region GPOSTS

        /// <summary>
        /// Asks the server to remove one item by id and raises DidRemoveGPost on the main thread
        /// with true only when the reply holds "ok": true. A missing or false "ok", an unparsable
        /// reply, or a network error all give false.
        /// </summary>
        public void RemoveGPost(string gpostId) {
            ThreadPool.QueueUserWorkItem((x) => {


                try {

                    MainDispatch.LogInfo("Removing Gpost...");

                    DependencyService.Get<INetworkIndicator>().Show();

                    var apiHost = ApiHost;
                    var client = new RestClient(apiHost);
                    // The auth string rides in the URL while the id is sent as a JSON body
                    // {"gpost_id": ...}.
                    var request = new RestRequest(string.Format("/remove_gpost?{0}", QueryStringAuth), Method.POST);
                    request.RequestFormat = DataFormat.Json;
                    request.AddBody(new { gpost_id = gpostId });


                    // On a transport failure RestSharp returns a response instead of throwing, so
                    // an empty Content makes the JSON parse below throw, and that is handled by
                    // the catch.
                    var response = (RestResponse)client.Execute(request);


                    JObject jsonObject = JObject.Parse(response.Content);
                    DependencyService.Get<INetworkIndicator>().Hide();

                    // The null check keeps a reply without "ok" on the failure path instead of
                    // throwing.
                    if (jsonObject["ok"] != null && jsonObject["ok"].ToObject<bool>()) {
                        if (DidRemoveGPost != null) {
                            Device.BeginInvokeOnMainThread(() => {
                                DidRemoveGPost(true);
                            });
                        }
                    }
                    else {
                        MainDispatch.LogError("Failed to Remove GPOST: " + jsonObject);

                        if (DidRemoveGPost != null) {
                            Device.BeginInvokeOnMainThread(() => {
                                DidRemoveGPost(false);
                            });
                        }
                    }
                }

                catch (Exception ex) {

                    // Any exception also hides the network indicator, which was shown before the
                    // request began.
                    MainDispatch.LogError("Failed to Remove GPOST: " + ex);
                    DependencyService.Get<INetworkIndicator>().Hide();

                    if (DidRemoveGPost != null) {
                        Device.BeginInvokeOnMainThread(() => {
                            DidRemoveGPost(false);
                        });
                    }
                }
            });
        }

        #endregion

        #region EVENTS

        /// <summary>
        /// Sends an analytics event object as a JSON POST and only logs the outcome; no event is
        /// raised, so callers get no result.
        /// </summary>
        public void RecordEvent(JObject postObject) {
            ThreadPool.QueueUserWorkItem((x) => {


                try {

                    DependencyService.Get<INetworkIndicator>().Show();

                    MainDispatch.LogInfo("Recording Event...");

                    var host = ApiHost;
                    // Built with HttpWebRequest instead of RestSharp, so the host and path are
                    // joined by hand here.
                    string url = string.Format("{0}/eventrecord?{1}", host, QueryStringAuth);

                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";

                    // Writing the JObject calls its ToString, which sends indented JSON text as
                    // the body.
                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream())) {
                        streamWriter.Write(postObject);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream())) {
                        var data = streamReader.ReadToEnd();
                        JObject obj = JObject.Parse(data);

                        // On success the indicator is hidden on the main thread; in the catch it
                        // is hidden from the pool thread.
                        Device.BeginInvokeOnMainThread(() => {
                            DependencyService.Get<INetworkIndicator>().Hide();
                        });

                        // A reply without "ok" throws here and ends up logged by the catch as an
                        // exception.
                        if (obj["ok"].ToObject<bool>()) {
                            MainDispatch.LogInfo("Posted Event Successfully:\n" + postObject);
                        } else {
                            MainDispatch.LogError("Failed to Post Event. Response: " + obj);
                        }
                    }
                }


                catch (Exception ex) {
                    MainDispatch.LogError("Failed to Post Event. Exception: " + ex.ToString());
                    DependencyService.Get<INetworkIndicator>().Hide();
                }
            });
        }

        #endregion

        #region HUBSITE DATA

        /// <summary>
        /// Downloads the resource list and raises DidLoadResources from the pool thread, not the
        /// main thread, so handlers that touch UI must marshal themselves. The argument is the
        /// "data" array on success and null on any failure.
        /// </summary>
        public void LoadResourcesPage() {
            ThreadPool.QueueUserWorkItem((x) => {


                try {

                    MainDispatch.LogInfo("Getting Resources...");

                    // No network indicator is shown for this request.
                    var url = string.Format("{0}/resources.json?{1}", ApiHost,QueryStringAuth);

                    using (WebClient client = new WebClient()) {
                        var data = client.DownloadString(url);
                        JObject obj = JObject.Parse(data);

                        if (obj["ok"].ToObject<bool>() == true) {

                            var resources = obj["data"].ToObject<JArray>();
                            if (DidLoadResources != null) {
                                DidLoadResources(resources);
                            }

                            MainDispatch.LogInfo("Got Hubsite Data");
                        }


                        else {
                            // A reply with "ok": false still produces the null callback, so
                            // subscribers see the same signal as for an exception.
                            if (DidLoadResources != null) {
                                DidLoadResources(null);
                            }
                            MainDispatch.LogInfo("Failed to get Hubsite Data: " + obj["err"]);
                        }
                    }
                }

                catch (Exception ex) {

                    if (DidLoadResources != null) {
                        DidLoadResources(null);
                    }

                    MainDispatch.LogError("Failed to load resources page: " + ex);
                }
            });
        }

        #endregion

        #region INBOX


        /// <summary>
        /// Fetches referral messages, maps each JSON item to an InboxData, sorts them newest first
        /// and passes the list to DidLoadInbox. On success the event fires on the pool thread; on
        /// failure it fires on the main thread with null.
        /// </summary>
        public void LoadInbox() {
            ThreadPool.QueueUserWorkItem((x) => {


                try {

                    MainDispatch.LogInfo("Getting Inbox data");

                    DependencyService.Get<INetworkIndicator>().Show();

                    var apiHost = ApiHost;
                    var client = new RestClient(apiHost);
                    // This endpoint returns a bare JSON array, not an object with "ok", so success
                    // is judged only by whether parsing works.
                    var request = new RestRequest(string.Format("/referrals.json?{0}", QueryStringAuth), Method.GET);
                    request.RequestFormat = DataFormat.Json;


                    var response = (RestResponse)client.Execute(request);


                    // An empty array is still a success and produces an empty list, not null.
                    JArray jsonObject = JArray.Parse(response.Content);
                    DependencyService.Get<INetworkIndicator>().Hide();

                    if (jsonObject.Count > 0) {
                        MainDispatch.LogInfo("Got Inbox data successfully.");
                    }
                    else {
                        MainDispatch.LogInfo("No Inbox data found");
                    }

                    var inboxItems = new List<InboxData>();

                    foreach (var item in jsonObject) {
                        var inboxItem = new InboxData();

                        // Every one of these keys must be present; a missing one makes ToObject or
                        // ToString throw, which the outer catch turns into a null callback for the
                        // whole inbox.
                        inboxItem.BrandId = item["brand_id"].ToObject<long>();
                        inboxItem.Content = item["content"].ToString();
                        inboxItem.Email = item["email"].ToString();
                        inboxItem.FormType = item["form_type"].ToString();
                        inboxItem.Id = item["id"].ToObject<long>();
                        inboxItem.Message = item["message"].ToString();
                        inboxItem.Name = item["name"].ToString();
                        inboxItem.PromoId = item["promo_id"].ToObject<long>();
                        inboxItem.ReferEmail = item["refer_email"].ToString();
                        inboxItem.ReferName = item["refer_name"].ToString();
                        // New items always start unread; nothing from the reply changes this.
                        inboxItem.HasRead = false;

                        // Dates are the only optional fields: an absent or unparsable value
                        // becomes DateTime.MinValue instead of failing the whole load.
                        try {
                            inboxItem.SubmitDate = item["submit_date"].ToObject<DateTime>();
                        } catch {
                            inboxItem.SubmitDate = DateTime.MinValue;
                        }

                        try {
                            inboxItem.Date = item["date"].ToObject<DateTime>();
                        } catch {
                            inboxItem.Date = DateTime.MinValue;
                        }

                        inboxItems.Add(inboxItem);
                    }

                    // Items whose submit date fell back to DateTime.MinValue sort last, e.g. dates
                    // of March 5, March 1 and MinValue come out in that order.
                    inboxItems = inboxItems.OrderByDescending(o => o.SubmitDate).ToList();

                    if (DidLoadInbox != null) {
                        DidLoadInbox(inboxItems);
                    }
                }

                catch (Exception ex) {

                    MainDispatch.LogError("Failed to get inbox data: " + ex);
                    // The failure callback and the indicator hide are both moved to the main
                    // thread.
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                        if (DidLoadInbox != null) {
                            DidLoadInbox(null);
                        }

                        DependencyService.Get<INetworkIndicator>().Hide();
                    });
                }
            });

        }

        #endregion

        #region SIGNUP QUESTIONS

        /// <summary>
        /// Loads the signup questionnaire and raises GotSignupQuestions from the pool thread with
        /// the whole reply object, not only a data field, or null on any failure.
        /// </summary>
        public void GetSignupQuestions() {
            ThreadPool.QueueUserWorkItem((x) => {

                try {
                    // Sent with the stored auth string, even though it may be empty before an
                    // account exists.
                    var url = string.Format("{0}/signup_questions.json?{1}", ApiHost, QueryStringAuth);
                    string content = string.Empty;

                    using (WebClient client = new WebClient()) {
                        content = client.DownloadString(url);
                    }

                    if (!string.IsNullOrEmpty(content)) {
                        JObject obj = JObject.Parse(content);

                        // A reply without "ok" throws here and falls through to the catch, which
                        // sends null.
                        if (obj["ok"].ToObject<bool>() == true) {
                            MainDispatch.LogInfo("Got Signup Questions.");

                            if (GotSignupQuestions != null) {
                                GotSignupQuestions(obj);
                            }
                        }

                        else {

                            MainDispatch.LogError("Failed to get Signup Questions with Response: " + content);

                            if (GotSignupQuestions != null) {
                                GotSignupQuestions(null);
                            }
                        }
                    }

                    else {
                        // An empty download body is treated as a failure without parsing.
                        MainDispatch.LogError("Failed to get Signup Questions. Response is empty");

                        if (GotSignupQuestions != null) {
                            GotSignupQuestions(null);
                        }
                    }
                }

                catch (Exception ex) {
                    MainDispatch.LogError("Failed to get Signup Questions with Exception: " + ex.ToString());

                    if (GotSignupQuestions != null) {
                        GotSignupQuestions(null);
                    }
                }
            });
        }

        #endregion

        #region Create Account

        /// <summary>
        /// Convenience overload for email-only signup; every other field of the FBUserData is left
        /// at its default and sent as such.
        /// </summary>
        public void CreateAccount(string email) {
            var fbData = new FBUserData();
            fbData.Email = email;
            CreateAccount(fbData);
        }

        /// <summary>
        /// Posts signup data and, on success, stores the returned username, login token and bcrypt
        /// value in secure storage before raising CreatedAccount. The codes passed are 1 for
        /// success, -2 when the server says the email exists, -10 for any other server refusal and
        /// -1 for an exception.
        /// </summary>
        public void CreateAccount(FBUserData fbUserData) {
            ThreadPool.QueueUserWorkItem((x) => {


                try {

                    DependencyService.Get<INetworkIndicator>().Show();

                    MainDispatch.LogInfo("Creating Account...");

                    // Facebook fields are always included in the body; for the email-only overload
                    // they carry default values.
                    var jsonObj = new JObject();
                    jsonObj.Add("email", fbUserData.Email);
                    jsonObj.Add("plan", fbUserData.Plan);
                    jsonObj.Add("platform", fbUserData.Platform);

                    jsonObj.Add("fb_user_id", fbUserData.UserID);
                    jsonObj.Add("first_name", fbUserData.FirstName);
                    jsonObj.Add("last_name", fbUserData.LastName);

                    var ls = DependencyService.Get<ILocalStorage>();

                    var host = ApiHost;
                    // Signup is the only request here sent without the auth query string.
                    string url = string.Format("{0}/signup", host);

                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";

                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream())) {
                        streamWriter.Write(jsonObj);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    string username = string.Empty;
                    string token = string.Empty;
                    string bcrypt = string.Empty;

                    HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream())) {
                        var data = streamReader.ReadToEnd();
                        JObject obj = JObject.Parse(data);

                        Device.BeginInvokeOnMainThread(() => {
                            DependencyService.Get<INetworkIndicator>().Hide();
                        });

                        // Only fields present in the reply are stored, so a reply without
                        // "bcrypt_pw" leaves any older stored value in place.
                        if (obj["ok"].ToObject<bool>()) {

                            if (obj["username"] != null) {
                                username = obj["username"].ToString();
                                ls.SaveStringSecure(username, "USERINFO_UN");
                            }

                            if (obj["login_token"] != null) {
                                token = obj["login_token"].ToString();
                                ls.SaveStringSecure(token, "USERINFO_TOKENPASS");
                            }

                            if (obj["bcrypt_pw"] != null) {
                                bcrypt = obj["bcrypt_pw"].ToString();
                                ls.SaveStringSecure(bcrypt, "USERINFO_BPASS");
                            }

                            MainDispatch.LogInfo("Created Account Successfully.");

                            if (CreatedAccount != null) {
                                // Raised on the pool thread with the token; the bcrypt value is
                                // stored but not passed to handlers.
                                CreatedAccount(1, username, token);
                            }
                        } else {
                            MainDispatch.LogError("Failed to Create Account. Response: " + obj);

                            DependencyService.Get<INetworkIndicator>().Hide();

                            // Matching is on the exact error text, so any other wording, or a
                            // missing "error" key, leads elsewhere: different text gives -10, and
                            // a missing key throws and gives -1 through the catch.
                            if (obj["error"].ToString() == "Email already in system") {
                                if (CreatedAccount != null) {
                                    if (!obj["ok"].ToObject<bool>()) {
                                        CreatedAccount(-2, null, null);
                                    }
                                }
                            }

                            else {
                                if (CreatedAccount != null) {
                                    if (!obj["ok"].ToObject<bool>()) {
                                        CreatedAccount(-10, null, null);
                                    }
                                }
                            }
                        }
                    }
                }


                catch (Exception ex) {
                    // On an exception both the indicator hide and the -1 callback run on the main
                    // thread.
                    MainDispatch.LogError("Failed to Create Account. Exception: " + ex.ToString());

                    Device.BeginInvokeOnMainThread(() => {
                        DependencyService.Get<INetworkIndicator>().Hide();

                        if (CreatedAccount != null) {
                            CreatedAccount(-1, null, null);
                        }
                    });
                }
            });
        }

        #endregion

        #region HUBSITE DATA SETTINGS

        /// <summary>
        /// Flattens a list of add-ons into one "updates" object keyed by field name, posts it with
        /// the site uuid and reports success through DidSetHubsiteData. Each add-on contributes its
        /// enabler flag and the default value of each of its editables.
        /// </summary>
        public void SetHubsiteData(List<HubAddon> addons, string siteUuid) {
            ThreadPool.QueueUserWorkItem((x) => {


                try {

                    MainDispatch.LogInfo("Setting Hubsite Data (Type 2)...");

                    var updateObject = new JObject();
                    // Keys share one namespace and later entries win. For example, add-on A with
                    // enabler "x" true and add-on B with enabler "x" false give "x": false, and an
                    // editable whose field name equals an enabler key replaces that flag.
                    foreach (var addon in addons) {

                        //check if the enabler is already in the update jobject
                        JToken jtState;
                        if (updateObject.TryGetValue(addon.Enabler, out jtState)) {

                            //conflict occurred, update the jobject
                            if (jtState.ToObject<bool>() != addon.State) {
                                updateObject[addon.Enabler] = addon.State;
                            }
                        }

                        //no conflict, the enabler is added
                        else {
                            updateObject.Add(addon.Enabler, addon.State);
                        }

                        // Each editable sends its DefaultValue; no other value of the editable is
                        // read here.
                        foreach (var editable in addon.Editables) {

                            //check if the editable item is already in the update jobject
                            JToken jtNewValue;
                            if (updateObject.TryGetValue(editable.DbFieldName, out jtNewValue)) {

                                //conflict occurred, update the jobject
                                updateObject[editable.DbFieldName] = editable.DefaultValue;
                            }

                            //no conflict, the editable item is added
                            else {
                                updateObject.Add(editable.DbFieldName, editable.DefaultValue);
                            }
                        }
                    }

                    // The final body has the shape {"uuid": siteUuid, "updates": {...}}.
                    var requestObject = new JObject();
                    requestObject.Add("uuid", siteUuid);
                    requestObject.Add("updates", updateObject);

                    var host = ApiHost;
                    string url = string.Format("{0}/set_website_data?{1}", host, QueryStringAuth);

                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    httpWebRequest.ContentType = "application/json";
                    httpWebRequest.Method = "POST";

                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream())) {
                        streamWriter.Write(requestObject);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream())) {
                        var data = streamReader.ReadToEnd();
                        JObject obj = JObject.Parse(data);

                        // On a parsed reply the event fires on the main thread with the server's
                        // "ok" value; if "ok" is missing, that callback throws on the main thread
                        // instead of reaching the catch below.
                        Device.BeginInvokeOnMainThread(() => {
                            DependencyService.Get<INetworkIndicator>().Hide();

                            if (DidSetHubsiteData != null) {
                                DidSetHubsiteData(obj["ok"].ToObject<bool>());
                            }
                        });

                        if (obj["ok"].ToObject<bool>()) {
                            MainDispatch.LogInfo("Set Hubsite Data Successfully.");
                        } else {
                            MainDispatch.LogError("Failed to Set Hubsite data. Response: " + obj);

                        }
                    }
                }


                catch (Exception ex) {
                    MainDispatch.LogError("Failed to Set Hubsite data. Exception: " + ex.ToString());

                    // In the catch the event is raised from the pool thread with false.
                    if (DidSetHubsiteData != null) {
                        DidSetHubsiteData(false);
                    }
                }
            });
        }

        #endregion


        #endregion
    }

    /// <summary>
    /// Three environment names matching the three host fields above.
    /// </summary>
    public enum Environments {
        DEV,
        PROD,
        STAGING
    }
}
