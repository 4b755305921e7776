/*
 * Collects a username and password for another account and checks them through
 * API.CheckValidLogin. On success it pops back and asks the StoredAccountsPage that opened it to
 * rebuild its list. The constructor builds a form-style TableView with the two entry cells plus a
 * Save row and a Cancel row. Save runs SubmitLogin, and Cancel only pops the page.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Core;
using XLabs.Forms.Controls;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
	public class ConnectLikeableAccount : PerformantContentPage
	{
		EntryCell username;
		ExtendedEntryCell password;
		/// <summary>
		/// The page that pushed this one, kept so that a successful check can refresh its account
		/// list through UpdateData.
		/// </summary>
		StoredAccountsPage parentPage;
		public ConnectLikeableAccount (StoredAccountsPage parent)
		{
			this.Title = "Connect";
			this.parentPage = parent;
			TableView tableview = new TableView ();
			TableRoot root = new TableRoot ();
			TableSection loginSection = new TableSection ();
			username = new EntryCell ();
			username.Label = "Username:";
			username.Placeholder = "Required";
			password = new ExtendedEntryCell ();
			password.Label = "Password:";
			password.Placeholder = "Required";
			password.IsPassword = true;
			loginSection.Add (username);
			loginSection.Add (password);
			var doLogin = new TextCell ();
			doLogin.Text = "Save";
			doLogin.TextColor = Color.FromHex("2196F3");
			doLogin.Tapped += SubmitLogin;
			var cancelLogin = new TextCell ();
			cancelLogin.Text = "Cancel";
			cancelLogin.TextColor = Color.FromHex("EB0C31");
			cancelLogin.Tapped += (object sender, EventArgs e) => {
				Navigation.PopAsync();
			};
			var loginButtonsSection = new TableSection ();
			loginButtonsSection.Add (doLogin);
			loginButtonsSection.Add (cancelLogin);
			root.Add (loginSection);
			root.Add (loginButtonsSection);
			tableview.Root = root;
			tableview.Intent = TableIntent.Form;
			tableview.BackgroundColor = Color.White;
			Content = tableview;
		}

		/// <summary>
		/// Shows the modal loader, then branches on the callback. Empty data with ok true ends in
		/// success. Empty data with ok false reports bad credentials. Data equal to "NO_MATCH"
		/// reports the account as already added and clears both fields.
		/// </summary>
		void SubmitLogin (object sender, EventArgs e)
		{
			var loader = DependencyService.Get<BeldaTra.Interfaces.IModalLoadingIndicator> ();
			loader.Start();
			BeldaTra.Core.API api = new BeldaTra.Core.API ();
			api.CheckValidLogin  (username.Text, password.Text);
			api.CheckLoginFinished += delegate(bool ok, string data) {
				// The callback's UI work is marshalled onto the main thread, since alerts, the
				// loader and navigation are all touched from here.
				Device.BeginInvokeOnMainThread (() => {
					if (string.IsNullOrEmpty (data)) {
						if (ok) {
							loader.Success ();
							// The pop is awaited before UpdateData, so the list is rebuilt on the
							// page that is now visible again.
							Device.BeginInvokeOnMainThread (async () => {
								await Navigation.PopAsync ();
								parentPage.UpdateData ();
							});
						} else {
							loader.End ();
							DisplayAlert ("Failed to Add Your Likeable Hub Account", "Please double check your username and password and try again.\n" +
								"(Error Code: snail)", "OK");
						}
					} else if (data == "NO_MATCH") {
						loader.End ();
						DisplayAlert ("Account Already Added", "You have already added this Likeable Hub account.\n" +
							"(Error Code: log)", "OK");
						username.Text = string.Empty;
						password.Text = string.Empty;
					}
				});
			};
		}
	}
}
