// Stand-in for Mono.Android's Android.App: activities, services, dialogs and notifications, run by Android.StandIn.Device.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute { }

    public enum Result { Canceled = 0, Ok = -1 }
    public enum StartCommandResult { Sticky = 1, NotSticky = 2 }
    [Flags] public enum StartCommandFlags { Redelivery = 1, Retry = 2 }
    public enum NotificationImportance { Default = 3 }
    [Flags] public enum PendingIntentFlags { UpdateCurrent = 134217728 }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;

        public Intent Intent { get; set; }
        public string Title { get; set; }
        public Window Window { get; } = new Window();
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        /// <summary>
        /// This stub returns a new manager on each read; Android returns the activity's single
        /// fragment manager.
        /// </summary>
        public FragmentManager FragmentManager => new FragmentManager(this);

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState) => OnCreate(savedInstanceState);
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnBackPressed() => Finish();

        internal void Create() => OnCreate(null);
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void Destroy() => OnDestroy();
        internal void ActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public void SetContentView(int layoutResID) => Window.DecorView = LayoutInflater.Inflate(layoutResID, null, false);
        public T FindViewById<T>(int id) where T : View => Window.DecorView?.FindViewById<T>(id);
        public bool RequestWindowFeature(WindowFeatures featureId) => true;
        public void SetTitle(int titleId) => Title = Resources.GetText(titleId);
        /// <summary>
        /// This stub always queues the action on the device loop, unlike Android, which runs it at
        /// once when called on the UI thread.
        /// </summary>
        public void RunOnUiThread(Action action) => Device.Post(action);
        public void StartActivityForResult(Intent intent, int requestCode) => Device.StartActivity(this, intent, requestCode);

        public void SetResult(Result resultCode, Intent data = null)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish() => Device.Finish(this);
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        public void StopSelf() => Device.StopService(GetType());
        public void SetForeground(bool isForeground) { }
        public void StartForeground(int id, Notification notification) => Device.Notification = notification;

        public void StopForeground(bool removeNotification)
        {
            if (removeNotification) Device.Notification = null;
        }
    }

    public class Dialog : Java.Lang.Object
    {
        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public Window Window { get; } = new Window();
        public void SetContentView(int layoutResID) => Window.DecorView = LayoutInflater.From(Context).Inflate(layoutResID, null, false);
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly Activity Activity;
        internal FragmentManager(Activity activity) { Activity = activity; }
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public View View { get; internal set; }
        public bool RetainInstance { get; set; }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnConfigurationChanged(Configuration newConfig) { }
    }

    public class DialogFragment : Fragment
    {
        public Dialog Dialog { get; private set; }
        public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity);

        public void Show(FragmentManager manager, string tag) => Device.Post(() =>
        {
            Activity = manager.Activity;
            Dialog = OnCreateDialog(null);
            View = OnCreateView(Activity.LayoutInflater, null, null) ?? Dialog.Window.DecorView;
            Device.Dialogs.Add(this);
        });

        public void Dismiss() => Device.Post(() => Device.Dialogs.Remove(this));
    }

    public class Notification : Java.Lang.Object
    {
        public string ContentTitle { get; internal set; }
        public string ContentText { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }

        public class Builder
        {
            readonly Notification notification = new Notification();
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string title) { notification.ContentTitle = title; return this; }
            public Builder SetContentText(string text) { notification.ContentText = text; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            /// <summary>
            /// The icon is ignored in this stub, unlike Android, which keeps it on the
            /// notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Notification Build() => notification;
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { }
        public string Description { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing in this stub; Android registers the channel with the system.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        readonly Intent intent;
        internal PendingIntent(Intent intent) { this.intent = intent; }
        public void Send() => Device.StartActivity(null, intent, -1);
    }

    public sealed class TaskStackBuilder : Java.Lang.Object
    {
        Intent last;
        public static TaskStackBuilder Create(Context context) => new TaskStackBuilder();
        public TaskStackBuilder AddNextIntent(Intent nextIntent) { last = nextIntent; return this; }
        /// <summary>
        /// This stub keeps only the last added intent, whereas Android's TaskStackBuilder builds a
        /// back stack from every intent added.
        /// </summary>
        public PendingIntent GetPendingIntent(int requestCode, PendingIntentFlags flags) => new PendingIntent(last);
    }
}

namespace Android.Support.V4.App
{
    public class NotificationCompat
    {
        public class Builder
        {
            readonly Android.App.Notification.Builder builder;
            public Builder(Content.Context context) { builder = new Android.App.Notification.Builder(context, null); }
            public Builder SetContentTitle(string title) { builder.SetContentTitle(title); return this; }
            public Builder SetContentText(string text) { builder.SetContentText(text); return this; }
            public Builder SetContentIntent(Android.App.PendingIntent intent) { builder.SetContentIntent(intent); return this; }
            public Builder SetSmallIcon(int icon) => this;
            public Android.App.Notification Build() => builder.Build();
        }
    }
}
