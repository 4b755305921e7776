/*
 * Shows one row per image kind from a kind-to-URL dictionary, each with a thumbnail that opens a
 * modal viewer when tapped, a label, a Change button and a white card behind them. Change records
 * the kind, asks for library or camera, and launches the media picker. The picker's result arrives
 * through PickerDidFinish, which uploads the file temp_image.jpg from the documents folder. On a
 * non-empty returned URL the dictionary entry is replaced, the rows are rebuilt and the parent
 * settings page is handed the dictionary. The isUploadingImage flag turns away picker results
 * while an upload is running.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;

using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Interfaces;
using System.IO;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
	public class ImageManagmentPage : PerformantContentPage
	{
		/// <summary>
		/// Set when an upload starts and cleared when the upload reports back or the temp file is
		/// missing; while set, picker results are ignored.
		/// </summary>
		bool isUploadingImage = false;
		RelativeLayout layout;
		/// <summary>
		/// The caller's dictionary object itself, so updates made after an upload are seen by
		/// anyone else holding it.
		/// </summary>
		Dictionary<string, string> imageNamesAndUrls;
		/// <summary>
		/// Filled only the first time a key is seen, so after a rebuild it still holds the views
		/// from the first build.
		/// </summary>
		Dictionary<string, Image> imageNamesAndViews;

		HubSettingsPage parentPage;
		/// <summary>
		/// Kind whose Change button was pressed last; PickerDidFinish reads it because the picker
		/// result carries no kind.
		/// </summary>
		string changingImageKind;

		public ImageManagmentPage (Dictionary<string, string> imageNamesAndUrls, HubSettingsPage parent)
			: base ()
		{
			Title = "Hub Site Images";
			layout = new RelativeLayout ();
			this.imageNamesAndUrls = imageNamesAndUrls;
			this.imageNamesAndViews = new Dictionary<string, Image> ();
			this.parentPage = parent;

			CreateInterface ();
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
		}

		protected override void CreateInterface ()
		{
			// Built from the constructor and again on appearing, so it starts from an empty layout.
			layout = new RelativeLayout ();
			View prevView = null;

			// Rows follow the dictionary's enumeration order: the first image sits at x = width -
			// 120, y = 10, and each later one 40 below the previous image, e.g. y 10 with height
			// 100 puts the next at 150.
			foreach (var kvp in imageNamesAndUrls) {
				var kindLabel = new Label {
					Text = kvp.Key,
					Font = Font.OfSize ("MuseoSans-700", NamedSize.Medium),
					XAlign = TextAlignment.Start,
					YAlign = TextAlignment.Start
				};

				var currentImage = new Image ();

				// A null or empty URL shows the bundled placeholder instead.
				if (!String.IsNullOrEmpty (kvp.Value)) {
					currentImage.Source = kvp.Value;
				} else {
					currentImage.Source = ImageSource.FromFile ("empty_hub_image.png");
				}

				currentImage.Aspect = Aspect.AspectFit;
				currentImage.BackgroundColor = Color.Black;
				var imageGestureRecognizer = new TapGestureRecognizer ();

				// The lambda captures this row's currentImage, so each tap shows its own source.
				imageGestureRecognizer.Command = new Command ((o) => {
					var imageViewer = new PostImageViewer(currentImage.Source, true, "Added Image", false);
					var nav = new NavigationPage(imageViewer);
					Navigation.PushModalAsync(nav);
				});

				if (!imageNamesAndViews.ContainsKey (kvp.Key)) {
					imageNamesAndViews.Add (kvp.Key, currentImage);
				}

				currentImage.GestureRecognizers.Add (imageGestureRecognizer);

				if (prevView != null) {
					layout.Children.Add (currentImage,
						Constraint.RelativeToView (prevView, (arg1, arg2) => {
							return arg2.Bounds.X;
						}),
						Constraint.RelativeToView (prevView, (arg1, arg2) => {
							return arg2.Bounds.Y + arg2.Bounds.Height + 40;
						}),
						Constraint.Constant (100),
						Constraint.Constant (100)
					);
				} else {
					layout.Children.Add (currentImage,
						Constraint.Constant (Display.Size.Width - 120),
						Constraint.Constant (10),
						Constraint.Constant (100),
						Constraint.Constant (100)
					);
				}

				// The label's top is tied to its image's top, so label and image share a row.
				layout.Children.Add (kindLabel,
					Constraint.Constant (10),
					Constraint.RelativeToView (currentImage, (arg1, arg2) => {
						return arg2.Bounds.Y;
					}),
					Constraint.Constant (Display.Size.Width * 0.8f),
					Constraint.Constant (50)
				);

				var changeButton = new Button {
					Text = "Change",
					BorderRadius = 5,
					BorderWidth = 2,
					BorderColor = Color.FromHex (App.LikeableOrange),
					BackgroundColor = Color.FromHex (App.LikeableOrange),
					TextColor = Color.White,
					Font = Font.OfSize ("MuseoSlab-700", NamedSize.Medium)
				};

				// The foreach variable is fresh per iteration in C#, so each button passes its own
				// row's kind.
				changeButton.Clicked += (object sender, EventArgs e) => {
					ChangeImage (kvp.Key);
				};

				layout.Children.Add (changeButton,
					Constraint.Constant (20),
					Constraint.RelativeToView (kindLabel, (arg1, arg2) => {
						// Places the button 50 below the label's top, which is just under the
						// 50-high label.
						return arg2.Bounds.Y + 50;
					}),
					Constraint.Constant (Display.Size.Width * 0.5 - 50),
					Constraint.Constant (50)
				);

				// The card starts 5 above the label and is image height + 20 tall, so it ends 15
				// below the image's bottom.
				var bottomBorder = new Button {
					BorderColor = Color.FromHex ("EBEBEB"),
					BorderRadius = 10,
					BorderWidth = 1,
					BackgroundColor = Color.White
				};

				layout.Children.Add (bottomBorder,
					Constraint.RelativeToView (kindLabel, (arg1, arg2) => {
						return arg2.Bounds.X - 5;
					}),
					Constraint.RelativeToView (kindLabel, (arg1, arg2) => {
						return arg2.Bounds.Y - 5;
					}),
					Constraint.Constant (Display.Size.Width - 10),
					Constraint.RelativeToView (currentImage, (arg1, arg2) => {
						return arg2.Bounds.Height + 20;
					})
				);

				// Sends the card behind the row's image, label and button so it does not cover
				// them.
				layout.LowerChild (bottomBorder);

				prevView = currentImage;
			}

			layout.BackgroundColor = Color.FromHex ("efeff5");

			var scrollView = new ScrollView {
				Content = layout,
				BackgroundColor = Color.FromHex ("efeff5"),
			};

			Content = scrollView;
		}

		void ChangeImage(string kind){
			changingImageKind = kind;
			Device.BeginInvokeOnMainThread(async () => {
				// Only the two option texts act; any other result, such as Cancel, leaves
				// everything unchanged.
				var result = await DisplayActionSheet ("Change Image", "Cancel", null, "From Library", "From Camera");
				if (result == "From Camera") {
					var picker = Xamarin.Forms.DependencyService.Get<IMediaPicker>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance);
					picker.ShowPhotoTaker();
				} else if (result == "From Library") {
					var picker = Xamarin.Forms.DependencyService.Get<IMediaPicker>(Xamarin.Forms.DependencyFetchTarget.GlobalInstance);
					picker.ShowImageLibrary(true);
				}
			});
		}

		/// <summary>
		/// The picker's result (a PickerFinished handler) for the image that ChangeImage asked for.
		/// </summary>
		public void PickerDidFinish (bool success, Xamarin.Forms.ImageSource image)
		{
			PickerDidFinishWithMedia (success, image, changingImageKind);
		}

		void PickerDidFinishWithMedia (bool success, Xamarin.Forms.ImageSource image, string imageKind)
		{
			MainDispatch.LogInfo ("Image Picker Finished. Success: " + success);

			if (isUploadingImage) {
				MainDispatch.LogInfo ("Cannot upload image. Another image is in the proccess of being uploaded.");
				return;
			}

			if (success) {
				isUploadingImage = true;

				var appDataFolder = Xamarin.Forms.DependencyService.Get<ILocalStorage> (Xamarin.Forms.DependencyFetchTarget.GlobalInstance).PathToDocumentFolder ();
				var imageFile = Path.Combine (appDataFolder, "temp_image.jpg");

				var loader = DependencyService.Get<IModalLoadingIndicator> (DependencyFetchTarget.GlobalInstance);
				loader.Start ("Uploading Image...");

				// The upload reads this fixed file path; if the file is missing, the flag is
				// cleared and the loader ended so another pick can proceed.
				if (File.Exists(imageFile)){
					var api = new API ();
					// The handler is attached before the upload call, so no result is missed.
					api.UploadedImage += delegate(string uploadedImageUrl) {
						// Cleared first, so a later pick is accepted whether this upload succeeded
						// or not.
						isUploadingImage = false;
						loader.Success ();

						// The temp file is removed whatever URL came back.
						File.Delete (imageFile);

						if (!string.IsNullOrEmpty (uploadedImageUrl)) {
							// Example: for kind "Logo", the entry becomes the new URL, the rows
							// are rebuilt so the thumbnail shows it, and the parent receives the
							// same dictionary.
							imageNamesAndUrls [imageKind] = uploadedImageUrl;
							layout = new RelativeLayout ();
							CreateInterface ();

							this.parentPage.SetImageChanged (imageNamesAndUrls);

						} else {
							loader.End ();
							DisplayAlert ("Failed to Upload Image", "An error occured while uploading your image. Please check your network settings and try again.\n(Error Code: park)", "OK");
						} 
					};
					api.UploadImage (imageFile);
				} else {
					isUploadingImage = false;
					loader.End ();
					DisplayAlert("Failed to Proccess Image","We couldn't proccess that image correctly. Please try again later.\n(Error Code: office)", "OK");
				}
			}
		}
	}
}
