/*
 * Four swipe directions plus Null, numbered 0 through 4.
 */
using System.Runtime.CompilerServices;

namespace BeldaTra.Enums
{
	public enum SwipeDirection { Left = 0, Right = 1, Up = 2, Down = 3, Null = 4 }
}
