// Stand-in for Mono.Android's Android.OS, Android.Util, Android.Graphics and the Java types the app calls.
using Android.StandIn;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }
    public class PersistableBundle : Java.Lang.Object { }
    public interface IBinder { }
    public class Binder : Java.Lang.Object, IBinder { }
    public enum BuildVersionCodes { Kitkat = 19, O = 26 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Device.SdkLevel;
        }
    }

    public static class Environment
    {
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.Storage);
    }

    public static class Process
    {
        public static int MyPid() => System.Environment.ProcessId;

        // Killing the app's own process ends it, as on a device.
        public static void KillProcess(int pid)
        {
            // Another pid is ignored here; on a device the call signals that process when the app
            // may kill it.
            if (pid == MyPid()) System.Environment.Exit(0);
        }
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>
        /// Returns 0; Android returns the number of bytes written.
        /// </summary>
        public static int Debug(string tag, string msg)
        {
            Console.Error.WriteLine("D/" + tag + ": " + msg);
            return 0;
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public static Color White => new Color(unchecked((int)0xFFFFFFFF));
        public static Color Transparent => new Color(0);
        public static explicit operator int(Color color) => color.argb;
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object { }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Android.Graphics.Color color) { Color = color; }
        public Android.Graphics.Color Color { get; }
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Java.Util
{
    public sealed class UUID : Lang.Object
    {
        readonly Guid guid;
        UUID(Guid guid) { this.guid = guid; }
        public static UUID FromString(string uuid) => new UUID(Guid.Parse(uuid));
        public override string ToString() => guid.ToString();
    }
}

namespace Java.IO
{
    public class File : Lang.Object
    {
        readonly string path;
        public File(string path) { this.path = path; }
        public string AbsolutePath => System.IO.Path.GetFullPath(path);
    }
}
