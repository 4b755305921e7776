/*
 * A developer page with a single table row that, when tapped, pushes a DispatchViewer showing the
 * log.
 */
using System;
using Xamarin.Forms;

namespace BeldaTra.Pages
{
	public class DeveloperPanel : PerformantContentPage
	{
		public DeveloperPanel()
		{
			Title = "Dev";

			// Content is set in the constructor, so PerformantContentPage keeps it when the page
			// disappears.
			logCell = new TextCell ();
			logCell.Text = "View Dispatch Log";
			logCell.Tapped += this.ViewLogTapped;

			Content = new TableView()
			{
				BackgroundColor = Color.White,
				Intent = TableIntent.Form,
				Root = new TableRoot()
				{
					new TableSection()
					{
						logCell
					}
				}
			};
		}

		private void ViewLogTapped(object sender, EventArgs e)
		{
			var dispatch = new BeldaTra.Pages.DispatchViewer();
			this.Navigation.PushAsync (dispatch);
		}

		private TextCell logCell;
	}
}
