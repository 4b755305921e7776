/*
 * Drives the composer end to end through a `Phone` that signs in against the in-process server and
 * returns each screen as text. The `SignedIn`, `Submit`, `Row` and `RowDate` helpers turn that
 * text into assertions. `ShownLabel` reads the live Xamarin.Forms tree for things text can't show,
 * such as a label's colour. Offline tests start their own server on port 0, stop it mid-test and
 * restart it on the same URL, so the phone's configured address reaches it again. Server-side
 * effects are checked on the `Store`, taken from `phone.Store` or from the restarted server's
 * `Services`.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Android.App;
using BeldaTra.Device;
using BeldaTra.Server;
using Xamarin.Forms;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>The composer (Storytelling tab): accounts, text, photo, schedule, submit, upcoming
    /// posts, clearing, pending offline posts, the deep link and the draft autosave.</summary>
    public class ComposerTests
    {
        /// <summary>
        /// One temp path shared by every test that picks a photo; each such test rewrites the file
        /// before use, so its content does not depend on test order.
        /// </summary>
        static readonly string Photo = Path.Combine(Path.GetTempPath(), "beldatra-composer-photo.jpg");

        /// <summary>
        /// The `plan` and `before` changes are made to the store before signing in, so the sign-in
        /// response already carries them. Field 1 is the user name and field 2 the password.
        /// </summary>
        static Phone SignedIn(string user = "alice", string password = "wonderland1", string dataDir = null, string serverUrl = null, string plan = null, Action<Store> before = null)
        {
            var phone = Phone.Start(dataDir, serverUrl);
            if (plan != null) phone.Store.FindUser(user)["subscription_type"] = plan;
            before?.Invoke(phone.Store);
            phone.Type(1, user);
            phone.Type(2, password);
            var screen = phone.Tap("Sign In");
            // Polls up to 20 times at 0.5 s, about 10 s, for the Storytelling tab header. The
            // assert after the loop fails with the last screen seen if sign-in never finishes.
            for (int i = 0; i < 20 && !screen.Contains("(StorytellingTab) ==="); i++) screen = phone.Wait(0.5);
            Assert.Contains("(StorytellingTab) ===", screen);
            return phone;
        }

        /// <summary>The label of the page on the screen whose text is text.</summary>
        static Label ShownLabel(string text)
        {
            // Assumes the main page is a `NavigationPage`. When its current page is the tab
            // container, the selected tab's page is searched instead.
            var page = (Page)((NavigationPage)Application.Current.MainPage).CurrentPage;
            if (page is TabbedPage tabs) page = tabs.CurrentPage;
            // Matches the whole label text exactly, so `ShownLabel("120")` finds the counter;
            // `First` throws if no label has that text.
            return ((ContentPage)page).Content.Descendants().OfType<Label>().First(l => l.Text == text);
        }

        /// <summary>Taps the submit button and lets the app's submit thread finish: every screen until
        /// its toast or alert shows, then the settled screen.</summary>
        static string Submit(Phone phone, string button = "Post")
        {
            var seen = phone.Tap(button);
            // `Multiline` makes `^` match at every line start, so a toast or alert anywhere in the
            // accumulated screens ends the wait. The limit is 40 polls, about 20 s, and each
            // screen is appended so callers can still find a toast that has since gone.
            for (int i = 0; i < 40 && !Regex.IsMatch(seen, "^(toast|alert): ", RegexOptions.Multiline); i++) seen += phone.Wait(0.5);
            // One more wait is appended so the last screen in the string is the settled one, which
            // `Row` reads.
            return seen + phone.Wait(0.5);
        }

        /// <summary>The row of the last screen in the text whose title is title.</summary>
        static string Row(string screen, string title) =>
            screen.Substring(screen.LastIndexOf("\n=== ", StringComparison.Ordinal) + 1).Split('\n')
                .FirstOrDefault(l => l.StartsWith("list row") && l.Contains(": " + title + " | "));

        /// <summary>
        /// The date is the second " | " field, parsed in the current culture because the app writes
        /// it that way. Throws if `Row` found nothing.
        /// </summary>
        static DateTime RowDate(string screen, string title) =>
            DateTime.Parse(Row(screen, title).Split(" | ")[1].Trim(), CultureInfo.CurrentCulture);

        [Fact]
        public void SwipesChooseAccountsAndATabKeepsItsOwnText()
        {
            using (var phone = SignedIn())
            {
                var tabs = phone.Screen();
                // The three selectable accounts come in this order. Carriage returns are stripped
                // so the expected newlines match on every platform.
                Assert.Contains("button: Alice's Bakery\nbutton: alicebakes\nbutton: Alice Liddell\n", tabs.Replace("\r", ""));
                // Only the accounts' display names are shown; the second assert checks that
                // another account text does not appear on the screen.
                Assert.DoesNotContain("alices-bakery-oxford", tabs);
                phone.Type(1, "Fresh bread");
                // No account has been chosen yet, so posting must stop with an alert before
                // anything is sent.
                Assert.Contains("alert: No Social Accounts Selected", phone.Tap("Post"));
                phone.Answer("OK");

                // A left swipe selects an account; tapping it then opens that network's own tab.
                phone.Swipe("alicebakes", "left");
                phone.Tap("alicebakes");
                // 30 characters times 5 gives 150, over the 140 limit, so the counter shows 150 in
                // red.
                var tweet = string.Concat(Enumerable.Repeat("Warm scones and clotted cream ", 5));
                var screen = phone.Type(1, tweet);
                Assert.Contains("label: " + tweet.Length, screen);
                Assert.Equal(Color.Red, ShownLabel(tweet.Length.ToString()).TextColor);

                // The logo goes back to the master tab, which still holds the text typed before
                // the network tab took its own.
                screen = phone.Tap("white_likeable_logo.png");
                Assert.Contains("editor 1: Fresh bread", screen);

                // Swiping right deselects the only chosen account, so the no-accounts alert
                // returns.
                phone.Swipe("alicebakes", "right");
                Assert.Contains("alert: No Social Accounts Selected", phone.Tap("Post"));
            }
        }

        [Fact]
        public void PhotoIsPickedRemovedAndPostedWithThePost()
        {
            File.WriteAllBytes(Photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9 });
            using (var phone = SignedIn())
            {
                Assert.Contains("sheet: Add a Photo [From Library] [From Camera]", phone.Tap("photo_library_icon.png"));
                Assert.Contains("request: photo library", phone.Answer("From Library"));
                Assert.Contains("button: x_icon.png", phone.Pick(Photo));
                // Removing the photo must drop its remove button from the screen.
                Assert.DoesNotContain("x_icon.png", phone.Tap("x_icon.png"));

                // A tweet of 120 characters is within 140, and over it with the image's 23.
                phone.Swipe("alicebakes", "left");
                phone.Tap("alicebakes");
                // 22 characters of prefix plus 98 gives the 120 the counter is read at.
                phone.Type(1, "Scones with a picture " + new string('x', 98));
                Assert.NotEqual(Color.Red, ShownLabel("120").TextColor);
                phone.Tap("photo_library_icon.png");
                Assert.Contains("request: camera", phone.Answer("From Camera"));
                phone.Pick(Photo);
                // Same 120 characters, now red because the picked image counts against the limit.
                Assert.Equal(Color.Red, ShownLabel("120").TextColor);
                Submit(phone);
                // The image-copy option on the posted row shows the photo went with the post.
                var screen = phone.LongPress("Scones with a picture");
                Assert.Contains("[Copy Image to Clipboard]", screen);
            }
        }

        [Fact]
        public void PickedDateAndTimeScheduleThePostAndAPastTimeBecomesTwoMinutesAhead()
        {
            // The phone is set to a time zone behind UTC, where an evening is the next day in UTC.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // `ClearCachedData` makes `TimeZoneInfo.Local` and `DateTime.Now` read the new zone;
            // the finally block restores both.
            Environment.SetEnvironmentVariable("TZ", "America/Los_Angeles");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (var phone = SignedIn())
                {
                    // A week ahead at 20:30 local is past midnight UTC, so the row date checks the
                    // local-to-UTC round trip across a day boundary.
                    var day = DateTime.Now.Date.AddDays(7);
                    phone.Swipe("alicebakes", "left");
                    phone.Type(1, "Scones next week");
                    // Field 3 is the date picker and field 2 the time picker, both entered as
                    // text.
                    phone.Type(3, day.ToString("yyyy-MM-dd"));
                    phone.Type(2, "20:30");
                    var screen = Submit(phone);
                    Assert.Equal(day.AddHours(20.5), RowDate(screen, "Scones next week"));

                    phone.Type(1, "Scones right away");
                    phone.Type(3, DateTime.Now.ToString("yyyy-MM-dd"));
                    // 00:01 today is already past except in the first minute after midnight, so
                    // the app must move it to two minutes from submission. The range allows for
                    // the time `Submit` takes.
                    phone.Type(2, "00:01");
                    var before = DateTime.Now;
                    screen = Submit(phone);
                    var when = RowDate(screen, "Scones right away");
                    Assert.InRange(when, before.AddMinutes(1), DateTime.Now.AddMinutes(2));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void SubmittedPostIsAmongTheUpcomingPostsAndTheFormIsCleared()
        {
            // The pro plan makes the submit button read TurboPost.
            using (var phone = SignedIn(plan: "pro"))
            {
                phone.Swipe("Alice's Bakery", "left");
                // Posting empty text is refused with an alert before anything is sent.
                Assert.Contains("alert: Empty Message | Add a story to share with the world.", phone.Tap("TurboPost"));
                phone.Answer("OK");

                phone.Type(1, "Fresh scones today");
                var screen = Submit(phone, "TurboPost");
                Assert.Contains("toast: Post Submitted!", screen);
                // An empty master editor after submission shows the form was cleared.
                Assert.Contains("editor 1:\n", screen.Replace("\r", ""));
                Assert.NotNull(Row(screen, "Fresh scones today"));
            }
        }

        [Fact]
        public void FreePlanPostsWithPost()
        {
            using (var phone = SignedIn("bob", "builder22"))
            {
                var screen = phone.Screen();
                // A free-plan user gets the plain Post button.
                Assert.Contains("toolbar: Post\n", screen.Replace("\r", ""));
                phone.Swipe("bobbuilds", "left");
                phone.Type(1, "Shed finished");
                Assert.Contains("toast: Post Submitted!", Submit(phone, "Post"));
            }
        }

        [Fact]
        public void UpcomingPostsOpenAndARowIsCopied()
        {
            using (var phone = SignedIn())
            {
                var screen = phone.Tap("Upcoming Posts");
                // Opening the list shows its header in the loading state first.
                Assert.Contains("button: Updating Upcoming Posts", screen);
                Assert.Contains("list row 1: Mince pies are back this weekend!", screen);

                // Swiping down on the header reaches the loaded state with the seeded count of 3;
                // swiping up toggles it back.
                Assert.Contains("button: Upcoming Posts (3)", phone.Swipe("Updating Upcoming Posts", "down"));
                Assert.Contains("button: Updating Upcoming Posts", phone.Swipe("Upcoming Posts (3)", "up"));
                // Swiping down on a row refreshes the list, which must not leave a spinner behind.
                screen = phone.Swipe("Mince pies", "down");
                Assert.Contains("list row 1: Mince pies are back this weekend!", screen);
                Assert.DoesNotContain("spinner", screen);

                Assert.Contains("[Copy to Clipboard]", phone.LongPress("Mince pies"));
                Assert.Contains("toast: Copied to clipboard.", phone.Answer("Copy to Clipboard"));
                // Read from `DeviceHost.Clipboard`, which holds what the copy action stored.
                Assert.Equal("Mince pies are back this weekend!", DeviceHost.Clipboard);
            }
        }

        [Fact]
        public void UpcomingPostIsEditedAndDeleted()
        {
            using (var phone = SignedIn())
            {
                // Tapping an upcoming row loads it into the composer in edit mode, titled Cancel.
                var screen = phone.Tap("Mince pies");
                Assert.Contains("=== Cancel (StorytellingTab) ===", screen);
                Assert.Contains("editor 1: Mince pies are back this weekend!", screen);
                // Read before editing, so the test can check that an edit keeps the scheduled
                // time.
                var date = RowDateOf(phone);

                phone.Type(1, "Mince pies all week!");
                screen = Submit(phone);
                Assert.Contains("=== Storytelling (StorytellingTab) ===", screen);
                // The edit replaces the old row instead of adding a second one.
                Assert.Null(Row(screen, "Mince pies are back this weekend!"));
                Assert.Equal(date, RowDate(screen, "Mince pies all week!"));
                Assert.Contains("[Copy Image to Clipboard]", phone.LongPress("Mince pies all week!"));
                phone.Answer("Cancel");

                // A left swipe on a row deletes it; the other seeded row must survive.
                screen = phone.Swipe("Mince pies all week!", "left");
                Assert.Null(Row(screen, "Mince pies all week!"));
                Assert.NotNull(Row(screen, "Tell us: what's your favourite winter bake?"));
            }
        }

        /// <summary>The date the edited post's row showed, read from its date picker and label.</summary>
        static DateTime RowDateOf(Phone phone)
        {
            var screen = phone.Screen();
            // Takes the first date and time pickers on the screen. If either is missing, the parse
            // below throws.
            var day = Regex.Match(screen, @"date \d+: (\S+)").Groups[1].Value;
            var time = Regex.Match(screen, @"time \d+: (\S+)").Groups[1].Value;
            return DateTime.ParseExact(day + " " + time, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void DraftIsClearedAllOrForOneNetwork()
        {
            using (var phone = SignedIn())
            {
                phone.Swipe("alicebakes", "left");
                phone.Type(1, "Crumpets");
                // Typing after tapping the network tab gives it its own text, apart from the
                // master's "Crumpets".
                phone.Tap("alicebakes");
                phone.Type(1, "Crumpets for Twitter");
                phone.Tap("white_likeable_logo.png");

                // A long press on the editor offers clearing all text or just the open network's.
                Assert.Contains("sheet: Clear Progress [Clear All] [Clear Twitter] [Cancel]", phone.LongPress("editor 1"));
                phone.Answer("Clear Twitter");
                Assert.Contains("editor 1: Crumpets", phone.Screen());
                // Clearing one network leaves the master text and empties only that network's tab.
                Assert.Contains("editor 1:\n", phone.Tap("alicebakes").Replace("\r", ""));

                phone.Tap("white_likeable_logo.png");
                phone.LongPress("editor 1");
                var screen = phone.Answer("Clear All");
                Assert.Contains("editor 1:\n", screen.Replace("\r", ""));
                // Clear All empties the text and resets the counter to 0.
                Assert.Contains("label: 0", screen);
            }
        }

        [Fact]
        public void PostMadeWhileTheServerIsDownIsKeptAndSentOnResume()
        {
            // Port 0 lets the OS choose a free port; `Urls.First()` gives the real address, which
            // the restart below reuses.
            var server = ServerHost.Start("http://127.0.0.1:0");
            var url = server.Urls.First();
            try
            {
                using (var phone = SignedIn(serverUrl: url))
                {
                    phone.Swipe("alicebakes", "left");
                    phone.Type(1, "Offline crumpets");
                    Stop(server);
                    // Nulled so the finally block does not stop a server that is already stopped.
                    server = null;
                    // With the server down the app still reports success; the post is kept in the
                    // pending list.
                    Assert.Contains("toast: Post Submitted!", Submit(phone));

                    phone.Tap("More");
                    var screen = phone.Tap("Pending Offline Posts");
                    Assert.Contains("Offline crumpets", screen);

                    server = ServerHost.Start(url);
                    // Going to the background and back is what makes the app resend pending posts.
                    DeviceHost.Background();
                    DeviceHost.Foreground();
                    screen = phone.Wait(1);
                    // Polls up to 20 times at 0.5 s for the pending list to empty.
                    for (int i = 0; i < 20 && screen.Contains("Offline crumpets"); i++) screen = phone.Wait(0.5);
                    Assert.DoesNotContain("Offline crumpets", screen);

                    phone.Back();
                    phone.Tap("Storytelling");
                    screen = phone.Tap("Upcoming Posts");
                    Assert.NotNull(Row(screen, "Offline crumpets"));
                }
            }
            finally
            {
                if (server != null) Stop(server);
            }
        }

        static void Stop(Microsoft.AspNetCore.Builder.WebApplication server)
        {
            // An already-cancelled token gives up waiting on open requests, so shutdown doesn't
            // hang; each step is capped at 5 s.
            server.StopAsync(new CancellationToken(true)).Wait(TimeSpan.FromSeconds(5));
            server.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5));
        }

        /// <summary>The details of the user's upcoming post that has a text containing text, by platform.</summary>
        static Dictionary<string, Newtonsoft.Json.Linq.JToken> PostDetails(Store store, string text) =>
            store.FindUser("alice")["posts"].Where(p => (string)p["ptype"] == "Self" && ((string)p["details"]).Contains(text))
                .SelectMany(p => Newtonsoft.Json.Linq.JArray.Parse((string)p["details"])).ToDictionary(d => (string)d["platform"]);

        [Fact]
        public void TextTypedOnTheMasterTabAfterANetworkTabReachesTheLinkedTabs()
        {
            using (var phone = SignedIn())
            {
                phone.Swipe("alicebakes", "left");
                phone.Type(1, "Version A: plum cake on Sunday");
                phone.Tap("alicebakes");
                phone.Tap("white_likeable_logo.png");
                phone.Type(1, "Version B: plum cake AND custard tart on Sunday");
                // Text typed on the master tab after leaving a network tab must be what gets
                // posted.
                Assert.NotNull(Row(Submit(phone), "Version B: plum cake AND custard tart on Sunday"));
            }
        }

        [Fact]
        public void CounterReadsATabsOwnTextAfterAnotherTabIsRemoved()
        {
            using (var phone = SignedIn())
            {
                phone.Swipe("alicebakes", "left");
                phone.Swipe("Alice Liddell", "left");
                phone.Tap("Alice Liddell");
                phone.Type(1, "Plum cake for the LinkedIn crowd, fresh today");
                // Deselecting one network removes its tab. The counter must then follow the master
                // text: 17 is the length of "Short master text".
                phone.Swipe("alicebakes", "right");
                var screen = phone.Type(1, "Short master text");
                Assert.Contains("label: 17", screen);
                Assert.DoesNotContain("error:", screen);
            }
        }

        [Fact]
        public void DraftAndPhotoStayAfterThePhotoPickerAndAnotherTab()
        {
            File.WriteAllBytes(Photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9 });
            using (var phone = SignedIn())
            {
                phone.Swipe("alicebakes", "left");
                phone.Tap("photo_library_icon.png");
                phone.Answer("From Library");
                phone.Pick(Photo);
                phone.Type(1, "Plum cake with a photo");
                phone.Tap("More");
                // Leaving for More and coming back must keep both the draft text and the picked
                // photo.
                var screen = phone.Tap("Storytelling");
                Assert.Contains("editor 1: Plum cake with a photo", screen);
                Assert.Contains("button: x_icon.png", screen);
                Assert.Contains("toast: Post Submitted!", Submit(phone));
            }
        }

        [Fact]
        public void TypingAfterAnotherTabWithANetworkTabSelected()
        {
            using (var phone = SignedIn())
            {
                phone.Swipe("alicebakes", "left");
                phone.Tap("alicebakes");
                phone.Tap("More");
                var main = Application.Current.MainPage;
                // Changes the store while the app is on another tab. Returning must keep the same
                // main page object, which `Assert.Same` checks, and typing must raise no error.
                phone.Store.FindUser("alice")["social_accounts"][0]["last_authed"] = "2026-12-13T10:00:00Z";
                phone.Tap("Storytelling");
                Assert.Same(main, Application.Current.MainPage);
                var screen = phone.Type(1, "Back from More");
                Assert.DoesNotContain("error:", screen);
                Assert.Contains("editor 1: Back from More", screen);
            }
        }

        [Fact]
        public void OverflowTabsKeepOneMoreButtonAndTheirOwnText()
        {
            using (var phone = SignedIn(before: store =>
            {
                // Selects the fourth account and adds a copy of the first one with a new name and
                // platform id, giving five selectable tabs.
                var accounts = (Newtonsoft.Json.Linq.JArray)store.FindUser("alice")["social_accounts"];
                accounts[3]["selected"] = 1;
                accounts[3]["username"] = "Liddell Family";
                var teaRoom = accounts[0].DeepClone();
                teaRoom["username"] = "Alice's Tea Room";
                teaRoom["platform_id"] = "146000000000002";
                accounts.Add(teaRoom);
            }))
            {
                phone.Type(1, "Five network cake");
                phone.Tap("add_account_tab_icon_new.png");
                // Selects all five accounts, which pushes some tabs into the overflow.
                foreach (var tab in new[] { "Alice's Bakery", "alicebakes", "Alice Liddell", "Liddell Family", "Alice's Tea Room" }) phone.Swipe(tab, "left");
                phone.Tap("overflow_active_tab_icon.png");
                phone.Tap("close_circle_button.png");
                phone.Swipe("Alice's Tea Room", "right");
                phone.Tap("add_account_tab_icon_new.png");
                // After closing and reselecting an overflow tab there must be exactly one overflow
                // button.
                Assert.Single(Regex.Matches(phone.Swipe("Alice's Tea Room", "left"), "button: overflow_"));

                phone.Swipe("Alice's Bakery", "right");
                phone.Tap("add_account_tab_icon_new.png");
                Assert.Contains("button: overflow_", phone.Swipe("Alice's Bakery", "left"));
                Submit(phone);

                // The editor puts the fourth and fifth tabs in the overflow; removing a tab keeps
                // each tab's own text.
                phone.Tap("Five network cake");
                phone.Swipe("alicebakes", "right");
                // Editing the posted row: one network is removed, and only the copied account's
                // tab gets new text.
                phone.Tap("Alice's Tea Room");
                phone.Type(1, "Tea room only");
                Submit(phone);
                var details = phone.Store.FindUser("alice")["posts"].Where(p => ((string)p["details"]).Contains("Tea room only"))
                    .SelectMany(p => Newtonsoft.Json.Linq.JArray.Parse((string)p["details"]));
                // `Single` fails if the copied account has no detail entry, or more than one.
                Assert.Equal("Tea room only", (string)details.Single(d => (string)d["platform_name"] == "Alice's Tea Room")["message"]);
            }
        }

        [Fact]
        public void EditedPostKeepsEachNetworksOwnText()
        {
            using (var phone = SignedIn())
            {
                phone.Tap("Mince pies");
                // The background round trip during an edit must not lose each network's own text.
                DeviceHost.Background();
                DeviceHost.Foreground();
                phone.Tap("white_likeable_logo.png");
                Assert.Contains("editor 1: Mince pies are back this weekend! #oxfordfood", phone.Tap("alicebakes"));
                phone.Tap("white_likeable_logo.png");
                phone.Type(1, "Mince pies all week!");
                Submit(phone);
                var details = PostDetails(phone.Store, "Mince pies all week!");
                Assert.Equal("Mince pies all week!", (string)details["Facebook page"]["message"]);
                // Only the master text changed, so the network that had its own text keeps it.
                Assert.Equal("Mince pies are back this weekend! #oxfordfood", (string)details["Twitter"]["message"]);
            }
        }

        [Fact]
        public void PendingPostKeepsEachTabsTextAndItsPhoto()
        {
            File.WriteAllBytes(Photo, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4, 0xFF, 0xD9 });
            var server = ServerHost.Start("http://127.0.0.1:0");
            var url = server.Urls.First();
            try
            {
                using (var phone = SignedIn(serverUrl: url))
                {
                    phone.Swipe("Alice's Bakery", "left");
                    phone.Swipe("alicebakes", "left");
                    phone.Type(1, "Offline plum cake");
                    phone.Tap("alicebakes");
                    phone.Type(1, "Offline plum cake for Twitter");
                    phone.Tap("photo_library_icon.png");
                    phone.Answer("From Library");
                    phone.Pick(Photo);
                    Stop(server);
                    server = null;
                    // The post is saved while the server is down.
                    Assert.Contains("toast: Post Submitted!", Submit(phone));

                    server = ServerHost.Start(url);
                    // The restarted server reseeds a new store, so the check sees only what the
                    // app resent.
                    var store = (Store)server.Services.GetService(typeof(Store));
                    phone.Tap("More");
                    phone.Tap("Pending Offline Posts");
                    // Polls up to 30 times at 0.5 s, about 15 s, for the resent post to reach the
                    // new store.
                    for (int i = 0; i < 30 && PostDetails(store, "Offline plum cake").Count == 0; i++) phone.Wait(0.5);
                    var details = PostDetails(store, "Offline plum cake");
                    Assert.Equal("Offline plum cake", (string)details["Facebook page"]["message"]);
                    Assert.Equal("Offline plum cake for Twitter", (string)details["Twitter"]["message"]);
                    // The offline photo is uploaded when the post is resent, so its URL points at
                    // the uploads route.
                    Assert.StartsWith("https://api.service.example/uploads/", (string)details["Twitter"]["image_url"]);

                    phone.Back();
                    phone.Tap("Storytelling");
                    phone.Tap("Upcoming Posts");
                    Assert.Contains("=== Cancel (StorytellingTab) ===", phone.Tap("Offline plum cake"));
                }
            }
            finally
            {
                if (server != null) Stop(server);
            }
        }

        [Fact]
        public void DeepLinkFillsTheComposerWithTitleAndImage()
        {
            using (var phone = SignedIn())
            {
                phone.Tap("More");
                // The title is percent-encoded and holds an HTML entity; the app must decode both
                // to show "Ginger & spice". The link also switches to the Storytelling tab and
                // attaches the image.
                var screen = phone.Open("torrirex://storytelling?title=Ginger%20%26amp%3B%20spice&imageUrl=https://api.service.example/static/mince-pies.png");
                Assert.Contains("tabs: *Storytelling", screen);
                Assert.Contains("editor 1: Ginger & spice", screen);
                Assert.Contains("button: x_icon.png", screen);
            }
        }

        [Fact]
        public void DraftSurvivesReopeningTheApp()
        {
            var server = ServerHost.Start("http://127.0.0.1:0");
            // A unique data folder per run, so the reopened phone reads only this test's draft.
            var dir = Path.Combine(Path.GetTempPath(), "beldatra-draft-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var phone = SignedIn(dataDir: dir, serverUrl: server.Urls.First()))
                {
                    phone.Type(1, "Draft about crumpets");
                    phone.Type(3, DateTime.Now.Date.AddDays(1).ToString("yyyy-MM-dd"));
                    phone.Type(2, "14:30");
                }
                // The first phone was disposed when its using block ended. This one reuses the
                // data folder and server, and the draft must reappear without typing.
                using (var phone = Phone.Start(dir, server.Urls.First()))
                {
                    var screen = phone.Screen();
                    Assert.Contains("editor 1: Draft about crumpets", screen);
                    Assert.Contains("time 2: 14:30", screen);
                }
            }
            finally
            {
                Stop(server);
                // Runs after the server is stopped; `true` deletes the folder's contents too.
                Directory.Delete(dir, true);
            }
        }
    }
}
