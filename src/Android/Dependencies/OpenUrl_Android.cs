/*
 * Registers two Android dependencies. One opens a URL by sending an ACTION_VIEW intent through the
 * main activity. The other places plain text, or the location of an image, on the system
 * clipboard.
 */
using System;
using Xamarin.Forms;
using Android.Content;
using Android.App;
using Android.OS;

using BeldaTra.Interfaces;
using static BeldaTra.Analytics.Dispatch;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.OpenUrl_Android))]
[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.Clipboard_Android))]

namespace BeldaTra.Android.Dependencies
{
    public class OpenUrl_Android : IOpenUrl
    {
        public OpenUrl_Android()
        {
        }

        public void OpenUrlInBrowser(string url)
        {
            // Uri.Parse does not validate the string. If no installed app handles the intent,
            // StartActivity throws ActivityNotFoundException.
            var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url));
            App.AndroidMainActivity.StartActivity(intent);
        }
    }

    public class Clipboard_Android : IClipboard, IShareHelpers
    {        
        public Clipboard_Android()
        {
        }
        
        public void Copy(string s)
        {
            var clipboardManager = (ClipboardManager) App.AndroidMainActivity.GetSystemService(Context.ClipboardService);
            // "Brightwave URL" is the clip's label, and s is the content that gets pasted.
            var clip = ClipData.NewPlainText("Brightwave URL", s);
            
            clipboardManager.PrimaryClip = clip;
        }

        /// <summary>
        /// Without an image the text is copied. With an image, only the image's location is copied
        /// and the text is ignored.
        /// </summary>
        public void CopyToClipboard(string text, ImageSource image)
        {
            if (image == null)
            {
                Copy(text);
                return;
            }
            // An image goes onto the clipboard as its location.
            var location = image is UriImageSource ? ((UriImageSource)image).Uri.ToString() : "file://" + ((FileImageSource)image).File;
            var clipboardManager = (ClipboardManager) App.AndroidMainActivity.GetSystemService(Context.ClipboardService);
            clipboardManager.PrimaryClip = ClipData.NewRawUri("Image", global::Android.Net.Uri.Parse(location));
        }
    }
}
