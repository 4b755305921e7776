/*
 * Handles a tap on a notification. It reads the deep-link kind and payload saved in local storage,
 * records a click event through the API, then steers the app's shared tab manager to the matching
 * tab or screen and closes itself. The saved integer type picks the destination, and only type 1
 * uses the story text and image URL. The activity shows nothing itself, and every path ends in
 * Finish, including any thrown exception.
 */
using System;

using Android.App;
using Android.OS;

using Xamarin.Forms;

using Newtonsoft.Json.Linq;

using BeldaTra.Core;
using BeldaTra.Pages;
using BeldaTra.Interfaces;
using System.Net;
using System.IO;

namespace BeldaTra.Android.Activities
{
    [Activity(Label = "Likeable", MainLauncher = false, Name = "com.beldatra.mobileplatform.android.NotificationDeeplink", ScreenOrientation = global::Android.Content.PM.ScreenOrientation.Portrait)]
    public class NotificationDeeplink : Activity
    {
        #region Set up
        /// <summary>
        /// Declared async void so the image download can be awaited inside the lifecycle callback;
        /// Finish runs only after that await and the tab navigation have completed.
        /// </summary>
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            try 
            {
                ILocalStorage store = DependencyService.Get<ILocalStorage>();

                int type = store.GetIntForKey("__DEEPLINKTYPE");
                string story = store.GetStringForKey("__DEEPLINK_STORY");
                string storyUrl = store.GetStringForKey("__DEEPLINK_STORYURL");
                string src = store.GetStringForKey("__DEEPLINKSRC");

                API api = new API();
                JObject data = new JObject();
                data.Add("notification_clicked", true);
                data.Add("notification", src);
                // The "U" format writes the local time converted to universal full date/time text.
                data.Add("date", DateTime.Now.ToString("U"));
                api.RecordEvent(data);

                // Types other than 1 to 8 match no case, so only the click event is recorded
                // before the activity closes.
                switch (type)
                {
                    case 1:
                        // A skipped or failed download leaves img null, and the story is still
                        // prefilled without an image.
                        StreamImageSource img = null;
                        if (!string.IsNullOrEmpty(storyUrl))
                        {
                            try
                            {
                                WebClient wc = new WebClient();
                                // Off the UI thread; the prefill waits for it.
                                byte[] imgData = await wc.DownloadDataTaskAsync(storyUrl);
                                // The factory builds a new MemoryStream over the same bytes on
                                // each call, so the image can be read more than once.
                                img = (StreamImageSource)ImageSource.FromStream(() => new MemoryStream(imgData));
                            }
                            catch 
                            {
                                img = null;
                            }
                        }

                        // Prefill happens only when a username is stored securely; otherwise the
                        // downloaded image is dropped.
                        if (!string.IsNullOrEmpty(DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_UN")))
                        {
                            // App.MasterTab is null while the new-account wizard or the login page
                            // is the main page, so every case then does nothing.
                            if (App.MasterTab != null)
                            {
                                StorytellingTab tab = (StorytellingTab)App.MasterTab.SelectTab(0);
                                tab.PrePopulateData(story, img, null, false);
                            }
                        }
                        break;
                    case 2:
                        if (App.MasterTab != null)
                        {
                            // Cases 2 and 3 differ only in the value saved here, which is written
                            // before tab 1 is selected and refreshed.
                            store.SaveInt(1, "IDEAS_SELECTED_TAB");
                            IdeasTab tab = (IdeasTab)App.MasterTab.SelectTab(1);
                            tab.RefreshOnAppearing();                            
                        }
                        break;
                    case 3:
                        if (App.MasterTab != null)
                        {
                            store.SaveInt(0, "IDEAS_SELECTED_TAB");
                            IdeasTab tab = (IdeasTab)App.MasterTab.SelectTab(1);
                            tab.RefreshOnAppearing();
                        }
                        break;
                    case 4:
                        if (App.MasterTab != null)
                        {
                            MoreTab tab = (MoreTab)App.MasterTab.SelectTab(2);
                            tab.ForceOpenHubsite();
                        }
                        break;
                    case 5:
                        if (App.MasterTab != null)
                        {
                            MoreTab tab = (MoreTab)App.MasterTab.SelectTab(2);
                            // ForceOpenHubsite returns the hub screen it opened, so its settings
                            // page can be opened on top of it.
                            HubTab subtab = tab.ForceOpenHubsite();
                            subtab.OpenSettingsPage();
                        }
                        break;
                    case 6:
                        if (App.MasterTab != null)
                        {
                            MoreTab tab = (MoreTab)App.MasterTab.SelectTab(2);
                            tab.ForceOpenListening(true);
                        }
                        break;
                    case 7:
                        if (App.MasterTab != null)
                        {
                            MoreTab tab = (MoreTab)App.MasterTab.SelectTab(2);
                            tab.ForceOpenConnectAccount(true);
                        }
                        break;
                    case 8:
                        if (App.MasterTab != null)
                        {
                            MoreTab tab = (MoreTab)App.MasterTab.SelectTab(2);
                            tab.ForceOpenSettings(true);
                        }
                        break;
                }

                Finish();
            }
            catch 
            {
                Finish();
            }
        }
        #endregion
    }
}
