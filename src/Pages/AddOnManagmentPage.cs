/*
 * Shows a hub site's add-ons on a scrolling page and lets the user add, edit or remove them within
 * a slot limit. The constructor parses the site's "addons" JSON array into HubAddon objects. It
 * keeps every one in Addons and those whose state is true in ActiveAddons; both lists hold the
 * same instances, so changing State through one is seen in the other. CreateInterface lays out one
 * card per active add-on, plus a create button while slots remain. Adding or removing sends the
 * whole active list to API.SetHubsiteData; on success, SetAddonData rebuilds this page and
 * refreshes the parent settings page.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using BeldaTra.Misc;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
	public class AddOnManagmentPage : PerformantContentPage
	{
		/// <summary>
		/// siteObject must carry an "addons" array and a "uuid". ParseAddons runs before parentView
		/// is set, which works because parsing never touches the parent page.
		/// </summary>
		public AddOnManagmentPage (JObject siteObject, int maxAddons, HubSettingsPage parent)
		{
			this.maxAddons = maxAddons;
			this.siteAddons = (JArray)siteObject ["addons"];
			Title = "Hub Site Add-Ons";
			siteId = siteObject ["uuid"].ToString ();
			ParseAddons();
			parentView = parent;
	
		}
		/// <summary>
		/// The parent page is refreshed too, since it shows the same add-ons.
		/// </summary>
		public void SetAddonData(List<HubAddon> addons){
		
			// The given list becomes the one CreateInterface reads and later requests send;
			// callers in this page pass ActiveAddons itself after changing it in place.
			ActiveAddons = addons;
			CreateInterface ();
			parentView.UpdateUI ();
		
		}
		/// <summary>
		/// Each entry must have enabler, addon-name, addon-tagline, addon-shortname and an editable
		/// array. Only addon-state may be absent, and it then counts as inactive.
		/// </summary>
		private void ParseAddons(){
			foreach (JToken addon in siteAddons) {
				HubAddon newAddon = new HubAddon ();
				newAddon.Enabler = addon["enabler"].ToString ();
				if (addon ["addon-state"] != null)
					newAddon.State = addon ["addon-state"].ToObject<bool> ();
				else
					newAddon.State = false;
				newAddon.Name = addon ["addon-name"].ToString ();
				newAddon.Tagline = addon ["addon-tagline"].ToString ();
				newAddon.ShortName = addon ["addon-shortname"].ToString ();
				List<HubEditable> editables = new List<HubEditable> ();
				foreach(JToken editable in addon["editable"]){
					HubEditable newEditable = new HubEditable();

					newEditable.DisplayName = editable["display_name"].ToString();
					newEditable.DefaultValue = editable["default_value"].ToString();
					newEditable.DbFieldName = editable["dbfield_name"].ToString();
					newEditable.InputType = editable["input_type"].ToString();
					editables.Add(newEditable);
				}
				newAddon.Editables = editables.ToArray ();

				// An active add-on goes into both lists as the same object.
				if (newAddon.State==true)
					ActiveAddons.Add(newAddon);
				Addons.Add (newAddon);
			}
      
		}
		protected override void CreateInterface ()
		{
			// Built again on every appearance, so it starts from an empty layout.
			layout = new RelativeLayout ();
			View lastView = null;

			if (ActiveAddons.Count > 0) {

				Label headerLabel = new Label ();

					// Example: with 2 active of 3 allowed, the text reads "2 of your total 3". At
					// 3 of 3 the full-slot message appears, and further down no create button is
					// added.
					if (ActiveAddons.Count < maxAddons)
						headerLabel.Text = String.Format ("You are currently using {0} of your total {1} Add-Ons.", ActiveAddons.Count, maxAddons);
					else
						headerLabel.Text = "You have used all of your available Add-On slots.\nYou must remove at least 1 add-on before adding another.";
					
	
				headerLabel.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Small);
				headerLabel.XAlign = TextAlignment.Center;
				headerLabel.YAlign = TextAlignment.Center;

				layout.Children.Add (headerLabel, Constraint.Constant (10), Constraint.Constant (0),
				                    Constraint.Constant (Display.Size.Width - 20), Constraint.Constant (100));
				lastView = headerLabel;

				Label shadow = new Label ();
				shadow.Text = "";

		
				// An empty label placed 30 below the header's top. lastView moves to it, so the
				// first card is positioned 50 below its bottom.
				layout.Children.Add (shadow, Constraint.Constant (10), Constraint.RelativeToView (headerLabel, (arg1, arg2) => arg2.Bounds.Y + 30),
					Constraint.Constant (Display.Size.Width - 20), Constraint.Constant (5));
				lastView = shadow;


				foreach (HubAddon addon in ActiveAddons) {




					Label nameLabel = new Label ();
					nameLabel.Text = addon.Name;

					nameLabel.Font = Font.OfSize ("MuseoSans-500", NamedSize.Large);
					nameLabel.XAlign = TextAlignment.Center;
					nameLabel.YAlign = TextAlignment.Center;

					// Each name label sits 50 below the bottom of the current lastView, which
					// after the first card is the previous card's spacer, so cards stack in list
					// order.
					layout.Children.Add (nameLabel, Constraint.Constant (10), Constraint.RelativeToView (lastView, (arg1, arg2) => arg2.Bounds.Y + arg2.Bounds.Height + 50),
						Constraint.Constant (Display.Size.Width - 20), Constraint.Constant (50));

					lastView = nameLabel;

					Button editButton = new Button ();
					editButton.Text = "Edit";
					editButton.BorderRadius = 5;
					editButton.BorderWidth = 2;
					editButton.BorderColor = Color.FromHex (App.LikeableOrange);
					editButton.BackgroundColor = Color.FromHex (App.LikeableOrange);
					editButton.TextColor = Color.White;
					editButton.Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium);

					// The foreach variable is captured per iteration, so each button acts on its
					// own add-on.
					editButton.Clicked += (a, b) => {
						EditAddon (addon);
					};

					// Edit fills the right half and Remove the left, both 50 below the name
					// label's top. For a 320-wide display, Edit starts at x 185 and Remove at x
					// 25, each 110 wide.
					layout.Children.Add (editButton, Constraint.Constant (Display.Size.Width * 0.5 + 25), Constraint.RelativeToView (lastView, (arg1, arg2) => arg2.Bounds.Y + 50),
						Constraint.Constant (Display.Size.Width * 0.5 - 50), Constraint.Constant (50));

					Button removeButton = new Button ();
					removeButton.Text = "Remove";
					removeButton.BorderRadius = 5;
					removeButton.BorderWidth = 2;
					removeButton.BorderColor = Color.FromHex ("F26666");
					removeButton.BackgroundColor = Color.FromHex ("F26666");
					removeButton.TextColor = Color.White;
					removeButton.Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium);

					removeButton.Clicked += (a, b) => {
						RemoveAddon (addon);
					};

					layout.Children.Add (removeButton, Constraint.Constant (25), Constraint.RelativeToView (editButton, (arg1, arg2) => arg2.Bounds.Y),
						Constraint.Constant (Display.Size.Width * 0.5 - 50), Constraint.Constant (50));


					Button cell = new Button ();
					cell.BorderColor = Color.FromHex ("EBEBEB");
					cell.BorderRadius = 10;
					cell.BorderWidth = 1;
					cell.BackgroundColor = Color.White;

					// A bordered blank button drawn behind the card, starting 5 left of and above
					// the name label. Its height is twice Remove's height plus 20, which is 120
					// for the 50-high buttons, so it covers the name and both buttons; LowerChild
					// keeps it beneath them.
					layout.Children.Add (cell, Constraint.RelativeToView (nameLabel, (forParent, forSelf) => forSelf.Bounds.X - 5),
						Constraint.RelativeToView (nameLabel, (forParent, forSelf) => forSelf.Bounds.Y-5),
						Constraint.Constant (Display.Size.Width - 10), Constraint.RelativeToView (removeButton, (forParent, forSelf) => forSelf.Bounds.Height * 2 + 20));

					layout.LowerChild (cell);

					BoxView spacer = new BoxView ();
					spacer.Color = Color.Transparent;

					// A 10-high transparent box below Remove that serves as the anchor for the
					// next card or the create button.
					layout.Children.Add (spacer, Constraint.Constant (30), Constraint.RelativeToView (removeButton, (forParent, forSelf) => forSelf.Bounds.Y +forSelf.Bounds.Height),
						Constraint.Constant (Display.Size.Width - 60), Constraint.Constant (10));
					lastView = spacer;
				}





			} else {
				Label headerLabel = new Label ();
				headerLabel.Text = "You don't have any Add-Ons yet.\nTap the button below to create one!";
				headerLabel.Font = Font.OfSize ("MuseoSlab-300", NamedSize.Medium);
				headerLabel.XAlign = TextAlignment.Center;
				headerLabel.YAlign = TextAlignment.Center;
				layout.Children.Add (headerLabel, Constraint.Constant (10), Constraint.Constant (0),
					Constraint.Constant (Display.Size.Width - 20), Constraint.Constant (100));
				lastView = headerLabel;
			}

			// The create button appears only while a slot is free. With no active add-ons it is
			// placed relative to the empty-state header instead of a card spacer.
			if (ActiveAddons.Count < maxAddons) {

				createNewButton = new Button ();
				createNewButton.Text = "Create an Add-On";
				createNewButton.BorderRadius = 5;
				createNewButton.BorderWidth = 2;
				createNewButton.BorderColor = Color.FromHex (App.LikeableOrange);
				createNewButton.BackgroundColor = Color.FromHex (App.LikeableOrange);
				createNewButton.TextColor = Color.White;
				createNewButton.Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium);
				createNewButton.Clicked += CreateNewAddon;

				layout.Children.Add (createNewButton, Constraint.Constant (30), Constraint.RelativeToView (lastView, (arg1, arg2) => arg2.Bounds.Y + arg2.Bounds.Height + 50),
					Constraint.Constant (Display.Size.Width - 60), Constraint.Constant (50));


				Button footer = new Button ();

				footer.BorderRadius = 10;
				footer.BorderWidth = 2;
				footer.BorderColor = Color.White;
				footer.BackgroundColor = Color.White;


				// A white box 10 larger on each side that frames the create button; LowerChild
				// sends it behind.
				layout.Children.Add (footer, Constraint.RelativeToView (createNewButton, (arg1, arg2) => arg2.Bounds.X - 10), 
					Constraint.RelativeToView (createNewButton, (arg1, arg2) => arg2.Bounds.Y - 10),
					Constraint.RelativeToView (createNewButton, (arg1, arg2) => arg2.Bounds.Width + 20),
					Constraint.RelativeToView (createNewButton, (arg1, arg2) => arg2.Bounds.Height + 20));

				layout.LowerChild (footer);

				BoxView spacer = new BoxView ();
				spacer.Color = Color.Transparent;

				// Transparent padding 50 below the create button, giving the end of the scrolled
				// content some room after the button.
				layout.Children.Add (spacer, Constraint.Constant (30), Constraint.RelativeToView (createNewButton, (forParent, forSelf) => forSelf.Bounds.Y +forSelf.Bounds.Height +50),
					Constraint.Constant (Display.Size.Width - 60), Constraint.Constant (50));
			
			}



			layout.BackgroundColor = Color.FromHex ("efeff5");

			// The layout is wrapped in a ScrollView so a long list of cards can scroll. Assigning
			// Content replaces whatever the page showed before.
			ScrollView scroll = new ScrollView ();
			scroll.Content = layout;
			scroll.BackgroundColor = Color.FromHex("efeff5");
			Content = scroll;

		}
		/// <summary>
		/// Offers the purchase options and only writes the chosen text to the console. The result
		/// is "Cancel" or null when nothing is picked.
		/// </summary>
		private void BuyMoreAddonsClicked(object sender, EventArgs e){
			Device.BeginInvokeOnMainThread(async ()=>{

				string[] potentialUnlockOptions = new string[] { "Add 1 Add-On ($1.99)", "Add 3 Add-Ons ($4.99)", "Add 5 Add-Ons ($7.99)" };



				string unlockChoise  =  await DisplayActionSheet("Unlock More Add-Ons", "Cancel", null,potentialUnlockOptions );
				Console.WriteLine("Unlock: "+unlockChoise);

			});
		}
		private void EditAddon(HubAddon addon){
			// The edit page receives the add-on, the shared active list, the site id and this
			// page, and is shown modally inside its own navigation bar.
			EditAddonPage editPage = new EditAddonPage (addon, ActiveAddons, siteId, this);
			NavigationPage navigationPage = new NavigationPage (editPage);
			navigationPage.BarBackgroundColor = Color.FromHex (App.LikeableOrange);
			navigationPage.BarTextColor = Color.White;
			Navigation.PushModalAsync (navigationPage);
		}
		private void RemoveAddon(HubAddon addon){
			Device.BeginInvokeOnMainThread (async () => {
				bool remove = await DisplayAlert ("Remove Add-On?", String.Format("Would you like to remove the {0} add-on?",addon.Name), "Yes", "No");

				if(remove){
					// The add-on is taken out and put back at the same index with State false, so
					// the list sent to the server still contains it, now switched off. Since
					// Addons holds the same object, it also becomes offerable again in
					// CreateNewAddon.
					int position = ActiveAddons.IndexOf(addon);
					ActiveAddons.RemoveAt(position);
					addon.State = false;
					ActiveAddons.Insert(position, addon);

					API api = new API ();
					api.DidSetHubsiteData += delegate(bool ok) {
						Device.BeginInvokeOnMainThread (() => {
							if (ok) {
								// Only after the server accepts the change is the entry dropped
								// from the active list, at the index found before the request, and
								// the page rebuilt.
								ActiveAddons.RemoveAt (position);
								SetAddonData (ActiveAddons);
							} else {
								DisplayAlert ("Failed to Remove Add-On Data", "Please check your network settings and try again.\n(Error Code: banana)", "OK");
							}
						});
					};
					api.SetHubsiteData(ActiveAddons, siteId);
				}
			});
		}
		/// <summary>
		/// Every parsed add-on, active or not. CreateNewAddon offers those whose State is false.
		/// </summary>
		List<HubAddon> Addons = new List<HubAddon>();
		List<HubAddon> ActiveAddons = new List<HubAddon>();
		JArray siteAddons;
		int maxAddons;
		Button createNewButton;
		string siteId;
		HubSettingsPage parentView;
		/// <summary>
		/// Replaced by a new RelativeLayout each time CreateInterface runs.
		/// </summary>
		RelativeLayout layout = new RelativeLayout();
		
		private void CreateNewAddon(object sender, EventArgs e){
			Device.BeginInvokeOnMainThread (async ()=>{

			// Offered add-ons are keyed by name, so names must be unique: Dictionary.Add throws on
			// a repeated name.
			Dictionary<string, HubAddon> availableAddons = new Dictionary<string, HubAddon>();
			List<string> options = new List<string>();
			// Check to see if they have any add ons available
			foreach (HubAddon addon in Addons){
				if(addon.State==false){
					options.Add(addon.Name);
					availableAddons.Add(addon.Name, addon);
				}
			}
			if(options.Count > 0){
				string choice = await DisplayActionSheet ("Which type of Add-On do you want to create?", "Cancel", null, options.ToArray ());
				// DisplayActionSheet returns the cancel button's text when the user cancels, and
				// null when the sheet is dismissed without a button.
				if(choice != "Cancel" && choice != null){
					// The choice is one of the offered names, so the lookup finds it.
					HubAddon a = availableAddons[choice];
					// State is set and the add-on appended before the request, so the sent list
					// already includes it. The page is rebuilt only when the request reports
					// success.
					a.State= true;
					ActiveAddons.Add(a);
					API api = new API();
					api.DidSetHubsiteData += delegate(bool ok) {
						Device.BeginInvokeOnMainThread (() => {
							if (ok) {
								SetAddonData(ActiveAddons);
							} else {
								DisplayAlert ("Failed to Create Add-On", "Please check your network settings and try again.\n(Error Code: pineapple)", "OK");
							}
						});
					};
					api.SetHubsiteData(ActiveAddons, siteId);
				}
			}else{
				// Reached when every add-on is already active.
				await DisplayAlert("All Add-Ons Are in Use", "You are using all the available Add-ons.", "OK");
			}
			});

		}
	}
}
