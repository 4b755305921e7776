/*
 * The app's root tabbed page. It creates three tabs and reacts to each tab switch by stopping the
 * new page's threads, resetting the navigation bar color and, for a HubTab, loading its stored
 * URL. Notification-bubble requests are passed on to whoever subscribes to the event.
 */
using Xamarin.Forms;
using System;

namespace BeldaTra.Pages {
	public class TabPageManager : TabbedPage {
		public TabPageManager() {
			CurrentPageChanged += CurrentTabChanged;

			Children.Add(new StorytellingTab(this, false, null));
			Children.Add(new IdeasTab(this));

			Children.Add(new MoreTab (this));
		}

		public event WillSetNotificationBubbleForTabDelegate WillSetNotificationBubbleForTab;
		public void SetNotificationBubbleForTab(string notification, int tabIndex)
		{
			if (WillSetNotificationBubbleForTab != null)
				WillSetNotificationBubbleForTab(notification, tabIndex);
			else
				Console.WriteLine("B:(");
			Console.WriteLine("A");
		}

		void CurrentTabChanged (object sender, EventArgs e) {
			// The current page must be a PerformantContentPage, or this cast throws.
			var page = (PerformantContentPage)CurrentPage;
			page.CloseAllThreads();

			var t = (StorytellingTab)Children[0];

			if (App.RootNavigationPage != null)
				App.RootNavigationPage.BarBackgroundColor = Color.FromHex (App.LikeableOrange);

			// Exact type equality is used here, so a subclass of HubTab does not match.
			if (CurrentPage.GetType () == typeof(HubTab)) {
				var hubTab = (HubTab)CurrentPage;
				var url = DependencyService.Get<BeldaTra.Interfaces.ILocalStorage>().GetStringSecure("USERINFO_HUB_URL");
				hubTab.SetWebPageUrl(url);
				hubTab.RefreshSite();
			}
		}

		/// <summary>
		/// The switch is queued on the main thread, but the page is returned at once. The caller
		/// may get it before it is current. An index out of range throws from the Children lookup.
		/// </summary>
		public Page SelectTab(int tab) {
			Device.BeginInvokeOnMainThread(() => {
				CurrentPage = Children[tab];
				SelectedItem = tab;
			});
			return Children[tab];
		}
	}
}
