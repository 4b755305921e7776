/*
 * Two view kinds, Root as 0 and Scroll as 1.
 */
namespace BeldaTra.Enums
{
	public enum ViewType { Root = 0, Scroll = 1 }
}
