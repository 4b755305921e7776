/*
 * Builds the Storytelling post page's account tabs, the overflow panel and the slide-out panel of
 * inactive accounts, and fills in a post's message and image once the editor controls exist.
 * Account tabs are held in separate lists by role: active tabs, tabs laid out in the overflow
 * grid, and inactive tabs shown in a side panel. Once there are more than three active tabs, a
 * more button appears; tapping it shows a white overlay with a close button over a dimmed screen.
 * The side panel opens by sliding the whole root layout left by 70% of the screen width. Views are
 * added or removed after Task.Delay waits timed to the 250 ms animations, so a view leaves only
 * after its animation ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Enums;
using BeldaTra.Interfaces;
using BeldaTra.Misc;
using BeldaTra.Utils;
using Newtonsoft.Json;
using RestSharp;
using Xamarin.Auth;
using Xamarin.Forms;
using DatePicker = Xamarin.Forms.DatePicker;
using ImageButton = XLabs.Forms.Controls.ImageButton;

namespace BeldaTra.Pages
{
	public partial class StorytellingTab : PerformantContentPage
	{
		
		List<TabImageButton> gestureButtons = new List<TabImageButton>();
		List<TabImageButton> activeButtons = new List<TabImageButton>();
		/// <summary>
		/// Tabs placed in the two-column grid of the overflow panel; the grid code reads this list,
		/// while the threshold that creates the panel reads activeButtons.
		/// </summary>
		List<TabImageButton> overflowActiveButtons = new List<TabImageButton>();
		/// <summary>
		/// Tabs moved into the scrollable side panel by MoveInactiveButtonsOffScreen.
		/// </summary>
		List<TabImageButton> inactiveButtons = new List<TabImageButton>();
		List<TabImageButton> fromScrollViewButtons = new List<TabImageButton>();
		public bool InPhotoView;
		bool swipeLayoutFinished = true;
		TabPageManager manager;
		int editingImageState = 0;
		bool isEditMode;
		TableViewItem editingTargetItem;
		string editPostId;
		ScrollView moreScrollView;
		AbsoluteLayout inactiveScrollLayout;
		AbsoluteLayout layout;
		ExtendedBoxView upcomingPostsBar;
		TabImageButton upcomingPostsText;
		Label characterCountLabel;
		BoxView upcomingPostsBackground;
		DateTime selectedDate;
		TimeSpan selectedTime;
		DatePicker datePicker;
		TimePicker timePicker;
		Byte[] AddedImageByteArray;
		ExtendedEditor masterTextEditor;
		Label masterTextPlaceholder;
		Image addedImage;
		ImageButton removeAddedImage;
        List<string> PlatformMessages;
		RefreshableListView upcomingPostsList;
		BoxView postControlsBackground;
		TabImageButton selectedTabButton;
		ActivityIndicator sendingSpinner;
		ILeftBarButton clearBarButton;
		Label calendarLabel;
		Image calendarButton;
		ImageButton addImageButton;
		TabImageButton masterTab;
		List<TableViewItem> upcomingPosts;
		List<SocialAccount> hiddenLinkedins;
		TabPageManager tabManager;
		BoxView viewBackground;
		Button addedImageButton;
		BoxView slideInTouchZone;
		Image slideShadow;
		ImageButton plusButton;
		BoxView overflowOverlayBackground;
		ExtendedBoxView overflowOverlay;
		ImageButton overflowMoreButton, closeOverflowWindowButton;
		/// <summary>
		/// overflowPanelShown is set when the more button is created and cleared only when that
		/// button is removed, so it tracks the more button rather than whether the overlay is open.
		/// </summary>
		bool overflowPanelShown, editingGPost;
        public bool suppressReload;
        private bool isPrepopulatingPost = false;

		public StorytellingTab (TabPageManager manager, bool editMode = false, TableViewItem targetItem = null ) {
			// One-time reset: the flag is saved only when the file existed and was deleted, so
			// while no file exists the check runs again on every construction.
			if (!DependencyService.Get<ILocalStorage> ().GetBoolForKey ("HAS_RESET_NEWS_TAGS")) {
				var path = Path.Combine (DependencyService.Get <ILocalStorage> ().PathToDocumentFolder (), "news_subscriptions_local.json");
				if (File.Exists (path)) {
					File.Delete (path);
					MainDispatch.LogInfo ("Deleted old news subscription save so that the app will sync to server.");
					DependencyService.Get<ILocalStorage> ().SaveBool (true, "HAS_RESET_NEWS_TAGS");
				}
			}

			this.manager = manager;
			isEditMode = editMode;
			editingTargetItem = targetItem;
			Title = "Storytelling";
			if (isEditMode) {
				App.RootNavigationPage.Popped += delegate {
				};
			}
		} 

		public void PostDataToShow (string message, ImageSource imgSrc, bool showPostTut = false) {
			// The timer callback returns true to fire again a second later and false to stop, so
			// it keeps polling until the controls it fills in have been created.
			Device.StartTimer(TimeSpan.FromSeconds(1), () => {
				// An image is used only together with a non-empty message; an image with an empty
				// message ends in the last branch and is dropped.
				if(imgSrc != null && !String.IsNullOrEmpty(message)) {
					if(addedImage != null && masterTextEditor != null) {
						PrePopulateData(message, imgSrc, null, false);	
						if(showPostTut) {
							MainDispatch.LogInfo("Populating Post Data and Showing Tutorial");
							DependencyService.Get<ILocalStorage>().SaveBool(true, "SHOW_STORYTELLING_TUT");
							showPostTut = false;
						}
						return false;
					} else {
						return true;
					}
				} else if(!String.IsNullOrEmpty(message)) {
					if(masterTextEditor != null) {
						// Text-only overload: message, no loading indicator, not an idea.
						PrePopulateData(message, null, false);
						if(showPostTut) {
							MainDispatch.LogInfo("Populating Post Data and Showing Tutorial");
							DependencyService.Get<ILocalStorage>().SaveBool(true, "SHOW_STORYTELLING_TUT");
							showPostTut = false;
						}
						return false;
					} else {
						return true;
					}
				} else {
					// An empty message stops the timer on its first tick without changing the
					// post.
					return false;
				}
			});
		}

		void OrganizeOverflow() {
			// More than three active tabs needs the panel: the first time it is created, and
			// afterwards only its grid is recomputed. At three or fewer, an existing panel is
			// closed together with its more button.
			if(activeButtons.Count > 3) {
				if(!overflowPanelShown) {
					CreateActiveTabOverflowPanel();
				} else {
					UpdateOverflowTabs();
				}
			} else if(overflowPanelShown) {
				CloseOverflowPanel(true);
			} 
		}

		void UpdateOverflowTabs() {
			// Rows start at 1, so the first grid row sits one row height plus 10 below the top.
			// With a width of 400, a row is 60 high at y = 70, 140 and so on. Index 0 goes to x =
			// 200, index 1 to x = 20, and only then does the row advance, with each cell 180 wide.
			int yPosition = 1;
			for (int i = 0; i < overflowActiveButtons.Count; i++) {
				if ((i + 1) % 2 == 0) {
					// Even button
					overflowActiveButtons [i].ProperRectangle = new Rectangle (
						Display.Size.Width * 0.05,
						((Display.Size.Width * 0.15f) + 10) * yPosition,
						Display.Size.Width * 0.9 / 2,
						Display.Size.Width * 0.15f
					);
					yPosition += 1;
				} else {
					// Odd button
					overflowActiveButtons [i].ProperRectangle = new Rectangle (
						Display.Size.Width * 0.5,
						((Display.Size.Width * 0.15f) + 10) * yPosition,
						Display.Size.Width * 0.9 / 2,
						Display.Size.Width * 0.15f
					);
				}
			} 
			ApplyProperTabRectangles ();
			layout.ForceLayout ();
		}

		void CreateActiveTabOverflowPanel(){
			overflowPanelShown = true;
			overflowMoreButton = new ImageButton { 
				Source = ImageSource.FromFile("overflow_button_new.png"),
				BackgroundColor = Color.Transparent,
				BorderRadius = 0
			};
			// With a width of 400 the more button sits at x = 400 - 69 * 2 = 262, y = 4, and is 52
			// square.
			Rectangle overflowMoreRectangle = new Rectangle (Display.Size.Width - (Display.Size.Width * 0.17f + 1) * 2, (Display.Size.Width * 0.01f), Display.Size.Width * 0.13f, Display.Size.Width * 0.13f);
			overflowMoreButton.ImageHeightRequest = Convert.ToInt32 (Display.Size.Width * 0.30f);
			overflowMoreButton.ImageWidthRequest = Convert.ToInt32 (Display.Size.Width * 0.30f);
			AbsoluteLayout.SetLayoutBounds (overflowMoreButton, overflowMoreRectangle);
			layout.Children.Add (overflowMoreButton);
			overflowMoreButton.Clicked += MoreButtonClicked;
			int yPosition = 1;
			for (int i = 0; i < overflowActiveButtons.Count; i++) {
				// Here the column order is the reverse of UpdateOverflowTabs: index 0 goes to x =
				// 0.05W and index 1 to x = 0.5W, which then advances the row.
				if ((i + 1f) % 2f == 0) {
					// Even button
					overflowActiveButtons [i].ProperRectangle = new Rectangle (
						Display.Size.Width * 0.5,
						(Display.Size.Width * 0.15f + 10) * yPosition,
						Display.Size.Width * 0.9 / 2,
						Display.Size.Width * 0.15f
					);
					yPosition += 1;
				} else {
					// Odd button
					overflowActiveButtons [i].ProperRectangle = new Rectangle (
						Display.Size.Width * 0.05,
                        (Display.Size.Width * 0.15f + 10) * yPosition,
						Display.Size.Width * 0.9 / 2,
						Display.Size.Width * 0.15f
					);
				}
			} 
			ApplyProperTabRectangles ();
			layout.ForceLayout ();
			LoadImages ();
		}

		void CloseOverflowPanel(bool removeMoreButton = false) {
			if(overflowOverlay != null) {
				// The overlay shrinks back to a square of side 0.05W, the grid tabs are hidden at
				// once, and then the background, overlay and close button are removed after 90,
				// 135 and 250 ms.
				overflowOverlay.LayoutTo (new Rectangle (Display.Size.Width - ((Display.Size.Width * 0.17f + 1) * 2 - Display.Size.Width * 0.15f / 3), Display.Size.Width * 0.15f / 3, Display.Size.Width * 0.15f / 3, Display.Size.Width * 0.15f / 3));
				for(int i = 0; i < overflowActiveButtons.Count; i++) {
					overflowActiveButtons [i].Opacity = 0;
				}
				Device.BeginInvokeOnMainThread(async () => {
					await Task.Delay(90);
					layout.Children.Remove(overflowOverlayBackground);
				});
				Device.BeginInvokeOnMainThread(async () => {
					await Task.Delay(135);
					layout.Children.Remove(overflowOverlay);
				});
				Device.BeginInvokeOnMainThread(async () => {
					await Task.Delay(250);
					layout.Children.Remove(closeOverflowWindowButton);
				});
				// Without removeMoreButton the more button fades back in and the flag stays set,
				// so OrganizeOverflow will only recompute the grid next time.
				if(!removeMoreButton) {
					overflowMoreButton.FadeTo (1, 250);
				} else {
					overflowPanelShown = false;
					Device.BeginInvokeOnMainThread(async () => {
						await Task.Delay(250);
						layout.Children.Remove(overflowMoreButton);
					});
				}
			} else {
				// With no overlay ever shown there is nothing to animate, and only the more button
				// is removed.
				if(removeMoreButton) {
					overflowPanelShown = false;
					Device.BeginInvokeOnMainThread(async () => {
						await Task.Delay(250);
						layout.Children.Remove(overflowMoreButton);
					});
				}
			}
		}

		void MoreButtonClicked (object sender, EventArgs e) {
			// The grid is recomputed before the overlay is shown, so tabs activated since the
			// panel was created get positions.
			UpdateOverflowTabs();
			bool canClose = false;
			overflowMoreButton.FadeTo(0, 250);
			masterTextEditor.Unfocus ();
			overflowOverlayBackground = new BoxView { Color = Color.Black, Opacity = 0 };
			overflowOverlayBackground.GestureRecognizers.Add (new TapGestureRecognizer () {
				Command = new Command (obj => {
				})
			});
			// A full-screen black view fading to 30% opacity dims everything added before it; its
			// tap command is empty.
			AbsoluteLayout.SetLayoutBounds(overflowOverlayBackground, new Rectangle (0, 0, Display.Size.Width, Display.Size.Height));
			layout.Children.Add (overflowOverlayBackground);
			overflowOverlayBackground.FadeTo(0.3, 250);
			closeOverflowWindowButton = new ImageButton {
				Opacity = 0,
				Source = ImageSource.FromFile ("close_circle_button.png"),
				BackgroundColor = Color.White,
				BorderRadius = 0
			};
			closeOverflowWindowButton.ImageHeightRequest = Convert.ToInt32 (Display.Size.Width * 0.15f);
			closeOverflowWindowButton.ImageWidthRequest = Convert.ToInt32 (Display.Size.Width * 0.15f);
			// These later assignments replace the 0.15W sizes just set, so 0.30W is the size in
			// effect.
			closeOverflowWindowButton.ImageHeightRequest = Convert.ToInt32 (Display.Size.Width * 0.30f);
			closeOverflowWindowButton.ImageWidthRequest = Convert.ToInt32 (Display.Size.Width * 0.30f);
			closeOverflowWindowButton.Clicked += (closeSender, closeE) => {
				// The more button stays, so the flag stays set; CloseOverflowPanel clears it when it
				// removes the more button.
				CloseOverflowPanel();	
			};
			// With a width of 400 the close button is 60 square at x = 400 - 2 * 61 = 278, y = 0.
			Rectangle closeButtonRectangle = new Rectangle (Display.Size.Width - ((Display.Size.Width * 0.15f + 1) * 1f + (Display.Size.Width * 0.15f + 1) * 1f), 0, Display.Size.Width * 0.15f, Display.Size.Width * 0.15f);
			AbsoluteLayout.SetLayoutBounds (closeOverflowWindowButton, closeButtonRectangle);
			Device.BeginInvokeOnMainThread(async () => {
				await Task.Delay(135);
				canClose = true;
			});
			overflowOverlay = new ExtendedBoxView {
				Color = Color.White, 
				Opacity = 0
			};
			overflowOverlay.FadeTo (1, 250);
			// The overlay starts as a square of side 0.05W just left of and below the close
			// button's corner. With a width of 400 it is 20 square at x = 258, y = 20.
			AbsoluteLayout.SetLayoutBounds(overflowOverlay, new Rectangle((Display.Size.Width - ((Display.Size.Width * 0.15f + 1) * 1f + (Display.Size.Width * 0.15f + 1) * 1f)) - (Display.Size.Width * 0.15f / 3), Display.Size.Width * 0.15f / 3, Display.Size.Width * 0.15f / 3, Display.Size.Width * 0.15f / 3));
			layout.Children.Add (overflowOverlay);
			overflowOverlay.SetShadowProperties (5, new Point (0, 0)); 
			// The close button is added 150 ms later, after the overlay, so it is drawn above it.
			Device.BeginInvokeOnMainThread(async () => {
				await Task.Delay(150);
				layout.Children.Add (closeOverflowWindowButton);
			});
			LoadImages ();
		}

		public void WillLogout(){
			// Methods that lay out tabs iterate these lists, so none of them may run after this.
			inactiveButtons = null;
			activeButtons = null;
			gestureButtons = null;
		}

		void MoveInactiveButtonsOffScreen(){
            moreScrollView = new ScrollView ();
            if (!isEditMode) {
                // The panel starts at 0.7W and its tabs start at 0.3W inside it, so they begin at
                // screen x = W, just off the right edge. Outside edit mode the height leaves 114
                // points at the bottom.
                AbsoluteLayout.SetLayoutBounds (moreScrollView, new Rectangle (
                    Display.Size.Width * 0.7f,
                    0,
                    Display.Size.Width,
                    Display.Size.Height - 114
                ));
            } else {
                AbsoluteLayout.SetLayoutBounds (moreScrollView, new Rectangle (
                    Display.Size.Width * 0.7f,
                    0,
                    Display.Size.Width,
                    Display.Size.Height
                ));
            }
            inactiveScrollLayout = new AbsoluteLayout ();
            moreScrollView.Content = inactiveScrollLayout;
            inactiveScrollLayout.BackgroundColor = Color.Transparent;
            layout.Children.Add (moreScrollView);

			// This local image is separate from the slideShadow field used by the slide animation;
			// it fills the panel area behind the tabs.
			Image slideShadow = new Image (){
				Source = ImageSource.FromFile("slide_background.png"),
				Aspect = Aspect.AspectFill
			};
			if(!isEditMode) {
				AbsoluteLayout.SetLayoutBounds(slideShadow, new Rectangle(Display.Size.Width * 0.3f, 0, Display.Size.Width * 0.7f, Display.Size.Height - 114));
			} else {
				AbsoluteLayout.SetLayoutBounds(slideShadow, new Rectangle(Display.Size.Width * 0.3f, 0, Display.Size.Width * 0.7f, Display.Size.Height));
			}
			inactiveScrollLayout.Children.Add(slideShadow);
			for (int i = 0; i < inactiveButtons.Count; i++) {
				TabImageButton tb = inactiveButtons[i];
				// Tabs stack one row of 0.15W each. With a width of 400, tab 2 sits at y = 120 and
				// spans x 120 to 400 inside the panel.
				Rectangle r = new Rectangle (
					Display.Size.Width * 0.3f,
					(Display.Size.Width * 0.15f) * i,
					Display.Size.Width * 0.7f,
					Display.Size.Width * 0.15f
				);
				AbsoluteLayout.SetLayoutBounds (tb, r);

				tb.ProperRectangle = r;
				tb.BackgroundColor = Utilities.SocialNetworkColor(tb.Account.Network);
				tb.DefaultColor = Utilities.SocialNetworkColor(tb.Account.Network);
				tb.Opacity = 1;
				tb.Text = tb.Account.Username;
				tb.TextColor = Color.White;
				tb.ImageWidthRequest = Convert.ToInt32 (Display.Size.Width * 0.15f);
                tb.ImageHeightRequest = Convert.ToInt32(Display.Size.Width * 0.15f);
                tb.Orientation = XLabs.Enums.ImageOrientation.ImageToLeft;
				// Avatar first, then a network logo; networks not listed here keep whatever source
				// the tab already had.
				if (!String.IsNullOrEmpty (tb.Account.AvatarUrl))
					TrySetAvatarImage(tb, tb.Account.AvatarUrl);
				else if (tb.Account.Network == SocialNetwork.Facebook_page || tb.Account.Network == SocialNetwork.Facebook_profile)
					tb.Source = ImageSource.FromFile ("fb_logo.png");
				else if (tb.Account.Network == SocialNetwork.LinkedIn_page || tb.Account.Network == SocialNetwork.Unknown || tb.Account.Network == SocialNetwork.LinkedIn_company)
					tb.Source = ImageSource.FromFile ("linkedin_logo.png");
				else if (tb.Account.Network == SocialNetwork.Twitter)
					tb.Source = ImageSource.FromFile ("twitter_logo.png");

				tb.CanSwipe = true;
				tb.IsInMorePanel = true;

				// The tab is detached from the root layout before being added to the panel layout.
				layout.Children.Remove (tb);
				inactiveScrollLayout.Children.Add (tb);
			}

			plusButton = new ImageButton { 
				BackgroundColor = Color.Transparent,
				Source = ImageSource.FromFile("add_account_tab_icon_new.png"),
			};
			// With a width of 400 the plus button sits at x = 339, y = 4, and is 52 square, right
			// of where the more button goes.
			Rectangle plusButtonRectangle = new Rectangle (Display.Size.Width - (Display.Size.Width * 0.15f + 1), (Display.Size.Width * 0.01f), Display.Size.Width * 0.13f, Display.Size.Width * 0.13f);
			plusButton.ImageHeightRequest = Convert.ToInt32 (Display.Size.Width * 0.39f);
			plusButton.ImageWidthRequest = Convert.ToInt32 (Display.Size.Width * 0.39f);
			AbsoluteLayout.SetLayoutBounds (plusButton, plusButtonRectangle);
			layout.Children.Add (plusButton);

			plusButton.Clicked += AddAccountButtonClicked;
			ApplyProperTabRectangles ();
			// Views added later draw on top, so the image and calendar controls are raised back
			// above the new panel and plus button.
			if (addedImage != null) {
				layout.RaiseChild (addedImage);

				layout.RaiseChild (calendarLabel);
				layout.RaiseChild (calendarButton);
				layout.RaiseChild (datePicker);

				layout.RaiseChild (addedImageButton);
				layout.RaiseChild (removeAddedImage);
			}
		}

		void AddAccountButtonClicked (object sender, EventArgs e) {
			masterTextEditor.Unfocus ();
			SlideOutRight ();
		}

		void SlideOutRight() {
			// The touch zone covers layout x 0 to W. After the slide this is on screen from -0.7W
			// to 0.3W, the exposed left strip, so a tap there closes the panel. The tabs at screen
			// x 0.3W and beyond stay uncovered.
			slideInTouchZone = new BoxView();
			var slideInTouchZoneGest = new TapGestureRecognizer ();
			slideInTouchZoneGest.Tapped += (object sender, EventArgs e) => {
				SlideInRight();
			};
			slideInTouchZone.GestureRecognizers.Add (slideInTouchZoneGest);
			slideInTouchZone.Color = Color.Transparent;
			if(isEditMode) {
				plusButton.Source = null;
				plusButton.Source = ImageSource.FromFile ("add_account_tab_icon_new_close.png");
			} else {
				plusButton.Source = ImageSource.FromFile ("add_account_tab_icon_new_close.png");
			}
			slideShadow = new Image (){
				Source = ImageSource.FromFile("vertical_gradient_left.png"),
				Aspect = Aspect.Fill
			};
			AbsoluteLayout.SetLayoutBounds(slideInTouchZone, new Rectangle(0, 0, Display.Size.Width, Display.Size.Height));
			// The shadow sits at layout x = W, which after the slide is screen x = 0.3W, the left
			// edge of the visible tabs.
			AbsoluteLayout.SetLayoutBounds(slideShadow, new Rectangle(Display.Size.Width, 0, Display.Size.Width * 0.07f, Display.Size.Height));


			// Moving the layout to -0.7W brings the panel, at layout 0.7W, to screen x 0. The
			// layout is widened to 1.7W so the panel is not clipped.
			layout.LayoutTo (new Rectangle (-Display.Size.Width * 0.7f, 0, Display.Size.Width * 1.7f, Display.Size.Height), 250, Easing.CubicInOut);
			layout.Children.Add (slideShadow);
			layout.Children.Add (slideInTouchZone);
			ApplyProperTabRectangles ();
		}

		void SlideInRight() {
			// The touch zone is removed only after a short delay while the layout slides back: 50
			// ms in edit mode, 150 ms otherwise.
			Device.BeginInvokeOnMainThread (async () => {
				#pragma warning disable 
				if (isEditMode) {
					await Task.Delay (50);
				} else {
					await Task.Delay (150);
				}
				#pragma warning restore
				ApplyProperTabRectangles ();
				slideInTouchZone.Color = Color.Transparent;
				layout.Children.Remove (slideInTouchZone);
			});
			plusButton.Source = "add_account_tab_icon_new.png";
			// Active tabs may have changed while the panel was open, so overflow is checked again
			// before the layout returns.
			OrganizeOverflow ();
			ApplyProperTabRectangles();
			layout.LayoutTo (new Rectangle (0, 0, Display.Size.Width, Display.Size.Height), 250, Easing.CubicInOut);
			// The shadow is removed only after the 250 ms slide back ends, so it moves with the
			// layout until then.
			Device.BeginInvokeOnMainThread (async () => {
				await Task.Delay (250);
				layout.Children.Remove (slideShadow);
			});
		}

		public void PrePopulateData(string message, ImageSource image, IModalLoadingIndicator loading, bool isIdea, DateTime date = default(DateTime)) {
			if(image != null) {
				AddImageToPost(image, false);
			} else if(addedImage.Source != null) {
				RemoveAddedImage(this, new EventArgs());
			}
			// The image is settled first, then the text overload fills the message, idea flag and
			// date.
			PrePopulateData(message, loading, isIdea, date);
		}
	}
}
