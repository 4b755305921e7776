/*
 * Callback signatures for list and scroll behaviour: item taps by index, scroll offset with
 * content size, refresh triggers, turning scrolling on or off, and a layout rectangle with two
 * flags comparing it to its container.
 */
using Xamarin.Forms;

using BeldaTra.Misc;
using System.Runtime.CompilerServices;
using BeldaTra.Core;

namespace BeldaTra.Controls
{
	public delegate void ItemTappedDelegate(int atIndex);

	public delegate void DidScrollDelegate(Point offset, Size contentSize);

	public delegate void ForceRefreshDelegate();

	public delegate void EndRefreshDelegate();

	public delegate void PullRefreshDelegate();

	public delegate void SetScrollDelegate(bool e);

	public delegate void LayoutDelegate(Rectangle layout, bool largerThanContainer, bool smallerThanContainer);
}
