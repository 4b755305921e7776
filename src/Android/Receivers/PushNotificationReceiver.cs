/*
 * Handles an incoming Parse push broadcast: the JSON payload is parsed, its deep-link fields are
 * written through ILocalStorage, and a system notification is posted. Any failure along the way,
 * such as a missing extra or bad JSON, is caught and logged, and no notification appears then.
 */
using System;
using Android.App;
using Android.Content;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

using BeldaTra.Interfaces;
using BeldaTra.Android.Activities;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Android.Receivers
{
    /// <summary>
    /// Receives a Parse push: its payload (type, story, storyUrl, src) is kept under the keys
    /// NotificationDeeplink reads, and a notification is shown whose tap starts NotificationDeeplink.
    /// </summary>
    [BroadcastReceiver(Exported = false)]
    [IntentFilter(new[] { "com.parse.push.intent.RECEIVE" })]
    public class PushNotificationReceiver : BroadcastReceiver
    {
        public PushNotificationReceiver()
        {
        }

        public override void OnReceive(Context context, Intent intent)
        {
            try
            {
                JObject payload = JObject.Parse(intent.Extras.GetString("com.parse.Data"));
                ILocalStorage store = DependencyService.Get<ILocalStorage>();
                // A push without type stores 0. A missing story, storyUrl or src is saved as null,
                // which in the Android storage removes that key, so values from an earlier push do
                // not linger.
                store.SaveInt(payload["type"] == null ? 0 : payload["type"].ToObject<int>(), "__DEEPLINKTYPE");
                store.SaveString((string)payload["story"], "__DEEPLINK_STORY");
                store.SaveString((string)payload["storyUrl"], "__DEEPLINK_STORYURL");
                store.SaveString((string)payload["src"], "__DEEPLINKSRC");

                // The tap intent carries no extras; the deep link comes from the stored keys.
                // Notify id 0 means each new push replaces the notification still showing.
                var tap = PendingIntent.GetActivity(context, 0, new Intent(context, typeof(NotificationDeeplink)), PendingIntentFlags.UpdateCurrent);
                var notification = new Notification.Builder(context)
                    .SetContentTitle((string)payload["title"] ?? "BeldaTra")
                    .SetContentText((string)payload["alert"] ?? (string)payload["story"] ?? string.Empty)
                    .SetAutoCancel(true)
                    .SetContentIntent(tap)
                    .Build();
                ((NotificationManager)context.GetSystemService(Context.NotificationService)).Notify(0, notification);
            }
            catch (Exception e)
            {
                MainDispatch.LogError("Failed to show a push notification. Exception: " + e);
            }
        }
    }
}
