/*
 * Opens the given address in the base web page, passing empty strings for its other two arguments.
 */
using Xamarin.Forms;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
	public class ViewAccountPage : NewsItemWebView
	{
		public ViewAccountPage (string url) : base (url, string.Empty, string.Empty)
		{
		}
	}
}
