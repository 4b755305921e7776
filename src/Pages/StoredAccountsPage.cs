/*
 * Lists the signed-in account and every other stored account. The user can switch to one by
 * tapping it, remove one by long-tapping it, or add one through ConnectLikeableAccount. The
 * constructor and UpdateData build the same table, and UpdateData replaces Content wholesale, so
 * it is the refresh path after an account is added or removed. Switching empties secure storage
 * before logging in with the stored hashed password. On failure the saved values are written back;
 * on success the previous account's cached files are deleted and the main page is rebuilt.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Core;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using BeldaTra.Interfaces;
using System.IO;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Controls;

namespace BeldaTra.Pages
{
	public class StoredAccountsPage : PerformantContentPage
	{
		BeldaTra.Core.API api;
		/// <summary>
		/// Username shown as the current account; stored accounts with exactly this username are
		/// left out of the other list.
		/// </summary>
		string signedInAccount;
		/// <summary>
		/// Reassigned on each UpdateData, so it only ever holds the section from the latest build.
		/// </summary>
		TableSection otherAccountsSection;
		public StoredAccountsPage (string signedInAccount)
		{
			this.signedInAccount = signedInAccount;
			api = new BeldaTra.Core.API ();
			// When no saved accounts file exists in the documents folder yet, the current
			// credentials from secure storage are saved first, so the signed-in account is in the
			// stored list from the first visit.
			string savedAccountsPath = System.IO.Path.Combine(DependencyService.Get<BeldaTra.Interfaces.ILocalStorage> ().PathToDocumentFolder (), "saved_accounts.likeable");
			if(!System.IO.File.Exists(savedAccountsPath)){
				var storage = DependencyService.Get<ILocalStorage> ();

				api.SaveAccountLocally (storage.GetStringSecure ("USERINFO_UN"), storage.GetStringSecure ("USERINFO_BPASS"));
			}
			this.Title = "Saved Accounts";
			TableView tableview = new TableView ();
			TableRoot root = new TableRoot ();
			var currentAccountSection = new TableSection();
			currentAccountSection.Title = "Current Likeable Hub Account";
			currentAccountSection.Add (new TextCell () { Text = signedInAccount });
			otherAccountsSection = new TableSection ();
			otherAccountsSection.Title = "Other Likeable Hub Accounts";
			List<StoredAccount> accounts = api.GetStoredAccounts ();
			// Each cell's handlers capture the loop's account, and C# foreach gives a fresh
			// variable per iteration, so each cell acts on its own username and hash.
			foreach (StoredAccount account in accounts) {
				if (account.Username != signedInAccount) {
					var textcell = new GestureImageCell ();
					textcell.Text = account.Username;
					textcell.Tapped += (sender, e) => {
						SwitchToAccount(account.Username, account.HashedPassword);
					};
					textcell.LongTap += () => {
						RemoveAccount(account.Username, account.HashedPassword);
					};
					otherAccountsSection.Add (textcell);
				}
			}
			var addAccountSection = new TableSection ();
			TextCell addAccountTextCell = new TextCell ();
			addAccountTextCell.Text = "Add Likeable Hub Account";
			addAccountTextCell.TextColor = Color.FromHex("2196F3");
			addAccountTextCell.Tapped += (sender, e) => {
				Navigation.PushAsync(new ConnectLikeableAccount(this));
			};
			addAccountSection.Add (addAccountTextCell);
			root.Add (currentAccountSection);
			// An empty section is left out so no bare header shows, e.g. when the only stored
			// account is the signed-in one.
			if (otherAccountsSection.Count > 0) {
				root.Add (otherAccountsSection);
			}
			root.Add (addAccountSection);
			tableview.Root = root;
			tableview.Intent = TableIntent.Menu;
			tableview.BackgroundColor = Color.White;
			Content = tableview;
		}

		/// <summary>
		/// password is the stored hashed password, passed straight to LogInUser.
		/// </summary>
		void SwitchToAccount (string username, string password)
		{
			Device.BeginInvokeOnMainThread (async () => {
				var loading = DependencyService.Get<IModalLoadingIndicator>();
				string acceptString = await DisplayActionSheet ("Switch Account?", "Cancel", "Switch to " + username);
				// DisplayActionSheet returns the tapped button's text, so only the exact "Switch
				// to" label proceeds; Cancel or dismissing leaves everything untouched.
				if (acceptString == "Switch to " + username) {
					loading.Start();
					MainDispatch.LogInfo ("Switching to Account: " + username);
					var storage = DependencyService.Get<ILocalStorage> ();
					// All six secure values are read before DeleteAllInKeychain wipes them,
					// because the failure branch needs them to put the previous account back.
					string un = storage.GetStringSecure ("USERINFO_UN");
					string bpass = storage.GetStringSecure ("USERINFO_BPASS");
					string token = storage.GetStringSecure ("USERINFO_TOKENPASS");
					string pass = storage.GetStringSecure ("USERINFO_PASS");
					string legUser = storage.GetStringSecure ("LegacyUser");
					string social = storage.GetStringSecure ("SocialAccounts");

					storage.DeleteAllInKeychain ();

					// A fresh API instance carries the LoginCompleted handler. It also replaces
					// the field, so later RemoveAccount and UpdateData calls use this instance.
					api = new BeldaTra.Core.API ();
					api.LoginCompleted += delegate(int code) {
						// Only code 1 counts as success; any other code restores the old values
						// and is logged with the code.
						if (code == 1) {
							Device.BeginInvokeOnMainThread(() => {
								DeleteUnneededFiles(); // We delete ones prior account's news, posts, etc so we dont use up space on the device.
								loading.End();
								DependencyService.Get<IRecreateMainPage>().ReloadMainPage();
							});
						} else {
							Device.BeginInvokeOnMainThread(() => {
								// SaveStringSecure takes the value first and the key second.
								storage.SaveStringSecure(un, "USERINFO_UN");
								storage.SaveStringSecure(bpass, "USERINFO_BPASS");
								storage.SaveStringSecure(token, "USERINFO_TOKENPASS");
								storage.SaveStringSecure(pass, "USERINFO_PASS");
								storage.SaveStringSecure(legUser, "LegacyUser");
								storage.SaveStringSecure(social, "SocialAccounts");
								MainDispatch.LogError("Failed to Switch User's Account to " + username + ". Error Code: " + code);
								loading.End();
								DisplayAlert("Failed to Switch Account", "An error occured. Please check your internet settings and try again.\n" +
								"(Error Code: turtle)", "OK");
							});
						}
					};
					api.LogInUser (username, password, true);
				}
			});
		}

		/// <summary>
		/// Rebuilds a StoredAccount from the cell's username and hash to name the entry to remove,
		/// then redraws the list with UpdateData.
		/// </summary>
		void RemoveAccount (string username, string password)
		{
			Device.BeginInvokeOnMainThread (async () => {
				bool remove = await DisplayAlert ("Delete " + username + " Account?", "Continuing will delete all data related to this account off of this device.", "Continue", "Cancel");
				if (remove) {
					api.RemoveStoredAccount (new BeldaTra.Core.StoredAccount (){Username = username, HashedPassword = password});
					UpdateData ();
				}
			});
		}

		/// <summary>
		/// Removes per-account cache files from the documents folder, each one only if present. The
		/// pending_posts folder is emptied of files and, recursively, of subfolders, but the folder
		/// itself is kept.
		/// </summary>
		void DeleteUnneededFiles(){
			var local = DependencyService.Get<ILocalStorage> ();
			var path = local.PathToDocumentFolder ();

			if (File.Exists (System.IO.Path.Combine (path, "_postprogress_date.txt"))) {
				File.Delete (System.IO.Path.Combine (path, "_postprogress_date.txt"));
			}

			if (File.Exists (System.IO.Path.Combine (path, "_postprogress.txt"))) {
				File.Delete (System.IO.Path.Combine (path, "_postprogress.txt"));
			}

			if (File.Exists (System.IO.Path.Combine (path, "upcoming_cache.json"))) {
				File.Delete (System.IO.Path.Combine (path, "upcoming_cache.json"));
			}

			if (File.Exists (System.IO.Path.Combine (path, "news_subscriptions_remote.json"))) {
				File.Delete (System.IO.Path.Combine (path, "news_subscriptions_remote.json"));
			}

			if (File.Exists (System.IO.Path.Combine (path, "news_subscriptions_local.json"))) {
				File.Delete (System.IO.Path.Combine (path, "news_subscriptions_local.json"));
			}

			if (Directory.Exists (System.IO.Path.Combine (path, "pending_posts"))) {
				var dir = new DirectoryInfo (System.IO.Path.Combine (path, "pending_posts"));
				foreach (var file in dir.GetFiles()) {
					file.Delete ();
				}
				foreach (var directory in dir.GetDirectories()) {
					directory.Delete (true);
				}
			}
		}

		/// <summary>
		/// Rebuilds the whole table from api.GetStoredAccounts and swaps it in as Content. It
		/// mirrors the constructor's layout, so a change to one layout needs the same change in the
		/// other.
		/// </summary>
		public void UpdateData(){
			TableView tableview = new TableView ();
			TableRoot root = new TableRoot ();
			var currentAccountSection = new TableSection();
			currentAccountSection.Title = "Current Likeable Hub Account";
			currentAccountSection.Add (new TextCell () { Text = signedInAccount });
			otherAccountsSection = new TableSection ();
			otherAccountsSection.Title = "Other Likeable Hub Accounts";
			List<StoredAccount> accounts = api.GetStoredAccounts ();
			foreach (StoredAccount account in accounts) {
				if (account.Username != signedInAccount) {
					var textcell = new GestureImageCell ();
					textcell.Text = account.Username;
					textcell.Tapped += (sender, e) => {
						SwitchToAccount(account.Username, account.HashedPassword);
					};
					textcell.LongTap += () => {
						RemoveAccount(account.Username, account.HashedPassword);
					};
					otherAccountsSection.Add (textcell);
				}
			}
			var addAccountSection = new TableSection ();
			TextCell addAccountTextCell = new TextCell ();
			addAccountTextCell.Text = "Add Likeable Hub Account";
			addAccountTextCell.TextColor = Color.FromHex("2196F3");
			addAccountTextCell.Tapped += (sender, e) => {
				Navigation.PushAsync(new ConnectLikeableAccount(this));
			};
			addAccountSection.Add (addAccountTextCell);
			root.Add (currentAccountSection);
			if (otherAccountsSection.Count > 0) {
				root.Add (otherAccountsSection);
			}
			root.Add (addAccountSection);
			tableview.Root = root;
			tableview.Intent = TableIntent.Menu;
			Content = tableview;
		}
	}
}
