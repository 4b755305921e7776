/*
 * Renders ExtendedWebView on Android by connecting its query events to the native WebView. Those
 * events report the current URL and whether the view can go back or forward. The cookie-clearing
 * handler is empty, so clearing cookies has no effect on this platform.
 */
using BeldaTra.Misc;
using BeldaTra.Pages;
using BeldaTra.Controls;
using static BeldaTra.Analytics.Dispatch;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Android.Graphics;
using Android.Views;

[assembly: ExportRenderer(typeof(BeldaTra.Controls.ExtendedWebView), typeof(BeldaTra.Android.Renderers.ExtendedWebViewRenderer))]

namespace BeldaTra.Android.Renderers
{
    public class ExtendedWebViewRenderer : WebViewRenderer
    {
        private ExtendedWebView formsWebView;
        private global::Android.Webkit.WebView webView;

        public ExtendedWebViewRenderer() : base()
        {

        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            // Handlers are connected only when a renderer is first attached, not when its element
            // is replaced.
            if (e.OldElement == null)
            {
                webView = Control;
                formsWebView = (ExtendedWebView)Element;

                //Enable the functions
                formsWebView.GetWebUrl += GetWebUrl;
                formsWebView.GetCanGoBack += GetCanGoBack;
                formsWebView.GetCanGoForward += GetCanGoForward;
                formsWebView.WillClearCookies += WillClearCookies;

                // The native view is drawn on a hardware layer.
                webView.SetLayerType(LayerType.Hardware, null);
            }
        }

        private void WillClearCookies()
        {
        }

        private bool GetCanGoBack()
        {
            return webView.CanGoBack();
        }

        private bool GetCanGoForward()
        {
            return webView.CanGoForward();
        }

        private string GetWebUrl()
        {
            // Android returns null before any page has loaded.
            return webView.Url;
        }
    }
}
