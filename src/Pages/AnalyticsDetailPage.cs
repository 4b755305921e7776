/*
 * Shows one Facebook post's analytics on a white AbsoluteLayout: the date, the picture and
 * message, paid and organic impression counts, like, comment and share counts, and then a table of
 * the post's other non-zero metrics. One constructor fetches the data by post id through an API
 * event, and the other takes loaded data. Both paths end in CreateUI, which sets selectedItem
 * before CreateOtherDataTable reads it. All positions are fractions of Display.Size, and the table
 * starts one screen height down, so the layout is wrapped in a ScrollView.
 */
using System;
using Xamarin.Forms;
using BeldaTra.Facebook.Analytics;
using BeldaTra.Utils;
using BeldaTra.Core;
using static BeldaTra.Analytics.Dispatch;

namespace BeldaTra.Pages
{
	public class AnalyticsDetailPage : PerformantContentPage
	{
		/// <summary>
		/// Receives every view; placement comes only from the SetLayoutBounds rectangles.
		/// </summary>
		AbsoluteLayout layout;

		/// <summary>
		/// Assigned by CreateUI and then read by CreateOtherDataTable.
		/// </summary>
		FacebookAnalyticsData selectedItem;

		/// <summary>
		/// The page has no Content until the fetch answers, because CreateUI runs only inside the
		/// handler.
		/// </summary>
		public AnalyticsDetailPage (string postId, int likeCount)
		{
			layout = new AbsoluteLayout ();
			layout.BackgroundColor = Color.White;
			Title = "Details";



			var api = new API ();
			// The handler is attached before the request is started, so no response is missed.
			// The count passed in overrides the fetched like count.
			api.GotSingleFacebookAnalyticsItem += (data) => {
				// A null result shows an alert and pops this page off the navigation stack instead
				// of building the UI.
				if(data != null)
				{
					data.Stats.NumberOfLikes = likeCount;
					CreateUI (data);
				}
				else
				{
					MainDispatch.LogError ("Facebook Analytics Item is Null");
					// DisplayAlert and PopAsync are UI operations, so they are queued onto the
					// main thread, and the pop waits for the alert to be dismissed.
					Device.BeginInvokeOnMainThread(async () => 
						{
							await DisplayAlert("Error Loading Analytics","Please check your network settings and try again later.\n(Error Code: cocoa)","OK");
							await Navigation.PopAsync();
						});
				}
			};
			api.GetSingleFacebookAnalytics (postId);
		}
			
		/// <summary>
		/// Builds the UI at once from data the caller already has; no request is made.
		/// </summary>
		public AnalyticsDetailPage(FacebookAnalyticsData item)
		{
			layout = new AbsoluteLayout ();
			layout.BackgroundColor = Color.White;
			selectedItem = item;
			Title = "Details";

			CreateUI (item);
		}


		private void CreateUI(FacebookAnalyticsData item)
		{
			// Needed on the fetch path, where the constructor never assigned the field.
			selectedItem = item;

			// `new Uri` throws on a malformed non-empty value.
			if(!string.IsNullOrEmpty(selectedItem.Stats.Picture))
			{
				var picture = new Xamarin.Forms.Image();
				picture.Source = ImageSource.FromUri(new Uri(selectedItem.Stats.Picture));
				// Square thumbnail 30% of screen width, at 2.5% from the left and 10% down. A
				// 400-wide screen gives x = 10 and a 120×120 image.
				AbsoluteLayout.SetLayoutBounds (picture, new Rectangle(Display.Size.Width*0.025, Display.Size.Height*0.10, Display.Size.Width*0.3, Display.Size.Width*0.3));
				layout.Children.Add(picture);
			}

			var message = new Label();
			message.Text = selectedItem.Stats.Message;
			message.Font = Font.OfSize("MuseoSlab-300", NamedSize.Small);

			// With a picture the message starts at 40% and is 57.5% wide, beside the thumbnail;
			// without one it starts at 2.5% and is 97.5% wide. The height is always 30% of width,
			// matching the thumbnail.
			if(!string.IsNullOrEmpty(selectedItem.Stats.Picture))
			{
				AbsoluteLayout.SetLayoutBounds (message, new Rectangle(Display.Size.Width*0.4, Display.Size.Height*0.10, Display.Size.Width*0.575,Display.Size.Width*0.3));
			}
			else
			{
				AbsoluteLayout.SetLayoutBounds (message, new Rectangle(Display.Size.Width*0.025, Display.Size.Height*0.10, Display.Size.Width*0.975,Display.Size.Width*0.3));
			}

			layout.Children.Add(message);

			//this is the date
			var date = new Label();
			// "f" is the full date with short time in the current culture.
			date.Text = selectedItem.Stats.CreatedTime.ToString("f");
			date.Font = Font.OfSize("MuseoSans-100", NamedSize.Medium);
			date.YAlign = TextAlignment.Center;
			// Fills the top 10% strip, less a 5-unit margin on each side.
			AbsoluteLayout.SetLayoutBounds (date, new Rectangle(5, 5, Display.Size.Width-10, Display.Size.Height*0.10-10));
			layout.Children.Add(date);

			//fans
			var fansIcon = new Xamarin.Forms.Image();
			fansIcon.Source = ImageSource.FromFile("analytic_like.png");
			// The three icons share a row at 60% of height. With width 400 and icon size 100, the
			// like icon sits at x = 10, the comment icon is centred at 200 − 50 = 150, and the
			// share icon ends at 92.5%: 370 − 100 = 270.
			AbsoluteLayout.SetLayoutBounds (fansIcon, new Rectangle(Display.Size.Width*0.025, Display.Size.Height*0.6, Display.Size.Width*0.25,Display.Size.Width*0.25));
			layout.Children.Add(fansIcon);

			var commentsIcon = new Xamarin.Forms.Image();
			commentsIcon.Source = ImageSource.FromFile("analytic_comment.png");
			AbsoluteLayout.SetLayoutBounds (commentsIcon, new Rectangle(Display.Size.Width*0.5 - ((Display.Size.Width*0.25)/2), Display.Size.Height*0.6, Display.Size.Width*0.25,Display.Size.Width*0.25));
			layout.Children.Add(commentsIcon);

			var sharesIcon = new Xamarin.Forms.Image();
			sharesIcon.Source = ImageSource.FromFile("analytic_share.png");
			AbsoluteLayout.SetLayoutBounds (sharesIcon, new Rectangle((Display.Size.Width*0.925) - (Display.Size.Width*0.25), Display.Size.Height*0.6, Display.Size.Width*0.25,Display.Size.Width*0.25));
			layout.Children.Add(sharesIcon);

			var fansLabel = new Label();
			fansLabel.Font = Font.OfSize("MuseoSlab-500", NamedSize.Medium);
			fansLabel.YAlign = TextAlignment.Center;
			fansLabel.XAlign = TextAlignment.Center;
			fansLabel.Text = selectedItem.Stats.NumberOfLikes.PrettyTruncatedNumber();
			// The singular is used only for exactly 1, so 0 reads "Likes".
			if(selectedItem.Stats.NumberOfLikes == 1)
				fansLabel.Text += "\nLike";
			else 
				fansLabel.Text += "\nLikes";
			AbsoluteLayout.SetLayoutBounds (fansLabel, new Rectangle(0, Display.Size.Height*0.75, Display.Size.Width*0.275, Display.Size.Height*0.10));
			layout.Children.Add(fansLabel);

			var commentsLabel = new Label();
			commentsLabel.Font = Font.OfSize("MuseoSlab-500", NamedSize.Medium);
			commentsLabel.YAlign = TextAlignment.Center;
			commentsLabel.XAlign = TextAlignment.Center;
			commentsLabel.Text = selectedItem.Stats.NumberOfComments.PrettyTruncatedNumber();
			if(selectedItem.Stats.NumberOfComments == 1)
				commentsLabel.Text += "\nComment";
			else 
				commentsLabel.Text += "\nComments";
			// This label is 30% wide, unlike the 25% icon above it, and is centred on the screen.
			AbsoluteLayout.SetLayoutBounds (commentsLabel, new Rectangle((Display.Size.Width*0.5) - ((Display.Size.Width*0.3)/2), Display.Size.Height*0.75, Display.Size.Width*0.3, Display.Size.Height*0.10));
			layout.Children.Add(commentsLabel);

			var sharesLabel = new Label();
			sharesLabel.Font = Font.OfSize("MuseoSlab-500", NamedSize.Medium);
			sharesLabel.YAlign = TextAlignment.Center;
			sharesLabel.XAlign = TextAlignment.Center;
			sharesLabel.Text = selectedItem.Stats.NumberOfShares.PrettyTruncatedNumber();
			if(selectedItem.Stats.NumberOfShares == 1)
				sharesLabel.Text += "\nShare";
			else 
				sharesLabel.Text += "\nShares";
			AbsoluteLayout.SetLayoutBounds (sharesLabel, new Rectangle((Display.Size.Width*0.925) - (Display.Size.Width*0.25), Display.Size.Height*0.75, Display.Size.Width*0.25, Display.Size.Height*0.10));
			layout.Children.Add(sharesLabel);

			var paidIcon = new Xamarin.Forms.Image();
			paidIcon.Source = ImageSource.FromFile("paid_reach.png");
			AbsoluteLayout.SetLayoutBounds (paidIcon, new Rectangle((Display.Size.Width*0.3) - ((Display.Size.Width*0.25)/2), Display.Size.Height*0.30, Display.Size.Width*0.25,Display.Size.Width*0.25));
			layout.Children.Add(paidIcon);

			var paidLabel = new Label();
			paidLabel.Font = Font.OfSize("MuseoSlab-500", NamedSize.Medium);
			paidLabel.YAlign = TextAlignment.Center;
			paidLabel.XAlign = TextAlignment.Center;
			// Any exception here, such as missing data or an empty Values list, falls through to a
			// "-" placeholder with the plural caption.
			try
			{
				paidLabel.Text = selectedItem.Stats.PostImpressionsPaidData.Values[0].Value.PrettyTruncatedNumber();
				if(selectedItem.Stats.PostImpressionsPaidData.Values[0].Value == 1)
					paidLabel.Text += "\nPaid Look";
				else 
					paidLabel.Text += "\nPaid Looks";
			}
			catch
			{
				paidLabel.Text = "-";
				paidLabel.Text += "\nPaid Looks";
			}
			// Centred under the paid icon on the 30% width line; the organic pair mirrors this on
			// the 70% line.
			AbsoluteLayout.SetLayoutBounds (paidLabel, new Rectangle((Display.Size.Width*0.3) - ((Display.Size.Width*0.25)/2), Display.Size.Height*0.40, Display.Size.Width*0.25, Display.Size.Height*0.20));
			layout.Children.Add(paidLabel);

			var organicLabel = new Label();
			organicLabel.Font = Font.OfSize("MuseoSlab-500", NamedSize.Medium);
			organicLabel.YAlign = TextAlignment.Center;
			organicLabel.XAlign = TextAlignment.Center;
			try
			{
				organicLabel.Text = selectedItem.Stats.PostImpressionsOrganicData.Values[0].Value.PrettyTruncatedNumber();
				if(selectedItem.Stats.PostImpressionsOrganicData.Values[0].Value == 1)
					organicLabel.Text += "\nOrganic Look";
				else 
					organicLabel.Text += "\nOrganic Looks";
			}
			catch
			{
				organicLabel.Text = "-";
				organicLabel.Text += "\nOrganic Looks";
			}
			AbsoluteLayout.SetLayoutBounds (organicLabel, new Rectangle((Display.Size.Width*0.7) - ((Display.Size.Width*0.25)/2), Display.Size.Height*0.40, Display.Size.Width*0.25, Display.Size.Height*0.20));
			layout.Children.Add(organicLabel);


			var organicIcon = new Xamarin.Forms.Image();
			organicIcon.Source = ImageSource.FromFile("organic_reach.png");
			AbsoluteLayout.SetLayoutBounds (organicIcon, new Rectangle((Display.Size.Width*0.7) - ((Display.Size.Width*0.25)/2), Display.Size.Height*0.30, Display.Size.Width*0.25,Display.Size.Width*0.25));
			layout.Children.Add(organicIcon);

			// Must follow the assignment of selectedItem, which it reads for the rows.
			CreateOtherDataTable();
			layout.BackgroundColor = Color.White;

			// The scroll view lets the table rows, which begin one full screen height down, be
			// reached.
			Content = new ScrollView{Content = layout};
		}

		void CreateOtherDataTable()
		{
			// Counts only the rows actually drawn, so skipped cells leave no gaps.
			int row = 0;
			foreach (var cell in selectedItem.Stats.GetAllDataObjects())
			{
				// Null and zero-valued metrics are skipped. The paid and organic types are
				// excluded because the upper section shows them; the check compares exact types.
				if(cell!=null  && cell.GetValue() != 0)
					if(cell.GetType() != typeof(PostImpressionsPaid) && cell.GetType() != typeof(PostImpressionsOrganic))
					{
						var nameLabel = new Label();
						nameLabel.YAlign = TextAlignment.Center;
						nameLabel.Text = cell.Title.Replace("Lifetime ", string.Empty);
						nameLabel.Font = Font.OfSize("MuseoSans-300", NamedSize.Small);
						// Each row is 44 high at y = row × 44 + screen height. With height 600,
						// row 2 sits at 688.
						AbsoluteLayout.SetLayoutBounds (nameLabel, new Rectangle(5, row*44+Display.Size.Height*1, Display.Size.Width*0.6, 44));
						layout.Children.Add(nameLabel);

						var valueLabel = new Label();
						valueLabel.Text = cell.GetValue().ToString();
						valueLabel.YAlign = TextAlignment.Center;
						valueLabel.XAlign = TextAlignment.End;
						valueLabel.Font = Font.OfSize("MuseoSlab-500", NamedSize.Medium);
						AbsoluteLayout.SetLayoutBounds (valueLabel, new Rectangle(Display.Size.Width*0.6, row*44+Display.Size.Height*1, Display.Size.Width*0.4-5, 44));
						layout.Children.Add(valueLabel);

						// The button only draws the row's grey border. It is added after the
						// labels, so it is stacked over them.
						var buttonContainer = new Xamarin.Forms.Button();
						buttonContainer.BorderColor = Color.FromHex("D6D6D6");
						buttonContainer.BorderWidth = 1;
						buttonContainer.BorderRadius = 0;
						buttonContainer.BackgroundColor = Color.Transparent;

						// The x of −1 with width +1 pushes the left border off-screen. The height
						// of 45 over a 44 step overlaps each row by one unit, so adjacent rows
						// share a border line.
						AbsoluteLayout.SetLayoutBounds (buttonContainer, new Rectangle(-1, row*44+Display.Size.Height*1, Display.Size.Width+1, 45));
						layout.Children.Add(buttonContainer);
						row++;
					}
			}
		}
	}
}
