/*
 * Fetches the ideas feed and the news feed from ApiHost, reports the results through the
 * LoadedIdeasFeed, LoadedNewsFeed, LoadedNewsItem and SetSocialAccountActive callbacks, and
 * switches a social account between active and inactive. The two ideas loaders share a seed kept
 * in local storage under IDEAS_SEED and renewed at most once a day, so a first page from
 * LoadIdeasFeed and later pages from AddIdeasFeed normally send the same seed. Each ideas entry
 * becomes an IdeaData item inside an IdeaDataCollection group, and its share texts pass through
 * ParseIdeasMessage to fill in hub URLs. The three news requests build the same tags parameter
 * from a subscriptions JSON file in the documents folder. Work runs on thread-pool threads or in
 * WebClient completion events, and most results are posted back to the main thread.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using BeldaTra.Misc;
using Xamarin.Forms;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using BeldaTra.Pages;
using RestSharp;
using BeldaTra.Interfaces;
using Newtonsoft.Json.Linq;
using System.Collections.ObjectModel;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Core
{
	public partial class API
	{        
        /// <summary>
        /// Fills the {{REFERAFRIENDURL}} and {{HUBSITE}} placeholders in a server message with the
        /// user's hub URL. For a hub URL H, "Share {{REFERAFRIENDURL}}" becomes "Share H#refer".
        /// Replace changes every occurrence, and a message with neither placeholder comes back
        /// unchanged.
        /// </summary>
        private string ParseIdeasMessage(string message)
        {
            // The URL is read from secure storage on every call, so one ideas item with both share
            // texts causes two reads.
            string userHubUrl = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_HUB_URL");

            // A stored value that contains "hubsite.example" or equals the literal "_MISSING" is
            // not used; GetLikeableHubUrlSync supplies the URL instead, and that result is not
            // written back here.
            if (userHubUrl.Contains("hubsite.example") || userHubUrl == "_MISSING")
            {
                userHubUrl = GetLikeableHubUrlSync();
            }

            if(message.Contains("{{REFERAFRIENDURL}}"))
            {
                message = message.Replace("{{REFERAFRIENDURL}}", string.Format("{0}#refer", userHubUrl));
            }

            if (message.Contains("{{HUBSITE}}"))
            {
                message = message.Replace("{{HUBSITE}}", userHubUrl);
            }

            return message;
        }

        /// <summary>
        /// Appends the next page of ideas to the last group of currentCollection on a thread-pool
        /// thread, then passes that same collection to LoadedIdeasFeed with a third argument of
        /// true (LoadIdeasFeed passes false). currentCollection must hold at least one group; with
        /// none, the Count - 1 index throws and the failure path runs. offset and limit go straight
        /// into the query, and iteration only sets how the new items are numbered.
        /// </summary>
        public void AddIdeasFeed(ObservableCollection<IdeaDataCollection> currentCollection, int offset, int limit, int iteration, bool saveImages = true)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
            {
                try
                {
                    // Seed rule, shared with LoadIdeasFeed: a new random seed is drawn and saved
                    // with the current time when no date is stored, when the stored date cannot be
                    // parsed, or when at least a day has passed since it; otherwise the stored
                    // seed is reused, so pages fetched within the day send the same seed.
                    string seedRefreshDate = DependencyService.Get<ILocalStorage>().GetStringForKey("IDEAS_SEED_REFRESH_DATE");
                    int ids = DependencyService.Get<ILocalStorage>().GetIntForKey("IDEAS_SEED");

                    if (string.IsNullOrEmpty(seedRefreshDate))
                    {
                        // "U" is the universal full date/time pattern; the else branch reads it
                        // back with DateTime.Parse.
                        seedRefreshDate = DateTime.Now.ToString("U");
                        ids = new Random().Next();

                        DependencyService.Get<ILocalStorage>().SaveInt(ids, "IDEAS_SEED");
                        DependencyService.Get<ILocalStorage>().SaveString(seedRefreshDate, "IDEAS_SEED_REFRESH_DATE");
                    }
                    else
                    {
                        try
                        {
                            DateTime prev = DateTime.Parse(seedRefreshDate);

                            // A seed saved at 09:00 is kept until 08:59 the next day and replaced
                            // from 09:00 on.
                            if (DateTime.Now >= prev.AddDays(1))
                            {
                                seedRefreshDate = DateTime.Now.ToString("U");
                                ids = new Random().Next();

                                DependencyService.Get<ILocalStorage>().SaveInt(ids, "IDEAS_SEED");
                                DependencyService.Get<ILocalStorage>().SaveString(seedRefreshDate, "IDEAS_SEED_REFRESH_DATE");
                            }
                        }
                        catch
                        {
                            // A stored date that DateTime.Parse rejects is handled like a missing
                            // one: both the seed and the date are reset.
                            seedRefreshDate = DateTime.Now.ToString("U");
                            ids = new Random().Next();

                            DependencyService.Get<ILocalStorage>().SaveInt(ids, "IDEAS_SEED");
                            DependencyService.Get<ILocalStorage>().SaveString(seedRefreshDate, "IDEAS_SEED_REFRESH_DATE");
                        }
                    }

                    MainDispatch.LogInfo("Adding Ideas Feed with seed " + ids + "...");
                    // The indicator shown here is hidden at the end of both the success path and
                    // the exception path.
                    DependencyService.Get<INetworkIndicator>().Show();
                    var url = ApiHost;
                    var allListItemGroups = currentCollection;

                    // With limit 20, offset 40 and seed 12345 the request is ApiHost +
                    // "/ordered_infinite_ideas.json?" + auth + "&limit=20&offset=40&seed=12345".
                    string qs = string.Format("{0}/ordered_infinite_ideas.json?{1}&limit={2}&offset={3}&seed={4}", url, QueryStringAuth, limit, offset, ids);
                    Dictionary<int, Dictionary<string, List<IdeaData>>> groupsByOrder = new Dictionary<int, Dictionary<string, List<IdeaData>>>();

                    using (var dl = new WebClient())
                    {
                        // DownloadString blocks this pool thread; a network or HTTP error throws
                        // into the catch below, which reports failure.
                        var rb = dl.DownloadString(qs);

                        // The body must be a JSON array whose elements carry a data array and an
                        // order value.
                        JArray ja = JArray.Parse(rb);

                        Dictionary<string, List<IdeaData>> sub = new Dictionary<string, List<IdeaData>>();

                        foreach (var jt in ja)
                        {
                            // An element with a missing or empty data array is skipped and adds
                            // nothing.
                            if (jt["data"] != null && jt["data"].ToObject<JArray>().Count > 0)
                            {
                                List<IdeaData> items = new List<IdeaData>();

                                // Items are numbered upward from iteration * 20, so with iteration
                                // 2 the items get 40, 41, 42 and so on. Because count is set
                                // inside the element loop, numbering starts again at that value
                                // for each element of the response.
                                int count = iteration * 20;
                                foreach (var data in jt["data"])
                                {
                                    string imageUrl = string.Empty;
                                    string imageid = string.Empty;
                                    string twText = string.Empty;
                                    string fbText = string.Empty;
                                    string title = string.Empty;
                                    // Values used when a field is absent: empty strings, id 0, not
                                    // general, and default(DateTime) as the post time.
                                    int sfid = 0;
                                    bool isGeneral = false;

                                    DateTime dt;
                                    dt = new DateTime();

                                    if(data["storyfactory_id"] != null)
                                    {
                                        // A storyfactory_id that cannot convert to int throws,
                                        // which fails the whole page and not only this item.
                                        sfid = data["storyfactory_id"].ToObject<int>();
                                    }

                                    if (data["image_url"] != null)
                                    {
                                        imageUrl = data["image_url"].ToString();

                                        if(saveImages)
                                        {
                                            // The image is saved under the storyfactory id in
                                            // string form, so every item without an id uses "0".
                                            DownloadAndSaveIdeasImage(imageUrl, sfid.ToString());
                                        }
                                    }

                                    if (data["image"] != null)
                                    {
                                        imageid = data["image"].ToString();
                                    }

                                    if (data["tw_text"] != null)
                                    {
                                        // Both share texts get their placeholders filled; unlike
                                        // LoadIdeasFeed, an empty fb_text is not filled in from
                                        // tw_text here.
                                        twText = ParseIdeasMessage(data["tw_text"].ToString());
                                    }

                                    if (data["fb_text"] != null)
                                    {
                                        fbText = ParseIdeasMessage(data["fb_text"].ToString());
                                    }

                                    if (data["title"] != null)
                                    {
                                        title = data["title"].ToString();
                                    }

                                    // The comparison ignores case, so "General" and "GENERAL" both
                                    // mark the item as general.
                                    if (data["name"] != null && data["name"].ToString().ToLower() == "general")
                                    {
                                        isGeneral = true;
                                    }

                                    if (data["suggested_post_time"] != null)
                                    {
                                        try
                                        {
                                            // A time that cannot be parsed becomes
                                            // default(DateTime), which is DateTime.MinValue, and
                                            // the item is still added.
                                            dt = DateTime.Parse(data["suggested_post_time"].ToString());
                                        }
                                        catch
                                        {
                                            dt = new DateTime();
                                        }
                                    }

                                    IdeaData id = new IdeaData(imageUrl, imageid, twText, fbText, title, sfid, isGeneral, count, dt);
                                    items.Add(id);

                                    count++;
                                }

                                // The items of every element go into the last group of the passed
                                // collection, not into a group per header, and these Adds run on
                                // the pool thread.
                                IdeaDataCollection idc = allListItemGroups[allListItemGroups.Count - 1];
                                foreach (IdeaData id in items)
                                {
                                    idc.Add(id);
                                }

                                // Assigning the group back to its own index makes the
                                // ObservableCollection raise a Replace change notification.
                                allListItemGroups[allListItemGroups.Count - 1] = idc;

                                // groupsByOrder is keyed by the server's order value, so a repeated order in
                                // one response throws here. The entries it holds are never filled.
                                groupsByOrder.Add(jt["order"].ToObject<int>(), sub);                                
                            }
                        }

                        // Success is reported only when LoadedIdeasFeed has a subscriber, and it
                        // receives the instance the caller passed in, now holding the appended
                        // items.
                        if (LoadedIdeasFeed != null)
                        {
                            MainDispatch.LogInfo("Loaded Ideas Feed Successfully.");

                            Device.BeginInvokeOnMainThread(() =>
                            {
                                LoadedIdeasFeed(true, allListItemGroups, true);
                            });
                        }
                        
                        // Hide runs on the pool thread straight away and does not wait for the
                        // posted callback.
                        DependencyService.Get<INetworkIndicator>().Hide();
                    }
                }
                catch (Exception e)
                {
                    // Any exception from storage, the download, parsing or the group index lands
                    // here; the callback gets false and null, with the append flag still true.
                    MainDispatch.LogError("Failed to Load Idea Items with Exception: " + e.ToString());
                    if (LoadedIdeasFeed != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LoadedIdeasFeed(false, null, true);
                        });
                    }
                    DependencyService.Get<INetworkIndicator>().Hide();
                }
            }));
        }

        /// <summary>
        /// Loads the first ideas page (offset 0) on a thread-pool thread into a new collection, one
        /// IdeaDataCollection per response element titled by its header, and passes it to
        /// LoadedIdeasFeed with a third argument of false. Later pages come through AddIdeasFeed,
        /// which uses the same daily seed rule.
        /// </summary>
        public void LoadIdeasFeed(int limit, bool saveImages = true)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
            {
                try
                {
                    int offset = 0;
                    string seedRefreshDate = DependencyService.Get<ILocalStorage>().GetStringForKey("IDEAS_SEED_REFRESH_DATE");
                    // This seed block matches the one in AddIdeasFeed; if the rule is changed in
                    // only one of them, the first page and later pages can send different seeds.
                    int ids = DependencyService.Get<ILocalStorage>().GetIntForKey("IDEAS_SEED");

                    if (string.IsNullOrEmpty(seedRefreshDate))
                    {
                        seedRefreshDate = DateTime.Now.ToString("U");
                        ids = new Random().Next();

                        DependencyService.Get<ILocalStorage>().SaveInt(ids, "IDEAS_SEED");
                        DependencyService.Get<ILocalStorage>().SaveString(seedRefreshDate, "IDEAS_SEED_REFRESH_DATE");
                    }
                    else
                    {
                        try
                        {
                            DateTime prev = DateTime.Parse(seedRefreshDate);

                            if (DateTime.Now >= prev.AddDays(1)) 
                            {
                                seedRefreshDate = DateTime.Now.ToString("U");
                                ids = new Random().Next();

                                DependencyService.Get<ILocalStorage>().SaveInt(ids, "IDEAS_SEED");
                                DependencyService.Get<ILocalStorage>().SaveString(seedRefreshDate, "IDEAS_SEED_REFRESH_DATE");
                            }
                        }
                        catch
                        {
                            seedRefreshDate = DateTime.Now.ToString("U");
                            ids = new Random().Next();

                            DependencyService.Get<ILocalStorage>().SaveInt(ids, "IDEAS_SEED");
                            DependencyService.Get<ILocalStorage>().SaveString(seedRefreshDate, "IDEAS_SEED_REFRESH_DATE");
                        }
                    }
                    
                    MainDispatch.LogInfo("Loading Ideas Feed with seed " + ids + "...");
                    DependencyService.Get<INetworkIndicator>().Show();
                    var url = ApiHost;
                    // A new collection is built here, so unlike AddIdeasFeed this call neither
                    // needs nor changes one held by the caller.
                    var allListItemGroups = new ObservableCollection<IdeaDataCollection>();

                    string qs = string.Format("{0}/ordered_infinite_ideas.json?{1}&limit={2}&offset={3}&seed={4}", url, QueryStringAuth, limit, offset, ids);
                    Dictionary<int, Dictionary<string, List<IdeaData>>> groupsByOrder = new Dictionary<int, Dictionary<string, List<IdeaData>>>();

                    using (var dl = new WebClient())
                    {
                        var rb = dl.DownloadString(qs);

                        JArray ja = JArray.Parse(rb);

                        Dictionary<string, List<IdeaData>> sub = new Dictionary<string, List<IdeaData>>();

                        foreach (var jt in ja)
                        {
                            // An element without a header throws on ToString here, which fails the
                            // whole load.
                            if(!sub.ContainsKey(jt["header"].ToString()))
                            {
                                List<IdeaData> items = new List<IdeaData>();

                                JArray jd = null;
                                if(jt["data"] != null && jt["data"].ToObject<JArray>().Count > 0)
                                {
                                    jd = jt["data"].ToObject<JArray>();
                                }

                                // An element with missing or empty data is logged and skipped, so
                                // it gets no group even though it has a header.
                                if(jd == null)
                                {
                                    MainDispatch.LogInfo("Data Object with Header: " + jt["header"].ToString() + " is null or empty. Skipping.");
                                    continue;
                                }

                                // Numbering starts again at 1 in each group, so a group of three
                                // items gets 1, 2 and 3.
                                int count = 1;
                                foreach (var data in jd)
                                {
                                    string imageUrl = string.Empty;
                                    string imageid = string.Empty;
                                    string twText = string.Empty;
                                    string fbText = string.Empty;
                                    string title = string.Empty;
                                    int sfid = 0;
                                    bool isGeneral = false;

                                    DateTime dt;
                                    dt = new DateTime();

                                    if (data["storyfactory_id"] != null)
                                    {
                                        sfid = data["storyfactory_id"].ToObject<int>();
                                    }

                                    if (data["image_url"] != null)
                                    {
                                        imageUrl = data["image_url"].ToString();

                                        if (saveImages)
                                        {
                                            DownloadAndSaveIdeasImage(imageUrl, sfid.ToString());
                                        }
                                    }

                                    if(data["image"] != null)
                                    {
                                        imageid = data["image"].ToString();
                                    }

                                    if (data["tw_text"] != null)
                                    {
                                        twText = ParseIdeasMessage(data["tw_text"].ToString());
                                    }

                                    if (data["fb_text"] != null)
                                    {
                                        fbText = ParseIdeasMessage(data["fb_text"].ToString());
                                    }

                                    if (data["title"] != null)
                                    {
                                        title = data["title"].ToString();
                                    }

                                    if (data["name"] != null && data["name"].ToString().ToLower() == "general")
                                    {
                                        isGeneral = true;
                                    }

                                    if (data["suggested_post_time"] != null)
                                    {
                                        try
                                        {
                                            dt = DateTime.Parse(data["suggested_post_time"].ToString());
                                        }
                                        catch
                                        {
                                            dt = new DateTime();
                                        }
                                    }

                                    // When only tw_text is present, its filled-in text is used for
                                    // fbText too: an item with fb_text "" and tw_text "Hi" ends
                                    // with "Hi" in both.
                                    if(string.IsNullOrEmpty(fbText) && !string.IsNullOrEmpty(twText))
                                    {
                                        fbText = twText;
                                    }

                                    IdeaData id = new IdeaData(imageUrl, imageid, twText, fbText, title, sfid, isGeneral, count, dt);
                                    items.Add(id);

                                    count++;
                                }

                                // Groups are titled by their header and added in the order the
                                // elements appear in the response; they are not sorted by order.
                                IdeaDataCollection idc = new IdeaDataCollection(jt["header"].ToString(), items);
                                allListItemGroups.Add(idc);
                                // A repeated order value in the response throws ArgumentException
                                // here, and a missing one throws as well; either fails the whole
                                // load.
                                groupsByOrder.Add(jt["order"].ToObject<int>(), sub);
                            }                            
                        }
                    }

                    if (LoadedIdeasFeed != null)
                    {
                        MainDispatch.LogInfo("Loaded Ideas Feed Successfully.");

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LoadedIdeasFeed(true, allListItemGroups, false);
                        });
                    }

                    DependencyService.Get<INetworkIndicator>().Hide();
                }
                catch(Exception e)
                {
                    // Any failure reports false and null, with the append flag false.
                    MainDispatch.LogError("Failed to Load Idea Items with Exception: " + e.ToString());
                    if (LoadedIdeasFeed != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            LoadedIdeasFeed(false, null, false);
                        });
                    }
                    DependencyService.Get<INetworkIndicator>().Hide();
                }
            }));
        }

        /// <summary>
        /// Requests the news article list and passes it to LoadedNewsFeed on the main thread,
        /// sorted by Sequence from high to low, with false as the second argument. The URL is built
        /// on the caller's thread; parsing and reporting happen in the WebClient completion
        /// handler. Coordinates, when given, add longitude and latitude to the query.
        /// </summary>
        public void LoadNewsFeed(LocationCoordinates coords = null)
        {
            MainDispatch.LogInfo("Loading News Feed Items...");
            DependencyService.Get<INetworkIndicator>().Show();
            var url = ApiHost;
            var client = new WebClient();
            // The subscriptions file holds a JSON array of tags, and without the file no tags
            // parameter is sent. A malformed file throws on the calling thread, because this part
            // of the method has no try.
            var newsSubscriptionStorePath = Path.Combine(Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder(), "news_subscriptions_local.json");

			var tags = string.Empty;
			if(File.Exists(newsSubscriptionStorePath))
			{
				JArray j = JArray.Parse(File.ReadAllText(newsSubscriptionStorePath));
				if(j.Count > 0)
				{
					tags = "&tags=";
					foreach(var jj in j)
					{
						// For ["local news","sports"] the result is "&tags=local+news,sports":
						// HttpUtility.UrlEncode turns spaces into '+', and the trailing comma is
						// removed below. For an empty array tags stays empty.
						tags += System.Web.HttpUtility.UrlEncode(jj.ToString()) + ",";
					}
				}

				if(tags.EndsWith(","))
				{
					tags = tags.Remove(tags.Length - 1);
				}

			}

            string qs = string.Format("{0}/articles.json?{1}{2}", url, QueryStringAuth, tags);
            if (coords != null)
            {
                // With coordinates the query ends in "&long=<Longitude>&lat=<Latitude>", after any
                // tags.
                qs = string.Format("{0}&long={1}&lat={2}", qs, coords.Longitude, coords.Latitude);
            }

            string auth = QueryStringAuth;
            // The auth part of the query is logged as "[auth]"; when auth is empty, the URL is
            // logged unchanged.
            MainDispatch.LogInfo("News Feed URL: " + (string.IsNullOrEmpty(auth) ? qs : qs.Replace(auth, "[auth]")));
            			
            client.Encoding = System.Text.Encoding.UTF8;
            // DownloadStringAsync returns at once and raises DownloadStringCompleted when it
            // finishes; the handler below parses the body and reports.
            client.DownloadStringAsync(new Uri(qs));

            client.DownloadStringCompleted += (sender, e) =>
            {
                try
                {
                    // e.Result throws when the download failed or was cancelled, and a body that
                    // is not a JSON list of FeedItem also throws; both end in the catch, which
                    // reports null.
                    List<FeedItem> newItems = JsonConvert.DeserializeObject<List<FeedItem>>(e.Result);
                    // Sorts from high to low Sequence, so sequences 3, 7, 5 become 7, 5, 3.
                    newItems.Sort((s1, s2) => s2.Sequence.CompareTo(s1.Sequence));

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (LoadedNewsFeed != null)
                        {
                            MainDispatch.LogInfo("Loaded News Feed Items Successfully.");
                            LoadedNewsFeed(newItems, false);                            
                        }
                        else
                        {
                            // With no LoadedNewsFeed subscriber, the body is logged as an error
                            // and nothing else is reported.
                            MainDispatch.LogError("Failed to Load News Feed Items. Response From Server: " + e.Result);
                        }

                        DependencyService.Get<INetworkIndicator>().Hide();
                    });
                }
                catch (Exception except)
                {
                    MainDispatch.LogError("Failed to Load News Feed with Exception: " + except.ToString());

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (LoadedNewsFeed != null)
                        {
                            LoadedNewsFeed(null, false);
                        }
                        DependencyService.Get<INetworkIndicator>().Hide();
                    });
                }
            };
        }

        /// <summary>
        /// Blocking form of LoadNewsItemWithSequence: it returns the raw JSON body for the single
        /// article requested, or null after logging if any step fails. It uses the same tags as
        /// LoadNewsFeed.
        /// </summary>
        public string LoadNewsItemWithSequence_Sync(int sequence)
        {
            try
            {
                // sequence + 1 is sent as before_item with limit=1, so sequence 41 gives
                // before_item=42.
                var sq = sequence + 1;
                var url = ApiHost;
                var newsSubscriptionStorePath = Path.Combine(Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder(), "news_subscriptions_local.json");

                var tags = string.Empty;
                if (File.Exists(newsSubscriptionStorePath))
                {
                    JArray j = JArray.Parse(File.ReadAllText(newsSubscriptionStorePath));
                    if (j.Count > 0)
                    {
                        tags = "&tags=";
                        foreach (var jj in j)
                        {
                            tags += System.Web.HttpUtility.UrlEncode(jj.ToString()) + ",";
                        }
                    }

                    if (tags.EndsWith(","))
                    {
                        tags = tags.Remove(tags.Length - 1);
                    }
                    
                }

                var client = new WebClient();
                string qs = string.Format("{0}/articles.json?{1}&limit=1&before_item={2}{3}", url, QueryStringAuth, sq, tags);

                client.Encoding = System.Text.Encoding.UTF8;

                string lstr = client.DownloadString(new Uri(qs));

                return lstr;
            }
            catch (Exception e)
            {
                MainDispatch.LogError("Failed to load news data: " + e.ToString());
                return null;
            }
        }

		/// <summary>
		/// Sends the same single-article request as LoadNewsItemWithSequence_Sync, but
		/// asynchronously, and passes the raw body to LoadedNewsItem on the main thread. A failure
		/// while building the request or during the download reports null instead.
		/// </summary>
		public void LoadNewsItemWithSequence(int sequence)
		{
            try
            {
                MainDispatch.LogInfo("Loading News Item with Sequence.");

                DependencyService.Get<INetworkIndicator>().Show();
                var sq = sequence + 1;
                var url = ApiHost;
                var newsSubscriptionStorePath = Path.Combine(Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder(), "news_subscriptions_local.json");

                var tags = string.Empty;
                if (File.Exists(newsSubscriptionStorePath))
                {
                    JArray j = JArray.Parse(File.ReadAllText(newsSubscriptionStorePath));
                    if (j.Count > 0)
                    {
                        tags = "&tags=";
                        foreach (var jj in j)
                        {
                            tags += System.Web.HttpUtility.UrlEncode(jj.ToString()) + ",";
                        }
                    }

                    if (tags.EndsWith(","))
                    {
                        tags = tags.Remove(tags.Length - 1);
                    }

                }

                var client = new WebClient();
                string qs = string.Format("{0}/articles.json?{1}&limit=1&before_item={2}{3}", url, QueryStringAuth, sq, tags);

                client.Encoding = System.Text.Encoding.UTF8;
                // The download starts before the handler below is attached, and errors in the
                // download itself reach the inner catch through e.Result.
                client.DownloadStringAsync(new Uri(qs));
                
                client.DownloadStringCompleted += (sender, e) =>
                {
                    try
                    {
                        // e.Result is read here, so a failed or cancelled download throws into
                        // the catch below, which reports null.
                        var result = e.Result;
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (LoadedNewsItem != null)
                            {
                                MainDispatch.LogInfo("Loaded News Feed Item from Sequence");
                                LoadedNewsItem(result);
                            }
                            DependencyService.Get<INetworkIndicator>().Hide();
                        });
                    }
                    catch(Exception except)
                    {
                        MainDispatch.LogError("Failed to load news item. caught after download: " + except.ToString());

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (LoadedNewsItem != null)
                            {
                                LoadedNewsItem(null);
                            }
                            DependencyService.Get<INetworkIndicator>().Hide();
                        });
                    }
                };
            }
            catch(Exception e)
            {
                // Reached by failures before the download starts, such as a malformed
                // subscriptions file or a URI that cannot be built.
                MainDispatch.LogError("Failed to load news item: " + e.ToString());

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (LoadedNewsItem != null)
                    {
                        LoadedNewsItem(null);
                    }
                    DependencyService.Get<INetworkIndicator>().Hide();
                });
            }
		}

        /// <summary>
        /// Posts the account's platform, platform id and a 0/1 active flag as JSON to the toggle
        /// endpoint on a thread-pool thread, then reports the server's ok value through
        /// SetSocialAccountActive. On success the callback runs on that pool thread; on failure
        /// false is posted to the main thread.
        /// </summary>
        public void SetSocialAccountSelected(SocialAccount account, bool selected)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback((a) =>
            {
                try
                {
                    MainDispatch.LogInfo("Setting Selected state for " + account.Username + "'s account...");
                    DependencyService.Get<INetworkIndicator>().Show();

                    RestClient rc = new RestClient(ApiHost);
                    RestRequest request = new RestRequest(string.Format("/toggle_social_account_active?{0}", QueryStringAuth), RestSharp.Method.POST);
                    request.RequestFormat = DataFormat.Json;

                    // Convert.ToInt32 turns true into 1 and false into 0.
                    int isActive = Convert.ToInt32(selected);
                    ToggleSocialAccountActiveData tsaa = new ToggleSocialAccountActiveData(account.Platform, account.PlatformID, isActive);

                    request.AddBody(tsaa);

                    // Execute runs synchronously on the pool thread, and its result is cast to
                    // RestResponse.
                    var rr = (RestResponse)rc.Execute(request);
                    // The reply must be a JSON object with a boolean ok field; a body that is not
                    // JSON, or one without ok, throws into the catch, which reports false.
                    JObject json = JObject.Parse(rr.Content);

                    DependencyService.Get<INetworkIndicator>().Hide();

                    if (json["ok"].ToObject<bool>())
                    {
                        MainDispatch.LogInfo("Set Selected state successfully.");
                    }
                    else
                    {
                        MainDispatch.LogError("Failed to set selected state: " + json.ToString());
                    }

                    // This call runs on the pool thread, unlike the failure path below, which
                    // posts to the main thread.
                    if (SetSocialAccountActive != null)
                    {
                        SetSocialAccountActive(json["ok"].ToObject<bool>());
                    }
                }
                catch(Exception e)
                {
                    MainDispatch.LogError("Failed to set social account selected state " + e.ToString());

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (SetSocialAccountActive != null)
                        {
                            SetSocialAccountActive(false);
                        }
                        DependencyService.Get<INetworkIndicator>().Hide();
                    });
                }
            }));
        }
	}
}
