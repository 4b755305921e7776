using System.Linq;
using System.Net;
using Android.App;
using BeldaTra.Device;
using BeldaTra.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>The Ideas tab: the news feed, an article, posting it, content ideas and news tags.</summary>
    public class IdeasTests
    {
        /// <summary>
        /// Fills the first input with the user name and the second with the password, signs in and
        /// opens the Ideas tab, returning the screen as shown right after that tap; the defaults
        /// are the account most tests use.
        /// </summary>
        static string SignInToIdeas(Phone phone, string user = "alice", string password = "wonderland1")
        {
            phone.Type(1, user);
            phone.Type(2, password);
            phone.Tap("Sign In");
            return phone.Tap("Ideas");
        }

        /// <summary>The screen once it shows text (the phone lets time pass for work that goes on
        /// beyond the UI thread, such as a page loaded as its rows appear), or as it is after 5 s.</summary>
        static string WaitFor(Phone phone, string screen, string text)
        {
            // Polls at most ten times, half a second apart, so the wait tops out near 5 s; if the
            // text never appears the last screen is returned anyway, and the caller's assertion
            // then fails with that screen in its message.
            for (int i = 0; i < 10 && !screen.Contains(text); i++) screen = phone.Wait(0.5);
            return screen;
        }

        /// <summary>The user's posts that the server holds, with their details decoded.</summary>
        static JArray UpcomingDetails()
        {
            using (var web = new WebClient())
            {
                // A fresh BCrypt hash is made on each call, so the encoded credential differs
                // every time; only that account's upcoming posts are requested.
                var auth = Store.EncodeAuth("alice", BCrypt.Net.BCrypt.HashPassword("wonderland1"));
                var posts = (JArray)JObject.Parse(web.DownloadString("https://api.service.example/all_upcoming_posts.json?auth=" + auth))["posts"];
                // Each post keeps its per-platform entries as a JSON string in "details"; the
                // strings are parsed, anything that is not an array is dropped, and the arrays are
                // flattened, so one post sent to four accounts yields four entries.
                return new JArray(posts.Select(p => JToken.Parse((string)p["details"])).OfType<JArray>().SelectMany(a => a));
            }
        }

        /// <summary>The article's image is gone from its host.</summary>
        static void GoneImage(Phone phone, string id) =>
            ((JArray)phone.Store.Root["articles"]).First(a => (string)a["_id"] == id)["image_url"] = "https://api.service.example/uploads/gone.png";

        /// <summary>
        /// The first page holds exactly 20 rows. A swipe up on the last row loads the next page, so
        /// row 22 shows. A swipe down on the first row reloads from the start and drops back to 20
        /// rows. Withdrawn articles, and the local article that needs a nearby location, must not
        /// show.
        /// </summary>
        [Fact]
        public void NewsFeedLoadsMoreAtItsEndAndReloadsWhenPulled()
        {
            using (var phone = Phone.Start())
            {
                var screen = SignInToIdeas(phone, "bob", "builder22");
                Assert.Contains("list row 1: Holiday baking trends for 2026 | Spiced, small and shareable.", screen);
                Assert.Contains("list row 20: Opening hours matter more than ever", screen);
                Assert.DoesNotContain("list row 21:", screen);
                Assert.DoesNotContain("Withdrawn", screen);
                Assert.DoesNotContain("Oxford markets", screen);

                screen = phone.Swipe("Opening hours matter", "up");
                Assert.Contains("list row 22: Pricing your bakes for a busy season", screen);

                screen = phone.Swipe("Holiday baking trends", "down");
                Assert.Contains("list row 20: Opening hours matter more than ever", screen);
                Assert.DoesNotContain("list row 21:", screen);
            }
        }

        [Fact]
        public void LocalArticlesShowNearThePhoneAndScrollingShortOfTheEndLoadsNothing()
        {
            // The coordinates are static on DeviceHost and shared with every later test, so they
            // are saved here and restored in the finally block even when an assertion fails.
            var (lat, lng) = (DeviceHost.Latitude, DeviceHost.Longitude);
            try
            {
                (DeviceHost.Latitude, DeviceHost.Longitude) = (51.75, -1.25);
                using (var phone = Phone.Start())
                {
                    var screen = SignInToIdeas(phone, "bob", "builder22");
                    Assert.Contains("Oxford markets see record footfall", screen);
                    // The swipe starts on a row short of the list's end, so no further page is
                    // fetched and the list stays at 20 rows.
                    screen = phone.Swipe("Five ways small businesses", "up");
                    Assert.Contains("list row 20:", screen);
                    Assert.DoesNotContain("list row 21:", screen);

                    // The article is fetched again by its sequence, which carries no location.
                    phone.LongPress("Oxford markets");
                    screen = phone.Answer("Schedule...");
                    Assert.Contains("editor 1: Oxford markets see record footfall https://news.example/articles/art-203", screen);
                }
            }
            finally { (DeviceHost.Latitude, DeviceHost.Longitude) = (lat, lng); }
        }

        [Fact]
        public void TappingAnArticleShowsItsPage()
        {
            using (var phone = Phone.Start())
            {
                // Setting the subscription to "pro" in the store before sign-in is what makes the
                // article toolbar offer TurboPost.
                phone.Store.FindUser("alice")["subscription_type"] = "pro";
                SignInToIdeas(phone);
                var screen = phone.Tap("Holiday baking trends");
                Assert.Contains("toolbar: TurboPost", screen);
                Assert.Contains("web: https://news.example/articles/art-209", screen);
                Assert.Contains("This year's favourites: spiced buns", screen);
            }
        }

        [Fact]
        public void SegmentsStillSwitchAfterAnArticleAndAfterPullingTheIdeas()
        {
            using (var phone = Phone.Start())
            {
                SignInToIdeas(phone);
                phone.Tap("Holiday baking trends");
                phone.Back();
                var screen = phone.Tap("Ideas");
                Assert.Contains("group: This Week", screen);

                // Back on the tab after another one, a pull still reloads the ideas.
                phone.Tap("Storytelling");
                screen = phone.Tap("Ideas");
                ((JArray)phone.Store.Root["ideas"]).First(i => (int)i["storyfactory_id"] == 303)["title"] = "Refer a neighbour";
                // The swipe needs text on a visible row, so the first row's title is read off the
                // screen: the regex captures everything between "list row 1: " and the " |" before
                // the summary.
                var first = System.Text.RegularExpressions.Regex.Match(screen, @"list row 1: ([^|]+) \|").Groups[1].Value;
                Assert.Contains("Refer a neighbour |", WaitFor(phone, phone.Swipe(first, "down"), "Refer a neighbour"));
                screen = phone.Tap("News");
                Assert.Contains("list row 1: Holiday baking trends for 2026", screen);
            }
        }

        [Fact]
        public void FreePlanPostsWithPlainPost()
        {
            using (var phone = Phone.Start())
            {
                // Makes this article's image unreachable before sign-in, so the list and the
                // article page are built with the broken link.
                GoneImage(phone, "art-202");
                SignInToIdeas(phone, "bob", "builder22");
                var screen = phone.Tap("Why sourdough");
                // Nothing sets a subscription for this account, so the toolbar must offer only the
                // plain Post action.
                Assert.Contains("toolbar: Post", screen);
                Assert.DoesNotContain("TurboPost", screen);
                Assert.Contains("sheet: Post [Post Now] [Schedule...] [Cancel]", phone.Tap("Post"));

                // The article closes as the Ideas tab starts a reload, and the composer opens at once,
                // without the image that can't be fetched.
                screen = phone.Answer("Schedule...");
                Assert.Contains("editor 1: Why sourdough is having a moment https://news.example/articles/art-202", screen);
                Assert.DoesNotContain("dialog: Loading", screen);
                Assert.Contains("list row 1: Holiday baking trends for 2026", phone.Tap("Ideas"));
            }
        }

        [Fact]
        public void PostNowSendsTheArticleWithItsUploadedImageToTheSelectedAccounts()
        {
            using (var phone = Phone.Start())
            {
                GoneImage(phone, "art-205");
                SignInToIdeas(phone);
                phone.Tap("Holiday baking trends");
                phone.Tap("Post");
                // Posting finishes after the UI thread returns, so the screen is polled until a
                // toast appears; the loading dialog must be gone by then.
                var screen = WaitFor(phone, phone.Answer("Post Now"), "toast:");
                Assert.Contains("toast: Success!", screen);
                Assert.DoesNotContain("dialog: Loading...", screen);

                // Entries are matched on the exact message, title plus article link; they must
                // come out in the order of the selected accounts, each with an image already
                // copied to the server's uploads.
                var sent = UpcomingDetails().Where(d => (string)d["message"] == "Holiday baking trends for 2026 https://news.example/articles/art-209").ToList();
                Assert.Equal(new[] { "Facebook page", "Twitter", "LinkedIn profile", "Yelp" }, sent.Select(d => (string)d["platform"]));
                Assert.All(sent, d => Assert.StartsWith("https://api.service.example/uploads/", (string)d["image_url"]));

                // From the list, each Post Now is answered once; one whose image can't be fetched fails
                // and says so, and from its page it goes out without the image.
                phone.Back();
                foreach (var title in new[] { "Why sourdough", "Holiday baking trends" })
                {
                    phone.LongPress(title);
                    WaitFor(phone, phone.Answer("Post Now"), "alert: Post Submitted");
                    // Answering OK must leave no second alert behind, which shows each Post Now
                    // raised a single result.
                    Assert.DoesNotContain("alert:", phone.Answer("OK"));
                }
                // An account list the app can't read leaves the cached one in use.
                ((JArray)phone.Store.FindUser("alice")["social_accounts"]).Add(new JObject { ["selected"] = 1 });
                phone.LongPress("Why sourdough");
                Assert.Contains("alert: Post Submitted", WaitFor(phone, phone.Answer("Post Now"), "alert:"));
                phone.Answer("OK");
                phone.LongPress("The rise of the neighbourhood");
                Assert.Contains("alert: Failed to Submit Post", WaitFor(phone, phone.Answer("Post Now"), "alert:"));
                phone.Answer("OK");
                phone.Tap("The rise of the neighbourhood");
                phone.Tap("Post");
                Assert.Contains("toast: Success!", WaitFor(phone, phone.Answer("Post Now"), "toast:"));
                // From its own page the same article posts successfully, and its stored entry
                // carries an empty image_url.
                Assert.Contains(UpcomingDetails(), d => ((string)d["message"]).StartsWith("The rise of the neighbourhood bakery") && (string)d["image_url"] == "");
            }
        }

        /// <summary>
        /// The first Schedule fills the Storytelling composer. A second one, while that draft
        /// exists, asks before replacing it, and Cancel keeps the first draft in the editor.
        /// </summary>
        [Fact]
        public void ScheduleFillsTheComposerAndAsksBeforeReplacingADraft()
        {
            using (var phone = Phone.Start())
            {
                SignInToIdeas(phone);
                phone.LongPress("Why sourdough");
                var screen = phone.Answer("Schedule...");
                Assert.Contains("editor 1: Why sourdough is having a moment https://news.example/articles/art-202", screen);

                phone.Tap("Ideas");
                phone.LongPress("Holiday baking trends");
                screen = phone.Answer("Schedule...");
                Assert.Contains("alert: Continue? | This post will replace your current post in progress.", screen);
                phone.Answer("Cancel");
                screen = phone.Tap("Storytelling");
                Assert.Contains("editor 1: Why sourdough is having a moment", screen);
            }
        }

        [Fact]
        public void IdeasLoadMoreAndATappedIdeaFillsTheComposerWithoutPlaceholderMarks()
        {
            using (var phone = Phone.Start())
            {
                // The special's image is gone from its host, so it is neither cached nor fetched.
                phone.Store.Root.SelectToken("ideas[?(@.storyfactory_id == 309)]")["image_url"] = "https://api.service.example/uploads/gone.png";
                SignInToIdeas(phone);
                // Ideas load after the tab is shown, so the screen is polled until the 22nd row
                // appears.
                var screen = WaitFor(phone, phone.Tap("Ideas"), "list row 22:");
                Assert.Contains("group: This Week", screen);
                Assert.Contains("group: General", screen);
                Assert.Contains("list row 22:", screen);
                // The whole line must match, so the idea's body is checked exactly as shown, with
                // its link already in the text.
                Assert.Contains("Refer a friend | Love what we do? Refer a friend and you both get a treat: https://hub.example/alices-bakery#refer", screen);

                screen = phone.Tap("Announce today's special");
                // Tapping an idea switches to the Storytelling tab, whose first editor then holds
                // the idea's text.
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                Assert.Contains("editor 1: Today's special is your special. Come and try it before it's gone!", screen);
            }
        }

        /// <summary>
        /// Tapping a tag toggles it. Here technology is added and baking is removed, so after
        /// saving, the feed starts with a technology article and has no baking ones, while
        /// small-business items remain.
        /// </summary>
        [Fact]
        public void SavedTagsFilterTheNews()
        {
            using (var phone = Phone.Start())
            {
                SignInToIdeas(phone);
                phone.Tap("manage_tags_icon.png");
                phone.Tap("technology");
                phone.Tap("baking");
                var screen = phone.Tap("Close");
                Assert.Contains("alert: Save Changes?", screen);
                screen = phone.Answer("Yes, save changes.");
                Assert.Contains("list row 1: New phones change how customers find you", screen);
                Assert.Contains("Small Business Saturday", screen);
                Assert.DoesNotContain("Holiday baking trends", screen);
                Assert.DoesNotContain("Why sourdough", screen);
            }
        }

        [Fact]
        public void AFreshPhoneFollowsTheSavedTags()
        {
            // Port 0 lets the OS pick a free port, and the server is stopped in the finally block.
            // Both phones use this one server, so the second phone can only get the tags from what
            // the first saved there, not from phone state.
            var server = ServerHost.Start("http://127.0.0.1:0");
            try
            {
                using (var phone = Phone.Start(serverUrl: server.Urls.First()))
                {
                    SignInToIdeas(phone);
                    phone.Tap("manage_tags_icon.png");
                    phone.Tap("technology");
                    phone.Tap("baking");
                    phone.Tap("Close");
                    phone.Answer("Yes, save changes.");
                }
                using (var phone = Phone.Start(serverUrl: server.Urls.First()))
                {
                    var screen = SignInToIdeas(phone);
                    Assert.Contains("list row 1: New phones change how customers find you", screen);
                    Assert.DoesNotContain("Holiday baking trends", screen);
                }
            }
            finally { server.StopAsync().Wait(); }
        }

        [Fact]
        public void ClosingTagsWithoutChangesAsksNothingAndDiscardedChangesAreNotSaved()
        {
            using (var phone = Phone.Start())
            {
                SignInToIdeas(phone);
                phone.Tap("manage_tags_icon.png");
                // Closing without toggling anything skips the save question.
                var screen = phone.Tap("Close");
                // No question; the feed now follows alice's saved tags (baking, small business).
                Assert.DoesNotContain("alert:", screen);
                Assert.Contains("list row 1: Holiday baking trends for 2026", screen);
                Assert.DoesNotContain("New phones change how customers find you", screen);

                phone.Tap("manage_tags_icon.png");
                phone.Tap("technology");
                phone.Tap("Close");
                // Discarding leaves the saved tags as they were, so the feed keeps its baking
                // article on top and still shows no technology one.
                screen = phone.Answer("No, discard changes");
                Assert.Contains("list row 1: Holiday baking trends for 2026", screen);
                Assert.DoesNotContain("New phones change how customers find you", screen);
            }
        }
    }
}
