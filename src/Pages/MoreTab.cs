/*
 * Builds the More tab's menu as a TableView of image cells, and each tapped cell pushes its page
 * onto the navigation stack. CreateInterface picks the cells: Analytics only for non-free
 * subscriptions or more than one stored account, Developer only when DEV_MODE is YES, and Pending
 * Offline Posts only while pending posts exist. OnAppearing keeps that last cell in step with the
 * pending posts. It also consumes the willOpen flags set by the ForceOpen methods, so a page
 * requested off Android is pushed the next time the tab appears. ForceReload reruns that step on
 * demand.
 */
using System;

using Xamarin.Forms;

using BeldaTra.Interfaces;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
	public class MoreTab : PerformantContentPage
	{
		/// <summary>
		/// Handed to the pages that take a manager, and retitled to More on each OnAppearing.
		/// </summary>
		public TabPageManager tabManager;

		ImageCell settingsCell, pendingPostsCell, listeningCell, linkAccountsCell, analyticsCell, billingCell, devCell, inboxCell, resourcesCell;
		TableSection tableSection;
		TableView table;

		/// <summary>
		/// Set by a ForceOpen call when not on Android, and cleared in OnAppearing before the push,
		/// so each request opens one page.
		/// </summary>
		bool willOpenConnectAccount = false;
		bool willOpenListening = false;
		bool willOpenSettings = false;

		public MoreTab (TabPageManager manager)
		{
			tabManager = manager;
			this.Title="More";
			this.Icon=(FileImageSource)ImageSource.FromFile("more_tab_icon.png");
		}

		/// <summary>
		/// Calls OnAppearing directly, so the pending-posts cell and any waiting willOpen flag are
		/// handled without the tab having to reappear.
		/// </summary>
		public void ForceReload ()
		{
			this.OnAppearing ();
		}

		/// <summary>
		/// On Android, ConnectSocialAccounts is pushed at once and the flag is cleared; otherwise
		/// only the flag is raised for OnAppearing. ForceOpenListening and ForceOpenSettings follow
		/// the same pattern for their pages.
		/// </summary>
		public void ForceOpenConnectAccount (bool isAndroid = false)
		{
			if (!isAndroid) {
				this.willOpenConnectAccount = true;
			} else {
				willOpenConnectAccount = false;

				ConnectSocialAccounts page = new ConnectSocialAccounts (this);
				Navigation.PushAsync (page);
			}
		}

		public void ForceOpenListening (bool isAndroid = false)
		{
			if (!isAndroid) {
				this.willOpenListening = true;
			} else {
				willOpenListening = false;

				ListeningTab page = new ListeningTab ();
				Navigation.PushAsync (page);
			}
		}

		/// <summary>
		/// Returns the pushed page, with its URL set and refreshed as the Hub Site
		/// cell does.
		/// </summary>
		public HubTab ForceOpenHubsite()
		{
			// Unlike the Hub Site cell, this does not await PushAsync, so the URL is set and the
			// site refreshed right after the push starts.
			HubTab page = new HubTab (tabManager);
			Navigation.PushAsync (page);
			page.SetWebPageUrl(DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_HUB_URL"));
			page.RefreshSite();
			return page;
		}

		public void ForceOpenSettings (bool isAndroid = false)
		{
			if (!isAndroid) {
				this.willOpenSettings = true;
			} else {
				willOpenSettings = false;

				SettingsTab page = new SettingsTab (tabManager);
				Navigation.PushAsync (page);
			}
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			tabManager.Title = "More";
				
			// Uses tableSection and table, which CreateInterface creates. A re-added cell is
			// appended after Settings and Developer, unlike its first place before Settings, and
			// Root is replaced so the TableView shows the changed section.
			if (PendingPostsManager.MainManager.HasPendingPosts ()) {
				if (!tableSection.Contains (pendingPostsCell)) {
					tableSection.Add (pendingPostsCell);

					table.Root = new TableRoot { tableSection };
				}
			} else {
				if (tableSection.Contains (pendingPostsCell)) {
					tableSection.Remove (pendingPostsCell);

					table.Root = new TableRoot { tableSection };
				}
			}

			// If several flags are set, all three pages are pushed in the order connect,
			// listening, settings, which leaves Settings on top.
			if (willOpenConnectAccount) {
				willOpenConnectAccount = false;

				ConnectSocialAccounts page = new ConnectSocialAccounts (this);
				Navigation.PushAsync (page);
			}

			if (willOpenListening) {
				willOpenListening = false;

				ListeningTab page = new ListeningTab ();
				Navigation.PushAsync (page);
			}

			if (willOpenSettings) {
				willOpenSettings = false;

				SettingsTab page = new SettingsTab (tabManager);
				Navigation.PushAsync (page);
			}
		}

		protected override void CreateInterface ()
		{
			listeningCell = new ImageCell {
				ImageSource = ImageSource.FromFile ("more_listening_icon.png"),
				Text = "Listening"
			};

			listeningCell.Tapped += (object sender, EventArgs e) => {
				ListeningTapped(sender, e);
			};

			linkAccountsCell = new ImageCell {
				ImageSource = ImageSource.FromFile ("more_connect_icon.png"),
				Text = "Connect Social Accounts"
			};

			linkAccountsCell.Tapped += (object sender, EventArgs e) => {
				ManageSocialAccountsTapped(sender, e);
			};

			analyticsCell = new ImageCell {
				ImageSource = ImageSource.FromFile ("analytics_more_icon.png"),
				Text = "Analytics"
			};

			analyticsCell.Tapped += (object sender, EventArgs e) => {
				AnalyticsTapped (sender, e);
			};

			settingsCell = new ImageCell {
				ImageSource = ImageSource.FromFile ("settings_more_icon.png"),
				Text = "Settings"
			};

			settingsCell.Tapped += (object sender, EventArgs e) => {
				SettingsTapped(sender, e);
			};

			billingCell = new ImageCell {
				ImageSource = ImageSource.FromFile ("billing_icon.png"),
				Text = "Billing"
			};

			billingCell.Tapped += (object sender, EventArgs e) => {
				BillingTapped(sender, e);
			};

			pendingPostsCell = new ImageCell {
				Text = "Pending Offline Posts",
				ImageSource = ImageSource.FromFile ("more_pending_posts.png")
			};

			pendingPostsCell.Tapped += PendingPostsTapped;

			resourcesCell = new ImageCell {
				Text = "Resources"
			};

			resourcesCell.Tapped += (object sender, EventArgs e) => {
				ResourcesPage page = new ResourcesPage(tabManager);
				Navigation.PushAsync(page);
			};

			inboxCell = new ImageCell {
				Text = "Inbox"
			};

			inboxCell.Tapped += (object sender, EventArgs e) => {
				InboxPage page = new InboxPage();
				Navigation.PushAsync(page);
			};

			tableSection = new TableSection ();

			ImageCell hubSiteCell = new ImageCell {
				Text="Hub Site",
				ImageSource = ImageSource.FromFile("hub_tab_icon.png")
			};

			// Waits for the push to finish before giving the page the hub URL from secure storage
			// and refreshing it.
			hubSiteCell.Tapped += async (object sender, EventArgs e) => {
				HubTab page = new HubTab (tabManager);
				await Navigation.PushAsync (page);
				page.SetWebPageUrl(DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_HUB_URL"));
				page.RefreshSite();
			};

			// Cells appear in the order they are added: Hub Site first, Settings and Developer
			// last.
			tableSection.Add(hubSiteCell);


			tableSection.Add(listeningCell);
			tableSection.Add(linkAccountsCell);

			var subType = DependencyService.Get<ILocalStorage> ().GetStringSecure ("SUBSCRIPTION_TYPE");

			var api = new API ();
			var existingAccounts = api.GetStoredAccounts ();

			// A missing subscription type also differs from "free" and so shows Analytics. A free
			// user with two stored accounts gets the cell; a free user with one does not.
			if ((subType != "free") || (existingAccounts.Count > 1)) {
				tableSection.Add (analyticsCell);
			}

			// Added here it sits before Settings; OnAppearing handles later changes to the pending
			// posts.
			if (PendingPostsManager.MainManager.HasPendingPosts ()) {
				tableSection.Add (pendingPostsCell);
			}

			tableSection.Add (settingsCell);

			var settingDev = DependencyService.Get<ILocalStorage> ().GetStringSecure ("DEV_MODE");

			// Only the exact string YES adds the Developer cell; devCell stays null otherwise.
			if (settingDev == "YES") {
				devCell = new ImageCell {
					Text = "Developer",
					ImageSource = ImageSource.FromFile ("dev_icon.png")
				};

				devCell.Tapped += DevTapped;

				tableSection.Add (devCell);
			}

			table = new TableView{ 
				Intent = TableIntent.Form,
				Root = new TableRoot{
					tableSection
				},
				BackgroundColor = Color.White
			};

			Content = table;
		}

		private void PendingPostsTapped(object sender, EventArgs e)
		{
			PendingPostsPage page = new PendingPostsPage();
			Navigation.PushAsync (page);
		}

		void DevTapped (object sender, EventArgs e)
		{
			DeveloperPanel page = new DeveloperPanel ();
			Navigation.PushAsync (page);
		}

		void BillingTapped(object sender, EventArgs e)
		{
			var page = new BillingPage ();
			Navigation.PushAsync (page);
		}

		void AnalyticsTapped(object sender, EventArgs e)
		{
			var page = new AnalyticsPage ();
			Navigation.PushAsync (page);
		}

		void ManageSocialAccountsTapped (object sender, EventArgs e)
		{
			ConnectSocialAccounts page = new ConnectSocialAccounts (this);
			Navigation.PushAsync (page);
		}

		void ListeningTapped (object sender, EventArgs e)
		{
			ListeningTab page = new ListeningTab ();
			Navigation.PushAsync (page);
		}

		void SettingsTapped (object sender, EventArgs e)
		{
			SettingsTab page = new SettingsTab (tabManager);
			Navigation.PushAsync (page);
		}
	}
}
