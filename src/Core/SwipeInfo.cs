/*
 * Pairs a swipe direction with the point where it happened. The constructor sets both, and either
 * can be changed later.
 */
using Xamarin.Forms;
using BeldaTra.Enums;
using SwipeDirection = BeldaTra.Enums.SwipeDirection;

namespace BeldaTra.Core
{
	public class SwipeInfo
	{
		public SwipeInfo (SwipeDirection dir, Point p)
		{
			Direction = dir;
			Location = p;
		}

		public SwipeDirection Direction { get; set; }

		public Point Location { get; set; }
	}
}
