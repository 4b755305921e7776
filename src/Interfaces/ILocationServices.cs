/*
 * Location contract that requests location services, checks whether they are enabled and
 * authorised, disables them, reads current coordinates, and raises LocationDidUpdate with new
 * coordinates.
 */
using Xamarin.Forms;
using BeldaTra.Misc;
using System.Runtime.CompilerServices;

namespace BeldaTra.Interfaces
{
	/// <summary>
	/// These authorisation callbacks carry an allowed flag or, on failure, no argument.
	/// </summary>
	public delegate void LocationAuthorizationChangedDelegate(bool allowed);

	public delegate void LocationAuthorizationFailedDelegate();

	public delegate void LocationDidUpdateDelegate(LocationCoordinates coords);

	public interface ILocationServices
	{
		event LocationDidUpdateDelegate LocationDidUpdate;

		void RequestLocationServices();

		bool LocationServicesEnabled();

		bool HasAuthorized();

		void DisableLocationServices();

		LocationCoordinates CurrentLocation();
	}
}
