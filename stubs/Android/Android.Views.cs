// Stand-in for Android's Android.Views, Android.Views.InputMethods, Android.Widget and
// Android.Webkit (the phone's OS, which this machine lacks): only the members the app calls, plus
// PerformClick/PerformLongClick-style entry points through which the device delivers touches.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Views
{
    public enum LayerType { None = 0, Software = 1, Hardware = 2 }

    public class View : Java.Lang.Object
    {
        public interface IOnClickListener { void OnClick(View v); }
        public interface IOnLongClickListener { bool OnLongClick(View v); }
        public interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;
        IOnTouchListener touchListener;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public bool Clickable { get; set; }
        public bool LongClickable { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsFocused { get; private set; }
        public LayerType LayerType { get; private set; }
        public Android.Graphics.Drawables.Drawable Background { get; private set; }
        public bool HasOnClickListeners => clickListener != null;
        public float Alpha { get; set; } = 1f;

        public void SetOnClickListener(IOnClickListener listener) { clickListener = listener; if (listener != null) Clickable = true; }
        public void SetOnLongClickListener(IOnLongClickListener listener) { longClickListener = listener; if (listener != null) LongClickable = true; }

        /// <summary>A tap: calls the click listener. Returns whether one was called.</summary>
        public virtual bool PerformClick()
        {
            if (clickListener == null) return false;
            clickListener.OnClick(this);
            return true;
        }

        /// <summary>A long press: calls the long-click listener. Returns whether it consumed the press.</summary>
        public virtual bool PerformLongClick() => longClickListener != null && longClickListener.OnLongClick(this);

        public void SetOnTouchListener(IOnTouchListener listener) { touchListener = listener; }

        /// <summary>A touch event reaches the view: its touch listener first, then OnTouchEvent.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e) =>
            (touchListener != null && Enabled && touchListener.OnTouch(this, e)) || OnTouchEvent(e);

        /// <summary>Default handling: a clickable view clicks when the finger lifts.</summary>
        public virtual bool OnTouchEvent(MotionEvent e)
        {
            if (!Clickable && !LongClickable) return false;
            // Here Enabled, movement and hold time are ignored, so any Up on a clickable view
            // clicks, even a disabled one, and touches never cause a long click; in Android a
            // disabled view consumes the touch without clicking, and a held press performs the
            // long click.
            if (e.Action == MotionEventActions.Up) PerformClick();
            return true;
        }

        public void SetBackgroundColor(Android.Graphics.Color color) { Background = new Android.Graphics.Drawables.ColorDrawable(color); }
        public bool RequestFocus() { IsFocused = true; return true; }
        public void SetLayerType(LayerType layerType, Android.Graphics.Paint paint) { LayerType = layerType; }
    }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    [Flags]
    public enum MetaKeyStates { None = 0 }

    public class MotionEvent : Java.Lang.Object
    {
        float x, y;
        MotionEvent() { }

        public MotionEventActions Action { get; private set; }
        public long DownTime { get; private set; }
        public long EventTime { get; private set; }
        public float RawX => x;
        public float RawY => y;
        public float GetX() => x;
        public float GetY() => y;

        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, MetaKeyStates metaState) =>
            new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, x = x, y = y };
    }

    /// <summary>Turns a down ... up sequence into a tap, a long press (held 500 ms or more) or a fling
    /// (moved more than 24 px).</summary>
    public class GestureDetector : Java.Lang.Object
    {
        public interface IOnGestureListener
        {
            bool OnDown(MotionEvent e);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
            void OnLongPress(MotionEvent e);
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            void OnShowPress(MotionEvent e);
            bool OnSingleTapUp(MotionEvent e);
        }

        public class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnDown(MotionEvent e) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
            public virtual void OnLongPress(MotionEvent e) { }
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual void OnShowPress(MotionEvent e) { }
            public virtual bool OnSingleTapUp(MotionEvent e) => false;
        }

        /// <summary>
        /// A fixed 24 px replaces Android's density-scaled touch slop, and no minimum fling
        /// velocity is checked, so any lift beyond the slop is a fling: a 100 px move in 200 ms
        /// gives 100 / 0.2 = 500 px/s.
        /// </summary>
        const float TouchSlop = 24;
        readonly IOnGestureListener listener;
        MotionEvent down, last;

        public GestureDetector(IOnGestureListener listener) { this.listener = listener; }
        public GestureDetector(Context context, IOnGestureListener listener) : this(listener) { }

        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    down = last = e;
                    return listener.OnDown(e);
                // Every Move calls OnScroll here, even within the slop, and OnShowPress is never
                // called; Android scrolls only once the finger leaves the slop.
                case MotionEventActions.Move:
                    if (down == null) return false;
                    var handled = listener.OnScroll(down, e, last.GetX() - e.GetX(), last.GetY() - e.GetY());
                    last = e;
                    return handled;
                case MotionEventActions.Up:
                    if (down == null) return false;
                    var start = down;
                    down = null;
                    float dx = e.GetX() - start.GetX(), dy = e.GetY() - start.GetY();
                    if (Math.Abs(dx) > TouchSlop || Math.Abs(dy) > TouchSlop)
                    {
                        float seconds = Math.Max(1, e.EventTime - start.EventTime) / 1000f;
                        return listener.OnFling(start, e, dx / seconds, dy / seconds);
                    }
                    // The long press is decided only at the lift, whereas Android calls
                    // OnLongPress on a timer while the finger is still down.
                    if (e.EventTime - start.EventTime >= 500) { listener.OnLongPress(start); return true; }
                    return listener.OnSingleTapUp(e);
                default:
                    down = null;
                    return false;
            }
        }
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }
        /// <summary>
        /// A child that is already in the list is ignored, whereas Android throws
        /// IllegalStateException for a child that already has a parent.
        /// </summary>
        public void AddView(View child) { if (!children.Contains(child)) children.Add(child); }
        public int ChildCount => children.Count;
        public View GetChildAt(int index) => children[index];
        public void RemoveView(View child) { children.Remove(child); }
    }

    public class Window : Java.Lang.Object
    {
        public Android.Graphics.Drawables.Drawable Background { get; private set; }
        public void SetBackgroundDrawable(Android.Graphics.Drawables.Drawable drawable) { Background = drawable; }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum ShowFlags { Implicit = 1, Forced = 2 }

    /// <summary>The soft keyboard: remembers which view asked for it.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public static View ShownFor { get; private set; }
        public bool ShowSoftInput(View view, ShowFlags flags) { ShownFor = view; return true; }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context) { }

        public string Text
        {
            get { return text; }
            set
            {
                var old = text;
                text = value ?? "";
                if (SelectionStart > text.Length || SelectionEnd > text.Length) CollapseSelection(text.Length);
                if (old != text) TextSet?.Invoke(text);
            }
        }

        /// <summary>Raised when Text changes (the renderers use it to hand the text on to the Forms element).</summary>
        internal Action<string> TextSet;

        public Android.Graphics.Color TextColor { get; private set; } = Android.Graphics.Color.Black;
        public Android.Text.InputTypes InputType { get; set; } = Android.Text.InputTypes.ClassText;
        public int SelectionStart { get; private set; }
        public int SelectionEnd { get; private set; }

        public void SetTextColor(Android.Graphics.Color color) { TextColor = color; }
        public void SetRawInputType(Android.Text.InputTypes type) { InputType = type; }

        protected void Select(int start, int stop)
        {
            if (start < 0 || stop < 0 || start > text.Length || stop > text.Length) throw new IndexOutOfRangeException("setSelection " + start + " .. " + stop + " out of bounds; length=" + text.Length);
            SelectionStart = start; SelectionEnd = stop;
        }

        void CollapseSelection(int index) { SelectionStart = SelectionEnd = index; }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public void SetSelection(int start, int stop) => Select(start, stop);
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        bool isChecked;

        public CompoundButton(Context context) : base(context) { }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get { return isChecked; }
            set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }

        /// <summary>
        /// Always true here, whereas Android's CompoundButton returns the result of
        /// View.performClick, which is false when no click listener is set.
        /// </summary>
        public override bool PerformClick() { Checked = !Checked; base.PerformClick(); return true; }
    }

    public class Switch : CompoundButton
    {
        public Switch(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
    }

    public class AbsListView : ViewGroup
    {
        public class ScrollEventArgs : EventArgs
        {
            public ScrollEventArgs(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
            { View = view; FirstVisibleItem = firstVisibleItem; VisibleItemCount = visibleItemCount; TotalItemCount = totalItemCount; }
            public AbsListView View { get; }
            public int FirstVisibleItem { get; }
            public int VisibleItemCount { get; }
            public int TotalItemCount { get; }
        }

        public AbsListView(Context context) : base(context) { }
        public event EventHandler<ScrollEventArgs> Scroll;

        /// <summary>Device entry point: the list was scrolled so that firstVisibleItem is the top row.</summary>
        public void RaiseScroll(int firstVisibleItem, int visibleItemCount, int totalItemCount) =>
            Scroll?.Invoke(this, new ScrollEventArgs(this, firstVisibleItem, visibleItemCount, totalItemCount));
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context) { }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    /// <summary>Showing a toast adds its text to DeviceHost.Toasts.</summary>
    public class Toast : Java.Lang.Object
    {
        readonly string text;
        Toast(string text) { this.text = text; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Android.App.DeviceHost.AddToast(text);
    }
}

namespace Android.Webkit
{
    /// <summary>Keeps the URL and the back/forward history; pages are loaded by the WebViewRenderer.</summary>
    public class WebView : Android.Views.ViewGroup
    {
        readonly List<string> history = new List<string>();
        int index = -1;

        public WebView(Context context) : base(context) { }

        public string Url => index >= 0 ? history[index] : null;
        public bool CanGoBack() => index > 0;
        public bool CanGoForward() => index < history.Count - 1;

        /// <summary>Loads the page; the server's redirects are followed, as a browser does, and
        /// the page's address is where they end.</summary>
        public void LoadUrl(string url) => Add(FollowRedirects(url));

        static string FollowRedirects(string url)
        {
            // Android's loadUrl returns at once, but here the call blocks for up to 10 requests,
            // each with a 10 s timeout; a network error leaves the last URL reached.
            for (int hops = 0; hops < 10 && url != null && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)); hops++)
            {
                System.Net.HttpWebResponse response = null;
                try
                {
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    request.AllowAutoRedirect = false;
                    request.Timeout = 10000;
                    response = (System.Net.HttpWebResponse)request.GetResponse();
                }
                catch (System.Net.WebException e) { response = e.Response as System.Net.HttpWebResponse; }
                catch (Exception) { }
                using (response)
                {
                    var location = response?.Headers["Location"];
                    if (response == null || (int)response.StatusCode / 100 != 3 || string.IsNullOrEmpty(location)) return url;
                    url = new Uri(new Uri(url), location).ToString();
                }
            }
            return url;
        }

        void Add(string url)
        {
            if (index >= 0 && history[index] == url) return;
            history.RemoveRange(index + 1, history.Count - index - 1);
            history.Add(url);
            index = history.Count - 1;
        }

        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) =>
            Add(baseUrl ?? historyUrl ?? "about:blank");

        public void GoBack() { if (CanGoBack()) index--; }
        public void GoForward() { if (CanGoForward()) index++; }
        /// <summary>
        /// Does nothing here, whereas Android reloads the current page.
        /// </summary>
        public void Reload() { }
    }
}
