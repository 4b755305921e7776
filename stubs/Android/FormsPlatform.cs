// Stand-in for the Xamarin.Forms Android platform (Xamarin.Forms.Platform.Android: Forms.Init,
// FormsApplicationActivity, the ExportRenderer registrations), which the Xamarin.Forms package
// ships only for real Android. Only what the app calls; the UI thread is DeviceHost's queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        static readonly object subscriber = new object();

        public static bool IsInitialized { get; private set; }

        /// <summary>The activity that called Init.</summary>
        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized) return;
            if (!DeviceHost.IsUiThread) DeviceHost.BindUiThread();

            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            // The idiom is always Phone in this stub, whereas Xamarin.Forms on Android sets Tablet
            // when the device's smallest screen width is at least 600 dp.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });

            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) => DeviceHost.Open(args));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) => DeviceHost.Open(args));
            IsInitialized = true;
        }
    }

    /// <summary>Hosts a Forms Application: start/sleep/resume follow the activity's lifecycle as on
    /// Xamarin.Forms Android (start at the first OnStart, sleep at OnStop, resume at the next OnStart).</summary>
    public class FormsApplicationActivity : Activity
    {
        Application application;
        bool started, stopped, paused;

        protected void LoadApplication(Application application)
        {
            if (!Forms.IsInitialized) throw new InvalidOperationException("Call Forms.Init() before LoadApplication()");
            if (application == null) throw new ArgumentNullException(nameof(application));
            var old = this.application;
            this.application = application;
            Application.SetCurrentApplication(application);
            DeviceHost.Application = application;
            PageLifecycle.Attach(old, application);
            if (started) application.SendStart();
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null) return;
            if (!started) { started = true; application.SendStart(); }
            else if (stopped) { stopped = false; application.SendResume(); }
        }

        /// <summary>As on the AppCompat platform, the shown page gets Appearing again when the activity
        /// resumes (back from the camera or gallery, or from the background); it had no Disappearing.</summary>
        protected override void OnResume()
        {
            base.OnResume();
            if (application != null && paused) PageLifecycle.Reappear(application);
            paused = false;
        }

        protected override void OnPause()
        {
            base.OnPause();
            paused = true;
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (application == null) return;
            stopped = true;
            application.SendSleep();
        }

        /// <summary>Back goes to the top modal page, else the main page (a NavigationPage pops); when
        /// nothing handles it the activity finishes.</summary>
        public override void OnBackPressed()
        {
            var main = application?.MainPage;
            if (main != null)
            {
                var modals = main.Navigation.ModalStack;
                if (modals.Count > 0)
                {
                    if (!modals[modals.Count - 1].SendBackButtonPressed()) main.Navigation.PopModalAsync();
                    return;
                }
                if (main.SendBackButtonPressed()) return;
            }
            base.OnBackPressed();
        }
    }

    /// <summary>Sends Appearing/Disappearing as the Android platform does when pages are shown:
    /// the main page, pushed and popped modal pages, NavigationPage push/pop and tab switches.</summary>
    static class PageLifecycle
    {
        static readonly HashSet<Element> hooked = new HashSet<Element>();

        internal static void Attach(Application old, Application app)
        {
            if (old != null && old != app)
            {
                old.PropertyChanging -= AppPropertyChanging;
                old.PropertyChanged -= AppPropertyChanged;
                old.ModalPushing -= ModalPushing; old.ModalPushed -= ModalPushed;
                old.ModalPopping -= ModalPopping; old.ModalPopped -= ModalPopped;
                old.DescendantAdded -= DescendantAdded;
                Top(old)?.SendDisappearing();
            }
            if (old == app) return;
            app.PropertyChanging += AppPropertyChanging;
            app.PropertyChanged += AppPropertyChanged;
            app.ModalPushing += ModalPushing; app.ModalPushed += ModalPushed;
            app.ModalPopping += ModalPopping; app.ModalPopped += ModalPopped;
            app.DescendantAdded += DescendantAdded;
            NewNavigationModel(app);
            DeviceHost.Post(() => { if (DeviceHost.Application == app && app.MainPage != null) Show(Top(app)); });
        }

        static void NewNavigationModel(Application app)
        {
            if (typeof(Application).GetProperty("NavigationProxy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetValue(app) is NavigationProxy proxy)
                proxy.Inner = new ModalModel();
        }

        /// <summary>The platform's navigation model: the modal pages over the main page.</summary>
        sealed class ModalModel : INavigation
        {
            readonly List<Page> modals = new List<Page>();
            public IReadOnlyList<Page> ModalStack => modals.AsReadOnly();
            public IReadOnlyList<Page> NavigationStack => new List<Page>();
            public Task PushModalAsync(Page page) => PushModalAsync(page, true);
            public Task PushModalAsync(Page page, bool animated) { modals.Add(page); return Task.CompletedTask; }
            public Task<Page> PopModalAsync() => PopModalAsync(true);
            public Task<Page> PopModalAsync(bool animated)
            {
                var page = modals[modals.Count - 1];
                modals.RemoveAt(modals.Count - 1);
                return Task.FromResult(page);
            }
            static InvalidOperationException Global() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            public void InsertPageBefore(Page page, Page before) => throw Global();
            public Task<Page> PopAsync() => throw Global();
            public Task<Page> PopAsync(bool animated) => throw Global();
            public Task PopToRootAsync() => throw Global();
            public Task PopToRootAsync(bool animated) => throw Global();
            public Task PushAsync(Page page) => throw Global();
            public Task PushAsync(Page page, bool animated) => throw Global();
            public void RemovePage(Page page) => throw Global();
        }

        static Page Top(Application app)
        {
            var main = app.MainPage;
            if (main == null) return null;
            var modals = main.Navigation.ModalStack;
            return modals.Count > 0 ? modals[modals.Count - 1] : main;
        }

        static readonly FieldInfo hasAppeared = typeof(Page).GetField("_hasAppeared", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>The shown page and the pages it shows appear again (Forms sends Appearing only to a
        /// page that has not appeared, so that mark is cleared first).</summary>
        internal static void Reappear(Application app)
        {
            for (var page = Top(app); page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
                hasAppeared.SetValue(page, false);
            Top(app)?.SendAppearing();
        }

        /// <summary>The page gets a "renderer": its elements are platform-enabled (alerts can show,
        /// layout runs), it is laid out on the screen, and it appears.</summary>
        static void Show(Page page)
        {
            Enable(page);
            foreach (var e in page.Descendants()) Enable(e);
            var screen = Device.Info.ScaledScreenSize;
            page.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
            page.SendAppearing();
        }

        static void Enable(Element element)
        {
            Hook(element);
            if (element is VisualElement v && !v.IsPlatformEnabled) v.IsPlatformEnabled = true;
        }

        static void AppPropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage)) ((Application)sender).MainPage?.SendDisappearing();
        }

        static void AppPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var app = (Application)sender;
            // As the Android platform does in SetPage, a new main page gets a new navigation model:
            // the modal pages shown over the old one are gone.
            if (e.PropertyName == nameof(Application.MainPage)) NewNavigationModel(app);
            if (e.PropertyName == nameof(Application.MainPage) && app.MainPage != null)
                DeviceHost.Post(() => { if (app.MainPage != null && Top(app) == app.MainPage) Show(app.MainPage); });
        }

        static void ModalPushing(object sender, ModalPushingEventArgs e) => Top((Application)sender)?.SendDisappearing();
        static void ModalPushed(object sender, ModalPushedEventArgs e) => Show(e.Modal);
        static void ModalPopping(object sender, ModalPoppingEventArgs e) => e.Modal.SendDisappearing();
        static void ModalPopped(object sender, ModalPoppedEventArgs e) => Top((Application)sender)?.SendAppearing();

        static void DescendantAdded(object sender, ElementEventArgs e) => Enable(e.Element);

        static void Hook(Element element)
        {
            if (!(element is NavigationPage) && !(element is MultiPage<Page>)) return;
            lock (hooked) if (!hooked.Add(element)) return;
            if (element is NavigationPage nav)
            {
                Page shown = nav.CurrentPage;
                nav.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != nameof(NavigationPage.CurrentPage) || nav.CurrentPage == shown) return;
                    var previous = shown;
                    shown = nav.CurrentPage;
                    if (!IsShowing(nav)) return;
                    previous?.SendDisappearing();
                    shown?.SendAppearing();
                };
            }
            else
            {
                var tabs = (MultiPage<Page>)element;
                Page shown = tabs.CurrentPage;
                tabs.CurrentPageChanged += (s, e) =>
                {
                    if (tabs.CurrentPage == shown) return;
                    var previous = shown;
                    shown = tabs.CurrentPage;
                    if (!IsShowing(tabs)) return;
                    previous?.SendDisappearing();
                    shown?.SendAppearing();
                };
            }
        }

        /// <summary>Whether the page is on screen: it is (inside) the top page and every container above
        /// it shows it.</summary>
        static bool IsShowing(Page page)
        {
            var app = DeviceHost.Application;
            if (app == null) return false;
            Element e = page;
            while (e != null)
            {
                if (e.Parent is IPageContainer<Page> container && container.CurrentPage != e) return false;
                if (e.Parent is Application) return e == Top(app);
                e = e.Parent;
            }
            return false;
        }
    }

    sealed class AndroidPlatformServices : IPlatformServices
    {
        static readonly HashSet<Timer> timers = new HashSet<Timer>();

        // A reset phone keeps no timers: they stop instead of firing into the next run.
        static AndroidPlatformServices() => DeviceHost.Resetting += () =>
        {
            lock (timers) { foreach (var t in timers) t.Dispose(); timers.Clear(); DeviceHost.ActiveTimers = 0; }
        };

        public bool IsInvokeRequired => !DeviceHost.IsUiThread;
        /// <summary>
        /// Always Light in this stub, whereas Xamarin.Forms on Android reads the night-mode flag of
        /// the current configuration.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => DeviceHost.Post(action);

        public Ticker CreateTicker() => new UiTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 20;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        /// <summary>
        /// Every view measures 0 by 0 in this stub, whereas on Android the size comes from
        /// measuring the view's native renderer.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        /// <summary>Downloads through WebRequest (which the device points at its server).</summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => Task.Run(() =>
        {
            // Xamarin.Forms on Android fetches with HttpClient, passes the token to the request
            // and yields null for a failed status. This stub checks the token only before the task
            // starts, and an error status makes GetResponse throw.
            var request = WebRequest.Create(uri);
            using (var response = request.GetResponse())
            using (var body = response.GetResponseStream())
            {
                var copy = new MemoryStream();
                body.CopyTo(copy);
                copy.Position = 0;
                return (Stream)copy;
            }
        }, cancellationToken);

        /// <summary>The app's isolated storage (UriImageSource keeps its image cache there): a folder in
        /// the phone's storage.</summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage(Path.Combine(DeviceHost.DataDir, "isolated"));

        /// <summary>As on Android: an ACTION_VIEW intent (a deep link or the browser).</summary>
        public void OpenUriAction(Uri uri) => DeviceHost.OpenUrl(uri.OriginalString);

        public void QuitApplication() { foreach (var a in DeviceHost.Activities) a.Finish(); }

        /// <summary>Runs callback on the UI queue after interval, again and again while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            int generation = DeviceHost.Generation;
            timer = new Timer(_ => DeviceHost.Post(() =>
            {
                if (generation != DeviceHost.Generation) return;
                bool again = false;
                try { again = callback(); }
                finally
                {
                    if (again) { DeviceHost.Touch(); timer.Change(interval, Timeout.InfiniteTimeSpan); }
                    else { lock (timers) { timers.Remove(timer); DeviceHost.ActiveTimers = timers.Count; } timer.Dispose(); }
                }
            }), null, Timeout.Infinite, Timeout.Infinite);
            lock (timers) { timers.Add(timer); DeviceHost.ActiveTimers = timers.Count; }
            DeviceHost.Touch();
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }

    sealed class FolderStorage : IIsolatedStorageFile
    {
        readonly string root;
        public FolderStorage(string root) { this.root = root; Directory.CreateDirectory(root); }
        string Full(string path) => Path.Combine(root, path);
        public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    /// <summary>Animation ticker: a tick every 16 ms on the UI queue while animations run.</summary>
    sealed class UiTicker : Ticker
    {
        Timer timer;
        int queued;

        protected override void EnableTimer()
        {
            timer?.Dispose();
            DeviceHost.Animating = true;
            DeviceHost.Touch();
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref queued, 1) == 1) return;
                DeviceHost.Post(() => { queued = 0; SendSignals(-1); });
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            DeviceHost.Animating = false;
            timer?.Dispose();
            timer = null;
        }
    }

    sealed class AndroidDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// Screen size and orientation are fixed here: portrait, 1080 by 1920 pixels at factor 3,
        /// so 360 by 640 units. On Android they come from the display metrics and change when the
        /// device rotates.
        /// </summary>
        public AndroidDeviceInfo() { CurrentOrientation = DeviceOrientation.Portrait; }
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    sealed class SystemResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// The font sizes are fixed in this stub, whereas Xamarin.Forms on Android builds these
        /// styles from the text appearances of the activity's theme.
        /// </summary>
        public IResourceDictionary GetSystemResources()
        {
            var dictionary = new ResourceDictionary();
            dictionary[Device.Styles.TitleStyleKey] = TextStyle(24);
            dictionary[Device.Styles.SubtitleStyleKey] = TextStyle(16);
            dictionary[Device.Styles.BodyStyleKey] = TextStyle(16);
            dictionary[Device.Styles.CaptionStyleKey] = TextStyle(12);
            dictionary[Device.Styles.ListItemTextStyleKey] = TextStyle(16);
            dictionary[Device.Styles.ListItemDetailTextStyleKey] = TextStyle(14);
            return dictionary;
        }

        static Style TextStyle(double size) => new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            if (self.IsDefault) return global::Android.Graphics.Color.Black;
            return new global::Android.Graphics.Color((int)(255 * self.R), (int)(255 * self.G), (int)(255 * self.B), (int)(255 * self.A));
        }

    }
}
