/*
 * Shows an empty page titled Billing, with no content added.
 */
using Xamarin.Forms;

namespace BeldaTra.Pages
{
	public class BillingPage : PerformantContentPage
	{
		public BillingPage ()
		{
			this.Title = "Billing";
		}
	}
}
