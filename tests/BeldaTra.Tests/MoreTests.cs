/*
 * Drives the signed-in More tab through a scripted Phone and checks the text dump the phone
 * returns after each action. SignIn starts a phone and can first change the user's plan in the
 * phone's store. It waits for the Storytelling tab and then opens More, so most tests begin on
 * that tab. Until polls in half-second waits wherever a screen may trail its action. Tests that
 * must read server data after the app saves it start their own ServerHost on a free local port and
 * stop it in finally. Others change phone.Store directly, under its Sync lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using BeldaTra.Device;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>The More tab: the hub site, social accounts, settings, saved accounts, feedback and
    /// the developer panel, each run on the phone against the server stand-in.</summary>
    public class MoreTests
    {
        /// <summary>
        /// The hub address as the Hub Site row opens it, including the query flags. Tests compare
        /// the web line against it and append &amp;img_upload to reach the upload sheet from the
        /// same page.
        /// </summary>
        const string HubPage = "https://hub.example/alices-bakery?isapp=true&isandroid=true";

        /// <summary>
        /// Typing starts only after plan, when given, is written to subscription_type, so the app
        /// reads the new plan at sign-in. serverUrl goes unchanged to Phone.Start. The test fails
        /// here if the Storytelling tab never shows within Until's polling.
        /// </summary>
        static Phone SignIn(string user = "alice", string password = "wonderland1", string serverUrl = null, string plan = null)
        {
            var phone = Phone.Start(serverUrl: serverUrl);
            if (plan != null) phone.Store.FindUser(user)["subscription_type"] = plan;
            phone.Type(1, user);
            phone.Type(2, password);
            Assert.Contains("(StorytellingTab) ===", Until(phone, phone.Tap("Sign In"), "(StorytellingTab) ==="));
            phone.Tap("More");
            return phone;
        }

        /// <summary>The screen once it shows text: bcrypt hashing before a sign-in check keeps the
        /// phone busy off the UI thread for a while on a slow machine.</summary>
        static string Until(Phone phone, string screen, string text)
        {
            // The screen passed in is checked first, so no wait happens when the action already
            // showed the text. After at most 30 waits of 0.5 s, about 15 s, the last screen is
            // returned whether or not it matches, and callers assert on it themselves.
            for (int i = 0; i < 30 && !screen.Contains(text); i++) screen = phone.Wait(0.5);
            return screen;
        }

        /// <summary>
        /// Writes the embedded base64 bytes to one fixed temp path with a .png name and returns the
        /// path for phone.Pick. Each call overwrites the same file.
        /// </summary>
        static string Image()
        {
            var file = Path.Combine(Path.GetTempPath(), "beldatra-more-test.png");
            File.WriteAllBytes(file, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
            return file;
        }

        [Fact]
        public void HubSiteShowsTheSiteWithTheIntroOnce()
        {
            using (var phone = SignIn())
            {
                var screen = phone.Tap("Hub Site");
                Assert.Contains("web: " + HubPage, screen);
                Assert.False(DeviceHost.NetworkBusy);
                Assert.Contains("Curiouser and curiouser cakes", screen);
                Assert.Contains("alert: Likeable Hub Site |", screen);
                phone.Answer("OK");
                phone.Back();
                Assert.DoesNotContain("alert:", phone.Tap("Hub Site"));
            }
        }

        [Fact]
        public void HubSiteNotSetUpForBob()
        {
            using (var phone = SignIn("bob", "builder22"))
                Assert.Contains("alert: Likeable Hub Site Not Setup |", phone.Tap("Hub Site"));
        }

        [Fact]
        public void HubLinkIsCopiedOpenedAndPosted()
        {
            using (var phone = SignIn())
            {
                phone.Tap("Hub Site");
                phone.Answer("OK");
                Assert.Contains("sheet: https://hub.example/alices-bakery [Create a Post]", phone.Tap("export"));
                phone.Answer("Copy Link to Page");
                Assert.Equal("https://hub.example/alices-bakery", DeviceHost.Clipboard);
                phone.Tap("export");
                Assert.Contains("browser: https://hub.example/alices-bakery", phone.Answer("Open in Browser"));
                // A page address with no query is shared as it is.
                phone.Go("https://hub.example/alices-bakery");
                Assert.Contains("sheet: https://hub.example/alices-bakery [Create a Post]", phone.Tap("export"));
                var screen = phone.Answer("Create a Post");
                Assert.Contains("(StorytellingTab) ===", screen);
                Assert.Contains("editor 1: Check out our awesome Likeable Hub mobile site https://hub.example/alices-bakery. Let us know what you think!", screen);
            }
        }

        [Fact]
        public void HubImageUploadFromTheHubPage()
        {
            using (var phone = SignIn())
            {
                phone.Tap("Hub Site");
                phone.Answer("OK");
                Assert.Contains("sheet: Upload Image [From Camera] [From Library]", phone.Go(HubPage + "&img_upload=small_image"));
                Assert.Contains("request: photo library", phone.Answer("From Library"));
                var screen = phone.Pick(Image());
                Assert.Contains("web: " + HubPage, screen);
                Assert.Matches(@"Logo: https://api\.service\.example/uploads/\S+ \(change", screen);
                Assert.Contains("Cover: https://api.service.example/static/alice-big.png", screen);
            }
        }
    
        [Fact]
        public void HubSettingsAddOnsAndImagesSavedFromTheNotificationPage()
        {
            // Port 0 lets the server bind any free port; Urls.First() gives the bound address to
            // the phone.
            var server = BeldaTra.Server.ServerHost.Start("http://127.0.0.1:0");
            try
            {
                using (var phone = SignIn(serverUrl: server.Urls.First()))
                {
                    Assert.Contains("editor 3: Curiouser and curiouser cakes", phone.Run("notify type=5"));
                    phone.Answer("OK");
                    phone.Tap("Manage Add-Ons");
                    Assert.Contains("sheet: Which type of Add-On do you want to create? [Menu] [Coupon]", phone.Tap("Create an Add-On"));
                    Assert.Contains("label: Menu", phone.Answer("Menu"));
                    Assert.Contains("alert: Remove Add-On? | Would you like to remove the Reviews add-on?", phone.Tap("Remove"));
                    // With Menu added and Reviews removed, the counter shows 1 of the plan's 2
                    // add-ons.
                    Assert.Contains("You are currently using 1 of your total 2 Add-Ons.", phone.Answer("Yes"));
                    phone.Tap("Edit");
                    phone.Type(1, "https://alicesbakery.example/menu");
                    phone.Tap("Close");
                    phone.Answer("Yes");
                    phone.Back();
                    phone.Tap("Manage Images");
                    phone.Tap("Change");
                    phone.Answer("From Library");
                    phone.Pick(Image());
                    phone.Back();
                    phone.Type(3, "Cakes for every tea party");
                    // Closing with unsaved byline and image changes asks before leaving; Save
                    // Changes then leaves the settings page.
                    Assert.Contains("alert: Save Changes?", phone.Tap("Close"));
                    Assert.DoesNotContain("(HubSettingsPage)", phone.Answer("Save Changes"));
                    // The Store service of this server instance holds what the phone's calls
                    // wrote.
                    var store = (BeldaTra.Server.Store)server.Services.GetService(typeof(BeldaTra.Server.Store));
                    var site = store.FindUser("alice")["site"];
                    Assert.Equal("Cakes for every tea party", (string)site["byline"]);
                    Assert.StartsWith("https://api.service.example/uploads/", (string)site["big_image"]);
                    // Keyed by add-on name; ToDictionary throws on a repeated key, so each name
                    // must appear once in the stored list.
                    var addons = site["addons"].ToDictionary(x => (string)x["addon-name"]);
                    Assert.False((bool)addons["Reviews"]["addon-state"]);
                    Assert.True((bool)addons["Menu"]["addon-state"]);
                    Assert.Equal("https://alicesbakery.example/menu", (string)addons["Menu"]["editable"][0]["default_value"]);
                }
            }
            finally { server.StopAsync().Wait(); }
        }

        /// <summary>An add-on's edit page closed without saving, unchanged or with its change
        /// declined, keeps the add-on, and another can still be created.</summary>
        [Fact]
        public void AddOnClosedWithoutSavingIsKept()
        {
            using (var phone = SignIn())
            {
                // The push's page may load after the screen returns, so the test polls for the
                // intro alert before answering it.
                Until(phone, phone.Notify("type=5"), "alert: Likeable Hub Site |");
                phone.Answer("OK");
                phone.Tap("Manage Add-Ons");
                // Three ways out of the edit page follow: Close with nothing changed, the back
                // key, and Close with a change answered No. Each returns to the list with Reviews
                // still there.
                phone.Tap("Edit");
                Assert.Contains("label: Reviews", phone.Tap("Close"));
                phone.Tap("Edit");
                Assert.Contains("label: Reviews", phone.Back());
                phone.Tap("Edit");
                phone.Type(1, "Kind words");
                phone.Tap("Close");
                Assert.Contains("label: Reviews", phone.Answer("No"));
                // The add-on sheet dismissed with the back key creates nothing.
                phone.Tap("Create an Add-On");
                Assert.DoesNotContain("error:", phone.Back());
                phone.Tap("Create an Add-On");
                var screen = phone.Answer("Menu");
                Assert.Contains("label: Menu", screen);
                Assert.Contains("label: Reviews", screen);
            }
        }

        [Fact]
        public void ConnectingAnAccountAddsItHereAndInTheComposer()
        {
            using (var phone = SignIn())
            {
                phone.Tap("Connect Social Accounts");
                var screen = phone.Tap("Add a LinkedIn Account");
                // Groups[1] is the \w+ session code between s= and &as=company in the shown
                // address.
                var code = Regex.Match(screen, @"connect\?s=(\w+)&as=company").Groups[1].Value;
                Assert.Contains("Name the account", phone.Go("https://connecthost.example/connect?s=" + code + "&as=company&name=NAME"));
                screen = phone.Go("https://connecthost.example/connect?s=" + code + "&as=company&name=Alice Cakes Ltd");
                Assert.Contains("(ConnectSocialAccounts) ===", screen);
                Assert.Contains("cell: Alice Cakes Ltd", screen);
                phone.Back();
                // The new account also appears as a posting button in the composer.
                Assert.Contains("button: Alice Cakes Ltd", phone.Tap("Storytelling"));
            }
        }

        [Fact]
        public void TappingAnAccountOpensItsProfile()
        {
            using (var phone = SignIn())
            {
                phone.Tap("Connect Social Accounts");
                var screen = phone.Tap("alicebakes");
                Assert.Contains("(ViewAccountPage) ===", screen);
                Assert.Contains("web: https://twitter.com/alicebakes", screen);
            }
        }

        [Fact]
        public void AccountSwitchTurnsPostingOffAndAFailureRevertsIt()
        {
            var server = BeldaTra.Server.ServerHost.Start("http://127.0.0.1:0");
            try
            {
                using (var phone = SignIn(serverUrl: server.Urls.First()))
                {
                    phone.Tap("Connect Social Accounts");
                    // Tap labels name a switch by its account and its current state, so the same
                    // switch is tapped as "on" here and "off" later.
                    Assert.Contains("switch: alicebakes off", phone.Tap("alicebakes on"));
                    phone.Back();
                    Assert.DoesNotContain("button: alicebakes", phone.Tap("Storytelling"));
                    phone.Tap("More");
                    phone.Tap("Connect Social Accounts");
                    // The account is removed elsewhere meanwhile: turning it back on fails.
                    var store = (BeldaTra.Server.Store)server.Services.GetService(typeof(BeldaTra.Server.Store));
                    // Holding Store.Sync keeps this removal from running while other code that
                    // takes the same lock touches the store.
                    lock (store.Sync)
                        store.FindUser("alice")["social_accounts"].First(a => (string)a["username"] == "alicebakes").Remove();
                    var screen = phone.Tap("alicebakes off");
                    Assert.Contains("alert: Failed to Activate that Social Account.", screen);
                    Assert.Contains("switch: alicebakes off", screen);
                }
            }
            finally { server.StopAsync().Wait(); }
        }

        [Fact]
        public void LongPressRemovesAnAccount()
        {
            using (var phone = SignIn())
            {
                phone.Tap("Connect Social Accounts");
                Assert.Contains("alert: Remove Account | Do you want to remove this Twitter account?", phone.LongPress("alicebakes"));
                var screen = phone.Answer("Yes");
                Assert.DoesNotContain("cell: alicebakes", screen);
                Assert.Contains("cell: Add a Twitter Account", screen);
            }
        }

        [Fact]
        public void ReverbSwitchesForLinkedInAndNotOnTheFreePlan()
        {
            using (var phone = SignIn(plan: "pro"))
            {
                phone.Tap("Connect Social Accounts");
                // Reopening the page after turning reverb on must show no switch left in the
                // disabled state.
                Assert.Contains("switch: Reverb Enabled on", phone.Tap("Reverb Disabled off"));
                phone.Back();
                var screen = phone.Tap("Connect Social Accounts");
                Assert.DoesNotContain("Reverb Disabled", screen);
                // The account is removed elsewhere meanwhile: turning reverb off fails once and the switch stays on.
                lock (phone.Store.Sync)
                    phone.Store.FindUser("alice")["social_accounts"].First(a => (string)a["platform"] == "LinkedIn profile").Remove();
                // "#2" picks the second switch with that label. Until waits because the failure
                // alert follows the server's answer.
                screen = Until(phone, phone.Tap("Reverb Enabled on #2"), "alert: Unable to");
                // Matches counts every occurrence on the screen, so Single proves the failure is
                // reported once, not once per retry.
                Assert.Single(Regex.Matches(screen, "alert: Unable to Disable Reverb"));
                Assert.DoesNotContain("Reverb Disabled", phone.Answer("OK"));
            }
            using (var phone = SignIn("bob", "builder22"))
                Assert.DoesNotContain("Reverb", phone.Tap("Connect Social Accounts"));
        }

        [Fact]
        public void SettingsLocationPushAndFeedback()
        {
            using (var phone = SignIn())
            {
                // LocationEnabled is a static on DeviceHost, so the value set here stays for later
                // code on the same host until something sets it again.
                DeviceHost.LocationEnabled = false;
                var screen = phone.Tap("Settings");
                Assert.Contains("switch: Use my GPS Location off", screen);
                Assert.Contains("switch: Use my GPS Location off", phone.Tap("Use my GPS Location off"));
                // Push notifications, never set on this phone, turn on at the first switch-on.
                Assert.Contains("switch: Enabled on", phone.Tap("Disabled off"));
                phone.Tap("Questions or Comments?");
                Assert.Contains("alert: Empty Message", phone.Tap("Submit"));
                phone.Answer("OK");
                phone.Type(1, "Could the hub show our opening hours in bold?");
                Assert.Contains("(SettingsTab) ===", phone.Tap("Submit"));
            }
        }

        /// <summary>Feedback names the phone's Parse installation.</summary>
        [Fact]
        public void FeedbackNamesThePhonesInstallation()
        {
            using (var phone = SignIn())
            {
                phone.Tap("Settings");
                phone.Tap("Questions or Comments?");
                phone.Type(1, "Could the hub show our opening hours in bold?");
                phone.Tap("Submit");
                var parse = phone.Store.Root["parse"];
                // Only the first installation row and the first feedback row are compared, which
                // relies on this phone's rows being first in both lists.
                Assert.Equal((string)parse["_Installation"][0]["objectId"], (string)parse["AppFeedback"][0]["installation"]["objectId"]);
            }
        }

        [Fact]
        public void SavedAccountsAddRefuseDuplicateDeleteAndSwitch()
        {
            using (var phone = SignIn(plan: "pro"))
            {
                phone.Store.FindUser("bob")["subscription_type"] = "pro";
                phone.Tap("Settings");
                phone.Tap("Switch Account");
                // Two rounds with the same credentials: the first save lists bob, the second shows
                // the duplicate alert. That alert is answered below and the form cancelled.
                for (int i = 0; i < 2; i++)
                {
                    phone.Tap("Add Likeable Hub Account");
                    phone.Type(1, "bob");
                    phone.Type(2, "builder22");
                    var expected = i == 0 ? "cell: bob" : "alert: Account Already Added";
                    Assert.Contains(expected, Until(phone, phone.Tap("Save"), expected));
                }
                phone.Answer("OK");
                phone.Tap("Cancel");
                // A username inside a stored one (alice) is still a new account.
                var ali = phone.Store.FindUser("bob").DeepClone();
                ali["username"] = "ali";
                lock (phone.Store.Sync) phone.Store.Users.Add(ali);
                phone.Tap("Add Likeable Hub Account");
                phone.Type(1, "ali");
                phone.Type(2, "builder22");
                // The trailing newline stops the match from passing on the alice cell, since "ali"
                // is also the start of "alice".
                Assert.Contains("cell: ali\n", Until(phone, phone.Tap("Save"), "cell: ali\n"));
                Assert.Contains("sheet: Switch Account? [Switch to bob]", phone.Tap("bob"));
                // The switch signs in as bob, which takes a while, so the test waits for bob's
                // account button, bobbuilds, on the Storytelling tab.
                var after = Until(phone, phone.Answer("Switch to bob"), "button: bobbuilds");
                Assert.Contains("(StorytellingTab) ===", after);
                Assert.Contains("button: bobbuilds", after);
                phone.Tap("More");
                phone.Tap("Settings");
                // The account switched away from, alice, is now listed as a saved account.
                Assert.Contains("cell: alice\n", phone.Tap("Switch Account"));
                phone.LongPress("alice");
                // Long-pressing alice and answering Continue removes that cell from the list.
                Assert.DoesNotContain("cell: alice\n", phone.Answer("Continue"));
            }
        }

        [Fact]
        public void DeveloperPanelShowsTheDispatchLog()
        {
            using (var phone = Phone.Start())
            {
                // The seventh tap is the one that asks to enter development mode.
                for (int i = 0; i < 7; i++) phone.Tap("login_logo.png");
                phone.Answer("Yes");
                phone.Type(1, "bob");
                phone.Type(2, "builder22");
                Until(phone, phone.Tap("Sign In"), "(StorytellingTab) ===");
                phone.Tap("More");
                phone.Tap("Developer");
                var screen = phone.Tap("View Dispatch Log");
                Assert.Contains("(DispatchViewer) ===", screen);
                Assert.Contains("INFO: [Called by BeldaTra.Core.API] New API Instance Created.", screen);
            }
        }
    }
}
