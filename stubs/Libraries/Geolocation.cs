// Stand-in for Xamarin.Geolocation (the Xamarin.Mobile component, which no registry serves): only
// the members the app calls. The position is the phone's GPS fix, DeviceHost.Latitude/Longitude,
// while the phone's location setting (DeviceHost.LocationEnabled) is on.
using System;
using Android.App;
using Android.Content;

namespace Xamarin.Geolocation
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) { Position = position; }
        public Position Position { get; }
    }

    public class Geolocator
    {
        public Geolocator(Context context) { }

        public double DesiredAccuracy { get; set; } = 100;
        public bool IsListening { get; private set; }
        public bool IsGeolocationAvailable => DeviceHost.LocationEnabled;
        public bool IsGeolocationEnabled => DeviceHost.LocationEnabled;

        public event EventHandler<PositionEventArgs> PositionChanged;

        /// <summary>Starts listening; the current fix arrives once on the UI thread.</summary>
        public void StartListening(int minTime, double minDistance)
        {
            if (IsListening) throw new InvalidOperationException("This Geolocator is already listening");
            IsListening = true;
            DeviceHost.Post(() =>
            {
                if (!IsListening || !DeviceHost.LocationEnabled) return;
                var position = new Position { Latitude = DeviceHost.Latitude, Longitude = DeviceHost.Longitude };
                PositionChanged?.Invoke(this, new PositionEventArgs(position));
            });
        }

        public void StopListening() { IsListening = false; }
    }
}
