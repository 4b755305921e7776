/*
 * Modal page where the user moves news tags between an inactive column on the left and an active
 * column on the right, then saves the active set. CreateInterface asks for the user's
 * subscriptions, and only a successful reply to that triggers the request for all tags. That
 * second reply builds one button per tag, so both lists must be filled before
 * OrderSubscriptionTags runs. Tapping or swiping a button moves it across, keeps both columns
 * alphabetical and animates every button into its row. On close, any recorded move leads to a save
 * prompt, and a save sends the active tags and waits for the server reply before closing.
 */
using System;
using BeldaTra.Controls;
using Xamarin.Forms;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using BeldaTra.Core;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
	public class NewsSubscriptionManagerPage : PerformantContentPage
	{
		/// <summary>
		/// The user's current tags, sorted; assigned by GotMySubscriptions.
		/// </summary>
		List<string> mySubs = null;
		/// <summary>
		/// Every available tag, sorted; OrderSubscriptionTags removes the user's tags from this
		/// same list.
		/// </summary>
		List<string> allSubs = null;
		IdeasTab parentTab;
		/// <summary>
		/// Buttons per column, kept in alphabetical order after each move so that list index i is
		/// row i.
		/// </summary>
		List<ImageButtonGesture> activeTags;
		List<ImageButtonGesture> inactiveTags;
		/// <summary>
		/// Created only when a save starts; the SetNewsSubscriptions handler calls Success on it.
		/// </summary>
		IModalLoadingIndicator loadingIndicator;
		AbsoluteLayout layout;
		API api;
		/// <summary>
		/// Set by any add or remove, even when a tag is moved back again.
		/// </summary>
		bool hasChanges;

		public NewsSubscriptionManagerPage (IdeasTab ideas)
		{
			parentTab = ideas;

			Title = "Manage Feed";

			activeTags = new List<ImageButtonGesture> ();
			inactiveTags = new List<ImageButtonGesture> ();
		}

		protected override void CreateInterface ()
		{
			ToolbarItems.Add (new ToolbarItem ("Close", null, SaveAndClose));

			layout = new AbsoluteLayout ();
			layout.BackgroundColor = Color.White;

			Content = new ScrollView () { Content = layout };

			api = new API ();

			// Handlers are attached before the request is sent, so a quick reply is not missed.
			api.GotMySubscriptions += GotMySubscriptions;
			api.GotSubscriptionTags += GotSubscriptionTags;
			api.GetMyNewsSubscriptions ();

			// Runs once the save reply arrives; the page stays open until then, and this handler
			// closes it and refreshes the parent tab.
			api.SetNewsSubscriptions += (savedSubscriptions) => {

				Device.BeginInvokeOnMainThread (async () => {

					loadingIndicator.Success ();

					await Navigation.PopModalAsync ();

					parentTab.RefreshNewsView ();
				});
			};

			Label explanation = new Label () { 
				Text = "These tags will be used when finding news articles. Pick ones that are interesting to you!" 
			};
			explanation.XAlign = TextAlignment.Center;
			explanation.TextColor = Color.White;
			explanation.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", 14));

			ExtendedBoxView topBox = new ExtendedBoxView ();
			topBox.Color = Color.FromHex (App.LikeableOrange);

			Label activeLabel = new Label () { Text = "Active Tags" };
			activeLabel.XAlign = TextAlignment.End;
			activeLabel.YAlign = TextAlignment.Center;
			activeLabel.TextColor = Color.White;
			activeLabel.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", 17));

			Label inactiveLabel = new Label () { Text = "Inactive Tags" };
			inactiveLabel.TextColor = Color.White;
			inactiveLabel.YAlign = TextAlignment.Center;
			inactiveLabel.SetValue (Label.FontProperty, Font.OfSize ("MuseoSans-300", 17));

			// The orange header band covers the top 88 units; tag rows start below it at y = 90.
			AbsoluteLayout.SetLayoutBounds (explanation, new Rectangle (0, 0, Display.Size.Width, 44));
			AbsoluteLayout.SetLayoutBounds (activeLabel, new Rectangle (0, 48, Display.Size.Width - 20, 44));
			AbsoluteLayout.SetLayoutBounds (inactiveLabel, new Rectangle (20, 48, Display.Size.Width, 44));
			AbsoluteLayout.SetLayoutBounds (topBox, new Rectangle (0, 0, Display.Size.Width, 88));

			layout.Children.Add (topBox);
			layout.Children.Add (explanation);
			layout.Children.Add (inactiveLabel);
			layout.Children.Add (activeLabel);

			topBox.SetShadowProperties (3, new Point (0, 3));
		}

		void SaveAndClose()
		{
			Device.BeginInvokeOnMainThread (async () => {

				if (hasChanges) {

					// DisplayAlert returns true for the first button, "Yes, save changes.".
					bool save = await DisplayAlert ("Save Changes?", string.Empty, "Yes, save changes.", "No, discard changes");

					if (save) {

						JArray savedSubscriptions = new JArray ();

						foreach (ImageButtonGesture button in this.activeTags) {
							// Tags are sent in lower case, whatever their displayed case.
							savedSubscriptions.Add (button.Text.ToLower ());
						}

						loadingIndicator = Xamarin.Forms.DependencyService.Get<IModalLoadingIndicator> ();
						loadingIndicator.Start (null);

						api.SetNewsTagSubscriptions (savedSubscriptions);
					}
					else
					{
						await Navigation.PopModalAsync ();

						parentTab.RefreshNewsView ();
					}
				}
				else
				{
					await Navigation.PopModalAsync ();

					parentTab.RefreshNewsView ();
				}
			});
		}

		/// <summary>
		/// Runs the rest on the main thread so that fields and layout are touched only there.
		/// </summary>
		void GotMySubscriptions (bool ok, JArray tags)
		{
			Device.BeginInvokeOnMainThread (() => {
				if (ok) {

					// The full tag list is requested only after the user's own tags arrive; its
					// handler is also queued on the main thread.
					api.GetNewsTagSubscriptions ();

					List<string> mySubs = new List<string> ();
					for (int i = 0; i < tags.Count; i++) {
						mySubs.Add (tags [i].ToString ());
					}

					mySubs.Sort ();

					this.mySubs = mySubs;
				}
			});
		}

		void GotSubscriptionTags (bool ok, JArray tags)
		{
			Device.BeginInvokeOnMainThread (() => {
				if (ok) {
					List<string> allSubs = new List<string> ();
					for (int i = 0; i < tags.Count; i++) {
						allSubs.Add (tags [i].ToString ());
					}

					allSubs.Sort ();
					this.allSubs = allSubs;

					OrderSubscriptionTags ();
				}
			});
		}

		void OrderSubscriptionTags ()
		{
			// This is the same list object as allSubs, not a copy, so the removals below shrink
			// allSubs too.
			List<string> leftOverSubs = allSubs;

			foreach (var mySub in mySubs) {
				if (allSubs.Contains (mySub)) {
					// Remove drops only the first matching entry.
					leftOverSubs.Remove (mySub);
				}
			}

			for (int i = 0; i < leftOverSubs.Count; i++) {
				
				ImageButtonGesture subButton = new ImageButtonGesture (true);

				subButton.Text = leftOverSubs [i];
				subButton.Font = Font.OfSize ("MuseoSlab-300", 15);
				subButton.TextColor = Color.FromHex (App.LikeableOrange);
				subButton.BorderColor = Color.FromHex (App.LikeableOrange);
				subButton.BorderWidth = 1;

				// Rows are 52 units apart starting at y = 90, so the third inactive button (count
				// 2) sits at y = 50*2 + 90 + 4 = 194, in a 150-wide column at x = 10.
				AbsoluteLayout.SetLayoutBounds (subButton, new Rectangle (10, 50 * inactiveTags.Count + 90 + inactiveTags.Count * 2, 150, 50));

				inactiveTags.Add (subButton);

				layout.Children.Add (subButton);

				subButton.Clicked += AddTagClicked;
				subButton.SwipeHorizontal += AddTagSwipe;
			}

			for (int i = 0; i < this.mySubs.Count; i++) {
				ImageButtonGesture subButton = new ImageButtonGesture (true);

				subButton.Text = mySubs [i];
				subButton.Font = Font.OfSize ("MuseoSlab-300", 15);
				subButton.TextColor = Color.FromHex (App.LikeableOrange);
				subButton.BorderColor = Color.FromHex (App.LikeableOrange);
				subButton.BorderWidth = 1;

				// The active column is right-aligned: x = screen width - 160 leaves a 10-unit
				// margin for a 150-wide button.
				AbsoluteLayout.SetLayoutBounds (subButton, new Rectangle (Display.Size.Width - 160, 50 * activeTags.Count + 90 + activeTags.Count * 2, 150, 50));

				activeTags.Add (subButton);

				layout.Children.Add (subButton);

				subButton.Clicked += RemoveTagClicked;
				subButton.SwipeHorizontal += RemoveTagSwipe;
			}
		}

		void AddTagClicked (object sender, EventArgs e)
		{
			ImageButtonGesture tag = (ImageButtonGesture)sender;

			AddTag (tag);
		}

		void RemoveTagClicked (object sender, EventArgs e)
		{
			ImageButtonGesture tag = (ImageButtonGesture)sender;

			RemoveTag (tag);
		}

		/// <summary>
		/// Moves a button from the inactive to the active column and swaps its handlers so that its
		/// next tap or swipe removes it.
		/// </summary>
		void AddTag (ImageButtonGesture tag)
		{
			hasChanges = true;

			string tagText = tag.Text;

			// With other active tags present, the new one is inserted at its alphabetical
			// position, e.g. active [Art, Tech] plus "Music" sorts to [Art, Music, Tech], giving
			// index 1.
			if (this.activeTags.Count > 0) {
				List<string> sortedTags = new List<string> ();
				foreach (ImageButtonGesture b in this.activeTags) {
					sortedTags.Add (b.Text);
				}

				sortedTags.Add (tagText);

				sortedTags.Sort ();

				// IndexOf returns the first match, so a duplicate text lands at the earlier copy's
				// index.
				int tagIndex = sortedTags.IndexOf (tagText);

				inactiveTags.Remove (tag);
				activeTags.Insert (tagIndex, tag);

				tag.Clicked -= AddTagClicked;
				tag.Clicked += RemoveTagClicked;

				tag.SwipeHorizontal -= AddTagSwipe;
				tag.SwipeHorizontal += RemoveTagSwipe;

				for (int i = 0; i < inactiveTags.Count; i++) {
					ImageButtonGesture button = inactiveTags [i];

					Rectangle newButtonBounds = new Rectangle (10, 50 * i + 90 + i * 2, 150, 50);

					button.LayoutTo (newButtonBounds, 250);
				}

				// Every active button is re-laid out, because the insertion can shift the rows
				// below it.
				for (int i = 0; i < activeTags.Count; i++) {
					activeTags [i].LayoutTo (new Rectangle (Display.Size.Width - 160, 50 * i + 90 + i * 2, 150, 50), 250);
				}


			} else {

				inactiveTags.Remove (tag);

				// The first active tag goes straight to row 0, since activeTags.Count is still 0
				// here.
				tag.LayoutTo (new Rectangle (Display.Size.Width - 160, 50 * activeTags.Count + 90 + activeTags.Count * 2, 150, 50), 250);

				activeTags.Add (tag);

				tag.Clicked -= AddTagClicked;
				tag.Clicked += RemoveTagClicked;

				tag.SwipeHorizontal -= AddTagSwipe;
				tag.SwipeHorizontal += RemoveTagSwipe;

				// The remaining inactive buttons slide up to close the gap left by the moved one.
				for (int i = 0; i < inactiveTags.Count; i++) {
					ImageButtonGesture button = inactiveTags [i];

					Rectangle newButtonBounds = new Rectangle (10, 50 * i + 90 + i * 2, 150, 50);

					button.LayoutTo (newButtonBounds, 250);
				}
			}
		}

		void RemoveTagSwipe (object sender, SwipeInfo info)
		{
			// Only a left swipe removes a tag, moving it toward the left column; other directions
			// are ignored.
			if (info.Direction == Enums.SwipeDirection.Left) {

				ImageButtonGesture tag = (ImageButtonGesture)sender;

				RemoveTag (tag);
			}
		}

		void AddTagSwipe (object sender, SwipeInfo info)
		{
			// Only a right swipe activates a tag, moving it toward the right column.
			if (info.Direction == Enums.SwipeDirection.Right) {

				ImageButtonGesture tag = (ImageButtonGesture)sender;

				AddTag (tag);
			}
		}

		/// <summary>
		/// Mirror of AddTag: puts the button into the inactive list at its alphabetical index and
		/// rebinds its handlers to the add versions.
		/// </summary>
		void RemoveTag (ImageButtonGesture tag)
		{
			hasChanges = true;

			activeTags.Remove (tag);

			List<string> sortedTags = new List<string> ();
			foreach (ImageButtonGesture button in this.inactiveTags) {
				sortedTags.Add (button.Text);
			}

			sortedTags.Add (tag.Text);

			sortedTags.Sort ();

			// Example: inactive [Art, Tech] plus "Music" sorts to [Art, Music, Tech], so the tag
			// is inserted at index 1.
			inactiveTags.Insert (sortedTags.IndexOf(tag.Text), tag);

			tag.Clicked -= RemoveTagClicked;
			tag.Clicked += AddTagClicked;

			// Adding before removing gives the same result, since the two calls touch different
			// handlers.
			tag.SwipeHorizontal += AddTagSwipe;
			tag.SwipeHorizontal -= RemoveTagSwipe;

			for (int i = 0; i < inactiveTags.Count; i++) {
				ImageButtonGesture button = inactiveTags [i];

				Rectangle newButtonBounds = new Rectangle (10, 50 * i + 90 + i * 2, 150, 50);

				button.LayoutTo (newButtonBounds, 250);
			}

			// Active buttons below the removed one move up a row each.
			for (int i = 0; i < activeTags.Count; i++) {
				ImageButtonGesture button = activeTags [i];

				Rectangle newButtonBounds = new Rectangle (Display.Size.Width - 160, 50 * i + 90 + i * 2, 150, 50);

				button.LayoutTo (newButtonBounds, 250);
			}
		}
	}
}
