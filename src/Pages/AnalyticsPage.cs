/*
 * Shows a spinner while an API call loads a list of FacebookAnalyticsData, then draws a table of
 * that list by hand inside a scrolling AbsoluteLayout. The GotFacebookAnalyticsData handler
 * removes the spinner and stores the list in analyticsData. It then adds a header row, and for
 * each item a row with the date, an optional picture, the message, and the paid and organic
 * impression counts. Each row is covered by a transparent button whose click passes the row index
 * to CellSelected, which reads analyticsData to open the detail page. A null list instead shows an
 * alert and pops the page.
 */
using System;

using Xamarin.Forms;
using BeldaTra.Interfaces;
using BeldaTra.Facebook.Analytics;
using System.Collections.Generic;
using BeldaTra.Core;
using BeldaTra.Utils;


namespace BeldaTra.Pages
{
	public class AnalyticsPage : PerformantContentPage
	{
		/// <summary>
		/// Set only when a non-null list arrives; CellSelected indexes into it with the row index
		/// captured for each button.
		/// </summary>
		List<FacebookAnalyticsData> analyticsData;
		AbsoluteLayout layout;


		public AnalyticsPage()
		{
			layout = new AbsoluteLayout{
				BackgroundColor=Color.White
			};

			this.Title = "Analytics";

			var spinner = new ActivityIndicator{
				IsRunning=true
			};

			// The 40 by 40 spinner is centred horizontally with its middle at 30 percent of the
			// screen height; on a 320-wide screen its left edge is at 140.
			AbsoluteLayout.SetLayoutBounds(spinner, new Rectangle(Display.Size.Width*0.5-20, Display.Size.Height*0.3f-20,40,40));

			this.layout.Children.Add(spinner);

			// The request is started after the GotFacebookAnalyticsData handler is attached
			// below, so a quick answer is not missed.
			var api = new API ();

			api.GotFacebookAnalyticsData += delegate (List<FacebookAnalyticsData> data) {
				if (data != null) {
					layout.Children.Remove (spinner);

					this.analyticsData = data;

					var dateLabel = new Label {
						YAlign = TextAlignment.Center,
						Font=Font.OfSize("MuseoSlab-300", NamedSize.Default),
						Text="Date"
					};

					var messageLabel = new Label {
						XAlign = TextAlignment.Center,
						YAlign = TextAlignment.Center,
						Font=Font.OfSize("MuseoSlab-300", NamedSize.Default),
						Text="Message"
					};

					var paidLabel = new Label{
						Text="Paid Looks"
					};

					var organicLabel = new Label {
						Text="Organic Looks"
					};

					// Header labels share the 44-high band at the top that the rows below start
					// after.
					AbsoluteLayout.SetLayoutBounds(dateLabel, new Rectangle(0, 0, Display.Size.Width * 0.15, 44));
					layout.Children.Add (dateLabel);

					AbsoluteLayout.SetLayoutBounds(messageLabel, new Rectangle(Display.Size.Width * 0.11, 0, Display.Size.Width * 0.3, 44));
					layout.Children.Add (messageLabel);

					AbsoluteLayout.SetLayoutBounds(paidLabel, new Rectangle(Display.Size.Width * 0.59, 0, Display.Size.Width * 0.15, 44));
					paidLabel.XAlign = TextAlignment.Center;
					paidLabel.YAlign = TextAlignment.Center;
					paidLabel.Font = Font.OfSize("MuseoSlab-300", NamedSize.Micro);
					layout.Children.Add (paidLabel);

					AbsoluteLayout.SetLayoutBounds(organicLabel, new Rectangle(Display.Size.Width * 0.75, 0, Display.Size.Width * 0.15, 44));
					organicLabel.XAlign = TextAlignment.Center;
					organicLabel.YAlign = TextAlignment.Center;
					organicLabel.Font = Font.OfSize("MuseoSlab-300", NamedSize.Micro);
					layout.Children.Add(organicLabel);

					// Height of the header band; every row is offset down by it.
					float top = 44;

					for (int i = 0; i < data.Count; i++) {
						// The loop counter is copied because a for loop shares one variable across
						// iterations; a click handler closing over i would see data.Count, one
						// past the last row, by the time it runs.
						int cellIndex = i;
						var hasImage = false;
						var statData = data [i];

						var time = new Label {
							Text = String.Format("{0}/{1}", statData.Stats.CreatedTime.Month, statData.Stats.CreatedTime.Day),
							YAlign=TextAlignment.Center,
							Font = Font.OfSize("MuseoSlab-300", NamedSize.Small)
						};

						var image = new Image ();
						// With a null or empty Picture the image gets no source, and hasImage
						// stays false so the message can take the picture's space.
						if (!String.IsNullOrEmpty(statData.Stats.Picture)) {
							image.Source = ImageSource.FromUri(new Uri (statData.Stats.Picture));
							hasImage = true;
						}

						var message = new Label {
							YAlign = TextAlignment.Center,
							LineBreakMode=LineBreakMode.TailTruncation,
							Font = Font.OfSize("MuseoSans-300", NamedSize.Micro),
							Text =statData.Stats.Message
						};

						var paidData = new Label {
							XAlign = TextAlignment.Center,
							YAlign = TextAlignment.Center
						};

						// Any exception here, such as null stats or an empty Values list, shows a
						// dash instead of a count.
						try{
							paidData.Text=statData.Stats.PostImpressionsPaidData.Values[0].Value.PrettyTruncatedNumber();
						}catch{
							paidData.Text="-";
						}

						paidData.TextColor = Color.Black;

						var organicData = new Label{
							XAlign=TextAlignment.Center,
							YAlign=TextAlignment.Center,
						};

						try{
							organicData.Text=statData.Stats.PostImpressionsOrganicData.Values[0].Value.PrettyTruncatedNumber();
						}catch{
							organicData.Text="-";
						}
						organicData.TextColor = Color.Black;

						var button = new Button {
							BorderColor = Color.FromHex ("D6D6D6"),
							BorderWidth = 1,
							BorderRadius = 1,
							BackgroundColor = Color.Transparent
						};

						button.Clicked += (object sender, EventArgs e) => {
							CellSelected (cellIndex);
						};

						float cellHeight = 50;
						// Each row's top is 60 times its index plus the 44 header, rows being 50
						// tall with a 10 gap; for example row 2 starts at 100 + 20 + 44 = 164.
						AbsoluteLayout.SetLayoutBounds (time, new Rectangle (0, cellHeight * i + 10 * i + top, Display.Size.Width * 0.15, cellHeight));
						AbsoluteLayout.SetLayoutBounds (image, new Rectangle (Display.Size.Width * 0.11, cellHeight * i + 10 * i + top, cellHeight, cellHeight));
						// With a picture, the message starts at 0.12W + 50 to clear the 50-wide
						// image; without one, it starts where the image would be and is 50 wider.
						// For W = 320 that is x 88.4 and width 96, against x 35.2 and width 146.
						if (hasImage)
							AbsoluteLayout.SetLayoutBounds (message, new Rectangle (Display.Size.Width * 0.12 + cellHeight, cellHeight * i + 10 * i + top, Display.Size.Width * 0.3, cellHeight));
						else
							AbsoluteLayout.SetLayoutBounds (message, new Rectangle (Display.Size.Width * 0.11, cellHeight * i + 10 * i + top, Display.Size.Width * 0.3 + cellHeight, cellHeight));
						AbsoluteLayout.SetLayoutBounds (paidData, new Rectangle (Display.Size.Width * 0.42 + cellHeight, cellHeight * i + 10 * i + top, Display.Size.Width * 0.15, cellHeight));
						AbsoluteLayout.SetLayoutBounds (organicData, new Rectangle (Display.Size.Width * 0.59 + cellHeight, cellHeight * i + 10 * i + top, Display.Size.Width * 0.15, cellHeight));
						// The button reaches one unit past both screen edges, 5 above the row and
						// 6 below it, so its grey borders fall in the 10-high gaps between rows.
						AbsoluteLayout.SetLayoutBounds (button, new Rectangle (-1, cellHeight * i + 10 * i + top - 5, Display.Size.Width + 2, cellHeight + 11));

						layout.Children.Add (time);
						layout.Children.Add (image);
						layout.Children.Add (message);
						layout.Children.Add (paidData);
						layout.Children.Add (organicData);
						// The button is added after the row's other views so it lies above them
						// and takes the taps, while its transparent background lets them show
						// through.
						layout.Children.Add(button);
					}
				} else {
					// The alert is awaited before PopAsync, so the page closes only after the user
					// dismisses it; both steps are posted to the main thread.
					Device.BeginInvokeOnMainThread (async () => {
						await DisplayAlert ("Failed to Load Analytics Data", "An error occured. Please check your internet settings and try again.\n(Error Code: mouse)", "OK");
						await Navigation.PopAsync ();
					});
				}
			};
			api.GetFacebookAnalyticsData ();

			var scrollView = new ScrollView {
				Content = layout
			};
			this.Content = scrollView;
		}

		/// <summary>
		/// Opens the detail page for one item; it is reached only from row buttons, which exist
		/// only after analyticsData has been set.
		/// </summary>
		void CellSelected(int index)
		{
			var page = new AnalyticsDetailPage (analyticsData [index]);
			Navigation.PushAsync (page);
		}
	}
}
