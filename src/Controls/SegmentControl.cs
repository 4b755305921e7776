/*
 * A horizontal, gapless row of buttons in which the selected one is filled with the tint colour;
 * each tap selects its button, redraws and raises the event.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace BeldaTra
{
	/// <summary>
	/// A row of segments, one selected at a time. Setting SelectedSegment from code only redraws;
	/// SelectedSegmentChanged is raised when the user taps a segment.
	/// </summary>
	public class SegmentControl : StackLayout
	{
		List<Button> segments = new List<Button> ();
		/// <summary>
		/// -1 selects nothing, so every segment draws white with tinted text.
		/// </summary>
		int selectedSegment = -1;
		Color tintColor = Color.Default;

		public event EventHandler<int> SelectedSegmentChanged;

		public SegmentControl ()
		{
			Orientation = StackOrientation.Horizontal;
			Spacing = 0;
		}

		public Color TintColor {
			get { return tintColor; }
			set { tintColor = value; Redraw (); }
		}

		public int SelectedSegment {
			get { return selectedSegment; }
			set { selectedSegment = value; Redraw (); }
		}

		public void AddSegment (string title, Font font, ImageSource image, double width)
		{
			var segment = new Button { Text = title, Font = font, ImageSource = image, WidthRequest = width, HorizontalOptions = LayoutOptions.FillAndExpand, BorderRadius = 0 };
			// Captured per button: the count before adding is the new segment's position.
			int index = segments.Count;
			segment.Clicked += (sender, e) => {
				// A tap on the segment already selected still raises the event.
				SelectedSegment = index;
				if (SelectedSegmentChanged != null)
					SelectedSegmentChanged (this, index);
			};
			segments.Add (segment);
			Children.Add (segment);
			Redraw ();
		}

		void Redraw ()
		{
			for (int i = 0; i < segments.Count; i++) {
				// With segment 1 of three selected, segment 1 gets the tint background and white
				// text, while 0 and 2 get the reverse.
				segments [i].BackgroundColor = i == selectedSegment ? tintColor : Color.White;
				segments [i].TextColor = i == selectedSegment ? Color.White : tintColor;
			}
		}
	}
}
