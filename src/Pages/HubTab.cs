/*
 * Shows a hub web site in a web view tab. The URL comes either from secure local storage or from
 * an API request, which is loaded through a login redirect address. RefreshSite picks the source,
 * and it relies on the web view and export toolbar item that CreateInterface builds. The export
 * button shares the current page's link as a post, in a browser or on the clipboard. When a loaded
 * page's query asks for an image upload, the page records the target image type, and
 * AddImageFromAndroidCamera later uploads the saved photo and reloads the remembered page.
 */
using System;
using System.Web;
using System.Threading;
using System.Collections.Specialized;

using Xamarin.Forms;

using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Misc;
using BeldaTra.Interfaces;
using BeldaTra.Enums;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Pages
{
	public class HubTab : PerformantContentPage
	{
		TabPageManager tabManager;
		ExtendedWebView web;
		/// <summary>
		/// Set by RefreshSite and CreateInterface; only RefreshSite reads it to choose between the
		/// API and stored-URL paths.
		/// </summary>
		bool shouldFetchURL;
		ToolbarItem exportToolbarItem;
		ToolbarItem configToolbarItem;
		API api;
		/// <summary>
		/// Chosen in WebFinishedLoading and read when AddImageFromAndroidCamera sends the uploaded
		/// image.
		/// </summary>
		HubsiteImageType hubImageType = HubsiteImageType.Null;
		AbsoluteLayout layout;
		/// <summary>
		/// Nothing resets this, so after ClearToolbar runs, later loads never re-add the export
		/// item.
		/// </summary>
		bool shouldClearToolbar;
		/// <summary>
		/// Last address loaded into the web view.
		/// </summary>
		string loginRedirectUrl;

		public HubTab(TabPageManager manager)
		{
			tabManager = manager;
			this.Title = "Hub";
			this.Icon = "hub_tab_icon.png";
			layout = new AbsoluteLayout ();
		}


		/// <summary>
		/// Clearing also sets the flag so RefreshSite and GotLikeableHubLink skip re-adding the
		/// export item.
		/// </summary>
		public void ClearToolbar()
		{
			this.ToolbarItems.Clear();
			shouldClearToolbar = true;
		}


		public void RefreshSite()
		{
			if (web != null && web.Source != null) {
				// A missing or empty current URL, or one on short-links.example, forces an API
				// fetch; any other URL keeps the stored one.
				if (web.Source.GetValue(UrlWebViewSource.UrlProperty) == null || string.IsNullOrEmpty(web.Source.GetValue(UrlWebViewSource.UrlProperty).ToString())) {
					shouldFetchURL = true;
				} else {
					var url = web.Source.GetValue(UrlWebViewSource.UrlProperty).ToString();
					if (url.Contains("short-links.example")) {
						MainDispatch.LogInfo("Fetching Hub URL because the saved URL is a short-links.example site.");
						shouldFetchURL = true;
					} else {
						shouldFetchURL = false;
					}
				}
			} else {
				shouldFetchURL = true;
			}

			if (shouldFetchURL)
			{
				api = new API();
				// The handler is attached before the request starts, so no result is missed.
				api.GotLikeableHubUrl += GotLikeableHubLink;
				api.GetLikeableHubUrl();
			}
			else 
			{
				var url = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_HUB_URL");
				// "_MISSING" marks no stored URL; that branch alerts and still asks the API for
				// one.
				if (url != "_MISSING")
				{
					// A finished image upload reloads the page shown here.
					loginRedirectUrl = url;
					web.Source = url;
					// Clearing first keeps repeated refreshes from adding the export item twice.
					this.ToolbarItems.Clear();

					if (!shouldClearToolbar)
						this.ToolbarItems.Add(exportToolbarItem);

					// The intro alert shows once, because the key is saved as 1 right after.
					if (DependencyService.Get<ILocalStorage>().GetIntForKey("HAS_SEEN_HUB") != 1) {
						DisplayAlert("Likeable Hub Site", "Your mobile optimized social and referral Hub site provides one spot for your social account updates as well as generates referrals for your business.", "OK"); 
						DependencyService.Get<ILocalStorage>().SaveInt(1, "HAS_SEEN_HUB");
					}

				}
				else 
				{
					DisplayAlert ("Likeable Hub Site Not Setup", "Oops! It looks like your Likeable Hub site hasn't been set up yet. Please contact us at support@company.example to set it up.\n(Error Code: cat)", "OK");
					api = new API();
					api.GotLikeableHubUrl += GotLikeableHubLink;
					api.GetLikeableHubUrl();
				}
			}
		}

		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
			this.ToolbarItems.Clear ();
			// OnAppearing sets App.TopPage to this page, so it points here only while the page is
			// shown.
			App.TopPage = null;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			this.Title = "Hub";
			App.TopPage = this;
		}


		public void SetWebPageUrl(string url)
		{
		}

		protected override void CreateInterface()
		{
			web = new ExtendedWebView();
			web.Navigated += WebFinishedLoading;
			web.Navigating += WebStartedLoading;

			if (api == null)
				api = new API ();

			// The web view's layout height is the display height minus 90.
			AbsoluteLayout.SetLayoutBounds (web, new Rectangle (0, 0, Display.Size.Width, Display.Size.Height - 90));
			layout.Children.Add (web);

			exportToolbarItem = new ToolbarItem(string.Empty, "export_icon_new.png", 
				() => 
				{
					Device.BeginInvokeOnMainThread(async () => 
					{
						string url = web.Source.GetValue(UrlWebViewSource.UrlProperty).ToString();

						// Drops the "?" and everything after it, so the shared link carries
						// neither the app flags nor any login query.
						if (url.Contains("?"))
							url = url.Remove(url.LastIndexOf("?"));


						// The sheet's title is the trimmed URL; a null result from Cancel matches
						// no branch.
						var sheet = await this.DisplayActionSheet(url, "Cancel", null, new [] { "Create a Post", "Open in Browser", "Copy Link to Page"});

						if (sheet == "Open in Browser")
						{
							DependencyService.Get<IOpenUrl>().OpenUrlInBrowser(url);
						}
						else if (sheet == "Copy Link to Page")
						{
							DependencyService.Get<IClipboard>().Copy(url);
						}
						else if (sheet == "Create a Post")
						{
							Device.BeginInvokeOnMainThread(async () => 
							{
								var storyText = "Check out our awesome Likeable Hub mobile site "+url+". Let us know what you think!";


								// This page is popped first, then tab 0 is cast to
								// StorytellingTab, which throws if that tab has another type.
								await Navigation.PopAsync();

								var storyTab = ((StorytellingTab)tabManager.Children[0]);

								// new DateTime() passes the default value, DateTime.MinValue.
								storyTab.PrePopulateData(storyText, null, null, false, new DateTime());
								tabManager.SelectTab(0);
							});
						}
					});
				}
				, ToolbarItemOrder.Default, 0);

			configToolbarItem = new ToolbarItem(null, "wrench_icon.png", 
				() => 
				{
					this.OpenSettingsPage();
				}
				, ToolbarItemOrder.Default, 0);

			// An empty stored URL or a short-links.example one marks that a fetch is needed.
			var currentUrl = DependencyService.Get<ILocalStorage>().GetStringSecure("USERINFO_HUB_URL");
			if (string.IsNullOrEmpty(currentUrl))
				shouldFetchURL = true;
			else if(currentUrl.Contains("short-links.example")){
				MainDispatch.LogInfo("Fetching Hub URL because the saved URL is a short-links.example site.");
					shouldFetchURL = true;
			}

					Content = web;
		}

		/// <summary>
		/// The page is wrapped in a styled NavigationPage and pushed modally without awaiting, and
		/// returned so the caller can use it.
		/// </summary>
		public HubSettingsPage OpenSettingsPage()
		{
			var page = new HubSettingsPage();
			var nav = new NavigationPage(page);
			nav.BarTextColor = Color.White;
			nav.BarBackgroundColor = Color.FromHex(App.LikeableOrange);
			Navigation.PushModalAsync(nav);

			return page;
		}


		/// <summary>
		/// Handler for the API's hub URL event; all UI work is marshalled to the main thread. A
		/// null or empty value shows a network alert, "_MISSING" shows a setup alert, and any other
		/// value is loaded.
		/// </summary>
		void GotLikeableHubLink(string hubUrl)
		{
			Device.BeginInvokeOnMainThread (() => {
				if (String.IsNullOrEmpty (hubUrl)) {
					DisplayAlert ("Error Loading Likeable Hub", "Please check your network settings and try again.\n(Error Code: dog)", "OK");
				} else if (hubUrl != "_MISSING") {
					hubUrl += "?isapp=true";
					hubUrl += "&isandroid=true";

					// The hub URL is URL-encoded so its own ? and & stay inside the url parameter,
					// after api.QueryStringAuth.
					var loginRedirect = "https://hub.example/loginredirector?" + api.QueryStringAuth + "&url=" + HttpUtility.UrlEncode (hubUrl);

					loginRedirectUrl = loginRedirect;

					MainDispatch.LogInfo("Loading Hub Site Through Login Redirector to: " + hubUrl);

					web.Source = loginRedirect;

					this.ToolbarItems.Clear();

					if (!shouldClearToolbar)
						this.ToolbarItems.Add(exportToolbarItem);

					if (DependencyService.Get<ILocalStorage>().GetIntForKey("HAS_SEEN_HUB") != 1) {
						DisplayAlert("Likeable Hub Site", "Your mobile optimized social and referral Hub site provides one spot for your social account updates as well as generates referrals for your business.", "OK"); 
						DependencyService.Get<ILocalStorage>().SaveInt(1, "HAS_SEEN_HUB");
					}

				} else {
					DisplayAlert ("Likeable Hub Site Not Setup", "Oops! It looks like your Likeable Hub site hasn't been set up yet.\nPlease contact us at\nsupport@company.example\nto set it up.\n(Error Code: rhino)", "OK");
				}
			});
		}

		void WebErrorLoading (int code)
		{
			// Codes -999 and 102 are ignored, 101 offers to open the page in a browser, and any
			// other code is logged and alerted.
			if (code != -999 && code != 101 && code != 102) {
				MainDispatch.LogError("Failed to Load Likeable Hub site. Error Code: " + code);
				DisplayAlert("Error Loading Page", "Please check your network settings and try again.\n(Error Code: lighthouse)", "OK");
			} else if (code == 101) {
				var msg = "Do you want to try opening this page in your web browser?";
				var btn = "Open in Browser";

				Xamarin.Forms.Device.BeginInvokeOnMainThread (async () => {
					if(await this.DisplayAlert("We Can't Display That Page", msg, btn, "Cancel"))
						DependencyService.Get<IOpenUrl>().OpenUrlInBrowser(web.Source.GetValue (UrlWebViewSource.UrlProperty).ToString());
				});
			}
		}

		void WebStartedLoading (object sender, WebNavigatingEventArgs e)
		{
		}

		void WebFinishedLoading (object sender, WebNavigatedEventArgs e)
		{
			var url = e.Url;
			Console.WriteLine ("Page URL: " + url);

			if (url.Contains ("?")) {
				// Only the text between the first and second "?" is parsed; for example
				// ".../edit?img_upload=big_image" yields val "big_image".
				NameValueCollection query = HttpUtility.ParseQueryString(url.Split(new char[]{'?'})[1]);

				Console.WriteLine (query);

				if (query ["img_upload"] != null) {
					Console.WriteLine (query["img_upload"]);
					var val = query ["img_upload"];
					
					if (val == "small_image" || val == "big_image" || val == "background_image") {
						Xamarin.Forms.Device.BeginInvokeOnMainThread (async () => {
							var alert = await DisplayActionSheet("Upload Image", "Cancel", null, new string[]{"From Camera", "From Library"});

							// The type is recorded even if the sheet is cancelled, so it holds the
							// last requested slot.
							if(val == "small_image")
								hubImageType = HubsiteImageType.SmallImage;
							else if(val == "big_image")
								hubImageType = HubsiteImageType.LargeImage;
							else if(val == "background_image")
								hubImageType = HubsiteImageType.BackgroundImage;
							
							if(alert == "From Camera")
								DependencyService.Get<IMediaPicker>().ShowPhotoTaker();
							else if(alert == "From Library")
								DependencyService.Get<IMediaPicker>().ShowImageLibrary(true);
						});
					}
				}
			}
		}

		/// <summary>
		/// Runs only if android_temp_image.jpg exists in the documents folder; otherwise it does
		/// nothing.
		/// </summary>
		public void AddImageFromAndroidCamera()
		{
			string dest = System.IO.Path.Combine(DependencyService.Get<ILocalStorage>().PathToDocumentFolder(), "android_temp_image.jpg");

			if (System.IO.File.Exists (dest)) {
				// This local api shadows the field, so each upload has its own instance and event
				// handler.
				API api = new API ();

				var load = DependencyService.Get<IModalLoadingIndicator> ();

				load.Start ();

				// Attached before the work is queued so the result is not missed. Whatever ok is,
				// the handler deletes the temp file, ends the indicator and reloads
				// loginRedirectUrl.
				api.DidSetHubsiteData += (bool ok) => {
					System.IO.File.Delete (dest);

					Device.BeginInvokeOnMainThread (() => {
						load.End ();
						web.Source = loginRedirectUrl;
					});
				};

					// The blocking upload runs on a pool thread, and its returned URL is passed
					// with hubImageType to SetHubsiteImage.
					ThreadPool.QueueUserWorkItem (o => {
						var url = api.UploadImageSync(dest);

						Console.WriteLine(url);

						api.SetHubsiteImage(url, hubImageType);
					});
			}
		}
	}
}
