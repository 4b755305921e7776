/*
 * Hubsite image kinds, with Null as its own member valued 3.
 */
namespace BeldaTra.Enums
{
	public enum HubsiteImageType { SmallImage = 0, LargeImage = 1, BackgroundImage = 2, Null = 3 }

}
