// Stand-in for an Android device and its OS, which this machine lacks: one process holds the UI thread,
// the activity back stack, started and bound services, broadcast receivers, shown dialogs, the current
// notification, the audio tracks and the location listeners. Its settings come from the environment:
// ANDROID_STORAGE (external storage folder), ANDROID_SDK (SDK level) and ANDROID_BT_PAIRED (paired devices).
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Views;

namespace Android.StandIn
{
    public static class Device
    {
        /// <summary>The external storage folder; default ~/sdcard.</summary>
        public static string Storage = System.Environment.GetEnvironmentVariable("ANDROID_STORAGE")
            ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "sdcard");
        /// <summary>The SDK level of Build.VERSION.SdkInt; default 28.</summary>
        public static int SdkLevel = int.TryParse(System.Environment.GetEnvironmentVariable("ANDROID_SDK"), out int sdk) ? sdk : 28;
        /// <summary>Paired Bluetooth devices, "name,address,host:port[,MajorDeviceClass]" separated by ';'.
        /// The RFCOMM socket of a device is a TCP link to its host:port.</summary>
        public static string Paired = System.Environment.GetEnvironmentVariable("ANDROID_BT_PAIRED") ?? "";

        public static readonly List<Activity> Activities = new List<Activity>();
        public static Activity Top => Activities.LastOrDefault();
        public static readonly List<DialogFragment> Dialogs = new List<DialogFragment>();
        public static Notification Notification { get; internal set; }
        public static readonly List<Media.AudioTrack> Tracks = new List<Media.AudioTrack>();
        internal static readonly List<ILocationListener> LocationListeners = new List<ILocationListener>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly Dictionary<Type, IBinder> binders = new Dictionary<Type, IBinder>();
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        static readonly Dictionary<string, Java.Lang.Object> systemServices = new Dictionary<string, Java.Lang.Object>
        {
            [Context.NotificationService] = new NotificationManager(),
            [Context.LocationService] = new LocationManager(),
        };
        static int startId;

        static Device()
        {
            // A phone has more cores than this machine; the app's loops and waits hold pool threads.
            ThreadPool.SetMinThreads(32, 32);
            // The app's own folders exist on a device.
            foreach (var folder in new[] { System.Environment.SpecialFolder.Personal, System.Environment.SpecialFolder.LocalApplicationData })
                Directory.CreateDirectory(System.Environment.GetFolderPath(folder, System.Environment.SpecialFolderOption.DoNotVerify));
        }

        // ---- the UI thread ----
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static Thread uiThread;

        static int pending;

        /// <summary>Queues the action on the UI thread.</summary>
        public static void Post(Action action)
        {
            lock (queue)
            {
                if (uiThread == null)
                {
                    uiThread = new Thread(() =>
                    {
                        foreach (var next in queue.GetConsumingEnumerable())
                        {
                            try { next(); }
                            catch (Exception e) { Console.Error.WriteLine("E/AndroidRuntime: " + e); }
                            finally { Interlocked.Decrement(ref pending); }
                        }
                    }) { IsBackground = true, Name = "main" };
                    uiThread.Start();
                }
            }
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        /// <summary>Runs the action on the UI thread and waits until that thread has nothing more to do.</summary>
        public static void Run(Action action)
        {
            Exception error = null;
            Post(() => { try { action(); } catch (Exception e) { error = e; } });
            while (Volatile.Read(ref pending) > 0) Thread.Sleep(1);
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // ---- activities ----
        /// <summary>Opens the app's activity marked MainLauncher = true, as the launcher does.</summary>
        public static void Launch(Assembly app)
        {
            var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Run(() => StartActivity(null, new Intent(Application.Context, launcher), -1));
        }

        internal static void StartActivity(Activity caller, Intent intent, int requestCode) => Post(() =>
        {
            var previous = Top;
            var activity = (Activity)Activator.CreateInstance(intent.Type);
            activity.Intent = intent;
            activity.Caller = caller;
            activity.RequestCode = requestCode;
            previous?.Pause();
            Activities.Add(activity);
            activity.Create();
            activity.Resume();
            if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                Finish(previous);
        });

        internal static void Finish(Activity activity) => Post(() =>
        {
            bool wasTop = Top == activity;
            if (!Activities.Remove(activity)) return;
            Dialogs.RemoveAll(d => d.Activity == activity);
            if (wasTop) activity.Pause();
            activity.Destroy();
            if (activity.RequestCode >= 0 && Activities.Contains(activity.Caller))
                activity.Caller.ActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
            if (wasTop) Top?.Resume();
        });

        /// <summary>The top window's views: the last dialog shown, else the top activity.</summary>
        public static View TopWindow => Dialogs.LastOrDefault()?.View ?? Top?.Window.DecorView;

        /// <summary>The view of the top window with the id of that name.</summary>
        public static View FindView(string idName) =>
            TopWindow?.FindViewById<View>(ResourceId("Id", idName)) ?? throw new ArgumentException("no view " + idName);

        /// <summary>A tap on item N of the list of the top window with the id of that name.</summary>
        public static void Pick(string listIdName, int position)
        {
            var list = (Widget.ListView)FindView(listIdName);
            list.PerformItemClick(list.Adapter.GetView(position, null, list), position, position);
        }

        /// <summary>The Back key: closes the top dialog, else the top activity.</summary>
        public static void Back() => Post(() =>
        {
            if (Dialogs.Count > 0) Dialogs.RemoveAt(Dialogs.Count - 1);
            else Top?.OnBackPressed();
        });

        // ---- services ----
        static Service Create(Type type)
        {
            if (!services.TryGetValue(type, out var service))
            {
                services[type] = service = (Service)Activator.CreateInstance(type);
                service.OnCreate();
            }
            return service;
        }

        internal static void StartService(Intent intent) => Post(() => Create(intent.Type).OnStartCommand(intent, 0, ++startId));

        internal static void BindService(Intent intent, IServiceConnection connection) => Post(() =>
        {
            var service = Create(intent.Type);
            if (!binders.TryGetValue(intent.Type, out var binder))
                binders[intent.Type] = binder = service.OnBind(intent);
            connection.OnServiceConnected(new ComponentName(service, intent.Type), binder);
        });

        internal static void StopService(Type type) => Post(() =>
        {
            if (services.Remove(type, out var service))
            {
                binders.Remove(type);
                service.OnDestroy();
            }
        });

        public static bool IsRunning(Type service)
        {
            bool running = false;
            Run(() => running = services.ContainsKey(service));
            return running;
        }

        internal static Java.Lang.Object SystemService(string name) => systemServices.GetValueOrDefault(name);

        // ---- broadcasts and location ----
        internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => Post(() => receivers.Add((receiver, filter)));

        internal static void UnregisterReceiver(BroadcastReceiver receiver) => Post(() => receivers.RemoveAll(r => r.Receiver == receiver));

        internal static void Broadcast(Intent intent) => Post(() =>
        {
            foreach (var (receiver, filter) in receivers.ToList())
                if (filter.Actions.Contains(intent.Action))
                    receiver.OnReceive(Application.Context, intent);
        });

        /// <summary>A fix from the GPS receiver, handed to every listener of the location manager.</summary>
        public static void Gps(double latitude, double longitude, float speed) => Post(() =>
        {
            var location = new Location(LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude, Speed = speed };
            lock (LocationListeners)
                foreach (var listener in LocationListeners.ToList())
                    listener.OnLocationChanged(location);
        });

        // ---- the app's resources, embedded in its assembly as Resources/... and Assets/... ----
        static Assembly app;
        internal static Assembly App => app ??= AppDomain.CurrentDomain.GetAssemblies()
            .First(a => !a.IsDynamic && a.GetManifestResourceNames().Any(n => n.StartsWith("Resources/")));

        static Type ResourceClass(string kind) => App.GetTypes().First(t => t.Name == "Resource" && t.DeclaringType == null).GetNestedType(kind);

        public static int ResourceId(string kind, string name) => (int)ResourceClass(kind).GetField(name).GetValue(null);

        public static string ResourceName(string kind, int id) => ResourceClass(kind).GetFields().FirstOrDefault(f => (int)f.GetValue(null) == id)?.Name;

        internal static XDocument ReadXml(string name)
        {
            using (var stream = App.GetManifestResourceStream(name) ?? throw new FileNotFoundException(name))
                return XDocument.Load(stream);
        }
    }
}
