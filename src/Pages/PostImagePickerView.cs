/*
 * A modal page that shows the photo library as a three-column grid of square cells, each a third
 * of the screen width. The camera button holds the first cell. Images arrive in batches through
 * RenderImages. lastLoadedImageIndex counts how many have been requested, ten per batch, and
 * isLoadingImages blocks a new request while one is pending. Choosing an image passes it to the
 * parent StorytellingTab and closes the modal.
 */
using System.Collections.Generic;

using Xamarin.Forms;
using BeldaTra.Controls;
using System;
using BeldaTra.Core;
using BeldaTra.Analytics;
using BeldaTra.Interfaces;
using XLabs.Enums;
using ImageButton = XLabs.Forms.Controls.ImageButton;

namespace BeldaTra.Pages {
	public class PostImagePickerView : PerformantContentPage {
		AbsoluteLayout layout;
		ScrollView scrollView;
		StorytellingTab parent;
		ImageButton camButton;
		ActivityIndicator loadingIndicator;
		List<Button> imageButtons;
		int lastLoadedImageIndex = 0;
		bool isLoadingImages = false;
		bool hasLoadedFirstBatch = false;

		public PostImagePickerView(StorytellingTab parentTab) {
			isLoadingImages = false;
			parent = parentTab;
			Title = "Photo Library";

			layout = new AbsoluteLayout();
			BackgroundColor = Color.FromHex("171717");
			imageButtons = new List<Button>();

			ToolbarItems.Add(new ToolbarItem("Cancel", null, () => {
				Navigation.PopModalAsync();
			}, ToolbarItemOrder.Default, 0));

			loadingIndicator = new ActivityIndicator();
			loadingIndicator.Scale = 0.5;
			loadingIndicator.IsRunning = true;
			loadingIndicator.Color = Color.White;
			// The spinner sits in the second cell of the first row, next to the camera button,
			// until the first batch is rendered.
			AbsoluteLayout.SetLayoutBounds(loadingIndicator, new Rectangle((Display.Size.Width) * (1.0/3.0), 0, (Display.Size.Width) * (1.0/3.0), (Display.Size.Width) * (1.0/3.0)));

			layout.Children.Add(loadingIndicator);

			camButton = new ImageButton();
			camButton.Source = ImageSource.FromFile("camera_button.png");
			camButton.BackgroundColor = Color.FromHex("171717");
			camButton.BorderRadius = 0;

			// The picker is looked up on each click, so a platform IMediaPicker must be registered
			// by then.
			camButton.Clicked += (sender, e) => {
				var camPicker = DependencyService.Get<IMediaPicker>();
				camPicker.ShowPhotoTaker();
			};
			AbsoluteLayout.SetLayoutBounds(camButton, new Rectangle(0, 0, (Display.Size.Width) * (1.0/3.0), (Display.Size.Width) * (1.0/3.0)));
			layout.Children.Add(camButton);
			scrollView = new ScrollView();
			scrollView.Content = layout;
			Content = scrollView;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			if (camButton != null) {
				// Here the camera button's image is sized to the full screen width, while grid
				// images get a third of it.
				camButton.ImageHeightRequest = (int)Math.Ceiling (Display.Size.Width * 1);
				camButton.ImageWidthRequest = (int)Math.Ceiling (Display.Size.Width * 1);
				camButton.Orientation = ImageOrientation.ImageOnTop;
				camButton.Source = ImageSource.FromFile("camera_button.png");
			}
			
			// Only the first appearance starts a batch. hasLoadedFirstBatch stays set, so later
			// calls, including the one from RenderImages, only refresh the camera button.
			if (!isLoadingImages && !hasLoadedFirstBatch) {
				Dispatch.MainDispatch.LogInfo ("Loading User Photo Library Items...");
				lastLoadedImageIndex += 10;
				isLoadingImages = true;
				hasLoadedFirstBatch = true;
			}
		}

		void RenderImages(List<ImageSource> images) {
			var x = 0;
			var y = 0;
			// The batch has arrived, so LoadMoreImages may request the next one.
			isLoadingImages = false;

			// The spinner and every earlier button are removed first, so each batch rebuilds the
			// whole grid from the top and does not add to it.
			layout.Children.Remove (loadingIndicator);
			foreach (var im in imageButtons) {
				// A failed removal is ignored so the remaining buttons are still cleared.
				try {
					layout.Children.Remove (im);
				} catch {
					
				}
			}

			for (int i = 0; i < images.Count; i++) {
				var source = images[i];
				var btn = new TabImageButton(true);
				btn.CanSwipe = false;
				// Index is the position within the current batch, counted from 0, not from the
				// start of the library.
				btn.Index = i;
				btn.Source = source;
				btn.BackgroundColor = Color.FromHex("171717");
				btn.BorderRadius = 0;
				btn.ImageWidthRequest = (int)Math.Ceiling (Display.Size.Width * (1.0/3.0f));
				btn.ImageHeightRequest = (int)Math.Ceiling (Display.Size.Width * (1.0/3.0f));
				btn.Clicked += (sender, e) => {
				};
				imageButtons.Add(btn);
				layout.Children.Add(btn);
				
				// The camera button takes the first cell, so every third image starts a new row at
				// column 0. For example, i = 0 and 1 go to row 0, columns 1 and 2, i = 2 goes to row
				// 1, column 0, and i = 3 and 4 go to columns 1 and 2.
				if ((i + 1) % 3 == 0) {
					y += 1;
					x = 0;
					AbsoluteLayout.SetLayoutBounds(btn, new Rectangle((Display.Size.Width) * (1.0/3.0) * x, (Display.Size.Width) * (1.0/3.0) * y, (Display.Size.Width) * (1.0/3.0), (Display.Size.Width) * (1.0/3.0)));
				} else {
					x += 1;
					AbsoluteLayout.SetLayoutBounds(btn, new Rectangle((Display.Size.Width) * (1.0/3.0) * x, (Display.Size.Width) * (1.0/3.0) * y, (Display.Size.Width) * (1.0/3.0), (Display.Size.Width) * (1.0/3.0)));
				}
			}
			scrollView.Content = layout;
			// This reapplies the camera button sizing; hasLoadedFirstBatch keeps it from requesting
			// another batch.
			OnAppearing ();
		}

		/// <summary>
		/// The "as" cast gives null when the source is not a StreamImageSource, and that null is
		/// what the parent receives.
		/// </summary>
		void AddImageToCompose(ImageSource source) {
			parent.AddImageToPost (source as StreamImageSource, false);
			Navigation.PopModalAsync();
		}

		/// <summary>
		/// Nothing happens while a batch is pending. Otherwise the passed button is removed from
		/// the grid, and the requested count grows by ten.
		/// </summary>
		void LoadMoreImages (TabImageButton btn) {
			if (!isLoadingImages) {
				this.layout.Children.Remove (btn);
				lastLoadedImageIndex += 10;
				isLoadingImages = true;
			}
		}
	}
}
