/*
 * Subclasses WebView so that back/forward availability and the current URL come from handlers
 * subscribed to its query events, while scroll offsets and cookie-clearing requests are passed on
 * to any listeners.
 */
using Xamarin.Forms;

namespace BeldaTra.Controls
{
    public class ExtendedWebView : WebView
    {
        public event WillClearCookiesDelegate WillClearCookies;
        public event WebViewScrolledDelegate Scrolled;
        public event GetWebViewUrl GetWebUrl;
        public event GetCanGoBack GetCanGoBack;
        public event GetCanGoForward GetCanGoForward;

        /// <summary>
        /// The result comes from the last subscribed handler, not from the base WebView.
        /// </summary>
        public bool CanGoBack()
        {
            return GetCanGoBack();
        }

        public bool CanGoForward()
        {
            return GetCanGoForward();
        }

        public string PageUrl()
        {
            return GetWebUrl();
        }

        public void DidScroll(Point offset)
        {
            if (Scrolled != null)
            {
                Scrolled(offset);
            }
        }

        public void ClearCookies()
        {
            if (WillClearCookies != null)
            {
                WillClearCookies();
            }
        }
    }
}
