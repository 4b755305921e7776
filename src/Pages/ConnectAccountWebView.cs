/*
 * A modal web page for linking an account. It dims the screen with a spinner while each page loads
 * and checks the address of every finished navigation. When the lowercased address contains the
 * settings path, it clears cookies, raises Connected at most once and pops the modal. Any other
 * address just removes the spinner. Cancel also pops the modal and clears cookies.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Analytics;
using BeldaTra.Core;

namespace BeldaTra.Pages
{
	public class ConnectAccountWebView : NewsItemWebView
	{
		private ActivityIndicator loadingSpinner;
		private BoxView loadingBackground;
		private bool hasConnected = false;

		public ConnectAccountWebView (string url) : base (url, string.Empty, string.Empty)
		{
			// Starts from an empty toolbar, so Cancel, added in CreateInterface, is its only item.
			this.ToolbarItems.Clear ();
		}

		public event ConnectedAccountSuccessfully Connected;

		protected override void CreateInterface ()
		{
			base.CreateInterface ();

			this.ToolbarItems.Add(new ToolbarItem ("Cancel", null, () => {
				Navigation.PopModalAsync();
				web.ClearCookies();
			}, ToolbarItemOrder.Default, 0));

			// The handlers are attached after base.CreateInterface, which must have created the
			// web view by then.
			web.Navigated += WebViewFinishedLoading;
			web.Navigating += WebViewStartedLoading;
		}

		private void WebViewStartedLoading (object sender, WebNavigatingEventArgs e)
		{
			Dispatch.MainDispatch.LogInfo ("Web View Started Loading Page...");

			// The spinner and backdrop are built once and centred on the display. On a 320-wide
			// screen the 50-unit spinner's left edge is at 135 and the 100-unit backdrop's at 110.
			if (loadingSpinner == null)
			{
                loadingSpinner = new ActivityIndicator { 
                    Color = Color.White,
                    Scale = 1.25d
                };

				loadingBackground = new BoxView {
					Color = Color.Black,
					Opacity = 0.7f
				};

				AbsoluteLayout.SetLayoutBounds (loadingSpinner, new Rectangle(Display.Size.Width / 2 - 25, Display.Size.Height / 2 - 25, 50, 50));
				AbsoluteLayout.SetLayoutBounds (loadingBackground, new Rectangle(Display.Size.Width / 2 - 50, Display.Size.Height / 2 - 50, 100, 100));
			}

			loadingSpinner.IsRunning = true;

			mainLayout.Children.Add (loadingBackground);
			mainLayout.Children.Add (loadingSpinner);
		}

		private void WebViewFinishedLoading (object sender, WebNavigatedEventArgs e)
		{
			var url = web.PageUrl().ToLower();

			Dispatch.MainDispatch.LogInfo ("Web View Loaded Url: " + url);

			if (url.Contains ("socialdashboard.example/settings"))
			{
				// hasConnected keeps a second visit to the settings address from raising Connected
				// again, but every such visit still pops the modal.
				if (this.Connected != null && !hasConnected)
				{
					web.ClearCookies();
					this.Connected.Invoke ();

					hasConnected = true;
				}

				Navigation.PopModalAsync();
			}
			else
			{
				if (loadingSpinner != null)
				{
					mainLayout.Children.Remove (loadingBackground);
					mainLayout.Children.Remove (loadingSpinner);
				}
			}
		}
	}
}
