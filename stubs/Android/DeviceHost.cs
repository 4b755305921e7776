// Stand-in for the phone itself (its UI thread, activity manager, window manager, clipboard and
// storage), which this machine lacks. Not an Android API: the device program drives it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Android.App
{
    /// <summary>
    /// The phone's state. The device program sets DataDir/ManifestPath, launches the app, pumps the
    /// UI queue with RunPending, reads what is on screen and answers it.
    /// </summary>
    public static class DeviceHost
    {
        static readonly object gate = new object();
        static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        static readonly List<Activity> activities = new List<Activity>();
        static readonly List<PendingRequest> requests = new List<PendingRequest>();
        static int uiThreadId = -1;
        static string dataDir;
        static Xamarin.Forms.Application application;

        /// <summary>The phone's storage folder (shared preferences, files). Default: ./.device</summary>
        public static string DataDir
        {
            get { return dataDir ?? (dataDir = Path.Combine(Directory.GetCurrentDirectory(), ".device")); }
            set { dataDir = value; }
        }

        /// <summary>The app's AndroidManifest.xml, read by PackageManager.GetPackageInfo.</summary>
        public static string ManifestPath { get; set; }

        /// <summary>The position the GPS reports (Xamarin.Geolocation stand-in).</summary>
        public static double Latitude { get; set; } = 40.7128;
        public static double Longitude { get; set; } = -74.0060;

        /// <summary>The phone's location setting (on by default; Reset turns it back on).</summary>
        public static bool LocationEnabled { get; set; } = true;

        /// <summary>The Forms application loaded by FormsApplicationActivity.LoadApplication.</summary>
        public static Xamarin.Forms.Application Application
        {
            get { return application; }
            internal set { application = value; }
        }

        // ---------------------------------------------------------------- UI thread

        /// <summary>Time of the last Post (the device waits until nothing was posted for a while).</summary>
        public static DateTime LastPost { get; private set; } = DateTime.UtcNow;

        /// <summary>Marks UI work as coming (a timer armed, an animation started) so the device keeps waiting.</summary>
        internal static void Touch() { LastPost = DateTime.UtcNow; }

        /// <summary>Device.StartTimer timers that will fire again, and whether an animation is running.</summary>
        public static int ActiveTimers { get; internal set; }
        public static bool Animating { get; internal set; }

        /// <summary>Number of queued UI work items.</summary>
        public static int PendingCount => queue.Count;

        /// <summary>True on the thread that pumps the UI queue.</summary>
        public static bool IsUiThread => Thread.CurrentThread.ManagedThreadId == uiThreadId;

        /// <summary>Makes the calling thread the phone's UI thread (RunPending does this on first use).</summary>
        public static void BindUiThread()
        {
            uiThreadId = Thread.CurrentThread.ManagedThreadId;
            if (!(SynchronizationContext.Current is UiSynchronizationContext))
                SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
        }

        /// <summary>Queues work for the UI thread (Looper/Handler.Post).</summary>
        public static void Post(Action action)
        {
            if (action == null) return;
            queue.Enqueue(action);
            LastPost = DateTime.UtcNow;
        }

        /// <summary>Runs the UI work queued so far (and what that work queues, up to maxItems).
        /// Returns how many items ran. Exceptions are recorded in Errors and raised as UnhandledException.</summary>
        public static int RunPending(int maxItems = 10000)
        {
            if (uiThreadId == -1 || !IsUiThread) BindUiThread();
            int ran = 0;
            while (ran < maxItems && queue.TryDequeue(out var action))
            {
                ran++;
                RunGuarded(action);
            }
            return ran;
        }

        internal static void RunGuarded(Action action)
        {
            try { action(); }
            catch (Exception ex) { ReportError(ex); }
        }

        /// <summary>Exceptions thrown by UI work (on a phone they would crash the app).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static event Action<Exception> UnhandledException;

        internal static void ReportError(Exception ex)
        {
            lock (gate) Errors.Add(ex);
            UnhandledException?.Invoke(ex);
            Android.Runtime.AndroidEnvironment.Raise(ex);
        }

        // ---------------------------------------------------------------- activities

        /// <summary>The activity stack, bottom first.</summary>
        public static IReadOnlyList<Activity> Activities { get { lock (gate) return activities.ToList(); } }
        public static Activity TopActivity { get { lock (gate) return activities.LastOrDefault(); } }

        /// <summary>Starts the activity marked [Activity(MainLauncher = true)] (searched in appAssembly, or
        /// in every loaded assembly). The launch runs on the UI queue.</summary>
        public static Type LaunchMain(Assembly appAssembly = null)
        {
            var types = appAssembly != null ? SafeTypes(appAssembly) : ActivityTypes();
            var main = types.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) &&
                t.GetCustomAttributes<ActivityAttribute>(false).Any(a => a.MainLauncher));
            if (main == null) throw new InvalidOperationException("No activity has [Activity(MainLauncher = true)]");
            var intent = new Intent(Intent.ActionMain) { ComponentType = main };
            intent.AddCategory(Intent.CategoryLauncher);
            StartActivity(null, intent, -1);
            return main;
        }

        /// <summary>The system opens a URL: deep links go to the activity whose intent filter matches,
        /// web links to the browser (OpenedUrls).</summary>
        public static void OpenUrl(string url)
        {
            StartActivity(null, new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)), -1);
        }

        /// <summary>URLs handed to the browser or another app (Intent ACTION_VIEW nobody in the app handles,
        /// Device.OpenUri).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        internal static void AddOpenedUrl(string url) { lock (gate) OpenedUrls.Add(url); Touch(); }

        /// <summary>Requests made with StartActivityForResult that no activity of the app handles (camera,
        /// photo library...): the device answers them with SetActivityResult.</summary>
        public static IReadOnlyList<PendingRequest> PendingRequests { get { lock (gate) return requests.Where(r => r.Handler == null).ToList(); } }

        /// <summary>Answers the latest (or the given) pending external request: the asking activity gets
        /// OnActivityResult(requestCode, result, data) on the UI queue.</summary>
        public static bool SetActivityResult(Result result, Intent data, PendingRequest request = null)
        {
            lock (gate)
            {
                request = request ?? requests.LastOrDefault(r => r.Handler == null);
                if (request == null) return false;
                requests.Remove(request);
            }
            Post(() =>
            {
                var requester = request.Requester;
                requester.DoRestart();
                requester.DeliverResult(request.RequestCode, result, data);
                if (requester == TopActivity) requester.DoResume();
            });
            return true;
        }

        /// <summary>Answers the pending camera / photo-library request with an image file (Result.Ok and a
        /// file:// Uri as the intent's Data).</summary>
        public static bool PickFile(string path)
        {
            var uri = new System.Uri(Path.GetFullPath(path)).AbsoluteUri;
            return SetActivityResult(Result.Ok, new Intent().SetData(Android.Net.Uri.Parse(uri)));
        }

        /// <summary>Hardware back: cancels a pending camera / gallery request, else the top cancelable dialog,
        /// else it goes to the top activity's OnBackPressed.</summary>
        public static void Back()
        {
            if (PendingRequests.Count > 0) { SetActivityResult(Result.Canceled, null); return; }
            Post(() =>
            {
                if (CancelTopOverlay()) return;
                TopActivity?.OnBackPressed();
            });
        }

        /// <summary>Sends the app to the background (OnPause/OnStop of the top activity) or brings it back.</summary>
        public static void Background() => Post(() => { var a = TopActivity; if (a != null) { a.DoPause(); a.DoStop(); } });
        public static void Foreground() => Post(() => { var a = TopActivity; if (a != null) { a.DoRestart(); a.DoResume(); } });

        internal static void StartActivity(Activity from, Intent intent, int requestCode)
        {
            if (intent == null) throw new ArgumentNullException(nameof(intent));
            Type type = intent.ComponentType ?? ResolveImplicit(intent);
            if (type == null)
            {
                if (requestCode >= 0 && from != null)
                {
                    // Another app (camera, gallery) comes to the front: the asking activity stops.
                    lock (gate) requests.Add(new PendingRequest(from, requestCode, intent, null));
                    LastPost = DateTime.UtcNow;
                    Post(() => { from.DoPause(); from.DoStop(); });
                    return;
                }
                if (intent.Action == Intent.ActionView && intent.Data != null)
                {
                    AddOpenedUrl(intent.Data.ToString());
                    return;
                }
                throw new ActivityNotFoundException("No Activity found to handle " + intent);
            }
            Post(() => Launch(from, type, intent, requestCode));
        }

        static void Launch(Activity from, Type type, Intent intent, int requestCode)
        {
            var previous = TopActivity;
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            if (requestCode >= 0 && from != null)
                lock (gate) requests.Add(new PendingRequest(from, requestCode, intent, activity));
            previous?.DoPause();
            lock (gate) activities.Add(activity);
            activity.DoCreate(null);
            if (activity.IsFinishing) return;
            activity.DoStart();
            activity.DoResume();
            if (previous != null && !IsTransparent(type)) previous.DoStop();
        }

        static bool IsTransparent(Type type) =>
            type.GetCustomAttributes<ActivityAttribute>(false).Any(a => a.Theme != null && a.Theme.Contains("Transparent"));

        internal static void Finish(Activity activity)
        {
            Post(() =>
            {
                bool wasTop;
                lock (gate)
                {
                    if (!activities.Contains(activity)) return;
                    wasTop = activities.LastOrDefault() == activity;
                }
                if (activity.IsResumed) activity.DoPause();
                lock (gate) activities.Remove(activity);
                PendingRequest request;
                lock (gate)
                {
                    request = requests.FirstOrDefault(r => r.Handler == activity);
                    if (request != null) requests.Remove(request);
                }
                var next = TopActivity;
                if (request != null)
                    request.Requester.DeliverResult(request.RequestCode, activity.ResultCode, activity.ResultData);
                if (wasTop && next != null && !next.IsResumed)
                {
                    if (next.IsStopped) next.DoRestart();
                    next.DoResume();
                }
                activity.DoStop();
                activity.DoDestroy();
                foreach (var d in Dialogs.Where(d => d.Owner == activity)) d.Dismiss();
            });
        }

        static Type ResolveImplicit(Intent intent)
        {
            if (intent.Action == null) return null;
            foreach (var type in ActivityTypes())
            {
                foreach (var filter in type.GetCustomAttributes<IntentFilterAttribute>(false))
                {
                    if (filter.Actions == null || !filter.Actions.Contains(intent.Action)) continue;
                    var uri = intent.Data;
                    if (filter.DataScheme != null && (uri == null || !string.Equals(uri.Scheme, filter.DataScheme, StringComparison.OrdinalIgnoreCase))) continue;
                    if (filter.DataHost != null && (uri == null || !string.Equals(uri.Host, filter.DataHost, StringComparison.OrdinalIgnoreCase))) continue;
                    if (filter.DataScheme == null && filter.DataHost == null && uri != null) continue;
                    return type;
                }
            }
            return null;
        }

        static IEnumerable<Type> ActivityTypes() =>
            AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(SafeTypes)
                .Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract);

        static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // ---------------------------------------------------------------- broadcasts, notifications

        static readonly List<KeyValuePair<int, Notification>> notifications = new List<KeyValuePair<int, Notification>>();

        /// <summary>Notifications shown in the status bar, until the user taps them.</summary>
        public static IReadOnlyList<Notification> Notifications { get { lock (gate) return notifications.Select(n => n.Value).ToList(); } }

        internal static void PostNotification(int id, Notification notification)
        {
            lock (gate) { notifications.RemoveAll(n => n.Key == id); notifications.Add(new KeyValuePair<int, Notification>(id, notification)); }
            Touch();
        }

        /// <summary>Delivers a broadcast to the app's receivers whose [IntentFilter] names its action.</summary>
        public static void SendBroadcast(Intent intent)
        {
            var receivers = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(SafeTypes)
                .Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t) && !t.IsAbstract &&
                    t.GetCustomAttributes<IntentFilterAttribute>(false).Any(f => f.Actions != null && f.Actions.Contains(intent.Action)))
                .ToList();
            Post(() => { foreach (var type in receivers) ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Android.Content.AppContext.Instance, intent); });
        }

        /// <summary>The user taps a notification: it goes away and its content intent starts.</summary>
        public static void TapNotification(Notification notification)
        {
            lock (gate) notifications.RemoveAll(n => n.Value == notification);
            if (notification.ContentIntent != null) StartActivity(null, notification.ContentIntent.Intent, -1);
        }

        // ---------------------------------------------------------------- dialogs, alerts, toasts

        static readonly List<object> overlays = new List<object>();

        /// <summary>Everything open over the app, oldest first: Android dialogs (Dialog, AlertDialog,
        /// ProgressDialog), Forms alerts (AlertArguments) and action sheets (ActionSheetArguments).
        /// The last one is on top; Describe prints one, Answer answers the top.</summary>
        public static IReadOnlyList<object> Overlays { get { lock (gate) return overlays.ToList(); } }
        public static object TopOverlay { get { lock (gate) return overlays.LastOrDefault(); } }

        /// <summary>Android dialogs that are showing, oldest first.</summary>
        public static IReadOnlyList<Dialog> Dialogs { get { lock (gate) return overlays.OfType<Dialog>().ToList(); } }

        /// <summary>Toast texts shown so far (the device prints and clears them).</summary>
        public static readonly List<string> Toasts = new List<string>();

        internal static void Open(object overlay) { lock (gate) { if (!overlays.Contains(overlay)) overlays.Add(overlay); } Touch(); }
        internal static void Close(object overlay) { lock (gate) overlays.Remove(overlay); Touch(); }
        internal static void AddToast(string text) { lock (gate) Toasts.Add(text); Touch(); }

        /// <summary>One line for an overlay (line breaks in texts become spaces):
        /// "dialog: Title | Message [Positive] [Neutral] [Negative] text: ..." (text when it holds a text field),
        /// "alert: Title | Message [Accept] [Cancel]", "sheet: Title [Destruction] [Button]... [Cancel]".</summary>
        public static string Describe(object overlay)
        {
            string OneLine(string text) => string.Join(" ", (text ?? "").Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None));
            string Head(string kind, string title, string message) =>
                kind + ": " + OneLine(title) + (string.IsNullOrEmpty(message) ? "" : " | " + OneLine(message));
            string Buttons(IEnumerable<string> labels) => string.Concat(labels.Where(l => l != null).Select(l => " [" + l + "]"));
            switch (overlay)
            {
                case AlertDialog a:
                    return Head("dialog", a.Title, a.Message) + Buttons(a.Buttons.Select(b => b.Label)) +
                        (a.ContentView is Android.Widget.TextView tv ? " text: " + tv.Text : "");
                case Dialog d: return Head("dialog", d.Title, d.Message);
                case AlertArguments a: return Head("alert", a.Title, a.Message) + Buttons(new[] { a.Accept, a.Cancel });
                case ActionSheetArguments s: return Head("sheet", s.Title, null) + Buttons(SheetButtons(s));
                default: return overlay?.ToString();
            }
        }

        static IEnumerable<string> SheetButtons(ActionSheetArguments s)
        {
            if (s.Destruction != null) yield return s.Destruction;
            if (s.Buttons != null) foreach (var b in s.Buttons) if (b != null) yield return b;
            if (s.Cancel != null) yield return s.Cancel;
        }

        /// <summary>Answers the top overlay with the button whose label matches (exact, case-insensitive,
        /// else contains); text fills its text field. The answer runs on the UI queue. Returns false when
        /// nothing is open or no button matches.</summary>
        public static bool Answer(string button, string text = null)
        {
            var top = TopOverlay;
            switch (top)
            {
                case AlertDialog dialog:
                    var b = Match(dialog.Buttons, x => x.Label, button);
                    if (b == null) return false;
                    Post(() =>
                    {
                        if (text != null && dialog.ContentView is Android.Widget.TextView tv) tv.Text = text;
                        dialog.Click(b);
                    });
                    return true;
                case AlertArguments alert:
                    bool? ok = Same(button, alert.Accept) ? true : Same(button, alert.Cancel) ? false
                        : Contains(alert.Accept, button) ? true : Contains(alert.Cancel, button) ? (bool?)false : null;
                    if (ok == null) return false;
                    Close(alert);
                    Post(() => alert.SetResult(ok.Value));
                    return true;
                case ActionSheetArguments sheet:
                    var pick = Match(SheetButtons(sheet).ToList(), x => x, button);
                    if (pick == null) return false;
                    Close(sheet);
                    Post(() => sheet.SetResult(pick));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Back on the top overlay: a cancelable dialog is cancelled, an alert answers false, an
        /// action sheet answers null. Returns false when nothing took it.</summary>
        static bool CancelTopOverlay()
        {
            switch (TopOverlay)
            {
                case Dialog d: if (d.Cancelable) d.Cancel(); return true;
                case AlertArguments a: Close(a); a.SetResult(false); return true;
                case ActionSheetArguments s: Close(s); s.SetResult(null); return true;
                default: return false;
            }
        }

        static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        static bool Contains(string label, string part) => label != null && part != null && label.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        static T Match<T>(IEnumerable<T> items, Func<T, string> label, string wanted) where T : class =>
            items.FirstOrDefault(i => Same(label(i), wanted)) ?? items.FirstOrDefault(i => Contains(label(i), wanted));

        // ---------------------------------------------------------------- touches

        /// <summary>A long press: the long-click listener; when there is none, a touch held for 600 ms.</summary>
        public static bool LongPress(Android.Views.View view)
        {
            if (view.PerformLongClick()) return true;
            long t = Environment.TickCount64;
            bool taken = view.DispatchTouchEvent(Touch(t, t, Android.Views.MotionEventActions.Down, 540, 960));
            return view.DispatchTouchEvent(Touch(t, t + 600, Android.Views.MotionEventActions.Up, 540, 960)) || taken;
        }

        /// <summary>A swipe (left, right, up or down) across a native view: down, two moves and up over
        /// 120 ms and 600 px, as a finger fling. Returns whether the view took it.</summary>
        public static bool Swipe(Android.Views.View view, string direction)
        {
            float dx = 0, dy = 0;
            switch ((direction ?? "").ToLowerInvariant())
            {
                case "left": dx = -600; break;
                case "right": dx = 600; break;
                case "up": dy = -600; break;
                case "down": dy = 600; break;
                default: throw new ArgumentException("direction is left, right, up or down", nameof(direction));
            }
            long t = Environment.TickCount64;
            bool taken = false;
            for (int i = 0; i <= 3; i++)
            {
                var action = i == 0 ? Android.Views.MotionEventActions.Down : i == 3 ? Android.Views.MotionEventActions.Up : Android.Views.MotionEventActions.Move;
                taken |= view.DispatchTouchEvent(Touch(t, t + 40 * i, action, 540 + dx * i / 3, 960 + dy * i / 3));
            }
            return taken;
        }

        static Android.Views.MotionEvent Touch(long down, long time, Android.Views.MotionEventActions action, float x, float y) =>
            Android.Views.MotionEvent.Obtain(down, time, action, x, y, Android.Views.MetaKeyStates.None);

        // ---------------------------------------------------------------- clipboard, package

        /// <summary>Whether the activity's progress spinner shows (SetProgressBarIndeterminateVisibility).</summary>
        public static bool NetworkBusy { get; internal set; }

        /// <summary>Text on the phone's clipboard (ClipboardManager.PrimaryClip); each copy is kept in Copies too.</summary>
        public static string Clipboard { get => clipboard; set { lock (gate) { clipboard = value; if (value != null) Copies.Add(value); } Touch(); } }
        static string clipboard;

        /// <summary>Texts copied to the clipboard so far (the device prints and clears them).</summary>
        public static readonly List<string> Copies = new List<string>();

        internal static Android.Content.PM.PackageInfo ReadManifest()
        {
            var info = new Android.Content.PM.PackageInfo { PackageName = DefaultPackageName, VersionName = "1.0", VersionCode = 1 };
            var path = ManifestPath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return info;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var root = XDocument.Load(path).Root;
            info.PackageName = (string)root.Attribute("package") ?? info.PackageName;
            info.VersionName = (string)root.Attribute(android + "versionName") ?? info.VersionName;
            if (int.TryParse((string)root.Attribute(android + "versionCode"), out var code)) info.VersionCode = code;
            return info;
        }

        internal const string DefaultPackageName = "com.beldatra.mobileplatform.android";

        /// <summary>Raised by Reset, so stand-ins that cache the phone's state (Parse's current user) forget it.</summary>
        public static event Action Resetting;

        /// <summary>Counts Resets: Device.StartTimer timers armed before a Reset stop instead of firing.</summary>
        internal static int Generation { get; private set; }

        /// <summary>Forgets every activity, dialog, alert, queued item and timer (between test runs).</summary>
        public static void Reset()
        {
            Generation++;
            while (queue.TryDequeue(out _)) { }
            lock (gate)
            {
                activities.Clear(); overlays.Clear(); requests.Clear(); notifications.Clear();
                Toasts.Clear(); OpenedUrls.Clear(); Errors.Clear(); Copies.Clear();
            }
            application = null;
            Clipboard = null;
            LocationEnabled = true;
            NetworkBusy = false;
            Resetting?.Invoke();
        }
    }

    /// <summary>A StartActivityForResult request: who asked, with which code and intent, and the activity
    /// of the app that handles it (null when it went outside the app, e.g. to the camera).</summary>
    public sealed class PendingRequest
    {
        public Activity Requester { get; }
        public int RequestCode { get; }
        public Intent Intent { get; }
        public Activity Handler { get; }
        internal PendingRequest(Activity requester, int requestCode, Intent intent, Activity handler)
        { Requester = requester; RequestCode = requestCode; Intent = intent; Handler = handler; }
        public override string ToString() => "request " + RequestCode + ": " + Intent;
    }

    /// <summary>The UI thread's synchronization context: await continuations go back to the UI queue,
    /// as on the phone's main looper.</summary>
    public sealed class UiSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => DeviceHost.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (DeviceHost.IsUiThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                DeviceHost.Post(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
