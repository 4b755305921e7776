/*
 * Drives pushes, a crash posted to the UI queue and two pages pushed by hand through the phone
 * harness. It checks both the screen and the server store. SignedIn asserts only on the tab name,
 * without polling. Its data directory and server address let the crash test keep the app's files
 * and server across restarts.
 */
using System.IO;
using System.Linq;
using Android.App;
using BeldaTra.Device;
using BeldaTra.Pages;
using BeldaTra.Server;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BeldaTra.Tests
{
    /// <summary>Pushes and their deep links, the crash report, and the pages MoreTab builds but does not show.</summary>
    public class NotificationTests
    {
        static Phone SignedIn(string dataDir = null, string serverUrl = null)
        {
            var phone = Phone.Start(dataDir, serverUrl);
            phone.Type(1, "alice");
            phone.Type(2, "wonderland1");
            Assert.Contains("(StorytellingTab)", phone.Tap("Sign In"));
            return phone;
        }

        [Fact]
        public void PushOpensItsScreenAndIsRecorded()
        {
            using (var phone = SignedIn())
            {
                phone.Tap("Ideas");
                phone.Tap("Ideas");
                // A type 3 push opens the Ideas list both when Ideas is already open and from
                // Storytelling.
                Assert.Contains("list row 1: Holiday baking trends for 2026", phone.Run("notify type=3 src=news_digest"));
                phone.Tap("Ideas");
                phone.Tap("Storytelling");
                Assert.Contains("list row 1: Holiday baking trends for 2026", phone.Run("notify type=3 src=news_digest"));
                Assert.Contains("(ListeningTab)", phone.Run("notify type=6 src=weekly_digest"));
                Assert.Contains("web: https://hub.example/alices-bakery?", phone.Run("notify type=4 src=hub_nudge"));

                // Every opened push adds an event naming its src, in order, so the four pushes
                // above give four events.
                var clicks = ((Newtonsoft.Json.Linq.JArray)phone.Store.Users.First(u => (string)u["username"] == "alice")["events"]).Select(e => (string)e["notification"]);
                Assert.Equal(new[] { "news_digest", "news_digest", "weekly_digest", "hub_nudge" }, clicks);
            }
        }

        [Fact]
        public void NoPushArrivesOncePushesAreTurnedOff()
        {
            using (var phone = SignedIn())
            {
                Assert.Contains("(SettingsTab)", phone.Run("notify type=8 src=settings_nudge"));
                // Turned on, then off: pushes are turned off.
                Assert.Contains("switch: Enabled on", phone.Tap("Disabled off"));
                Assert.Contains("switch: Disabled off", phone.Tap("Enabled on"));

                var screen = phone.Run("notify type=6 src=weekly_digest");
                Assert.Contains("no notification arrived", screen);
                Assert.Contains("(SettingsTab)", screen);
            }
        }

        [Fact]
        public void CrashedRunIsReportedOnceOnTheNextStart()
        {
            var server = ServerHost.Start("http://127.0.0.1:0");
            var data = Path.Combine(Path.GetTempPath(), "beldatra-crash-" + System.Guid.NewGuid().ToString("N"));
            try
            {
                var store = server.Services.GetRequiredService<Store>();
                // Counts stored crash reports, giving 0 when the parse section or its
                // DispatchReports list doesn't exist yet.
                int Reports() => (store.Root["parse"]?["DispatchReports"] as JArray)?.Count ?? 0;
                var url = server.Urls.First();

                using (var phone = SignedIn(data, url))
                {
                    // The exception is thrown on the device's UI queue; the half-second wait lets
                    // it run before the phone is disposed.
                    DeviceHost.Post(() => throw new System.InvalidOperationException("test crash"));
                    phone.Wait(0.5);
                }
                Assert.Equal(0, Reports());

                // Each restart reuses the same data directory and server. The first restart sends
                // the saved crash, the second finds nothing left to send.
                using (var phone = Phone.Start(data, url)) phone.Wait(2);
                Assert.Equal(1, Reports());

                using (var phone = Phone.Start(data, url)) phone.Wait(2);
                Assert.Equal(1, Reports());
            }
            finally
            {
                server.StopAsync().Wait();
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void ResourcesAndInboxShowTheServersData()
        {
            using (var phone = SignedIn())
            {
                // Posted to the UI queue so the push runs there, then read after a one-second wait
                // for the server's data.
                DeviceHost.Post(() => App.RootNavigationPage.PushAsync(new ResourcesPage(App.MasterTab)));
                var screen = phone.Wait(1);
                Assert.Contains("Getting started", screen);

                DeviceHost.Post(() => App.RootNavigationPage.PushAsync(new InboxPage()));
                screen = phone.Wait(1);
                Assert.Contains("The Mad Hatter", screen);
                Assert.Contains("Dinah Cat", screen);
            }
        }
    }
}
