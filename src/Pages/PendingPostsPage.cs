/*
 * Lists the queued posts and retries failed ones each time the page appears. The first appearance
 * loads items from the shared PendingPostsManager, shows a placeholder label when there are none,
 * and subscribes RefreshPosts to the manager's refresh event. Every appearance then calls
 * TrySubmitErrorPosts, which retries on its own thread. A successful upload or a deletion raises
 * the event, and RefreshPosts reloads the list.
 */
using Xamarin.Forms;
using BeldaTra.Controls;
using BeldaTra.Core;
using BeldaTra.Interfaces;

namespace BeldaTra.Pages
{
	/// <summary>
	/// Page that displays the pending Listening Posts.
	/// </summary>
	public class PendingPostsPage : PerformantContentPage
	{
		private RefreshableListView listView;
		private bool init = false;

		public PendingPostsPage ()
		{
			Title = "Pending";

			listView = new RefreshableListView (null, null, "pending_post_cell_id", false);

			Content = listView;
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			// init limits the subscription to one; without it each appearance would add another
			// RefreshPosts handler.
			if(!init)
			{
				init = true;

				var items = PendingPostsManager.MainManager.GetPendingPosts ();

				// GetPendingPosts returns null when the folder is missing and an empty list when
				// it holds no posts, and both cases show the label.
				if (items != null && items.Count > 0)
				{
					listView.Reload (items);
				} else {
					var noItems = new Label {
						Text = "You currently don't have any Pending Posts.\nPosts that are being uploaded will appear here.",
						XAlign = TextAlignment.Center,
						YAlign = TextAlignment.Center
					};
					noItems.SetValue (Label.FontProperty, Font.OfSize ("MuseoSlab-300", NamedSize.Default));
					// With no posts the list is replaced by this label; a later refresh puts the
					// list back.
					Content = noItems;
				}
				PendingPostsManager.MainManager.ShouldRefreshPendingPosts += RefreshPosts;
			}
			PendingPostsManager.MainManager.TrySubmitErrorPosts ();
		}

		private void RefreshPosts()
		{
			// The event can be raised from a background thread, so the UI changes run on the main
			// thread.
			Device.BeginInvokeOnMainThread (() => {
				Content = listView;
				listView.ForceRefresh ();
				var items = PendingPostsManager.MainManager.GetPendingPosts ();
				listView.Reload (items);
				listView.EndRefreshing ();
			});
		}
	}
}
