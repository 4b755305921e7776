/*
 * Web view signatures: callbacks for a text selection range, a scroll offset and cookie clearing,
 * plus getters for the current URL and whether back or forward navigation is possible.
 */
using Xamarin.Forms;
using BeldaTra.Misc;
using BeldaTra.Interfaces;

namespace BeldaTra.Controls
{
	public delegate void WillSelectTextDelegate(int from, int to);

	public delegate string GetWebViewUrl();

	public delegate void WebViewScrolledDelegate(Point offset);

	public delegate bool GetCanGoBack();

	public delegate bool GetCanGoForward();

	public delegate void WillClearCookiesDelegate();

}
