/*
 * Runs the app's shared MainTask inside an Android foreground service that keeps a status
 * notification, forwards GPS fixes into the task, and mutes and later restarts engine sounds when
 * the audio output route changes. OnCreate starts the task, registers the audio receiver and posts
 * the notification. OnStartCommand hooks the server-state and location events and starts
 * GpsService, and OnDestroy unhooks them and terminates the task. The static fields are shared
 * across service instances and with the nested receiver. Clients bind through
 * MainTaskServiceBinder and MainTaskServiceConnection to reach the same MainTask.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Locations;
using ES4HV.Droid.Services;
using Android.Media;
using Android.Widget;
using Android.Bluetooth;

namespace ES4HV.Droid
{
    /// <summary>
    /// Event data carrying one text message; Message stays null until a sender sets it.
    /// </summary>
    public class Elm327CommMessageEventArgs : EventArgs
    {
        public string Message { get; set; } = null;
    }

    /// <summary>
    /// Event data carrying an array of strings; Data stays null until a sender sets it.
    /// </summary>
    public class ECResponseEventArgs : EventArgs
    {
        public string[] Data { get; set; } = null;
    }

    [Service]
    public class MainTaskService : Service
    {
        /// <summary>
        /// Taken once when the type loads, so every service instance, the binder and the nested
        /// receiver all work on the same MainTask object.
        /// </summary>
        private static MainTask _MT = MainTask.GetInstance;
        private static GpsService GS = null;
        /// <summary>
        /// Static so the null check in OnCreate allows only one registration; OnDestroy unregisters
        /// it and clears the field.
        /// </summary>
        private static BroadcastReceiver AudioDevBroadcast = null;
        /// <summary>
        /// Deadline for restarting engine sounds; MaxValue means no restart is pending. Each audio
        /// broadcast pushes it RestartTimer (1500 ms) past the current time.
        /// </summary>
        private static DateTime AudioRestartTime = DateTime.MaxValue;
        private Android.Support.V4.App.NotificationCompat.Builder notiBuilder;
        public event EventHandler<EventArgs> ServerStateChanged;
        private event EventHandler<GPSServiceMessageEventArgs> GS_ServiceMessageReceived;
        private event EventHandler<GPSServiceConnectedEventArgs> GS_LocationServiceConnected;
        /// <summary>
        /// Kept in a field so OnDestroy can remove the same delegate; a new lambda there would not
        /// match and could not be unsubscribed.
        /// </summary>
        private EventHandler<EventArgs> MT_MainTaskTerminated;

        //------------------------------------------------------------------
        // Restart waiting time
        //------------------------------------------------------------------
        private const int RestartTimer = 1500;

        //------------------------------------------------------------------
        // create instance
        //------------------------------------------------------------------
        public override void OnCreate()
        {
            // Application termination processing
            if (MainActivity.TerminateAll == true)
            {
                // Returns before base.OnCreate, so no task, receiver or notification is set up
                // once the app is terminating.
                StopSelf();
                return;
            }

            base.OnCreate();

            _MT.StartTask();
            // When the task reports that it has ended, the service runs its own teardown.
            MT_MainTaskTerminated = (sender, e) => { OnDestroy(); };
            _MT.MainTaskTerminated += MT_MainTaskTerminated;

            //------------------------------------------------------------------
            // Audio output device change detection receiver registration
            //------------------------------------------------------------------
            if (AudioDevBroadcast == null)
            {
                // All three actions signal a change of output route: output about to fall back to
                // the speaker, a wired headset plugged or unplugged, and a Bluetooth connection
                // change.
                IntentFilter filter = new IntentFilter();
                filter.AddAction(AudioManager.ActionAudioBecomingNoisy);
                filter.AddAction(Intent.ActionHeadsetPlug);
                filter.AddAction(BluetoothAdapter.ActionConnectionStateChanged);

                AudioDevBroadcast = new AudioEventReceiver();
                RegisterReceiver(AudioDevBroadcast, filter);
            }

            //------------------------------------------------------------------
            // notification
            //------------------------------------------------------------------
            setLocalNotification();
        }

        //------------------------------------------------------------------
        // accept request (initial display)
        //------------------------------------------------------------------
        public override StartCommandResult OnStartCommand(Intent intent, Android.App.StartCommandFlags flags, int startId)
        {
            // Application termination processing
            if (MainActivity.TerminateAll == true)
            {
                StopSelf();

                // Service does not recover even if it is killed
                return StartCommandResult.NotSticky;
            }


            SetForeground(true);

            //server Connection Status Change event
            if (this.ServerStateChanged == null)
            {
                // The null check keeps one handler per instance across repeated start commands,
                // and removing before adding prevents a double subscription. Each server state
                // change rebuilds the notification so its text tracks the connection.
                ServerStateChanged = (sender2, e2) => { setLocalNotification(); };
                _MT.ServerStateChanged -= ServerStateChanged;
                _MT.ServerStateChanged += ServerStateChanged;
            }

            // GS is only set here, which is why OnDestroy checks it for null before unsubscribing.
            GS = GpsService.GetInstance;

            if (GS_LocationServiceConnected == null)
            {
                // When GpsService reports that its location service is connected,
                // GPSLocationChanged is attached. Remove-then-add leaves exactly one subscription
                // after repeated connections, and any exception is discarded inside the handler.
                GS_LocationServiceConnected = (sender2, e2) =>
                {
                    try
                    {
                        if (GS.LocationService != null)
                        {
                            GS.LocationService.LocationChanged -= new EventHandler<LocationChangedEventArgs>(this.GPSLocationChanged);
                            GS.LocationService.LocationChanged += new EventHandler<LocationChangedEventArgs>(this.GPSLocationChanged);
                        }
                    }
                    catch (Exception) { }
                };
                GS.LocationServiceConnected -= GS_LocationServiceConnected;
                GS.LocationServiceConnected += GS_LocationServiceConnected;
            }

            GpsService.Start();

            // Service does not recover even if it is killed
            return StartCommandResult.NotSticky;
        }

        //------------------------------------------------------------------
        // binding
        //------------------------------------------------------------------
        public override IBinder OnBind(Intent intent)
        {
            // Each bind gets a new binder, but all of them wrap the same static task.
            return new MainTaskServiceBinder(_MT);
        }

        //------------------------------------------------------------------
        // destroy
        //------------------------------------------------------------------
        public override void OnDestroy()
        {
            base.OnDestroy();

            // Unhooked first, so a termination event raised later, including by TerminateTask
            // below, cannot call back into this teardown.
            _MT.MainTaskTerminated -= MT_MainTaskTerminated;

            // The receiver goes with this service; the next one registers its own.
            if (AudioDevBroadcast != null)
            {
                UnregisterReceiver(AudioDevBroadcast);
                AudioDevBroadcast = null;
            }

            //Release server Connection Status Change
            if (this.ServerStateChanged != null)
            {
                // Clearing the field lets a later OnStartCommand create and subscribe a fresh
                // handler.
                _MT.ServerStateChanged -= ServerStateChanged;
                this.ServerStateChanged = null;
            }

            //------------------------------------------------------------------
            // Location Service Release
            //------------------------------------------------------------------
            GpsService.Stop();

            if (GS_ServiceMessageReceived != null)
            {
                if (GS != null) GS.ServiceMessageReceived -= GS_ServiceMessageReceived;
                GS_ServiceMessageReceived = null;
            }

            if (GS_LocationServiceConnected != null)
            {
                // Clearing the field lets a later OnStartCommand attach the connection handler
                // again.
                if (GS != null) GS.LocationServiceConnected -= GS_LocationServiceConnected;
                GS_LocationServiceConnected = null;
            }

            //Clear GpsSerice instance
            if (GS != null)
            {
                GpsService.Stop();
                GS = null;
            }

            //------------------------------------------------------------------
            // Disposal of main task
            //------------------------------------------------------------------
            _MT.TerminateTask();

            //Resolution of foreground status
            StopForeground(true);
            StopSelf();
        }

        //------------------------------------------------------------------
        // Location callback
        //------------------------------------------------------------------
        public void GPSLocationChanged(object sender, LocationChangedEventArgs e)
        {
            // Application termination processing
            if (MainActivity.TerminateAll == true)
            {
                return;
            }

            Location location = e.Location;

            if (_MT != null)
            {
                GPSLocationChangedEventArgs ev = new GPSLocationChangedEventArgs();
                ev.Longitude = location.Longitude;
                ev.Latitude = location.Latitude;
                // A fix without speed is sent as float.MinValue so the task can tell "unknown"
                // from a real 0. For example, a fix with HasSpeed false arrives with Speed equal
                // to float.MinValue.
                ev.Speed = (location.HasSpeed == false) ? float.MinValue : location.Speed;

                _MT.GPSLocationChange(ev);
            }
        }

        //------------------------------------------------------------------
        // notification
        //------------------------------------------------------------------
        private void setLocalNotification()
        {
            // Application termination processing
            if (MainActivity.TerminateAll == true)
            {
                return;
            }

            Context context = ApplicationContext;

            // For example, with the server connected the text reads "OBD2 Server connected.
            // [<mode>]", where <mode> is OpeMode's string form; otherwise it reads "Service
            // running. [<mode>]".
            string messageText = (MainTask.Obd2ServerConnected) ? "OBD2 Server connected." : "Service running.";
            messageText += (" [" + MainTask.OpeMode.ToString() + "]");

            // Tapping the notification opens MainActivity; UpdateCurrent reuses the existing
            // pending intent with request code 0 and refreshes its extras.
            PendingIntent resultPendingIntent =
                Android.App.TaskStackBuilder.Create(context)
                    .AddNextIntent(new Intent(context, typeof(MainActivity)))
                    .GetPendingIntent(0, PendingIntentFlags.UpdateCurrent);

            // Before Android 8.0 no notification channel is needed; from 8.0 on a notification
            // must name a channel.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                notiBuilder = new NotificationCompat.Builder(context)
                        .SetContentTitle(MainTask.APP_NAME + " (V" + MainActivity.APP_VERSION.ToString("D3") + ")")
                        .SetContentText(messageText)
                        .SetContentIntent(resultPendingIntent)
                        .SetSmallIcon(Resource.Drawable.ic_notification);
                // The icon resource id doubles as the notification id, so each call replaces the
                // same foreground notification instead of adding a new one.
                StartForeground(Resource.Drawable.ic_notification, notiBuilder.Build());
            }
            else
            {
                const string channelId = "ES4HV";

                // Creating a channel with an id that already exists does not add a second channel,
                // so calling this on every state change is harmless.
                NotificationChannel channel = new NotificationChannel(channelId, "Channel", NotificationImportance.Default);
                channel.Description = "ES4HV Foreground Service Channel";

                NotificationManager manager = (NotificationManager)GetSystemService(Context.NotificationService);
                manager.CreateNotificationChannel(channel);

                Notification notification = new Notification.Builder(this, channelId)
                        .SetContentTitle(MainTask.APP_NAME + " (V" + MainActivity.APP_VERSION.ToString("D3") + ")")
                        .SetContentText(messageText)
                        .SetSmallIcon(Resource.Drawable.ic_notification)
                        .SetContentIntent(resultPendingIntent)
                        .SetOngoing(true)
                        .Build();

                StartForeground(Resource.Drawable.ic_notification, notification);
            }
        }
        //---------------------------------------------------------------------
        // audio device change event
        //---------------------------------------------------------------------
        internal class AudioEventReceiver : BroadcastReceiver
        {
            /// <summary>
            /// Runs on every route-change broadcast: it mutes and stops the engine sounds at once,
            /// then schedules a delayed restart.
            /// </summary>
            public override void OnReceive(Context context, Intent intent)
            {
                // Application termination processing
                if (MainActivity.TerminateAll == true)
                {
                    return;
                }

                //------------------------------------------------------------------
                // Engine sound stop reservation
                //------------------------------------------------------------------
                AudioRestartTime = DateTime.Now.AddMilliseconds(RestartTimer);

                //Speaker advance mute processing
                EngineSound ES = EngineSound.GetInstance;
                // The engine sound's own lock keeps muting and stopping from interleaving with
                // other work that holds the same lock.
                lock (ES.LockObject)
                {
                    ES.MuteAll();
                    ES.Stop();
                }

                //Restart after a certain period of time
                Task.Run(() =>
                {
                    //Wait for Service Engine Volume Stop Work
                    System.Threading.Thread.Sleep(RestartTimer + 100);

                    //Restart the sound effect
                    if (AudioRestartTime <= DateTime.Now)
                    {
                        // Resets to "none pending" before the restart, so that a broadcast during
                        // the restart keeps its own deadline and its task restarts the sounds again.
                        AudioRestartTime = DateTime.MaxValue;
                        // Only the task whose wait outlasts the latest deadline restarts. With
                        // broadcasts at 0 ms and 1000 ms the deadline becomes 2500 ms; the first
                        // task wakes at 1600 ms and does nothing, and the second wakes at 2600 ms
                        // and restarts the sounds with the currently selected sound name.
                        _MT.SetupEngineSounds(ES.SelectedEsName(), true);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Hands bound clients the MainTask reference passed in by the service.
    /// </summary>
    public class MainTaskServiceBinder : Binder
    {
        MainTask _MT;
        public MainTaskServiceBinder(MainTask task)
        {
            this._MT = task;
        }
        public MainTask GetMainTaskInstance()
        {
            return _MT;
        }
    }

    /// <summary>
    /// Stores the service's binder when the connection comes up and notifies listeners once a task
    /// is available.
    /// </summary>
    public class MainTaskServiceConnection : Java.Lang.Object, IServiceConnection
    {
        /// <summary>
        /// Starts with an empty handler so it can be raised without a null check.
        /// </summary>
        public event EventHandler<EventArgs> ServiceConnected = (sender, e) => { };
        public MainTaskServiceBinder Binder { get; private set; }

        public void OnServiceConnected(ComponentName name, IBinder binder)
        {
            var serviceBinder = binder as MainTaskServiceBinder;
            // A binder of any other type is ignored and leaves Binder unchanged.
            if (serviceBinder == null) return;

            this.Binder = serviceBinder;
            // The event fires only when the binder actually holds a task.
            if (Binder.GetMainTaskInstance() != null)
            {
                this.ServiceConnected(this, new EventArgs());
            }
        }
        /// <summary>
        /// Nothing happens on disconnect, so Binder keeps its last value.
        /// </summary>
        public void OnServiceDisconnected(ComponentName name){}
    }
}
