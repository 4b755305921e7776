// Stand-in for Android's broadcast receivers and notifications (the phone's OS, which this machine
// lacks): only what the app calls. A posted notification waits in DeviceHost.Notifications until the
// user taps it, which starts its content intent.
using System;
using System.Linq;
using Android.Content;

namespace Android.Content
{
    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Exported { get; set; }
        public bool Enabled { get; set; } = true;
    }

    [Flags]
    public enum PendingIntentFlags { UpdateCurrent = 134217728 }

    public class PendingIntent : Java.Lang.Object
    {
        internal Intent Intent { get; private set; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent };
    }

    public class Notification : Java.Lang.Object
    {
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        internal bool AutoCancel;
        internal PendingIntent ContentIntent;

        public class Builder
        {
            readonly Notification notification = new Notification();

            public Builder(Context context) { }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string text) { notification.Text = text; return this; }
            public Builder SetAutoCancel(bool autoCancel) { notification.AutoCancel = autoCancel; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Notification Build() => notification;
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>Shows the notification, replacing one posted with the same id.</summary>
        public void Notify(int id, Notification notification) => DeviceHost.PostNotification(id, notification);
    }
}
