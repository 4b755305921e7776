/*
 * Shows a listening feed of posts from the user's Facebook, Twitter and LinkedIn accounts plus a
 * Twitter keyword search, with a segment bar at the top to switch between them. The constructor
 * reads the stored accounts to fix the segment order, subscribes to the result events of one API
 * object and starts the Facebook load. Switching segments shows a spinner and starts one fetch.
 * Each data handler first checks that its platform's segment is still the selected one, then
 * rebuilds the segment bar and a RelativeLayout of stacked post boxes inside a ScrollView. Post
 * actions call the API, and their result events reload the affected feed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;

namespace BeldaTra.Pages
{	
    /// <summary>
    /// Listening tab.
    /// </summary>
    public class ListeningTab : PerformantContentPage
    {	
        /// <summary>
        /// The layout.
        /// </summary>
        private RelativeLayout layout;

        /// <summary>
        /// The segment control.
        /// </summary>
        private SegmentControl segmentControl;

        /// <summary>
        /// The api.
        /// </summary>
        private Core.API api;

        /// <summary>
        /// The keywords toolbar item.
        /// </summary>
        private ToolbarItem keywordsToolbarItem;

        /// <summary>
        /// The current selected segment.
        /// </summary>
        private string currentSelectedSegment = string.Empty;

        /// <summary>
        /// The has posted twitter.
        /// </summary>
        private bool hasPostedTwitter;

        /// <summary>
        /// The account types.
        /// </summary>
        private List<string> accountTypes = new List<string>();

        /// <summary>
        /// The twitter username.
        /// </summary>
        private string twitterUsername;

        /// <summary>
        /// Initializes a new instance of the <see cref="BeldaTra.Pages.ListeningTab"/> class.
        /// </summary>
        public ListeningTab() : base()
        {			
            // The toolbar item is built once and reused. SelectedSegment adds it only when
            // switching into the Keywords segment and removes it on every other switch. A tap
            // opens the keyword editor.
            keywordsToolbarItem = new ToolbarItem (string.Empty, "key_icon.png", () => {
                this.EditKeywords();
            });

            // This page owns one API instance. Every request is sent and every result event is
            // received through it, so the handlers subscribed below answer requests made anywhere
            // on this page.
            api = new Core.API ();
            Title = "Listening";

            // The five Twitter action results share one pattern. A failure shows an alert and
            // leaves the feed as it is. A success swaps in a spinner and fetches the Twitter or
            // keyword feed again, chosen by the keywords flag the event carries.
            api.RepliedToTweet += this.RepliedToTweet;
            api.FavoritedTweet += this.FavoritedTweet;
            api.UnfavoritedTweet += this.UnfavoritedTweet;
            api.RetweetedTweet += this.RetweetedTweet;
            api.DeletedTweet += this.DeletedTweet;
            api.GotLinkedInListeningData += this.GotLinkedInListeningData;
            // The Facebook load starts at once, to match the Facebook segment that the loop
            // further down preselects. Its result is delivered to GotFacebookListeningData, which
            // is subscribed a few statements below.
            api.GetFacebookListeningData();
            // Keyword listening takes two requests. GetListeingKeywords reports here, and this
            // handler then asks, on the main thread, for the posts matching the saved keywords.
            // Those posts arrive in GotTwitterKeywordListeningData.
            api.GotListeingKeywords += (Misc.TwitterKeyword[] keywords) => {
                Device.BeginInvokeOnMainThread(() => {
                    this.api.GetTwitterKeywordListeningData();
                });
            };
            api.GotFacebookListeningData += this.GotFacebookListeningData;
            // Plain Twitter data comes in with keywords left at its default of false. The
            // stale-result guard in GotTwitterListeningData therefore compares against the Twitter
            // segment index and not the Keywords one.
            api.GotTwitterListeningData += (List<Misc.TwitterListeningPostData> data) => {
                this.GotTwitterListeningData(data);
            };
            api.GotTwitterKeywordListeningData += this.GotTwitterKeywordListeningData;
            // Handles the outcome of a Facebook delete started from
            // FacebookItemActionButtonSelected. On success it blanks the page with a bare white
            // AbsoluteLayout, with no segment bar or spinner, and refetches the Facebook feed,
            // which rebuilds everything. On failure it only alerts and keeps the current feed.
            api.DeletedFacebookListeningItem += (ok) => {
                Device.BeginInvokeOnMainThread(() => {
                    if(ok)
                    {
                        Content = new AbsoluteLayout() { BackgroundColor = Color.White };
                        layout = new RelativeLayout();
                        api.GetFacebookListeningData();
                    }
                    else
                        DisplayAlert("Failed to Delete Post", "Please check your network settings and try again.\n(Error Code: pen)", "OK");
                });
            };

            // This first segment bar uses the Facebook tint, because Facebook is the segment
            // preselected below. Its segments are added only after accountTypes has been sorted,
            // so that segment indexes match list indexes.
            segmentControl = new SegmentControl ();
            segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.Facebook_page);
            segmentControl.SelectedSegmentChanged += SelectedSegment;

            // The stored "SocialAccounts" value must be JSON array text. Each entry needs a
            // "platform" field, and Twitter entries also need "username". JArray.Parse throws on
            // text that is not an array, and that failure escapes the constructor.
            string socialAccounts = DependencyService.Get<Interfaces.ILocalStorage> ().GetStringSecure ("SocialAccounts");

            JArray arr = JArray.Parse (socialAccounts);
            // Collapses stored accounts into segment types. The profile and page forms map to a
            // single "Facebook" or "LinkedIn" entry, added once. A "Twitter" entry is added for
            // each Twitter account, and twitterUsername ends up holding the last one's username.
            // Unknown platforms are skipped. For example, [Facebook page, Facebook profile,
            // Twitter] becomes [Facebook, Twitter].
            foreach (JToken jT in arr) {
                if (jT["platform"].ToString () == "Twitter") {
                    twitterUsername = jT["username"].ToString ();
                    accountTypes.Add ("Twitter");
                } else if (jT ["platform"].ToString () == "Facebook profile") {
                    if(!accountTypes.Contains("Facebook"))
                        accountTypes.Add ("Facebook");
                } else if (jT ["platform"].ToString () == "Facebook page") {
                    if(!accountTypes.Contains("Facebook"))
                        accountTypes.Add ("Facebook");
                } else if (jT["platform"].ToString () == "LinkedIn profile") {
                    if(!accountTypes.Contains("LinkedIn"))
                        accountTypes.Add ("LinkedIn");
                }
                else if (jT["platform"].ToString () == "LinkedIn page") {
                    if(!accountTypes.Contains("LinkedIn"))
                        accountTypes.Add ("LinkedIn");
                }
            }

            // Puts the list in the order Facebook, Twitter, LinkedIn. Trace for [LinkedIn,
            // Twitter, Facebook]: Facebook moves to the front, giving [Facebook, LinkedIn,
            // Twitter]. Twitter is removed from 2 and inserted at 1, giving [Facebook, Twitter,
            // LinkedIn]. LinkedIn is removed and appended. If anything throws, the empty catch
            // discards the exception and the list keeps the order reached so far.
            try
            {
                // The -1 starting values double as "not present". Twitter is inserted at
                // facebookIndex + 1, which is 0 when there is no Facebook entry and 1 when
                // Facebook has been moved to the front.
                int facebookIndex = -1;
                int twitterIndex = -1;
                int linkedInIndex = -1;
                if(accountTypes.Contains("Facebook"))
                {
                    facebookIndex = accountTypes.FindIndex((obj) => {
                        if(obj == "Facebook")
                            return true;
                        return false;
                    });
                    // Remove-then-insert at 0 keeps a single Facebook entry. facebookIndex is then
                    // reset to 0 so the Twitter step can place Twitter directly after it.
                    accountTypes.RemoveAt(facebookIndex);
                    accountTypes.Insert(0, "Facebook");
                    facebookIndex = 0;
                }
                if(accountTypes.Contains("Twitter"))
                {
                    twitterIndex = accountTypes.FindIndex((obj) => {
                        if(obj == "Twitter")
                            return true;
                        return false;
                    });
                    accountTypes.RemoveAt(twitterIndex);
                    // Example: for [Facebook, LinkedIn, Twitter], Twitter is found at 2 and
                    // removed, then inserted at 0 + 1, giving [Facebook, Twitter, LinkedIn].
                    // Without Facebook, [LinkedIn, Twitter] becomes [Twitter, LinkedIn], because
                    // the insert position is -1 + 1 = 0.
                    accountTypes.Insert(facebookIndex+1, "Twitter");
                }
                // Both branches do the same thing: they remove the LinkedIn entry and append it,
                // so LinkedIn sits after any Facebook and Twitter entries.
                if(accountTypes.Contains("LinkedIn"))
                {
                    if(twitterIndex != -1)
                    {
                        linkedInIndex = accountTypes.FindIndex((obj) => {
                            if(obj == "LinkedIn")
                                return true;
                            return false;
                        });
                        accountTypes.RemoveAt(linkedInIndex);
                        accountTypes.Add("LinkedIn");
                    }
                    else
                    {
                        linkedInIndex = accountTypes.FindIndex((obj) => {
                            if(obj == "LinkedIn")
                                return true;
                            return false;
                        });
                        accountTypes.RemoveAt(linkedInIndex);
                        accountTypes.Add("LinkedIn");
                    }
                }
            }
            catch
            {

            }

            // Keywords is appended after sorting, so it is the last segment whatever accounts
            // exist. A user with no stored accounts still gets a one-segment bar.
            accountTypes.Add ("Keywords");

            // j tracks the segment index as segments are added in list order. Segment n therefore
            // stands for accountTypes[n], which SelectedSegment and the stale-result guards rely
            // on. Icon files are named from the lower-cased type, for example
            // listening_facebook_icon.png for the selected segment and
            // listening_twitter_icon_unselected.png for the others. Each segment is 60 wide.
            int j = 0;
            foreach (string accountType in accountTypes) {
                int w = 60;
                if (accountType == "Facebook") {
                    segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                    // Only the Facebook segment is marked selected. With no Facebook account,
                    // nothing in this loop sets SelectedSegment, while the Facebook load started
                    // above still runs.
                    segmentControl.SelectedSegment = j;
                } else {
                    segmentControl.AddSegment(string.Empty, Font.OfSize("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                }

                j++;

            }

            // Loading view: a running 40×40 spinner centred horizontally at 30% of screen height,
            // under a full-width, 30-high segment bar. On a 375×667 screen the spinner's top-left
            // corner is (167.5, 180.1). A data handler replaces this Content when results arrive.
            AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
            ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
            al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
            al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

            Content = al;

            // Runs the base page's Cleanup after the loading view is in place, as every
            // segment-switch branch in SelectedSegment also does.
            Cleanup ();
        }
            
        /// <summary>
        /// Public reload for the keyword feed. It skips the keyword-list request and asks directly
        /// for keyword posts, while showing a spinner with the current segment bar.
        /// currentSelectedSegment is not touched, and the result still passes the Keywords-index
        /// guard, so it is dropped if another segment is selected.
        /// </summary>
        public void ReloadKeywordListening()
        {
            layout = new RelativeLayout ();

            AbsoluteLayout aL = new AbsoluteLayout () { BackgroundColor = Color.White };
            ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
            aL.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
            aL.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

            Content = aL;
            api.GetTwitterKeywordListeningData ();
        }

        private void EditKeywords()
        {
            // The keyword editor receives this tab. It is wrapped in its own NavigationPage so the
            // modal gets a title bar with white text on the app's orange.
            var modal = new EditTwitterListeningKeywordsPage (this);
            var modalNav = new NavigationPage (modal);
            modalNav.BarTextColor = Color.White;
            modalNav.Title = "Keywords";
            modalNav.BarBackgroundColor = Color.FromHex (App.LikeableOrange);

            // The modal push is not awaited, so EditKeywords returns as soon as the push has
            // started.
            Navigation.PushModalAsync (modalNav);
        }

        private void GotTwitterKeywordListeningData(List<Misc.TwitterListeningPostData> data, bool hasQuery )
        {
            // Work moves to the main thread before any UI change. There are three outcomes. No
            // data and no query means no keywords are saved. No data with a query means the load
            // failed. Otherwise the posts are rendered as a keyword feed.
            Device.BeginInvokeOnMainThread (() => {
                if (data == null && !hasQuery) {
                    DisplayAlert("No Keywords Added", "Add some keywords by pressing the key button", "OK");
                    // With no keywords saved, the bar is rebuilt with Keywords selected and shown
                    // alone, without a spinner, so the user can still switch segments or add
                    // keywords from the toolbar.
                    this.segmentControl = new SegmentControl ();
                    this.segmentControl.TintColor = Color.FromHex (App.LikeableOrange);

                    int j = 0;
                    foreach (string accountType in this.accountTypes) {
                        int w = 60;
                        if (accountType == "Keywords") {
                            this.segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                            this.segmentControl.SelectedSegment = j;
                        } else {
                            this.segmentControl.AddSegment(string.Empty, Font.OfSize("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                        }
                        j++;
                    }

                    // The handler is attached after SelectedSegment has been set in the loop, so
                    // any change notification from that assignment cannot reach SelectedSegment.
                    this.segmentControl.SelectedSegmentChanged += SelectedSegment;
                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };

                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    this.Content = al;
                }
                else if(data == null) {
                    // On failure only an alert is shown, and the spinner from the segment switch
                    // stays on screen.
                    DisplayAlert("Failed to Load Keyword Listening", "Please check your network settings and try again.\n(Error Code: pencil)", "OK");
                } else {
                    // Passing true makes GotTwitterListeningData check against the Keywords
                    // segment, tint the bar orange and tag each post's actions as keyword actions,
                    // so their results reload the keyword feed.
                    this.GotTwitterListeningData (data, true);
                }
            });
        }

        private void GotLinkedInListeningData(List<Misc.LinkedInListeningPostData> data)
        {
            //  do some defensive checks to stop if the data wasn't for the current view
            if (segmentControl != null) {
                // Stale-result guard: i becomes LinkedIn's position in accountTypes. With
                // [Facebook, Twitter, LinkedIn, Keywords], i is 2, and a result arriving while
                // segment 0 is selected is dropped. If LinkedIn is absent, i ends equal to the
                // list count, matches no segment, and every result is dropped.
                int i = 0;
                foreach (string accountType in accountTypes) {
                    if (accountType == "LinkedIn")
                        break;
                    i++;
                }
                if (segmentControl.SelectedSegment != i)
                    return;
            }

            // LinkedIn separates a failed load (null) from an empty feed (zero items). Each case
            // gets its own alert, and the current content stays in place.
            if (data == null) {
                Device.BeginInvokeOnMainThread (() =>{
                    DisplayAlert("Failed to Load LinkedIn Listening", "Please check your network settings and try again.\n(Error Code: ticket)", "OK");
                });

                return;
            }
            if (data.Count == 0) {
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("No LinkedIn Listeing Items Available", "Perhaps you haven't posted to LinkedIn yet.", "OK");
                });

                return;
            }

            // Every render builds a fresh layout and a fresh segment bar. The segmentControl field
            // now points to the new bar, which is the one the next stale-result guard reads its
            // selection from.
            layout = new RelativeLayout ();
            segmentControl = new SegmentControl ();
            segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.LinkedIn_page);

            int e = 0;
            foreach (string accountType in accountTypes) {
                int w = 60;
                if (accountType == "LinkedIn") {
                    segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                    segmentControl.SelectedSegment = e;
                } else {
                    segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon_unselected.png", accountType.ToLower ())), w);
                }
                e++;

            }

            segmentControl.SelectedSegmentChanged += SelectedSegment;

            layout.Children.Add (segmentControl,
                Constraint.Constant (0), 
                Constraint.Constant (0),
                Constraint.Constant(Core.Display.Size.Width),
                Constraint.Constant(30)
            );

            // prevView holds the previous post's box, so each new box can be placed relative to
            // it. It is null for the first post, which is placed directly under the segment bar.
            BoxView prevView = null;

            for (int i = 0; i < data.Count; i++) {
                Misc.LinkedInListeningPostData linkedInListeningPostData = data [i];

                Image postUserImage = new Image ();
                // When a post has no profile image URL, the bundled LinkedIn placeholder image is
                // shown instead. A non-empty URL must parse as an absolute URI, or new Uri throws
                // and the render stops.
                if (!string.IsNullOrEmpty (linkedInListeningPostData.UserProfileImageUrl)) {
                    postUserImage.Source = ImageSource.FromUri(new Uri(linkedInListeningPostData.UserProfileImageUrl));
                } else {
                    postUserImage.Source = ImageSource.FromFile ("linkedin_listening_profile.png");
                }


                Label postUserUsername = new Label {
                    TextColor = Color.Black,
                    Text = linkedInListeningPostData.PostUser
                };
                postUserUsername.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Small));

                // "g" is the general short date and short time pattern of the current culture.
                Label datePosted = new Label {
                    TextColor = Color.Black,
                    Text = linkedInListeningPostData.CreatedDate.ToString("g")
                };
                datePosted.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                // The date label gets the same bounds as the username label further down. The
                // username sits at the top of the 30-high row and the date is vertically centred
                // in it, so the date shows below the name.
                datePosted.YAlign = TextAlignment.Center;

                Image postImage = new Image ();
                // The picture is loaded only when a URL is present. The same condition decides
                // further down whether the image is added to the layout at all.
                if (!string.IsNullOrEmpty (linkedInListeningPostData.PostPictureUrl)) {
                    postImage.Source = ImageSource.FromUri(new Uri(linkedInListeningPostData.PostPictureUrl));
                }

                Label postMessage = new Label {
                    TextColor = Color.Black,
                    Text = linkedInListeningPostData.PostMessage
                };
                postMessage.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", NamedSize.Small));
                postMessage.LineBreakMode = LineBreakMode.WordWrap;

                // This transparent button serves as the post's frame: a 1-unit grey border with a
                // small corner radius, stretched over the whole post box.
                Button boxButton = new Button () { BackgroundColor = Color.Transparent };
                boxButton.BorderRadius = 1;
                boxButton.BorderWidth = 1;
                boxButton.BorderColor = Color.FromHex ("D6D6D6");

                Label numberOfLikes = new Label {
                    TextColor = Color.Black,
                };
                // Singular only for exactly one like: 1 gives "1 Like", while 0 or 5 give "0
                // Likes" and "5 Likes".
                string likeString = "Likes";
                if (linkedInListeningPostData.NumberOfLikes == 1)
                    likeString = "Like";
                numberOfLikes.YAlign = TextAlignment.Start;

                numberOfLikes.Text = string.Format ("{0} {1}", linkedInListeningPostData.NumberOfLikes, likeString);
                numberOfLikes.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));

                Image optionsButton = new Image ();
                optionsButton.Source = ImageSource.FromFile ("etc_icon.png");

                TapGestureRecognizer gesture = new TapGestureRecognizer ();
                gesture.Command = new Command ((o) => {
                });
                optionsButton.GestureRecognizers.Add (gesture);

                BoxView postBoxView = new BoxView () { Color = Color.Transparent };

                // Rough height estimate from text length, font size and usable width (screen width
                // minus 50). Example with 140 characters, font size 14 and width 375: 140×14 =
                // 1960, ÷325 ≈ 6.03, ×7 ≈ 42.2.
                double messageHeight = (postMessage.Text.Length * postMessage.FontSize) / (Core.Display.Size.Width - 50) * (postMessage.FontSize / 2);

                // The default box height is 20% of the screen height, 133.4 on a 667-high screen.
                // A longer message estimate adds to it: an estimate of 301.5 gives a 434.9 box. A
                // shorter one, such as 42.2, is raised to 133.4 and the box keeps its default.
                double boxHeight = Core.Display.Size.Height * 0.2f;

                if (messageHeight > boxHeight)
                {
                    boxHeight += messageHeight;
                }
                else if (messageHeight < boxHeight)
                {
                    messageHeight = boxHeight;
                }

                // Boxes are chained vertically. Each one's Y is worked out from the previous box's
                // bounds at layout time, so heights that are computed later still push the boxes
                // below them down.
                if (prevView != null) {
                    layout.Children.Add (postBoxView,
                        Constraint.Constant (0),
                        Constraint.RelativeToView (prevView, (arg1, arg2) => {
                            // Places the box 40 below the previous one. For example, a first box
                            // at Y 30 with height 183.4 puts the second box at 30 + 183.4 + 40 =
                            // 253.4.
                            return arg2.Bounds.Y + arg2.Bounds.Height + 10 + 30;
                        }),
                        Constraint.Constant (Core.Display.Size.Width),
                        Constraint.Constant (boxHeight + 50)
                    );
                } else {
                    // The first post sits at Y 30, right below the 30-high segment bar. Its height
                    // is boxHeight plus 50, so 183.4 for the default on a 667-high screen.
                    layout.Children.Add (postBoxView,
                        Constraint.Constant (0),
                        Constraint.Constant (30),
                        Constraint.Constant (Core.Display.Size.Width),
                        Constraint.Constant (boxHeight + 50)
                    );
                }

                // The 30×30 avatar is inset 5 from the box's top-left corner. The username, date
                // and message are all positioned relative to it.
                layout.Children.Add (postUserImage,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.X + 5;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y + 5;
                    }),
                    Constraint.Constant (30),
                    Constraint.Constant (30)
                );

                layout.Children.Add (postUserUsername,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        // 35 = 30 for the avatar width + 5 for the gap, so the username starts
                        // just right of the avatar, on the same row and at the avatar's height.
                        return arg2.Bounds.X + 35;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                layout.Children.Add (datePosted,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X + 35;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        // The label is as wide as the whole box, so long names run to the right
                        // edge of the box.
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                if (!string.IsNullOrEmpty (linkedInListeningPostData.PostPictureUrl)) {
                    layout.Children.Add (postImage,
                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                            // The box's X is 0, so its width minus 55 puts the 50×50 picture 5 in
                            // from the right edge, aligned with the avatar's top.
                            return arg2.Bounds.Width - 55;
                        }),				
                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                            return arg2.Bounds.Y + 5;
                        }),
                        Constraint.Constant (50),
                        Constraint.Constant (50)
                    );
                }

                // The message starts under the avatar with a 5 gap. It takes 80% of the box width
                // and 70% of the box height, which leaves room on the right for the picture and
                // the options button.
                layout.Children.Add (postMessage,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height + 5;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width * 0.8f;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Height * 0.7f;
                    })
                );

                // The like count overlaps the lower part of the message area. Its top is 30 above
                // the message's bottom, and its height is half the message height.
                layout.Children.Add (numberOfLikes,
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.X;
                    }),
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height - 30;
                    }),
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.Height / 2;
                    })
                );

                // The frame extends 1 unit past each side of the box (X − 1, width + 2), so its
                // side borders sit just outside the full-width box.
                layout.Children.Add (boxButton,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.X - 1;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width + 2;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                // The next post is chained below this one.
                prevView = postBoxView;
            }

            // Every view except the segment bar starts fully transparent and then fades in. The
            // bar stays visible throughout so switching never flickers.
            layout.BackgroundColor = Color.White;

            foreach (var view in layout.Children) {

                //  do not fade out the segment control
                if (view is SegmentControl)
                    continue;

                view.Opacity = 0;
            }

            // The layout goes inside a ScrollView because stacked boxes grow past the screen
            // height. The segment bar is part of the layout, so it scrolls with the feed.
            this.Content = new ScrollView () { Content = layout };

            foreach (var view in layout.Children) {

                //  do not fade out the segment control
                if (view is SegmentControl)
                    continue;

                // Each FadeTo runs 350 ms with a cubic ease-in. The calls are not awaited, so all
                // views fade in together after the content is attached.
                view.FadeTo (1, 350, Easing.CubicIn);
            }
        }

        private void RepliedToTweet(bool ok, bool keywords)
        {
            if (!ok) {
                // The alert is shown on the main thread. The feed is not reloaded, so the post
                // keeps its previous state on screen.
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("Failed to Reply To Twitter Post", "Please check your network settings and try again.\n(Error Code: bird)", "OK");
                });
            }
            else
            {
                // The spinner view reuses the current segment bar, so the selection does not
                // change during the reload. currentSelectedSegment is untouched, and the returning
                // data passes its guard only if the same segment is still selected.
                Device.BeginInvokeOnMainThread (() => {
                    layout = new RelativeLayout ();

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;

                // The keywords flag received with the result picks which feed to reload. true
                // means the action came from the keyword feed, so the keyword posts are fetched
                // again.
                if(!keywords)
                    api.GetTwitterListeningData ();
                else
                    api.GetTwitterKeywordListeningData();
                });
            }
        }

        /// <summary>
        /// Same flow as RepliedToTweet for a delete. A successful delete refetches the feed it came
        /// from, and the post disappears on that reload.
        /// </summary>
        private void DeletedTweet(bool ok, bool keywords)
        {
            if (!ok) {
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("Failed to Delete Twitter Post", "Please check your network settings and try again.\n(Error Code: pebble)", "OK");
                });
            } else {
                // A successful delete swaps in the spinner before refetching, so the deleted post
                // is never shown again.
                Device.BeginInvokeOnMainThread (() => {
                    layout = new RelativeLayout ();

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;

                if(!keywords)
                    api.GetTwitterListeningData ();
                else
                    api.GetTwitterKeywordListeningData();
                });
            }
        }

        /// <summary>
        /// Retweet result, handled the same way. The reload brings back fresh counts and the
        /// Retweeted state, which hides the Retweet option in that post's action sheet.
        /// </summary>
        private void RetweetedTweet(bool ok, bool keywords)
        {
            if (!ok) {
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("Failed to Retweet Twitter Post", "Please check your network settings and try again.\n(Error Code: ice)", "OK");
                });
            } else {
                // On success the spinner is shown while the current feed is fetched again.
                Device.BeginInvokeOnMainThread (() => {
                    layout = new RelativeLayout ();

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;

                if(!keywords)
                    api.GetTwitterListeningData ();
                else
                    api.GetTwitterKeywordListeningData();
                });
            }
        }

        /// <summary>
        /// Unfavorite result. A successful reload flips the post's sheet back to offering
        /// "Favorite", because that choice comes from the fresh Favorited value.
        /// </summary>
        private void UnfavoritedTweet(bool ok, bool keywords)
        {
            if (!ok) {
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("Failed to Unfavorite Twitter Post", "Please check your network settings and try again.\n(Error Code: water)", "OK");
                });
            } else {
                // On success the spinner is shown, then the feed that issued the unfavorite is
                // fetched again.
                Device.BeginInvokeOnMainThread (() => {
                    layout = new RelativeLayout ();

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;

                if(!keywords)
                    api.GetTwitterListeningData ();
                else
                    api.GetTwitterKeywordListeningData();
                });
            }
        }

        /// <summary>
        /// Favorite result. After a successful reload the favourite count and the
        /// Favorite/Unfavorite choice reflect the new state.
        /// </summary>
        private void FavoritedTweet(bool ok, bool keywords)
        {
            if (!ok) {
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("Failed to Favorite Twitter Post", "Please check your network settings and try again.\n(Error Code: grass)", "OK");
                });
            } else {
                // On success the spinner is shown and the feed is fetched again.
                Device.BeginInvokeOnMainThread (() => {
                    layout = new RelativeLayout ();

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;

                if(!keywords)
                    api.GetTwitterListeningData ();
                else
                    api.GetTwitterKeywordListeningData();
                });
            }
        }

        /// <summary>
        /// Builds the per-post action sheet for Twitter posts. Reply, Favorite or Unfavorite, and
        /// View Post are offered for every post. The keywords flag travels with every API call, so
        /// the result handlers reload the same feed.
        /// </summary>
        private void TwitterItemActionButtonSelected(Misc.TwitterListeningPostData item, bool keywords)
        {
            List<string> actionItems = new List<string>();
            actionItems.Add("Reply");

            if (!item.Favorited)
                actionItems.Add("Favorite");
            else
                actionItems.Add("Unfavorite");

            // Delete is passed as the sheet's destructive button. Setting it to null removes that
            // button for posts by other users.
            string canDelete = "Delete";

            // Stored usernames lack the "@" that ScreenName carries, so the prefix is added before
            // comparing. For someone else's post, Retweet is offered unless it is already
            // retweeted, and Delete is dropped.
            if (item.PostUser.ScreenName != "@" + twitterUsername) {
                if (!item.Retweeted)
                    actionItems.Add ("Retweet");
                canDelete = null;
            }

            actionItems.Add("View Post");

            // Runs on the main thread because the action sheet is awaited there. The sheet returns
            // the text of the chosen button. Cancel matches no branch, so choosing it does
            // nothing.
            Device.BeginInvokeOnMainThread (async() => {
                var res = await DisplayActionSheet(item.PostMessage, "Cancel", canDelete, actionItems.ToArray ());
                if(res == "Reply")
                {
                    Interfaces.ICustomAlertView alertView = DependencyService.Get<Interfaces.ICustomAlertView> ();
                    // Example: with mentioned users @a and @b, the title becomes "Reply to @a,
                    // @b," and the trailing comma is then cut, giving "Reply to @a, @b". With no
                    // mentions it is "Reply to" plus the poster's screen name.
                    string titlePlaceholder = "Reply to";
                    if(item.MentionedUsers != null && item.MentionedUsers.Length > 0)
                    {
                        foreach(Misc.TwitterUser tu in item.MentionedUsers)
                            titlePlaceholder += " " + tu.ScreenName + ",";
                    }
                    else
                        titlePlaceholder += " " + item.PostUser.ScreenName;

                    // Remove at the last comma drops everything from that comma on. The only comma
                    // added after the last name is the trailing one.
                    if(titlePlaceholder.Contains(","))
                        titlePlaceholder = titlePlaceholder.Remove(titlePlaceholder.LastIndexOf(','));
                    
                    alertView.PresentTextEntry ("Reply to Tweet", titlePlaceholder, "Cancel", string.Empty, "Submit");
                    // The sent text starts with the handles. With mentions @a, @b and the input
                    // "hi", it is "@a @b hi". With no mentions it is the poster's screen name, a
                    // space, and the input.
                    alertView.TextAlertDone += (string result) => {
                        string textResult = string.Empty;
                        if(!string.IsNullOrEmpty(result))
                        {
                            if(item.MentionedUsers != null && item.MentionedUsers.Length > 0)
                            {
                                for(int q = 0; q < item.MentionedUsers.Length; q++)
                                {
                                    textResult += item.MentionedUsers[q].ScreenName + " ";
                                }
                                textResult += result;
                            }else{
                                textResult = string.Format("{0} {1}", item.PostUser.ScreenName, result);
                            }
                        }

                        // hasPostedTwitter lets only one reply through per loaded feed. It is
                        // cleared again when fresh Twitter data passes the guard. An empty input
                        // sends nothing and leaves the flag as it was.
                        if(!hasPostedTwitter && !string.IsNullOrEmpty(result)) {
                            api.ReplyToTweet(item, textResult, keywords);
                            hasPostedTwitter = true;
                        }
                    };
                }
                else if(res == "Favorite")
                {
                    api.FavoriteTweet(item, keywords);
                }
                else if(res == "Unfavorite")
                {
                    api.UnfavoriteTweet(item, keywords);
                }
                else if(res == "Delete")
                {
                    api.DeleteTweet(item, keywords);
                }
                else if(res == "Retweet")
                {
                    api.RetweetTweet(item, keywords);
                }
                else if(res == "View Post")
                {
                    // View Post opens the tweet's link in the in-app web view, pushed onto this
                    // page's navigation stack.
                    NewsItemWebView webView = new NewsItemWebView (item.LinkUrl, string.Empty, string.Empty);
                    await Navigation.PushAsync (webView);
                }
            });
        }

        private void GotTwitterListeningData(List<Misc.TwitterListeningPostData> data, bool keywords = false)
        {
            //  do some defensive checks to stop if the data wasn't for the current view
            if (segmentControl != null) {
                // Stale-result guard. i becomes the Twitter index, or the Keywords index in
                // keyword mode. The result is dropped if that segment is not the selected one, and
                // always dropped if the type is missing from the list.
                int i = 0;
                foreach (string accountType in accountTypes) {
                    if (!keywords) {
                        if (accountType == "Twitter")
                            break;
                    } else {
                        if (accountType == "Keywords")
                            break;
                    }
                    i++;
                }
                if (segmentControl.SelectedSegment != i)
                    return;
            }

            // The reply lock is cleared only after the guard, so a dropped stale result does not
            // re-enable replies for the feed on screen.
            hasPostedTwitter = false;
            // An empty feed is treated as a failure and gets the same network alert. The spinner
            // stays because Content is not replaced.
            if (data == null || data.Count == 0) {
                Device.BeginInvokeOnMainThread (() => {
                    DisplayAlert("Failed to Load Twitter Listening", "Please check your network settings and try again.\n(Error Code: summer)", "OK");
                });

                return;
            }

            layout = new RelativeLayout ();
            segmentControl = new SegmentControl ();
            // The Twitter feed uses the Twitter colour. The keyword feed uses the app's orange,
            // matching the tint used when switching to Keywords.
            if(!keywords)
                segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.Twitter);
            else
                segmentControl.TintColor = Color.FromHex(App.LikeableOrange);

            // The bar is rebuilt with the Twitter segment selected, or the Keywords segment when
            // keywords is true. Every other type gets its unselected icon.
            int e = 0;
            foreach (string accountType in accountTypes) {
                int w = 60;
                if (!keywords) {
                    if (accountType == "Twitter") {
                        segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                        segmentControl.SelectedSegment = e;
                    } else {
                        segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon_unselected.png", accountType.ToLower ())), w);
                    }
                } else {
                    if (accountType == "Keywords") {
                        segmentControl.AddSegment(string.Empty, Font.OfSize("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format("listening_{0}_icon.png", accountType.ToLower())), w);
                        segmentControl.SelectedSegment = e;
                    }
                    else
                        segmentControl.AddSegment(string.Empty, Font.OfSize("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                }
                e++;
            }

            segmentControl.SelectedSegmentChanged += SelectedSegment;

            layout.Children.Add (segmentControl,
                Constraint.Constant (0), 
                Constraint.Constant (0),
                Constraint.Constant(Core.Display.Size.Width),
                Constraint.Constant(30)
            );

            BoxView prevView = null;

            // Same stacking scheme as the LinkedIn feed, plus a tappable options button in each
            // box.
            for (int i = 0; i < data.Count; i++) {
                Misc.TwitterListeningPostData twitterListeningPostData = data [i];

                Image postUserImage = new Image ();
                // ProfileImageUrl must be a valid absolute URI. Unlike LinkedIn there is no
                // placeholder, so a null or malformed value throws and the render stops.
                postUserImage.Source = ImageSource.FromUri(new Uri(twitterListeningPostData.PostUser.ProfileImageUrl));

                Label postUserUsername = new Label {
                    TextColor = Color.Black,
                    Text = twitterListeningPostData.PostUser.ScreenName
                };
                postUserUsername.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Small));

                Label datePosted = new Label {
                    TextColor = Color.Black,
                    Text = twitterListeningPostData.CreatedDate.ToString("g")
                };
                datePosted.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                datePosted.YAlign = TextAlignment.Center;

                Image postImage = new Image ();
                // The first media URL, if there is one and it is non-empty, becomes the picture at
                // the top right. Later media URLs are not shown.
                if (twitterListeningPostData.MediaUrls != null && twitterListeningPostData.MediaUrls.Length > 0 && !string.IsNullOrEmpty (twitterListeningPostData.MediaUrls [0])) {
                    postImage.Source = ImageSource.FromUri(new Uri(twitterListeningPostData.MediaUrls[0]));
                }

                Label postMessage = new Label {
                    TextColor = Color.Black,
                    Text = twitterListeningPostData.PostMessage
                };
                postMessage.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", NamedSize.Small));
                postMessage.LineBreakMode = LineBreakMode.WordWrap;

                Button boxButton = new Button () { BackgroundColor = Color.Transparent };
                boxButton.BorderRadius = 1;
                boxButton.BorderWidth = 1;
                boxButton.BorderColor = Color.FromHex ("D6D6D6");

                Label numberOfLikes = new Label {
                    TextColor = Color.Black,
                };
                // The counts are pluralised separately and joined with a tab. For example, 1
                // favourite and 3 retweets give "1 Favorite\t3 Retweets".
                string favoritesPlaceholder = "Favorites";
                string retweetsPlaceholder = "Retweets";
                if (twitterListeningPostData.FavoriteCount == 1)
                    favoritesPlaceholder = "Favorite";
                if (twitterListeningPostData.RetweetCount == 1)
                    retweetsPlaceholder = "Retweet";
                numberOfLikes.YAlign = TextAlignment.Start;

                numberOfLikes.Text = string.Format ("{0} {1}\t{2} {3}", twitterListeningPostData.FavoriteCount, favoritesPlaceholder, twitterListeningPostData.RetweetCount, retweetsPlaceholder);
                numberOfLikes.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));

                Image optionsButton = new Image ();
                optionsButton.Source = ImageSource.FromFile ("etc_icon.png");

                // The tap command captures this iteration's post, declared inside the loop, and
                // the keywords flag, so each options button opens the sheet for its own post in
                // the right feed mode.
                TapGestureRecognizer gesture = new TapGestureRecognizer ();
                gesture.Command = new Command ((o) => {
                    TwitterItemActionButtonSelected(twitterListeningPostData, keywords);
                });
                optionsButton.GestureRecognizers.Add (gesture);

                BoxView postBoxView = new BoxView () { Color = Color.Transparent };

                // Same height estimate and defaulting as the LinkedIn feed: a box is boxHeight +
                // 50 tall, and boxHeight grows past 20% of the screen only for long messages.
                double messageHeight = (postMessage.Text.Length * postMessage.FontSize) / (Core.Display.Size.Width - 50) * (postMessage.FontSize / 2);

                double boxHeight = Core.Display.Size.Height * 0.2f;

                if (messageHeight > boxHeight)
                {
                    boxHeight += messageHeight;
                }
                else if (messageHeight < boxHeight)
                {
                    messageHeight = boxHeight;
                }

                // Boxes are chained 40 apart, starting at Y 30 under the segment bar.
                if (prevView != null) {
                    layout.Children.Add (postBoxView,
                        Constraint.Constant (0),
                        Constraint.RelativeToView (prevView, (arg1, arg2) => {
                            return arg2.Bounds.Y + arg2.Bounds.Height + 10 + 30;
                        }),
                        Constraint.Constant (Core.Display.Size.Width),
                        Constraint.Constant (boxHeight + 50)
                    );
                } else {
                    layout.Children.Add (postBoxView,
                        Constraint.Constant (0),
                        Constraint.Constant (30),
                        Constraint.Constant (Core.Display.Size.Width),
                        Constraint.Constant (boxHeight + 50)
                    );
                }

                layout.Children.Add (postUserImage,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.X + 5;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y + 5;
                    }),
                    Constraint.Constant (30),
                    Constraint.Constant (30)
                );

                layout.Children.Add (postUserUsername,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X + 35;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                layout.Children.Add (datePosted,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X + 35;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                if (twitterListeningPostData.MediaUrls != null && twitterListeningPostData.MediaUrls.Length > 0 && !string.IsNullOrEmpty (twitterListeningPostData.MediaUrls [0])) {
                    layout.Children.Add (postImage,
                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                            return arg2.Bounds.Width - 55;
                        }),				
                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                            return arg2.Bounds.Y + 5;
                        }),
                        Constraint.Constant (50),
                        Constraint.Constant (50)
                    );
                }

                layout.Children.Add (postMessage,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height + 5;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width * 0.8f;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Height * 0.7f;
                    })
                );

                layout.Children.Add (numberOfLikes,
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.X;
                    }),
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height - 30;
                    }),
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postMessage, (arg1, arg2) => {
                        return arg2.Bounds.Height / 2;
                    })
                );

                layout.Children.Add (boxButton,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.X - 1;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width + 2;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                // The 50×50 options button sits at the bottom-right corner of the box, inset 5
                // from the right and bottom edges, below the top-right picture.
                layout.Children.Add (optionsButton,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width - 55;
                    }),				
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height - 55;
                    }),
                    Constraint.Constant (50),
                    Constraint.Constant (50)
                );

                // The next post is chained below this one.
                prevView = postBoxView;
            }

            layout.BackgroundColor = Color.White;

            foreach (var view in layout.Children) {

                //  do not fade out the segment control
                if (view is SegmentControl)
                    continue;

                view.Opacity = 0;
            }

            // The feed is wrapped in a ScrollView and the non-bar views fade in, as in the other
            // renderers.
            this.Content = new ScrollView () { Content = layout };

            foreach (var view in layout.Children) {

                //  do not fade out the segment control
                if (view is SegmentControl)
                    continue;
                
                view.FadeTo (1, 350, Easing.CubicIn);
            }
        }

        private void FacebookItemActionButtonSelected(Misc.FacebookListeningPostData item)
        {
            // Builds the action sheet for Facebook posts and comments. Comment is offered only
            // when the item allows it, Like or Unlike follows HasLiked, and Delete is the
            // destructive button for every item.
            List<string> actionItems = new List<string>();
            if (item.CanComment)
                actionItems.Add("Comment");

            if (!item.HasLiked)
                actionItems.Add ("Like");
            else
                actionItems.Add ("Unlike");

            // Analytics is offered only for top-level posts, not comments, and only when the
            // stored subscription type is anything other than "free".
            if (!item.IsComment && DependencyService.Get<Interfaces.ILocalStorage> ().GetStringSecure ("SUBSCRIPTION_TYPE") != "free")
                actionItems.Add ("View Post Analytics");

            Device.BeginInvokeOnMainThread (async() => {
                
                // Runs on the main thread and awaits the sheet. Each branch hands off to a helper
                // or an API call, and the feed reloads when that call's result event reports
                // success.
                var res = await DisplayActionSheet (item.PostMessage, "Cancel", "Delete", actionItems.ToArray ());

                if (res == "Comment") {
                    this.CommentOnPost (item);
                } else if (res == "Delete") {
                    // Delete asks a second time, because the deletion cannot be undone. The
                    // request goes out only when the user confirms, and its result is handled by
                    // the delete handler subscribed in the constructor.
                    bool ok = await DisplayAlert ("Delete Post?", "Are you sure you want to delete this post? This cannot be undone.", "Delete", "Cancel");

                    if (ok) {
                        api.DeleteFacebookListeningItem (item);
                    }
                } else if (res == "Like") {
                    this.LikePost (item);
                } else if (res == "Unlike") {
                    this.UnlikePost (item);
                }
                else if(res == "View Post Analytics")
                {
                    // The analytics page gets the post's id and like count, and is pushed onto
                    // this page's navigation stack.
                    AnalyticsDetailPage analytics = new AnalyticsDetailPage(item.Id, item.NumberOfLikes);
                    await Navigation.PushAsync(analytics);
                }
            });
        }

        private void CommentOnPost(Misc.FacebookListeningPostData item)
        {
            // Opens a text prompt. The attached handler acts only on non-empty input, so
            // cancelling or submitting nothing sends no request.
            Interfaces.ICustomAlertView alertView = DependencyService.Get<Interfaces.ICustomAlertView> ();
            alertView.PresentTextEntry ("Comment on Post", "What would you like to say?", "Cancel", string.Empty, "Submit");
            alertView.TextAlertDone += (string result) => {
                if (!string.IsNullOrEmpty (result)) {
                    // The result handler is attached before the request starts and removes itself
                    // when it runs, so it answers this comment only. Success refetches the whole
                    // Facebook feed.
                    Core.FinishedCommentingOnFacebookPost commented = null;
                    commented = (ok) => {
                        api.CommentedOnFacebookPost -= commented;
                        if (ok) {
                            Device.BeginInvokeOnMainThread (() => {
                                // After a successful comment the content is blanked with a bare
                                // AbsoluteLayout, with no spinner or segment bar, until the
                                // refetched Facebook feed renders.
                                Content = new AbsoluteLayout ();
                                layout = new RelativeLayout ();
                                api.GetFacebookListeningData ();
                            });
                        }
                        else {
                            Device.BeginInvokeOnMainThread (() => {
                                DisplayAlert ("Failed to Comment on Facebook Post", "Please check your network settings and try again.\n(Error Code: winter)", "OK");
                            });
                        }
                    };
                    api.CommentedOnFacebookPost += commented;
                    // The post id and SourcePlatformId both go with the comment text, so the API
                    // can post on the account the item came from.
                    api.CommentFacebookPost (item.Id, result, item.SourcePlatformId);
                }
            };
        }

        /// <summary>
        /// Likes a Facebook post. The false third argument marks a like, and UnlikePost sends the
        /// same call with true. Both listen on the same LikedFacebookPost event.
        /// </summary>
        private void LikePost(Misc.FacebookListeningPostData item)
        {
            Core.FinishedLikeingFacebookPost liked = null;
            // Like UnlikePost, this handler detaches itself on first run and is attached before
            // the request starts, so it reports on this like only.
            liked = (ok) => {
                api.LikedFacebookPost -= liked;
                if (!ok) {
                    Device.BeginInvokeOnMainThread (() => {
                        DisplayAlert ("Failed to Like Facebook Post", "Please check your network settings and try again.\n(Error Code: autumn)", "OK");
                    });
                } else {
                    Device.BeginInvokeOnMainThread (() => {
                        // On success the page is blanked and the Facebook feed refetched, so the
                        // Like/Unlike choice and the counts come back fresh.
                        Content = new AbsoluteLayout ();
                        layout = new RelativeLayout ();
                        api.GetFacebookListeningData ();
                    });
                }
            };
            api.LikedFacebookPost += liked;
            // The request is sent only after the handler is attached, so a quick reply cannot be
            // missed.
            api.LikeFacebookPost (item.Id, item.SourcePlatformId, false);
        }

        private void UnlikePost(Misc.FacebookListeningPostData item)
        {
            // This handler detaches itself on first run, like the one in LikePost, because both
            // methods listen on the same event.
            Core.FinishedLikeingFacebookPost liked = null;
            liked = (ok) => {
                api.LikedFacebookPost -= liked;
                if (!ok) {
                    Device.BeginInvokeOnMainThread (() => {
                        DisplayAlert ("Failed to Unlike Facebook Post", "Please check your network settings and try again.\n(Error Code: ocean)", "OK");
                    });
                } else {
                    Device.BeginInvokeOnMainThread (() => {
                        // A successful unlike blanks the page and reloads the Facebook feed.
                        Content = new AbsoluteLayout ();
                        layout = new RelativeLayout ();
                        api.GetFacebookListeningData ();
                    });
                }
            };
            api.LikedFacebookPost += liked;
            // true marks this call as an unlike.
            api.LikeFacebookPost (item.Id, item.SourcePlatformId, true);
        }

        private void GotFacebookListeningData(List<Misc.FacebookListeningPostData> data)
        {
            //  do some defensive checks to stop if the data wasn't for the current view
            if (segmentControl != null) {
                // Stale-result guard. The result is dropped unless the Facebook segment is
                // selected, and always dropped when there is no Facebook account, because i then
                // equals the list count.
                int i = 0;
                foreach (string accountType in accountTypes) {
                    if (accountType == "Facebook")
                        break;
                    i++;
                }
                if (segmentControl.SelectedSegment != i)
                    return;
            }

            // An empty Facebook feed is reported with the same failure alert as a failed load. The
            // spinner stays.
            if (data == null || data.Count == 0) {
                DisplayAlert("Failed to Load Facebook Listening", "Please check your network settings and try again.\n(Error Code: shore)", "OK");

                return;
            }

            layout = new RelativeLayout ();
            layout.BackgroundColor = Color.White;
            // The Facebook bar is rebuilt with the Facebook segment selected and the page tint,
            // and the segmentControl field now refers to this new bar.
            segmentControl = new SegmentControl ();
            segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.Facebook_page);

            int e = 0;
            foreach (string accountType in accountTypes) {
                int w = 60;
                if (accountType == "Facebook") {
                    segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                    segmentControl.SelectedSegment = e;
                } else {
                    segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format ("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                }
                e++;
            }

            segmentControl.SelectedSegmentChanged += SelectedSegment;

            layout.Children.Add (segmentControl,
                Constraint.Constant (0), 
                Constraint.Constant (0),
                Constraint.Constant(Core.Display.Size.Width),
                Constraint.Constant(30)
            );

            BoxView prevView = null;

            // Each post is followed by its comments, and each comment by its replies. All of them
            // go into the same RelativeLayout, and the next post is chained under the last box
            // drawn.
            for (int i = 0; i < data.Count; i++) {
                Misc.FacebookListeningPostData facebookListeningPostData = data [i];
                Image postUserImage = new Image ();
                // Avatars come from the Facebook Graph picture endpoint for the poster's id,
                // requested at 80×80 and shown at 30×30.
                postUserImage.Source = ImageSource.FromUri (new Uri (string.Format ("http://graph.facebook.com/{0}/picture?type=large&width=80&height=80", facebookListeningPostData.PostUserId)));

                Label postUserUsername = new Label {
                    TextColor = Color.Black,
                    Text = facebookListeningPostData.PostUser
                };
                postUserUsername.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Small));

                Label datePosted = new Label {
                    TextColor = Color.Black,
                    Text = facebookListeningPostData.CreatedDate.ToString("g")
                };
                datePosted.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                datePosted.YAlign = TextAlignment.Center;

                Image postImage = new Image ();
                if (!string.IsNullOrEmpty (facebookListeningPostData.PostPictureUrl)) {
                    postImage.Source = ImageSource.FromUri(new Uri(facebookListeningPostData.PostPictureUrl));
                }

                Label postMessage = new Label {
                    TextColor = Color.Black,
                    Text = facebookListeningPostData.PostMessage
                };
                postMessage.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", NamedSize.Small));
                postMessage.LineBreakMode = LineBreakMode.WordWrap;

                Button boxButton = new Button () { BackgroundColor = Color.Transparent };
                boxButton.BorderRadius = 1;
                boxButton.BorderWidth = 1;
                boxButton.BorderColor = Color.FromHex ("D6D6D6");

                Image optionsButton = new Image ();
                optionsButton.Source = ImageSource.FromFile ("etc_icon.png");

                TapGestureRecognizer gesture = new TapGestureRecognizer ();
                // The command captures this iteration's post, which is declared inside the loop,
                // so each options button opens the sheet for its own post.
                gesture.Command = new Command (() => {
                    FacebookItemActionButtonSelected(facebookListeningPostData);
                });
                optionsButton.GestureRecognizers.Add (gesture);

                BoxView postBoxView = new BoxView () { Color = Color.Transparent };

                // Same estimate as the other feeds. Example on a 667-high screen: the default box
                // is 133.4, and Facebook boxes get no extra 50, so consecutive posts with no
                // comments sit 133.4 + 40 apart.
                double messageHeight = (postMessage.Text.Length * postMessage.FontSize) / (Core.Display.Size.Width - 50) * (postMessage.FontSize / 2);

                double boxHeight = Core.Display.Size.Height * 0.2f;

                if (messageHeight > boxHeight)
                {
                    boxHeight += messageHeight;
                }
                else if (messageHeight < boxHeight)
                {
                    messageHeight = boxHeight;
                }

                // Facebook boxes use boxHeight without the extra 50 that the Twitter and LinkedIn
                // boxes add.
                if (prevView != null) {
                    layout.Children.Add (postBoxView,
                        Constraint.Constant (0),
                        Constraint.RelativeToView (prevView, (arg1, arg2) => {
                            return arg2.Bounds.Y + arg2.Bounds.Height + 10 + 30;
                        }),
                        Constraint.Constant (Core.Display.Size.Width),
                        Constraint.Constant (boxHeight)
                    );
                } else {
                    layout.Children.Add (postBoxView,
                        Constraint.Constant (0),
                        Constraint.Constant (30),
                        Constraint.Constant (Core.Display.Size.Width),
                        Constraint.Constant (boxHeight)
                    );
                }

                layout.Children.Add (postUserImage,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.X + 5;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y + 5;
                    }),
                    Constraint.Constant (30),
                    Constraint.Constant (30)
                );

                layout.Children.Add (postUserUsername,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X + 35;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                layout.Children.Add (datePosted,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X + 35;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );


                if (!string.IsNullOrEmpty (facebookListeningPostData.PostPictureUrl)) {
                    layout.Children.Add (postImage,
                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                            return arg2.Bounds.Width - 55;
                        }),				
                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                            return arg2.Bounds.Y + 5;
                        }),
                        Constraint.Constant (50),
                        Constraint.Constant (50)
                    );
                }

                layout.Children.Add (postMessage,
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.X;
                    }),
                    Constraint.RelativeToView (postUserImage, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height + 5;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width * 0.8f;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Height * 0.7f;
                    })
                );
                layout.Children.Add (boxButton,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.X - 1;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width + 2;
                    }),
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Height;
                    })
                );

                layout.Children.Add (optionsButton,
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Width - 55;
                    }),				
                    Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                        return arg2.Bounds.Y + arg2.Bounds.Height - 55;
                    }),
                    Constraint.Constant (50),
                    Constraint.Constant (50)
                );

                // lastPostBoxView becomes the bottom-most comment or reply box, so the next post
                // is placed below the whole thread and not just below the post.
                BoxView lastPostBoxView = null;
                if(facebookListeningPostData.Comments != null && facebookListeningPostData.Comments.Count > 0) {

                    // prevCommentView chains comment boxes, and after a comment's replies it
                    // points at the last reply box, so the next comment starts below those
                    // replies.
                    BoxView prevCommentView = null;
                    foreach(Misc.ListeningPostData commentOnPost in facebookListeningPostData.Comments)
                    {
                        // Comment avatars use the same Graph picture endpoint, keyed by the
                        // commenter's id.
                        Image commentImage = new Image () { 
                            Source = ImageSource.FromUri (new Uri (string.Format ("http://graph.facebook.com/{0}/picture?type=large&width=80&height=80", commentOnPost.PostUserId)))
                        };

                        Label commentUsername = new Label () { TextColor = Color.Black };

                        commentUsername.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                        commentUsername.Text = commentOnPost.PostUser;

                        Label commentCreatedDate = new Label () { TextColor = Color.Black, Text = commentOnPost.CreatedDate.ToString("g")};
                        commentCreatedDate.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                        commentCreatedDate.YAlign = TextAlignment.Center;

                        Label commentPostMessage = new Label () { TextColor = Color.Black, Text = commentOnPost.PostMessage};
                        commentPostMessage.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", NamedSize.Micro));
                        commentPostMessage.LineBreakMode = LineBreakMode.WordWrap;

                        BoxView commentOnPostBoxView = new BoxView () { Color = Color.Transparent };

                        Image menuImage = new Image();
                        menuImage.Source = ImageSource.FromFile("etc_icon.png");
                        TapGestureRecognizer menuGestureRecognizer = new TapGestureRecognizer();
                        // The cast requires every comment to be a FacebookListeningPostData at run
                        // time. Otherwise tapping its menu throws InvalidCastException.
                        menuGestureRecognizer.Command = new Command( (obj) => {
                            FacebookItemActionButtonSelected((Misc.FacebookListeningPostData)commentOnPost);
                        });
                        menuImage.GestureRecognizers.Add(menuGestureRecognizer);

                        // The comment estimate uses the comment's own micro font. Example: 100
                        // characters at size 10 on a 375-wide screen gives 100×10 ÷ 325 × 5 ≈
                        // 15.4.
                        double commentOnPostMessageHeight = (commentPostMessage.Text.Length * commentPostMessage.FontSize) / (Core.Display.Size.Width - 50) * (commentPostMessage.FontSize / 2);

                        double commentOnPostBoxHeight = Core.Display.Size.Height * 0.1f;

                        // The comment height grows only when the estimate exceeds the post's
                        // boxHeight. An estimate below the comment default of 10% of the screen
                        // (66.7 on 667) is raised to it, and anything in between is kept. The
                        // estimate, not the default, becomes the comment box's height.
                        if (commentOnPostMessageHeight > boxHeight)
                        {
                            commentOnPostBoxHeight += commentOnPostMessageHeight;
                        }
                        else if (commentOnPostMessageHeight < commentOnPostBoxHeight)
                        {
                            commentOnPostMessageHeight = commentOnPostBoxHeight;
                        }

                        // The first comment box sits 30 below the post box. With a post at Y 30
                        // and height 133.4, the comment box starts at 193.4, and its avatar,
                        // indented 25, is at Y 168.4, above the box top.
                        if (prevCommentView == null) {
                            layout.Children.Add (commentOnPostBoxView,
                                Constraint.Constant (0),
                                Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                    return arg2.Bounds.Y + arg2.Bounds.Height + 30;
                                }),
                                Constraint.Constant (Core.Display.Size.Width),
                                Constraint.Constant (commentOnPostMessageHeight)
                            );

                            layout.Children.Add (commentImage,
                                Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                    return arg2.Bounds.X + 25;
                                }),
                                Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                    return arg2.Bounds.Y + 5 + arg2.Bounds.Height;
                                }),
                                Constraint.Constant (30),
                                Constraint.Constant (30)
                            );

                            layout.Children.Add (menuImage,
                                Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                    return arg2.Bounds.Width - 55;
                                }),				
                                Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                    // Menu Y = parent top + parent height + comment default height
                                    // + comment estimate − 55. For example, 30 + 133.4 + 66.7 +
                                    // 66.7 − 55 = 241.8. The parent is the post for the first
                                    // comment and the previous comment box for later ones.
                                    return arg2.Bounds.Y + (arg2.Bounds.Height + commentOnPostBoxHeight + commentOnPostMessageHeight) - 55;
                                }),
                                Constraint.Constant (50),
                                Constraint.Constant (50)
                            );
                        }
                        else {
                            // Later comments chain 30 below the previous comment box, or below the
                            // last reply of the previous comment, because prevCommentView is moved
                            // there after replies.
                            layout.Children.Add (commentOnPostBoxView,
                                Constraint.Constant (0),
                                Constraint.RelativeToView (prevCommentView, (arg1, arg2) => {
                                    return arg2.Bounds.Y + arg2.Bounds.Height + 30;
                                }),
                                Constraint.Constant (Core.Display.Size.Width),
                                Constraint.Constant (commentOnPostMessageHeight)
                            );

                            layout.Children.Add (commentImage,
                                Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                    return arg2.Bounds.X + 25;
                                }),
                                Constraint.RelativeToView (prevCommentView, (arg1, arg2) => {
                                    return arg2.Bounds.Y + 5 + arg2.Bounds.Height;
                                }),
                                Constraint.Constant (30),
                                Constraint.Constant (30)
                            );

                            layout.Children.Add (menuImage,
                                Constraint.RelativeToView (prevCommentView, (arg1, arg2) => {
                                    // All boxes are screen-wide at X 0, so the previous comment's
                                    // width minus 55 puts this menu at the same right-hand
                                    // position as the post's options button.
                                    return arg2.Bounds.Width - 55;
                                }),				
                                Constraint.RelativeToView (prevCommentView, (arg1, arg2) => {
                                    return arg2.Bounds.Y + (arg2.Bounds.Height + commentOnPostBoxHeight + commentOnPostMessageHeight) - 55;
                                }),
                                Constraint.Constant (50),
                                Constraint.Constant (50)
                            );
                        }

                        // The comment username and date share the avatar row, indented 35 from the
                        // comment avatar. Their width comes from the post box, which is the full
                        // screen width.
                        layout.Children.Add (commentUsername,
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.X + 35;
                            }),
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.Y;
                            }),
                            Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                return arg2.Bounds.Width;
                            }),
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.Height;
                            })
                        );

                        layout.Children.Add (commentCreatedDate,
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.X + 35;
                            }),
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.Y;
                            }),
                            Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                return arg2.Bounds.Width;
                            }),
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.Height;
                            })
                        );

                        // The comment message is sized from the post box, at 80% of its width and
                        // 70% of its height. It is placed under the comment avatar.
                        layout.Children.Add (commentPostMessage,
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.X;
                            }),
                            Constraint.RelativeToView (commentImage, (arg1, arg2) => {
                                return arg2.Bounds.Y + arg2.Bounds.Height + 5;
                            }),
                            Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                return arg2.Bounds.Width * 0.8f;
                            }),
                            Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                return arg2.Bounds.Height * 0.7f;
                            })
                        );

                        // Recorded before replies are laid out, so the first reply can be placed
                        // relative to this comment's box.
                        prevCommentView = commentOnPostBoxView;

                        // Replies are drawn one level deeper, with avatars indented 50 and not 25.
                        // They are chained with their own prevCommentOnCommentView.
                        if (commentOnPost.Comments != null && commentOnPost.Comments.Count > 0) {
                                BoxView prevCommentOnCommentView = null;
                                foreach(Misc.ListeningPostData commentOnComment in commentOnPost.Comments)
                                {
                                    Image commentOnCommentImage = new Image () { 
                                        Source = ImageSource.FromUri (new Uri (string.Format ("http://graph.facebook.com/{0}/picture?type=large&width=80&height=80", commentOnComment.PostUserId)))
                                    };
                                    Label commentOnCommentUsername = new Label () { TextColor = Color.Black };

                                    commentOnCommentUsername.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                                    commentOnCommentUsername.Text = commentOnComment.PostUser;

                                    Label commentOnCommentCreatedDate = new Label () { TextColor = Color.Black, Text = commentOnComment.CreatedDate.ToString("g")};
                                    commentOnCommentCreatedDate.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Micro));
                                    commentOnCommentCreatedDate.YAlign = TextAlignment.Center;

                                    Label commentOnCommentPostMessage = new Label () { TextColor = Color.Black, Text = commentOnComment.PostMessage};
                                    commentOnCommentPostMessage.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", NamedSize.Micro));
                                    commentOnCommentPostMessage.LineBreakMode = LineBreakMode.WordWrap;

                                    BoxView commentOnCommentPostBoxView = new BoxView () { Color = Color.Transparent };
                                    Image commentOnCommentMenuImage = new Image();
                                    commentOnCommentMenuImage.Source = ImageSource.FromFile("etc_icon.png");
                                    TapGestureRecognizer commentOnCommentMenuGestureRecognizer = new TapGestureRecognizer();
                                    commentOnCommentMenuGestureRecognizer.Command = new Command( (obj) => {
                                        // As with comments, the reply must be a
                                        // FacebookListeningPostData at run time for this cast to
                                        // succeed when its menu is tapped.
                                        FacebookItemActionButtonSelected((Misc.FacebookListeningPostData)commentOnComment);
                                    });
                                    commentOnCommentMenuImage.GestureRecognizers.Add(commentOnCommentMenuGestureRecognizer);

                                    double commentOnCommentMessageHeight = (commentOnCommentPostMessage.Text.Length * commentOnCommentPostMessage.FontSize) / (Core.Display.Size.Width - 50) * (commentOnCommentPostMessage.FontSize / 2);

                                    double commentOnCommentBoxHeight = Core.Display.Size.Height * 0.1f;

                                    // Unlike comments, replies compare the estimate with their own
                                    // 10% default. An estimate above it adds to the box height,
                                    // and one below it is raised to it.
                                    if (commentOnCommentMessageHeight > commentOnCommentBoxHeight)
                                    {
                                        commentOnCommentBoxHeight += commentOnCommentMessageHeight;
                                    }
                                    else if (commentOnCommentMessageHeight < commentOnCommentBoxHeight)
                                    {
                                        commentOnCommentMessageHeight = commentOnCommentBoxHeight;
                                    }

                                    // The first reply sits 30 below its parent comment's box, with
                                    // its avatar 5 below that box, indented 50.
                                    if (prevCommentOnCommentView == null) {
                                        layout.Children.Add (commentOnCommentPostBoxView,
                                            Constraint.Constant (0),
                                            Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                                return arg2.Bounds.Y + arg2.Bounds.Height + 30;
                                            }),
                                            Constraint.Constant (Core.Display.Size.Width),
                                            Constraint.Constant (commentOnCommentMessageHeight)
                                        );

                                        layout.Children.Add (commentOnCommentImage,
                                            Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                                return arg2.Bounds.X + 50;
                                            }),
                                            Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                                return arg2.Bounds.Y + 5 + arg2.Bounds.Height;
                                            }),
                                            Constraint.Constant (30),
                                            Constraint.Constant (30)
                                        );

                                        layout.Children.Add (commentOnCommentMenuImage,
                                            Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                                return arg2.Bounds.Width - 55;
                                            }),				
                                            Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                                return arg2.Bounds.Y + (arg2.Bounds.Height + commentOnCommentBoxHeight + commentOnCommentMessageHeight) - 55;
                                            }),
                                            Constraint.Constant (50),
                                            Constraint.Constant (50)
                                        );
                                    }
                                    else {
                                        // Later replies chain 30 below the previous reply. Their
                                        // box height is taken from the parent comment's estimate,
                                        // not from this reply's.
                                        layout.Children.Add (commentOnCommentPostBoxView,
                                            Constraint.Constant (0),
                                            Constraint.RelativeToView (prevCommentOnCommentView, (arg1, arg2) => {
                                                return arg2.Bounds.Y + arg2.Bounds.Height + 30;
                                            }),
                                            Constraint.Constant (Core.Display.Size.Width),
                                            Constraint.Constant (commentOnPostMessageHeight)
                                        );

                                        layout.Children.Add (commentOnCommentImage,
                                            Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                                return arg2.Bounds.X + 50;
                                            }),
                                            Constraint.RelativeToView (prevCommentOnCommentView, (arg1, arg2) => {
                                                return arg2.Bounds.Y + 5 + arg2.Bounds.Height;
                                            }),
                                            Constraint.Constant (30),
                                            Constraint.Constant (30)
                                        );

                                        layout.Children.Add (commentOnCommentMenuImage,
                                            Constraint.RelativeToView (prevCommentOnCommentView, (arg1, arg2) => {
                                                return arg2.Bounds.Width - 55;
                                            }),				
                                            Constraint.RelativeToView (prevCommentOnCommentView, (arg1, arg2) => {
                                                return arg2.Bounds.Y + (arg2.Bounds.Height + commentOnCommentBoxHeight + commentOnCommentMessageHeight) - 55;
                                            }),
                                            Constraint.Constant (50),
                                            Constraint.Constant (50)
                                        );
                                    }

                                    layout.Children.Add (commentOnCommentUsername,
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.X + 35;
                                        }),
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.Y;
                                        }),
                                        Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                            return arg2.Bounds.Width;
                                        }),
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.Height;
                                        })
                                    );

                                    layout.Children.Add (commentOnCommentCreatedDate,
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.X + 35;
                                        }),
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.Y;
                                        }),
                                        Constraint.RelativeToView (commentOnPostBoxView, (arg1, arg2) => {
                                            return arg2.Bounds.Width;
                                        }),
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.Height;
                                        })
                                    );

                                    layout.Children.Add (commentOnCommentPostMessage,
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.X;
                                        }),
                                        Constraint.RelativeToView (commentOnCommentImage, (arg1, arg2) => {
                                            return arg2.Bounds.Y + arg2.Bounds.Height + 5;
                                        }),
                                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                            return arg2.Bounds.Width * 0.8f;
                                        }),
                                        Constraint.RelativeToView (postBoxView, (arg1, arg2) => {
                                            return arg2.Bounds.Height * 0.7f;
                                        })
                                    );

                                    // Moves the reply's menu image to the top of the layout's
                                    // child order, so views added later for the same reply do not
                                    // cover it and it still receives taps.
                                    layout.RaiseChild(commentOnCommentMenuImage);

                                    prevCommentOnCommentView = commentOnCommentPostBoxView;
                                }

                                // The next comment is placed below this comment's last reply and
                                // not below the comment itself.
                                prevCommentView = prevCommentOnCommentView;
                            }
                    }

                    // Once all comments are done, this holds the bottom-most box of the thread:
                    // the last comment, or that comment's last reply.
                    lastPostBoxView = prevCommentView;
                }

                // A post with no comments leaves lastPostBoxView null, so the next post chains
                // directly below its own box.
                if (lastPostBoxView != null)
                    prevView = lastPostBoxView;
                else
                    prevView = postBoxView;
            }

            // The finished Facebook layout is shown in a ScrollView, and every view except the
            // segment bar fades in.
            layout.BackgroundColor = Color.White;

            foreach (var view in layout.Children) {

                //  do not fade out the segment control
                if (view is SegmentControl)
                    continue;

                view.Opacity = 0;
            }

            this.Content = new ScrollView () { Content = layout };

            foreach (var view in layout.Children) {

                //  do not fade out the segment control
                if (view is SegmentControl)
                    continue;

                view.FadeTo (1, 350, Easing.CubicIn);
            }
        }

        private void SelectedSegment(object sender, int e)
        {
            // e is the tapped segment index and maps onto accountTypes because segments were added
            // in list order. An index outside the list throws ArgumentOutOfRangeException.
            if (accountTypes [e] == "Facebook") {
                // Tapping the segment that is already current does nothing. currentSelectedSegment
                // starts empty, so the first switch to any type always loads.
                if (accountTypes [e] != currentSelectedSegment) {
                    layout = new RelativeLayout ();

                    currentSelectedSegment = accountTypes [e];

                    // A fresh bar is built with the tapped segment selected. Its handler is
                    // attached after the selection is set, and data handlers later rebuild the bar
                    // again when results arrive.
                    segmentControl = new SegmentControl ();
                    segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.Facebook_page);

                    int j = 0;
                    foreach (string accountType in accountTypes) {
                        int w = 60;
                        if (accountType == "Facebook") {
                            segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                            segmentControl.SelectedSegment = j;
                        } else {
                            segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format ("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                        }

                        j++;
                    }

                    segmentControl.SelectedSegmentChanged += SelectedSegment;

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;
                    // Removing the keyword toolbar item when it is not present has no effect, so
                    // every non-keyword branch can call Remove without checking.
                    ToolbarItems.Remove (keywordsToolbarItem);
                    // The Facebook result reaches GotFacebookListeningData, whose guard now sees
                    // the Facebook segment selected on the new bar.
                    api.GetFacebookListeningData ();

                    Cleanup ();
                }
            }

            else if (accountTypes [e] == "Twitter") {
                // Twitter branch: same steps with the Twitter colour, ending in a plain Twitter
                // fetch handled by GotTwitterListeningData.
                if (accountTypes [e] != currentSelectedSegment) {
                    layout = new RelativeLayout ();

                    currentSelectedSegment = accountTypes [e];

                    segmentControl = new SegmentControl ();
                    segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.Twitter);

                    int j = 0;
                    foreach (string accountType in accountTypes) {
                        int w = 60;
                        if (accountType == "Twitter") {
                            segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                            segmentControl.SelectedSegment = j;
                        } else {
                            segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format ("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                        }

                        j++;
                    }

                    segmentControl.SelectedSegmentChanged += SelectedSegment;

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;
                    ToolbarItems.Remove (keywordsToolbarItem);
                    // The result arrives with keywords false, so the guard checks the Twitter
                    // segment set just above.
                    api.GetTwitterListeningData ();

                    Cleanup ();
                }
            }
            else if(accountTypes[e] == "LinkedIn")
            {
                // LinkedIn branch: same steps with the LinkedIn page colour. The fetch result goes
                // to GotLinkedInListeningData.
                if (accountTypes [e] != currentSelectedSegment) {
                    layout = new RelativeLayout ();

                    currentSelectedSegment = accountTypes [e];

                    segmentControl = new SegmentControl ();
                    segmentControl.TintColor = Utils.Utilities.SocialNetworkColor (Enums.SocialNetwork.LinkedIn_page);

                    int j = 0;
                    foreach (string accountType in accountTypes) {
                        int w = 60;
                        if (accountType == "LinkedIn") {
                            segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                            segmentControl.SelectedSegment = j;
                        } else {
                            segmentControl.AddSegment(string.Empty, Font.OfSize("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                        }

                        j++;
                    }

                    segmentControl.SelectedSegmentChanged += SelectedSegment;

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;
                    ToolbarItems.Remove (keywordsToolbarItem);
                    api.GetLinkedInListeningData();

                    Cleanup ();
                }
            }
            else if (accountTypes[e] == "Keywords") {
                // Keywords branch: orange tint, and the toolbar button for editing keywords is
                // shown while this segment is current.
                if (accountTypes [e] != currentSelectedSegment) {
                    layout = new RelativeLayout ();

                    currentSelectedSegment = accountTypes [e];

                    segmentControl = new SegmentControl ();
                    segmentControl.TintColor = Color.FromHex (App.LikeableOrange);

                    int j = 0;
                    foreach (string accountType in accountTypes) {
                        int w = 60;
                        if (accountType == "Keywords") {
                            segmentControl.AddSegment (string.Empty, Font.OfSize ("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile (string.Format ("listening_{0}_icon.png", accountType.ToLower ())), w);
                            segmentControl.SelectedSegment = j;
                        } else {
                            segmentControl.AddSegment(string.Empty, Font.OfSize("MuseoSlab-300", NamedSize.Small), ImageSource.FromFile(string.Format("listening_{0}_icon_unselected.png", accountType.ToLower())), w);
                        }

                        j++;
                    }

                    segmentControl.SelectedSegmentChanged += SelectedSegment;

                    AbsoluteLayout al = new AbsoluteLayout () { BackgroundColor = Color.White };
                    ActivityIndicator activity = new ActivityIndicator () { IsRunning = true };
                    al.Children.Add (activity, new Rectangle (Core.Display.Size.Width / 2 - 20, Core.Display.Size.Height * 0.3f - 20, 40, 40));
                    al.Children.Add (segmentControl, new Rectangle (0, 0, Core.Display.Size.Width, 30));

                    Content = al;
                    // The item is added only when switching into Keywords, and every other branch
                    // removes it, so it appears once per visit.
                    ToolbarItems.Add (keywordsToolbarItem);
                    // This starts the two-step keyword chain: the keyword list returns to the
                    // constructor's handler, which requests the keyword posts, which are then
                    // rendered by GotTwitterKeywordListeningData.
                    api.GetListeingKeywords ();

                    Cleanup ();
                }
            }
        }
    }
}
