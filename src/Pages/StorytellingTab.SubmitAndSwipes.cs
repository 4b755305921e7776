/*
 * Handles attaching an image to the draft, submitting the composed post, keeping the character
 * counter current, and moving social tab buttons between the active and inactive sets on swipes.
 * SubmitPost first validates on the calling thread. It then starts a background thread that builds
 * pending-post JSON through PendingPostsManager. If the endpoint can't be reached, the thread
 * stores the post locally. Otherwise it posts the JSON to the server and branches on the
 * "Response-Message" header; an "image empty" reply starts an S3 upload whose callbacks save,
 * delete or finish the pending post. PlatformMessages is the state shared by all these methods:
 * linked tabs read slot 0, and each active tab's PlatformMessageIndex names its own slot, so
 * swipes add, remove and reindex slots. Each Thread created here is added to Threads, and UI work
 * is queued with Device.BeginInvokeOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Plugin.Connectivity;
using Xamarin.Forms;

using BeldaTra.Analytics;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using BeldaTra.Enums;
using BeldaTra.Pages;
using BeldaTra.Twitter;
using BeldaTra.Utils;
using SwipeDirection = BeldaTra.Enums.SwipeDirection;

namespace BeldaTra.Pages
{
	public partial class StorytellingTab : PerformantContentPage
	{
		#region Mutative Methods

		/// <summary>
		/// Shows the picked image next to a narrowed editor, then autosaves the draft together with
		/// the given image bytes. In edit mode, replacing the image moves editingImageState off 1,
		/// so SubmitPost gives the image a new "&lt;id&gt;-img.jpg" name instead of reusing the
		/// post's existing URL.
		/// </summary>
		public void AddImageToPost(ImageSource image, bool fromCam, byte[] imgBytes)
		{
			// Setting editingImageState to -1 marks that the edited post's image was replaced.
			// SubmitPost reuses the old file name only when the state is 1 (the post's own image).
			if (isEditMode) {
				editingImageState = -1;
			}

			addedImage.Source = image;

			// addedImage.Source is set before this queued work, so UpdateCharacterCount already
			// sees the image and adds the short-URL length to the Twitter count. The label text
			// must parse as an integer, or Convert.ToInt32 throws. A count of 0 skips the recount.
			Device.BeginInvokeOnMainThread(() => {
				if (Convert.ToInt32(characterCountLabel.Text) > 0) {
					UpdateCharacterCount();
				}

				// Shrinks the editor to 75% of the display width to make room for the image.
				// Example with a 400-wide display: x 5, y 60, width 300, height 20% of the display
				// height. RemoveAddedImage restores the width to the display width minus 10.
				Rectangle newRectangle = 
					new Rectangle(5, Display.Size.Width * 0.15, (Display.Size.Width * 0.75), Display.Size.Height * 0.2);
				AbsoluteLayout.SetLayoutBounds(masterTextEditor, newRectangle);

				addedImage.IsVisible = true;
				addedImageButton.IsEnabled = true;
				removeAddedImage.IsVisible = true;
				removeAddedImage.IsEnabled = true;
                // Of the three overloads, only this one fades the image and its remove button in.
                addedImage.FadeTo(1, 300, Easing.CubicIn);
                removeAddedImage.FadeTo(1, 300, Easing.CubicIn);
			});

			// The autosave is queued as its own main-thread action, so it reads
			// masterTextEditor.Text at the moment it runs, not when the image was added.
			Device.BeginInvokeOnMainThread(() => {
				UpdateAutosave(masterTextEditor.Text, false, imgBytes, false);
            });
		}

		/// <summary>
		/// Same layout change as the byte overload, but this overload neither autosaves nor fades
		/// anything in.
		/// </summary>
		public void AddImageToPost(ImageSource image, bool fromCam)
		{
			if (isEditMode) {
				editingImageState = -1;
			}

			addedImage.Source = image;

			Device.BeginInvokeOnMainThread(() => {
				if (Convert.ToInt32(characterCountLabel.Text) > 0) {
					UpdateCharacterCount();
				}

				Rectangle newRectangle = 
					new Rectangle(5, Display.Size.Width * 0.15, (Display.Size.Width * 0.75), Display.Size.Height * 0.2);
				AbsoluteLayout.SetLayoutBounds(masterTextEditor, newRectangle);

				addedImage.IsVisible = true;
				addedImageButton.IsEnabled = true;
				removeAddedImage.IsVisible = true;
				removeAddedImage.IsEnabled = true;
			});
		}

		/// <summary>
		/// Stream overload: SubmitPost only turns a StreamImageSource back into bytes, so images
		/// that arrive through this overload are the ones uploaded with a post.
		/// </summary>
		public void AddImageToPost(StreamImageSource image, bool fromCam)
		{
			if (isEditMode) {
				editingImageState = -1;
			}

			addedImage.Source = image;
			Device.BeginInvokeOnMainThread(() => {
				if (Convert.ToInt32(characterCountLabel.Text) > 0) {
					UpdateCharacterCount();
				}

				Rectangle newRectangle = 
					new Rectangle(5, Display.Size.Width * 0.15, (Display.Size.Width * 0.75), Display.Size.Height * 0.2);
				AbsoluteLayout.SetLayoutBounds(masterTextEditor, newRectangle);

				addedImage.IsVisible = true;
				addedImageButton.IsEnabled = true;
				removeAddedImage.IsVisible = true;
				removeAddedImage.IsEnabled = true;
			});
			// The autosave passes null bytes, so only the text is handed to UpdateAutosave here.
			Device.BeginInvokeOnMainThread(() => {
				UpdateAutosave(masterTextEditor.Text, false, null, false);
			});
		}

		/// <summary>
		/// Messages shown when the loading indicator stops. successfulPost is used on a successful
		/// /finish reply, postFailed for unknown or failed replies, serverProblem for "general
		/// exception" and "expired pending post", and serverCouldNotRead for a bad request.
		/// </summary>
		const string successfulPost = "Post Submitted!";
		const string postFailed = "We couldn't submit your post. Please try again.";
		const string serverProblem = "Our server ran into a problem with your post. Please try again later.";
		const string serverCouldNotRead = "Our server couldn't read your post. Please try again.";

		/// <summary>
		/// After a submit: a sent post clears the form and reloads the upcoming posts (an edited
		/// one closes the editor); otherwise the controls are enabled again and the draft stays.
		/// </summary>
		void ResetForm(bool submitted)
		{
			// A successful edit leaves the editor page. A successful new post hides the activity
			// indicator.
			if (submitted && isEditMode) {
				Navigation.PopAsync();
			} else if (submitted) {
				FadeOutActivityIndicator();
			} else {
				// Re-enables exactly the controls SubmitPost disables (editor, gesture buttons,
				// date picker), so the user can change the draft and submit again.
				masterTextEditor.IsEnabled = true;
				foreach (var gestureButton in gestureButtons) {
					gestureButton.IsEnabled = true;
				}
				datePicker.IsEnabled = true;
			}
		}

		/// <summary>
		/// Reached when /api/post/finish answers 403 Forbidden. It alerts first and then re-enables
		/// the form as a failed submit.
		/// </summary>
		void DisplayRecommendedUpdate()
		{
			DisplayAlert("Update Required", "This version can no longer submit posts. Please update the app and try again.", "OK");
			ResetForm(false);
		}

		/// <summary>
		/// Runs in two phases. The first phase validates on the calling thread and disables the
		/// form; it touches controls, so it needs the UI thread. The second phase runs on a new
		/// Thread: it serializes the post, then either stores it offline or sends it and reacts to
		/// the server's header. Returning early from the first phase starts no thread. An exception
		/// caught in the first phase shows an alert, and execution still continues to the thread
		/// start below.
		/// </summary>
		public void SubmitPost()
		{
			MainDispatch.LogInfo("Submitting Post...");
			// This one id names the uploaded image file ("<id>-img.jpg"), keys the IsUploadingToS3
			// set, and identifies the pending post that the S3 callbacks later look up in
			// MainManager.Posts.
			string pendingId = PendingPostsManager.MainManager.GenerateId();

			// An edit can't be submitted without the id of the post it revises. This check runs
			// before any control is disabled or the loader starts, so nothing needs to be
			// restored.
			if (isEditMode && string.IsNullOrEmpty(editPostId)) {
				MainDispatch.LogError("Failed to Submit Revised Post. Cannot get Post ID.");

				DisplayAlert("Failed to Submit your Post", "An error occured. Please try again later.\n(Error Code: party)", "OK");
				return;
			}

			// Captured here so the background thread works with the image as it was when submit
			// started, even if it is removed afterwards.
			ImageSource submitImage = addedImage.Source;
			// This value is used only if an exception occurs before the picker date is read below.
			DateTime postDate = DateTime.Now;
			IModalLoadingIndicator loading = DependencyService.Get<IModalLoadingIndicator>();

			try {
				masterTextEditor.Unfocus();

				//check that there is at least one social account active
				if (activeButtons.Count == 0) {
					DisplayAlert("No Social Accounts Selected", "To add a social account, left swipe on the network's icon.", "OK");
					return;
				}

				//check that the message isn't empty
				bool messageExists = false;
                // Any non-empty slot is enough, whether it is the master slot or a tab's own
                // message.
                for (int i = 0; i < PlatformMessages.Count; i++) {
                    if (!string.IsNullOrEmpty(PlatformMessages[i])) {
                        messageExists = true;
					}
				}
				if (!messageExists) {
					DisplayAlert("Empty Message", "Add a story to share with the world.", "OK");
					return;
				}

				// The loader starts only after every early return, so those returns never need to
				// stop it.
				loading.Start("Submitting Post...");
				#region Save Local State

				SaveTabStates();
				#endregion
				// The form stays disabled until the background thread queues the re-enable after
				// the server's reply, or until ResetForm(false) runs.
				masterTextEditor.IsEnabled = false;
				foreach (var gestureButton in gestureButtons) {
					gestureButton.IsEnabled = false;//disabled ALL tabs no matter what
				}
				datePicker.IsEnabled = false;

				postDate = datePicker.Date + timePicker.Time;

				//If the timeStamp is before the present, update it here now instead of earlier
				//to reflect the most accurte time change
				if (postDate < DateTime.Now + TimeSpan.FromMinutes(2)) {
					postDate = DateTime.Now + TimeSpan.FromMinutes(2);
				}
			} catch (Exception ex) {
				MainDispatch.LogError("Failed to Submit Post. Exception: " + ex.ToString());
				Device.BeginInvokeOnMainThread(() => {
					loading.Stop(null, () => {
						DisplayAlert("Something went wrong", "Looks like something happened while trying to submit. Please try again!", "OK");
					});
				});
			}

			// Because the lambda is async, the Thread itself ends at the first await that is not
			// yet complete, and the rest continues on the thread pool. The Thread kept in Threads
			// may therefore finish before the submit does.
			var submitThread = new Thread(async () => {
				Stopwatch timer = new Stopwatch();
				timer.Start();
				// Stays null when there is no image, so the JSON and the local save carry no file
				// name.
				string imageFileName = null;
				if (submitImage != null) {
					imageFileName = pendingId + "-img.jpg";
					// When editing with an unchanged image (state 1), the existing photo name from
					// the selected list item is reused instead of a new "<id>-img.jpg".
					if (isEditMode && editingImageState == 1) {//existing image. omit adding to file system here. handle that in post submission realm.
						// With an unchanged image in edit mode, no new file is written; the item's
						// existing URL is sent as the file name instead.
						imageFileName = editingTargetItem.ImageUrl;
					}
				}
				//Iterate through all the messages and use the first one that isn't empty
				DeepLinkPostData summaryPost = new DeepLinkPostData();
				// summaryPost.Message is read only by the offline path, as the pending post's
				// summary.
				foreach (var v in PlatformMessages) {
					if (!string.IsNullOrEmpty(v)) {
						summaryPost.Message = v;
						break;
					}
				}
				string enteredMessage = masterTextEditor.Text;
				// The image is turned back into a stream and then into bytes. The same bytes go
				// into the JSON, into local storage and into the S3 upload.
				// An edited post's unchanged image is a URI and keeps its URL (no bytes).
				var imageData = !(submitImage is StreamImageSource) ? null : Utilities.ReadToEnd(
					await ((StreamImageSource)submitImage).Stream(CancellationToken.None)
				);
				// The edit id goes into the JSON only in edit mode, which is how the server can
				// tell a revision from a new post.
				string pendingPostJson = PendingPostsManager.CreatePendingPostJson(
					pendingId,
					enteredMessage,
					postDate,
					PlatformMessages,
					imageData,
					activeButtons,
					imageFileName,
					isEditMode ? editPostId : null
				);
				// Offline path: if the endpoint is unreachable, the JSON and image are written to
				// local storage and registered as a pending post. The user is then told the post
				// was submitted, and the form resets as a success without any request being made.
				if (!CrossConnectivity.Current.IsReachable(App.MainEndpointUrl)) {
					PrivateFileManager.SavePostToLocalStorage(imageData, postDate, pendingPostJson);
					await PendingPostsManager.MainManager.AddPendingPost(pendingId, postDate, summaryPost.Message, PlatformMessages, string.Empty, imageData, activeButtons, imageFileName);
					Device.BeginInvokeOnMainThread(() => {
						loading.Stop("Post Submitted!", () => {
							Action finishingTouches = () => {
								ResetForm(true);
							};
							// new Version throws if GetClientVersion returns a string that isn't
							// in version format. For the one compared version, a generic alert
							// appears before the reset; every other version resets at once. This
							// same pattern repeats in most branches below.
							if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
								DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
									finishingTouches();
								});
							} else {
								finishingTouches();
							}
						});
					});
					MainDispatch.LogInfo("Finished submitting post in slow path");
					return;
				}
				// The loader is stopped silently before the request. The branches below call Stop
				// again, each with its own message.
				Device.BeginInvokeOnMainThread(() => {

					loading.Stop(null, () => {
						MainDispatch.LogInfo("Loading Indicator Stopped");
					});
				});
				MainDispatch.LogInfo("Created Pending Post Json: " + pendingPostJson);
				// The body of the reply is never read. Only the "Response-Message" header decides
				// the outcome.
				HttpWebResponse response = await PendingPostSubmitter.SubmitPostAsync(new Uri(App.MainEndpointUrl + "/api/post/submit"), pendingPostJson);
				// Only the "Response-Message" header is used, never the body.
				string responseStr = response.GetResponseHeader("Response-Message");
				response.Close();
				MainDispatch.LogInfo("Received Response: " + responseStr);
				// A missing header gives a null string, which matches no case and falls to
				// default.
				switch (responseStr) {		
					case "pending post received":
						// Success: the id is cleared from IsUploadingToS3 in case an earlier
						// attempt left it there.
						if (PendingPostSubmitter.IsUploadingToS3.Contains(pendingId)) {
							PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
						}
						Device.BeginInvokeOnMainThread(() => {
							loading.Stop("Post Submitted!", () => {
								Action finishingTouches = () => {
									ResetForm(true);
								};
								if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
									DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
										finishingTouches();
									});
								} else {
									finishingTouches();
								}
							});
						});
						break;
					// The server accepted the JSON but has no image file for it. The image is
					// uploaded to S3 only when the post is being edited or has an image.
					case "image empty":
						if (isEditMode || submitImage != null) {//Preventive catch
							// The id stays in IsUploadingToS3 while the upload runs. Every
							// callback below removes it again.
							if (!PendingPostSubmitter.IsUploadingToS3.Contains(pendingId)) {
								PendingPostSubmitter.IsUploadingToS3.Add(pendingId);
							}
							MainDispatch.LogInfo("Package Missing image file. Commiting upload to Amazon.");
							// The first callback receives the upload result. The second runs when
							// the writer reports a problem or finds the file already in the
							// bucket, and it asks /api/post/finish to complete the post. For an
							// edited post's unchanged image, imageData is null.
							var s3thread = new Thread(() => S3BucketWriter.WriteImageToBucket(imageFileName, imageData, (bool commitSucceeded) => {
								// After a successful upload, the pending JSON is saved only if the
								// post is still in MainManager.Posts. If it was published or
								// cancelled meanwhile, only the id is cleared.
								if (commitSucceeded) {
									MainDispatch.LogInfo("Image upload completed asynchronously to Amazon.");
									if (PendingPostsManager.MainManager.Posts.Any(post => post.PostId == pendingId)) {
										PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
										var submitProperThread = new Thread(async () => {
											await PendingPostsManager.MainManager.SavePendingPost(pendingPostJson);
										});
										submitProperThread.Start();
										Threads.Add(submitProperThread);
									} else {
										PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
										MainDispatch.LogInfo("Post either published while S3 finished or was cancelled before publishing.");
									}
								} else {
									// After a failed upload, a post that is still listed is
									// deleted from the pending posts; the true argument is passed
									// to DeletePendingPost.
									MainDispatch.LogInfo("Failed to upload image file while submitting post. Removing uploaded file from Amazon");
									if (PendingPostsManager.MainManager.Posts.Any(post => post.PostId == pendingId)) {
										MainDispatch.LogInfo("Post submission cancelled while S3 was uploading");
										PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
										var submitProperThread = new Thread(async () => {
											await PendingPostsManager.MainManager.DeletePendingPost(pendingId, true);
										});
										submitProperThread.Start();
										Threads.Add(submitProperThread);
									} else {
										MainDispatch.LogInfo("Post was either published while S3 failed or was cancelled before publishing.");
									}
								}
							}, () => {
								MainDispatch.LogError("S3 Encountered a problem while uploading the Image, or the file exists in S3. Queuing post submission verifcation api call.");

								// Sends the same JSON to /api/post/finish. Its status code and
								// header are read before the response is closed.
								var finishThread = new Thread(async () => {
									HttpWebResponse reresponse = await PendingPostSubmitter.SubmitPostAsync(new Uri(App.MainEndpointUrl + "/api/post/finish"), pendingPostJson);
									MainDispatch.LogInfo("Request Status Code for /api/post/" + reresponse.StatusDescription);
									HttpStatusCode finishStatus = reresponse.StatusCode;
									string finishMessage = reresponse.GetResponseHeader("Response-Message");
									reresponse.Close();
									// Only a 200 reply reads the header. 403 leads to the update
									// alert, and any other status counts as a failed post.
									if (finishStatus == HttpStatusCode.OK) {
										//here, we can safely assume the pending post was submitted to the server.
										//if its synthesized, show successfully posted, if postnow, remove the pending post
										MainDispatch.LogInfo("  /finish Response-Message: " + finishMessage);
										switch (finishMessage) {
											// The server finished the post, so the local pending
											// copy is deleted and success is shown.
											case "success":
												if (PendingPostSubmitter.IsUploadingToS3.Contains(pendingId)) {
													PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
												}
												// The deletion is not awaited, so it runs alongside
												// the UI reset.
												var t = Task.Run(async () => {
													await PendingPostsManager.MainManager.DeletePendingPost(pendingId, true);
												});
												Device.BeginInvokeOnMainThread(() => {
													loading.Stop(successfulPost, () => {
														Action finishingTouches = () => {
															ResetForm(true);
														};
														if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
															DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
																finishingTouches();
															});
														} else {
															finishingTouches();
														}
													});
												});
												break;
											// The server already had this post. The user gets the
											// busy message and the form resets as submitted.
											case "pending previously received":
												//nothing really to do here but wrap up 
												if (PendingPostSubmitter.IsUploadingToS3.Contains(pendingId)) {
													PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
												}
												Device.BeginInvokeOnMainThread(() => {
													loading.Stop("Our server tries to stays busy sometimes. We'll notify you once it's published!", () => {
														Action finishingTouches = () => {
															ResetForm(true);
														};
														if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
															DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
																finishingTouches();
															});
														} else {
															finishingTouches();
														}
													});
												});
												break;
											case "credentials invalid":
												//set all credentials to false, we may cycle through known credentials that are invalid here in this sitatution
												//but its best to just play it safe.

												//display error message that all social accounts are invalid
												//run a "hard" login procedure, showing a give up like message here
												MainDispatch.LogCMS("Craptastic chunk of logic executed: " + pendingPostJson);
												MainDispatch.LogError("Invalid Credentials Error on /post/finish");
												// Remove runs without the Contains check used in the
												// other branches; HashSet-style removal of a missing
												// id simply does nothing.
												PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
												Device.BeginInvokeOnMainThread(() => {
													loading.Stop("Post Unsubmitted!", () => {
														// Three callbacks for RevalidateAllAccounts: fail
														// only logs, succeed drops the pending post and
														// relinks, and lack relinks without dropping
														// anything.
														Action<SocialAccount> onAuthenticateFail = (account) => {
															MainDispatch.LogError("Failed to Reauthenticate " + account.Network);
														};

														// After a successful reauthentication, the pending
														// post is deleted (false argument), the app returns
														// to the root page in the default orange, push
														// notifications are subscribed again, and the
														// network is linked again with true.
														Action<SocialAccount> onAuthenticateSucceed = (account) => {
															MainDispatch.LogInfo("Successful Reauthentication with " + account.Network);
															Task.Run(async () => await PendingPostsManager.MainManager.DeletePendingPost(pendingId, false));
															Device.BeginInvokeOnMainThread(() => {
																App.RootNavigationPage.BarTextColor = new Color(255);
																App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
																App.RootNavigationPage.Navigation.PopToRootAsync(false);
																Task.Run(async () => {
																	DependencyService.Get<IPushNotifications>().Subscribe();
																});
															});

															#region Social Linking
															// Any network without a case here, LinkedIn_company
															// included, reaches the default and throws inside
															// this callback.
															switch (account.Network) {
																case SocialNetwork.Twitter:
																	SocialLinking.TwitterLogin(true);
																	break;
																case SocialNetwork.Facebook_page:
																	SocialLinking.FacebookLogin(true);
																	break;
																case SocialNetwork.LinkedIn_profile:
																	SocialLinking.LinkedInLogin(true);
																	break;
																case SocialNetwork.LinkedIn_page:
																	SocialLinking.LinkedInLogin(true);
																	break;
																default:
																	throw new NotImplementedException("Unknown reauthentication social network");
															}
															#endregion
														};

														// Same navigation reset as the success callback, but
														// linking runs with false and the pending post is
														// left in place.
														Action<SocialAccount> onAuthenticateLack = (account) => {
															MainDispatch.LogWarning(account.Network + " has not been authenticated previously. Abort sweeping.");

															Device.BeginInvokeOnMainThread(() => {
																App.RootNavigationPage.BarTextColor = new Color(255);
																App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
																App.RootNavigationPage.Navigation.PopToRootAsync(false);
																Task.Run(async () => {
																	DependencyService.Get<IPushNotifications>().Subscribe();
																});
															});

															#region Social Linking
															switch (account.Network) {
																case SocialNetwork.Twitter:
																	SocialLinking.TwitterLogin(false);
																	break;
																case SocialNetwork.Facebook_page:
																	SocialLinking.FacebookLogin(false);
																	break;
																case SocialNetwork.LinkedIn_profile:
																	SocialLinking.LinkedInLogin(false);
																	break;
																case SocialNetwork.LinkedIn_page:
																	SocialLinking.LinkedInLogin(false);
																	break;
																default:
																	throw new NotImplementedException("Unknown empty authentication social network");
															}
															#endregion
														};

														// Revalidation runs on the thread pool and is not
														// awaited, so the loader callback returns at once.
														Task.Run(async () => await new API().RevalidateAllAccounts(onAuthenticateSucceed, onAuthenticateFail, onAuthenticateLack));
													});
												});
												break;
											default:
												// An unknown message on a 200 reply is shown as a
												// failed post, as on the submit call.
												MainDispatch.LogError("Unknown Response-Message with Server Code 200 on post finish: " + finishMessage);
												PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
												Device.BeginInvokeOnMainThread(() => {
													loading.Stop(postFailed, () => {
														ResetForm(false);
													});
												});
												break;
										}
									} else if (finishStatus == HttpStatusCode.Forbidden) {
										if (PendingPostSubmitter.IsUploadingToS3.Contains(pendingId)) {
											PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
										}
										Device.BeginInvokeOnMainThread(() => {
											loading.Stop("Post Unsubmitted!", () => {
												DisplayRecommendedUpdate();
											});
										});
									} else {
										// Any non-200, non-403 status is shown as a failed post
										// and leaves the draft in place.
										if (PendingPostSubmitter.IsUploadingToS3.Contains(pendingId)) {
											PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
										}
										Device.BeginInvokeOnMainThread(() => {
											loading.Stop(postFailed, () => {
												Action finishingTouches = () => {
													ResetForm(false);
												};
												if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
													DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
														finishingTouches();
													});
												} else {
													finishingTouches();
												}
											});
										});
									}
								});
								finishThread.Start();
								Threads.Add(finishThread);
							}));
							s3thread.Start();
							Threads.Add(s3thread);
						} else {//shouldn't get to this point unless override password was used. or maybe sometihng else..
							// Neither an edit nor an attached image, yet the server asked for one:
							// shown as a failed post.
							Device.BeginInvokeOnMainThread(() => {
								loading.Stop(postFailed, () => {
									Action finishingTouches = () => {
										ResetForm(false);
									};
									if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
										DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
											finishingTouches();
										});
									} else {
										finishingTouches();
									}
								});
							});
						}
						break;
					// Same reauthentication flow as the /finish variant, but the loader shows
					// postFailed, and neither IsUploadingToS3 nor the log is touched here.
					case "credentials invalid":
						//set all credentials to false, we may cycle through known credentials that are invalid here in this sitatution
						//but its best to just play it safe.

						//display error message that all social accounts are invalid
						//run a "hard" login procedure, showing a give up like message here

						Device.BeginInvokeOnMainThread(() => {
							loading.Stop(postFailed, () => {
								Action<SocialAccount> onAuthenticateFail = (account) => {
									MainDispatch.LogError("Failed to Reauthenticate " + account.Network);
								};

								Action<SocialAccount> onAuthenticateSucceed = (account) => {
									MainDispatch.LogInfo("Successful Reauthentication with " + account.Network);
									Task.Run(async () => await PendingPostsManager.MainManager.DeletePendingPost(pendingId, false));
									Device.BeginInvokeOnMainThread(() => {
										App.RootNavigationPage.BarTextColor = new Color(255);
										App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
										App.RootNavigationPage.Navigation.PopToRootAsync(false);
										Task.Run(async () => {
											DependencyService.Get<IPushNotifications>().Subscribe();
										});
									});

									#region Social Linking
									switch (account.Network) {
										case SocialNetwork.Twitter:
											SocialLinking.TwitterLogin(true);
											break;
										case SocialNetwork.Facebook_page:
											SocialLinking.FacebookLogin(true);
											break;
										case SocialNetwork.LinkedIn_profile:
											SocialLinking.LinkedInLogin(true);
											break;
										case SocialNetwork.LinkedIn_page:
											SocialLinking.LinkedInLogin(true);
											break;
										default:
											throw new NotImplementedException("Unknown reauthentication social network");
									}
									#endregion
								};

								Action<SocialAccount> onAuthenticateLack = (account) => {
									MainDispatch.LogWarning(account.Network + " has not been authenticated previously. Abort sweeping.");

									Device.BeginInvokeOnMainThread(() => {
										App.RootNavigationPage.BarTextColor = new Color(255);
										App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
										App.RootNavigationPage.Navigation.PopToRootAsync(false);
										Task.Run(async () => {
											DependencyService.Get<IPushNotifications>().Subscribe();
										});
									});

									#region Social Linking
									switch (account.Network) {
										case SocialNetwork.Twitter:
											SocialLinking.TwitterLogin(false);
											break;
										case SocialNetwork.Facebook_page:
											SocialLinking.FacebookLogin(false);
											break;
										case SocialNetwork.LinkedIn_profile:
											SocialLinking.LinkedInLogin(false);
											break;
										case SocialNetwork.LinkedIn_page:
											SocialLinking.LinkedInLogin(false);
											break;
										default:
											throw new NotImplementedException("Unknown empty authentication social network");
									}
									#endregion
								};

								Task.Run(async () => await new API().RevalidateAllAccounts(onAuthenticateSucceed, onAuthenticateFail, onAuthenticateLack));
							});
						});
						break;
					// Server-side failure: the id is cleared and the draft stays for another try.
					case "general exception":
						PendingPostSubmitter.IsUploadingToS3.Remove(pendingId);
						//most likely caused by non post specific reason on server side
						//tell the user it failed
						Device.BeginInvokeOnMainThread(() => {
							loading.Stop(serverProblem, () => {
								Action finishingTouches = () => {
									ResetForm(false);
								};
								if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
									DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
										finishingTouches();
									});
								} else {
									finishingTouches();
								}
							});
						});
						break;
					case "400 Client Error: Bad Request":
						MainDispatch.LogError("POST received client side bad request error!");
						//Say somethin bad happened. although its probably the client itself, but you never know
						Device.BeginInvokeOnMainThread(() => {
							loading.Stop(serverCouldNotRead, () => {
								Action finishingTouches = () => {
									ResetForm(false);
								};
								// Unlike the other branches, this alert condition compares the
								// client version with GetCurrentClientVersion rather than with a
								// fixed version.
								if (new Version(App.Platform.GetClientVersion()) == new Version(App.Platform.GetCurrentClientVersion())) {
									DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
										finishingTouches();
									});
								} else {
									finishingTouches();
								}
							});
						});
						break;
					// This branch and the next show an alert directly and don't call loading.Stop,
					// which already ran before the request.
					case "400 Client Error: Bad Request. Timestamp properly": //not really an error, but reporting for debugging.
						MainDispatch.LogError("POST received client side bad timestamp time error! Time of error occurence:" + DateTime.Now);
						Device.BeginInvokeOnMainThread(() => {
							DisplayAlert("Server Time Error", "A server issue has occured that has affected the expected behavior of your post. Please try again shortly. If this problem persists, please contact us at support@storyapp.example", "OK");
							ResetForm(false);
						});
						break;
					case "resource not availible"://server is probably down
						MainDispatch.LogError("Resource not availible. Is there really a connection to the API Endpoint ?");
						Device.BeginInvokeOnMainThread(() => {
							DisplayAlert("Connection Issues", "An error has occurred while uploading your post. Please make sure you have internet connectivity.\n(Error Code: uhoh)", "OK");
							ResetForm(false);
						});
						break;
					// The server rejected the pending post as expired. The draft stays so the user
					// can submit again.
					case "expired pending post":
						MainDispatch.LogError("This post is old. Do not submit.");
						Device.BeginInvokeOnMainThread(() => {
							loading.Stop(serverProblem, () => {
								Action finishingTouches = () => {
									ResetForm(false);
								};
								if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
									DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
										finishingTouches();
									});
								} else {
									finishingTouches();
								}
							});
						});
						break;
					// Covers any header text not matched above, including a missing header.
					default:
						MainDispatch.LogError("Server Message not undertsood: " + responseStr);
						Device.BeginInvokeOnMainThread(() => {
							loading.Stop(postFailed, () => {
								Action finishingTouches = () => {
									ResetForm(false);
								};
								if (new Version(App.Platform.GetClientVersion()) == new Version(0, 9, 14)) {
									DisplayAlert("Yikes!", App.GenericError, "Alright").ContinueWith((obj) => {
										finishingTouches();
									});
								} else {
									finishingTouches();
								}
							});
						});
						break;
				}

				// The controls are enabled again through the main thread. The S3 and finish threads
				// started above may still be running.
				Device.BeginInvokeOnMainThread(() => {
					masterTextEditor.IsEnabled = true;
					datePicker.IsEnabled = true;
					foreach (var gestureButton in gestureButtons) {
						gestureButton.IsEnabled = true;//enable ALL tabs no matter what
					}
				});
				// The elapsed time covers serializing, the request and the queuing of UI work, not
				// the S3 or /finish threads.
				timer.Stop();
				Debug.WriteLine("TIME ELAPSED: " + timer.ElapsedMilliseconds);
			});
			submitThread.Start();
			Threads.Add(submitThread);
		}
		#endregion
	
		#region Helper Methods
		/// <summary>
		/// Refreshes the clear button, the Twitter and LinkedIn error flags and the counter label.
		/// A null slot anywhere in PlatformMessages stops it before anything changes. The label
		/// always shows GetTweetLength of the master editor text; the per-network checks only
		/// decide colors and Error flags. Example: a 130-character tweet with an image counts 130 +
		/// ShortUrlLength against the 140 limit.
		/// </summary>
		private void UpdateCharacterCount()
		{	
			bool messagesAreEmpty = true;
			bool safetySwitch = false;
			foreach (var str in PlatformMessages) {
				if (str != null) {
					if (str.Length > 0) {
						messagesAreEmpty = false;
					}
				}
				else {
					safetySwitch = true;
					break;
				}
			}
			// The return comes before the clear button is updated, so a null slot leaves the
			// button and the label as they were.
			if (safetySwitch) {
				return;
			}
			if (messagesAreEmpty) {
				if (clearBarButton != null) {
					clearBarButton.HideLeftBarButton();
				}
			}
			else {
				if (clearBarButton != null) {
					clearBarButton.ShowLeftBarButton();
				}
			}
			var val = new Validator();

			TabImageButton twitter = null, linkedin = null;
			// If several active tabs share a network, the last one in activeButtons is the one
			// checked.
			for (int i = 0; i < activeButtons.Count; i++) {
				if (activeButtons[i].Account.Network == SocialNetwork.Twitter) {
					twitter = activeButtons[i];

				}
				if (activeButtons[i].Account.Network == SocialNetwork.LinkedIn_page || 
				   	activeButtons[i].Account.Network == SocialNetwork.LinkedIn_profile ||
				   	activeButtons[i].Account.Network == SocialNetwork.LinkedIn_company) {
					linkedin = activeButtons[i];
				}
			}

			if (twitter != null || linkedin != null) {
				bool examinedSelected = false;
				if (twitter != null) {
					string message = string.Empty;
					if (!twitter.UnlinkedFromMaster) {
						message = PlatformMessages[0];
					}
					else {
						// An unlinked tab reads its own slot; while linked, it reads the master
						// text in slot 0.
						message = PlatformMessages[twitter.PlatformMessageIndex];
					}
					int twitterCount = val.GetTweetLength(message);
					if (addedImage.Source != null) {
						twitterCount += Validator.ShortUrlLength;
					}
					// The label turns red only when the over-limit tab is the selected one;
					// otherwise the tab is still flagged with Error while the label stays black.
					if (twitterCount > 140) {
						twitter.Error = true;
						if (selectedTabButton != null && selectedTabButton.Account != null && selectedTabButton.Account.Network == twitter.Account.Network) {
							characterCountLabel.TextColor = Color.Red;

							characterCountLabel.Text = val.GetTweetLength(masterTextEditor.Text).ToString();
							examinedSelected = true;
						}
						else {
							characterCountLabel.TextColor = Color.Black;
						}
					}
					else {
						twitter.Error = false;
						characterCountLabel.TextColor = Color.Black;

					}
				}
				// The LinkedIn check runs after the Twitter one, so its color assignment decides
				// the final label color when both tabs are active.
				if (linkedin != null) {

					string message = string.Empty;
					if (!linkedin.UnlinkedFromMaster) {
						message = PlatformMessages[0];
					}
					else {
						message = PlatformMessages[linkedin.PlatformMessageIndex];
					}
					// LinkedIn uses the plain string length with a 600 limit, and the image adds
					// nothing.
					if (message.Length > 600) {//shouldn't occur really
						linkedin.Error = true;
						if (selectedTabButton != null && selectedTabButton.Account != null && selectedTabButton.Account.Network == linkedin.Account.Network) {
							characterCountLabel.TextColor = Color.Red;
							characterCountLabel.Text = val.GetTweetLength(masterTextEditor.Text).ToString();
							examinedSelected = true;
						}
						else {
							characterCountLabel.TextColor = Color.Black;
						}
					}
					else {
						linkedin.Error = false;
						characterCountLabel.TextColor = Color.Black;
					}
				}

				// If no selected tab was over its limit, the label is set here. A null editor text
				// counts as empty.
				if (!examinedSelected) {
					characterCountLabel.Text = val.GetTweetLength(masterTextEditor.Text ?? string.Empty).ToString();
				}
			}
			else {
				characterCountLabel.TextColor = Color.Black;
				// Stores an empty string back into the editor so later reads of Text don't see
				// null.
				if (masterTextEditor.Text == null) {
					masterTextEditor.Text = String.Empty;
				}
				characterCountLabel.Text = val.GetTweetLength(masterTextEditor.Text).ToString();
			}
		}

		/// <summary>
		/// Undoes AddImageToPost: it hides the image controls and gives the editor its full width
		/// (display width minus 10). It also deletes _postprogress.jpg in the documents folder if
		/// that file exists. editingImageState is not changed here, but SubmitPost sends no image
		/// once Source is null.
		/// </summary>
		private void RemoveAddedImage (object sender, EventArgs e)
		{
			if (addedImage != null) {
				ApplyProperTabRectangles();
				addedImage.Source = null;
				addedImage.IsVisible = false;
				addedImageButton.IsEnabled = false;
				removeAddedImage.IsVisible = false;
				removeAddedImage.IsEnabled = false;
				masterTextEditor.Unfocus();

				Rectangle newRectangle = new Rectangle(5, Display.Size.Width * 0.15, (Display.Size.Width - 10), Display.Size.Height * 0.2);
				AbsoluteLayout.SetLayoutBounds(masterTextEditor, newRectangle);
				if (File.Exists(Xamarin.Forms.DependencyService.Get<Interfaces.ILocalStorage>().PathToDocumentFolder() + "/_postprogress.jpg")) {
					File.Delete(Xamarin.Forms.DependencyService.Get<Interfaces.ILocalStorage>().PathToDocumentFolder() + "/_postprogress.jpg");
				}
			}
		}

		/// <summary>
		/// upcomingPostsText.IsActive records whether the panel is open, so repeated swipes in the
		/// same direction do nothing. Opening recolors to the default orange and refetches the
		/// posts; closing shows the count and the selected tab's color.
		/// </summary>
		private void OnUpcomingSwipe(object sender, SwipeInfo info)
		{
			masterTextEditor.Unfocus();

			if (info.Direction == SwipeDirection.Up) {
				if (!upcomingPostsText.IsActive) {
					upcomingPostsText.IsActive = true;
					// Opening slides the bar and text to the top and the background to 90% of the
					// display height.
					upcomingPostsText.LayoutTo(new Rectangle(0, 0, upcomingPostsBar.Bounds.Width, upcomingPostsBar.Bounds.Height), 800, Easing.SpringOut);
					upcomingPostsBar.LayoutTo(new Rectangle(0, 0, upcomingPostsBar.Bounds.Width, upcomingPostsBar.Bounds.Height), 800, Easing.SpringOut);
					upcomingPostsBackground.LayoutTo(new Rectangle(0, 0, Display.Size.Width, Display.Size.Height * 0.9f), 800, Easing.SpringOut);
					Device.BeginInvokeOnMainThread(async () => {
						upcomingPostsText.Text = "Updating Upcoming Posts";
						upcomingPostsBar.BackgroundColor = Color.FromHex(App.LikeableOrange);
						upcomingPostsBar.Color = Color.FromHex(App.LikeableOrange);
						App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
						// Some posts may need to be updated if the server was not responding,
						// so the scheduled posts are requested from the server again.
						MainDispatch.LogInfo("Fetching Scheduled posts on CMS server");
						GetUpcomingPosts();
					});
				}
			}
			else if (info.Direction == SwipeDirection.Down) {
				if (upcomingPostsText.IsActive) {
					upcomingPostsText.IsActive = false;
					// Closed position: the bar sits 320 above the bottom and the background 260.
					// Example with a display height of 800: bar at y 480, 44 high; background at y
					// 540.
					upcomingPostsText.LayoutTo(new Rectangle(0, Display.Size.Height - 320, Display.Size.Width, 44), 800, Easing.SpringOut);
					upcomingPostsBar.LayoutTo(new Rectangle(0, Display.Size.Height - 320, Display.Size.Width, 44), 800, Easing.SpringOut);
					upcomingPostsBackground.LayoutTo(new Rectangle(0, Display.Size.Height - 260, Display.Size.Width, Display.Size.Height), 800, Easing.SpringOut);
					Device.BeginInvokeOnMainThread(() => {
						upcomingPostsText.Text = "Upcoming Posts (" + (upcomingPosts == null ? 0 : upcomingPosts.Count) + ")";
						if (selectedTabButton != null) {
							upcomingPostsBar.BackgroundColor = Utilities.SocialNetworkColor(selectedTabButton.Account.Network);
							upcomingPostsBar.Color = Utilities.SocialNetworkColor(selectedTabButton.Account.Network);
							App.RootNavigationPage.BarBackgroundColor = Utilities.SocialNetworkColor(selectedTabButton.Account.Network);
						}
					});
				}
			}

			// Raised in this order, the text ends up topmost, then the bar, the list and the
			// background.
			layout.RaiseChild(upcomingPostsBackground);
			layout.RaiseChild(upcomingPostsList);
			layout.RaiseChild(upcomingPostsBar);
			layout.RaiseChild(upcomingPostsText);

		}

		/// <summary>
		/// Left swipe activates a tab and right swipe deactivates it; each case keeps
		/// PlatformMessages, the button lists and the tab positions in step. Deselecting the swiped
		/// tab and unfocusing the editor happen even when CanSwipe is false.
		/// </summary>
		private void OnTabSwipe(object sender, SwipeInfo info)
		{
			var btn = (TabImageButton)sender;	// Sender should be always the icon tab button. Unless the sweeping was programmatically performed.

			// A swipe that comes within 650 ms of the previous one first restores this button's
			// network color.
			if (!swipeLayoutFinished) {	
				btn.BackgroundColor = Utilities.SocialNetworkColor(btn.Account.Network); // In case of the need to be sweeped.
			}
			swipeLayoutFinished = false; // New swipe event was noticed.

			Device.StartTimer(TimeSpan.FromMilliseconds(650), () => {
				swipeLayoutFinished = true;	// `true` means that now it's possible to sweep the tab away.
				return false;
			});

			int PADDING_BETWEEN_TABS = 1;
			var SIZE_OF_TAB = (float)Display.Size.Width * .15f;
			// Swiping the selected tab deselects it and returns the bars to the default orange.
			if (selectedTabButton == btn) {
				upcomingPostsBar.BackgroundColor = Color.FromHex(App.LikeableOrange);
				upcomingPostsBar.Color = Color.FromHex(App.LikeableOrange);
				App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
				selectedTabButton = null;
			}
			masterTextEditor.Unfocus();

			if (!btn.CanSwipe) {
				return;
			}
			if (info.Direction == SwipeDirection.Left) {
				if (!btn.IsActive) {
					// The new slot is appended, so its index is the old count, and it starts as a
					// copy of slot 0. Example: with 2 slots, the tab gets index 2 and a copy of
					// the master text.
					btn.PlatformMessageIndex = PlatformMessages.Count;
					if (PlatformMessages.Count > 0) {
						PlatformMessages.Add(PlatformMessages[0]);
					}
					else {
						PlatformMessages.Add(String.Empty);
					}

					Utilities.RemoveSocialTab(inactiveButtons, btn);

					activeButtons.Add(btn);
					int pos = activeButtons.Count;

					// pos counts the tab just added. Example with a 400-wide display: SIZE_OF_TAB
					// is 60, so the third active tab goes to x = 3 × 61 = 183.
					if (!btn.IsInMorePanel) {	// If it's not occupying more scrollview space in facebook textview.
						Rectangle transitionaryRectangle = new Rectangle(pos * (SIZE_OF_TAB + PADDING_BETWEEN_TABS), 0, btn.Bounds.Height, btn.Bounds.Height);
						btn.ProperRectangle = transitionaryRectangle;
						Device.BeginInvokeOnMainThread(() => {
							btn.AnimateToLocation(btn.Bounds, transitionaryRectangle, 650, Easing.BounceOut, "main_animation");
						});
					} else {
						fromScrollViewButtons.Add(btn);
						double currentYPos = btn.Bounds.Y;

						Rectangle transitionaryRectangle = new Rectangle(pos * (SIZE_OF_TAB + PADDING_BETWEEN_TABS), 0, btn.Bounds.Height, btn.Bounds.Height);
						btn.ProperRectangle = transitionaryRectangle;
						if (inactiveButtons.Count > 0) {
							Device.BeginInvokeOnMainThread(() => {
								btn.AnimateToLocation(btn.Bounds, transitionaryRectangle, 650, Easing.BounceOut, "main_animation", null);
							});
						} else {
							// When the more panel has no inactive tabs left, the tab is parked off
							// screen to the left. It is also kept in overflowActiveButtons once
							// more than 3 tabs are active.
							AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(-Display.Size.Width, 0, btn.Bounds.Height, btn.Bounds.Height));
							if (activeButtons.Count > 3) {
								overflowActiveButtons.Add(btn);
							}
						}
					}

					btn.Opacity = 1.0;
					btn.BackgroundColor = Utilities.SocialNetworkColor(btn.Account.Network);
					// With no avatar URL, the network's logo is chosen from the button's default
					// color. A color matching none of the three keeps the current Source.
					if (!String.IsNullOrEmpty(btn.Account.AvatarUrl)) {
						btn.Source = ImageSource.FromUri(new Uri(btn.Account.AvatarUrl));
					}
					else {
						if (btn.DefaultColor == Color.FromHex("3b5998")) {
							btn.Source = ImageSource.FromFile("fb_logo.png");
						}
						else if (btn.DefaultColor == Color.FromHex("007bb6")) {
							btn.Source = ImageSource.FromFile("linkedin_logo.png");
						}
						else if (btn.DefaultColor == Color.FromHex("00aced")) {
							btn.Source = ImageSource.FromFile("twitter_logo.png");
						}
					}

					//Resort to the proper original button placement for the buttons in the inactive container:
					for (int i = 0; i < inactiveButtons.Count; i++) {
						// Inactive tabs are renumbered from 0. More-panel tabs are stacked in a
						// column starting at 30% of the width, one tab-height per index. The
						// others are laid out leftward from the right edge: with a 400-wide
						// display, index 0 goes to x = 400 − 61 = 339, at the swiped tab's Y.
						TabImageButton b = inactiveButtons[i];
						b.Index = i;
						if (b.IsInMorePanel) {
							//Yeah, these aren't wrong parameters...
							Rectangle transitionaryRectangle = new Rectangle((Display.Size.Width) * 0.3, (Display.Size.Width) * 0.15 * (b.Index), Display.Size.Width * 0.7, Display.Size.Width * 0.15);
							b.ProperRectangle = transitionaryRectangle;
							Device.BeginInvokeOnMainThread(() => { b.AnimateToLocation(b.Bounds, transitionaryRectangle, 650, Easing.BounceOut, "tab_image_button_animation", null); });
						}
						else {
							//Upping the magic number positioning by one (since the textview tab inactive is going to be placed there)
							Rectangle transitionaryRectangle = new Rectangle(Display.Size.Width - ((b.Index + 1) * (SIZE_OF_TAB + PADDING_BETWEEN_TABS)), btn.Bounds.Y, btn.Bounds.Height, btn.Bounds.Height);
							b.ProperRectangle = transitionaryRectangle;

							Rectangle newLocation = transitionaryRectangle;
							Rectangle oldLocation = b.Bounds;
							if (b.AnimationIsRunning("tab_image_button_animation")) {
								b.CancelAnimation("tab_image_button_animation");
							}
							b.AnimateToLocation(oldLocation, newLocation, 650, Easing.BounceOut, "tab_image_button_animation");
						}
						b.BackgroundColor = Utilities.SocialNetworkColor(b.Account.Network);
					}
					btn.IsActive = true;

					// Activating the last more-panel tab runs SlideInRight.
					if (btn.IsInMorePanel && inactiveButtons.Count == 0) {
						SlideInRight();
					}

				}
			}
			else if (info.Direction == SwipeDirection.Right) {
				if (btn.IsActive) {
					// A tab with a drop shadow hands the highlight back to the master tab before
					// it is deactivated.
					if (btn.HasDropShadow) {
						masterTab.AddDropShadow(false);
						btn.RemoveDropShadow();
						masterTab.BorderWidth = 2;
						masterTab.BorderRadius = 1;
						masterTab.BorderColor = Color.FromHex("E5E233");
						btn.BorderWidth = 0;
						btn.BorderRadius = 1;
						btn.BorderColor = Color.FromHex("E5E233");
					}
					try {
						// An index outside the list is ignored by the empty catch, and the rest of
						// the deactivation still runs.
						PlatformMessages.RemoveAt(btn.PlatformMessageIndex);
					}
					catch {
					}
					btn.IsActive = false;
					btn.FontSize = 15;
					activeButtons.Remove(btn);
					inactiveButtons.Add(btn);
					// pos includes the tab just added, so the newest inactive tab sits furthest
					// left. Example: the second inactive tab on a 400-wide display goes to x = 400
					// − 2 × 61 = 278.
					int pos = inactiveButtons.Count;
					if (btn.IsInMorePanel) {
						// More-panel tabs go to the bottom of the column. Only a tab that was in
						// overflow is animated there; any other is placed directly.
						Rectangle transitionaryRectangle = new Rectangle((Display.Size.Width) * 0.3, (Display.Size.Width) * 0.15 * (inactiveButtons.Count - 1), Display.Size.Width * 0.7, Display.Size.Width * 0.15);
						btn.ProperRectangle = transitionaryRectangle;

						if (overflowActiveButtons.Contains(btn)) {
							Device.BeginInvokeOnMainThread(() => {
								btn.AnimateToLocation(btn.Bounds, transitionaryRectangle, 650, Easing.BounceOut, "main_animation", null);
							});
						} else {
							Device.BeginInvokeOnMainThread(() => {
								AbsoluteLayout.SetLayoutBounds(btn, transitionaryRectangle);
							});
						}

					}
					else {
						Rectangle transitionaryRectangle = new Rectangle(Display.Size.Width - (pos * (SIZE_OF_TAB + PADDING_BETWEEN_TABS)), btn.Bounds.Y, btn.Bounds.Height, btn.Bounds.Height);
						btn.ProperRectangle = transitionaryRectangle;
						Rectangle newLocation = transitionaryRectangle;
						Rectangle oldLocation = btn.Bounds;
						if (btn.AnimationIsRunning("tab_image_button_animation")) {
							btn.CancelAnimation("tab_image_button_animation");
						}
						
						// The same color and image update also runs right after this call, so the
						// tab already looks right while it moves; the completion repeats it.
						btn.AnimateToLocation(oldLocation, newLocation, 650, Easing.BounceOut, "tab_image_button_animation", null, () => {
							// some text here gets removed accidentally if we wait for animation to finish to refresh the size/max size or remove the default avatar and set the real one.
							btn.BackgroundColor = Utilities.SocialNetworkColor(btn.Account.Network);
							if (!String.IsNullOrEmpty(btn.Account.AvatarUrl)) {
								btn.Source = ImageSource.FromUri(new Uri(btn.Account.AvatarUrl));
							}
							else {
								if (btn.DefaultColor == Color.FromHex("3b5998")) {
									btn.Source = ImageSource.FromFile("fb_logo.png");
								}
								else if (btn.DefaultColor == Color.FromHex("007bb6")) {
									btn.Source = ImageSource.FromFile("linkedin_logo.png");
								}
								else if (btn.DefaultColor == Color.FromHex("00aced")) {
									btn.Source = ImageSource.FromFile("twitter_logo.png");
								}
							}
						});
						btn.BackgroundColor = Utilities.SocialNetworkColor(btn.Account.Network);
						if (!String.IsNullOrEmpty(btn.Account.AvatarUrl)) {
							btn.Source = ImageSource.FromUri(new Uri(btn.Account.AvatarUrl));
						}
						else {
							if (btn.DefaultColor == Color.FromHex("3b5998")) {
								btn.Source = ImageSource.FromFile("fb_logo.png");
							}
							else if (btn.DefaultColor == Color.FromHex("007bb6")) {
								btn.Source = ImageSource.FromFile("linkedin_logo.png");
							}
							else if (btn.DefaultColor == Color.FromHex("00aced")) {
								btn.Source = ImageSource.FromFile("twitter_logo.png");
							}
						}
					}
					// If the bar showed this tab's color, it falls back to the default orange.
					if (btn.DefaultColor == upcomingPostsBar.BackgroundColor) {
						upcomingPostsBar.BackgroundColor = Color.FromHex(App.LikeableOrange);
						upcomingPostsBar.Color = Color.FromHex(App.LikeableOrange);
						App.RootNavigationPage.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
					}

					// When a visible tab is deactivated, the first overflow tab is promoted into
					// activeButtons. It is placed at the more button's bounds, or at the computed
					// spot if there is none, and the loop below then animates it into the row.
					if (overflowActiveButtons.Contains(btn)) {
						overflowActiveButtons.Remove(btn);
					}
					else if (overflowActiveButtons.Count > 0) {
						TabImageButton t = overflowActiveButtons[0];
						Utilities.RemoveSocialTab(overflowActiveButtons, t);
						if (!activeButtons.Contains(t)) {
							activeButtons.Add(t);
						}

						// The overflow panel closes once its last tab has been promoted.
						if (overflowActiveButtons.Count == 0 && overflowPanelShown) {
							CloseOverflowPanel(true);
						}
						// Example with a 400-wide display: x = 400 − (68 + 1) × 2 = 262, with
						// width and height 60.
						Rectangle newPosition = new Rectangle(Display.Size.Width - ((Display.Size.Width * .17 + 1) * 2), 0, Display.Size.Width * .15, Display.Size.Width * .15);
						if (overflowMoreButton != null) {
							AbsoluteLayout.SetLayoutBounds(t, overflowMoreButton.Bounds);
						}
						else {
							AbsoluteLayout.SetLayoutBounds(t, newPosition);
						}
					}

					for (int i = 0; i < activeButtons.Count; i++) {
						TabImageButton b = activeButtons[i];

						// Indices above the removed one shift down by one to follow
						// PlatformMessages.RemoveAt, for overflow tabs too. Example: removing index
						// 2 of [master, a, b, c] moves the tab holding index 3 to 2. This compare
						// reads btn.PlatformMessageIndex, so that value must stay unchanged until
						// the loop ends.
						if (btn.PlatformMessageIndex < b.PlatformMessageIndex) {
							b.PlatformMessageIndex--;
						}
						// Position 0 is left for the master tab, so tab i goes to x = (i + 1) ×
						// (SIZE_OF_TAB + 1). Example: i = 0 on a 400-wide display gives x = 61.
						if (!overflowActiveButtons.Contains(b)) {
							//Downing the magic number positioning by one (since the textview tab no longer occupies a position and isn't active)
							b.Index = i + 1;

							Rectangle transitionaryRectangle = new Rectangle(b.Index * (SIZE_OF_TAB + PADDING_BETWEEN_TABS), 0, btn.Bounds.Height, btn.Bounds.Height);
							b.ProperRectangle = transitionaryRectangle;
							b.LayoutTo(transitionaryRectangle, 650, Easing.BounceOut);
							b.FadeTo(1, 250);
						}
						//return background to default. it may have gotten an error flag
						b.BackgroundColor = Utilities.SocialNetworkColor(b.Account.Network);
					}
					for (int i = 0; i < inactiveButtons.Count; i++) {
						TabImageButton b = inactiveButtons[i];
						//return background to default. it may have gotten an error flag
						b.BackgroundColor = Utilities.SocialNetworkColor(b.Account.Network);
					}
				}
			}
			Device.StartTimer(TimeSpan.FromMilliseconds(650), () => {
				// Finish in case of animation lagging on
				return false;
			});
			// Saves the tab state after every swipe except one that returned early because
			// CanSwipe is false.
			SaveTabStates();
		}

		#endregion


	}
}
