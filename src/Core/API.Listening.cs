/*
 * Fetches social-listening posts for a Twitter timeline or keyword search, for LinkedIn and for
 * Facebook from the app's API host. Each item is turned into a post object, and the list goes to
 * the matching completion handler. Each public method queues its work on the thread pool and
 * returns at once. The worker shows the network indicator, downloads with WebClient using ApiHost
 * and QueryStringAuth, parses with Json.NET, and posts the result back through
 * Device.BeginInvokeOnMainThread. On an exception the worker logs it and the handler receives null
 * instead of a list, so callers must assign the handler members before calling a Get method.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Web;
using BeldaTra.Interfaces;
using System.Globalization;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Misc;
using BeldaTra.Utils;

namespace BeldaTra.Core
{
    public partial class API
    {
        /// <summary>
        /// Queues the fetch on the thread pool and returns at once; results arrive only through
        /// GotTwitterListeningData (timeline) or GotTwitterKeywordListeningData (keywords), invoked
        /// on the main thread; each path checks its own handler for null.
        /// </summary>
        public void GetTwitterListeningData(bool keywords = false){
            // Everything below runs on a pool thread, including the indicator calls, the local
            // storage read and the blocking downloads; only the handler calls at the end of the
            // success and failure paths are marshalled to the main thread.
            ThreadPool.QueueUserWorkItem (delegate(object a) {

                #region Twitter Listening Get
                if (!keywords) {
                    MainDispatch.LogInfo("Getting Twitter Listening Data...");
                } else {
                    MainDispatch.LogInfo("Getting Twitter Keyword Listening Data...");
                }

                // Shown before the try so that the catch and the early return for an empty term
                // list both have an indicator to hide again.
                DependencyService.Get<INetworkIndicator>().Show();

				try{
					// Stays null on the timeline path and is read only when keywords is true,
					// after the first search request below.
					JArray keywordsArray = null;
					string host = this.ApiHost;
					string url = string.Empty;
	                if(!keywords) {
	                    // The timeline is a single request to twitter_feed.json, whose body is
	                    // parsed below as a bare JSON array of posts.
	                    url = string.Format("{0}/twitter_feed.json?{1}", host, this.QueryStringAuth);
	                }else{
						// Terms are stored as a JSON array of objects that each hold a query
						// field; a malformed stored string makes JArray.Parse throw, which lands
						// in the catch and delivers null.
						JArray tempKeywordsArray = JArray.Parse(DependencyService.Get<ILocalStorage>().GetStringForKey("TWITTER_KEYWORD_TERMS"));
	                	if(tempKeywordsArray == null || tempKeywordsArray.Count == 0) {
	                        if(GotTwitterKeywordListeningData != null) {
	                            // This handler call runs on the pool thread rather than through
	                            // BeginInvokeOnMainThread, and it is the only place the second
	                            // argument is false; the success and failure paths both pass true.
	                            GotTwitterKeywordListeningData(null, false);
	                        }
	                        DependencyService.Get<INetworkIndicator>().Hide();
	                		return;
                		}
						// The first term is fetched with a fixed limit of 25, while each remaining
						// term in the loop further down gets 25 divided by the term count; the
						// query text is URL-encoded so spaces and symbols survive the query
						// string.
						url = string.Format("{0}/twitter_search.json?{1}&twi_query={2}&limit=25", host, this.QueryStringAuth, HttpUtility.UrlEncode(tempKeywordsArray[0]["query"].ToString()));
						keywordsArray = tempKeywordsArray;
	    			}
					
					// One list collects posts from every request made by this call, so keyword
					// results from all terms are mixed together in it before the final shuffle and
					// trim.
					List<TwitterListeningPostData> ListeningData = new List<TwitterListeningPostData>();
					
					using(var client = new WebClient ()) {
						// DownloadString blocks this pool thread; an HTTP error or timeout throws
						// a WebException that the outer catch turns into a null result for the
						// handler.
						var content = client.DownloadString(url);
						JArray postsJson = null;
						if(!keywords) {
							postsJson = JArray.Parse (content);
						}else{
							// Search responses wrap the posts in an object; a missing results key
							// makes the cast yield null, which the ?? below treats as an empty set
							// of posts.
							JObject searchResultObject = JObject.Parse(content);
							postsJson = (JArray)searchResultObject["results"];
						}
						
						foreach (var item in postsJson ?? new JArray()) {
							TwitterListeningPostData listeningData = new TwitterListeningPostData();
							
							listeningData.Id = item["id_str"].ToString();
							listeningData.PostMessage = item ["text"].ToString ();
							// created_at must match this exact pattern under the invariant
							// culture, and because the pattern carries an offset the result is
							// converted to local time; a mismatch throws FormatException and, with
							// no per-item try here, aborts the whole fetch.
							listeningData.CreatedDate = DateTime.ParseExact(item["created_at"].ToString(), "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture);
							// A reply field holding JSON null becomes an empty string through
							// ToString, but a key absent from the item yields a null token and
							// throws, failing the whole fetch.
							listeningData.InReplyToStatusId = item["in_reply_to_status_id_str"].ToString();
							listeningData.InReplyToStatusUserId = item["in_reply_to_user_id_str"].ToString();
							listeningData.InReplyToScreenName = item["in_reply_to_screen_name"].ToString();
							listeningData.RetweetCount = item["retweet_count"].ToObject<long>();
							listeningData.FavoriteCount = item["favorite_count"].ToObject<long>();
							listeningData.Favorited = item["favorited"].ToObject<bool>();
							listeningData.Retweeted = item["retweeted"].ToObject<bool>();
							
							// Mentions are taken from the retweeted original rather than from the
							// item itself, and only when the item's retweeted flag is true;
							// otherwise MentionedUsers is left unassigned.
							if(listeningData.Retweeted && item["retweeted_status"] != null && item["retweeted_status"]["entities"] != null 
                                && item["retweeted_status"] ["entities"] ["user_mentions"] != null) 
							{
								List<TwitterUser> mentionedUsers = new List<TwitterUser>();
								foreach(var mentionedUser in item["retweeted_status"] ["entities"] ["user_mentions"]) {
									TwitterUser user = new TwitterUser();
									user.ScreenName = mentionedUser["screen_name"].ToString();
									user.Name = mentionedUser["name"].ToString();
									user.Id = mentionedUser["id_str"].ToString();
								
									mentionedUsers.Add(user);
								}
								listeningData.MentionedUsers = mentionedUsers.ToArray();
							}
							
							TwitterUser postUser = new TwitterUser();
							// Every user field here is a required key; a JSON null value such as
							// an empty url becomes an empty string, while a missing key throws
							// into the outer catch.
							postUser.Id = item["user"]["id_str"].ToString();
							postUser.Name = item["user"]["name"].ToString();
							postUser.ScreenName = item["user"]["screen_name"].ToString();
							postUser.Location = item["user"]["location"].ToString();
							postUser.Description = item["user"]["description"].ToString();
							postUser.WebsiteUrl = item["user"]["url"].ToString();
							postUser.NumberOfFollowers = item["user"]["followers_count"].ToObject<long>();
							postUser.NumberOfFriends = item["user"]["friends_count"].ToObject<long>();
							postUser.ProfileBackgroundImageUrl = item["user"]["profile_background_image_url_https"].ToString();
							postUser.ProfileImageUrl = item["user"]["profile_image_url_https"].ToString();

							// Example: retweeted true, favorited true and favorite_count 0 give
							// FavoriteCount 1, so a post flagged as favourited never shows a count
							// of zero.
							if(listeningData.Retweeted && listeningData.Favorited && listeningData.FavoriteCount == 0) {
								listeningData.FavoriteCount ++;
							}

							listeningData.PostUser = postUser;


							List<String> mediaList = new List<String>();
							// MediaUrls is assigned only when entities.media exists, holding each
							// media_url_https in response order; posts without media keep the
							// property's default value.
							if(item["entities"] != null && item["entities"]["media"] != null) {
								var mediaObj = item ["entities"] ["media"];
								if(mediaObj != null) {
									foreach(var media in mediaObj) {
										mediaList.Add(media["media_url_https"].ToString());
									}
									listeningData.MediaUrls = mediaList.ToArray();
								}else{
									listeningData.MediaUrls = null;
								}
							}
							
	                        // Items without either duplicate flag are always kept. An item
	                        // carrying both flags set to false is added once.
	                        if(item["mention_duplicate"] == null && item["retweet_duplicate"] == null) {
								ListeningData.Add(listeningData);
	                        }else{
	                            if(item["mention_duplicate"] != null && !item["mention_duplicate"].ToObject<bool>()) {
	                                ListeningData.Add(listeningData);
	                            }
	                            else if(item["retweet_duplicate"] != null && !item["retweet_duplicate"].ToObject<bool>()) {
	                                ListeningData.Add(listeningData);
	                            }
	                        }
	                    }
						
	                }
	                // Further terms are fetched only on the keyword path, reusing host and the
	                // auth query string built above.
	                if(keywords) {
	                    //25 is the MAX
	                    int limit = 25/keywordsArray.Count;
	                    // Starts at index 1 because the first term was already fetched above with
	                    // its own limit of 25.
	                    for(var i = 1; i < keywordsArray.Count; i++) {
	                        url = string.Format("{0}/twitter_search.json?{1}&twi_query={2}&limit={3}", host, this.QueryStringAuth, HttpUtility.UrlEncode(keywordsArray[i]["query"].ToString()), limit);
						
	        				using(var client = new WebClient ()) {
	        					// A failing request here throws out of the loop into the catch,
	        					// discarding the posts already gathered from earlier terms.
	        					var content = client.DownloadString(url);
	        					JArray postsJson = null;
	        					if(!keywords) {
	        						postsJson = JArray.Parse (content);
								}else{
	        						JObject searchResultObject = JObject.Parse(content);
	        						postsJson = (JArray)searchResultObject["results"];
								}
								
								//Catching null JArray that is sometimes returned
	        					if(postsJson == null)continue;

	        					// Same mapping as the first pass; a change to one loop needs the
	        					// same change in the other to keep timeline and keyword posts
	        					// alike.
	        					foreach (var item in postsJson) {
	        						TwitterListeningPostData listeningData = new TwitterListeningPostData();
							
	        						listeningData.Id = item["id_str"].ToString();
	        						listeningData.PostMessage = item ["text"].ToString ();
	        						listeningData.CreatedDate = DateTime.ParseExact(item["created_at"].ToString(), "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture);
	        						listeningData.InReplyToStatusId = item["in_reply_to_status_id_str"].ToString();
	        						listeningData.InReplyToStatusUserId = item["in_reply_to_user_id_str"].ToString();
	        						listeningData.InReplyToScreenName = item["in_reply_to_screen_name"].ToString();
	        						listeningData.RetweetCount = item["retweet_count"].ToObject<long>();
	        						listeningData.FavoriteCount = item["favorite_count"].ToObject<long>();
	        						listeningData.Favorited = item["favorited"].ToObject<bool>();
	        						listeningData.Retweeted = item["retweeted"].ToObject<bool>();
	        						
	        						if(listeningData.Retweeted && item["retweeted_status"] != null && item["retweeted_status"]["entities"] != null 
	        						   && item["retweeted_status"] ["entities"] ["user_mentions"] != null) 
	        						{
	        							List<TwitterUser> mentionedUsers = new List<TwitterUser>();
	        							foreach(var mentionedUser in item["retweeted_status"] ["entities"] ["user_mentions"]) {
	        								TwitterUser user = new TwitterUser();
	        								user.ScreenName = mentionedUser["screen_name"].ToString();
	        								user.Name = mentionedUser["name"].ToString();
	        								user.Id = mentionedUser["id_str"].ToString();
								
	        								mentionedUsers.Add(user);
	        							}
	        							listeningData.MentionedUsers = mentionedUsers.ToArray();
	        						}
							
	        						TwitterUser postUser = new TwitterUser();
	        						postUser.Id = item["user"]["id_str"].ToString();
	        						postUser.Name = item["user"]["name"].ToString();
	        						postUser.ScreenName = item["user"]["screen_name"].ToString();
	        						postUser.Location = item["user"]["location"].ToString();
	        						postUser.Description = item["user"]["description"].ToString();
	        						postUser.WebsiteUrl = item["user"]["url"].ToString();
	        						postUser.NumberOfFollowers = item["user"]["followers_count"].ToObject<long>();
	        						postUser.NumberOfFriends = item["user"]["friends_count"].ToObject<long>();
	        						postUser.ProfileBackgroundImageUrl = item["user"]["profile_background_image_url_https"].ToString();
	        						postUser.ProfileImageUrl = item["user"]["profile_image_url_https"].ToString();
	
									if(listeningData.Retweeted && listeningData.Favorited && listeningData.FavoriteCount == 0) {
										listeningData.FavoriteCount ++;
									}

	        						listeningData.PostUser = postUser;																
	
	        						List<String> mediaList = new List<String>();
	        						if(item["entities"] != null && item["entities"]["media"] != null) {
	        							var mediaObj = item ["entities"] ["media"];
	        							if(mediaObj != null) {
	        								foreach(var media in mediaObj) {
	        									mediaList.Add(media["media_url_https"].ToString());
	        								}
	        								listeningData.MediaUrls = mediaList.ToArray();
	        							}else{
	        								listeningData.MediaUrls = null;
	        							}
	        						}
									
	        						// Same duplicate-flag rule as the first pass: posts without
	        						// either flag are kept, and flagged ones only when a flag is
	        						// false.
	        						if(item["mention_duplicate"] == null && item["retweet_duplicate"] == null) {
	        							ListeningData.Add(listeningData);
	        						}else{
	        							if(item["mention_duplicate"] != null && !item["mention_duplicate"].ToObject<bool>()) {
	        								ListeningData.Add(listeningData);
	        							}
	        							else if(item["retweet_duplicate"] != null && !item["retweet_duplicate"].ToObject<bool>()) {
	        								ListeningData.Add(listeningData);
	        							}
	        						}
	        					}
							}
	                    }
	                }
					
					if(!keywords) {
	                	MainDispatch.LogInfo("Got Twitter Listening Data.");
	            	}else{
	                	MainDispatch.LogInfo("Got Twitter Keyword Listening Data.");
	            	}
					//Invoke completion handler
					if(!keywords ? GotTwitterListeningData != null : GotTwitterKeywordListeningData != null) {
						// The indicator is hidden on the main thread only when the handler of
						// this path is set; otherwise nothing here hides it after a successful
						// fetch.
						Device.BeginInvokeOnMainThread(delegate {
							DependencyService.Get<INetworkIndicator>().Hide();
	                        if(!keywords) {
								GotTwitterListeningData(ListeningData);
	                        }else{
	                            // Shuffles before trimming to 25, so the posts dropped come from
	                            // every term, not only the later ones.
	                            //Randomise results
	                            Utilities.Shuffle(ListeningData);
	                            // Example: with 41 collected posts, indices 0 to 24 stay and the
	                            // 16 posts from index 25 on are dropped; lists of 25 or fewer are
	                            // kept whole.
	                            if(ListeningData.Count > 25) {
	                                ListeningData.RemoveRange(25, ListeningData.Count - 25);
	                            }
								// The shuffle and trim run on the main thread inside this
								// delegate, after the worker has finished adding to the list it
								// captured.
								GotTwitterKeywordListeningData(ListeningData, true);
	                        }
						});
					}
				}catch(Exception e) {
	                if(!keywords) {
	                    MainDispatch.LogError("Failed to Get Twitter Listening Data with Exception: " + e.ToString());
	                }else{
	                    MainDispatch.LogError("Failed to Get Twitter Keyword Listening Data with Exception: " + e.ToString());
	                }
						// Hidden here on the pool thread and again on the main thread below, so
						// the indicator goes off even when no handler is set.
						DependencyService.Get<INetworkIndicator>().Hide();
					if(!keywords ? GotTwitterListeningData != null : GotTwitterKeywordListeningData != null) {
						Device.BeginInvokeOnMainThread(delegate {
	                        if(!keywords) {
	                            // A null list tells the handler the fetch failed, unlike an empty
	                            // list, which is what a successful fetch with no posts delivers.
	                            GotTwitterListeningData(null);
	                        }else{
	                            // A keyword failure passes true as the second argument, the same
	                            // as success; only the empty-terms case above passes false.
	                            GotTwitterKeywordListeningData(null, true);
	                        }
							DependencyService.Get<INetworkIndicator>().Hide();
						});
					}
				}
                #endregion
            });
		}
		
        /// <summary>
        /// Loads the LinkedIn feed on a pool thread and delivers it through
        /// GotLinkedInListeningData on the main thread, or null on failure. Unlike the Twitter
        /// path, each item is parsed inside its own try, so one malformed update is logged and
        /// skipped while the rest are still delivered.
        /// </summary>
        public void GetLinkedInListeningData(){
			ThreadPool.QueueUserWorkItem (delegate(object a) {

                MainDispatch.LogInfo("Getting LinkedIn Listening Data...");

                #region LinkedIn Listening Get
				DependencyService.Get<INetworkIndicator>().Show();
				
				try{
                    string host = this.ApiHost;
					string url = string.Format("{0}/linkedin_feed.json?{1}", host, this.QueryStringAuth);

					List<LinkedInListeningPostData> ListeningData = new List<LinkedInListeningPostData>();
					
					using(var client = new WebClient ()) {
						var content = client.DownloadString(url);

						// The feed body must be a bare JSON array; anything else throws into the
						// outer catch and the handler gets null.
						JArray postsJson = JArray.Parse (content);
						
						foreach (var item in postsJson) {
                            // A bad item only costs itself: its exception is logged in the inner
                            // catch and the loop moves on to the next item.
                            try {
                                LinkedInListeningPostData listeningData = new LinkedInListeningPostData();

                                //Handling people
                                if(item ["updateContent"] ["person"] != null) {

                                    // Person updates take the id, author, text and image from
                                    // currentShare; a person update without that node throws and
                                    // is skipped by the per-item catch.
                                    listeningData.Id = item ["updateContent"] ["person"] ["currentShare"] ["id"].ToString();
                                    listeningData.PostUser = string.Format("{0} {1}", item ["updateContent"] ["person"] ["currentShare"] ["author"] ["firstName"].ToString(), item ["updateContent"] ["person"] ["currentShare"] ["author"] ["lastName"].ToString());
                                    listeningData.PostMessage = item ["updateContent"] ["person"] ["currentShare"] ["comment"].ToString();
                                
                                    // timestamp is milliseconds since the Unix epoch, so 90000
                                    // adds 90 seconds to 1970-01-01 00:00; the DateTime built here
                                    // holds the UTC instant but has Kind Unspecified.
                                    var unixTime = item["timestamp"].ToString();
                                    double dateTimeDouble = System.Convert.ToDouble(unixTime);
                                    DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                    dtDateTime = dtDateTime.AddMilliseconds(dateTimeDouble);

                                    listeningData.CreatedDate = dtDateTime;
                                    listeningData.NumberOfLikes = item["numLikes"].ToObject<long>();
                                
                                    // A share without a content node is shown without a picture,
                                    // as in the company branch.
                                    if(item["updateContent"]["person"]["currentShare"]["content"] != null && item["updateContent"]["person"]["currentShare"]["content"]["submittedImageUrl"] != null) {
                                        var updateContent = item["updateContent"]["person"]["currentShare"]["content"];
                                        // The inner check also rejects an empty string, so
                                        // PostPictureUrl stays unset when submittedImageUrl is
                                        // blank.
                                        if(updateContent["submittedImageUrl"] != null && !string.IsNullOrEmpty(updateContent["submittedImageUrl"].ToString())) {
                                            listeningData.PostPictureUrl = updateContent["submittedImageUrl"].ToString(); 
                                        }
                                    }
                                
                                    listeningData.UserProfileImageUrl = item ["updateContent"] ["person"] ["pictureUrl"].ToString();

                                //Handling companies
                                }else if(item ["updateContent"] ["company"] != null){
                                    // The company node only selects this branch; the id, text and
                                    // image come from companyStatusUpdate.share, so a company item
                                    // lacking that node throws and is skipped.
                                    listeningData.Id = item ["updateContent"] ["companyStatusUpdate"] ["share"] ["id"].ToString();

                                    // Formatting the token instead of calling ToString gives an
                                    // empty name rather than an exception when the name key is
                                    // absent.
                                    listeningData.PostUser = string.Format("{0}", item ["updateContent"] ["company"] ["name"]);
                                    listeningData.PostMessage = item ["updateContent"] ["companyStatusUpdate"] ["share"] ["comment"].ToString();

                                    var unixTime = item["timestamp"].ToString();
                                    double dateTimeDouble = System.Convert.ToDouble(unixTime);
                                    DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                                    dtDateTime = dtDateTime.AddMilliseconds(dateTimeDouble);

                                    listeningData.CreatedDate = dtDateTime;
                                    listeningData.NumberOfLikes = item["numLikes"].ToObject<long>();

                                    if(item["updateContent"]["companyStatusUpdate"]["share"]["content"] != null && item["updateContent"]["companyStatusUpdate"]["share"]["content"]["submittedImageUrl"] != null) {
                                        var updateContent = item["updateContent"]["companyStatusUpdate"]["share"]["content"];
                                        if(updateContent["submittedImageUrl"] != null && !string.IsNullOrEmpty(updateContent["submittedImageUrl"].ToString())) {
                                            listeningData.PostPictureUrl = updateContent["submittedImageUrl"].ToString(); 
                                        }
                                    }

                                    // Companies get an empty profile image URL rather than leaving
                                    // the property unset.
                                    listeningData.UserProfileImageUrl = string.Empty;
                                }else{
                                    // Updates that are neither a person nor a company are dropped
                                    // without logging.
                                    continue;
                                }

                                ListeningData.Add(listeningData);
                            }catch(Exception e) {
                                MainDispatch.LogError("Failed to Add LinkedIn Listening Item: " + e.ToString());
                            }
                        }
					}
					MainDispatch.LogInfo("Got LinkedIn Listening Data");

					if(GotLinkedInListeningData != null) {
						Device.BeginInvokeOnMainThread(delegate {
							// As in the Twitter path, the indicator is hidden on success only when
							// this handler is set.
							DependencyService.Get<INetworkIndicator>().Hide();
							GotLinkedInListeningData(ListeningData);
						});
					}
				}catch(Exception e) {
                    MainDispatch.LogError("Failed to Get LinkedIn Listening Data with Exception: " + e.ToString());

					DependencyService.Get<INetworkIndicator>().Hide();
					if(GotLinkedInListeningData != null) {
						Device.BeginInvokeOnMainThread(delegate {
							GotLinkedInListeningData(null);
							DependencyService.Get<INetworkIndicator>().Hide();
						});
					}
				}
                #endregion
            });
        }
		
        /// <summary>
        /// Loads Facebook posts with up to two levels of comments on a pool thread and delivers
        /// them through GotFacebookListeningData on the main thread, or null on failure. With no
        /// per-item try, a single malformed post aborts the whole fetch.
        /// </summary>
        public void GetFacebookListeningData(){
			ThreadPool.QueueUserWorkItem (delegate(object a) {

                MainDispatch.LogInfo("Getting Facebook Listening Data...");

                #region Facebook Listening Get
				DependencyService.Get<INetworkIndicator>().Show();
				
				try{
                    string host = this.ApiHost;
					string url = string.Format("{0}/facebook_moderation.json?{1}", host, this.QueryStringAuth);

					List<FacebookListeningPostData> ListeningData = new List<FacebookListeningPostData>();
					
					using(var client = new WebClient ()) {
						var content = client.DownloadString(url);

                        JArray postsJson = JArray.Parse (content);

                        foreach (var item in postsJson) {
                            FacebookListeningPostData listeningData = new FacebookListeningPostData();

                            // message wins; a post with only story and link gets both joined by a
                            // newline; a post with neither is skipped before any other field is
                            // read.
                            if(item["message"] != null) {
								listeningData.PostMessage = item ["message"].ToString ();
                            }else if(item["story"] != null && item["link"] != null) {
                                listeningData.PostMessage = string.Format("{0}\n{1}", item["story"].ToString(), item["link"].ToString());
                            }else{
                                continue;
                            }
                            int skippedCount = 0;
                            listeningData.Id = item ["id"].ToString ();
							listeningData.PostUser = item ["from"] ["name"].ToString();
							listeningData.PostUserId = item ["from"] ["id"].ToString();
							// Top-level posts and first-level comments can be commented on;
							// replies below set CanComment to false, which keeps the tree at two
							// comment levels.
							listeningData.CanComment = true;
							listeningData.SourcePlatformId = item ["source_platform_id"].ToString ();
							listeningData.SourcePlatform = item ["source_platform"].ToString ();
							listeningData.SourceImage = item ["source_image"].ToString ();

                            listeningData.IsComment = false;

                            // NumberOfLikes counts the entries in likes.data as returned in this
                            // response, not a separate total from the server.
                            if(item["likes"] != null) {
                                JArray likesData = (JArray)item["likes"]["data"];
								

                                listeningData.NumberOfLikes = Convert.ToInt32(likesData.Count);
                            
                                foreach(var like in likesData) {
                                    // HasLiked is set when a like comes from the page or profile
                                    // the post was read from (SourcePlatformId), which is who likes.
                                    if(like["id"].ToString() == listeningData.SourcePlatformId) {
                                        listeningData.HasLiked = true;
                                        break;
                                    }
                                }
                            }else{
                                skippedCount ++;
                            }

							int totalComments = 0;
                            if(item["picture"] != null) {
                                listeningData.PostPictureUrl = item["picture"].ToString();
                            }
                            // The post's own date is kept as DateTime.Parse returns it, while
                            // comment and reply dates below are converted with ToUniversalTime.
                            listeningData.CreatedDate = DateTime.Parse(item["created_time"].ToString());

                            // Comments and CommentCount are set only when the comments node
                            // exists; otherwise both keep their defaults.
                            if(item["comments"] != null) {
                                listeningData.Comments = new List<ListeningPostData>();
                                foreach(var comment in item["comments"]["data"]) {
									// totalComments counts comments and replies together, so 2
									// comments with 3 replies between them give CommentCount 5.
									totalComments ++;
                                    FacebookListeningPostData subListeningData = new FacebookListeningPostData();
                                    subListeningData.IsComment = true;
								
                                    subListeningData.PostMessage = comment ["message"].ToString ();
                                    subListeningData.Id = comment ["id"].ToString ();
                                    subListeningData.PostUser = comment ["from"] ["name"].ToString();
                                    subListeningData.PostUserId = comment ["from"] ["id"].ToString();
                                    // Comments and replies inherit the post's SourcePlatformId, so
                                    // like checks against them compare with the same page or
                                    // profile as the post.
                                    subListeningData.SourcePlatformId = listeningData.SourcePlatformId;
                                    subListeningData.CreatedDate = DateTime.Parse(comment["created_time"].ToString()).ToUniversalTime();
									subListeningData.CanComment = true;

                                    // like_count and user_likes are read together, so a comment
                                    // with like_count but no user_likes key throws and fails the
                                    // whole fetch.
                                    if(comment["like_count"] != null) {
                                        subListeningData.NumberOfLikes = Convert.ToInt32(comment["like_count"].ToString());
                                        subListeningData.HasLiked = comment["user_likes"].ToObject<bool>();
                                    }

                                    if(comment["comments"] != null) {
                                        subListeningData.Comments = new List<ListeningPostData>();
                                        foreach(var subComment in comment["comments"]["data"]) {
											totalComments ++;
                                            FacebookListeningPostData subSubListeningData = new FacebookListeningPostData();
                                            subSubListeningData.IsComment = true;
                                            subSubListeningData.Id = subComment ["id"].ToString();
                                            subSubListeningData.PostMessage = subComment["message"].ToString();
                                            subSubListeningData.PostUser = subComment ["from"] ["name"].ToString();
                                            subSubListeningData.PostUserId = subComment ["from"] ["id"].ToString();
                                            subSubListeningData.CreatedDate = DateTime.Parse(subComment["created_time"].ToString()).ToUniversalTime();
                                            subSubListeningData.CanComment = false;
                                            subSubListeningData.SourcePlatformId = listeningData.SourcePlatformId;
											if(subComment["like_count"] != null) {
												subSubListeningData.NumberOfLikes = Convert.ToInt32(subComment["like_count"].ToString());
												subSubListeningData.HasLiked = subComment["user_likes"].ToObject<bool>();
											}
                                            subListeningData.Comments.Add(subSubListeningData);
                                        }
                                    }
                                    listeningData.Comments.Add(subListeningData);
                                }
								listeningData.CommentCount = totalComments;
                            }else{
                                skippedCount ++;
                            }

                            ListeningData.Add(listeningData);
                        }
						
					}
					MainDispatch.LogInfo("Got Facebook Listening Data Successfully.");

					if(GotFacebookListeningData != null) {
						Device.BeginInvokeOnMainThread(delegate {
							// Here the handler runs before the indicator is hidden, the reverse of
							// the LinkedIn and Twitter success paths.
							GotFacebookListeningData (ListeningData);
							DependencyService.Get<INetworkIndicator>().Hide();
						});
					}
				}catch(Exception e) {
                    MainDispatch.LogError("Failed to Get Facebook Listening Data with Exception: " + e.ToString());

					// On failure the indicator is hidden only on this pool thread, and the
					// main-thread callback just passes null.
					DependencyService.Get<INetworkIndicator>().Hide();
					if(GotFacebookListeningData != null) {
						Device.BeginInvokeOnMainThread(delegate {
							GotFacebookListeningData(null);
						});
					}
				}
                #endregion
            });
        }
    }
}
