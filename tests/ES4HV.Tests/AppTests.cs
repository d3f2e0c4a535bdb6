using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using PlayState = Android.Media.PlayState;
using Android.StandIn;
using Android.Widget;
using Elm327;
using ES4HV.Droid;
using Xunit;
using AudioSelect = ES4HV.Droid.EngineSound.AudioSelect;

namespace ES4HV.Tests
{
    /// <summary>
    /// The app as the launcher starts it, on the Android stand-in, driven through its screens; in
    /// order, from the start on (the exit, which ends the process, is among the start-command tests).
    /// </summary>
    [Collection("4 App")]
    public class AppTests
    {
        /// <summary>
        /// The settings instance the app uses as well; Load(slot, true) reads a saved slot back
        /// without changing the current Setting, as SettingsTests shows.
        /// </summary>
        static readonly ES4HV_Settings settings = ES4HV_Settings.GetInstance;
        /// <summary>
        /// Started in DeviceList_NonePaired_AudioDevicesLeftOut_BluetoothConnects and left running;
        /// the Wi-Fi and OBD server tests read its Port and set its Speed, so that test has to run
        /// before them.
        /// </summary>
        static Elm327Server car;

        /// <summary>
        /// The connect log can be null before anything is written, so an empty string is used; the
        /// Contains checks inside Until then return false until the text appears.
        /// </summary>
        static string Log => MainTask.CDLog.ConnectLog ?? "";
        static void Tap(string id) => Device.Run(() => Device.FindView(id).PerformClick());
        static void Type(string id, string text) => Device.Run(() => ((TextView)Device.FindView(id)).Text = text);

        /// <summary>
        /// The text is read inside Device.Run and handed out through the captured local; the cast
        /// throws if the view with that id is not a TextView.
        /// </summary>
        static string Text(string id)
        {
            string text = null;
            Device.Run(() => text = ((TextView)Device.FindView(id)).Text);
            return text;
        }

        /// <summary>
        /// Each row is built with GetView(i, null, list) and its text read; a row that is not a
        /// TextView makes the cast throw.
        /// </summary>
        static string[] Items(string listId)
        {
            string[] items = null;
            Device.Run(() =>
            {
                var list = (ListView)Device.FindView(listId);
                items = Enumerable.Range(0, list.Adapter.Count).Select(i => ((TextView)list.Adapter.GetView(i, null, list)).Text).ToArray();
            });
            return items;
        }

        static void Pick(string listId, int position) => Device.Run(() => Device.Pick(listId, position));

        /// <summary>
        /// Ends the command with a carriage return, as an ELM327 expects, and reads until the
        /// '&gt;' prompt that closes an ELM327 answer. An answer can arrive over several reads, so
        /// the whole text gathered so far is checked for the prompt after each read.
        /// </summary>
        static string Exchange(NetworkStream stream, string command)
        {
            stream.Write(Encoding.ASCII.GetBytes(command + "\r"));
            var answer = new StringBuilder();
            var buffer = new byte[256];
            while (!answer.ToString().Contains('>'))
                answer.Append(Encoding.ASCII.GetString(buffer, 0, stream.Read(buffer)));
            return answer.ToString();
        }

        [Fact]
        public void Launch_StartsServiceLoopsAndScreen()
        {
            // A fresh install, with a second engine sound beside the shipped one.
            foreach (var file in Directory.GetFiles(ES4HV_Settings.ExtDataFolder)) File.Delete(file);
            // Only the files directly inside the data folder are deleted; Initialize then resets
            // the Setting and TC objects held in memory.
            settings.Setting.Initialize();
            settings.TC.Initialize();
            // The sounds folder is taken from the turbo wave's path and created if missing. The
            // shipped DEFAULT.wav resource is copied there as SECOND.wav, so the app finds two
            // engine sounds, in the order asserted below.
            string sounds = Directory.CreateDirectory(Path.GetDirectoryName(EngineSound.TurboWave)).FullName;
            using (var wav = typeof(MainActivity).Assembly.GetManifestResourceStream("Assets/EngineSounds/DEFAULT.wav"))
            using (var copy = File.Create(Path.Combine(sounds, "SECOND.wav")))
                wav.CopyTo(copy);

            Device.Launch(typeof(MainActivity).Assembly);

            // The activity and the service are checked at once. The three loop log lines, the
            // notification and the credit text appear later, so they are polled.
            Assert.IsType<MainActivity>(Device.Top);
            Assert.True(Device.IsRunning(typeof(MainTaskService)));
            Assert.True(TestSetup.Until(() => Log.Contains("MainProccess started.") && Log.Contains("CommProccess started.") && Log.Contains("ServProccess started.")));
            Assert.True(TestSetup.Until(() => Device.Notification?.ContentText == "Service running. [HV_CVT]"));
            Assert.Equal("ES4HV (V100)", Device.Notification.ContentTitle);
            Assert.Equal(new[] { "DEFAULT", "SECOND" }, EngineSound.ES_Name);
            Assert.Equal(PlayState.Playing, TestSetup.Track(AudioSelect.Main).PlayState);
            // The 15-minute credit counts down on the screen.
            Assert.True(TestSetup.Until(() => Text("textCredit") == "Time credit 14:58"));
            Assert.Contains("MainProccess started.", Text("textLog"));
        }

        [Fact]
        public void EngineSound_RefusesCorruptWav_AndMainLoopDrivesTheTracks()
        {
            var ES = EngineSound.GetInstance;
            string message = null;
            EventHandler<EngineSoundMessageEventArgs> listen = (sender, e) => message = e.Message;
            ES.ServiceMessageReceived += listen;
            string corrupt = Path.Combine(TestSetup.Folder, "corrupt.wav");
            // 100 bytes of zeros hold no valid WAV header. The handler is removed straight after
            // the setup, so later messages cannot overwrite the one checked, and Assert.Same shows
            // the old track object was kept.
            File.WriteAllBytes(corrupt, new byte[100]);
            var main = TestSetup.Track(AudioSelect.Main);
            ES.SetupAudioTrack(AudioSelect.Main, corrupt);
            ES.ServiceMessageReceived -= listen;
            Assert.Equal("File is corrupted.", message);
            Assert.Same(main, TestSetup.Track(AudioSelect.Main));
            // A sound whose file is refused is not selected, and no track is built from it.
            var sub = TestSetup.Track(AudioSelect.Sub);
            var waves = EngineSound.ES_Wave;
            // The corrupt file is appended so that a sound named corrupt exists to select. The
            // wave list is put back afterwards, so later tests see only DEFAULT and SECOND.
            ES.SetAudioData(waves.Append(corrupt).ToArray());
            lock (ES.LockObject)
                Assert.False(ES.SelectEsByName("corrupt"));
            Assert.Same(sub, TestSetup.Track(AudioSelect.Sub));
            ES.SetAudioData(waves);

            // A stereo file on the mono track loops over all of its buffer, two bytes a frame; the
            // track built anew takes the rate asked for next, even the one its old track had.
            byte[] stereo = File.ReadAllBytes(EngineSound.ES_Wave[0]);
            // In a canonical WAV header, offset 22 holds the channel count and offset 40 the data
            // size in bytes. Setting 2 channels makes the file stereo, and the expected LoopEnd is
            // the data size halved; for example, 88200 bytes give 44100.
            stereo[22] = 2;
            File.WriteAllBytes(corrupt, stereo);
            ES.SetPlaybackRate(AudioSelect.Turbo, EngineSound.BASE_FREQ);
            ES.SetupAudioTrack(AudioSelect.Turbo, corrupt);
            Assert.Equal(BitConverter.ToInt32(stereo, 40) / 2, TestSetup.Track(AudioSelect.Turbo).LoopEnd);
            ES.SetPlaybackRate(AudioSelect.Turbo, EngineSound.BASE_FREQ);
            Assert.Equal(EngineSound.BASE_FREQ, TestSetup.Track(AudioSelect.Turbo).PlaybackRate);

            // This call runs under ES.LockObject like the refused select above. Selecting DEFAULT
            // with the turbo and blow-off waves builds a new main track, which must replace the
            // saved one and play alongside the sub track.
            lock (ES.LockObject)
                Assert.True(ES.SelectEsByName("DEFAULT", EngineSound.TurboWave, EngineSound.BlowoffWave));
            Assert.NotSame(main, TestSetup.Track(AudioSelect.Main));
            main = TestSetup.Track(AudioSelect.Main);
            Assert.Equal(PlayState.Playing, main.PlayState);
            Assert.Equal(PlayState.Playing, TestSetup.Track(AudioSelect.Sub).PlayState);

            // Writing the speed straight into CarData feeds the main loop without any connection.
            // The loop must raise the main rate above 10000 and the volume above 0.3, and the
            // screen must show the speed and a gear other than 1.
            MainTask.CD.Latest.Speed = 60;
            Assert.True(TestSetup.Until(() => main.PlaybackRate > 10000 && main.Volume > 0.3f));
            Assert.True(TestSetup.Until(() => Text("textSpeed") == "60 km/h" && Text("textGear") != "Gear 1"));
        }

        [Fact]
        public void Gps_SpeedDrivesTheSoundWithoutElm327()
        {
            Assert.True(TestSetup.Until(() => Log.Contains("GPS connected.")));
            // 10 m/s is 36 km/h (10 × 3.6), the speed the GPS fix must put into CarData and onto
            // the screen; the longitude is kept as given.
            Device.Gps(35.68, 139.76, 10f);
            Assert.True(TestSetup.Until(() => MainTask.CD.Latest.Speed == 36 && Text("textSpeed") == "36 km/h"));
            Assert.Equal(139.76, MainTask.Longitude);
        }

        [Fact]
        public void AudioOutputChange_MutesStopsAndRebuildsTheTracks()
        {
            var main = TestSetup.Track(AudioSelect.Main);
            // The broadcast is sent outside Device.Run and followed by an empty Device.Run before
            // the state is read, as the host does for broadcast. The current main track must stop
            // at once and a mute of all tracks be requested.
            Application.Context.SendBroadcast(new Intent(Intent.ActionHeadsetPlug));
            Device.Run(() => { });
            Assert.Equal(PlayState.Stopped, main.PlayState);
            Assert.True(EngineSound.GetInstance.MuteAllRequested);

            // A different main track instance must appear within the 5000 given to Until; it must
            // be playing, with the mute request cleared.
            Assert.True(TestSetup.Until(() => TestSetup.Track(AudioSelect.Main) != main, 5000));
            Assert.Equal(PlayState.Playing, TestSetup.Track(AudioSelect.Main).PlayState);
            Assert.False(EngineSound.GetInstance.MuteAllRequested);
        }

        [Fact]
        public void Dialogs_SoundModeProtocolChangeAndSave()
        {
            var main = TestSetup.Track(AudioSelect.Main);
            Tap("buttonSound");
            Assert.Equal(new[] { "DEFAULT", "SECOND" }, Items("listViewItems"));
            // Row 1 is SECOND. Picking it closes the list dialog and rebuilds the main track, so
            // the instance differs.
            Pick("listViewItems", 1);
            Assert.IsType<MainActivity>(Device.Top);
            Assert.Empty(Device.Dialogs);
            Assert.Equal("SECOND", EngineSound.GetInstance.SelectedEsName());
            Assert.NotSame(main, TestSetup.Track(AudioSelect.Main));

            Tap("buttonMode");
            Assert.Equal(new[] { "Electric", "Engine", "HV_CVT", "HV_DCT", "VRPM_Srv" }, Items("listViewItems"));
            // The picked row's index is what is saved as OpeMode: row 1, Engine, shows up as 1 in
            // the saved tuple below. Later tests pick 3 for HV_DCT and 4 for VRPM_Srv.
            Pick("listViewItems", 1);
            Assert.Equal(MainTask.OpMode.Engine, MainTask.OpeMode);

            Tap("buttonProtocol");
            // The row index matches the protocol number: row 6 sets ProtocolNo 6, and row 16 is
            // K-LINE, the ProtocolNo the Elm327Comm tests use for K-LINE polling.
            Assert.Equal("TOYOTA K-LINE", Items("listViewItems")[16]);
            Pick("listViewItems", 6);
            Assert.Equal(6, Elm327Comm.GetInstance.ProtocolNo);

            // Slot 0 already holds all three picks, so each dialog choice has been saved by the
            // time it is read.
            var saved = settings.Load(0, true);
            Assert.Equal(("SECOND", 1, 6), (saved.ES_Name, saved.OpeMode, saved.ProtocolNo));
        }

        [Fact]
        public void ProfileDialog_SavesAnEmptySlotAndLoadsAFilledOne()
        {
            Tap("buttonProfile");
            // An empty slot is listed as its number and a colon only. Picking it saves the current
            // settings there, so slot 1 gets Engine, the mode left by the test above.
            Assert.Equal("1: ", Items("listViewItems")[0]);
            Pick("listViewItems", 0);
            Assert.Equal(MainTask.OpMode.Engine, (MainTask.OpMode)settings.Load(1, true).OpeMode);

            Tap("buttonMode");
            Pick("listViewItems", 3);
            Assert.Equal(MainTask.OpMode.HV_DCT, MainTask.OpeMode);

            Tap("buttonProfile");
            // The filled slot is now labelled with its sound name. Picking it loads the slot back,
            // restoring Engine over HV_DCT, and records profile 1 in slot 0.
            Assert.Equal("1: SECOND", Items("listViewItems")[0]);
            Pick("listViewItems", 0);
            Assert.Equal(MainTask.OpMode.Engine, MainTask.OpeMode);
            Assert.Equal(1, settings.Load(0, true).ProfileNum);
        }

        [Fact]
        public void CommonDialog_CloseApplyAndConfigurationChange()
        {
            // Close gives false and keeps the app running.
            Tap("buttonExit");
            Assert.Equal("Exit ES4HV?", Text("textViewBody"));
            // The dialog is kept before Close so that its result can still be read after it leaves
            // Device.Dialogs.
            var exit = (CommonDialogFragment)Device.Dialogs.Single();
            Tap("buttonClose");
            Assert.Equal(false, exit.DialogResult);
            Assert.Empty(Device.Dialogs);
            Assert.False(MainActivity.TerminateAll);

            // With the apply button shown, a tap selects and apply closes.
            var dialog = new CommonDialogFragment { Title = "Pick", Items = new[] { "a", "b" } };
            // The counter stays 0 after the pick, so picking only selects. Apply closes the dialog
            // once, giving true and the picked row's text and index.
            int closed = 0;
            dialog.OnDialogClosed += (sender, e) => closed++;
            Device.Run(() => dialog.Show(Device.Top.FragmentManager, "Pick"));
            Pick("listViewItems", 1);
            Assert.Same(dialog, Device.Dialogs.Single());
            Assert.Equal(0, closed);
            Tap("buttonApply");
            Assert.Equal((true, "b", 1, 1), (dialog.DialogResult, dialog.SelectedItem, dialog.SelectedIndex, closed));

            // A configuration change closes a dialog without a result.
            var other = new CommonDialogFragment { Title = "Other", Message = "text" };
            Device.Run(() => other.Show(Device.Top.FragmentManager, "Other"));
            // A default Configuration is enough to close the dialog, and its DialogResult stays
            // null, neither true nor false.
            Device.Run(() => other.OnConfigurationChanged(new Android.Content.Res.Configuration()));
            Assert.Empty(Device.Dialogs);
            Assert.Null(other.DialogResult);
        }

        [Fact]
        public void DeviceList_NonePaired_AudioDevicesLeftOut_BluetoothConnects()
        {
            // With nothing paired, the list holds one placeholder row. Picking it returns to
            // MainActivity and leaves BT_Name as OBDII, with no address.
            Device.Paired = "";
            Tap("buttonConnect");
            Assert.IsType<DeviceListActivity>(Device.Top);
            Assert.Equal(new[] { "No devices have been paired" }, Items("paired_devices"));
            Pick("paired_devices", 0);
            Assert.IsType<MainActivity>(Device.Top);
            Assert.Equal("OBDII", settings.Setting.BT_Name);

            // The fake car listens on a free port. Paired entries are separated by ';' and their
            // fields by ',': name, address, the host and port to reach, and for the headset an
            // AudioVideo class, which keeps it off the list.
            car = new Elm327Server(TestSetup.FreePort()) { Speed = 70, Rpm = 2500 };
            car.Start();
            Device.Paired = "Headset,00:1D:A5:00:00:02,127.0.0.1:1,AudioVideo;OBDII,00:1D:A5:00:00:01,127.0.0.1:" + car.Port;
            Tap("buttonConnect");
            // The row shows the name, a newline and the address in parentheses. Picking it saves
            // the name and address joined by a comma and turns Wi-Fi off.
            Assert.Equal(new[] { "OBDII\n (00:1D:A5:00:00:01)" }, Items("paired_devices"));
            Pick("paired_devices", 0);
            Assert.Equal(("OBDII,00:1D:A5:00:00:01", false), (settings.Setting.BT_Name, settings.Setting.EnableWiFi));
            Assert.Equal("OBDII,00:1D:A5:00:00:01", settings.Load(0, true).BT_Name);

            // Log is passed as the failure message, so a failed connect shows what was logged.
            Assert.True(TestSetup.Until(() => Elm327Comm.IsConnected() && MainTask.CD.Latest.Speed == 70), Log);
            Assert.Contains("[OBDII] Connecting...", Log);
            Assert.True(TestSetup.Until(() => Text("textSpeed") == "70 km/h" && Text("textRpm") == "2500 rpm"));
        }

        [Fact]
        public void WiFi_ConnectsThroughTheDialog_AndReadsTheCar()
        {
            Tap("buttonConnect");
            Tap("button_wifi");
            // The Wi-Fi dialog opens with 192.168.0.10. The typed address and port are saved as
            // strings, together with EnableWiFi true.
            Assert.Equal("192.168.0.10", Text("editTextIp"));
            Type("editTextIp", "127.0.0.1");
            Type("editTextPort", car.Port.ToString());
            Tap("buttonApply");
            var saved = settings.Load(0, true);
            Assert.Equal((true, "127.0.0.1", car.Port.ToString()), (saved.EnableWiFi, saved.TargetIpAddress, saved.TargetTcpPort));

            Assert.True(TestSetup.Until(() => Log.Contains("[127.0.0.1:" + car.Port + "] Connecting...") && Elm327Comm.IsConnected()));
            // Once connected, the log must name the version the fake car reports and PID 015B, the
            // hybrid battery state of charge.
            Assert.True(TestSetup.Until(() => Log.Contains("ELM327 device version : V1.5") && Log.Contains("PID:015B (Hybrid battery SOC)")));
            // Raising the car's speed checks that polling goes on after the first reading.
            car.Speed = 80;
            Assert.True(TestSetup.Until(() => Text("textSpeed") == "80 km/h" && Text("textStatus") == "ELM327 V1.5:ISO15765-4(CAN11/500)"));
            Assert.True(TestSetup.Until(() => TestSetup.Track(AudioSelect.Main).PlaybackRate > 10000));
        }

        [Fact]
        public void ObdServer_RelaysToTheElm327()
        {
            car.Speed = 90;
            using var client = new TcpClient("127.0.0.1", MainTask.SERVER_PORT);
            var stream = client.GetStream();
            // 90 km/h is 0x5A, so the relayed answer to 010D must contain 410D5A: 41 for a mode 01
            // reply, then the PID, then the value.
            Assert.Contains("410D5A", Exchange(stream, "010D"));
            // The notification names Engine, the mode left from the earlier tests. It must return
            // to the running text once the client closes.
            Assert.True(TestSetup.Until(() => Device.Notification.ContentText == "OBD2 Server connected. [Engine]"));
            Assert.Equal(90, MainTask.CD.Latest.Speed);
            client.Close();
            Assert.True(TestSetup.Until(() => !MainTask.Obd2ServerConnected && Device.Notification.ContentText == "Service running. [Engine]"));
        }

        [Fact]
        public void VrpmServer_AnswersVirtually()
        {
            Tap("buttonMode");
            Pick("listViewItems", 4);
            using var client = new TcpClient("127.0.0.1", MainTask.SERVER_PORT);
            var stream = client.GetStream();
            Assert.Contains("ELM327 v1.5", Exchange(stream, "ATZ"));
            Assert.True(TestSetup.Until(() => Device.Notification.ContentText == "OBD2 Server connected. [VRPM_Srv]"));
            // The speed reads 0 for the first 5 seconds, and the server drops a client silent for 3.5.
            Thread.Sleep(1800);
            Assert.Contains("OK", Exchange(stream, "ATE0"));
            Thread.Sleep(1800);
            Assert.Contains("ELM327 v1.5", Exchange(stream, "ATI"));
            Thread.Sleep(1800);
            // One request of three PIDs gets all three, the rpm the virtual one.
            string answer = Exchange(stream, "010D0C05");
            // The regex expects the speed as two hex digits, then 0C with four hex digits, then
            // the coolant plus 40, the OBD-II offset. The rpm is those four digits over 4, so for
            // a VRpm of 2000 the accepted range is 0x1900 to 0x2580 (1600 to 2400 rpm).
            var match = Regex.Match(answer, "410D" + MainTask.CD.Latest.Speed.ToString("X2") + "0C([0-9A-F]{4})05" + (MainTask.CD.Latest.Coolant + 40).ToString("X2"));
            Assert.True(match.Success, answer);
            Assert.InRange(Convert.ToInt32(match.Groups[1].Value, 16) / 4, MainTask.CD.Latest.VRpm * 0.8, MainTask.CD.Latest.VRpm * 1.2);

            // With the server connected the 10-speed table is in use, scaled to RpmMax like the 6-speed one was.
            int[] Table(string name) => (int[])typeof(MainTask).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Equal(Table("Final2").Select(f => (int)(f * (float)MainTask.RpmMax / 7000f)), Table("Final"));
        }

        [Fact]
        public void SplashAndNotification_OpenMainActivity()
        {
            // Both the splash activity and the notification's intent must put a second
            // MainActivity over the first. Back must then bring the first one back to the top.
            foreach (var open in new Action[]
            {
                () => Application.Context.StartActivity(new Intent(Application.Context, typeof(SplashActivity))),
                () => Device.Notification.ContentIntent.Send(),
            })
            {
                var first = Device.Top;
                Device.Run(open);
                Assert.True(TestSetup.Until(() => Device.Top is MainActivity && Device.Top != first && Device.Activities.Count == 2));
                Device.Back();
                Device.Run(() => { });
                Assert.Same(first, Device.Top);
            }
        }

        [Fact]
        public void TimeCredit_RunningOutInAShortSession_SwitchesEffectsOff()
        {
            // With StartTC at 0 and one second of credit, the credit runs out during the test. The
            // effects flag, the log line and the sub track's volume must all follow.
            MainTask.StartTC = 0;
            MainTask.TimeCredit = TimeSpan.FromSeconds(1);
            Assert.True(TestSetup.Until(() => MainTask.TimeCredit == TimeSpan.Zero && !MainTask.EnableEffect));
            Assert.True(TestSetup.Until(() => Log.Contains("the sound effect function has been invalidated.")));
            Assert.True(TestSetup.Until(() => TestSetup.Track(AudioSelect.Sub).Volume == 0f));
        }
    }
}
