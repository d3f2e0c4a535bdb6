/*
 * Keeps one process-wide handle on an Android location service. A singleton GpsService owns a
 * static LocationServiceConnection, and Start starts and binds the service from a background task.
 * The connection's OnServiceConnected callback stores the returned binder and raises
 * ServiceConnected, which GpsService relays as LocationServiceConnected plus a "GPS connected."
 * message. Its LocationService property reads the service through the stored binder. Stop unbinds,
 * disposes and stops the service, then swaps in a fresh connection re-subscribed with the same
 * saved handler, so listeners on GpsService survive a Stop and Start cycle.
 */
using Android.Content;
using Android.OS;
using Android.Util;
using System;

namespace ES4HV.Droid.Services
{
    public class GpsService
    {
        /// <summary>
        /// Created during type initialization, so the protected constructor runs once and the
        /// static connection exists before Start or Stop use it.
        /// </summary>
        private static GpsService _singletonInstance = new GpsService();

        /// <summary>
        /// Static and shared by all callers: Start, Stop and the LocationService getter all read
        /// it, and Stop replaces it.
        /// </summary>
        protected static LocationServiceConnection locationServiceConnection;
        /// <summary>
        /// Holds the relay handler so Stop can attach the same delegate to each replacement
        /// connection.
        /// </summary>
        private EventHandler<GPSServiceConnectedEventArgs> onServiceConnected;

        public static GpsService GetInstance
        {
            get
            {
                return _singletonInstance;
            }
        }

        /// <summary>
        /// Returns null until OnServiceConnected has stored a binder, so callers must check the
        /// result before use.
        /// </summary>
        public LocationService LocationService
        {
            get
            {
                if (locationServiceConnection == null)
                {
                    locationServiceConnection = new LocationServiceConnection(null);
                }

                if (locationServiceConnection.Binder == null)
                {
                    return null;
                }

                return locationServiceConnection.Binder.Service;
            }
        }

        /// <summary>
        /// Empty default handlers let Invoke run without a null check when nobody has subscribed.
        /// </summary>
        public event EventHandler<GPSServiceMessageEventArgs> ServiceMessageReceived = (sender, e) => { };
        public event EventHandler<GPSServiceConnectedEventArgs> LocationServiceConnected = (sender, e) => { };

        protected GpsService()
        {
            if (locationServiceConnection == null)
            {
                locationServiceConnection = new LocationServiceConnection(null);
            }

            // The assignment inside += stores the lambda in onServiceConnected while subscribing
            // it, which is what lets Stop reuse it later.
            locationServiceConnection.ServiceConnected += onServiceConnected = (object sender, GPSServiceConnectedEventArgs e) =>
            {
                LocationServiceConnected.Invoke(this, e);

                ServiceMessageReceived.Invoke(this, new GPSServiceMessageEventArgs { Message = "GPS connected." });
            };
        }

        public static void Start()
        {
            // Runs off the calling thread, so the binding is not complete when Start returns; the
            // result arrives later through OnServiceConnected.
            System.Threading.Tasks.Task.Run(() =>
            {
                Android.App.Application.Context.StartService(new Intent(Android.App.Application.Context, typeof(LocationService)));

                var locationServiceIntent = new Intent(Android.App.Application.Context, typeof(LocationService));
                // Bind.AutoCreate creates the service if it is not running while this binding
                // exists.
                Android.App.Application.Context.BindService(locationServiceIntent, locationServiceConnection, Bind.AutoCreate);
            });
        }

        public static void Stop()
        {
            if (locationServiceConnection != null && locationServiceConnection.Binder != null)
            {
                try
                {
                    // Unbinding is only tried once a binder has arrived, and any exception it
                    // throws is swallowed.
                    Android.App.Application.Context.UnbindService(locationServiceConnection);
                }
                catch (Exception)
                {
                    //No Concern.
                }
            }

            if (locationServiceConnection != null)
            {
                locationServiceConnection.Dispose();
            }

            // Skipped when no binder was ever stored, since the property then returns null.
            if (GetInstance.LocationService != null)
            {
                GetInstance.LocationService.Stop();
            }

            // A disposed connection cannot bind again, so the next Start binds a new one.
            locationServiceConnection = new LocationServiceConnection(null);
            // Re-attaches the handler saved by the constructor, so LocationServiceConnected keeps
            // firing after the next Start.
            locationServiceConnection.ServiceConnected += GetInstance.onServiceConnected;
        }
    }

    public class GPSServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }

    public class GPSLocationChangedEventArgs : EventArgs
    {
        public double Longitude { get; set; }
        public double Latitude { get; set; }
        public float Speed { get; set; }
    }

    public class GPSServiceMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class LocationServiceBinder : Binder
    {
        protected LocationService service;

        public LocationService Service
        {
            get
            {
                return service;
            }
        }

        /// <summary>
        /// Set true when OnServiceConnected accepts this binder and false in OnServiceDisconnected.
        /// </summary>
        public bool IsBound { get; set; }

        public LocationServiceBinder(LocationService service)
        {
            this.service = service;
        }
    }

    /// <summary>
    /// Keeps the binder of the bound LocationService and raises ServiceConnected when it arrives.
    /// </summary>
    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        public event EventHandler<GPSServiceConnectedEventArgs> ServiceConnected = (sender, e) => { };

        public LocationServiceBinder Binder { get; private set; }

        public LocationServiceConnection(LocationServiceBinder binder)
        {
            Binder = binder;
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // Any binder that is not a LocationServiceBinder is ignored, leaving Binder unchanged
            // and raising no event.
            var serviceBinder = service as LocationServiceBinder;
            if (serviceBinder == null) return;

            Binder = serviceBinder;
            Binder.IsBound = true;
            // Passes the raw IBinder on, so handlers receive the same object that Binder now
            // holds.
            ServiceConnected(this, new GPSServiceConnectedEventArgs { Binder = service });
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Keeps the binder reference after a disconnect, so the LocationService getter still
            // returns its service; only IsBound records the loss.
            if (Binder != null) Binder.IsBound = false;
        }
    }
}
