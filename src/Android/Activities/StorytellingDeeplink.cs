using System;
using System.Web;
using System.Net;
using System.IO;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using System.Collections.Specialized;

using BeldaTra.Interfaces;
using BeldaTra.Pages;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Android.Activities
{
    [Activity (Label = "Brightwave", MainLauncher = false, ScreenOrientation=global::Android.Content.PM.ScreenOrientation.Portrait, Name="com.beldatra.mobileplatform.android.StorytellingDeeplink")]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionView }, Categories=new [] { global::Android.Content.Intent.CategoryDefault, global::Android.Content.Intent.CategoryBrowsable }, DataScheme="torrirex", DataHost="storytelling")]
    public class StorytellingDeeplink : global::Android.App.Activity
    {
        public StorytellingDeeplink()
        {
        }

        // Because the method is async void, OnCreate returns to Android at the first await, and
        // the rest runs after the download completes. The surrounding try is what catches errors
        // that occur after that point.
        protected override async void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try
            {
                Intent intent = this.Intent;
                global::Android.Net.Uri data = intent.Data;

                // The host is compared in lower case, so "StoryTelling" also matches.
                if (data.Host.ToLower() == "storytelling")
                {
                    NameValueCollection q = HttpUtility.ParseQueryString(data.EncodedQuery);
                    // A title is required. Without one, q["title"] is null, and ToString throws
                    // into the outer catch, which logs the error.
                    string title = q["title"].ToString();

                    string imageUrlString = string.Empty;

                    if (q["imageUrl"] != null)
                    {
                        imageUrlString = q["imageUrl"];
                    }

                    StreamImageSource imageSource = null;

                    System.Uri imageUri;

                    if (!string.IsNullOrEmpty(imageUrlString)
                        && System.Uri.TryCreate(imageUrlString, UriKind.Absolute, out imageUri)
                        && (imageUri.Scheme == System.Uri.UriSchemeHttp || imageUri.Scheme == System.Uri.UriSchemeHttps))
                    {
                        try
                        {
                            WebClient client = new WebClient();
                            // The download runs off the UI thread, and the prefill waits for it. Any
                            // error just drops the image.
                            byte[] imgData = await client.DownloadDataTaskAsync(imageUri);
                            // The factory creates a new MemoryStream over the same downloaded
                            // bytes each time it is called.
                            imageSource = (StreamImageSource)ImageSource.FromStream(() => new MemoryStream(imgData));
                        }
                        catch
                        {
                            imageSource = null;
                        }
                    }

                    // Pre-filling happens only when a non-empty "USERINFO_UN" is stored securely
                    // and App.MasterTab exists. Otherwise the link is consumed with no visible
                    // effect.
                    if (!string.IsNullOrEmpty(DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).GetStringSecure("USERINFO_UN")) && App.MasterTab != null)
                    {
                        // The cast assumes that tab 0 is the StorytellingTab.
                        StorytellingTab storytellingTab = (StorytellingTab)App.MasterTab.SelectTab(0);
                        // The title is HTML-decoded, so "A &amp; B" becomes "A & B".
                        storytellingTab.PrePopulateData(HttpUtility.HtmlDecode(title), imageSource, null, false);
                    }

                    Finish();
                }
            }
            catch (Exception ex)
            {
                MainDispatch.LogError("Failed to perform deeplink: " + ex.ToString());
            }
        }
    }
}
