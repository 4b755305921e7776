using System;
using Xamarin.Forms;
using Android.Content;
using Android.Webkit;
using Android.App;
using Android.OS;

using BeldaTra.Interfaces;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Android.Dependencies
{
    public class OpenUrl_Android : IOpenUrl
    {
        public OpenUrl_Android()
        {
        }

        public void OpenUrlInBrowser(string url)
        {
            // ActionView lets the system choose which app handles the URL's scheme.
            var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url));
            App.AndroidMainActivity.StartActivity(intent);
        }
    }

    public class Clipboard_Android : IClipboard
    {        
        public Clipboard_Android()
        {
        }
        
        public void Copy(string s)
        {
            var clipboardManager = (ClipboardManager) App.AndroidMainActivity.GetSystemService(Context.ClipboardService);
            // The label only describes the clip; the copied text is s.
            var clip = ClipData.NewPlainText("Brightwave URL", s);
            
            // Replaces whatever the clipboard held before.
            clipboardManager.PrimaryClip = clip;
        }
    }
}
