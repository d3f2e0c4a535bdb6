/*
 * Runs the Host app as its own dotnet process and drives it with text commands on standard input,
 * reading the screen back from standard output. Start hands the process its storage folder and
 * paired Bluetooth devices through environment variables. Screen marks the end of each screen dump
 * with an unknown command, and the tests poll it with TestSetup.Until until the expected text
 * appears. Each test kills the process in finally if it is still running, so a failed assertion
 * leaves no process behind.
 */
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
        static Process Start(string storage, string paired = "")
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["ANDROID_STORAGE"] = storage;
            // Set even when empty, so the test process's own inherited value never reaches the
            // host.
            start.Environment["ANDROID_BT_PAIRED"] = paired;
            return Process.Start(start);
        }

        // The screen, up to the "?" that the unknown command after it prints.
        static string Screen(Process host)
        {
            host.StandardInput.WriteLine("screen");
            host.StandardInput.WriteLine("?");
            var text = new StringBuilder();
            // The null check ends the loop once the host closes its output, so a crashed host
            // cannot hang the read.
            for (string line; (line = host.StandardOutput.ReadLine()) != "?" && line != null;) text.AppendLine(line);
            return text.ToString();
        }

        [Fact]
        public void Bluetooth_LinkDropped_TimesOutAndAutoTerminateEndsTheService()
        {
            string storage = Path.Combine(TestSetup.Folder, "start");
            var setting = new ES4HV_Settings.STR_Settings();
            setting.Initialize();
            // AutoTerminate is saved into storage/ES4HV before launch, so the host already has it
            // when it starts.
            setting.AutoTerminate = true;
            string folder = Directory.CreateDirectory(Path.Combine(storage, "ES4HV")).FullName;
            ES4HV_Settings.SaveToBinaryFile(setting, Path.Combine(folder, ES4HV_Settings.SettingsFileName));

            var car = new Elm327Server(TestSetup.FreePort()) { Speed = 40 };
            car.Start();
            // The paired entry is a name, an address and the loopback endpoint of the fake car,
            // separated by commas.
            using var host = Start(storage, "OBDII,00:1D:A5:00:00:01,127.0.0.1:" + car.Port);
            try
            {
                host.StandardInput.WriteLine("tap buttonConnect");
                host.StandardInput.WriteLine("pick paired_devices 0");
                // The server's Speed of 40 must show up on the screen, which proves the Bluetooth
                // link carries data.
                Assert.True(TestSetup.Until(() => Screen(host).Contains("textSpeed TextView \"40 km/h\""), 30000));
                Assert.Contains("notification \"ES4HV (V100)\" \"Service running. [HV_CVT]\"", Screen(host));

                // Stopping the server drops the link, and the notification disappearing shows the
                // service has ended.
                car.Stop();
                Assert.True(TestSetup.Until(() => !Screen(host).Contains("notification"), 30000));
                host.StandardInput.WriteLine("quit");
                Assert.True(host.WaitForExit(10000));
            }
            finally
            {
                if (!host.HasExited) host.Kill();
            }
        }

        [Fact]
        public void Exit_SavesTheCreditAndEndsTheProcess()
        {
            string storage = Path.Combine(TestSetup.Folder, "exit");
            using var host = Start(storage);
            try
            {
                // With no saved credit the host counts down from 15 minutes, so 14:58 shows the
                // credit is running.
                Assert.True(TestSetup.Until(() => Screen(host).Contains("Time credit 14:58"), 30000));
                host.StandardInput.WriteLine("tap buttonExit");
                host.StandardInput.WriteLine("tap buttonApply");
                Assert.True(host.WaitForExit(10000));
                var saved = (ES4HV_Settings.STR_TimeCredit)ES4HV_Settings.LoadFromBinaryFile(Path.Combine(storage, "ES4HV", ES4HV_Settings.TCFileName), true);
                // Only a few seconds have passed, so the saved remain must lie between 14:00 and
                // 14:59.
                Assert.InRange(saved.Remain, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15) - TimeSpan.FromSeconds(1));
            }
            finally
            {
                if (!host.HasExited) host.Kill();
            }
        }
    }
}
