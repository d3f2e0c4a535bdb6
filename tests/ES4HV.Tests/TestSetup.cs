using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The app's singletons (MainTask, Elm327Comm, EngineSound, the settings) are shared by every test:
// the collections run one after another, in the order of their names, and the tests of a class in
// the order they are written.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("ES4HV.Tests.ByName", "ES4HV.Tests")]
[assembly: TestCaseOrderer("ES4HV.Tests.ByDeclaration", "ES4HV.Tests")]

namespace ES4HV.Tests
{
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
            testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
    }

    public class ByDeclaration : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase =>
            testCases.OrderBy(t => ((IReflectionMethodInfo)t.TestMethod.Method).MethodInfo.MetadataToken);
    }

    static class TestSetup
    {
        /// <summary>The device's home and storage for this run, away from the machine's own.</summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "es4hv-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("HOME", Directory.CreateDirectory(Path.Combine(Folder, "home")).FullName);
            Environment.SetEnvironmentVariable("ANDROID_STORAGE", Path.Combine(Folder, "sdcard"));
        }

        public static bool Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var limit = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > limit) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>EngineSound's track of the given slot.</summary>
        public static Android.Media.AudioTrack Track(Droid.EngineSound.AudioSelect selector) =>
            ((Android.Media.AudioTrack[])typeof(Droid.EngineSound).GetField("ATrack", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[(int)selector];
    }

    /// <summary>
    /// An adapter of the tests' own on a TCP port: it records each command (spaces removed) and
    /// answers it from the given function, followed by the prompt.
    /// </summary>
    sealed class FakeAdapter : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Commands = new List<string>();

        public FakeAdapter(Func<string, string> answer)
        {
            listener.Start();
            Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var command = new StringBuilder();
                var buffer = new byte[1];
                while (await stream.ReadAsync(buffer) > 0)
                {
                    if (buffer[0] != '\r')
                    {
                        command.Append((char)buffer[0]);
                        continue;
                    }
                    string text = command.ToString().Replace(" ", "");
                    command.Clear();
                    lock (Commands) Commands.Add(text);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes(answer(text) + "\r\r>"));
                }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string Last()
        {
            lock (Commands) return Commands.LastOrDefault();
        }

        public void Dispose() => listener.Stop();
    }
}
