/*
 * Prepares the storytelling page each time it appears. A thread-pool work item checks a stored
 * force-refresh flag and compares the social accounts stored before and after a synchronous
 * account fetch. It reloads the main page when they differ, or re-authenticates with stored
 * credentials if that check throws. Meanwhile the main thread restyles the tabs, restores the post
 * date and loads upcoming posts. In edit mode it rebuilds every social tab button from the post's
 * own accounts plus the still-selected stored accounts, writes them to the edit tab preference
 * file, and then UpdateTabButtonPlacement activates and positions them from that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Forms;
using BeldaTra.Controls;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BeldaTra.Interfaces;
using System.Security.Cryptography;
using BeldaTra.Pages;
using Android.Text;
using BeldaTra.Core;
using BeldaTra.Utils;
using BeldaTra.Enums;
using static BeldaTra.Analytics.Dispatch;
using System.Linq;
using BeldaTra.Misc;
using System.Threading;

namespace BeldaTra.Pages
{
		public partial class StorytellingTab : PerformantContentPage
		{

				/// <summary>
				/// Runs the account check in the background and the UI setup here on the main
				/// thread, so their order is not fixed; any result that touches the UI is posted
				/// back with BeginInvokeOnMainThread.
				/// </summary>
				protected override void OnAppearing ()
				{
						base.OnAppearing ();
						// Don't reload if a reload is being suppressed.
						if (suppressReload) {
								// The flag is cleared before returning, so only the single next
								// appearance is skipped; the catch handler below sets it before
								// popping a page.
								suppressReload = false;
								return;
						}
						ThreadPool.QueueUserWorkItem ((object targetPost) => {

								try {
										// A set flag takes priority over the account comparison:
										// the flag is cleared first and the main page is rebuilt,
										// and the comparison is skipped entirely.
										bool shouldForceRefresh = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetBoolForKey ("STORYTELLING_SHOULD_REFRESH");
										if (shouldForceRefresh) {
												Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
														MainDispatch.LogInfo ("Should Force Refresh Storytelling");
														DependencyService.Get<ILocalStorage> ().SaveBool (false, "STORYTELLING_SHOULD_REFRESH");
														DependencyService.Get<IRecreateMainPage> ().ReloadMainPage ();
												});
												return;
										}

										// The stored account list is read before the fetch and
										// read again after it, so any difference between the two
										// parsed arrays means the value under "SocialAccounts"
										// changed during the call.
										string existingSocialAccountsString = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringSecure ("SocialAccounts");
										new API ().GetSelectedSocialAccounts_Sync ();
										// A null or malformed stored string makes Parse throw,
										// which sends control to the catch block and its
										// re-authentication path.
										JArray parentAccounts = JArray.Parse (existingSocialAccountsString);
										JArray savedAccounts = JArray.Parse (Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringSecure ("SocialAccounts"));
										// "last_authed" is stripped from both arrays so that a
										// change in that field alone does not count as a
										// difference and trigger a reload.
										for (int i = 0; i < parentAccounts.Count; i++) {
												JObject account = (JObject)parentAccounts [i];
												if (account ["last_authed"] != null) {
														account.Remove ("last_authed");
												}
										}
										for (int i = 0; i < savedAccounts.Count; i++) {
												JObject account = (JObject)savedAccounts [i];
												if (account ["last_authed"] != null) {
														account.Remove ("last_authed");
												}
										}

										// Both arrays are flattened by removing newlines and every
										// space, including spaces inside values. Together with the
										// case-insensitive compare, two lists that differ only in
										// spacing or letter case are treated as equal.
										string parentAccountsString = parentAccounts.ToString ().Replace (Environment.NewLine, string.Empty).Replace (" ", string.Empty);
										string savedAccountsString = savedAccounts.ToString ().Replace (Environment.NewLine, string.Empty).Replace (" ", string.Empty);


										bool isAlreadyEqual = string.Equals (parentAccountsString, savedAccountsString, StringComparison.OrdinalIgnoreCase);
										if (!isAlreadyEqual) {
												MainDispatch.LogInfo ("Cached and Local social accounts do not match. Reloading...");
												Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
														Xamarin.Forms.DependencyService.Get<IRecreateMainPage> ().ReloadMainPage ();
												});
										} else {
												MainDispatch.LogInfo ("Cached and Local social accounts match.");
										}

								} catch (Exception e) {
										// Any failure in the check, for example unparsable account
										// JSON, is logged and then handled by signing in again
										// with the stored credentials.
										MainDispatch.LogError (e);

										Xamarin.Forms.Device.BeginInvokeOnMainThread (async () => {
												try {
														// Set before the pop so that the OnAppearing raised
														// by the navigation change returns early instead of
														// starting another background check.
														suppressReload = true;
														App.RootNavigationPage.Navigation.PopAsync (true);
														var appApi = new API ();
														var securityUserName = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringSecure ("USERINFO_UN");
														var securityBasePass = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringSecure ("USERINFO_BPASS");
														bool authenticated = await appApi.AuthenticateUser (securityUserName, securityBasePass);
														// The main page is rebuilt only on a successful
														// sign-in; a failed sign-in leaves the current pages
														// as they are.
														if (authenticated) {
																Xamarin.Forms.DependencyService.Get<IRecreateMainPage> ().ReloadMainPage ();
														}
												} catch (Exception exc) {
														MainDispatch.LogError (exc);
												}
										});
								}
						});




						// These colors are set on every appearance. The bar color may be
						// overwritten below by the selected tab's color, and outside edit mode it
						// is set back to this orange later in the method.
						upcomingPostsBar.BackgroundColor = Xamarin.Forms.Color.FromHex (App.LikeableOrange);
						upcomingPostsBar.Color = Xamarin.Forms.Color.FromHex (App.LikeableOrange);
						App.RootNavigationPage.BarBackgroundColor = Xamarin.Forms.Color.FromHex (App.LikeableOrange);
						// Saves the stored credentials locally, but only when the local account
						// file does not yet exist.
						AddCurrentAccountToStore ();

						if (App.SharedApp != null) {
								App.SharedApp.Resume ();
						}
						if (!isEditMode) {
								manager.Title = "Storytelling";
						}

						// With a tab already selected, that tab gets the shadow and a 2-wide
						// border, and the master tab loses its shadow. With none selected, the
						// master tab is styled as the selected one.
						if (selectedTabButton != null) {
								App.RootNavigationPage.BarBackgroundColor = selectedTabButton.BackgroundColor;
								if (!selectedTabButton.HasDropShadow) {
										selectedTabButton.AddDropShadow (false);
										selectedTabButton.BorderRadius = 1;
										selectedTabButton.BorderWidth = 2;
										selectedTabButton.BorderColor = Color.FromHex ("E5E233");
								}
								if (masterTab.HasDropShadow) {
										masterTab.RemoveDropShadow ();
										masterTab.BorderRadius = 1;
										masterTab.BorderWidth = 0;
										masterTab.BorderColor = Color.FromHex ("E5E233");
								}
						} else {
								// need to select the master tab
								masterTab.AddDropShadow (false);
								masterTab.BorderRadius = 1;
								masterTab.BorderWidth = 2;
								masterTab.BorderColor = Color.FromHex ("E5E233");
						}



						// USE THIS PATH FOR LOADING DATE.
						var standardDateFilePath = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().PathToDocumentFolder () + "/_postprogress_date.txt";
						// The saved date text is parsed with Convert.ToDateTime, so text that is
						// not a valid date throws here, on the UI path, without any catch. If no
						// timezone is stored, the picker keeps its current date in both branches.
						if (File.Exists (standardDateFilePath)) {
								DateTime dateTime = Convert.ToDateTime (File.ReadAllText (standardDateFilePath));
								string userTimezoneID = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringForKey ("USER_DEFAULT_TIMEZONE");
								if (!string.IsNullOrEmpty (userTimezoneID)) {
										// Converts from the kind of the parsed value to the user's
										// zone, which takes a system timezone id; an unknown id
										// throws.
										datePicker.Date = TimeZoneInfo.ConvertTimeBySystemTimeZoneId (dateTime, userTimezoneID);
								}
						} else {
								// set the current date.
								string userTimezoneID = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringForKey ("USER_DEFAULT_TIMEZONE");
								if (!string.IsNullOrEmpty (userTimezoneID)) {
										datePicker.Date = TimeZoneInfo.ConvertTimeBySystemTimeZoneId (DateTime.Now, userTimezoneID);
								}
						}

						SetGestureButtonDirections ();
						if (!isEditMode) {
								// Outside edit mode the upcoming posts are loaded; in edit mode
								// they are rendered from the stored source inside the block below
								// instead.
								GetUpcomingPosts ();
						}
						ApplyProperTabRectangles ();
						UpdateCharacterCount ();


						if (!isEditMode) {
								tabManager.Title = "Storytelling";
								this.Title = "Storytelling";
								App.RootNavigationPage.BarBackgroundColor = Xamarin.Forms.Color.FromHex (App.LikeableOrange);
								UpdateTabButtonPlacement ();
						} else {
								if (editingTargetItem != null) {

										try {
												// Slot 0 of PlatformMessages holds the master text,
												// here the post title; RenderUpcomingPosts and
												// UpdateTabButtonPlacement add per-account slots
												// after it.
												PlatformMessages.Clear ();
												PlatformMessages.Add (editingTargetItem.Title);
												masterTextEditor.Text = editingTargetItem.Title;
												// GET UPCOMING POSTS AGAIN TO RE-REGISTER ACCOUNT CACHE ON UPCOMING CACHE
												string jsonDecodedPosts = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringSecure ("UPCOMING_POSTS_SOURCE");
												// The stored upcoming posts JSON must be an object
												// with a "posts" array; otherwise this throws and
												// the catch at the end of this block ends
												// OnAppearing early.
												var result = Newtonsoft.Json.Linq.JObject.Parse (jsonDecodedPosts);
												string editPostId = string.Empty;

												// Alright, this will be loaded up from history.
												var uniqueAccounts = new List<BeldaTra.Core.SocialAccount> ();
												var posts = result.ToObject<JObject> () ["posts"].ToObject<JArray> ();
												// Through the ref arguments this call returns the id
												// of the post being edited and the accounts linked
												// to it; an empty id is handled further down.
												RenderUpcomingPosts (posts, ref editPostId, ref uniqueAccounts);

												// Clear gestureButtons list.
												foreach (TabImageButton tab in gestureButtons) {
														// Every existing tab button is removed from the
														// layout before all four button lists are replaced,
														// so no stale button stays visible or keeps sitting
														// in a list.
														MainDispatch.LogInfo ("Removing " + tab.Account.Username + " Tab Button.");
														layout.Children.Remove (tab);
														MainDispatch.LogInfo ("Removed");
												}
												gestureButtons = new List<TabImageButton> ();
												inactiveButtons = new List<TabImageButton> ();
												activeButtons = new List<TabImageButton> ();
												overflowActiveButtons = new List<TabImageButton> ();
												var existingSocialAccountsString = Xamarin.Forms.DependencyService.Get<ILocalStorage> ().GetStringSecure ("SocialAccounts");
												var selectedAccounts = Newtonsoft.Json.Linq.JArray.Parse (existingSocialAccountsString);
												List<SocialNetwork> addedNetworks = new List<SocialNetwork> ();
												// First pass: one tab per account already linked to
												// the post, in the post's order. That order is what
												// the "username:1" lines written below, and the
												// PlatformMessages indexes, rely on.
												for (int i = 0; i < uniqueAccounts.Count; i++) {
														// we should re-verify against social account. these accounts may have been changed.
														var uniqueSocialAccount = uniqueAccounts [i];
														addedNetworks.Add (uniqueSocialAccount.Network);

														// NOW GO THROUGH ALL SOCIAL NETWORKS AND CONTINUE TO DEFAULT COLOR THE ACCOUNTS.
														// LINKED IN, TWITTER, AND FACEBOOK.

														bool usePositiveColor = !((isEditMode) && (selectedAccounts.Count < 4));
														var tab = new TabImageButton (usePositiveColor);
														tab.Account = uniqueSocialAccount;
														tab.SwipeHorizontal += OnTabSwipe;
														// Network resolution runs before the styling because
														// the background color, the default color and the
														// fallback logo all depend on the network.
														if (uniqueSocialAccount.Network == SocialNetwork.Unknown) {
																// try to resolve given the service string.
																uniqueSocialAccount.Network = SocialAccount.StringToSocialNetwork (uniqueSocialAccount.Platform);
														}
														if (tab.Account.Network == SocialNetwork.Unknown) {
																// TRY TO RESOLVE ONE MORE TIME FROM PLATFORM.
																tab.Account.Network = SocialAccount.StringToSocialNetwork (tab.Account.Platform);
														}
														MainDispatch.LogInfo ("Adding a social account tab button to upcoming post. The account is already linked to this post. The account is: " + tab.Account.Username + ". The network it is on is: " + tab.Account.Network.ToString ());

														// finish up default styling.
														tab.BackgroundColor = Utilities.SocialNetworkColor (uniqueSocialAccount.Network);
														tab.DefaultColor = Utilities.SocialNetworkColor (uniqueSocialAccount.Network);
														if (!string.IsNullOrEmpty (tab.Account.AvatarUrl)) {
																TrySetAvatarImage (tab, tab.Account.AvatarUrl);
														} else {
																// set default image.
																switch (uniqueSocialAccount.Network) {
																		case SocialNetwork.Facebook_page:
																				tab.Source = ImageSource.FromFile ("fb_logo.png");
																				break;
																		case SocialNetwork.Facebook_profile:
																				tab.Source = ImageSource.FromFile ("fb_logo.png");
																				break;
																		case SocialNetwork.LinkedIn_page:
																				tab.Source = ImageSource.FromFile ("linkedin_logo.png");
																				break;
																		case SocialNetwork.LinkedIn_profile:
																				tab.Source = ImageSource.FromFile ("linkedin_logo.png");
																				break;
																		case SocialNetwork.LinkedIn_company:
																				tab.Source = ImageSource.FromFile ("linkedin_logo.png");
																				break;
																		case SocialNetwork.Twitter:
																				tab.Source = ImageSource.FromFile ("twitter_logo.png");
																				break;
																		default:
																				tab = null;
																				break;
																}
														}
														if (tab == null) {
																continue;
														}

														// Add this tabbutton to gesture buttons.
														tab.BorderRadius = 0;
														// The handler captures the loop's own local tab and
														// account, so each button reports its own account
														// when tapped.
														tab.Clicked += (sender, e) => SocialButtonTapped (tab, uniqueSocialAccount);

														// button hidden or not ...
														tab.IsActive = false;
														gestureButtons.Add (tab);
												}

												// NOW FOR THE REST OF THE ACCOUNTS (THOSE WHICH WE ARE NOT ALREADY ADDED BY HISTORY)...
												// continue to pull in selected accounts from store.

												foreach (JToken selectedAccountToken in selectedAccounts) {
														JObject returnedAccount = selectedAccountToken.ToObject<JObject> ();
														// Now add record.
														var localSocialAccount = new SocialAccount ();
														localSocialAccount.BrandID = returnedAccount ["brand_id"].ToString ();
														localSocialAccount.Platform = returnedAccount ["platform"].ToString ();
														localSocialAccount.PlatformID = returnedAccount ["platform_id"].ToString ();
														localSocialAccount.Username = returnedAccount ["username"].ToString ();
														localSocialAccount.Link = returnedAccount ["link"].ToString ();
														localSocialAccount.Token = returnedAccount ["token"].ToString ();
														localSocialAccount.Secret = returnedAccount ["secret"].ToString ();
														localSocialAccount.Network = SocialAccount.StringToSocialNetwork (localSocialAccount.Platform);
														// Unselected stored accounts are skipped before the
														// duplicate check; a missing "selected" key throws
														// here.
														if (returnedAccount ["selected"].ToObject<bool> () == false) {
																continue;
														}

														// Now check if key -- username, platform, and SocialNetwork already exist.
														bool skipAccount = false;
														// An account counts as a duplicate when Username,
														// Platform and Network all match an account linked
														// to the post, so the same user on a different
														// network still gets its own tab.
														foreach (SocialAccount checkAccount in uniqueAccounts) {
																if (checkAccount.Username == localSocialAccount.Username
																		&& checkAccount.Platform == localSocialAccount.Platform
																		&& checkAccount.Network == localSocialAccount.Network) {
																		// don't add duplicate
																		MainDispatch.LogInfo ("Account is already added. Skipping: " + checkAccount.Username + " (" + checkAccount.Network.ToString () + ")");
																		skipAccount = true;
																		break;
																}
														}

														if (skipAccount) {
																continue;
														}

														try {
																// A missing or unparsable "last_authed" is ignored,
																// and LastAuthed keeps its default value.
																localSocialAccount.LastAuthed = returnedAccount ["last_authed"].ToObject<DateTime> ();
														} catch {
														}

														if (returnedAccount ["avatar_url"] != null && !string.IsNullOrEmpty (returnedAccount ["avatar_url"].ToString ())) {
																// cleanup twitter image.
																if (localSocialAccount.Network == SocialNetwork.Twitter) {
																		// For Twitter, every "_normal" occurrence is removed
																		// from the avatar address; any other avatar address
																		// is used as given.
																		if (returnedAccount ["avatar_url"].ToString ().Contains ("_normal")) {
																				// just remove it. _normal just means regular size image...
																				localSocialAccount.AvatarUrl = returnedAccount ["avatar_url"].ToString ().Replace ("_normal", string.Empty);
																		} else {
																				localSocialAccount.AvatarUrl = returnedAccount ["avatar_url"].ToString ();
																		}
																} else {
																		localSocialAccount.AvatarUrl = returnedAccount ["avatar_url"].ToString ();
																}
														} else if (localSocialAccount.Platform.ToLower ().Contains ("facebook")) {
																// For accounts on a facebook platform with no stored
																// avatar, a profile picture address is built from
																// PlatformID.
																localSocialAccount.AvatarUrl = string.Format ("https://graph.facebook.com/{0}/picture?type=large&width=100&height=100", localSocialAccount.PlatformID);
														}


														// null avatar urls means we need and can't show it.
														localSocialAccount.Valid = returnedAccount ["valid"].ToObject<bool> ();
														localSocialAccount.Selected = returnedAccount ["selected"].ToObject<bool> ();
														addedNetworks.Add (localSocialAccount.Network);

														// we should re-verify against social account. these accounts may have been changed.
														bool usePositiveColor = !((isEditMode) && (selectedAccounts.Count < 4));
														var tab = new TabImageButton (usePositiveColor);
														tab.Account = localSocialAccount;
														tab.SwipeHorizontal += OnTabSwipe;
														if (localSocialAccount.Network == SocialNetwork.Unknown) {
																// try to resolve given the service string.
																localSocialAccount.Network = SocialAccount.StringToSocialNetwork (localSocialAccount.Platform);
														}

														// finish up default styling.
														tab.BackgroundColor = Utilities.SocialNetworkColor (localSocialAccount.Network);
														tab.DefaultColor = Utilities.SocialNetworkColor (localSocialAccount.Network);
														if (!string.IsNullOrEmpty (tab.Account.AvatarUrl)) {
																TrySetAvatarImage (tab, tab.Account.AvatarUrl);
														} else {
																// set default image.
																switch (localSocialAccount.Network) {
																		case SocialNetwork.Facebook_page:
																				tab.Source = ImageSource.FromFile ("fb_logo.png");
																				break;
																		case SocialNetwork.Facebook_profile:
																				tab.Source = ImageSource.FromFile ("fb_logo.png");
																				break;
																		case SocialNetwork.LinkedIn_page:
																				tab.Source = ImageSource.FromFile ("linkedin_logo.png");
																				break;
																		case SocialNetwork.LinkedIn_profile:
																				tab.Source = ImageSource.FromFile ("linkedin_logo.png");
																				break;
																		case SocialNetwork.LinkedIn_company:
																				tab.Source = ImageSource.FromFile ("linkedin_logo.png");
																				break;
																		case SocialNetwork.Twitter:
																				tab.Source = ImageSource.FromFile ("twitter_logo.png");
																				break;
																		default:
																				tab = null;
																				break;
																}
														}
														if (tab == null) {
																continue;
														}

														// Add this tabbutton to gesture buttons.
														tab.BorderRadius = 0;
														tab.Clicked += (sender, e) => SocialButtonTapped (tab, localSocialAccount);

														// button hidden or not ...
														tab.IsActive = false;
														gestureButtons.Add (tab);
												}

												// Every rebuilt button starts out in the inactive
												// list and on the main layout; placement then moves
												// some of them into the active or overflow lists.
												for (int v = 0; v < gestureButtons.Count; v++) {
														inactiveButtons.Add (gestureButtons [v]);
														layout.Children.Add (gestureButtons [v]);
												}


												// Now assign tab buttons.
												if (editPostId == string.Empty) {
														// If there are no editable tabbuttons, we should either show an error, or delete this post.
														// Let's just delete it for now, as it's probably manipulated...
														File.Delete (Xamarin.Forms.DependencyService.Get<ILocalStorage> ().PathToDocumentFolder () + "/upcoming_cache.json");
												}
												this.editPostId = editPostId;

												List<string> accountsToAdd = new List<string> ();
												foreach (var uniqueSocialAccount in uniqueAccounts) {
														// One line per post-linked account in the
														// "username:is_active" format that
														// UpdateTabButtonPlacement reads; every line is
														// marked active with 1.
														string account = string.Format ("{0}:{1}", uniqueSocialAccount.Username, 1);
														accountsToAdd.Add (account);
												}
												// The file must be written before
												// UpdateTabButtonPlacement runs, because in edit
												// mode that method reads this file.
												File.WriteAllLines (Xamarin.Forms.DependencyService.Get<ILocalStorage> ().PathToDocumentFolder () + "/social_tab_prefs_edit.txt", accountsToAdd.ToArray ());

												UpdateTabButtonPlacement ();

												// Strips the label and then cuts from one character
												// before the first hyphen to the end, removing the
												// hyphen, the character before it and everything
												// after. The remainder must parse as a date or the
												// catch below is hit.
												string selectedDateString = editingTargetItem.Detail.Replace ("Post Date: ", "");
												if (selectedDateString.Contains ("-")) {
														selectedDateString = selectedDateString.Remove (selectedDateString.IndexOf ("-") - 1);
												}
												DateTime selectedDate = Convert.ToDateTime (selectedDateString);
												calendarLabel.Text = FormattedDateString (selectedDate);
												datePicker.Date = selectedDate;
												timePicker.Time = selectedDate.TimeOfDay;
										} catch (Exception e) {
												// Any failure in edit setup is logged and
												// OnAppearing returns here, so the autosave, image
												// loading and avatar refresh below do not run for
												// this appearance.
												MainDispatch.LogError ("Error displaying upcoming post: " + e.ToString ());
												return;
										}
								}
						}

						// When a post is being prepopulated, the editor text is saved to the
						// autosave before it is loaded back, and the flag is cleared so later
						// appearances load the autosave normally.
						if (!isPrepopulatingPost) {
								LoadAutosave ();
						} else {
								Console.WriteLine ("GELLO WORLD");
								UpdateAutosave (masterTextEditor.Text, false, null, false);
								LoadAutosave ();
								isPrepopulatingPost = false;
						}

						LoadImages ();

						if (!isEditMode) {
								upcomingPostsBar.SetShadowProperties (3, new Point (0, 3));
						} else {
								// Take all the social buttons, re set their cached image if they don't have an avatar url, and
								// if they do have one, add it.
								foreach (TabImageButton item in gestureButtons) {
										var api = new API ();
										api.GetSocialAccountProfileImage (item.Account.PlatformID, item.Account.Network);
										api.GotSocialAccountImage += (string url) => {
												Xamarin.Forms.Device.BeginInvokeOnMainThread (() => {
														if (!string.IsNullOrEmpty (url)) {
																item.Account.AvatarUrl = url;
																if (gestureButtons != null && gestureButtons.Count > 0) {
																		foreach (TabImageButton replaceImage in gestureButtons) {
																				if (replaceImage.Account.PlatformID == item.Account.PlatformID && replaceImage.Account.Username == item.Account.Username) {
																						replaceImage.Account.AvatarUrl = url;
																						TrySetAvatarImage (replaceImage, url);
																						break;
																				}
																		}
																}
														}
												});
										};
								}

						}
				}

				/// <summary>
				/// Does nothing when the local account file already exists; otherwise it saves the
				/// stored user name and password through the API.
				/// </summary>
				private void AddCurrentAccountToStore ()
				{
						var localDataStore = Path.Combine (Xamarin.Forms.DependencyService.Get<ILocalStorage> ().PathToDocumentFolder (), "saved_accounts.likeable");
						if (!File.Exists (localDataStore)) {
								// save account.
								API api = new API ();
								var storage = Xamarin.Forms.DependencyService.Get<ILocalStorage> ();
								api.SaveAccountLocally (storage.GetStringSecure ("USERINFO_UN"), storage.GetStringSecure ("USERINFO_BPASS"));
						}
				}

				/// <summary>
				/// Reads the tab preference file for the current mode and, for each line marked
				/// active, moves the matching button from the inactive list into the active list.
				/// It gives that button a message slot, positions it in the top row, and lays out
				/// the remaining inactive buttons again.
				/// </summary>
				private void UpdateTabButtonPlacement ()
				{
						var storage = Xamarin.Forms.DependencyService.Get<ILocalStorage> ();
						string documentPath = storage.PathToDocumentFolder ();
						bool hasLaunched = storage.GetBoolForKey ("HAS_LAUCHED_2.0_TABPLACEMENT");
						/**
							This section of code simply deletes the pre-2.0 tab placement files.
							In 2.0, we changed the way tabs are saved to now be two separate files: social_tab_prefs.txt and social_tab_prefs_edit.txt
						 */
						if (!hasLaunched) {
								string edit_tab_path = Path.Combine (documentPath, "social_tab_prefs_edit.txt");
								string tab_path = Path.Combine (documentPath, "social_tab_prefs.txt");
								if (File.Exists (edit_tab_path)) {
										File.Delete (edit_tab_path);
								}

								if (File.Exists (tab_path)) {
										File.Delete (tab_path);
								}

								storage.SaveBool (true, "HAS_LAUCHED_2.0_TABPLACEMENT");
								return;
						}

						string filePath = string.Empty;
						// if edit tab path, do that.

						if (isEditMode) {
								filePath = Path.Combine (documentPath, "social_tab_prefs_edit.txt");
						} else {
								filePath = Path.Combine (documentPath, "social_tab_prefs.txt");
						}
						if (File.Exists (filePath)) {
								// comes in the form of
								// username:is_active
								string[] fileLines = File.ReadAllLines (filePath);
								for (int i = 0; i < fileLines.Length; i++) {
										string line = fileLines [i];
										if (Convert.ToInt32 (line.Split (':') [1]) == 1) {
												TabImageButton needsToBeActive = null;
												foreach (TabImageButton button in gestureButtons) {
														// if needs to be active, we make it active so that it will render.
														if (button.Account.Username == line.Split (':') [0]) {
																needsToBeActive = button;
																break;
														}
												}

												if (needsToBeActive == null) {
														continue; // move on.
												}

												// With more than 3 lines in the file, each matched
												// button is also recorded in fromScrollViewButtons.
												if (fileLines.Length > 3) {
														fromScrollViewButtons.Add (needsToBeActive);
												}
												// make active.
												if (!needsToBeActive.IsActive) {
														needsToBeActive.IsActive = true;
														needsToBeActive.CanSwipe = true;
														activeButtons.Add (needsToBeActive);
														Utilities.RemoveSocialTab (inactiveButtons, needsToBeActive);

														// Each newly active tab gets its own message slot at
														// the end of PlatformMessages. The slot is seeded
														// with the master text (index 0) when there is one,
														// otherwise with an empty string. In edit mode line i
														// is the post's account i, whose message
														// RenderUpcomingPosts loaded into slot i + 1; a text
														// other than the master's is the tab's own.
														needsToBeActive.PlatformMessageIndex = isEditMode ? i + 1 : PlatformMessages.Count;
														if (isEditMode) {
																needsToBeActive.UnlinkedFromMaster = PlatformMessages [i + 1] != PlatformMessages [0];
														} else if (PlatformMessages.Count > 0) {
																PlatformMessages.Add (PlatformMessages [0]);
														} else {
																PlatformMessages.Add (string.Empty);
														}
														needsToBeActive.Opacity = 1;
														needsToBeActive.BackgroundColor = needsToBeActive.DefaultColor;
														// set logos.
														if (needsToBeActive.DefaultColor == Color.FromHex ("3b5998")) {
																needsToBeActive.Source = ImageSource.FromFile ("fb_logo.png");
														} else if (needsToBeActive.DefaultColor == Color.FromHex ("007bb6")) {
																needsToBeActive.Source = ImageSource.FromFile ("linkedin_logo.png");
														} else if (needsToBeActive.DefaultColor == Color.FromHex ("00aced")) {
																needsToBeActive.Source = ImageSource.FromFile ("twitter_logo.png");
														}
														// Search for image
														if (!string.IsNullOrEmpty (needsToBeActive.Account.AvatarUrl)) {
																TrySetAvatarImage (needsToBeActive, needsToBeActive.Account.AvatarUrl);
														}

														// IF MORE THAN 3 ACTIVE, MOVE THIS INTO OVERFLOW
														// THIS IS FOR NEW USERS THAT HAVE NOT CORRECTLY SELECTED UP TO 3 TABS
														if (activeButtons.Count > 3) {
																overflowActiveButtons.Add (needsToBeActive);
																needsToBeActive.Opacity = 0;
														}
														// regardless, move to layout if it wasn't possible earlier (in the scrollview)
														if (!layout.Children.Contains (needsToBeActive) && inactiveScrollLayout != null) {
																inactiveScrollLayout.Children.Remove (needsToBeActive);
																layout.Children.Add (needsToBeActive);
														}

														// Apply proper tab rectangles.
														var activeRect = new Rectangle (activeButtons.Count * (Core.Display.Size.Width * 0.15f + 1), 0, Core.Display.Size.Width * 0.15f, Core.Display.Size.Width * 0.15f);
														AbsoluteLayout.SetLayoutBounds (needsToBeActive, activeRect);
														needsToBeActive.ProperRectangle = activeRect;


														// Now we need to add the others into inactive layout.
														for (int v = 0; v < inactiveButtons.Count; v++) {
																var button = inactiveButtons [v];
																button.Index = v;
																// On iOS with more than 3 buttons, inactive buttons
																// stack vertically in the scroll layout. With a
																// width of 400, button index 2 gets x = 120, y = 120
																// and a size of 280 by 60.
																if (gestureButtons.Count > 3 && Device.OS == TargetPlatform.iOS) {
																		var buttonRect = new Rectangle (Core.Display.Size.Width * 0.3f, Core.Display.Size.Width * 0.15f * (button.Index), Core.Display.Size.Width * 0.7f, Core.Display.Size.Width * 0.15f);
																		button.ProperRectangle = buttonRect;
																		// remove from layout.
																		// move to inactive scrollview.
																		if (inactiveScrollLayout != null) {
																				layout.Children.Remove (button);
																				inactiveScrollLayout.Children.Add (button);
																		}

																		AbsoluteLayout.SetLayoutBounds (button, buttonRect);
																} else {
																		if (!layout.Children.Contains (needsToBeActive)) {
																				if (inactiveScrollLayout != null) {
																						inactiveScrollLayout.Children.Remove (needsToBeActive);
																						layout.Children.Add (needsToBeActive);
																				} else {
																						inactiveScrollLayout = new AbsoluteLayout ();
																						inactiveScrollLayout.Children.Remove (needsToBeActive);
																						layout.Children.Add (needsToBeActive);
																				}
																		}
																		// Otherwise inactive buttons fill the top row from
																		// the right. With a width of 400, index 0 sits at x
																		// = 400 - 61 = 339 and index 1 at x = 278.
																		var buttonRect = new Rectangle (Core.Display.Size.Width - ((button.Index + 1) * ((Core.Display.Size.Width * 0.15f) + 1)), 0, Core.Display.Size.Width * 0.15f, Core.Display.Size.Width * 0.15f);

																		button.ProperRectangle = buttonRect;
																		AbsoluteLayout.SetLayoutBounds (button, buttonRect);
																}
																if (needsToBeActive.DefaultColor == Color.FromHex ("3b5998")) {
																		needsToBeActive.Source = ImageSource.FromFile ("fb_logo.png");
																} else if (needsToBeActive.DefaultColor == Color.FromHex ("007bb6")) {
																		needsToBeActive.Source = ImageSource.FromFile ("linkedin_logo.png");
																} else if (needsToBeActive.DefaultColor == Color.FromHex ("00aced")) {
																		needsToBeActive.Source = ImageSource.FromFile ("twitter_logo.png");
																}
																// Search for image
																if (!string.IsNullOrEmpty (needsToBeActive.Account.AvatarUrl)) {
																		TrySetAvatarImage (needsToBeActive, needsToBeActive.Account.AvatarUrl);
																}

																// Apply proper tab rectangles.
																var updatedRect = new Rectangle (activeButtons.Count * (Core.Display.Size.Width * 0.15f + 1), needsToBeActive.Bounds.Y, Core.Display.Size.Width * 0.15f, Core.Display.Size.Width * 0.15f);
																AbsoluteLayout.SetLayoutBounds (needsToBeActive, updatedRect);
																needsToBeActive.ProperRectangle = updatedRect;
														}
												}
										}
										// Runs after every line that names an existing button,
										// active or not, so the overflow arrangement follows each
										// change in turn.
										OrganizeOverflow ();
								}
						}
				}
		}
}
