// Stand-in for Android's Android.Content (the phone's OS, which this machine lacks): Context,
// Intent, the clipboard, shared preferences and the package manager; only what the app calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.OS;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ClipboardService = "clipboard";
        public const string InputMethodService = "input_method";
        public const string NotificationService = "notification";

        public virtual Context ApplicationContext => AppContext.Instance;
        public Android.Content.PM.PackageManager PackageManager => Android.Content.PM.PackageManager.Instance;
        public string PackageName => DeviceHost.ReadManifest().PackageName;
        public Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;
        public Java.IO.File FilesDir => Dir("files");

        public virtual void StartActivity(Intent intent) => DeviceHost.StartActivity(null, intent, -1);
        /// <summary>
        /// Always true here, whereas Android's stopService returns false when no matching service
        /// was running.
        /// </summary>
        public virtual bool StopService(Intent service) => true;

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case ClipboardService: return new ClipboardManager();
                case InputMethodService: return new Android.Views.InputMethods.InputMethodManager();
                case NotificationService: return new NotificationManager();
                default: return null;
            }
        }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => new SharedPreferences(name);

        static Java.IO.File Dir(string name)
        {
            var dir = new Java.IO.File(Path.Combine(DeviceHost.DataDir, name));
            dir.Mkdirs();
            return dir;
        }
    }

    public class ContextWrapper : Context { }

    /// <summary>The application's context (Context.ApplicationContext).</summary>
    sealed class AppContext : ContextWrapper
    {
        internal static readonly AppContext Instance = new AppContext();
        public override Context ApplicationContext => this;
    }

    public enum FileCreationMode { Private = 0 }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message) { }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionPick = "android.intent.action.PICK";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";

        readonly List<string> categories = new List<string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { ComponentType = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public Bundle Extras { get; private set; }
        public ICollection<string> Categories => categories;
        internal Type ComponentType { get; set; }

        public Intent AddCategory(string category) { categories.Add(category); return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }

        public Intent PutExtra(string name, string value) { Bundle().Put(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { Bundle().Put(name, value); return this; }
        public string GetStringExtra(string name) => Extras?.GetString(name);

        Bundle Bundle() => Extras ?? (Extras = new Bundle());

        public override string ToString() =>
            "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") + (Type != null ? "typ=" + Type + " " : "") +
            (ComponentType != null ? "cmp=" + ComponentType.FullName + " " : "") + "}";
    }

    public class ClipData : Java.Lang.Object
    {
        public sealed class Item
        {
            internal Item(string text, Android.Net.Uri uri) { Text = text; Uri = uri; }
            public string Text { get; }
            public Android.Net.Uri Uri { get; }
            internal string Shown => Text ?? Uri?.ToString();
        }

        readonly Item item;
        ClipData(string label, Item item) { Label = label; this.item = item; }
        public string Label { get; }
        public int ItemCount => 1;
        /// <summary>
        /// The index is ignored and ItemCount is fixed at 1, whereas Android's ClipData throws for
        /// an index past its items.
        /// </summary>
        public Item GetItemAt(int index) => item;
        public static ClipData NewPlainText(string label, string text) => new ClipData(label, new Item(text, null));
        public static ClipData NewRawUri(string label, Android.Net.Uri uri) => new ClipData(label, new Item(null, uri));
    }

    /// <summary>The phone's clipboard; what the clip shows (its text or URI) is DeviceHost.Clipboard.</summary>
    public class ClipboardManager : Java.Lang.Object
    {
        static ClipData clip;

        public ClipData PrimaryClip
        {
            get
            {
                if (DeviceHost.Clipboard == null) return null;
                return clip != null && clip.GetItemAt(0).Shown == DeviceHost.Clipboard ? clip : ClipData.NewPlainText("", DeviceHost.Clipboard);
            }
            set { clip = value; DeviceHost.Clipboard = value?.GetItemAt(0).Shown; }
        }
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        float GetFloat(string key, float defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutFloat(string key, float value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        ISharedPreferencesEditor Clear();
        bool Commit();
    }

    /// <summary>Shared preferences kept as DataDir/shared_prefs/NAME.json.</summary>
    sealed class SharedPreferences : ISharedPreferences
    {
        static readonly object fileLock = new object();
        readonly string path;

        public SharedPreferences(string name) { path = Path.Combine(DeviceHost.DataDir, "shared_prefs", name + ".json"); }

        Dictionary<string, JsonElement> Load()
        {
            lock (fileLock)
            {
                if (!File.Exists(path)) return new Dictionary<string, JsonElement>();
                return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path)) ?? new Dictionary<string, JsonElement>();
            }
        }

        internal void Save(Func<Dictionary<string, JsonElement>, Dictionary<string, JsonElement>> change)
        {
            lock (fileLock)
            {
                var values = change(Load());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
            }
        }

        bool TryGet(string key, out JsonElement value) => Load().TryGetValue(key, out value) && value.ValueKind != JsonValueKind.Null;

        public string GetString(string key, string defValue) => TryGet(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : defValue;
        /// <summary>
        /// A stored value of another type gives defValue in these getters, whereas Android's
        /// SharedPreferences throws ClassCastException; each get here also reads the whole JSON
        /// file again instead of an in-memory copy.
        /// </summary>
        public int GetInt(string key, int defValue) => TryGet(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : defValue;
        public float GetFloat(string key, float defValue) => TryGet(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetSingle() : defValue;
        public bool GetBoolean(string key, bool defValue) => TryGet(key, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : defValue;
        public ISharedPreferencesEditor Edit() => new Editor(this);

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, JsonElement> puts = new Dictionary<string, JsonElement>();
            readonly HashSet<string> removes = new HashSet<string>();
            bool clear;

            public Editor(SharedPreferences prefs) { this.prefs = prefs; }

            ISharedPreferencesEditor Put<T>(string key, T value) { puts[key] = JsonSerializer.SerializeToElement(value); return this; }
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            /// <summary>
            /// On commit, removes are applied before puts, so a key that is both put and removed
            /// keeps the put value whatever the call order; in Android the later of the two calls
            /// wins.
            /// </summary>
            public ISharedPreferencesEditor Remove(string key) { removes.Add(key); return this; }
            public ISharedPreferencesEditor Clear() { clear = true; return this; }

            public bool Commit()
            {
                prefs.Save(values =>
                {
                    if (clear) values.Clear();
                    foreach (var k in removes) values.Remove(k);
                    foreach (var kv in puts) values[kv.Key] = kv.Value;
                    return values;
                });
                // Always true here; a failed write throws out of Save instead of making commit
                // return false as in Android.
                return true;
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    [Flags]
    public enum PackageInfoFlags { Activities = 1 }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
        public int VersionCode { get; set; }
    }

    /// <summary>Answers from the manifest at DeviceHost.ManifestPath.</summary>
    public class PackageManager : Java.Lang.Object
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            var info = DeviceHost.ReadManifest();
            if (packageName != info.PackageName) throw new NameNotFoundException(packageName);
            return info;
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; } = new Resources();
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}
