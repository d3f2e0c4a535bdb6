// Stand-in for Mono.Android's Android.Content: contexts, intents, receivers and the app's resources and assets.
using Android.App;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
    public enum Bind { AutoCreate = 1 }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, IBinder service);
        void OnServiceDisconnected(ComponentName name);
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        /// <summary>
        /// This stub ignores the context and keeps only the class name; Android also records the
        /// context's package name.
        /// </summary>
        public ComponentName(Context context, Type type) { ClassName = type.FullName; }
        public string ClassName { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionHeadsetPlug = "android.intent.action.HEADSET_PLUG";
        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Type = type; }

        internal Type Type { get; }
        public string Action { get; set; }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;
        public Java.Lang.Object GetParcelableExtra(string name) => extras.GetValueOrDefault(name) as Java.Lang.Object;
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();
        public void AddAction(string action) => Actions.Add(action);
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string LocationService = "location";

        public Context ApplicationContext => Application.Context;
        public Resources Resources => Resources.App;
        public AssetManager Assets { get; } = new AssetManager();

        public void StartActivity(Intent intent) => Device.StartActivity(this as Activity, intent, -1);

        public ComponentName StartService(Intent service)
        {
            Device.StartService(service);
            return new ComponentName(this, service.Type);
        }

        public bool StopService(Intent service)
        {
            Device.StopService(service.Type);
            // Always true in this stub; Android returns true only if a matching service was
            // running.
            return true;
        }

        public bool BindService(Intent service, IServiceConnection conn, Bind flags)
        {
            Device.BindService(service, conn);
            return true;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Android releases the binding.
        /// </summary>
        public void UnbindService(IServiceConnection conn) { }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.RegisterReceiver(receiver, filter);
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver) => Device.UnregisterReceiver(receiver);

        public void SendBroadcast(Intent intent) => Device.Broadcast(intent);
        public Java.Lang.Object GetSystemService(string name) => Device.SystemService(name);
    }
}

namespace Android.Content.PM
{
    [Flags] public enum ConfigChanges { KeyboardHidden = 32, Orientation = 128, ScreenSize = 1024 }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object { }

    /// <summary>The strings of the app's Resources/values/strings.xml.</summary>
    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources App = new Resources();
        Dictionary<string, string> strings;

        Dictionary<string, string> Strings => strings ??= Device.ReadXml("Resources/values/strings.xml").Root
            .Elements("string").ToDictionary(e => (string)e.Attribute("name"), e => e.Value);

        public string GetText(int id) => Strings[Device.ResourceName("String", id)];
        public string GetString(int id) => GetText(id);

        /// <summary>A layout's text: "@string/name" or the text itself.</summary>
        internal string Resolve(string text) => text != null && text.StartsWith("@string/") ? Strings[text.Substring(8)] : text;
    }

    /// <summary>The files of the app's Assets folder.</summary>
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => Device.App.GetManifestResourceStream("Assets/" + fileName) ?? throw new FileNotFoundException(fileName);

        public string[] List(string path) => Device.App.GetManifestResourceNames()
            .Where(n => n.StartsWith("Assets/" + path + "/")).Select(n => n.Substring(path.Length + 8)).ToArray();
    }
}
