using System;
using System.IO;
using System.Linq;
using BeldaTra.Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>The listening tab (Facebook moderation, Twitter timeline, LinkedIn feed, Twitter
    /// keywords) and the Facebook post analytics, as alice against the server stand-in.</summary>
    public class ListeningTests
    {
        /// <summary>
        /// Signs in with the fixed test account, opens the More tab and taps the given cell,
        /// returning the screen it shows; callers pass "Listening" or "Analytics".
        /// </summary>
        static string SignInTo(Phone phone, string cell)
        {
            phone.Type(1, "alice");
            phone.Type(2, "wonderland1");
            phone.Tap("Sign In");
            phone.Tap("More");
            return phone.Tap(cell);
        }

        [Fact]
        public void FacebookPostIsCommentedLikedAndDeleted()
        {
            using (var phone = Phone.Start())
            {
                var screen = SignInTo(phone, "Listening");
                // The Facebook segment is the one open when the tab first shows.
                Assert.Contains("button: listening_facebook_icon.png", screen);
                Assert.Contains("label: Fresh sourdough is out of the oven!", screen);

                screen = phone.Tap("etc_icon");
                Assert.Contains("sheet: Fresh sourdough is out of the oven! Come by before noon. [Delete] [Comment] [Like] [Cancel]", screen);
                Assert.Contains("dialog: Comment on Post", phone.Answer("Comment"));
                // The second argument is typed into the dialog before Submit is pressed, and the
                // new comment then shows under the post.
                screen = phone.Answer("Submit", "Yum, thanks!");
                Assert.Contains("label: Yum, thanks!", screen);

                phone.Tap("etc_icon");
                phone.Answer("Like");
                // After a like, the same sheet offers Unlike in place of Like.
                Assert.Contains("[Unlike]", phone.Tap("etc_icon"));
                phone.Answer("Cancel");

                phone.Tap("etc_icon");
                Assert.Contains("alert: Delete Post?", phone.Answer("Delete"));
                // Confirming the delete drops the post together with its comment, and the next
                // post moves to the top.
                screen = phone.Answer("Delete");
                Assert.DoesNotContain("Fresh sourdough", screen);
                Assert.DoesNotContain("Yum, thanks!", screen);
                Assert.Contains("label: We're closed on Monday", screen);
                Assert.DoesNotContain("error:", screen);
            }
        }

        /// <summary>An empty comment sends nothing; the text alert answers a second comment too; a
        /// like on a visitor's post is the page's like, so the sheet then offers Unlike; a delete
        /// that is cancelled keeps the post.</summary>
        [Fact]
        public void FacebookCommentAndLikeRules()
        {
            using (var phone = Phone.Start())
            {
                SignInTo(phone, "Listening");
                phone.Tap("etc_icon");
                phone.Answer("Comment");
                var screen = phone.Answer("Submit");
                Assert.DoesNotContain("alert:", screen);
                // Three labels carry the page's name before any comment is added; the count
                // staying at three shows the empty submit added nothing.
                Assert.Equal(3, Count(screen, "label: Alice's Bakery"));

                phone.Tap("etc_icon");
                phone.Answer("Comment");
                phone.Answer("Submit", "First!");
                phone.Tap("etc_icon");
                phone.Answer("Comment");
                screen = phone.Answer("Submit", "Second!");
                Assert.Contains("label: First!", screen);
                Assert.Contains("label: Second!", screen);

                phone.Tap("etc_icon");
                phone.Answer("Delete");
                // Cancel in the delete alert leaves the post on screen.
                Assert.Contains("label: Fresh sourdough", phone.Answer("Cancel"));

                // Deleting the page's own two posts leaves the visitor's check-in on top, which
                // the next sheet acts on.
                foreach (var post in new[] { "Fresh sourdough", "We're closed" })
                {
                    phone.Tap("etc_icon");
                    phone.Answer("Delete");
                    Assert.DoesNotContain(post, phone.Answer("Delete"));
                }
                Assert.Contains("sheet: Dinah Cat checked in at Alice's Bakery.", phone.Tap("etc_icon"));
                phone.Answer("Like");
                Assert.Contains("[Unlike]", phone.Tap("etc_icon"));

                // With the posts gone from the page, an unlike and a comment each fail once, as themselves.
                ((JArray)phone.Store.FindUser("alice")["facebook_posts"]).Clear();
                // The server no longer finds the post, so the Unlike fails, and the alert must
                // name Unlike and not Like.
                screen = phone.Answer("Unlike");
                Assert.Contains("alert: Failed to Unlike Facebook Post", screen);
                Assert.DoesNotContain("Failed to Like", screen);
                phone.Answer("OK");
                phone.Tap("etc_icon");
                phone.Answer("Comment");
                Assert.Contains("alert: Failed to Comment on Facebook Post", phone.Answer("Submit", "Third!"));
                // OK must close the one alert without another following it.
                Assert.DoesNotContain("alert:", phone.Answer("OK"));
            }
        }

        [Fact]
        public void TweetIsRepliedToDeletedFavoritedRetweetedAndViewed()
        {
            using (var phone = Phone.Start())
            {
                // The Facebook page is the last of the accounts; its segment still comes first.
                var accounts = (JArray)phone.Store.FindUser("alice")["social_accounts"];
                var page = accounts[0];
                // Remove detaches the token from the array, so Add puts the same object back at
                // the end.
                page.Remove();
                accounts.Add(page);
                SignInTo(phone, "Listening");
                var screen = phone.Tap("listening_twitter");
                Assert.Contains("button: listening_twitter_icon.png", screen);
                // The top tweet starts at 5 favorites and 2 retweets, and the steps below move
                // these counts one at a time.
                Assert.Contains("label: 5 Favorites\t2 Retweets", screen);

                Assert.Contains("[Reply] [Favorite] [Retweet] [View Post] [Cancel]", phone.Tap("etc_icon"));
                Assert.Contains("dialog: Reply to Tweet | Reply to @madhatter", phone.Answer("Reply"));
                screen = phone.Answer("Submit", "Saving you a loaf");
                Assert.Contains("label: @madhatter Saving you a loaf", screen);

                screen = phone.Tap("etc_icon");
                // For the account's own reply, the sheet offers Delete and no Retweet.
                Assert.Contains("sheet: @madhatter Saving you a loaf [Delete] [Reply] [Favorite] [View Post] [Cancel]", screen);
                screen = phone.Answer("Delete");
                Assert.DoesNotContain("Saving you a loaf", screen);

                phone.Tap("etc_icon");
                Assert.Contains("label: 6 Favorites\t2 Retweets", phone.Answer("Favorite"));
                phone.Tap("etc_icon");
                Assert.Contains("label: 6 Favorites\t3 Retweets", phone.Answer("Retweet"));
                screen = phone.Tap("etc_icon");
                Assert.Contains("[Reply] [Unfavorite] [View Post] [Cancel]", screen);
                // Unfavorite takes the count back to 5, while the retweet made above stays at 3.
                Assert.Contains("label: 5 Favorites\t3 Retweets", phone.Answer("Unfavorite"));

                phone.Tap("etc_icon");
                // View Post opens the tweet's status page in the web view.
                screen = phone.Answer("View Post");
                Assert.Contains("(NewsItemWebView) ===", screen);
                Assert.Contains("web: https://twitter.com/@madhatter/status/1865000000000001001", screen);
                Assert.Contains("Best sourdough in Oxford is at @alicebakes #oxfordfood", screen);
            }
        }

        /// <summary>A reply to a retweet is addressed to the users the retweet mentions; a cancelled
        /// or empty reply sends nothing.</summary>
        [Fact]
        public void TweetReplyRules()
        {
            using (var phone = Phone.Start())
            {
                SignInTo(phone, "Listening");
                // Adding "cake" and removing both other keywords leaves cake as the only search,
                // so the top tweet is the cake retweet.
                phone.Tap("listening_keywords");
                phone.Tap("key_icon");
                phone.Type(1, "cake");
                phone.Enter(1);
                foreach (var keyword in new[] { "sourdough", "#oxfordfood" })
                {
                    phone.LongPress(keyword);
                    phone.Answer("Yes");
                }
                var screen = phone.Tap("Close");
                Assert.Contains("label: RT @cheshirecat: We're all mad here, especially about cake.", screen);
                // This tweet already counts as favorited, so its sheet offers Unfavorite.
                Assert.Contains("sheet: RT @cheshirecat: We're all mad here, especially about cake. [Reply] [Unfavorite] [View Post] [Cancel]", phone.Tap("etc_icon"));
                Assert.Contains("dialog: Reply to Tweet | Reply to @cheshirecat", phone.Answer("Reply"));
                screen = phone.Answer("Submit", "cake for everyone");
                Assert.Contains("label: @cheshirecat cake for everyone", screen);

                // Cancel, and Submit with nothing typed, must both close without an alert, showing
                // nothing was sent.
                foreach (var button in new[] { "Cancel", "Submit" })
                {
                    phone.Tap("etc_icon");
                    phone.Answer("Reply");
                    Assert.DoesNotContain("alert:", phone.Answer(button));
                }
                // Marking the store as down makes the server fail the next call, so this reply
                // must raise the failure alert.
                phone.Store.Down = true;
                phone.Tap("etc_icon");
                phone.Answer("Reply");
                Assert.Contains("alert: Failed to Reply To Twitter Post", phone.Answer("Submit", "more cake"));
            }
        }

        [Fact]
        public void LinkedInFeedIsShown()
        {
            using (var phone = Phone.Start())
            {
                // A share with no content node is shown, without a picture.
                ((JObject)phone.Store.FindUser("alice")["linkedin_feed"].SelectTokens("$..currentShare").First(s => (string)s["id"] == "s-88003")).Remove("content");
                SignInTo(phone, "Listening");
                var screen = phone.Tap("listening_linkedin");
                Assert.Contains("button: listening_linkedin_icon.png", screen);
                Assert.Contains("label: March Hare", screen);
                Assert.Contains("label: 7 Likes", screen);
                Assert.Contains("label: Oxford Small Business Network", screen);
                Assert.Contains("image: linkedin_listening_profile.png", screen);
                Assert.Contains("label: 0 Likes", screen);
                // Checks the feed order: the first-named author's item must come before the
                // second's.
                Assert.True(screen.IndexOf("March Hare") < screen.IndexOf("Red Queen"));
            }
        }

        /// <summary>With nothing on the user's LinkedIn feed the tab says so.</summary>
        [Fact]
        public void EmptyLinkedInFeedIsReported()
        {
            // The seed is read from the test output folder, and only this user's LinkedIn feed is
            // emptied, in memory.
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            seed["users"].First(u => (string)u["username"] == "alice")["linkedin_feed"] = new JArray();
            // A GUID in the file name keeps concurrent runs from sharing a seed file; the file is
            // deleted and the server stopped in the finally block.
            var seedPath = Path.Combine(Path.GetTempPath(), "beldatra-seed-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(seedPath, seed.ToString());
            // The server starts from the edited seed, and the phone is pointed at the URL it
            // bound.
            var server = BeldaTra.Server.ServerHost.Start("http://127.0.0.1:0", seedPath);
            try
            {
                using (var phone = Phone.Start(serverUrl: server.Urls.First()))
                {
                    SignInTo(phone, "Listening");
                    var screen = phone.Tap("listening_linkedin");
                    Assert.Contains("alert: No LinkedIn Listeing Items Available | Perhaps you haven't posted to LinkedIn yet.", screen);
                }
            }
            finally
            {
                server.StopAsync().Wait();
                File.Delete(seedPath);
            }
        }

        [Fact]
        public void KeywordsAreEditedAndTheirTweetsShown()
        {
            using (var phone = Phone.Start())
            {
                var thread = phone.Store.Root["tweets"].First(t => ((string)t["text"]).StartsWith("Thread:"));
                // Both duplicate flags are cleared on the thread tweet, yet the tab must still
                // list it exactly once.
                thread["mention_duplicate"] = thread["retweet_duplicate"] = false;
                SignInTo(phone, "Listening");
                var screen = phone.Tap("listening_keywords");
                Assert.Contains("toolbar: key_icon.png", screen);
                // Splitting the screen into lines lets Assert.Single check that exactly one label
                // starts with the thread text.
                Assert.Single(screen.Split('\n'), line => line.StartsWith("label: Thread: how I keep my sourdough starter alive"));
                Assert.Contains("label: The #oxfordfood market is on this weekend", screen);

                screen = phone.Tap("key_icon");
                Assert.Contains("cell: sourdough", screen);
                phone.Type(1, "lemon drizzle");
                // Enter on the first input adds the typed keyword as a new cell.
                screen = phone.Enter(1);
                Assert.Contains("cell: lemon drizzle", screen);
                Assert.Contains("alert: Remove sourdough?", phone.LongPress("sourdough"));
                phone.Answer("Yes");
                phone.LongPress("#oxfordfood");
                screen = phone.Answer("Yes");
                Assert.DoesNotContain("cell: sourdough", screen);
                Assert.DoesNotContain("cell: #oxfordfood", screen);

                // Closing the editor reruns the search with only "lemon drizzle" left, so no
                // sourdough tweet remains.
                screen = phone.Tap("Close");
                Assert.Contains("(ListeningTab) ===", screen);
                Assert.Contains("label: Fresh lemon drizzle today! #oxfordfood", screen);
                Assert.DoesNotContain("sourdough", screen);
            }
        }

        /// <summary>A keyword already listened for is refused; with every keyword removed the tab
        /// says there are none, instead of searching the old ones.</summary>
        [Fact]
        public void KeywordRules()
        {
            using (var phone = Phone.Start())
            {
                // 25 newer sourdough tweets fill the first keyword's share; the #oxfordfood ones
                // are still in the mix.
                var tweets = (JArray)phone.Store.Root["tweets"];
                var thread = tweets.First(t => ((string)t["text"]).StartsWith("Thread:"));
                // The store's Sync lock is held while the array grows. Each copy keeps the
                // thread's text and gets a later created_at. Its id runs from 1865000000000002000
                // to 1865000000000002024, since "00" pads i to two digits.
                lock (phone.Store.Sync)
                    for (int i = 0; i < 25; i++)
                        tweets.Add(new JObject((JObject)thread) { ["id_str"] = "18650000000000020" + i.ToString("00"), ["created_at"] = "Sat Dec 12 13:45:00 +0000 2026" });
                SignInTo(phone, "Listening");
                Assert.Contains("#oxfordfood", phone.Tap("listening_keywords"));
                phone.Tap("key_icon");
                phone.Type(1, "sourdough");
                // Adding a keyword already in the list is refused with this alert.
                Assert.Contains("alert: Failed to Save Keyword | Please check your network settings and try again. (Error Code: seagull)", phone.Enter(1));
                phone.Answer("OK");
                foreach (var keyword in new[] { "sourdough", "#oxfordfood" })
                {
                    phone.LongPress(keyword);
                    phone.Answer("Yes");
                }
                var screen = phone.Tap("Close");
                Assert.Contains("alert: No Keywords Added | Add some keywords by pressing the key button", screen);
                Assert.DoesNotContain("label: @", screen);
            }
        }

        [Fact]
        public void PostAnalyticsAreListedAndDetailed()
        {
            using (var phone = Phone.Start())
            {
                // The "pro" subscription is set in the store before sign-in.
                phone.Store.FindUser("alice")["subscription_type"] = "pro";
                var screen = SignInTo(phone, "Analytics");
                Assert.Contains("(AnalyticsPage) ===", screen);
                // The trailing "\n" pins each value as a whole label, so "12.5K" cannot match
                // inside a longer one.
                Assert.Contains("label: 12/11\n", screen);
                Assert.Contains("label: 12.5K\n", screen);
                Assert.Contains("label: 410\n", screen);

                screen = phone.Tap("Fresh sourdough");
                Assert.Contains("(AnalyticsDetailPage) ===", screen);
                Assert.Contains("label: 1 Like\n", screen);
                Assert.Contains("label: 3 Comments\n", screen);
                Assert.Contains("label: 4 Shares\n", screen);
                Assert.Contains("label: 120 Paid Looks\n", screen);
                Assert.Contains("label: 12.5K Organic Looks\n", screen);
                // The heading and its value must sit on consecutive lines, which ties each total
                // to its label.
                Assert.Contains("label: Total reach\nlabel: 9300\n", screen);
                Assert.Contains("label: Total impressions\nlabel: 12600\n", screen);
                // The detail page must not show a paid impressions figure.
                Assert.DoesNotContain("Paid impressions", screen);
            }
        }

        [Fact]
        public void PostAnalyticsOpenFromListening()
        {
            using (var phone = Phone.Start())
            {
                phone.Store.FindUser("alice")["subscription_type"] = "pro";
                SignInTo(phone, "Listening");
                phone.Tap("etc_icon");
                // The Listening sheet for the top Facebook post offers View Post Analytics, which
                // leads to the same detail page.
                var screen = phone.Answer("View Post Analytics");
                Assert.Contains("(AnalyticsDetailPage) ===", screen);
                Assert.Contains("label: 3 Comments\n", screen);
            }
        }

        /// <summary>
        /// Counts occurrences by restarting each search one character past the last match, so
        /// overlapping matches count too; no match gives 0.
        /// </summary>
        static int Count(string text, string part)
        {
            int n = 0;
            for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1)) n++;
            return n;
        }
    }
}
