/*
 * An ImageCell subtype for feed rows with no behavior of its own.
 */
using Xamarin.Forms;
using BeldaTra.Misc;

namespace BeldaTra.Controls
{
	public class FeedImageCell : ImageCell
	{
		public FeedImageCell(RefreshableListView parent) {
		}
	}
}
