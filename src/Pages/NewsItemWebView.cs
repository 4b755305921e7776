/*
 * Shows a news article in a web view and lets the user post its title and link now, or hand them
 * to the storytelling tab for scheduling. One constructor fetches the item by sequence number
 * through API and builds the page when LoadedNewsItem fires; the other takes the URL, title and
 * image directly. Url, newsTitle and imageUrl are the shared state that both post paths read. A
 * progress bar is advanced by a timer that reads flags set by the web view's navigation events,
 * and SubmitPostNow does its downloading, uploading and sending on a background thread.
 */
using System;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using BeldaTra.Core;
using BeldaTra.Interfaces;
using BeldaTra.Controls;
using System.IO;
using BeldaTra.Twitter;
using System.Threading;

namespace BeldaTra.Pages
{
	public class NewsItemWebView : PerformantContentPage
	{
		/// <summary>
		/// Set by WebViewStartedLoading and WebViewFinishedLoading; TimerUpdate keeps ticking only
		/// while the first is true and the second is false, and neither is ever reset to false.
		/// </summary>
		bool isLoadingWebPage;
		bool hasLoadedWebPage;

		/// <summary>
		/// Shows a white placeholder until the item's JSON arrives, then the handler replaces
		/// Content; a non-null wiz makes the post button post immediately with a ten-minute delay.
		/// </summary>
		public NewsItemWebView (int sequence, IdeasTab ideas, NewUserWizardPage wiz = null)
		{
			wizard = wiz;
			API api = new API ();
			parentTab = ideas;

			Title = "Back";

			BoxView newsBG = new BoxView {
				Color = Color.White
			};

			Content = newsBG;

			progressBar = new ProgressBar {
				Progress = 0
			};

			api.LoadedNewsItem += (async (source) =>
			{
				if(source != null)
				{
					// Only the first element of the array is read.
					JArray arr = JArray.Parse(source);

					Url = arr[0]["link_url"].ToString();
					newsTitle = arr[0]["title"].ToString();
					imageUrl = arr[0]["image_url"].ToString();

					if(!string.IsNullOrEmpty(imageUrl)){
						// LoadedNewsItem is raised on the UI thread, so the download is awaited off it;
						// any failure here just drops the image.
						try{
							// Check to see if image is valid
							using(var wc = new System.Net.WebClient()){
								var b = await wc.DownloadDataTaskAsync(imageUrl);

								// A download under 100 bytes counts as no image, and clearing
								// imageUrl makes both post paths skip the image.
								if(b.Length < 100){
									imageUrl = string.Empty;
								}
							}
						}catch(Exception){
							imageUrl = string.Empty;
						}
					}

					Device.BeginInvokeOnMainThread(() =>
					{
						DependencyService.Get<INetworkIndicator>().Hide();
						// Add Toolbar Item to Control
						string postButtonName = "TurboPost";
						// A "free" subscription labels the button "Post", anything else
						// "TurboPost"; the same choice is repeated in the other constructor and in
						// TurboPostClicked.
						string subType = DependencyService.Get<ILocalStorage>().GetStringSecure("SUBSCRIPTION_TYPE");
						if(subType == "free")
							postButtonName = "Post";

						ToolbarItems.Add(new ToolbarItem(postButtonName, null, TurboPostClicked, ToolbarItemOrder.Default, 0));

						web = new ExtendedWebView {
							Source = Url
						};
						web.Navigating += WebViewStartedLoading;
						web.Navigated += WebViewFinishedLoading;
						web.Scrolled += WebViewScrolled;
						AbsoluteLayout innerLayout = new AbsoluteLayout ();
						// A y of -5 with height 10 leaves only the lower half of the bar inside
						// the layout.
						AbsoluteLayout.SetLayoutBounds (progressBar, new Rectangle (0, -5, Display.Size.Width, 10));
						AbsoluteLayout.SetLayoutBounds (web, new Rectangle(0, 0, Display.Size.Width, Display.Size.Height - 44));
						innerLayout.Children.Add (web);
						innerLayout.Children.Add (progressBar);
						Content = innerLayout;

						// Ticks about 60 times a second; at 0.005 per tick the bar reaches 0.75
						// after 150 ticks, about 2.5 seconds. If Navigating has not fired by the
						// first tick, TimerUpdate finishes the bar and stops at once.
						Device.StartTimer(TimeSpan.FromSeconds((1f / 60)), TimerUpdate);
					});
				}
				else
				{
					// A null source means the item failed to load, so the user is told and the
					// page is popped.
					Device.BeginInvokeOnMainThread(async () => {
						DependencyService.Get<INetworkIndicator>().Hide();

						await DisplayAlert("Failed to Load News Item", "Please try again later.\n" +
							"(Error Code: sticker)", "OK");

						await Navigation.PopAsync();
					});
				}
			});
			api.LoadNewsItemWithSequence (sequence);
		}

		/// <summary>
		/// Builds the page at once, without a progress bar, timer or navigation handlers; parentTab
		/// stays null unless ParentPage is set, and the Schedule path needs it.
		/// </summary>
		public NewsItemWebView(string url, string title, string img)
		{
			Url = url;
			newsTitle = title;
			imageUrl = img;

			web = new ExtendedWebView {
				Source = Url
			};

			mainLayout = new AbsoluteLayout ();
			mainLayout.Children.Add (web);

			string postButtonName = "TurboPost";
			string subType = DependencyService.Get<ILocalStorage>().GetStringSecure("SUBSCRIPTION_TYPE");
			if(subType == "free")
				postButtonName = "Post";

			ToolbarItems.Add(new ToolbarItem(postButtonName, null, TurboPostClicked, ToolbarItemOrder.Default, 0));

			AbsoluteLayout.SetLayoutBounds (web, new Rectangle(0, 0, Display.Size.Width, Display.Size.Height - 64));
			Content = mainLayout;
		}

		IdeasTab parentTab;
		public IdeasTab ParentPage{
			get{
				return parentTab;
			}
			set{
				parentTab = value;
			}
		}

		#region Declarations

		ProgressBar progressBar;
		string Url;
		string newsTitle;
		string imageUrl;

		protected ExtendedWebView web;

		StreamImageSource imgsrc;

		protected AbsoluteLayout mainLayout;

		#endregion

		#region Questionable Methods

		/// <summary>
		/// Returning true keeps the timer running, so the bar creeps toward 0.75 while loading and
		/// never passes it until loading ends.
		/// </summary>
		bool TimerUpdate()
		{
		    if (isLoadingWebPage && !hasLoadedWebPage)
		    {
		        if (progressBar.Progress < 0.75)
		        {
		            progressBar.Progress += 0.005;
		        }

		        return true;
		    }

		    // Completes the bar to 1.0 over 300 ms, fades it over 300 ms, then hides it.
		    Device.BeginInvokeOnMainThread (async () =>
		    {
		        await progressBar.ProgressTo(1.0, 300, Easing.Linear);
		        await progressBar.FadeTo(0.0, 300);
		        progressBar.IsVisible = false;
		    });

		    return false; // stop the timer
		}

        void WebViewScrolled(Point offset) {
        }

		bool hasDisplayedErrorAlert = false;
		/// <summary>
		/// Code -999 is ignored, and otherwise at most one alert is shown per navigation.
		/// </summary>
		void WebViewErrorLoading(int code)
		{
			if (code != -999) // stop more alerts from showing up
			{
				DependencyService.Get<INetworkIndicator> ().Hide ();

				if (!hasDisplayedErrorAlert)
				{
					DisplayAlert ("Failed to Load Page", "Please check your network settings and try again.\n" +
						"(Error Code: pond)", "OK");

					hasDisplayedErrorAlert = true;
				}
			}
		}

		void WebViewFinishedLoading(object sender, WebNavigatedEventArgs e)
		{
			hasLoadedWebPage = true;
		}

		void WebViewStartedLoading(object sender, WebNavigatingEventArgs e)
		{
			// Resetting here lets each new navigation show its own error alert.
			hasDisplayedErrorAlert = false;
			isLoadingWebPage = true;
		}

		void TurboPostClicked()
		{
			Device.BeginInvokeOnMainThread (async () => {
				// In wizard mode there is no choice: the post goes out immediately.
				if(wizard != null)
				{
					SubmitPostNow();
				}
				else
				{
					string postButtonName = "TurboPost";
					string subType = DependencyService.Get<ILocalStorage>().GetStringSecure("SUBSCRIPTION_TYPE");
					if(subType == "free")
						postButtonName = "Post";
					
					// Choosing Cancel or dismissing the sheet matches neither branch, so nothing
					// happens.
					var action = await DisplayActionSheet (postButtonName, "Cancel", null, "Post Now", "Schedule...");

					if (action == "Post Now")
					{
						SubmitPostNow();
					}
					else if (action == "Schedule...")
					{
						IModalLoadingIndicator loader = DependencyService.Get<IModalLoadingIndicator>();
						loader.Start();

						// The page is popped before switching to tab 0, which must be a
						// StorytellingTab, and ParentPage must be set.
						await Navigation.PopAsync();

						StorytellingTab st = (StorytellingTab)ParentPage.TabManager.Children [0];
						ParentPage.TabManager.SelectTab(0);

						// Title and URL are sent together unless they exceed 140; with an image,
						// 22 more are counted, so a length of 125 becomes 147 and only the URL is
						// kept.
						string messageText = string.Format ("{0} {1}", newsTitle, Url);
						Validator val = new Validator ();
						int tweetLength = val.GetTweetLength(messageText);
						if(tweetLength > 140){
							messageText = string.Format("{0}", Url);
						}else if(!string.IsNullOrEmpty(imageUrl) && (tweetLength + 22) > 140){
							messageText = string.Format("{0}", Url);
						}

					    byte[] bytes = null;

						if(!string.IsNullOrEmpty(imageUrl)){
						    System.Net.WebClient wc = new System.Net.WebClient();
						    // Off the UI thread; a failed download schedules the post without the image.
						    try{
						        bytes = await wc.DownloadDataTaskAsync(imageUrl);
						    }catch(Exception){
						        bytes = null;
						    }
						    wc.Dispose();
						}

					    // Unlike the checks on page load and in SubmitPostNow, any non-empty
					    // download is used here; the stream factory makes a new MemoryStream over
					    // the same bytes on each call.
					    if (bytes != null && bytes.Length > 0)
					    {
					        imgsrc = (StreamImageSource)ImageSource.FromStream(() => new MemoryStream(bytes));
					    }
					    else
					    {
					        imgsrc = null;
					    }

						st.PrePopulateData(messageText, imgsrc, loader, false);
					}
				}
			});
		}
		#endregion

		bool _showPostButton = true;
		public bool ShowPostButton
		{
			get
			{ 
				return _showPostButton;
			}
			// False clears every toolbar item; true re-adds postItem only when it has been set.
			set
			{
				_showPostButton = value;

				if(!value)
					ToolbarItems.Clear();
				else if(value && postItem != null)
					ToolbarItems.Add(postItem);
			}
		}

		NewUserWizardPage wizard = null;

		ToolbarItem postItem;

		/// <summary>
		/// The send time is taken on the calling thread: ten minutes ahead in wizard mode, one
		/// minute otherwise.
		/// </summary>
		public void SubmitPostNow(){
			API api = new API ();

			DateTime postDate;
			if (wizard != null)
			{
				postDate = DateTime.Now.ToLocalTime () + TimeSpan.FromMinutes (10);
			}
			else
			{
				postDate = (DateTime.Now.ToLocalTime()) + TimeSpan.FromMinutes(1);
			}

			// Runs on its own thread because the download, the upload and the account lookup all
			// block.
			Thread t = new Thread (() => {
				ILocalStorage storage = DependencyService.Get<ILocalStorage>();
				string imgString = string.Empty;
				PostDetails post = new PostDetails ();
				if(!string.IsNullOrEmpty(imageUrl)){
					// The same temporary path is used by every call and is deleted after the
					// message is built, whether or not it was written.
					string filePath = Path.Combine(storage.PathToDocumentFolder(), "auto_temp_image.jpg");

					System.Net.WebClient wc = new System.Net.WebClient();

					// A failed download sends the post without the image, as loading the page does.
					byte[] bytes;
					try{
						bytes = wc.DownloadData(imageUrl);
					}catch(Exception){
						bytes = new byte[0];
					}
					wc.Dispose();

					// Only images over 100 bytes are uploaded; otherwise imgString stays empty and
					// the post has no image.
					if(bytes.Length > 100){

						// Write to temp image
						File.WriteAllBytes(filePath, bytes);

						if(File.Exists(filePath)){
							imgString = api.UploadImageSync(filePath);
						}else{
							imgString = string.Empty;
						}
					}
				}

				string messageText = string.Format ("{0} {1}", newsTitle, Url);
				Validator val = new Validator ();
				int tweetLength = val.GetTweetLength(messageText);
				if(tweetLength > 140){
					messageText = string.Format("{0}", Url);
				}else if(!string.IsNullOrEmpty(imgString) && (tweetLength + 22) > 140){
					messageText = string.Format("{0}", Url);
				}

				File.Delete(Path.Combine(storage.PathToDocumentFolder(), "auto_temp_image.jpg"));

				var accounts = api.GetSelectedSocialAccounts_Sync();
				foreach(var account in accounts){
					// Accounts whose network is Unknown are left out of the post.
					if(account.Network != BeldaTra.Enums.SocialNetwork.Unknown){
						PostData pd = new PostData (account.PlatformID, account.Username, account.Platform, messageText, imgString);
						post.PostData.Add (pd);
					}
				}

				// Submit post
				// 1: the image is already uploaded (imgString); 0 would send the pending post's image, which it has none of.
				api.SendPost(post, postDate, null, Core.PendingPostsManager.MainManager.GenerateId(), 1, imgString);

				// Only success is handled: the loader shows success, and in wizard mode the wizard
				// is notified and navigation returns to the root.
				api.PostUploadCompleted += ((bool success) => {
					if(success){
						Device.BeginInvokeOnMainThread (() => {
							IModalLoadingIndicator loader = DependencyService.Get<IModalLoadingIndicator>();
							loader.Start();
							loader.Success();

							if(wizard != null){
								wizard.PostedContent();

								Navigation.PopToRootAsync();
							}
						});
					}
				});
			});

    		Threads.Add(t);
			t.Start ();
		}
	}
}
