/*
 * A RefreshableListView that is filled once, at construction, from a list of feed items.
 */
using Xamarin.Forms;
using System.Collections.Generic;
using BeldaTra.Misc;
using BeldaTra.Utils;

namespace BeldaTra.Controls {
	public class FeedListView : RefreshableListView {
		public FeedListView(List<FeedItem> content) : base(null, null, "_id_", false){
			Reload(Utilities.FeedItemsListToTableViewItemList(content));
		}
	}
}
