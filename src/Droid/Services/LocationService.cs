using System;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;

namespace ES4HV.Droid.Services
{
    /// <summary>
    /// Started and bound by GpsService; asks the location manager for GPS updates and raises
    /// LocationChanged for each until Stop.
    /// </summary>
    [Service]
    public class LocationService : Service, ILocationListener
    {
        public event EventHandler<LocationChangedEventArgs> LocationChanged = (sender, e) => { };

        private LocationManager locationManager;

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            locationManager = (LocationManager)GetSystemService(Context.LocationService);
            locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 1000, 0, this);

            // Service does not recover even if it is killed
            return StartCommandResult.NotSticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            return new LocationServiceBinder(this);
        }

        public void OnLocationChanged(Location location)
        {
            LocationChanged.Invoke(this, new LocationChangedEventArgs(location));
        }

        public void Stop()
        {
            if (locationManager != null)
            {
                locationManager.RemoveUpdates(this);
            }
        }
    }
}
