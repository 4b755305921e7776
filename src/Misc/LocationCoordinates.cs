/*
 * A mutable longitude/latitude pair whose constructor takes longitude first. ToString prints both
 * with labels, for example "Longitude=2.5, Latitude=48.1".
 */
namespace BeldaTra.Misc
{
	public class LocationCoordinates
	{
		public LocationCoordinates (double longitude, double latitude)
		{
			this.Longitude = longitude;
			this.Latitude = latitude;
		}

		public double Longitude {
			set;
			get;
		}

		public double Latitude {
			set;
			get;
		}

		public override string ToString ()
		{
			return string.Format ("Longitude={0}, Latitude={1}", Longitude, Latitude);
		}
	}
}
