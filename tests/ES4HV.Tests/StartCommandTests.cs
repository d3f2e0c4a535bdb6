using System.Diagnostics;
using System.Text;
using Elm327;
using Xunit;

namespace ES4HV.Tests
{
    /// <summary>
    /// The app in its own process, through the README's start command (stubs/Host), as a person drives it.
    /// </summary>
    [Collection("5 Start command")]
    public class StartCommandTests
    {
        [Fact]
        public void Bluetooth_LinkDropped_TimesOutAndAutoTerminateEndsTheService()
        {
            string storage = Path.Combine(TestSetup.Folder, "start");
            var setting = new ES4HV_Settings.STR_Settings();
            setting.Initialize();
            setting.AutoTerminate = true;
            string folder = Directory.CreateDirectory(Path.Combine(storage, "ES4HV")).FullName;
            ES4HV_Settings.SaveToBinaryFile(setting, Path.Combine(folder, ES4HV_Settings.SettingsFileName));

            var car = new Elm327Server(TestSetup.FreePort()) { Speed = 40 };
            car.Start();
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["ANDROID_STORAGE"] = storage;
            start.Environment["ANDROID_BT_PAIRED"] = "OBDII,00:1D:A5:00:00:01,127.0.0.1:" + car.Port;
            using var host = Process.Start(start);

            // The screen, up to the "?" that the unknown command after it prints.
            string Screen()
            {
                host.StandardInput.WriteLine("screen");
                host.StandardInput.WriteLine("?");
                var text = new StringBuilder();
                for (string line; (line = host.StandardOutput.ReadLine()) != "?" && line != null;) text.AppendLine(line);
                return text.ToString();
            }

            try
            {
                host.StandardInput.WriteLine("tap buttonConnect");
                host.StandardInput.WriteLine("pick paired_devices 0");
                Assert.True(TestSetup.Until(() => Screen().Contains("textSpeed TextView \"40 km/h\""), 30000));
                Assert.Contains("notification \"ES4HV (V100)\" \"Service running. [HV_CVT]\"", Screen());

                car.Stop();
                Assert.True(TestSetup.Until(() => !Screen().Contains("notification"), 30000));
                host.StandardInput.WriteLine("quit");
                Assert.True(host.WaitForExit(10000));
            }
            finally
            {
                if (!host.HasExited) host.Kill();
            }
        }
    }
}
