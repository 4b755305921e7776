// Stand-in for Android's small namespaces (Android.OS, Android.Net, Android.Graphics, Android.Text,
// Android.Util and the ones the app only imports): the phone's OS, which this machine lacks. Only
// the members the app calls, plus one real type in each namespace the app imports so its `using`
// directives resolve.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        internal void Put(string key, object value) { values[key] = value; }
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public string[] GetStringArray(string key) => values.TryGetValue(key, out var v) ? v as string[] : null;
    }
}

namespace Android.Net
{
    /// <summary>scheme://host/path?query#fragment; Query is decoded, as Android's getQuery().</summary>
    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
            var rest = text;
            int colon = rest.IndexOf(':');
            int firstDelimiter = rest.IndexOfAny(new[] { '/', '?', '#' });
            if (colon > 0 && (firstDelimiter < 0 || colon < firstDelimiter)) { Scheme = rest.Substring(0, colon); rest = rest.Substring(colon + 1); }
            int hash = rest.IndexOf('#');
            if (hash >= 0) { Fragment = Decode(rest.Substring(hash + 1)); rest = rest.Substring(0, hash); }
            int q = rest.IndexOf('?');
            if (q >= 0) { EncodedQuery = rest.Substring(q + 1); rest = rest.Substring(0, q); }
            if (rest.StartsWith("//"))
            {
                rest = rest.Substring(2);
                int slash = rest.IndexOf('/');
                var authority = slash >= 0 ? rest.Substring(0, slash) : rest;
                rest = slash >= 0 ? rest.Substring(slash) : "";
                var host = authority.Substring(authority.IndexOf('@') + 1);
                int portColon = host.LastIndexOf(':');
                if (portColon >= 0 && !host.EndsWith("]")) { int.TryParse(host.Substring(portColon + 1), out var p); Port = p; host = host.Substring(0, portColon); }
                else Port = -1;
                Host = host;
            }
            Path = Decode(rest);
        }

        static string Decode(string s) => s == null ? null : System.Uri.UnescapeDataString(s);

        public string Scheme { get; }
        public string Host { get; }
        public int Port { get; } = -1;
        public string Path { get; }
        public string EncodedQuery { get; }
        public string Query => Decode(EncodedQuery);
        public string Fragment { get; }

        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));
        public override string ToString() => text;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a = 255) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public int ToArgb() => (A << 24) | (R << 16) | (G << 8) | B;
        public static Color Black => new Color(0, 0, 0);
        public static Color Transparent => new Color(0, 0, 0, 0);
        public override string ToString() => "#" + ToArgb().ToString("X8");
    }

    public class Paint : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Android.Graphics.Color color) { Color = color; }
        public Android.Graphics.Color Color { get; }
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        ClassText = 1,
        TextFlagNoSuggestions = 524288,
    }
}

namespace Android.Text.Method
{
    /// <summary>Only here so the app's `using Android.Text.Method;` resolves.</summary>
    public class PasswordTransformationMethod : Java.Lang.Object { }
}

namespace Android.Util
{
    /// <summary>A 1080x1920 phone at 480 dpi (density 3).</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Fixed here at density 3 and 1080 by 1920 pixels, whereas a device's DisplayMetrics
        /// report its own screen.
        /// </summary>
        public float Density { get; } = 3f;
        public int WidthPixels { get; } = 1080;
        public int HeightPixels { get; } = 1920;
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception e) { Exception = e; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    /// <summary>UnhandledExceptionRaiser hears every exception that escapes the app's UI work.</summary>
    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static void Raise(Exception e) => UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(e));

        /// <summary>
        /// Unlike the real event, every subscriber is dropped whenever DeviceHost.Resetting fires,
        /// so handlers must be added again after a reset.
        /// </summary>
        static AndroidEnvironment() { Android.App.DeviceHost.Resetting += () => UnhandledExceptionRaiser = null; }
    }
}

namespace Android.Provider
{
    /// <summary>Camera and gallery intent names (the device answers such requests with a picked file).</summary>
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
    }
}

namespace Android.Locations
{
    /// <summary>Only here so the app's `using Android.Locations;` resolves.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
    }
}
