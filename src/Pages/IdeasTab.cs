/*
 * Shows a tab page that switches between a news feed list and a grouped list of post ideas through
 * a two-segment control. The chosen segment and whether the news view has been built are kept in
 * local storage, and OnAppearing and SegmentSelected read them to decide which view to build. Both
 * views share one API instance: a view subscribes to that API's feed events when it is built, and
 * OnDisappearing removes them. A news item or idea can be copied into the composer on the
 * StorytellingTab through the _postprogress files, or posted right away on a background thread
 * that uses its own API instance. Scrolling near the end of either list asks for another page, and
 * the isAddingNews and isLoadingIdeas flags keep such requests from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using BeldaTra;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Misc;
using BeldaTra.Interfaces;
using System.IO;
using System.Threading;
using System.Net;
using BeldaTra.Utils;
using BeldaTra.Twitter;
using BeldaTra.Analytics;
using static BeldaTra.Analytics.Dispatch;
using BeldaTra.Enums;

namespace BeldaTra.Pages
{
	/// <summary>
	/// The page runs in one of two modes: as a tab with a TabPageManager, or inside the new-user
	/// wizard. Many branches below test whether TabManager or newUserWiz is null to choose the
	/// layout, the toolbar, the menu choices and how posting ends.
	/// </summary>
	public class IdeasTab : PerformantContentPage
	{
		/// <summary>
		/// Layout of the news view. It is replaced each time ConstructNewsView runs.
		/// </summary>
		AbsoluteLayout newsLayout;
		/// <summary>
		/// Once built, ConstructIdeasView reuses this layout and returns early, so the ideas list
		/// and its loaded rows stay in place while the user switches segments.
		/// </summary>
		AbsoluteLayout ideasLayout;
		FeedListView newsList;
		ListView ideasTableView;
		API api;
		/// <summary>
		/// True while a news request is outstanding. NewsListDidScroll and NewsListViewIsReloading
		/// set it; LoadedNewsItems and OnDisappearing clear it.
		/// </summary>
		bool isAddingNews = false;
		/// <summary>
		/// Replaced on every view build, so it always refers to the control inside the layout being
		/// shown.
		/// </summary>
		SegmentControl segmentControl;
		NewUserWizardPage newUserWiz;
		/// <summary>
		/// The idea row whose cell appeared most recently, set by ItemAppearing.
		/// </summary>
		IdeaData currentIdeaData;
		/// <summary>
		/// Holds the same items in the same order as the rows of newsList; ItemSelectedAtIndex
		/// depends on that order to map a row index to a FeedItem.
		/// </summary>
		List<FeedItem> loadedNewsItems;
		ILocationServices locationServices;
		/// <summary>
		/// Stays null until the location service reports, so news requests go out without a
		/// location until then.
		/// </summary>
		LocationCoordinates currentLocation;
		/// <summary>
		/// Page counter passed to AddIdeasFeed. It goes up by one for each load started by
		/// scrolling, and pull-to-refresh leaves it unchanged.
		/// </summary>
		int ideasOffset;
		/// <summary>
		/// Number of idea rows requested so far. For example, after the first load it is 20; row
		/// index 10 appearing meets 10 + 10 &gt;= 20, so the next page is requested and the value
		/// becomes 40.
		/// </summary>
		int nextIdeasLoad;
		/// <summary>
		/// The last collection the API delivered. It is passed back into AddIdeasFeed so that
		/// further pages are added to it.
		/// </summary>
		ObservableCollection<IdeaDataCollection> currentIdeaCollection;
		/// <summary>
		/// True while an ideas request is outstanding. It blocks further scroll-triggered loads,
		/// and IdeasFeedLoaded clears it.
		/// </summary>
		bool isLoadingIdeas;
		/// <summary>
		/// Failed ideas page loads in a row; any loaded result sets it back to 0.
		/// </summary>
		int failedIdeasLoads;

		#region Constructors
		/// <summary>
		/// Constructor for tab mode. Only this mode gets a tab icon and a TabManager.
		/// </summary>
		public IdeasTab (TabPageManager manager)
		{
			TabManager = manager;
			Title = "Ideas";
			Icon = (FileImageSource) ImageSource.FromFile ("ideas_tab_icon.png");
		}

		/// <summary>
		/// Constructor for wizard mode. TabManager stays null, so code that calls
		/// TabManager.SelectTab is reachable only through paths that the wizard branches avoid.
		/// </summary>
		public IdeasTab (NewUserWizardPage wiz)
		{
			newUserWiz = wiz;
			Title = "Ideas";
		}
		#endregion

		#region Public Properties
		public TabPageManager TabManager { get; private set; }
		#endregion

		#region Public Methods
		/// <summary>
		/// Calls the base OnAppearing directly and skips this class's override, so neither view is
		/// built or rebuilt here.
		/// </summary>
		public void RefreshOnAppearing ()
		{
			base.OnAppearing ();
		}
		#endregion

		#region Overridden Methods
		/// <summary>
		/// Saved segment 0 builds the news view only if the flag says it has not been built yet.
		/// Any other saved value goes to ConstructIdeasView, which reuses an existing ideas layout.
		/// </summary>
		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			if (TabManager != null) {
				TabManager.Title = "Ideas";
			} 

			ILocalStorage storage = DependencyService.Get <ILocalStorage> ();

			int tab = storage.GetIntForKey ("IDEAS_SELECTED_TAB");

			if (tab == 0) {
				int constructedNews = DependencyService.Get <ILocalStorage> ().GetIntForKey ("IDEAS_HAS_CONSTRUCTED_NEWS");

				// The news view is built only while the flag reads 0. ConstructNewsView sets it to
				// 1, so a later appearance keeps the existing news list; ConstructIdeasView sets 0.
				if (constructedNews == 0) {
					ConstructNewsView ();
				} 
			} else {
				// If the stored flag says news was built but Content was cleared, the check below
				// resets both keys and builds the news view, so the page never stays blank.
				ConstructIdeasView ();
			}

			// check if the view and the viewcontainer were destroyed.
			if (Content == null) {

				// save the state to the preferences
				storage.SaveInt (0, "IDEAS_SELECTED_TAB");
				storage.SaveInt (0, "IDEAS_HAS_CONSTRUCTED_NEWS");

				// construct the view.
				ConstructNewsView ();

			}
		}

		/// <summary>
		/// Removal stops at the first statement that throws, for example on a field that is still
		/// null because its view was never built. The catch swallows that exception, and any
		/// handlers after that statement stay attached.
		/// </summary>
		protected override void OnDisappearing ()
		{
			// The news answer is dropped once its handler is gone, so it can no longer clear this.
			isAddingNews = false;

			try {
				segmentControl.SelectedSegmentChanged -= SegmentSelected;
				locationServices.LocationDidUpdate -= LocationServices_LocationDidUpdate;
				api.LoadedNewsFeed -= LoadedNewsItems;
				api.LoadedIdeasFeed -= IdeasFeedLoaded;
			} catch {
			}

			base.OnDisappearing ();
		}

		/// <summary>
		/// Sets only the title. The views themselves are built on OnAppearing and on segment
		/// changes.
		/// </summary>
		protected override void CreateInterface ()
		{
			if (TabManager != null) {
				TabManager.Title = "Ideas";
			} 
		}
		#endregion

		#region Segment Control
		/// <summary>
		/// Rebuilds a view only when the tapped segment differs from the stored one. For example,
		/// stored 1 and tapped 0 builds the news view and then saves 0; tapping the current segment
		/// again only saves it.
		/// </summary>
		void SegmentSelected (object sender, int e)
		{
			int oldTab = DependencyService.Get <ILocalStorage> ().GetIntForKey ("IDEAS_SELECTED_TAB");

			if (e == 0 && oldTab != 0) {
				ConstructNewsView ();
			} else if (e == 1 && oldTab != 1) {
				ConstructIdeasView ();
			}

			DependencyService.Get <ILocalStorage> ().SaveInt (e, "IDEAS_SELECTED_TAB");
		}
		#endregion

		#region News View
		/// <summary>
		/// Clears the content first and builds a new news layout and list every time. In tab mode
		/// it adds the Manage Tags toolbar item only when the toolbar is empty, and
		/// ConstructIdeasView clears the toolbar again.
		/// </summary>
		void ConstructNewsView ()
		{
			base.Content = null;

			if (ToolbarItems.Count == 0 && TabManager != null) {
				ToolbarItems.Add (new ToolbarItem (null, "manage_tags_icon.png", () => {
					NewsSubscriptionManagerPage page = new NewsSubscriptionManagerPage (this);
					var nav = new NavigationPage (page);
					nav.BarTextColor = Color.White;
					nav.Title = "Manage Tags";
					nav.BarBackgroundColor = Color.FromHex (App.LikeableOrange);
					page.Title = "Manage Tags";
					Navigation.PushModalAsync (nav);
				}));
			}

			// When an earlier news layout exists, its segment control is swapped and that layout
			// is shown. The steps after this block still build a new layout and list and replace
			// it.
			if (newsLayout != null && segmentControl != null) {

				try {
					newsLayout.Children.Remove (segmentControl);
				} catch {
				}

				segmentControl = new SegmentControl ();
				segmentControl.TintColor = Color.FromHex (App.LikeableOrange);
				segmentControl.AddSegment ("News", Font.OfSize ("MuseoSlab-300", 15), null, 30);
				segmentControl.AddSegment ("Ideas", Font.OfSize ("MuseoSlab-300", 15), null, 30);
				segmentControl.SelectedSegment = 0;
				segmentControl.SelectedSegmentChanged += SegmentSelected;
				AbsoluteLayout.SetLayoutBounds (segmentControl, new Rectangle (0, 0, Display.Size.Width, 44));
				newsLayout.Children.Add (segmentControl);
				base.Content = newsLayout;
			}

			// Location is requested only once per page. The handler is removed in OnDisappearing,
			// so each build subscribes again.
			if (locationServices == null) {
				locationServices = DependencyService.Get <ILocationServices> ();
				locationServices.RequestLocationServices ();
			}
			// Removing the handler before adding it keeps exactly one subscription, no matter how
			// many times the view is built.
			locationServices.LocationDidUpdate -= LocationServices_LocationDidUpdate;
			locationServices.LocationDidUpdate += LocationServices_LocationDidUpdate;

			BoxView backgroundView = new BoxView ();
			backgroundView.Color = Color.White;
			backgroundView.BackgroundColor = Color.White;
			AbsoluteLayout.SetLayoutBounds (backgroundView, new Rectangle (0, 0, Display.Size.Width, Display.Size.Height));

			segmentControl = new SegmentControl ();
			segmentControl.TintColor = Color.FromHex (App.LikeableOrange);
			segmentControl.AddSegment ("News", Font.OfSize ("MuseoSlab-300", 15), null, 30);
			segmentControl.AddSegment ("Ideas", Font.OfSize ("MuseoSlab-300", 15), null, 30);
			segmentControl.SelectedSegmentChanged += SegmentSelected;
			segmentControl.SelectedSegment = 0;

			newsLayout = new AbsoluteLayout ();
			newsLayout.Children.Add (backgroundView);
			newsLayout.Children.Add (segmentControl);
			AbsoluteLayout.SetLayoutBounds (segmentControl, new Rectangle (0, 0, Display.Size.Width, 44));

			//Set up news list
			newsList = new FeedListView (new List<FeedItem> ());
			newsList.CanLongTab = true;
			newsList.DidLongPress += LongTapOnNewsItem;

			if (TabManager != null) {
				// The list starts under the 44-unit segment bar. Its height is reduced by a
				// different amount in tab mode than in wizard mode.
				AbsoluteLayout.SetLayoutBounds (newsList, new Rectangle (0, 44, Display.Size.Width, Display.Size.Height - 44 - 98));
			} else{
				AbsoluteLayout.SetLayoutBounds (newsList, new Rectangle (0, 44, Display.Size.Width, Display.Size.Height - 64));
			}
			newsLayout.Children.Add (newsList);

			base.Content = newsLayout;

			//Setup News API
			if (api == null) {
				// One API instance is shared by both views and reused across builds.
				api = new API ();
			} 

			// Removing before adding leaves a single LoadedNewsFeed subscription, even after
			// OnDisappearing or repeated builds.
			api.LoadedNewsFeed -= LoadedNewsItems;
			api.LoadedNewsFeed += LoadedNewsItems;

			// One blank row stands in as a loading placeholder. NewsListViewIsReloading takes a
			// count of 1 as the sign that no feed has loaded yet.
			List<TableViewItem> loadingIndicator = new List<TableViewItem> (1);
			loadingIndicator.Add (new TableViewItem ());
			newsList.Reload (loadingIndicator);

			// These handlers belong to the newly created list, so each one is attached once per
			// list.
			newsList.DidRefresh += NewsListViewIsReloading;
			newsList._ItemTapped += ItemSelectedAtIndex;
			newsList._Scrolled += NewsListDidScroll;
			newsList.ActionButtonTapped += ActionButtonSelected;
			newsList.ItemTapped += ItemSelected_Droid;
			newsList.ForceRefresh ();
			//Save NEWS Constructed Preference
			DependencyService.Get <ILocalStorage> ().SaveInt (1, "IDEAS_HAS_CONSTRUCTED_NEWS");
		}


		void LocationServices_LocationDidUpdate (LocationCoordinates coords)
		{
			currentLocation = coords;
		}

		/// <summary>
		/// Builds a menu for a long-pressed news cell. Wizard mode offers only Post Now, while tab
		/// mode also offers Schedule... for loading the item into the composer.
		/// </summary>
		void LongTapOnNewsItem (FeedImageCell cell)
		{
			Device.BeginInvokeOnMainThread (async () => {
				string title = cell.Text;

				// Cuts titles longer than 25 characters to their first 25 characters plus "...".
				// For example, a 30-character title shows 25 characters and then the dots.
				if (title.Length > 25) {
					title = title.Remove (25, (title.Length - 25));
					title = title + "...";
				}

				string selection = string.Empty;

				if (newUserWiz != null) {
					selection = await DisplayActionSheet (title, "Cancel", null, "Post Now");
				} else {
					selection = await DisplayActionSheet (title, "Cancel", null, "Post Now", "Schedule...");
				}

				if (selection == "Post Now") {
					int rowPos = 0;

					// The row is found by matching its title to the cell text, and the first match
					// wins. If no title matches, rowPos stays 0 and the first row is used.
					for (int i = 0; i < newsList.TableItems.Count; i++) {
						string itemTitle = newsList.TableItems [i].Title;

						if (itemTitle == cell.Text) {
							rowPos = i;

							break;
						}
					}

					ActionButtonSelected (0, rowPos);
				} else if (selection == "Schedule...") {
					int rowPos = 0;

					for (int i = 0; i < newsList.TableItems.Count; i++) {
						string itemTitle = newsList.TableItems [i].Title;

						if (itemTitle == cell.Text) {
							rowPos = i;

							break;
						}
					}

					// Action 1 is the same as any action other than 0: the item is loaded into the
					// composer instead of being posted.
					ActionButtonSelected (1, rowPos);
				}
			});
		}

		void ItemSelected_Droid (object sender, ItemTappedEventArgs e)
		{
			// Storage of a news row holds its sequence id as a boxed int, and the cast throws for
			// any other type.
			TableViewItem item = (TableViewItem) e.Item;
			int seqId = (int) item.Storage;

            NewsItemWebView newsItem = new NewsItemWebView (seqId, this, newUserWiz);
			Navigation.PushAsync (newsItem);
		}

		/// <summary>
		/// An action of 0 posts now, anything else loads the item into the editor. row is the index
		/// in newsList.TableItems.
		/// </summary>
		void ActionButtonSelected (int action, int row)
		{
			// On the post-now path, SubmitPostNow shows the indicator again and hides it when the
			// post completes. On the composer path, it is hidden right after the inner work is
			// queued, not when that work finishes.
			DependencyService.Get<INetworkIndicator>().Show();

			Device.BeginInvokeOnMainThread (async () => {
				newsList.EndEditing ();

				if (action == 0) {
					string title = newsList.TableItems [row].Title;
					int seqId = (int) newsList.TableItems [row].Storage;
					SubmitPostNow (title, seqId, row);
				} else {
					// A non-empty _postprogress.txt or an existing _postprogress.jpg counts as an
					// unsent post in progress. The user must confirm before it is replaced.
					bool doProceed = false;
					// there might be a backup found from when the app crashed mid-way through posting...
					// check to see if there any text within that file.
					if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt")) {
						string backupText = File.ReadAllText (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt");
						if (!string.IsNullOrEmpty (backupText)) {
							doProceed = true;
						}
					}

					// or... potentially if there's no text then maybe there's also an image.
					if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg")) {
						doProceed = true;
					}

					if (doProceed == true) {
						bool proceed = await DisplayAlert ("Continue?", "This post will replace your current post in progress.", "OK", "Cancel");

						if (proceed == false) {
							DependencyService.Get<INetworkIndicator>().Hide();
							return;
						}
					}

					// This block is only queued. The Hide call after it runs before the downloads
					// and file writes inside it have finished.
					Device.BeginInvokeOnMainThread (async () => {
						try {
							/// the user wants to proceed. ok.
							if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt")) {
								var fi = new FileInfo (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt");
								fi.Delete ();
							}

							if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg")) {
								var fi = new FileInfo (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg");
								fi.Delete ();
							}

							string title = newsList.TableItems [row].Title;
							int seqId = (int) newsList.TableItems [row].Storage;
							// A synchronous network call made while running on the main thread.
							// Its result is parsed as a JSON array, and only the first element is
							// read.
							string item = api.LoadNewsItemWithSequence_Sync (seqId);
							JArray itemJson = JArray.Parse (item);

							// A missing key or an empty array throws here, and the catch below
							// handles it.
							string image_url = itemJson [0] ["image_url"].ToString ();
							string link_url = itemJson [0] ["link_url"].ToString ();

							// The image is downloaded once only to check its size. Fewer than 100
							// bytes means no image, and the image is downloaded again further down
							// if it is kept.
							if (!string.IsNullOrEmpty (image_url)) {
								using (WebClient client = new WebClient ()) {
									byte[] b = await client.DownloadDataTaskAsync (image_url);

									if (b.Length < 100) {
										image_url = string.Empty;
									}
								}
							}

							// Switches to the first tab and assumes it is a StorytellingTab. Any
							// other page type makes the cast throw into the catch.
							TabManager.SelectTab (0);
							StorytellingTab parent = (StorytellingTab)TabManager.Children [0];

							// Text is "title link". It falls back to the link alone if the
							// measured length is over 140, or if there is an image and the length
							// plus 22 is over 140. For example, 125 with an image gives 147, so
							// only the link is kept.
							string editedPost = string.Format ("{0} {1}", title, link_url);

							Validator v = new Validator ();

							int length = v.GetTweetLength (editedPost);

							if (length > 140) {
								editedPost = string.Format("{0}", link_url);
							} else if ((!string.IsNullOrEmpty (image_url) && (length + 22 > 140))) {
								editedPost = string.Format("{0}", link_url);
							}

							StreamImageSource source = null;

							if (!string.IsNullOrEmpty (image_url)) {
								byte[] b = null;

								using (WebClient webClient = new WebClient ()) {
									b = await webClient.DownloadDataTaskAsync (image_url);
								}

								// The factory returns a new MemoryStream over the same bytes on
								// each call, so the image can be read more than once.
								source = (StreamImageSource)ImageSource.FromStream (() => {
									return new System.IO.MemoryStream (b);
								});

								// The image and then the text are written as the post-in-progress
								// files that the checks above look for.
								File.WriteAllBytes (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg", b);
							}

							File.WriteAllText (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt", editedPost);
							DeletePostBackup ();

							// The item goes into the composer with false and no date. The ideas
							// path passes true and the idea's suggested time instead.
							parent.PrePopulateData (editedPost, source, null, false, default (DateTime));
						} catch (System.Exception ex) {
							// Any failure along the way ends here: the error is logged, the
							// indicator hidden, the Ideas tab selected again and an alert shown.
							MainDispatch.LogError ("Failed to get Idea Data: " + ex);
							DependencyService.Get<INetworkIndicator>().Hide();
							TabManager.SelectTab (1);
							await DisplayAlert ("Failed to Load Idea Data", "Please try again later.\n(Error Code: scissors)", "OK");
						}
					});

					DependencyService.Get<INetworkIndicator>().Hide();
				}
			});
		}

		/// <summary>
		/// Deletes &lt;documents&gt;/.post_backup/backup.json if it exists. A missing file or an
		/// exception is only logged and is never passed on to the caller.
		/// </summary>
		void DeletePostBackup ()
		{
			try {
				string path = DependencyService.Get<ILocalStorage>().PathToDocumentFolder();
				string dataFolder = Path.Combine(path, ".post_backup");
				string backupPath = Path.Combine(dataFolder, "backup.json");

				if(File.Exists(backupPath))
				{
					File.Delete(backupPath);
				}
				else
				{
					MainDispatch.LogInfo ("Could not delete post backup. No file exists.");
					return;
				}

				MainDispatch.LogInfo("Deleted Post Backup from Ideas at: " + backupPath);
			} catch (System.Exception ex) {
				MainDispatch.LogInfo ("Error removing post backup: " + ex);
			}
		}
			
		/// <summary>
		/// Posts a news item to every selected account about two minutes from now. The work runs on
		/// a background thread that is tracked in Threads. It uses its own API instance, so
		/// PostUploadCompleted fires only for this post.
		/// </summary>
		public void SubmitPostNow (string title, int sequence, int rowPos)
		{
			API api = new API ();

			DependencyService.Get<INetworkIndicator> ().Show ();
			Device.BeginInvokeOnMainThread (() => {
				newsList.EndEditing ();
			});

			// DateTime.Now is already local time, so ToLocalTime leaves it unchanged. The post is
			// timed two minutes after this call.
			DateTime postDate = DateTime.Now.ToLocalTime () + TimeSpan.FromMinutes (2);

			// Everything inside runs off the main thread. Alerts and navigation are marshalled
			// back with BeginInvokeOnMainThread.
			Thread thread = new Thread (() => {
				try {
					ILocalStorage storage = DependencyService.Get <ILocalStorage> ();

					string item = api.LoadNewsItemWithSequence_Sync (sequence);
					JArray itemJson = JArray.Parse (item);

					string image_url = itemJson [0] ["image_url"].ToString ();
					string link_url = itemJson [0] ["link_url"].ToString ();
					PostDetails post = new PostDetails ();

					if (!string.IsNullOrEmpty (image_url)) {
						ImageSource imageSrc = ImageSource.FromUri (new Uri (image_url));

						if (imageSrc != null) {
							string local_path = Path.Combine (storage.PathToDocumentFolder (), "auto_temp_image.jpg");
							var client = new WebClient ();
							// A synchronous download. Only more than 100 bytes counts as a real
							// image: it is written to auto_temp_image.jpg and uploaded, and the
							// address that UploadImageSync returns replaces image_url in the post.
							var image_bytes = client.DownloadData (image_url);
							client.Dispose ();

							if (image_bytes.Length > 100) {
								// save to the local disk
								File.WriteAllBytes (local_path, image_bytes);
								if (File.Exists (local_path)) {
									image_url = api.UploadImageSync (local_path);
								} else {
									image_url = string.Empty;
								}
							} else {
								image_url = string.Empty;
							}

	                    }
	                }

	                // Same length rule as the composer path: the link alone replaces "title link"
	                // when the text or text plus image would go over 140.
	                string editedPost = string.Format ("{0} {1}", title, link_url);

					Validator v = new Validator ();
					int length = v.GetTweetLength (editedPost);

					if (length > 140) {
						editedPost = string.Format ("{0}", link_url);
					} else if ((!string.IsNullOrEmpty (image_url) && (length + 22 > 140))) {
						editedPost = string.Format ("{0}", link_url);
					}

					// Delete the file used to upload
					File.Delete (Path.Combine (storage.PathToDocumentFolder (), "auto_temp_image.jpg"));

					// Accounts whose Network is Unknown are skipped. If none remain, the post is
					// sent with no PostData entries.
					List<SocialAccount> accounts = api.GetSelectedSocialAccounts_Sync ();

					foreach (SocialAccount account in accounts) {
						if (account.Network != SocialNetwork.Unknown) {
							PostData data = new PostData (account.PlatformID, account.Username, account.Platform, editedPost, image_url);
							post.PostData.Add (data);
						}
					}

					///NOTE: Use the ID to look up the suggested item. We can send the image url and also the SocialNetwork enum.
					// 1: the image is already uploaded (image_url); 0 would send the pending post's image, which it has none of.
					api.SendPost (post, postDate, null, PendingPostsManager.MainManager.GenerateId (), 1, image_url, false);

					MainDispatch.LogInfo ("Sending Immediate Post...");

					// The handler is attached after SendPost, which raises a success of its own before
					// the post is sent.
					api.PostUploadCompleted += (bool success) => {
						// On success it shows an alert, and in wizard mode it tells the wizard and
						// returns to the root page. The indicator is hidden whether the upload
						// succeeded or not.
						if (success) {
							MainDispatch.LogInfo ("Sent Immediate Post Completed.");

							Device.BeginInvokeOnMainThread (async () => {
								await DisplayAlert ("Post Submitted", string.Empty, "OK");

								if (newUserWiz != null) {
									newUserWiz.PostedContent ();
									await Navigation.PopToRootAsync ();
								}
							});
						} else {
							MainDispatch.LogError ("Failed to Submit Post Now");
						}

						DependencyService.Get<INetworkIndicator> ().Hide ();
					};
				} catch (System.Exception ex) {
					// Errors from the download, the upload or the account lookup end here. The
					// alert is shown on the main thread.
					MainDispatch.LogError ("Failed to Submit Post Now: " + ex);
					DependencyService.Get<INetworkIndicator> ().Hide ();

					Device.BeginInvokeOnMainThread (async () => {
						await DisplayAlert ("Failed to Submit Post", "An error occured. Please check your network settings and try again.\n(Error Code: rock)", "OK");
					});
				}
			});
			// The thread is added to Threads before it starts.
			Threads.Add (thread);
			thread.Start ();
		}

		/// <summary>
		/// The index must line up with loadedNewsItems, which LoadedNewsItems keeps in the same
		/// order as the rows.
		/// </summary>
		void ItemSelectedAtIndex (int index)
		{
			FeedItem item = loadedNewsItems [index];
			NewsItemWebView webPage = new NewsItemWebView (item.LinkUrl, item.Title, item.ImageUrl);
			webPage.ParentPage = this;
			Navigation.PushAsync (webPage);
		}

		/// <summary>
		/// Requests more news once the top of the view passes three quarters of the content height.
		/// For example, an offset of 1500 in 2000 gives 0.75, which triggers a load; the last row's
		/// Storage is sent as the place to continue from.
		/// </summary>
		void NewsListDidScroll (Point offset, Size contentSize)
		{
			if (newsList.TableItems.Count > 0) {
				double pos = offset.Y / contentSize.Height;

				if (pos >= 0.75 && isAddingNews == false) {
					isAddingNews = true;

					// locationServices is set in ConstructNewsView, which always runs before the
					// news list can raise this event.
					if (locationServices.LocationServicesEnabled () && locationServices.HasAuthorized () && currentLocation != null) {
						api.AddNewsFeedItems ((int) newsList.TableItems [newsList.TableItems.Count - 1].Storage, currentLocation);
					} else {
						api.AddNewsFeedItems ((int) newsList.TableItems [newsList.TableItems.Count - 1].Storage, null);
					}
				}
			}
		}

		/// <summary>
		/// When add is false, the items replace both loadedNewsItems and the rows. When add is
		/// true, they are appended to both. Null items means the request failed and an alert is
		/// shown. isAddingNews is cleared in every case.
		/// </summary>
		void LoadedNewsItems (List<FeedItem> items, bool add)
		{
			if (items != null) {
				if (add == false) {
					loadedNewsItems = items;
					newsList.ShowReloadSpinner ();
					newsList.Reload (Utilities.FeedItemsListToTableViewItemList (items));
					newsList.EndRefreshing ();
				} else {
					loadedNewsItems.AddRange (items);
					newsList.AddItems (items);
				}
			} else {
				newsList.EndRefreshing ();
				// The alert is not awaited, so the method carries on at once.
				DisplayAlert ("Failed to Load News", "An error occured. Please check your internet settings and try again.\n(Error Code: salt)", "OK");
			}


			isAddingNews = false;
		}

		/// <summary>
		/// Public way to reload the news list, always run on the main thread.
		/// </summary>
		public void RefreshNewsView ()
		{
			Device.BeginInvokeOnMainThread (() => {
				NewsListViewIsReloading ();
			});
		}

		/// <summary>
		/// Returns without doing anything while another news request is outstanding, then marks one
		/// as started. The location is used when it is known and allowed.
		/// </summary>
		void NewsListViewIsReloading ()
		{
			MainDispatch.LogInfo ("Trying to Reload News List");

			if (isAddingNews) {
				MainDispatch.LogInfo ("Will not reload news list. News is Busy");
				return;
			}

			isAddingNews = true;
			MainDispatch.LogInfo ("Reloading News List");

			newsList.ShowReloadSpinner ();

			if (locationServices.LocationServicesEnabled () && locationServices.HasAuthorized () && currentLocation != null) {
				api.LoadNewsFeed (currentLocation);
			} else if (locationServices.LocationServicesEnabled () && locationServices.HasAuthorized () && newsList.TableItems.Count == 1) {
				MainDispatch.LogInfo ("Waiting for location update before reload news");
				int cycles = 0;

				// Ticks every 200 ms and keeps going while the location is still null. For
				// example, if the location arrives before the third tick, that tick loads with it
				// and stops. If no location arrives, the fifth tick, about one second in, loads
				// without a location.
				Device.StartTimer (TimeSpan.FromMilliseconds(200), () => {
					if (currentLocation != null) {
						api.LoadNewsFeed (currentLocation);
					} 

					cycles++;

					if (cycles >= 5) {
						MainDispatch.LogInfo ("Waited " + cycles + " Cycles for Location Update. Updating News without location");
						api.LoadNewsFeed (null);

						return false;
					} 

					return (currentLocation == null);
				});
			} else {
				api.LoadNewsFeed (null);
			}
		}
		#endregion

		#region Ideas View
		/// <summary>
		/// Resets the news-built flag so that returning to the News segment builds the news view
		/// again, and clears the news toolbar item.
		/// </summary>
		void ConstructIdeasView ()
		{
			base.Content = null;
			DependencyService.Get <ILocalStorage> ().SaveInt (0, "IDEAS_HAS_CONSTRUCTED_NEWS");

			if (ToolbarItems.Count > 0) {
				ToolbarItems.Clear ();
			}

			// Reuse path: only the segment control is replaced, the feed handler is attached
			// again, and the list scrolls to its first row. The method then returns without
			// loading anything.
			if (ideasLayout != null) {
				if (segmentControl != null) {

					try {
						ideasLayout.Children.Remove (segmentControl);
					} catch {
					}

					segmentControl = new SegmentControl ();
					segmentControl.TintColor = Color.FromHex (App.LikeableOrange);
					segmentControl.AddSegment ("News", Font.OfSize ("MuseoSlab-300", 15), null, 30);
					segmentControl.AddSegment ("Ideas", Font.OfSize ("MuseoSlab-300", 15), null, 30);
					segmentControl.SelectedSegmentChanged += SegmentSelected;
					segmentControl.SelectedSegment = 1;
					AbsoluteLayout.SetLayoutBounds (segmentControl, new Rectangle (0, 0, Display.Size.Width, 44));
					ideasLayout.Children.Add (segmentControl);
					base.Content = ideasLayout;

					// OnDisappearing removed it; the kept list still loads through it.
					api.LoadedIdeasFeed -= IdeasFeedLoaded;
					api.LoadedIdeasFeed += IdeasFeedLoaded;

					if (currentIdeaCollection != null) {
						// Reads the first row of the first group, so the collection must have at
						// least one group that holds at least one row.
						ideasTableView.ScrollTo (currentIdeaCollection [0] [0], ScrollToPosition.Start, false);
					}
				}
			
				return;
			}

			// Counting starts again from 0 for a new list, and the first request below adds 20.
			nextIdeasLoad = 0;

			if (api == null) {
				api = new API ();
			} 

			//Setup the API to the Ideas
			ideasLayout = new AbsoluteLayout ();

			//Add white background to ideasLayout.
			BoxView backgroundView = new BoxView ();
			backgroundView.Color = Color.White;
			backgroundView.BackgroundColor = Color.White;
			AbsoluteLayout.SetLayoutBounds (backgroundView, new Rectangle (0, 0, Display.Size.Width, Display.Size.Height));
			ideasLayout.Children.Add (backgroundView);

			// Set up a loading indicator immediately
			List<FeedItem> loadingIndicator = new List<FeedItem> (1);
			loadingIndicator.Add (new FeedItem ());

			// TableView where items will be displayed.
			ideasTableView = new ListView ();
			ideasTableView.IsPullToRefreshEnabled = true;
			ideasTableView.IsGroupingEnabled = true;
			ideasTableView.GroupDisplayBinding = new Binding ("LongTitle");
			// Selecting a row hands the IdeaData to IdeasItemSelected, which copies it into the
			// composer or posts it.
			ideasTableView.ItemSelected += (sender, e) => {
				IdeaData data = e.SelectedItem as IdeaData;
				IdeasItemSelected (data);
			};
			// Each row that appears records itself and may start loading the next page. Any
			// exception, such as an item that is not IdeaData, is swallowed.
			ideasTableView.ItemAppearing += (sender, e) => {
 
				try {
					IdeaData item = e.Item as IdeaData;
					currentIdeaData = item;
					IdeasScrolledToItem (item.Index);
				} catch {
				}
			};

			// Define the data template.
			DataTemplate feedItemTemplate = new DataTemplate (typeof(IdeasImageCell));
			// These bindings refer to IdeaData properties by name. Xamarin.Forms does not throw
			// when a bound name does not exist, so a renamed property would leave its cell part
			// empty.
			feedItemTemplate.SetBinding (ImageCell.ImageSourceProperty, "ImageUrl");
			feedItemTemplate.SetBinding (TextCell.TextProperty, "Title");
			feedItemTemplate.SetBinding (TextCell.DetailProperty, "FacebookText");
			feedItemTemplate.SetBinding (TextCell.DetailColorProperty, "DetailColor");

			// Finish setting up the UI.
			ideasTableView.ItemTemplate = feedItemTemplate;
			// A blank group is shown until the first page arrives in IdeasFeedLoaded.
			ideasTableView.ItemsSource = IdeasTableGroup.BlankGroup ();
			ideasTableView.RefreshCommand = new Command (PulledToRefreshIdeas);

			if (TabManager != null) {
				AbsoluteLayout.SetLayoutBounds (ideasTableView, new Rectangle (0, 44, Display.Size.Width, Display.Size.Height - 66 - 98));
			} else {
				AbsoluteLayout.SetLayoutBounds (ideasTableView, new Rectangle (0, 44, Display.Size.Width, Display.Size.Height - 64));
			}

			ideasLayout.Children.Add (ideasTableView);

			segmentControl = new SegmentControl ();
			segmentControl.TintColor = Color.FromHex (App.LikeableOrange);
			segmentControl.AddSegment ("News", Font.OfSize ("MuseoSlab-300", 15), null, 30);
			segmentControl.AddSegment ("Ideas", Font.OfSize ("MuseoSlab-300", 15), null, 30);
			segmentControl.SelectedSegmentChanged += SegmentSelected;
			segmentControl.SelectedSegment = 1;
			ideasLayout.Children.Add (segmentControl);
			AbsoluteLayout.SetLayoutBounds (segmentControl, new Rectangle (0, 0, Display.Size.Width, 44));

			base.Content = ideasLayout;

			// Removing before adding leaves one LoadedIdeasFeed subscription on the shared API.
			api.LoadedIdeasFeed -= IdeasFeedLoaded;
			api.LoadedIdeasFeed += IdeasFeedLoaded;

			// Both modes ask for the first 20 ideas. They differ only in the last argument, false
			// in the wizard and true otherwise. The spinner runs until IdeasFeedLoaded.
			if (newUserWiz != null) {	
				nextIdeasLoad += 20;
				api.LoadIdeasFeed (20, false);

				ideasTableView.IsRefreshing = true;
			} else {
				nextIdeasLoad += 20;
				api.LoadIdeasFeed (20, true);

				ideasTableView.IsRefreshing = true;
			}
		}

		/// <summary>
		/// This resets nextIdeasLoad to 20 but leaves ideasOffset unchanged.
		/// </summary>
		void PulledToRefreshIdeas (object obj)
		{
			// Setting the flag here keeps rows appearing during the refresh from starting a page
			// load as well.
			isLoadingIdeas = true;

			if (newUserWiz != null) {	
				nextIdeasLoad = 20;
				api.LoadIdeasFeed (20, false);

				ideasTableView.IsRefreshing = true;
			} else {
				nextIdeasLoad = 20;
				api.LoadIdeasFeed (20, true);

				ideasTableView.IsRefreshing = true;
			}
		}
	
		void IdeasScrolledToItem (int index)
		{
			// The next page is requested when an appearing row is within 10 of the rows requested
			// so far. The offset is increased before the call, and the count after it.
			if (index + 10 >= nextIdeasLoad && isLoadingIdeas == false) {
				isLoadingIdeas = true;
				ideasOffset++;
				api.AddIdeasFeed (currentIdeaCollection, nextIdeasLoad, 20, ideasOffset, true);
				nextIdeasLoad += 20;
			}
		}

		/// <summary>
		/// Runs on the main thread and clears the busy, refreshing and loading states first. A
		/// failed first load shows an alert, a failed page is retried, and a success replaces the
		/// list's source with the delivered collection.
		/// </summary>
		void IdeasFeedLoaded (bool ok, ObservableCollection<IdeaDataCollection> collection, bool add)
		{
			Device.BeginInvokeOnMainThread (() => {
				IsBusy = false;
				ideasTableView.IsRefreshing = false;
				isLoadingIdeas = false;

				if (ok == false && add == false) {
					DisplayAlert ("Failed to Load Ideas", "An error occured. Please check your internet settings and try again.\n(Error Code: pepper)", "OK");
				} else if (ok == false && add == true) {
					// A failed page load is retried at once with the same offset (nextIdeasLoad has
					// already moved on by 20), at most 3 times in a row.
					if (++failedIdeasLoads <= 3) {
						MainDispatch.LogInfo ("Failed to load more ideas. Trying again.");
						// For example, with nextIdeasLoad at 40, the page starting at 20 is
						// requested again. After the fourth failure in a row there is no more
						// retrying, until a success resets the count.
						api.AddIdeasFeed (currentIdeaCollection, nextIdeasLoad - 20, 20, ideasOffset, true);
					}
				} else {
					failedIdeasLoads = 0;
					ideasTableView.ItemsSource = collection;

					currentIdeaCollection = collection;
				}
			});
		}

		/// <summary>
		/// Uses the same check for a post in progress as the news path. In wizard mode the idea is
		/// posted at once; otherwise its text, image and suggested time are loaded into the
		/// composer.
		/// </summary>
		void IdeasItemSelected (IdeaData data)
		{
			Device.BeginInvokeOnMainThread (async () => {
				// there might be a backup found from when the app crashed mid-way through posting...
				// check to see if there any text within that file.
				bool doProceed = false;
				bool proceed = true;

				if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt")) {
					string backupText = File.ReadAllText (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt");
					if (!string.IsNullOrEmpty (backupText)) {
						doProceed = true;
					}
				}

				// or... potentially if there's no text then maybe there's also an image.
				if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg")) {
					doProceed = true;
				}

				if (doProceed == true) {
					proceed = await DisplayAlert ("Continue?", "This post will replace your current post in progress.", "OK", "Cancel");

					if (proceed == false) {
						DependencyService.Get<INetworkIndicator>().Hide();
						return;
					}
				}

				/// the user wants to proceed. ok.
				if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt")) {
					var fi = new FileInfo (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt");
					fi.Delete ();
				}

				if (File.Exists (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg")) {
					var fi = new FileInfo (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg");
					fi.Delete ();
				}

				// Copies the idea's fields for use below. In wizard mode only the text and the
				// image address are used.
				string imageUrl = data.ImageUrl;
				int id = data.StoryfactoryId;
				string facebookText = data.FacebookText;
				DateTime suggestedTime = data.SuggestedPostTime;

				if (newUserWiz != null) {
					SubmitPostNow (facebookText, imageUrl, null);
				} else {
					TabManager.SelectTab (0);
					StorytellingTab parent = (StorytellingTab)TabManager.Children [0];
		
					ImageSource source = null;
					StreamImageSource imageSource = null;

					// The ideas_image_cache folder must exist, because Directory.GetFiles throws
					// if it does not.
					string[] cached_images = Directory.GetFiles (Path.Combine (DependencyService.Get <ILocalStorage> ().PathToDocumentFolder (), "ideas_image_cache"), "*", SearchOption.TopDirectoryOnly);

					if (!string.IsNullOrEmpty (imageUrl)) {
						bool imageFound = false;

						foreach (string f in cached_images) {
							// Takes the file name after the last '/' and removes its extension.
							// For example, ".../ideas_image_cache/512.png" becomes "512", which is
							// compared with StoryfactoryId.
							string imgId = f.Remove (0, (f.LastIndexOf ('/') + 1));
							imgId = imgId.Remove (imgId.LastIndexOf ('.'));

							if (imgId == id.ToString ()) {
								imageFound = true;
								// The image source is built from "<id>.jpg", whatever the
								// extension of the cached file that matched.
								source = ImageSource.FromFile (Path.Combine (DependencyService.Get <ILocalStorage> ().PathToDocumentFolder (), "ideas_image_cache", string.Format ("{0}.jpg", imgId)));
								// File.Copy without overwrite throws if the target exists. This
								// works because _postprogress.jpg was deleted above.
								File.Copy (f, Path.Combine (DependencyService.Get<ILocalStorage>().PathToDocumentFolder(), "_postprogress.jpg"));
								break;
							}
						}

						if (!imageFound && !string.IsNullOrEmpty (imageUrl)) {
							// A failed download fills the composer without the image.
							try {
								byte[] b = null;

								using (WebClient webClient = new WebClient ()) {
									b = await webClient.DownloadDataTaskAsync (imageUrl);
								}

								imageSource = (StreamImageSource)ImageSource.FromStream (() => {
									return new System.IO.MemoryStream (b);
								});

								File.WriteAllBytes (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.jpg", b);
							} catch (System.Exception ex) {
								MainDispatch.LogError ("Failed to download Idea image: " + ex);
								imageSource = null;
							}
						}
					}

					// The idea text becomes the post in progress before the composer is filled in.
					File.WriteAllText (DependencyService.Get<ILocalStorage>().PathToDocumentFolder() + @"/_postprogress.txt", facebookText);

					DeletePostBackup ();

					// A cached image comes first, then a downloaded one, and otherwise the
					// composer gets no image.
					if (source != null) {
						parent.PrePopulateData (facebookText, source, null, true, suggestedTime);
					} else if (imageSource != null) {
						parent.PrePopulateData (facebookText, imageSource, null, true, suggestedTime);
					} else {
						parent.PrePopulateData (facebookText, null, null, true, suggestedTime);
					}
				}
			});
		}

		/// <summary>
		/// Moves the requested count on by 20 and asks the API for the first 20 ideas again,
		/// without the refresh spinner or the isLoadingIdeas guard.
		/// </summary>
		void DidRefreshIdeasList ()
		{
			if (newUserWiz != null) {	
				nextIdeasLoad += 20;
				api.LoadIdeasFeed (20, false);
			} else {
				nextIdeasLoad += 20;
				api.LoadIdeasFeed (20, true);
			}
		}

		/// <summary>
		/// Posts a message to every selected account from a background thread with its own API
		/// instance. It is timed 10 minutes ahead in the wizard and 1 minute ahead otherwise.
		/// Outside the wizard, success produces no alert. loader may be null.
		/// </summary>
		void SubmitPostNow (string message, string imageUrl, IModalLoadingIndicator loader)
		{
			API api = new API ();

			DateTime postDate;

			if (newUserWiz != null) {
				postDate = DateTime.Now + TimeSpan.FromMinutes (10);
			} else {
				postDate = DateTime.Now.ToLocalTime () + TimeSpan.FromMinutes (1);
			}

			Thread thread = new Thread (() => {
				try {
					ILocalStorage storage = DependencyService.Get <ILocalStorage> ();

					string image_url = string.Empty;

					PostDetails post = new PostDetails ();

					// Same image handling as the news post: more than 100 downloaded bytes are
					// saved to auto_temp_image.jpg and uploaded, and anything smaller leaves
					// image_url empty.
					if (!string.IsNullOrEmpty (imageUrl)) {
						string local_path = Path.Combine (storage.PathToDocumentFolder (), "auto_temp_image.jpg");
						var client = new WebClient ();
						var image_bytes = client.DownloadData (imageUrl);
						client.Dispose ();

						if (image_bytes.Length > 100) {
							// save to the local disk
							File.WriteAllBytes (local_path, image_bytes);
							if (File.Exists (local_path)) {
								image_url = api.UploadImageSync (local_path);
							} else {
								image_url = string.Empty;
							}
						} else {
							image_url = string.Empty;
						}
					}

					// Delete the file used to upload
					File.Delete (Path.Combine (storage.PathToDocumentFolder (), "auto_temp_image.jpg"));

					List<SocialAccount> accounts = api.GetSelectedSocialAccounts_Sync ();

					foreach (SocialAccount account in accounts) {
						// Accounts whose Network is Unknown are skipped, the same as in the news
						// overload.
						if (account.Network != SocialNetwork.Unknown) {
							PostData data = new PostData (account.PlatformID, account.Username, account.Platform, message, image_url);
							post.PostData.Add (data);
						}
					}

					///NOTE: Use the ID to look up the suggested item. We can send the image url and also the SocialNetwork enum.
					// 1: the image is already uploaded (image_url); 0 would send the pending post's image, which it has none of.
					api.SendPost (post, postDate, null, PendingPostsManager.MainManager.GenerateId (), 1, image_url, false);

					// Attached after SendPost, the same as in the news overload. On success only
					// the wizard is told and navigation returns to the root; on failure the loader
					// is ended and an alert is shown.
					api.PostUploadCompleted += (bool success) => {
						if (success) {
							Device.BeginInvokeOnMainThread (async () => {
								if (newUserWiz != null) {
									if (loader != null) {
										loader.Success ();
									}

									newUserWiz.PostedContent ();
									await Navigation.PopToRootAsync ();
								}
							});
						} else {
							Device.BeginInvokeOnMainThread (async () => {
								if (newUserWiz != null && loader != null) {
									loader.End ();
								}

								await DisplayAlert ("Failed to Submit Post", "An error occured. Please check your network settings and try again.\n(Error Code: rock)", "OK");
							});
						}
					};
				} catch (System.Exception ex) {
					// Errors from the download, the upload or the account lookup end here. The
					// loader is ended, if there is one, before the alert is shown.
					MainDispatch.LogError ("Failed to Submit Post: " + ex);

					Device.BeginInvokeOnMainThread (async () => {
						if (newUserWiz != null && loader != null) {
							loader.End ();
						}

						await DisplayAlert ("Failed to Submit Post", "An error occured. Please check your network settings and try again.\n(Error Code: rock)", "OK");
					});
				}
			});
			// The thread is added to Threads before it starts, the same as in the news overload.
			Threads.Add (thread);
			thread.Start ();
		}
		#endregion
	}
}
