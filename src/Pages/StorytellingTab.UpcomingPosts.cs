/*
 * Manages the storytelling page's upcoming-posts list and the per-account tab buttons of its
 * composer. Upcoming posts are fetched through API, cached to a JSON file, shown in
 * upcomingPostsList and deleted by row. Cached post JSON is first rewritten so that non-"Self"
 * posts take the "Self" shape; then the post matching editingTargetItem is unpacked into
 * SocialAccount objects and PlatformMessages entries. ReloadSocialAccountTabs rebuilds the tab
 * buttons from the secure-storage account cache. The remaining methods clear composer text or
 * attach an image, which moves masterTextEditor below the tab row; work started from callbacks or
 * timers is pushed onto the main thread.
 */
using System;

using Xamarin.Forms;
using System.Collections.Generic;
using BeldaTra.Controls;
using BeldaTra.Interfaces;
using Newtonsoft.Json;
using System.IO;
using System.Runtime.CompilerServices;
using BeldaTra.Core;
using System.IO.Compression;
using XLabs.Forms.Controls;
using BeldaTra.Misc;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using Xamarin;
using Newtonsoft.Json.Linq;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Utils;
using BeldaTra.Enums;

namespace BeldaTra.Pages
{
	public partial class StorytellingTab : PerformantContentPage
	{
		/// <summary>
		/// Works in two passes over postsArray, which it changes in place. The first pass rewrites
		/// every non-"Self" post into the "Self" layout. The second pass finds the post being
		/// edited and fills PlatformMessages, postAccounts and postId from it.
		/// </summary>
		void RenderUpcomingPosts (JArray postsArray, ref string postId, ref List<SocialAccount> postAccounts)
		{

			for (int j = 0; j < postsArray.Count; j++) {

				var post = postsArray [j];

				// The replacement object keeps id and publish time, sets is_gpost, and stores
				// "details" as a serialised array with one entry per platform. That matches what
				// the second pass parses with JArray.Parse.
				if (post ["ptype"].ToString() != "Self") {


					var newPostObj = new JObject ();
					newPostObj.Add ("id", post ["id"].ToObject<Int64> ());
					newPostObj.Add ("publish", post ["publish"].ToObject<DateTime> ().ToString ("u"));
					newPostObj.Add ("ptype", "Self");
					newPostObj.Add ("is_gpost", true);

					var gDetail = JObject.Parse (post ["details"].ToString ());
					string message = String.Empty;
					string imageURL = String.Empty;

					List<JObject> allPlatforms = new List<JObject> ();

					// Each platform is only added when the user has a linked account of that kind,
					// so a post with both sections can end up with zero, one or two entries.
					if (gDetail ["twitter"] != null) {

						message = gDetail ["twitter"] ["message"].ToString ();

						if (gDetail ["twitter"] ["attachment"] != null) {
							if (gDetail ["twitter"] ["attachment"] ["type"].ToString () == "image_url") {
								imageURL = gDetail ["twitter"] ["attachment"] ["data"].ToString ();
							}
						}

						var account = Utilities.GetFirstAccountOfType (SocialNetwork.Twitter);
						if (account != null) {
							JObject twObj = new JObject ();
							twObj.Add ("platform", "Twitter");
							twObj.Add ("platform_id", account.PlatformID);
							twObj.Add ("platform_name", account.Username);
							twObj.Add ("message", message);
							twObj.Add ("image_url", imageURL);
							twObj.Add ("image", String.Empty);
							twObj.Add ("link", String.Empty);

							allPlatforms.Add (twObj);
						}

					}

					// message and imageURL are reused from the Twitter block, so an image found
					// there is still set here when the Facebook section has no image attachment.
					if (gDetail ["facebook"] != null) {
						message = gDetail ["facebook"] ["message"].ToString ();

						if (gDetail ["facebook"] ["attachment"] != null) {
							if (gDetail ["facebook"] ["attachment"] ["type"].ToString () == "image_url") {
								imageURL = gDetail ["facebook"] ["attachment"] ["data"].ToString ();
							}
						}

						// A Facebook page account is preferred, and a profile account is tried
						// only when no page account exists.
						var account = Utilities.GetFirstAccountOfType (SocialNetwork.Facebook_page);
						if (account != null) {

							JObject fbObj = new JObject ();
							fbObj.Add ("platform", account.Platform);
							fbObj.Add ("platform_id", account.PlatformID);
							fbObj.Add ("platform_name", account.Username);
							fbObj.Add ("message", message);
							fbObj.Add ("image_url", imageURL);
							fbObj.Add ("image", String.Empty);
							fbObj.Add ("link", String.Empty);

							allPlatforms.Add (fbObj);
						} else {
							account = Utilities.GetFirstAccountOfType (SocialNetwork.Facebook_profile);
							if (account != null) {

								JObject fbObj = new JObject ();
								fbObj.Add ("platform", account.Platform);
								fbObj.Add ("platform_id", account.PlatformID);
								fbObj.Add ("platform_name", account.Username);
								fbObj.Add ("message", message);
								fbObj.Add ("image_url", imageURL);
								fbObj.Add ("image", String.Empty);
								fbObj.Add ("link", String.Empty);

								allPlatforms.Add (fbObj);
							}
						}
					}

					JArray allPlatformsArray = new JArray ();

					foreach (JObject jobj in allPlatforms) {
						allPlatformsArray.Add (jobj);
					}

					newPostObj.Add ("details", allPlatformsArray.ToString (Formatting.None));

					Console.WriteLine ("New Post Obj: " + newPostObj);

					// Replacing element j while looping by index is safe, because the array's
					// count does not change.
					postsArray [j] = newPostObj;

				}
					
			}

			// Walks backwards, so when several posts match, the one latest in the array wins; the
			// break below stops the walk at the first match.
			for (int i = postsArray.Count - 1; i > -1; i--) {

				try {
					var post = postsArray [i];



					if (post ["ptype"] != null && post ["ptype"].ToString ().ToLower () == "self") {

						JArray deets = JArray.Parse (post ["details"].ToString ());

						// Matching is on the first platform's message against the edited item's
						// title with all spaces removed. For example, "Hello  world" and
						// "Helloworld" count as equal.
						if (deets [0] ["message"].ToString ().Replace (" ", String.Empty) == editingTargetItem.Title.Replace (" ", String.Empty)) {

							if (post ["is_gpost"] != null) {
								if (post ["is_gpost"].ToObject<bool> ()) {
									editingGPost = true;
								}
							}

							// postId is only overwritten when the caller passed a non-null
							// reference, so null means the caller does not want an id.
							if (postId != null) {
								postId = post ["id"].ToString ();
							}


							for (int f = 0; f < deets.Count; f++) {

								var dataPair = deets [f];

								var network = SocialAccount.StringToSocialNetwork (dataPair ["platform"].ToString ());
								SocialAccount account = new SocialAccount ();
								account.Network = network;

								if (post ["brand"] != null) {
									account.BrandID = post ["brand"].ToString ();
								}
								account.Platform = dataPair ["platform"].ToString ();
								account.PlatformID = dataPair ["platform_id"].ToString ();
								account.Username = dataPair ["platform_name"].ToString ();

								if (dataPair ["avatar_url"] != null && !string.IsNullOrEmpty (dataPair ["avatar_url"].ToString ())) {
									if (account.Network == SocialNetwork.Twitter) {
										// Twitter avatar URLs have "_normal" removed, which
										// changes the requested size variant of the image.
										if (dataPair ["avatar_url"].ToString ().Contains ("_normal")) {
											account.AvatarUrl = dataPair ["avatar_url"].ToString ().Replace ("_normal", String.Empty);
										} else {
											account.AvatarUrl = dataPair ["avatar_url"].ToString ();
										}
									} else {
										account.AvatarUrl = dataPair ["avatar_url"].ToString ();
									}
								} else if (account.Network == SocialNetwork.Facebook_page || account.Network == SocialNetwork.Facebook_profile) {
									account.AvatarUrl = String.Format ("https://graph.facebook.com/{0}/picture?type=large&width=100&height=100", account.PlatformID);
								}

								// With no avatar yet, the image is fetched asynchronously. When a
								// URL arrives, the matching active tab button is updated on the
								// main thread, matched by both platform id and username.
								if (String.IsNullOrEmpty (account.AvatarUrl)) {
									API api = new API ();
									api.GetSocialAccountProfileImage (account.PlatformID, account.Network);
									api.GotSocialAccountImage += (string url) => {
										Device.BeginInvokeOnMainThread (() => {
											if (!String.IsNullOrEmpty (url)) {
												account.AvatarUrl = url;
												if (activeButtons != null && activeButtons.Count > 0) {
													foreach (var tabButton in activeButtons) {
														if (tabButton.Account.PlatformID == account.PlatformID && tabButton.Account.Username == account.Username) {
															tabButton.Account.AvatarUrl = url;
															TrySetAvatarImage (tabButton, url);
															break;
														}
													}
												}
											}
										});
									};
								}


								// One message is appended for each platform entry, so
								// PlatformMessages follows the order of the post's details array.
								PlatformMessages.Add (dataPair ["message"].ToString ());

								if (postAccounts != null) {
									postAccounts.Add (account);
								}

							}
							break;
						}
					}
				} catch (Exception e) {
					MainDispatch.LogError ("Failed to Load Social Accounts from Cached JSON. Exception: " + e.ToString ());
				}
			}
		}

		/// <summary>
		/// Discards the current tab buttons and rebuilds them from the secure-storage
		/// "SocialAccounts" cache. The accounts argument is not read.
		/// </summary>
		void ReloadSocialAccountTabs (List<SocialAccount> accounts)
		{
			try {
				// Old buttons must be taken out of the layout before the lists are replaced;
				// otherwise they would stay on screen.
				if (gestureButtons != null) {
					if (gestureButtons.Count > 0) {
						for (int i = 0; i < gestureButtons.Count; i++) {
							layout.Children.Remove (gestureButtons [i]);
						}
						gestureButtons.Clear ();
						inactiveButtons.Clear ();
						activeButtons.Clear ();
					}
				}

				gestureButtons = new List<TabImageButton> ();
				inactiveButtons = new List<TabImageButton> ();
				activeButtons = new List<TabImageButton> ();

				var userSource = DependencyService.Get<ILocalStorage> ().GetStringSecure ("LegacyUser");
				var socialsCache = DependencyService.Get<ILocalStorage> ().GetStringSecure ("SocialAccounts");


				// If either stored string is missing or is not valid JSON, parsing throws, and the
				// outer catch logs the failure without building any tabs.
				JToken userObject = JObject.Parse (userSource);
				JToken user = userObject ["user"];

				JArray socials = JArray.Parse (socialsCache);

				List<SocialAccount> splitAccounts = new List<SocialAccount> ();

				foreach (JToken socialAccount in socials) {
					SocialAccount socialObj = new SocialAccount ();
					socialObj.BrandID = socialAccount ["brand_id"].ToString ();
					socialObj.Platform = socialAccount ["platform"].ToString ();
					socialObj.PlatformID = socialAccount ["platform_id"].ToString ();
					socialObj.Username = socialAccount ["username"].ToString ();
					socialObj.Link = socialAccount ["link"].ToString ();
					socialObj.Token = socialAccount ["token"].ToString ();
					socialObj.Secret = socialAccount ["secret"].ToString ();

					socialObj.Network = SocialAccount.StringToSocialNetwork (socialObj.Platform);

					// A missing or unparsable last_authed leaves LastAuthed at its default instead
					// of rejecting the account.
					try {
						socialObj.LastAuthed = socialAccount ["last_authed"].ToObject<DateTime> ();
					} catch {

					}

					if (socialAccount ["avatar_url"] != null && !string.IsNullOrEmpty (socialAccount ["avatar_url"].ToString ())) {
						if (socialObj.Network == SocialNetwork.Twitter) {
							if (socialAccount ["avatar_url"].ToString ().Contains ("_normal")) {
								socialObj.AvatarUrl = socialAccount ["avatar_url"].ToString ().Replace ("_normal", String.Empty);
							} else {
								socialObj.AvatarUrl = socialAccount ["avatar_url"].ToString ();
							}
						} else {
							socialObj.AvatarUrl = socialAccount ["avatar_url"].ToString ();
						}
					} else if (socialObj.Platform.ToLower ().Contains ("facebook")) {
						socialObj.AvatarUrl = String.Format ("https://graph.facebook.com/{0}/picture?type=large&width=100&height=100", socialObj.PlatformID);
					}

					socialObj.Valid = socialAccount ["valid"].ToObject<bool> ();
					socialObj.Selected = socialAccount ["selected"].ToObject<bool> ();

					// Accounts whose platform string maps to Unknown never get a tab.
					if (socialObj.Network != SocialNetwork.Unknown) {

						bool foundLinkedinMatch = false;

						// Only the first LinkedIn account of any kind (page, profile or company)
						// gets a tab. Every later LinkedIn account goes to hiddenLinkedins, which
						// is created on first use.
						foreach (SocialAccount culledAccount in splitAccounts) {
							if (culledAccount.Network == SocialNetwork.LinkedIn_page || culledAccount.Network == SocialNetwork.LinkedIn_profile || culledAccount.Network == SocialNetwork.LinkedIn_company) {
								if (socialObj.Network == SocialNetwork.LinkedIn_page || socialObj.Network == SocialNetwork.LinkedIn_profile || socialObj.Network == SocialNetwork.LinkedIn_company) {
									foundLinkedinMatch = true;
								}
							}
						}


						if (foundLinkedinMatch) {
							if (hiddenLinkedins == null) {
								hiddenLinkedins = new List<SocialAccount> ();
								hiddenLinkedins.Add (socialObj);
							} else {
								hiddenLinkedins.Add (socialObj);
							}
						} else {
							splitAccounts.Add (socialObj);
						}
					}
				}


				for (int i = 0; i < splitAccounts.Count; i++) {

					var acct = splitAccounts [i];

					// In edit mode with fewer than 4 cached accounts (counted before filtering),
					// tabs are built inactive. IsActive is still forced to false further down.
					bool active = !(isEditMode && socials.Count < 4);

					TabImageButton tab = new TabImageButton (active);

					tab.Account = acct;

					switch (acct.Network) {
					case SocialNetwork.Facebook_page:
						tab.BackgroundColor = Utilities.SocialNetworkColor (acct.Network);
						tab.DefaultColor = Utilities.SocialNetworkColor (acct.Network);
						tab.Source = ImageSource.FromFile ("fb_logo.png");
						break;
					case SocialNetwork.Facebook_profile:
						tab.BackgroundColor = Utilities.SocialNetworkColor (acct.Network);
						tab.DefaultColor = Utilities.SocialNetworkColor (acct.Network);
						tab.Source = ImageSource.FromFile ("fb_logo.png");
						break;
					case SocialNetwork.LinkedIn_page:
						tab.BackgroundColor = Utilities.SocialNetworkColor (acct.Network);
						tab.DefaultColor = Utilities.SocialNetworkColor (acct.Network);
						tab.Source = ImageSource.FromFile ("linkedin_logo.png");
						break;
					case SocialNetwork.LinkedIn_profile:
						tab.BackgroundColor = Utilities.SocialNetworkColor (acct.Network);
						tab.DefaultColor = Utilities.SocialNetworkColor (acct.Network);
						tab.Source = ImageSource.FromFile ("linkedin_logo.png");
						break;
					case SocialNetwork.LinkedIn_company:
						tab.BackgroundColor = Utilities.SocialNetworkColor (acct.Network);
						tab.DefaultColor = Utilities.SocialNetworkColor (acct.Network);
						tab.Source = ImageSource.FromFile ("linkedin_logo.png");
						break;
					case SocialNetwork.Twitter:
						tab.BackgroundColor = Utilities.SocialNetworkColor (acct.Network);
						tab.DefaultColor = Utilities.SocialNetworkColor (acct.Network);
						tab.Source = ImageSource.FromFile ("twitter_logo.png");
						break;
					// Networks without a case here, apart from those already filtered out, get no
					// button.
					default:
						tab = null;
						break;
					}

					if (tab == null)
						continue;

					tab.BorderRadius = 0;

					// The lambda captures this iteration's tab and acct, because both are declared
					// inside the loop body.
					tab.Clicked += (object sender, EventArgs e) => {
						SocialButtonTapped (tab, acct);
					};

					tab.IsActive = false;

					gestureButtons.Add (tab);

				}

				// Every rebuilt button starts in inactiveButtons. Buttons are squares 15% of the
				// screen width, laid out right to left with a 1-unit gap. With width 400, each
				// side is 60: button 0 sits at x 339, button 1 at 278. ProperRectangle keeps that
				// slot for later repositioning.
				for (int i = 0; i < gestureButtons.Count; i++) {

					inactiveButtons.Add (gestureButtons [i]);

					layout.Children.Add (gestureButtons [i]);

					Rectangle bounds = new Rectangle (Display.Size.Width - (((Display.Size.Width * 0.15f) + 1) * (i + 1)), 0, (Display.Size.Width * 0.15f), (Display.Size.Width * 0.15f));

					AbsoluteLayout.SetLayoutBounds (gestureButtons [i], bounds);
					gestureButtons [i].ProperRectangle = bounds;


				}


				ApplyProperTabRectangles ();

				layout.ForceLayout ();
				UpdateTabButtonPlacement ();


			} catch (Exception e) {
				MainDispatch.LogError ("Failed to Render Social Buttons. Exception: " + e.ToString ());
			}
		}

		/// <summary>
		/// Shows the spinner and asks the API for posts from the host's /uploads/ path. The result
		/// arrives in FinishedGettingUpcomingPosts.
		/// </summary>
		void GetUpcomingPosts ()
		{
			upcomingPostsList.ShowReloadSpinner ();

			try {
				API api = new API ();

				// The stored user is parsed only to log it. A parse failure still lands in the
				// catch, which stops the spinner and shows an alert.
				var lu = DependencyService.Get<ILocalStorage> ().GetStringSecure ("LegacyUser");
				var userObject = JObject.Parse (lu);

				Console.WriteLine (userObject.ToString ());

				api.GetUpcomingPostsCompleted += FinishedGettingUpcomingPosts;
				api.GetUpcomingPosts (api.ApiHost + "/uploads/");

			} catch (Exception e) {
				upcomingPostsList.EndRefreshing ();
				MainDispatch.LogError (e.ToString ());
				DisplayAlert ("Failed to Load your Upcoming Posts", "An error occured. Please check your internet settings and try again.\n(Error Code: frog)", "OK");
			}

		}

		/// <summary>
		/// Resets the whole composer: autosave is deleted then rewritten empty, and every active
		/// tab is relinked to the master text. PlatformMessages entries are blanked but keep their
		/// count, so platform indexes stay valid.
		/// </summary>
		void ClearAllProgress ()
		{

			MainDispatch.LogInfo ("Clearing all post progress.");

			DeleteAutosave ();

			UpdateAutosave (String.Empty, false, null, true);

			for (int i = 0; i < activeButtons.Count; i++) {
				activeButtons [i].UnlinkedFromMaster = false;
			}

			for (int i = 0; i < PlatformMessages.Count; i++) {
				PlatformMessages [i] = string.Empty;
			}

			masterTextEditor.Text = string.Empty;

			RemoveAddedImage (this, new EventArgs ());
			UpdateCharacterCount ();
		}

		/// <summary>
		/// username is matched as a substring of the lower-cased network name, so it must be lower
		/// case, such as "twitter". It assumes an active button matches; with no match,
		/// targetButton stays null.
		/// </summary>
		void ClearProgress (string username)
		{

			TabImageButton targetButton = null;

			for (int i = 0; i < activeButtons.Count; i++) {
				if (activeButtons [i].Account.Network.ToString ().ToLower ().Contains (username)) {
					targetButton = activeButtons [i];
					break;
				}

			}

			targetButton.UnlinkedFromMaster = true;

			// Only this platform's message slot is cleared. The master editor is emptied only when
			// this tab is the one on screen.
			PlatformMessages [targetButton.PlatformMessageIndex] = string.Empty;

			if (selectedTabButton == targetButton) {
				masterTextEditor.Text = string.Empty;
			}

		}

		/// <summary>
		/// A null items means the request failed. An alert is shown only if the list has nothing to
		/// display, so stale results stay visible.
		/// </summary>
		void FinishedGettingUpcomingPosts (List<TableViewItem> items)
		{
			if (items != null) {

				if (items.Count > 0) {
					upcomingPostsList.IsVisible = true;
					upcomingPostsList.IsEnabled = true;
					upcomingPosts = items;
					upcomingPostsList.Reload (items);

					//Create cache for later retrieval

					var stringForOutput = JsonConvert.SerializeObject (items);

					// The cache file is replaced whole on each successful non-empty load; an empty
					// result leaves the old file in place.
					var path = DependencyService.Get<ILocalStorage> ().PathToDocumentFolder () + "/upcoming_cache.json";

					if (File.Exists (path)) {
						File.Delete (path);
					}

					File.WriteAllText (path, stringForOutput);
				} else {
					upcomingPostsList.IsVisible = false;
					upcomingPostsList.IsEnabled = false;
				}

			} else {
				if (upcomingPostsList.TableItems == null || upcomingPostsList.TableItems.Count == 0) {
					DisplayAlert ("Failed to Load your Upcoming Posts", "An error occured. Please check your internet settings and try again.\n(Error Code: golf)", "OK");
				}
			}

			upcomingPostsList.EndRefreshing ();

			if (upcomingPostsList.TableItems != null) {
				if (upcomingPostsList.TableItems.Count > 0) {
					// Scrolls to the first row, positioned at the end of the view, without
					// animation.
					upcomingPostsList.ScrollTo (upcomingPostsList.TableItems [0], ScrollToPosition.End, false);
				}
			}
		}

		/// <summary>
		/// Only the row index y is used; x is ignored.
		/// </summary>
		void UpcomingPostsActionTapped (int x, int y)
		{
			DeleteUpcomingPostRow (y);
		}

		void DeleteUpcomingPostRow (int row)
		{

			if (upcomingPosts == null) {
				return;
			}


			MainDispatch.LogInfo ("Removing Upcoming Post...");

			// Reads upcomingPosts[row] before any other check, so row must be within that list.
			var introString = upcomingPosts [row].Title;

			upcomingPostsList.EndEditing ();

			var upcomingPostsSource = DependencyService.Get<ILocalStorage> ().GetStringSecure ("UPCOMING_POSTS_SOURCE");

			Console.WriteLine (upcomingPostsSource);

			var postsArray = JObject.Parse (upcomingPostsSource) ["posts"].ToObject<JArray> ();

			bool gpost = false;

			string postId = String.Empty;

			// The list shows posts in reverse order of the stored source. With 5 posts, row 0 maps
			// to index 4 and row 4 maps to index 0.
			var post = postsArray [postsArray.Count - 1 - row];

			// Both branches take the id. Non-"Self" posts are removed through RemoveGPost instead
			// of DeletePost.
			if (post ["ptype"].ToString () == "Self") {
				postId = post ["id"].ToString ();
			} else {
				postId = post ["id"].ToString ();
				gpost = true;
			}

			// An empty id also deletes upcoming_cache.json.
			if (String.IsNullOrEmpty (postId)) {
				File.Delete(DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + "/upcoming_cache.json");
				MainDispatch.LogInfo ("Failed to delete upcoming post. Post Id is empty");
				DisplayAlert ("Unable to delete your post", "Please try again later.\n(Error Code: bay)", "OK");
				return;
			}

			API api = new API ();

			// Only a successful delete triggers a refetch, on the main thread. A failure leaves
			// the list unchanged.
			if (!gpost) {
				api.DeletePost (postId);
				api.DeletePostCompleted += (bool success) => {
					if (success) {
						Device.BeginInvokeOnMainThread (() => {
							GetUpcomingPosts ();
						});
					}
				};

			} else {
				api.RemoveGPost (postId);
				api.DidRemoveGPost += (ok) => {
					if (ok) {
						Device.BeginInvokeOnMainThread (() => {
							GetUpcomingPosts ();
						});
					}
				};
			}
			
		}


		/// <summary>
		/// Picks up a camera image that was saved to a fixed temporary file in the documents
		/// folder. Nothing happens if the file is absent.
		/// </summary>
		public void AddImageFromAndroidCamera ()
		{
			string fileName = Path.Combine (DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "android_temp_image.jpg");
			ImageSource imgSrc = null;

			if (File.Exists (fileName)) {
				var imgBytes = System.IO.File.ReadAllBytes (fileName);

				AddedImageByteArray = imgBytes;

				var stream = new MemoryStream (imgBytes);

				// The factory returns the same MemoryStream instance every time it runs.
				imgSrc = ImageSource.FromStream (() => {
					return stream;
				});

				// One-shot timer, because the callback returns false. It waits 0.25 s, then
				// applies the image to the UI and autosaves it.
				Device.StartTimer (TimeSpan.FromSeconds (0.25), () => {
					Device.BeginInvokeOnMainThread (() => {

						addedImage.Source = imgSrc;

						// characterCountLabel.Text must hold an integer, because Convert.ToInt32
						// throws on other text. The count is recomputed only when it is above
						// zero.
						if (Convert.ToInt32 (characterCountLabel.Text) > 0) {
							UpdateCharacterCount ();
						}

						// Moves the editor below the tab row, which is 15% of the screen width
						// tall: 5 from the left, 75% of the width and 20% of the height.
						Rectangle moveRectangle = new Rectangle (5, (Display.Size.Width * 0.15f), Display.Size.Width * 0.75, Display.Size.Height * 0.2);

						AbsoluteLayout.SetLayoutBounds (masterTextEditor, moveRectangle);

						addedImageButton.IsEnabled = true;

						addedImage.IsVisible = true;
						removeAddedImage.IsVisible = true;
						removeAddedImage.IsEnabled = true;

						

						UpdateAutosave (masterTextEditor.Text, false, imgBytes, false);

					});

					// The temp file is deleted inside the timer after the UI work is queued. The
					// bytes are already in memory, so the image is not affected.
					System.IO.File.Delete (fileName);

					return false;

				});

			}
		}

		/// <summary>
		/// Used for an image taken from an upcoming post. In edit mode it sets editingImageState to
		/// 1, whereas AddImageToPost sets -1, so the two sources can be told apart.
		/// </summary>
		void AddImageToPostFromUpcoming (ImageSource image)
		{
			MainDispatch.LogInfo ("Got Image. Adding to Post.");

			if (isEditMode) {
				editingImageState = 1;
			}

			Device.BeginInvokeOnMainThread (() => {

				addedImage.Source = image;

				if (Convert.ToInt32 (characterCountLabel.Text) > 0) {
					UpdateCharacterCount ();
				}

				Rectangle moveRectangle = new Rectangle (5, (Display.Size.Width * 0.15f), Display.Size.Width * 0.75, Display.Size.Height * 0.2);

				AbsoluteLayout.SetLayoutBounds (masterTextEditor, moveRectangle);

				addedImage.IsVisible = true;
				addedImageButton.IsEnabled = true;
				addedImageButton.IsVisible = true;
				removeAddedImage.IsVisible = true;
				removeAddedImage.IsEnabled = true;

				//Moves the buttons to the front in cse of them being veiled by the textview

				layout.RaiseChild (addedImageButton);

			});
		}

		/// <summary>
		/// Sets the image source on the caller's thread, then does the layout and visibility work
		/// on the main thread. The image and its remove button fade in from opacity 0 over 300 ms.
		/// </summary>
		public void AddImageToPost (ImageSource image)
		{           
			if (isEditMode) {
				editingImageState = -1;
			}

			addedImage.Source = image;

			Device.BeginInvokeOnMainThread (() => {

				if (Convert.ToInt32 (characterCountLabel.Text) > 0) {
					UpdateCharacterCount ();
				}

				Rectangle moveRectangle = new Rectangle (5, (Display.Size.Width * 0.15f), Display.Size.Width * 0.75, Display.Size.Height * 0.2);

				AbsoluteLayout.SetLayoutBounds (masterTextEditor, moveRectangle);

				addedImage.IsVisible = true;
				addedImageButton.IsEnabled = true;
				removeAddedImage.IsVisible = true;
				removeAddedImage.IsEnabled = true;


				addedImage.Opacity = 0;
				removeAddedImage.Opacity = 0;

				addedImage.FadeTo (1, 300, Easing.CubicIn);
				removeAddedImage.FadeTo (1, 300, Easing.CubicIn);


			});
		}

	}
}
