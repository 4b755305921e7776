/*
 * Swipe callback signatures: one for a change of allowed direction, and two for horizontal or
 * vertical swipes that report their sender and a SwipeInfo.
 */
using System.Runtime.CompilerServices;
using BeldaTra.Core;
using BeldaTra.Enums;

namespace BeldaTra.Controls
{
	public delegate void WillChangeAllowedDirectionDelegate(SwipeDirection dir);

	public delegate void DidSwipeHorizontallyDelegate(object sender, SwipeInfo info);

	public delegate void DidSwipeVerticallyDelegate(object sender, SwipeInfo info);
}
