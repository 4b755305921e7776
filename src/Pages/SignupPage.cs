/*
 * A modal page that loads a fixed contact web page in a WebView, with a Close button that pops it.
 */
using Xamarin.Forms;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
	public class SignupPage : PerformantContentPage
	{
		public SignupPage ()
		{
			Title = "Contact Us";
			ToolbarItems.Add (new ToolbarItem ("Close", null, () => {
				Navigation.PopModalAsync ();
			}));

		
			Content = new WebView {
				Source = "http://redirect.example/new_customer_info?os=android"
			};
		}
	}
}
