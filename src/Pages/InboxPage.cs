/*
 * Shows the user's inbox as a pull-to-refresh list and opens a detail page for a tapped message.
 * InboxPage starts a load through API in its constructor and again on each refresh. The
 * DidLoadInbox handler runs on the main thread and keeps the list in inboxData. On null it alerts
 * and pops the page; on an empty list it replaces the content with a label; otherwise it rebuilds
 * the rows. A tapped row's index is used to look up inboxData, so row order matches that list.
 * InboxMessageDetail lays out only referral messages; any other form type gets just a title.
 */
using Xamarin.Forms;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using BeldaTra.Controls;
using BeldaTra.Misc;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BeldaTra.Interfaces;
using RestSharp;
using BeldaTra.Core;
using BeldaTra.Analytics;
using System.Globalization;

namespace BeldaTra.Pages
{
	public delegate void WillSetNotificationBubbleForTabDelegate(string notification, int tabIndex);

	public class InboxPage : PerformantContentPage
	{
		private RefreshableListView listView;
		private API api;
		private List<InboxData> inboxData;

		public InboxPage()
		{
			Title = "Inbox";

			api = new API();
			api.LoadInbox ();

			listView = new RefreshableListView (null, null, "inbox_cell_id", true);
			// A single blank row is shown, with the refreshing indicator, while the first load
			// runs.
			listView.TableItems = new List<TableViewItem>{ new TableViewItem () };
			listView.IsRefreshing = true;
			Content = listView;

			listView.DidRefresh += ListView_DidRefresh;
			listView._ItemTapped += ListItemTapped;
			api.DidLoadInbox += (data) => {
				Device.BeginInvokeOnMainThread (async () => {
					// The list is stored even when null, and a null list makes later taps do
					// nothing.
					inboxData = data;

					if(data == null)
					{
						await DisplayAlert("Failed to Load Your Inbox", "Please try again later", "OK");
						await Navigation.PopAsync();
						return;
					}
					else if(data.Count == 0)
					{
						// An empty inbox replaces the whole page content with a label, so the list
						// view and its refresh gesture are no longer shown.
						var label = new Label(){Text = "Your inbox is empty!", XAlign = TextAlignment.Center, YAlign = TextAlignment.Center};
						label.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300", NamedSize.Medium));
						Content = label;
						return;
					}

					listView.IsRefreshing = false;
					var items = new List<TableViewItem>();
					foreach(var item in data)
					{
						var newItem = new TableViewItem();
						var ti = CultureInfo.CurrentCulture.TextInfo;
						// Each row title is the sender's name in title case, a line break, then
						// the email. For example, "first last" becomes "First Last".
						newItem.Title = string.Format("{0}\n{1}", ti.ToTitleCase(item.Name), item.Email);
						// The detail line uses the full date/time pattern "f" of the current
						// culture.
						newItem.Detail = item.SubmitDate.ToString("f");
						// Unread messages get a bubble image; read ones get no image.
						if(!item.HasRead)
							newItem.LocalImageName = "unread_bubble.png";
						items.Add(newItem);
					}

					listView.Reload(items);
					// After each reload the list jumps to the top without animation.
					listView.ScrollTo(listView.TableItems[0], ScrollToPosition.Start, false);
				});
			};
		}

		void ListItemTapped (int atIndex)
		{
			// Until the first load completes, inboxData is null and taps are ignored. After that,
			// the tapped row index maps directly into inboxData.
			if (inboxData != null) 
			{
				var item = inboxData[atIndex];
				var detailPage = new InboxMessageDetail(item);
				Navigation.PushAsync(detailPage);
			}
		}

		void ListView_DidRefresh ()
		{
			api.LoadInbox ();
			// The DidLoadInbox handler turns the indicator off again when rows arrive.
			listView.IsRefreshing = true;
		}
	}

	public class InboxMessageDetail : ContentPage
	{
		public InboxMessageDetail (InboxData data)
		{
			// The page title is the form type in title case, so "referral" becomes "Referral".
			Title = CultureInfo.CurrentCulture.TextInfo.ToTitleCase (data.FormType);

			// Only the exact lowercase type "referral" gets content; any other type leaves the
			// page empty.
			if (data.FormType == "referral") {
				var root = new AbsoluteLayout ();
				var image = new Image ();
				image.Source = ImageSource.FromFile("refer_icon.png");
				// The image spans the full display width and the top 30% of its height, in
				// absolute units.
				root.Children.Add(image, new Rectangle(0, 0, 
					Display.Size.Width, Display.Size.Height * 0.30), AbsoluteLayoutFlags.None);

				var nameEmail = new Label();
				nameEmail.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300", NamedSize.Small));
				nameEmail.XAlign = TextAlignment.Start;
				nameEmail.Text = string.Format("{0}\n{1}", 
					CultureInfo.CurrentCulture.TextInfo.ToTitleCase(data.Name), data.Email);
				var refNameRefEmail = new Label();
				refNameRefEmail.SetValue(Label.FontProperty, Font.OfSize("MuseoSans-300", NamedSize.Small));
				refNameRefEmail.XAlign = TextAlignment.End;
				refNameRefEmail.Text = string.Format("{0}\n{1}", 
					CultureInfo.CurrentCulture.TextInfo.ToTitleCase(data.ReferName), data.ReferEmail);
				// Two half-width labels sit under the image. The sender is at the left with a
				// 3-unit inset. The referred person is right-aligned, ending 3 units from the
				// right edge; for example, with width 400 this label starts at x=197.
				root.Children.Add(nameEmail, new Rectangle(3, Display.Size.Height * 0.30, Display.Size.Width * 0.50, 100), AbsoluteLayoutFlags.None);
				root.Children.Add(refNameRefEmail, new Rectangle(Display.Size.Width - (Display.Size.Width * 0.50) - 3, Display.Size.Height * 0.30, Display.Size.Width * 0.50, 100), AbsoluteLayoutFlags.None);

				Content = new ScrollView{ Content = root };
			}
		}
	}
}

namespace BeldaTra.Misc
{
	/// <summary>
	/// A plain data holder for one inbox message. All its properties are public get/set, so a
	/// caller or deserializer can fill them.
	/// </summary>
	public class InboxData
	{
		public InboxData ()
		{
		}

		public long Id { get; set; }
		public long BrandId { get; set; }
		public long PromoId { get; set; }
		public string Message { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string ReferName { get; set; }
		public string ReferEmail { get; set; }
		public DateTime SubmitDate { get; set; }
		public string FormType { get; set; }
		public string Content { get; set; }
		public DateTime Date { get; set; }
		public bool HasRead { get; set; }
	}
}
