/*
 * Drives the composer page's overflow panel, attached-image layout, post submission and tab-button
 * animations. SendPost does its work inside Task.Run. It saves the chosen image into a
 * pending-post folder and builds one PostData per active button plus any hidden LinkedIn accounts.
 * It then hands the batch to API.SendPost and returns to the main thread to pop the page (edit
 * mode) or reset the composer through FadeOutActivityIndicator. On an exception it logs,
 * re-enables the date picker, ends the loading indicator and shows an alert.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using BeldaTra;
using System.Threading;
using BeldaTra.Utils;
using BeldaTra.Core;
using BeldaTra.Analytics;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Enums;
using BeldaTra.Interfaces;
using BeldaTra.Pages;
using BeldaTra.Controls;
#pragma warning disable 4014

namespace BeldaTra.Pages
{
    public partial class StorytellingTab : PerformantContentPage
    {
        /// <summary>
        /// Cleared when the overflow window opens and set true only once the close button has
        /// finished fading in.
        /// </summary>
        bool canClose;
        StackLayout overflowStackLayout = new StackLayout();
        /// <summary>
        /// Resolved once when the page is constructed; a send calls Success on it, and a failed
        /// send calls End.
        /// </summary>
        IModalLoadingIndicator loading = DependencyService.Get<IModalLoadingIndicator>();

        async void OpenOverflowWindow()
        {
            canClose = false;

            overflowOverlay.IsVisible = true;

            overflowOverlay.IsEnabled = true;

            overflowStackLayout.IsVisible = true;

            foreach(var item in overflowActiveButtons)
            {
                layout.RaiseChild(item);

                item.FontSize = 12;
                item.FadeTo(1, 250);
            }

            // On a 400x800 display the target is x 20, y 60, width 360, height 520; y is derived
            // from the width, not the height.
            await overflowOverlay.LayoutTo(new Rectangle(Display.Size.Width * 0.05, Display.Size.Width * 0.15, Display.Size.Width * 0.9, Display.Size.Height * 0.65), 250);

            // LayoutTo only animates the current bounds, so the same rectangle is stored as
            // AbsoluteLayout bounds to keep the next layout pass from moving the overlay back.
            AbsoluteLayout.SetLayoutBounds(overflowOverlay, new Rectangle(Display.Size.Width * 0.05, Display.Size.Width * 0.15, Display.Size.Width * 0.9, Display.Size.Height * 0.65));

            overflowOverlay.SetShadowProperties(5, new Point(0,0));
        }

        async void CloseOverflowWindow()
        {
            await closeOverflowWindowButton.FadeTo(1, 250);
            // Set only after the 250 ms fade completes, so a close request during the fade still
            // sees false.
            canClose = true;
        }

        void AddImageToPost()
        {
            // Convert.ToInt32 throws FormatException if the label text is not a whole number, and
            // it returns 0 for null text.
            if (Convert.ToInt32(characterCountLabel.Text) > 0)
            {
                UpdateCharacterCount();
            }

            // Narrows the editor to 75% of the display width to make room for the image;
            // FadeOutActivityIndicator restores the width to the full display minus 10.
            Xamarin.Forms.Rectangle finalRectangle = new Rectangle(5, Display.Size.Width * 0.15, Display.Size.Width * 0.75, Display.Size.Height * 0.2);
            AbsoluteLayout.SetLayoutBounds(masterTextEditor, finalRectangle);

            addedImage.IsVisible = true;
            addedImageButton.IsEnabled = true;

            removeAddedImage.IsVisible = true;
            removeAddedImage.IsEnabled = true;
        }

        public async void PopulateImageForAutosave(ImageSource image)
        {
            // The cast throws InvalidCastException for any ImageSource that is not a
            // StreamImageSource.
            var imageStream = await ((StreamImageSource)image).Stream(System.Threading.CancellationToken.None);
            var photoBytes = Utilities.ReadToEnd(imageStream);
            UpdateAutosave(masterTextEditor.Text, false, photoBytes, false);
        }

        public async void FadeOutActivityIndicator()
        {
            // Resets the composer after a send that was not in edit mode, re-enabling input,
            // clearing text, image, date and per-platform messages, then refreshing the upcoming
            // posts.
            sendingSpinner.IsRunning = false;

            layout.Children.Remove(sendingSpinner);
            masterTextEditor.IsEnabled = true;
            foreach (ImageButtonGesture button in gestureButtons)
            {
                button.IsEnabled = true;
            }

            DeleteAutosave();

            datePicker.IsEnabled = true;
            // The picker returns to today and the time to the current time of day, so the next
            // post starts from now.
            datePicker.Date = DateTime.Now;
            timePicker.Time = DateTime.Now.TimeOfDay;
            calendarLabel.Text = FormattedDateString(datePicker.Date);
            AddedImageByteArray = null;

            masterTextEditor.Text = string.Empty;

            AbsoluteLayout.SetLayoutBounds(masterTextEditor, new Xamarin.Forms.Rectangle(5, Display.Size.Width * 0.15, Display.Size.Width - 10, Display.Size.Height * 0.2));

            addedImage.Source = null;
            addedImage.IsVisible = false;
            addedImageButton.IsEnabled = false;


            removeAddedImage.IsVisible = false;
            removeAddedImage.IsEnabled = false;

            loading.Success();

            GetUpcomingPosts();
            // Entries are blanked in place rather than removed, which keeps the list length intact
            // for each button's PlatformMessageIndex.
            for (int i = 0; i < PlatformMessages.Count; i++)
            {
                PlatformMessages[i] = String.Empty;
            }

            ClearAllProgress();

            UpdateCharacterCount();
            // Written after UpdateCharacterCount, so the label shows 0 whatever that call
            // computed.
            characterCountLabel.Text = "0";
        }

        async void DisplaySubmitFailedAlert()
        {
            await DisplayAlert("Failed to Submit your Post", "An error occured. Please try again later.\n(Error Code: balloon)", "OK");
        }

        public async void SendPost(string pendingId, ImageSource submitImage, DateTime postDate)
        {
            

            // All work runs off the UI thread, so every UI change below goes through
            // Device.BeginInvokeOnMainThread.
            await Task.Run(async () =>
            {
                try
                {
                    PendingPostsManager.MainManager.PrepareDirectory(pendingId);
                    API api = new API();
                    PostDetails upload = new PostDetails();
                    Console.WriteLine(submitImage);

                    if (submitImage != null)
                    {
                        string writePath = Path.Combine(Xamarin.Forms.DependencyService.Get<ILocalStorage>().PathToDocumentFolder(), "pending_posts", pendingId, "post_image.jpg");
                        // The image is written only when editingImageState is -1 or 0; other
                        // states leave the folder without a new image.
                        if (editingImageState == -1 || editingImageState == 0)
                        {
                            // Raw bytes are written directly when available; otherwise the
                            // ImageSource is saved through ILocalStorage to the same relative
                            // path.
                            if (AddedImageByteArray != null)
                            {
                                File.WriteAllBytes(writePath, AddedImageByteArray);
                            }
                            else
                            {
                                Console.WriteLine("write file");
                                await DependencyService.Get<ILocalStorage>().SaveImageToDisk(
                                                            submitImage, "pending_posts/" + pendingId + "/post_image", true);
                            }

                            Console.WriteLine("Saved image");
                        }
                    }

                    // Stays empty, so every PostData carries an empty image string; the image
                    // reaches the API only through the pending-post folder.
                    string imageBase64 = string.Empty;

                    string linkedInUpload = string.Empty;

                    foreach (var button in activeButtons)
                    {
                        string toBePosted = string.Empty;

                        // An empty per-platform message falls back to PlatformMessages[0].
                        if (String.IsNullOrEmpty(PlatformMessages[button.PlatformMessageIndex]))
                        {
                            toBePosted = PlatformMessages[0];
                        }
                        else
                        {
                            toBePosted = PlatformMessages[button.PlatformMessageIndex];
                        }


                        // Keeps the text of the last matching button in loop order; with a
                        // LinkedIn page posting "A" followed by a Facebook page posting "B", the
                        // hidden accounts receive "B", and with no match they receive an empty
                        // string.
                        if (button.Account.Network == SocialNetwork.LinkedIn_page || button.Account.Network == SocialNetwork.Facebook_page || button.Account.Network == SocialNetwork.LinkedIn_company)
                        {
                            linkedInUpload = toBePosted;

                        }
                        PostData submission = new PostData(button.Account.PlatformID, button.Account.Username, button.Account.Platform, toBePosted, imageBase64);
                        upload.PostData.Add(submission);
                    }

                    if (hiddenLinkedins != null)
                    {
                        if (hiddenLinkedins.Count > 0)
                        {
                            foreach (var hiddenLinkedIn in hiddenLinkedins)
                            {
                                // Hidden accounts get no button of their own, so they reuse the
                                // page text captured above.
                                PostData hiddenSubmission = new PostData(hiddenLinkedIn.PlatformID, hiddenLinkedIn.Username, hiddenLinkedIn.Platform, linkedInUpload, imageBase64);
                                upload.PostData.Add(hiddenSubmission);
                            }
                        }
                    }

                    if (isEditMode)
                    {
                        // Edit mode passes the existing post id, the edited item's image URL and
                        // the editingGPost flag, and that flag is cleared once the call returns.
                        api.SendPost(upload, postDate, editPostId, pendingId, editingImageState, editingTargetItem.ImageUrl, editingGPost);
                        editingGPost = false;
                    }
                    else
                    {
                        api.SendPost(upload, postDate, null, pendingId, editingImageState);
                    }

                    if (isEditMode)
                    {
                        System.IO.File.Delete(DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "social_tab_prefs_edit.txt");
                    }
                    DeletePostBackup();

                    // In edit mode the page is popped and the composer is not reset; otherwise
                    // FadeOutActivityIndicator clears it for the next post.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        if (isEditMode)
                        {
                            loading.Success();
                            Navigation.PopAsync();
                            return;
                        }
                        else
                        {
                            FadeOutActivityIndicator();
                        }
                    });
                }
                catch (Exception e)
                {
                    // Any exception from file writes, building the batch or the API call ends up
                    // here, leaving the composer contents untouched for a retry.
                    Dispatch.MainDispatch.LogError("Failed to Submit Post. Exception: " + e);

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        datePicker.IsEnabled = true;

                        loading.End();

                        DisplayAlert("Failed to Submit your Post", "An error occured. Please check your internet settings and try again.\n(Error Code: paper)", "OK");
                    });
                }
            });
        }

        /// <summary>
        /// Sets the swipe-finished flag and returns false.
        /// </summary>
        bool FinishSwipeLayout()
        {
            swipeLayoutFinished = true;
            return false;
        }

        async void TweenOutOfView(TabImageButton btn)
        {
            // Slides the button one display width to the left as a square of its current height,
            // with a 650 ms bounce. It joins the overflow list only when more than three buttons
            // are active.
            await btn.LayoutTo(new Rectangle(-Display.Size.Width, 0, btn.Bounds.Height, btn.Bounds.Height), 650, Easing.BounceOut);
            if (activeButtons.Count > 3)
            {
                overflowActiveButtons.Add(btn);
            }
        }

        async void TweenToNormalLocation(TabImageButton btn)
        {
            await btn.LayoutTo(btn.ProperRectangle, 650, Easing.BounceOut);
        }

		async void TweenToNormalLocations()
        {
            ApplyProperTabRectangles();
        }

		async void TweenToNormalLocations(TabImageButton btn, float SIZE_OF_TAB, int PADDING_BETWEEN_TABS, Rectangle transitionaryRectangle)
		{
            // With more than three active buttons, the button moves to the fourth slot, e.g. size
            // 60 and padding 10 give x 210. It is then hidden and added to the overflow list.
            if (activeButtons.Count > 3)
            {
                await btn.LayoutTo(new Rectangle(3 * (SIZE_OF_TAB + PADDING_BETWEEN_TABS), 0, btn.Bounds.Height, btn.Bounds.Height), 650, Easing.BounceOut);
                overflowActiveButtons.Add(btn);
                btn.Opacity = 0;
            }
            else
            {
                var startRectangle = btn.Bounds;
                // Cancels any running animation with the same name so two animations do not fight
                // over the bounds; after the move, the final rectangles are applied.
                if (btn.AnimationIsRunning("tab_image_button_animation"))
                {
                    btn.CancelAnimation("tab_image_button_animation");
                }
                btn.AnimateToLocation(startRectangle, transitionaryRectangle, 650, Easing.BounceOut, "tab_image_button_animation", null, onFinish:()=>
                {
                    ApplyProperTabRectangles();
                });
            }
		}
    }
}
