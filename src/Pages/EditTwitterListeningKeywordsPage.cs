/*
 * Lets the user list, add and remove listening keywords through an API object whose events drive
 * the page. Pressing search saves the typed text, and long-tapping a row asks for confirmation and
 * then removes that keyword. Each successful save or removal clears the search bar and refetches
 * the list. Each fetch result rebuilds the table on the main thread.
 */
using System;
using BeldaTra.Pages;
using Xamarin.Forms;
using BeldaTra.Core;
using BeldaTra.Misc;
using BeldaTra.Controls;

namespace BeldaTra.Pages
{
	public class EditTwitterListeningKeywordsPage : PerformantContentPage
	{
		AbsoluteLayout layout;
		SearchBar searchBar;
		TableView tv;
		TableRoot tableRoot;
		TableSection section;

		API api;

		public EditTwitterListeningKeywordsPage(ListeningTab parent)
		{			
			layout = new AbsoluteLayout ();

			searchBar = new SearchBar();
			searchBar.Placeholder = "Add Keyword";
			searchBar.SearchButtonPressed += EnterSearch;

			tv = new TableView ();
			tv.BackgroundColor = Color.White;
			tableRoot = new TableRoot ();
			section = new TableSection("Current Keywords");
			tableRoot.Add (section);
			tv.Root = tableRoot;


			// The search bar takes a fixed 44-unit strip at the top, and the table fills the rest
			// of the display height below it, so both bounds must change together.
			AbsoluteLayout.SetLayoutBounds (searchBar, new Rectangle (0, 0, Core.Display.Size.Width, 44));
			AbsoluteLayout.SetLayoutBounds (tv, new Rectangle (0, 44, Core.Display.Size.Width, 
				Core.Display.Size.Height-44));

			searchBar.BackgroundColor = Color.White;
			layout.Children.Add (searchBar);
			layout.Children.Add (tv);

			Content = layout;

			Title = "Keywords";

			ToolbarItems.Add (new ToolbarItem ("Close", null, () =>
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					// The parent reload runs only after the pop finishes, so it sees any keywords
					// saved or removed while this page was open.
					await Navigation.PopModalAsync();
					parent.ReloadKeywordListening();
				});			
			}));

			api = new API ();
			api.RemovedListeningKeyword += (ok) =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					if (ok)
					{
						searchBar.Text = string.Empty;
						// Success triggers a full refetch rather than a local edit; the rows are
						// redrawn only when GotListeingKeywords fires.
						api.GetListeingKeywords();
						layout.ForceLayout();
					} else {
						DisplayAlert ("Failed to Remove Keyword", "Please check your network settings and try again.\n(Error Code: padlock)", "OK");
					}
				});
			};

			api.SavedListeningKeyword += (ok) =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					if (ok)
					{
						searchBar.Text = string.Empty;
						api.GetListeingKeywords();
						layout.ForceLayout();
					} else {
						DisplayAlert ("Failed to Save Keyword", "Please check your network settings and try again.\n(Error Code: seagull)", "OK");
					}
				});
			};

			// The first fetch starts after the GotListeingKeywords handler is attached, so a
			// quick result is not missed.
			api.GotListeingKeywords += (keywords) =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					if (keywords != null)
					{
						// The same section object is cleared and refilled, then attached to a new
						// root that replaces the view's root; a null result leaves the current
						// rows as they are.
						tableRoot = new TableRoot ();
						section.Clear();

						foreach (TwitterKeyword keyword in keywords)
						{
							GestureImageCell cell = new GestureImageCell
							{
								Text = keyword.Keyword
							};
							cell.TextColor = Color.Black;
							cell.LongTap += () =>
								LongTappedCell(keyword);							
							section.Add (cell);
						}
						tableRoot.Add (section);
						tv.Root = tableRoot;
						
						layout.ForceLayout();
					} else {
						DisplayAlert ("Failed to Get Saved Listening Keywords", "Please check your network settings and try again.\n(Error Code: salmon)", "OK");
					}
				});
			};
			api.GetListeingKeywords ();
		}

		private void LongTappedCell (TwitterKeyword keyword)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				bool ok = await DisplayAlert ("Remove " + keyword.Keyword + "?", "Do you want to remove this keyword?", "Yes", "No");
				if (ok)
				{
					api.RemoveListeningKeyword (keyword);
				}
			});
		}

		void EnterSearch (object sender, EventArgs e)
		{
			// The text is sent with no checks, and the bar is cleared only after the save reports
			// success.
			api.SaveListeningKeyword (searchBar.Text);
		}
	}
}
