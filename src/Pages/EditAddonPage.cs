using System;
using Xamarin.Forms;
using System.Collections.Generic;

using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Interfaces;
using BeldaTra.Core;
using BeldaTra.Misc;
using Newtonsoft.Json.Linq;


namespace BeldaTra.Pages
{
	/// <summary>
	/// Page responsible for editing addon fields.
	/// </summary>
	public class EditAddonPage : PerformantContentPage
	{
		Dictionary<string, string> addonDefaultValues = new Dictionary<string, string> ();
		HubAddon hubAddon;
		List<HubAddon> allAddons;

		RelativeLayout layout;
		string siteId;
		AddOnManagmentPage parentView;
		int itemIndex;

		public EditAddonPage (HubAddon addon, List<HubAddon> allAddons, string siteUuid, AddOnManagmentPage parent)
			: base()
		{
			hubAddon = addon;
			Title = "Edit Add-On";
			ToolbarItems.Add (new ToolbarItem ("Close", null, SaveAndClose, ToolbarItemOrder.Default, 0));
			layout = new RelativeLayout ();

			//Allows us to remove the addon from the list, modify it, and later insert it back into the same location
			if (allAddons.Contains (addon)) {
				// The index is kept so the edited add-on can go back into the same slot; if the
				// add-on is not in the list, itemIndex stays 0 and a save inserts it at the front.
				itemIndex = allAddons.IndexOf (addon);
				allAddons.Remove (addon);

			}
			this.allAddons = allAddons;

			siteId = siteUuid;
			parentView = parent;

			//First hold on to the default values so we can compare them when we close so that we can decide whether to save or not
			foreach (HubEditable editable in addon.Editables) {
				// Snapshot of each field's starting value, keyed by DbFieldName; two editables
				// sharing a DbFieldName make Add throw here.
				addonDefaultValues.Add (editable.DbFieldName, editable.DefaultValue);
			}
		}

		/// <summary>
		/// Compares every field against the snapshot; only a difference prompts the user, otherwise
		/// the page just closes.
		/// </summary>
		private void SaveAndClose ()
		{
			//First, we determine if a change has been made or not.
			//If a change has been made we send out an alert and allow the user to save the result or not.
			//If a change is not made we just close the page.

			bool changeMade = false;

			foreach (HubEditable editable in hubAddon.Editables) {
				var oldValue = addonDefaultValues [editable.DbFieldName];

				if (oldValue != editable.DefaultValue) {
					MainDispatch.LogInfo (String.Format ("\"{0}\" current value of \"{1}\" does not equal default value of \"{2}\"", editable.DbFieldName, editable.DefaultValue, oldValue));
					changeMade = true;
					// One differing field is enough to prompt, so the rest are not checked.
					break;
				}
			}

			if (changeMade) {
				Device.BeginInvokeOnMainThread(async () => {
					var shouldSave = await DisplayAlert ("Save Changes?", "Would you like to save your changes?", "Yes", "No");

					if (shouldSave) {
						// The add-on was taken out of the list in the constructor, so it must be
						// put back before the list is sent, or the server would receive the list
						// without it.
						allAddons.Insert (itemIndex, hubAddon);
						//Make the actual API call requried to store these changes on the server
						var api = new API ();
						api.SetHubsiteData (allAddons, siteId);

						await Navigation.PopModalAsync ();
						// The parent page gets the same list instance, now holding the edited
						// add-on.
						parentView.SetAddonData (allAddons);
					} else {
						//Revert the changed values locally
						foreach (HubEditable editable in hubAddon.Editables) {
							var oldValue = addonDefaultValues [editable.DbFieldName];
							// Entries and editors write straight into the shared HubEditable
							// objects, so declining has to restore the snapshot or the edits would
							// stay visible elsewhere.
							editable.DefaultValue = oldValue;
						}
						allAddons.Insert (itemIndex, hubAddon);

						await Navigation.PopModalAsync ();
					}
				});
			} else {
				allAddons.Insert (itemIndex, hubAddon);
				this.Navigation.PopModalAsync ();
			}
		}

		/// <summary>
		/// The back key closes the page as Close does, so the add-on goes back into the list.
		/// </summary>
		protected override bool OnBackButtonPressed ()
		{
			SaveAndClose ();
			return true;
		}

		protected override void CreateInterface ()
		{
			var addonName = new Label {
				Text = hubAddon.Name,
				Font = Font.OfSize ("MuseoSans-700", NamedSize.Large),
				TextColor = Color.FromHex (App.LikeableOrange),
				XAlign = TextAlignment.Center,
				YAlign = TextAlignment.Center,
			};

			layout.Children.Add (addonName,
				Constraint.Constant (20),
				Constraint.Constant (20),
				Constraint.Constant (Display.Size.Width - 40),
				Constraint.Constant (50)
			);

			View prevView = null;

			foreach (HubEditable editable in hubAddon.Editables) {
				var fieldLabel = new Label {
					Text = editable.DisplayName,
					Font = Font.OfSize ("MuseoSans-300", NamedSize.Medium),
					XAlign = TextAlignment.Start,
					YAlign = TextAlignment.Center
				};

				// The first field sits at a fixed offset under the title; every later one hangs 30
				// units below the previous input.
				if (prevView == null) {
					layout.Children.Add (fieldLabel,
						Constraint.Constant (10),
						Constraint.Constant (80),
						Constraint.Constant (Display.Size.Width * 0.25),
						Constraint.Constant (70)
					);
				} else {
					layout.Children.Add (fieldLabel,
						Constraint.Constant (10),
						Constraint.RelativeToView (prevView, (arg1, arg2) => {
							// Bottom of the previous view plus a 30 unit gap, e.g. Y 80 and height
							// 44 puts the next label at 154.
							return arg2.Bounds.Y + arg2.Bounds.Height + 30;
						}),
						Constraint.Constant (Display.Size.Width * 0.25),
						Constraint.Constant (70)
					);
				}

				// Only "entry" and "area" get an input; any other InputType shows a label with
				// nothing under it, and prevView stays on the last input.
				if (editable.InputType == "entry") {
					var entry = new Entry {
						Text = editable.DefaultValue
					};

					layout.Children.Add (entry,
						Constraint.Constant (10),
						Constraint.RelativeToView (fieldLabel, (arg1, arg2) => {
							return arg2.Bounds.Y + arg2.Bounds.Height;
						}),
						Constraint.Constant (Display.Size.Width - 20),
						Constraint.Constant (44)
					);

					prevView = entry;

					entry.TextChanged += (object sender, TextChangedEventArgs e) => {
						// Edits go into DefaultValue itself, which is why the snapshot is needed
						// to tell whether anything changed.
						editable.DefaultValue = e.NewTextValue;
					};
				} else if (editable.InputType == "area") {
					var editor = new Editor {
						Text = editable.DefaultValue
					};

					layout.Children.Add (editor,
						Constraint.Constant (10),
						Constraint.RelativeToView (fieldLabel, (arg1, arg2) => {
							return arg2.Bounds.Y + arg2.Bounds.Height;
						}),
						Constraint.Constant (Display.Size.Width - 20),
						Constraint.Constant (200)
					);

					editor.TextChanged += (object sender, TextChangedEventArgs e) => {
						editable.DefaultValue = e.NewTextValue;
					};

					// A grey box one unit larger on every side, pushed behind the editor, draws a
					// one unit border around it.
					BoxView bounds = new BoxView {
						Color = Color.FromHex ("E3E3E3"),
					};

					layout.Children.Add (bounds,
						Constraint.RelativeToView (editor, (arg1, arg2) => {
							return arg2.Bounds.X - 1;
						}),
						Constraint.RelativeToView(editor, (arg1, arg2) => {
							return arg2.Bounds.Y - 1;
						}),
						Constraint.RelativeToView(editor, (arg1, arg2) => {
							return arg2.Bounds.Width + 2;
						}),
						Constraint.RelativeToView(editor, (arg1, arg2) => {
							return arg2.Bounds.Height + 2;
						})
					);
					layout.LowerChild (bounds);

					// Invisible 50 unit spacer under the border; the next field is positioned from
					// it, leaving room below the editor.
					var clearBox = new BoxView {
						Color = Color.Transparent
					};

					layout.Children.Add (clearBox,
						Constraint.RelativeToView (bounds, (arg1, arg2) => {
							return arg2.Bounds.X;
						}),
						Constraint.RelativeToView(bounds, (arg1, arg2) => {
							return arg2.Bounds.Y + arg2.Bounds.Height;
						}),
						Constraint.Constant(100),
						Constraint.Constant(50)
					);
					layout.LowerChild (clearBox);

					prevView = clearBox;
				}
			}

			layout.BackgroundColor = Color.FromHex ("efeff5");

			var scrollView = new ScrollView {
				Content = layout,
				BackgroundColor = Color.FromHex ("efeff5"),
			};

			Content = scrollView;
		}
	}
}
