/*
 * Signatures for tap callbacks and for swipe callbacks that carry a direction.
 */
using BeldaTra.Enums;
using Xamarin.Forms;

namespace BeldaTra.Android.Renderers
{
	public delegate void InternalTapEvent();

	public delegate void InternalSwipeEvent(BeldaTra.Enums.SwipeDirection dir);


}
