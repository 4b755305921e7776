// Stand-in for the phone (a console program that runs the app): Phone is the phone the device
// program and the tests drive. It starts the server (unless one is named), points the network at
// it, launches the app's MainLauncher activity, lets the UI thread settle after each command and
// returns the screen as text (the format and command words of /work/shared/DESIGN.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace BeldaTra.Device
{
    /// <summary>The phone with the app on it. Its methods run on the calling thread, which becomes
    /// the phone's UI thread; DeviceHost and Forms are static, so one Phone at a time.</summary>
    public sealed class Phone : IDisposable
    {
        static readonly TimeSpan Quiet = TimeSpan.FromSeconds(0.5), Longest = TimeSpan.FromSeconds(15);

        readonly ScreenReader reader = new ScreenReader();
        WebApplication server;
        string tempDir;
        SynchronizationContext previousContext;
        Screen shown;
        VisualElement focused;

        Phone() { }

        /// <summary>The server the phone's network reaches.</summary>
        public string ServerUrl { get; private set; }

        /// <summary>The data of the server the phone started (null when it uses another one).</summary>
        public BeldaTra.Server.Store Store => server?.Services.GetService(typeof(BeldaTra.Server.Store)) as BeldaTra.Server.Store;

        /// <summary>The phone's storage folder.</summary>
        public string DataDir { get; private set; }

        /// <summary>Starts the phone: storage in dataDir (a fresh temporary folder when null), the server
        /// at serverUrl (when null, one is started in this process on a free port), then the app.</summary>
        public static Phone Start(string dataDir = null, string serverUrl = null)
        {
            var phone = new Phone();
            try { phone.Boot(dataDir, serverUrl); }
            catch { phone.Dispose(); throw; }
            return phone;
        }

        void Boot(string dataDir, string serverUrl)
        {
            DeviceHost.Reset();
            Application.Current = null;
            App.TopPage = null; // a new process: no page of the last run is on top
            ForgetDependencyInstances();
            previousContext = SynchronizationContext.Current;
            if (dataDir == null) dataDir = tempDir = Path.Combine(Path.GetTempPath(), "beldatra-phone-" + Guid.NewGuid().ToString("N"));
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            if (serverUrl == null)
            {
                server = BeldaTra.Server.ServerHost.Start("http://127.0.0.1:0");
                serverUrl = server.Urls.First();
            }
            ServerUrl = serverUrl;
            Network.Use(serverUrl);
            DeviceHost.DataDir = DataDir;
            DeviceHost.ManifestPath = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            DeviceHost.BindUiThread();
            DeviceHost.LaunchMain(typeof(App).Assembly);
            Settle();
        }

        /// <summary>The screen as it is now.</summary>
        public string Screen()
        {
            reader.ForgetPages();
            DeviceHost.RunPending();
            return Show(null);
        }

        /// <summary>Taps the first button, toolbar item, tab, list row, cell, image or label (with a tap
        /// gesture) whose text is TEXT, else contains it ("TEXT #N": the Nth); a switch flips (a switch
        /// row's switch by the text after "switch:").</summary>
        public string Tap(string text) => Act(() =>
        {
            var target = Find(text, t => t.Tap != null);
            if (target == null) return Missing("nothing to tap matching \"" + text + "\"");
            DeviceHost.Post(target.Tap);
            return null;
        });

        /// <summary>Sets input N: an entry's, editor's or search bar's text, a date picker's date
        /// (yyyy-MM-dd), a time picker's time (HH:mm).</summary>
        public string Type(int n, string text) => Act(() =>
        {
            var input = shown.Inputs.ElementAtOrDefault(n - 1);
            switch (input)
            {
                case InputView view:
                    DeviceHost.Post(() => { Focus(view); view.Text = text; });
                    return null;
                case EntryCell cell:
                    DeviceHost.Post(() => cell.Text = text);
                    return null;
                case DatePicker picker:
                    if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return "a date is yyyy-MM-dd";
                    DeviceHost.Post(() => { Focus(picker); picker.Date = date; Unfocus(picker); });
                    return null;
                case TimePicker picker:
                    if (!TimeSpan.TryParseExact(text, new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out var time)) return "a time is HH:mm";
                    DeviceHost.Post(() => { Focus(picker); picker.Time = time; Unfocus(picker); });
                    return null;
                default:
                    return "no input " + n;
            }
        });

        /// <summary>Sends input N's Completed (an entry or editor; the keyboard closes) or a search
        /// bar's search.</summary>
        public string Enter(int n) => Act(() =>
        {
            switch (shown.Inputs.ElementAtOrDefault(n - 1))
            {
                case Entry entry:
                    DeviceHost.Post(() => { Unfocus(entry); ((IEntryController)entry).SendCompleted(); });
                    return null;
                case Editor editor:
                    DeviceHost.Post(() => { Unfocus(editor); editor.SendCompleted(); });
                    return null;
                case SearchBar search:
                    DeviceHost.Post(() => ((ISearchBarController)search).OnSearchButtonPressed());
                    return null;
                case EntryCell cell:
                    DeviceHost.Post(() => ((IEntryCellController)cell).SendCompleted());
                    return null;
                default:
                    return "no entry, editor or search bar " + n;
            }
        });

        /// <summary>A long press on the first element or row whose text matches ("TEXT #N": the Nth),
        /// through its renderer.</summary>
        public string LongPress(string text) => Touch(text, "long press", view => DeviceHost.LongPress(view));

        /// <summary>A swipe (left, right, up, down) across the first element or row whose text matches
        /// ("TEXT #N": the Nth).</summary>
        public string Swipe(string text, string direction)
        {
            var dir = (direction ?? "").ToLowerInvariant();
            if (dir != "left" && dir != "right" && dir != "up" && dir != "down") return Act(() => "swipe left, right, up or down");
            return Act(() =>
            {
                var target = Find(text, t => t.View != null);
                if (target == null) return Missing("nothing matching \"" + text + "\"");
                // A list takes a vertical drag over its rows from them (as Android's AbsListView intercepts it) and scrolls.
                bool scroll = target.Scroll != null && (dir == "up" || dir == "down");
                var view = scroll ? null : target.View();
                if (!scroll && view == null) return "\"" + target.Label + "\" has no renderer to take a swipe";
                DeviceHost.Post(() => { if (scroll) target.Scroll(dir); else DeviceHost.Swipe(view, dir); });
                return null;
            });
        }

        string Touch(string text, string what, Action<global::Android.Views.View> touch) => Act(() =>
        {
            var target = Find(text, t => t.View != null);
            if (target == null) return Missing("nothing matching \"" + text + "\"");
            var view = target.View();
            if (view == null) return "\"" + target.Label + "\" has no renderer to take a " + what;
            DeviceHost.Post(() => touch(view));
            return null;
        });

        /// <summary>Answers the open alert, action sheet or Android dialog with the button;
        /// text fills its text field.</summary>
        public string Answer(string button, string text = null) => Act(() =>
            DeviceHost.Answer(button, text) ? null : DeviceHost.TopOverlay == null ? "nothing to answer" : "no button \"" + button + "\"");

        /// <summary>Answers the open camera / photo-library request with an image file.</summary>
        public string Pick(string file) => Act(() =>
            !File.Exists(file) ? "no file " + file : DeviceHost.PickFile(file) ? null : "no camera or photo library request is open");

        /// <summary>The system opens a URL (a deep link, else the browser).</summary>
        public string Open(string url) => Act(() => { DeviceHost.OpenUrl(url); return null; });

        /// <summary>The web view on the screen navigates to url, as a tap on a link in its page.</summary>
        public string Go(string url) => Act(() =>
        {
            var web = shown.WebViews.Select(w => Platform.GetRenderer(w) as WebViewRenderer).FirstOrDefault(r => r != null);
            if (web == null) return "no web view on the screen";
            DeviceHost.Post(() => web.Navigate(url));
            return null;
        });

        /// <summary>A push notification with that payload (KEY=VALUE pairs) reaches the phone.
        /// The Parse push service sends it to this phone's installation unless pushes are off there;
        /// the app's receiver shows a notification, and the user taps it.</summary>
        public string Notify(params string[] payload) => Act(() =>
        {
            var data = new JObject();
            foreach (var pair in payload)
            {
                var kv = pair.Split(new[] { '=' }, 2);
                data[kv[0]] = kv.Length > 1 ? kv[1] : string.Empty;
            }
            var push = new JObject { ["where"] = new JObject { ["installationId"] = (string)Parse.ParseInstallation.CurrentInstallation["installationId"] }, ["data"] = data };
            string answer;
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                answer = web.UploadString("https://api.parse.com/1/push", push.ToString());
            }
            if ((int)JObject.Parse(answer)["delivered"] == 0) return "no notification arrived (pushes are off)";
            var intent = new global::Android.Content.Intent("com.parse.push.intent.RECEIVE");
            intent.PutExtra("com.parse.Data", data.ToString());
            DeviceHost.SendBroadcast(intent);
            DeviceHost.RunPending();
            var notification = DeviceHost.Notifications.LastOrDefault();
            if (notification == null) return "the app showed no notification";
            DeviceHost.TapNotification(notification);
            return null;
        });

        /// <summary>Hardware back.</summary>
        public string Back() => Act(() => { DeviceHost.Back(); return null; });

        /// <summary>Lets time pass while the UI thread runs.</summary>
        public string Wait(double seconds) => Act(() => { Pump(TimeSpan.FromSeconds(seconds)); return null; });

        /// <summary>Runs one command line of the device program (tap, type, enter, longpress, swipe,
        /// answer, pick, open, go, notify, back, wait, screen) and returns the screen.</summary>
        public string Run(string line)
        {
            line = (line ?? "").Trim();
            var space = line.IndexOf(' ');
            var word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            var parts = rest.Split(new[] { ' ' }, 2);
            int.TryParse(parts[0], out var n);
            switch (word)
            {
                case "tap": return Tap(rest);
                case "type": return Type(n, parts.Length > 1 ? parts[1] : "");
                case "enter": return Enter(n);
                case "longpress": return LongPress(rest);
                case "swipe":
                    var last = rest.LastIndexOf(' ');
                    return last < 0 ? Swipe(rest, null) : Swipe(rest.Substring(0, last).Trim(), rest.Substring(last + 1));
                case "answer":
                    var button = AnswerButton(rest);
                    var text = rest.Substring(button.Length).Trim();
                    return Answer(button, text.Length > 0 ? text : null);
                case "pick": return Pick(rest);
                case "open": return Open(rest);
                case "go": return Go(rest);
                case "notify": return Notify(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                case "back": return Back();
                case "wait": return Wait(double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1);
                case "screen": return Screen();
                default: return Act(() => "unknown command \"" + word + "\"");
            }
        }

        /// <summary>The longest run of leading words that names a button of the open overlay exactly
        /// (the rest is the text), else the first word.</summary>
        static string AnswerButton(string rest)
        {
            var top = DeviceHost.TopOverlay;
            var labels = top == null ? new List<string>() : Regex.Matches(DeviceHost.Describe(top), @"\[([^\]]*)\]").Select(m => m.Groups[1].Value.Trim()).ToList();
            var words = rest.Split(' ');
            for (int k = words.Length; k > 0; k--)
            {
                var candidate = string.Join(" ", words.Take(k));
                if (labels.Any(l => string.Equals(l, candidate, StringComparison.OrdinalIgnoreCase))) return candidate;
            }
            return words[0];
        }

        /// <summary>Stops the server, forgets the phone's state and deletes its temporary storage.</summary>
        public void Dispose()
        {
            // The phone's idle keep-alive connections would hold a graceful stop: stop at once.
            try { server?.StopAsync(new CancellationToken(true)).Wait(TimeSpan.FromSeconds(5)); server?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(5)); }
            catch (Exception) { }
            server = null;
            DeviceHost.Reset();
            Application.Current = null;
            SynchronizationContext.SetSynchronizationContext(previousContext);
            if (tempDir != null) try { Directory.Delete(tempDir, true); } catch (Exception) { }
        }

        // ------------------------------------------------------------ settling and showing

        /// <summary>Reads the screen, runs the command (it returns a problem or null), lets the UI
        /// settle and returns the new screen.</summary>
        string Act(Func<string> command)
        {
            DeviceHost.RunPending();
            reader.ForgetPages();
            shown = reader.Read();
            string problem;
            try { problem = command(); }
            catch (Exception e) { problem = ScreenReader.Message(e); }
            Settle();
            return Show(problem);
        }

        /// <summary>Runs the UI queue until nothing was queued, run or sent over the network for 0.5 s
        /// and no animation runs. While Device.StartTimer timers are armed (the app polls with them), it
        /// goes on a timer tick (1.1 s) at a time for as long as that changes the screen. At most 15 s.</summary>
        void Settle()
        {
            var start = DateTime.UtcNow;
            Quieten(start);
            while (DeviceHost.ActiveTimers > 0 && DateTime.UtcNow - start < Longest)
            {
                var before = reader.Read().Text.ToString();
                Pump(TimeSpan.FromSeconds(1.1));
                if (DeviceHost.PendingCount == 0 && Network.InFlight == 0 && reader.Read().Text.ToString() == before) return;
                Quieten(start);
            }
        }

        void Quieten(DateTime start)
        {
            var lastRun = DateTime.UtcNow;
            while (DateTime.UtcNow - start < Longest)
            {
                if (DeviceHost.RunPending() > 0) lastRun = DateTime.UtcNow;
                var last = new[] { lastRun, DeviceHost.LastPost, Network.LastChange }.Max();
                if (DeviceHost.PendingCount == 0 && Network.InFlight == 0 && !DeviceHost.Animating && DateTime.UtcNow - last >= Quiet) return;
                Thread.Sleep(10);
            }
        }

        static void Pump(TimeSpan time)
        {
            var until = DateTime.UtcNow + time;
            while (DateTime.UtcNow < until)
            {
                DeviceHost.RunPending();
                Thread.Sleep(10);
            }
        }

        /// <summary>The screen text. Showing an element creates its renderer, which may queue work: the
        /// device lets that settle and reads again. Then toasts, opened URLs, clipboard copies and the
        /// first error since the last screen (each shown once), and the command's problem.</summary>
        string Show(string problem)
        {
            for (int i = 0; i < 3; i++)
            {
                shown = reader.Read();
                if (DeviceHost.PendingCount == 0) break;
                Settle();
            }
            var text = shown.Text;
            foreach (var toast in DeviceHost.Toasts.ToList()) text.AppendLine("toast: " + toast);
            DeviceHost.Toasts.Clear();
            foreach (var url in DeviceHost.OpenedUrls.ToList()) text.AppendLine("browser: " + url);
            DeviceHost.OpenedUrls.Clear();
            foreach (var copy in DeviceHost.Copies.ToList()) text.AppendLine("clipboard: " + copy);
            DeviceHost.Copies.Clear();
            var errors = DeviceHost.Errors.Select(ScreenReader.Message).Concat(reader.Problems).ToList();
            DeviceHost.Errors.Clear();
            reader.Problems.Clear();
            if (errors.Count > 0) text.AppendLine("error: " + errors[0]);
            if (problem != null) text.AppendLine("error: " + problem);
            return text.ToString();
        }

        /// <summary>The target whose text is TEXT, else the first that contains it; "TEXT #N" takes the
        /// Nth of them in screen order. None while an alert, action sheet or dialog is open over
        /// the page.</summary>
        Target Find(string text, Func<Target, bool> usable)
        {
            text = (text ?? "").Trim();
            var nth = Regex.Match(text, @"^(.*\S)\s+#(\d{1,6})$");
            int n = nth.Success ? int.Parse(nth.Groups[2].Value) : 1;
            if (nth.Success) text = nth.Groups[1].Value;
            if (DeviceHost.TopOverlay != null || text.Length == 0) return null;
            var targets = shown.Targets.Where(usable).ToList();
            var same = targets.Where(t => string.Equals(t.Label.Trim(), text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (same.Count == 0) same = targets.Where(t => t.Label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            return same.ElementAtOrDefault(n - 1);
        }

        static string Missing(string problem) =>
            DeviceHost.TopOverlay != null ? problem + " (an alert or dialog is open: answer it or go back)" : problem;

        /// <summary>The finger on an input focuses it (and takes focus from the one before).</summary>
        void Focus(VisualElement element)
        {
            if (focused != null && focused != element) Unfocus(focused);
            focused = element;
            if (!element.IsFocused) ((IElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
        }

        void Unfocus(VisualElement element)
        {
            if (focused == element) focused = null;
            if (element.IsFocused) ((IElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
        }

        /// <summary>DependencyService keeps one instance per implementation for the process; a new
        /// phone gets new ones (the app's pages of an earlier phone stay subscribed to the old ones).</summary>
        static void ForgetDependencyInstances()
        {
            var map = typeof(DependencyService).GetField("DependencyImplementations", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as IDictionary;
            if (map == null) return;
            lock (map)
                foreach (var data in map.Values)
                    data?.GetType().GetProperty("GlobalInstance")?.SetValue(data, null);
        }
    }
}
