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
        static readonly List<Dialog> dialogs = new List<Dialog>();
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

        /// <summary>The Forms application loaded by FormsApplicationActivity.LoadApplication.</summary>
        public static Xamarin.Forms.Application Application
        {
            get { return application; }
            internal set { application = value; }
        }

        // ---------------------------------------------------------------- UI thread

        /// <summary>Time of the last Post (the device waits until nothing was posted for a while).</summary>
        public static DateTime LastPost { get; private set; } = DateTime.UtcNow;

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
                var dialog = TopDialog;
                if (dialog != null) { if (dialog.Cancelable) dialog.Cancel(); return; }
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
                    lock (gate) OpenedUrls.Add(intent.Data.ToString());
                    LastPost = DateTime.UtcNow;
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

        // ---------------------------------------------------------------- dialogs, alerts, toasts

        /// <summary>Android dialogs (AlertDialog, ProgressDialog) that are showing, oldest first.</summary>
        public static IReadOnlyList<Dialog> Dialogs { get { lock (gate) return dialogs.ToList(); } }
        public static Dialog TopDialog { get { lock (gate) return dialogs.LastOrDefault(); } }

        internal static void ShowDialog(Dialog d) { lock (gate) { if (!dialogs.Contains(d)) dialogs.Add(d); } LastPost = DateTime.UtcNow; }
        internal static void HideDialog(Dialog d) { lock (gate) dialogs.Remove(d); LastPost = DateTime.UtcNow; }

        /// <summary>Forms alerts (Page.DisplayAlert) waiting for an answer, oldest first.</summary>
        public static readonly List<AlertArguments> Alerts = new List<AlertArguments>();
        /// <summary>Forms action sheets (Page.DisplayActionSheet) waiting for an answer, oldest first.</summary>
        public static readonly List<ActionSheetArguments> ActionSheets = new List<ActionSheetArguments>();
        /// <summary>Forms prompts (Page.DisplayPromptAsync) waiting for an answer, oldest first.</summary>
        public static readonly List<PromptArguments> Prompts = new List<PromptArguments>();

        /// <summary>Toast texts shown so far (the device prints and clears them).</summary>
        public static readonly List<string> Toasts = new List<string>();

        /// <summary>One line describing a dialog: "dialog: Title | Message [Positive] [Neutral] [Negative]"
        /// followed by " text: ..." when it holds a text field.</summary>
        public static string Describe(Dialog d)
        {
            var s = "dialog: " + (d.Title ?? "") + (string.IsNullOrEmpty(d.Message) ? "" : " | " + d.Message);
            if (d is AlertDialog a)
            {
                foreach (var b in a.Buttons) s += " [" + b.Label + "]";
                if (a.ContentView is Android.Widget.TextView tv) s += " text: " + tv.Text;
            }
            return s;
        }

        /// <summary>Answers the newest open thing (Android dialog, then Forms prompt, action sheet, alert) with
        /// the button whose label matches (exact, case-insensitive, else contains). text fills its text field.
        /// Returns false when nothing matches.</summary>
        public static bool Answer(string button, string text = null)
        {
            return AnswerDialog(button, text) || AnswerPrompt(button, text) || AnswerActionSheet(button) || AnswerAlert(button);
        }

        /// <summary>Answers the top Android dialog: sets its EditText to text (if given), runs the button's
        /// handler and dismisses it (on the UI queue).</summary>
        public static bool AnswerDialog(string button, string text = null)
        {
            if (!(TopDialog is AlertDialog dialog)) return false;
            var b = Match(dialog.Buttons, x => x.Label, button);
            if (b == null) return false;
            Post(() =>
            {
                if (text != null && dialog.ContentView is Android.Widget.TextView tv) tv.Text = text;
                dialog.Click(b);
            });
            return true;
        }

        public static bool AnswerAlert(string button)
        {
            AlertArguments alert;
            lock (gate) alert = Alerts.LastOrDefault();
            if (alert == null) return false;
            bool? result = Same(button, alert.Accept) ? true : Same(button, alert.Cancel) ? false
                : Contains(alert.Accept, button) ? true : Contains(alert.Cancel, button) ? (bool?)false : null;
            if (result == null) return false;
            lock (gate) Alerts.Remove(alert);
            Post(() => alert.SetResult(result.Value));
            return true;
        }

        public static bool AnswerActionSheet(string button)
        {
            ActionSheetArguments sheet;
            lock (gate) sheet = ActionSheets.LastOrDefault();
            if (sheet == null) return false;
            var all = new List<string>();
            if (sheet.Destruction != null) all.Add(sheet.Destruction);
            if (sheet.Buttons != null) all.AddRange(sheet.Buttons.Where(x => x != null));
            if (sheet.Cancel != null) all.Add(sheet.Cancel);
            var pick = Match(all, x => x, button);
            if (pick == null) return false;
            lock (gate) ActionSheets.Remove(sheet);
            Post(() => sheet.SetResult(pick));
            return true;
        }

        public static bool AnswerPrompt(string button, string text)
        {
            PromptArguments prompt;
            lock (gate) prompt = Prompts.LastOrDefault();
            if (prompt == null) return false;
            bool accept;
            if (Same(button, prompt.Accept) || Contains(prompt.Accept, button)) accept = true;
            else if (Same(button, prompt.Cancel) || Contains(prompt.Cancel, button)) accept = false;
            else return false;
            lock (gate) Prompts.Remove(prompt);
            Post(() => prompt.SetResult(accept ? (text ?? prompt.InitialValue ?? "") : null));
            return true;
        }

        internal static void AddAlert(AlertArguments a) { lock (gate) Alerts.Add(a); LastPost = DateTime.UtcNow; }
        internal static void AddActionSheet(ActionSheetArguments a) { lock (gate) ActionSheets.Add(a); LastPost = DateTime.UtcNow; }
        internal static void AddPrompt(PromptArguments a) { lock (gate) Prompts.Add(a); LastPost = DateTime.UtcNow; }
        internal static void AddToast(string text) { lock (gate) Toasts.Add(text); LastPost = DateTime.UtcNow; }
        internal static void AddOpenedUrl(string url) { lock (gate) OpenedUrls.Add(url); LastPost = DateTime.UtcNow; }

        static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        static bool Contains(string label, string part) => label != null && part != null && label.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        static T Match<T>(IEnumerable<T> items, Func<T, string> label, string wanted) where T : class =>
            items.FirstOrDefault(i => Same(label(i), wanted)) ?? items.FirstOrDefault(i => Contains(label(i), wanted));

        // ---------------------------------------------------------------- clipboard, package

        /// <summary>Whether the activity's progress spinner shows (SetProgressBarIndeterminateVisibility).</summary>
        public static bool NetworkBusy { get; internal set; }

        /// <summary>Text on the phone's clipboard (ClipboardManager.PrimaryClip).</summary>
        public static string Clipboard { get; set; }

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

        /// <summary>Forgets every activity, dialog, alert and queued item (between test runs).</summary>
        public static void Reset()
        {
            while (queue.TryDequeue(out _)) { }
            lock (gate)
            {
                activities.Clear(); dialogs.Clear(); requests.Clear();
                Alerts.Clear(); ActionSheets.Clear(); Prompts.Clear(); Toasts.Clear(); OpenedUrls.Clear(); Errors.Clear();
            }
            application = null;
            Clipboard = null;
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
