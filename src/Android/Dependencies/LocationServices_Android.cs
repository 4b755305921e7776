/*
 * Wraps a Xamarin.Geolocation Geolocator for the shared code. It keeps a single
 * LocationCoordinates object updated from position events and forwards every update to
 * LocationDidUpdate. The user's on/off choice is stored under "USE_GPS" in local storage. Start
 * and stop change that flag only when listening actually changes state. HasAuthorized combines the
 * stored flag with the device setting.
 */
using Android.Content;
using Android.OS;
using Xamarin.Forms;

using BeldaTra.Interfaces;
using BeldaTra.Misc;
using static BeldaTra.Analytics.Dispatch;

using Xamarin.Geolocation;

[assembly: Xamarin.Forms.Dependency(typeof(BeldaTra.Android.Dependencies.LocationServices_Android))]

namespace BeldaTra.Android.Dependencies
{
    public class LocationServices_Android : ILocationServices
    {
        private Geolocator locator;
        private LocationCoordinates curLoc;

        public LocationServices_Android()
        {
            // Requests a desired accuracy of 50 m.
            this.locator = new Geolocator(App.AndroidMainActivity) { DesiredAccuracy = 50 };
            this.locator.PositionChanged += Locator_PositionChanged;
            // The location reads (0, 0) until the first fix arrives.
            this.curLoc = new LocationCoordinates(0, 0);

            bool useGPS = DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).GetBoolForKey("USE_GPS");

            // GPS defaults to on only once. On first run both keys are false, so both are set to
            // true. After a later DisableLocationServices the keys are (false, true), and the
            // user's choice is kept.
            if (!useGPS && !DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).GetBoolForKey("USE_GPS_DEFAULT_SET"))
            {
                DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).SaveBool(true, "USE_GPS");
                DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).SaveBool(true, "USE_GPS_DEFAULT_SET");
            }
        }

        /// <summary>
        /// The same object is updated in place, so any reference returned earlier by
        /// CurrentLocation also shows the new values.
        /// </summary>
        void Locator_PositionChanged(object sender, PositionEventArgs e)
        {
            this.curLoc.Latitude = e.Position.Latitude;
            this.curLoc.Longitude = e.Position.Longitude;

            if (this.LocationDidUpdate != null)
            {
                this.LocationDidUpdate(this.curLoc);
            }

            MainDispatch.LogInfo("Updated Location: " + this.curLoc.ToString());
        }
        
        #region ILocationServices implementation
        
        public void RequestLocationServices()
        {
            if (!locator.IsListening)
            {
                // Updates are requested at least 100 ms apart and after at least 10 m of movement.
                this.locator.StartListening(100, 10);
                DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).SaveBool(true, "USE_GPS");
                MainDispatch.LogInfo("Started Location Updates");
            }
        }
        
        public void DisableLocationServices()
        {
            // The guard makes repeated disables do nothing, and the stored flag changes only when
            // listening actually stops.
            if (locator.IsListening)
            {
                this.locator.StopListening();
                DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).SaveBool(false, "USE_GPS");
                MainDispatch.LogInfo("Ended Location Updates");
            }
        }
        
        public bool LocationServicesEnabled()
        {
            // Reports whether the device can provide a location at all, which differs from whether
            // it is enabled.
            return this.locator.IsGeolocationAvailable;
        }

        public bool HasAuthorized()
        {
            // Both the device setting and the stored user choice must be on.
            return this.locator.IsGeolocationEnabled && DependencyService.Get<ILocalStorage>(DependencyFetchTarget.GlobalInstance).GetBoolForKey("USE_GPS");
        }
        
        public LocationCoordinates CurrentLocation()
        {
            return this.curLoc;
        }
        
        public event LocationDidUpdateDelegate LocationDidUpdate;
        
        #endregion
    }
}
