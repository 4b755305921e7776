// Stand-in for the Xamarin.Forms Android renderers (Xamarin.Forms.Platform.Android), which the
// Xamarin.Forms package ships only for real Android: the base classes the app's renderers derive
// from, plus Platform.CreateRendererWithContext / CellFactory.GetCell through which the device
// creates the renderer the app registered for an element.
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Views;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;
using AListView = Android.Widget.ListView;
using AWebView = Android.Webkit.WebView;
using AEditText = Android.Widget.EditText;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        /// <summary>The native view; PerformClick/PerformLongClick on it deliver touches.</summary>
        AView View { get; }
        void SetElement(VisualElement element);
    }

    /// <summary>Creates and finds the renderers of elements.</summary>
    public static class Platform
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        /// <summary>Creates the renderer registered ([assembly: ExportRenderer]) for the element's type
        /// (or a base type) and attaches the element. Returns null when none is registered.</summary>
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var type = Registrar.Registered.GetHandlerTypeForObject(element);
            // Where no renderer is registered, Xamarin.Forms falls back to a default renderer, but
            // this stub returns null.
            if (type == null || !typeof(IVisualElementRenderer).IsAssignableFrom(type)) return null;
            // The renderer is made through its parameterless constructor, so the context argument
            // never reaches it, whereas Xamarin.Forms passes the context to the renderer's
            // constructor.
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(type);
            renderer.SetElement(element);
            SetRenderer(element, renderer);
            return renderer;
        }

        public static IVisualElementRenderer GetRenderer(VisualElement element) => renderers.TryGetValue(element, out var r) ? r : null;

        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
        {
            renderers.Remove(element);
            if (renderer != null) renderers.Add(element, renderer);
        }
    }

    public abstract class VisualElementRenderer<TElement> : ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }
        [Obsolete("Use the constructor that takes a Context")]
        protected VisualElementRenderer() : base(Forms.Context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public virtual AView View => this;

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        public void SetElement(TElement element)
        {
            var old = Element;
            if (old == element) return;
            if (old != null) old.PropertyChanged -= ElementPropertyChanged;
            Element = element;
            if (element != null) element.PropertyChanged += ElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        void ElementPropertyChanged(object sender, PropertyChangedEventArgs e) => OnElementPropertyChanged(sender, e);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }
        [Obsolete("Use the constructor that takes a Context")]
        protected ViewRenderer() : base(Forms.Context) { }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl() => default(TNativeView);

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null) RemoveView(Control);
            Control = control;
            if (control != null) AddView(control);
        }

        public override bool DispatchTouchEvent(MotionEvent e) => (Control != null && Control.DispatchTouchEvent(e)) || base.DispatchTouchEvent(e);
        public override bool PerformClick() => (Control != null && Control.PerformClick()) || base.PerformClick();
        public override bool PerformLongClick() => (Control != null && Control.PerformLongClick()) || base.PerformLongClick();
    }

    /// <summary>Editor on an EditText: the two texts follow each other.</summary>
    public class EditorRenderer : ViewRenderer<Editor, AEditText>
    {
        bool updating;

        public EditorRenderer(Context context) : base(context) { }
        [Obsolete("Use the constructor that takes a Context")]
        public EditorRenderer() { }

        protected override AEditText CreateNativeControl() => new AEditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            if (e.NewElement != null)
            {
                if (Control == null)
                {
                    SetNativeControl(CreateNativeControl());
                    Control.TextSet = text => { if (!updating && Element != null) Sync(() => Element.Text = text); };
                }
                Sync(() => Control.Text = e.NewElement.Text);
            }
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Editor.TextProperty.PropertyName && Control != null && !updating)
                Sync(() => Control.Text = Element.Text);
            base.OnElementPropertyChanged(sender, e);
        }

        void Sync(Action action)
        {
            updating = true;
            try { action(); } finally { updating = false; }
        }
    }

    /// <summary>WebView on an Android WebView. Navigate(url) is a tap on a link in the page.</summary>
    public class WebViewRenderer : ViewRenderer<WebView, AWebView>, IWebViewDelegate
    {
        bool ignoreSourceChanges;

        public WebViewRenderer(Context context) : base(context) { }
        [Obsolete("Use the constructor that takes a Context")]
        public WebViewRenderer() { }

        IWebViewController Controller => Element;

        protected override AWebView CreateNativeControl() => new AWebView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (e.OldElement != null)
            {
                var old = (IWebViewController)e.OldElement;
                old.GoBackRequested -= GoBackRequested;
                old.GoForwardRequested -= GoForwardRequested;
                old.ReloadRequested -= ReloadRequested;
            }
            if (e.NewElement != null)
            {
                if (Control == null) SetNativeControl(CreateNativeControl());
                var controller = (IWebViewController)e.NewElement;
                controller.GoBackRequested += GoBackRequested;
                controller.GoForwardRequested += GoForwardRequested;
                controller.ReloadRequested += ReloadRequested;
                Load();
            }
            base.OnElementChanged(e);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName && !ignoreSourceChanges) Load();
        }

        void Load() => Element?.Source?.Load(this);

        public void LoadHtml(string html, string baseUrl)
        {
            Control.LoadDataWithBaseURL(baseUrl, html, "text/html", "UTF-8", null);
            Finished(WebNavigationEvent.NewPage, Control.Url);
        }

        public void LoadUrl(string url) => Navigate(url);

        /// <summary>Navigates as a tap on a link would: Navigating (cancelable), then load, then Navigated
        /// (on the UI queue). Returns false if the app cancelled it.</summary>
        public bool Navigate(string url)
        {
            var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url);
            Controller.SendNavigating(args);
            if (args.Cancel) return false;
            Control.LoadUrl(url);
            Finished(WebNavigationEvent.NewPage, Control.Url);
            return true;
        }

        void GoBackRequested(object sender, EventArgs e) { Control.GoBack(); Finished(WebNavigationEvent.Back, Control.Url); }
        void GoForwardRequested(object sender, EventArgs e) { Control.GoForward(); Finished(WebNavigationEvent.Forward, Control.Url); }
        void ReloadRequested(object sender, EventArgs e) { Control.Reload(); Finished(WebNavigationEvent.Refresh, Control.Url); }

        void Finished(WebNavigationEvent kind, string url)
        {
            var element = Element;
            if (element == null) return;
            Controller.CanGoBack = Control.CanGoBack();
            Controller.CanGoForward = Control.CanGoForward();
            global::Android.App.DeviceHost.Post(() =>
            {
                if (Element != element) return;
                var source = new UrlWebViewSource { Url = url };
                if (kind != WebNavigationEvent.NewPage || !(element.Source is HtmlWebViewSource))
                {
                    ignoreSourceChanges = true;
                    try { ((IElementController)element).SetValueFromRenderer(WebView.SourceProperty, source); }
                    finally { ignoreSourceChanges = false; }
                }
                Controller.SendNavigated(new WebNavigatedEventArgs(kind, element.Source, url, WebNavigationResult.Success));
            });
        }
    }

    /// <summary>ListView on an Android ListView; rows are made by CellFactory.GetCell with Control as
    /// the parent.</summary>
    public class ListViewRenderer : ViewRenderer<ListView, AListView>
    {
        public ListViewRenderer(Context context) : base(context) { }
        [Obsolete("Use the constructor that takes a Context")]
        public ListViewRenderer() { }

        protected override AListView CreateNativeControl() => new AListView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<ListView> e)
        {
            // The native ListView gets no adapter in this stub, so it shows no rows by itself,
            // whereas the Xamarin.Forms renderer binds the items through an adapter that calls
            // CellFactory.
            if (e.NewElement != null && Control == null) SetNativeControl(CreateNativeControl());
            base.OnElementChanged(e);
        }
    }

    /// <summary>Makes the native row view of a cell through the cell renderer registered for it
    /// ([assembly: ExportRenderer]) or the stock one.</summary>
    public static class CellFactory
    {
        public static AView GetCell(Cell item, AView convertView, ViewGroup parent, Context context, View view)
        {
            var type = Registrar.Registered.GetHandlerTypeForObject(item);
            CellRenderer renderer;
            if (type != null && typeof(CellRenderer).IsAssignableFrom(type)) renderer = (CellRenderer)Activator.CreateInstance(type);
            else if (item is ImageCell) renderer = new ImageCellRenderer();
            else if (item is TextCell) renderer = new TextCellRenderer();
            else renderer = new CellRenderer();
            renderer.ParentView = view;
            return renderer.GetCell(item, convertView, parent, context);
        }
    }

    public class CellRenderer : IRegisterable
    {
        static readonly ConditionalWeakTable<Cell, CellRenderer> rendererOfCell = new ConditionalWeakTable<Cell, CellRenderer>();
        Cell cell;

        public View ParentView { get; set; }
        protected Cell Cell => cell;

        public static CellRenderer GetRenderer(Cell cell) => rendererOfCell.TryGetValue(cell, out var r) ? r : null;

        public AView GetCell(Cell item, AView convertView, ViewGroup parent, Context context)
        {
            if (cell != null) cell.PropertyChanged -= CellPropertyChanged;
            cell = item;
            if (ParentView == null) ParentView = item.Parent as View;
            rendererOfCell.Remove(item);
            rendererOfCell.Add(item, this);
            var view = GetCellCore(item, convertView, parent, context ?? Forms.Context);
            item.PropertyChanged += CellPropertyChanged;
            ((ICellController)item).SendAppearing();
            return view;
        }

        void CellPropertyChanged(object sender, PropertyChangedEventArgs e) => OnCellPropertyChanged(sender, e);

        protected virtual AView GetCellCore(Cell item, AView convertView, ViewGroup parent, Context context) =>
            convertView ?? new global::Android.Widget.LinearLayout(context);

        protected virtual void OnCellPropertyChanged(object sender, PropertyChangedEventArgs args) { }
    }

    /// <summary>
    /// Both stock cell renderers add nothing to CellRenderer, so their row is an empty LinearLayout
    /// (or the reused convertView), not the text and image views that Xamarin.Forms builds.
    /// </summary>
    public class TextCellRenderer : CellRenderer { }

    public class ImageCellRenderer : TextCellRenderer { }
}
