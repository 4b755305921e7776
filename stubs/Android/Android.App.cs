// Stand-in for Android's Android.App (the phone's OS, which this machine lacks): only the members
// the app calls. Activities and dialogs live in DeviceHost, which the device program drives.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

    public class Activity : ContextWrapper
    {
        Window window;

        public Intent Intent { get; set; }
        public Window Window => window ?? (window = new Window());
        public bool IsFinishing { get; private set; }
        public bool IsResumed { get; private set; }
        public bool IsStopped { get; private set; }
        public bool IsDestroyed { get; private set; }
        internal Result ResultCode { get; private set; } = Result.Canceled;
        internal Intent ResultData { get; private set; }

        /// <summary>
        /// The base OnCreate here does nothing, and nothing checks that an override calls it,
        /// unlike Android, which throws SuperNotCalledException when an activity's OnCreate skips
        /// the base call.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() { Finish(); }

        public virtual void Finish()
        {
            if (IsFinishing) return;
            IsFinishing = true;
            DeviceHost.Finish(this);
        }

        public void SetResult(Result resultCode) { ResultCode = resultCode; }
        public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

        public void StartActivityForResult(Intent intent, int requestCode) => DeviceHost.StartActivity(this, intent, requestCode);
        public override void StartActivity(Intent intent) => DeviceHost.StartActivity(this, intent, -1);

        /// <summary>The title-bar spinner (the app shows network activity with it).</summary>
        public void SetProgressBarIndeterminateVisibility(bool visible) { DeviceHost.NetworkBusy = visible; }

        internal void DoCreate(Bundle b) { OnCreate(b); }
        internal void DoStart() { IsStopped = false; OnStart(); }
        internal void DoRestart() { if (!IsStopped) return; OnRestart(); DoStart(); }
        internal void DoResume() { if (IsResumed) return; IsResumed = true; OnResume(); }
        internal void DoPause() { if (!IsResumed) return; IsResumed = false; OnPause(); }
        internal void DoStop() { if (IsStopped) return; IsStopped = true; OnStop(); }
        internal void DoDestroy() { if (IsDestroyed) return; IsDestroyed = true; OnDestroy(); }
        internal void DeliverResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Name { get; set; }
        public string Theme { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    /// <summary>A window shown over the activity; showing it puts it in DeviceHost.Dialogs.</summary>
    public class Dialog : Java.Lang.Object
    {
        public Dialog(Context context) { Context = context; Owner = context as Activity; }
        public Context Context { get; }
        public Activity Owner { get; }
        public string Title { get; private set; }
        public virtual string Message { get; protected set; }
        public bool Cancelable { get; private set; } = true;
        public bool IsShowing { get; private set; }
        public event EventHandler CancelEvent;

        public void SetTitle(string title) { Title = title; }
        public void SetCancelable(bool cancelable) { Cancelable = cancelable; }
        public virtual void Show() { IsShowing = true; DeviceHost.Open(this); }
        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            DeviceHost.Close(this);
        }
        public void Cancel() { CancelEvent?.Invoke(this, EventArgs.Empty); Dismiss(); }
    }

    public class AlertDialog : Dialog
    {
        public const int ButtonPositive = -1, ButtonNegative = -2, ButtonNeutral = -3;

        public sealed class DialogButton
        {
            internal DialogButton(int which, string label, EventHandler<DialogClickEventArgs> handler) { Which = which; Label = label; Handler = handler; }
            public int Which { get; }
            public string Label { get; }
            internal EventHandler<DialogClickEventArgs> Handler { get; }
        }

        readonly List<DialogButton> buttons = new List<DialogButton>();

        protected AlertDialog(Context context) : base(context) { }

        /// <summary>Buttons in screen order: positive, neutral, negative.</summary>
        public IReadOnlyList<DialogButton> Buttons => buttons;
        public View ContentView { get; private set; }
        public void SetMessage(string message) { Message = message; }
        public void SetView(View view) { ContentView = view; }

        /// <summary>A tap on the button: runs its handler, then dismisses the dialog.</summary>
        public void Click(DialogButton button)
        {
            try { button.Handler?.Invoke(this, new DialogClickEventArgs(button.Which)); }
            finally { Dismiss(); }
        }

        public class Builder
        {
            readonly Context context;
            string title, message;
            bool cancelable = true;
            View view;
            readonly Dictionary<int, DialogButton> slots = new Dictionary<int, DialogButton>();

            public Builder(Context context) { this.context = context; }
            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetMessage(string message) { this.message = message; return this; }
            public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }
            public Builder SetView(View view) { this.view = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { slots[ButtonPositive] = new DialogButton(ButtonPositive, text, handler); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { slots[ButtonNeutral] = new DialogButton(ButtonNeutral, text, handler); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { slots[ButtonNegative] = new DialogButton(ButtonNegative, text, handler); return this; }

            public AlertDialog Create()
            {
                var d = new AlertDialog(context);
                d.SetTitle(title);
                d.SetMessage(message);
                d.SetCancelable(cancelable);
                d.SetView(view);
                d.buttons.AddRange(slots.Values);
                d.buttons.Sort((a, b) => Order(a.Which).CompareTo(Order(b.Which)));
                return d;
            }

            static int Order(int which) => which == ButtonPositive ? 0 : which == ButtonNeutral ? 1 : 2;
        }
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context) { }
        public bool Indeterminate { get; set; }
    }
}
