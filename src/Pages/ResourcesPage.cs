/*
 * Lists resources from a JSON array as a pull-to-refresh list and opens each one in an image
 * viewer or a web view. The opened page gets a shared export button. The DidLoadResources handler
 * runs on the main thread. On null it alerts and pops the page; on an empty array it shows a
 * label; otherwise it builds rows from title, description and thumbnailurl. A tap records the
 * item's content URL in selectedUrl before the export button is added, and the export actions read
 * that field.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using BeldaTra.Controls;
using System.Linq;
using BeldaTra.Misc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BeldaTra.Interfaces;
using BeldaTra.Core;
using BeldaTra.Analytics;

namespace BeldaTra.Pages
{
	public class ResourcesPage : PerformantContentPage
	{
		private RefreshableListView listView;
		private API api;
		private JArray resourcesData;
		private ToolbarItem exportToolbarItem;
		private string selectedUrl;
		/// <summary>
		/// The export action uses this to reach the first tab and switch to it.
		/// </summary>
		TabPageManager tabManager;

		public ResourcesPage(TabPageManager tabManager)
		{
			this.tabManager = tabManager;

			Title = "Resources";

			api = new API();
			api.LoadResourcesPage ();

			listView = new RefreshableListView (null, null, "inbox_cell_id", true);
			listView.TableItems = new List<TableViewItem>{ new TableViewItem () };
			listView.IsRefreshing = true;
			Content = listView;

			listView.DidRefresh += ListView_DidRefresh;
			listView._ItemTapped += ListItemTapped;
			api.DidLoadResources += (data) => {
				Device.BeginInvokeOnMainThread (async () => {
					resourcesData = data;

					if(data == null)
					{
						await DisplayAlert("Failed to Load Resources", "Please try again later", "OK");
						await Navigation.PopAsync();
						return;
					}
					else if(data.Count == 0)
					{
						var label = new Label(){Text = "No resources available right now.", XAlign = TextAlignment.Center, YAlign = TextAlignment.Center};
						label.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300", NamedSize.Medium));
						Content = label;
						return;
					}

					listView.IsRefreshing = false;
					var items = new List<TableViewItem>();
					foreach(var item in data)
					{
						var newItem = new TableViewItem();
						// Each JSON item needs title, description and thumbnailurl. A missing key
						// makes the indexer return null, and the ToString call then throws.
						newItem.Title = item["title"].ToString();
						newItem.Detail = item["description"].ToString();
						newItem.ImageUrl = item["thumbnailurl"].ToString();
						items.Add(newItem);
					}

					listView.Reload(items);
					listView.ScrollTo(listView.TableItems[0], ScrollToPosition.Start, false);
				});
			};

			// One toolbar item is created here and reused, added to each page opened from the
			// list.
			exportToolbarItem = new ToolbarItem (
				string.Empty, "export_icon_new.png", () => {
					Device.BeginInvokeOnMainThread (async () => {
						var url = selectedUrl;
						// Any query string is dropped from the URL that is shown and shared; for
						// example, "a/b.jpg?w=1" becomes "a/b.jpg".
						if(selectedUrl.Contains("?"))
							url = url.Remove(url.LastIndexOf("?"));

						var options = new string[] { "Create a Post",  "Open in Browser", "Copy Link to Page" }; 
						var action = await DisplayActionSheet (url, "Cancel", null, options);

						// The choice is matched by comparing its text to the array. Cancel or
						// dismissing matches no option and does nothing.
						if(action == options[1])
							DependencyService.Get<IOpenUrl>().OpenUrlInBrowser(url);
						else if(action == options[2])
							DependencyService.Get<IClipboard>().Copy(url);
						else if(action == options[0])
						{
							Device.BeginInvokeOnMainThread (async () => {
							// The viewer page is popped first. Then the first tab, cast to
							// StorytellingTab, is pre-filled with the URL and selected.
							await Navigation.PopAsync();

							var page = (StorytellingTab)tabManager.Children[0];
							page.PrePopulateData(url, null, null, false);
							tabManager.SelectTab(0);
							});
						}
					});
				});
		}

		void ListItemTapped (int atIndex)
		{
			if (resourcesData != null) 
			{
				var item = (JObject)resourcesData[atIndex];
				var url = item["contenturl"].ToString();

				// Everything from the last dot onward is treated as the extension and lowercased;
				// for example, ".../photo.JPG" gives ".jpg". Because Contains is used, ".jpg?x=1"
				// still counts as an image. A URL with no dot gives LastIndexOf -1, which makes
				// Remove throw.
				var possibleExtension = url.Remove(0, url.LastIndexOf ('.')).ToLower ();
				if (possibleExtension.Contains ("png") || possibleExtension.Contains ("jpg") || 
					possibleExtension.Contains ("jpeg") || possibleExtension.Contains ("gif")) {
					var imageSource = ImageSource.FromUri (new Uri (url));
					var imageViewer = new PostImageViewer (imageSource, false, string.Empty, true);
					Navigation.PushAsync (imageViewer);
					// selectedUrl is set before the toolbar item is added, so the export action
					// reads this item's URL.
					selectedUrl = url;
					imageViewer.ToolbarItems.Add (exportToolbarItem);
				} 
				else {
					var detailPage = new NewsItemWebView (url, item ["title"].ToString (), item ["thumbnailurl"].ToString ());
					// The web view's own post button is hidden, and posting goes through the
					// export toolbar item instead.
					detailPage.ShowPostButton = false;
					Navigation.PushAsync (detailPage);
					selectedUrl = url;
					detailPage.ToolbarItems.Add (exportToolbarItem);
				}
			}
		}
			
		void ListView_DidRefresh ()
		{
			api.LoadResourcesPage ();
			listView.IsRefreshing = true;
		}
	}
}
