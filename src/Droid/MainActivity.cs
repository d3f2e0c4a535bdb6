/*
 * On each start, copies any shipped engine-sound WAV that is not yet on the device, then hands
 * every WAV in the sound folder except the turbo and blow-off ones to EngineSound. It loads the
 * settings and the time credit and passes the saved connection settings to Elm327Comm. It then
 * starts and binds MainTaskService; `_MT` is set only when the binding connects, and from then on
 * MainTask's ValueChanged drives the screen refresh. Most buttons open a list dialog through
 * ShowItems, which applies the picked index to the shared settings and saves them. The Connect
 * button goes through the device list and OnActivityResult to Connect, and Exit saves everything
 * before stopping the service and killing the process.
 */
using System;
using System.IO;
using System.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Android.Widget;
using ES4HV.Droid.Services;

namespace ES4HV.Droid
{
    /// <summary>
    /// The launcher: puts the engine sounds in place, loads the settings and the time credit, starts
    /// and binds MainTaskService, and shows the main screen with its controls.
    /// </summary>
    [Activity(Label = "ES4HV", MainLauncher = true, Theme = "@style/ES4HVTheme")]
    public class MainActivity : Activity
    {
        public const int APP_VERSION = 100;
        public static int CpuPower = 1;
        /// <summary>
        /// Set on exit; the service and its receivers then stop doing anything.
        /// </summary>
        public static bool TerminateAll = false;

        private const int REQUEST_CONNECT_DEVICE = 1;
        /// <summary>
        /// One shared ES4HV_Settings instance used by both the static and the instance members; the
        /// handlers below change its Setting in place and then call Save.
        /// </summary>
        private static ES4HV_Settings settings = ES4HV_Settings.GetInstance;
        /// <summary>
        /// Stays null until the ServiceConnected handler fills it; Connect and the Sound and
        /// Profile handlers call through it.
        /// </summary>
        private MainTask _MT = null;
        private MainTaskServiceConnection serviceConnection = new MainTaskServiceConnection();

        //------------------------------------------------------------------
        // Settings file of the older format
        //------------------------------------------------------------------
        [Serializable]
        public class Settings
        {
            public int AppVersion;
            public string BT_Name;
            public string ES_Name;
            public bool UnitMile;
            public bool UnitF;
            public int VolumeGain;
            public int OpeMode;
            public int SpeedMax;
            public int RpmMax;
            public int RpmWarn;
            public int CoolantHot;
            public int CoolantCool;
            public int BatteryFull;
            public int BatteryEmpty;
            public int ProtocolNo;
            public string CustomProtocol;
            public int SpeedRpmRatio;
            public int ShiftPtRatio;
            public int ThrottleRatio;
            public int LoadRatio;
            public int BlippingRatio;
            public bool KeepScreenON;
            public bool AutoTerminate;
            public int ValueFont;
            public int ValueColor;
            public int ProfileNum;

            /// <summary>
            /// Copies each old-format field one by one into the target passed by ref, so the
            /// caller's variable is updated; any field of the target not named here keeps its
            /// value.
            /// </summary>
            public void CopyTo(ref ES4HV_Settings.STR_Settings setting)
            {
                setting.AppVersion = AppVersion;
                setting.BT_Name = BT_Name;
                setting.ES_Name = ES_Name;
                setting.UnitMile = UnitMile;
                setting.UnitF = UnitF;
                setting.VolumeGain = VolumeGain;
                setting.OpeMode = OpeMode;
                setting.SpeedMax = SpeedMax;
                setting.RpmMax = RpmMax;
                setting.RpmWarn = RpmWarn;
                setting.CoolantHot = CoolantHot;
                setting.CoolantCool = CoolantCool;
                setting.BatteryFull = BatteryFull;
                setting.BatteryEmpty = BatteryEmpty;
                setting.ProtocolNo = ProtocolNo;
                setting.CustomProtocol = CustomProtocol;
                setting.SpeedRpmRatio = SpeedRpmRatio;
                setting.ShiftPtRatio = ShiftPtRatio;
                setting.ThrottleRatio = ThrottleRatio;
                setting.LoadRatio = LoadRatio;
                setting.BlippingRatio = BlippingRatio;
                setting.KeepScreenON = KeepScreenON;
                setting.AutoTerminate = AutoTerminate;
                setting.ValueFont = ValueFont;
                setting.ValueColor = ValueColor;
                setting.ProfileNum = ProfileNum;
            }
        }

        //------------------------------------------------------------------
        // Time credit file of the v1.9.4 format
        //------------------------------------------------------------------
        [Serializable]
        public class TC
        {
            public TimeSpan TimeCredit;

            /// <summary>
            /// Only the remaining time credit carries over from this format.
            /// </summary>
            public void CopyTo(ref ES4HV_Settings.STR_TimeCredit tc)
            {
                tc.Remain = TimeCredit;
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.Main);

            //------------------------------------------------------------------
            // Engine sounds: the shipped ones are copied when missing
            //------------------------------------------------------------------
            string soundFolder = Path.GetDirectoryName(EngineSound.TurboWave);
            // The folder is the one holding the turbo WAV; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(soundFolder);
            // Assets.List gives names relative to EngineSounds, so each one lands next to the
            // turbo WAV; a file already present is not overwritten, so a sound changed on the
            // device survives a restart.
            foreach (string asset in Assets.List("EngineSounds"))
            {
                string path = Path.Combine(soundFolder, asset);
                if (!File.Exists(path))
                {
                    using (var input = Assets.Open("EngineSounds/" + asset))
                    using (var output = File.Create(path))
                    {
                        input.CopyTo(output);
                    }
                }
            }
            // The sound list is ordered by full path, so list positions stay stable across starts;
            // e.g. a folder with b.wav, a.wav and the turbo WAV gives [a.wav, b.wav] as full
            // paths.
            EngineSound.GetInstance.SetAudioData(Directory.GetFiles(soundFolder, "*.wav")
                .Where(file => file != EngineSound.TurboWave && file != EngineSound.BlowoffWave).OrderBy(file => file).ToArray());

            //------------------------------------------------------------------
            // Settings and time credit
            //------------------------------------------------------------------
            settings.Load();
            // The remaining credit goes into MainTask's static TimeCredit, which the screen shows
            // and SaveTimeCredit writes back.
            settings.LoadTC();
            MainTask.TimeCredit = settings.TC.Remain;
            // Elm327Comm gets the saved transport and target before any connection can start.
            ApplyConnectionSettings();

            // Removed before added, so a second start leaves one subscription each.
            Elm327Comm.GetInstance.ServiceMessageReceived -= Elm327CommMessage;
            Elm327Comm.GetInstance.ServiceMessageReceived += Elm327CommMessage;
            EngineSound.GetInstance.ServiceMessageReceived -= EngineSoundMessage;
            EngineSound.GetInstance.ServiceMessageReceived += EngineSoundMessage;
            GpsService.GetInstance.ServiceMessageReceived -= GpsMessage;
            GpsService.GetInstance.ServiceMessageReceived += GpsMessage;

            //------------------------------------------------------------------
            // Main task service
            //------------------------------------------------------------------
            serviceConnection.ServiceConnected += (sender, e) =>
            {
                // From here on `_MT` is usable; the first UpdateScreen is queued to the UI thread
                // so values show without waiting for a change.
                _MT = serviceConnection.Binder.GetMainTaskInstance();
                _MT.ValueChanged += MainTaskValueChanged;
                RunOnUiThread(UpdateScreen);
            };
            // Started before it is bound, so the service's life does not depend on this activity's
            // binding; Exit stops it explicitly.
            StartService(new Intent(this, typeof(MainTaskService)));
            BindService(new Intent(this, typeof(MainTaskService)), serviceConnection, Bind.AutoCreate);

            //------------------------------------------------------------------
            // Controls
            //------------------------------------------------------------------
            FindViewById<Button>(Resource.Id.buttonConnect).Click += (sender, e) =>
            {
                // The chosen device comes back through OnActivityResult under
                // REQUEST_CONNECT_DEVICE.
                StartActivityForResult(new Intent(this, typeof(DeviceListActivity)), REQUEST_CONNECT_DEVICE);
            };

            FindViewById<Button>(Resource.Id.buttonSound).Click += (sender, e) =>
            {
                ShowItems("Sound", EngineSound.ES_Name, index =>
                {
                    // The list index is a position in EngineSound.ES_Name, so the stored name is
                    // the one shown; MainTask rebuilds its sounds from it at once.
                    settings.Setting.ES_Name = EngineSound.ES_Name[index];
                    _MT.SetupEngineSounds(settings.Setting.ES_Name);
                });
            };

            FindViewById<Button>(Resource.Id.buttonMode).Click += (sender, e) =>
            {
                // Debug is left out of the list, so a dialog index has to go through modes and
                // cannot be cast straight to OpMode.
                var modes = Enum.GetValues(typeof(MainTask.OpMode)).Cast<MainTask.OpMode>().Where(mode => mode != MainTask.OpMode.Debug).ToArray();
                ShowItems("Mode", modes.Select(mode => mode.ToString()).ToArray(), index =>
                {
                    // Stored both as an int in the settings and on MainTask's static mode, so the
                    // change takes effect now and is saved by ShowItems.
                    settings.Setting.OpeMode = (int)modes[index];
                    MainTask.OpeMode = modes[index];
                });
            };

            FindViewById<Button>(Resource.Id.buttonProtocol).Click += (sender, e) =>
            {
                // One name for each ProtocolDef entry, so the picked list index equals the
                // protocol number that is stored.
                var names = Enumerable.Range(0, Elm327Comm.ProtocolDef.Length).Select(Elm327Comm.GetInstance.GetProtocolName).ToArray();
                ShowItems("Protocol", names, index =>
                {
                    settings.Setting.ProtocolNo = index;
                    Elm327Comm.GetInstance.ProtocolNo = index;
                });
            };

            FindViewById<Button>(Resource.Id.buttonProfile).Click += (sender, e) =>
            {
                // Slots are numbered 1 to 5, and each is labelled with the ES_Name read by
                // Load(profile, true); a slot with an empty name shows only its number, e.g. "3:
                // ".
                var names = Enumerable.Range(1, 5).Select(profile => profile + ": " + settings.Load(profile, true).ES_Name).ToArray();
                ShowItems("Profile", names, index =>
                {
                    // List index 0 is profile 1.
                    int profile = index + 1;
                    // A slot whose ES_Name is null or empty counts as unused.
                    if (string.IsNullOrEmpty(settings.Load(profile, true).ES_Name))
                    {
                        // An empty slot keeps the current settings.
                        settings.Save(profile);
                    }
                    else
                    {
                        // Loads the profile into the shared settings, then MainTask takes them up;
                        // ShowItems then saves them as the current settings.
                        settings.Load(profile);
                        _MT.LoadSettings();
                    }
                });
            };

            FindViewById<Button>(Resource.Id.buttonExit).Click += (sender, e) =>
            {
                // Exit runs only when the dialog closes with DialogResult true; any other close
                // leaves the app running.
                var dialog = new CommonDialogFragment { Title = "Exit", Message = "Exit ES4HV?" };
                dialog.OnDialogClosed += (s, args) =>
                {
                    if (dialog.DialogResult == true)
                    {
                        Exit();
                    }
                };
                dialog.Show(FragmentManager, "Exit");
            };
        }

        protected override void OnPause()
        {
            base.OnPause();
            // The credit is saved on every pause as well as on Exit.
            SaveTimeCredit();
        }

        protected override void OnDestroy()
        {
            // `_MT` stays null if the service never connected; removing the handler stops MainTask
            // from calling into this destroyed activity.
            if (_MT != null)
            {
                _MT.ValueChanged -= MainTaskValueChanged;
            }
            base.OnDestroy();
        }

        //------------------------------------------------------------------
        // Choice of the ELM327 adapter
        //------------------------------------------------------------------
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Other requests and a cancelled device list are ignored.
            if (requestCode != REQUEST_CONNECT_DEVICE || resultCode != Result.Ok)
            {
                return;
            }

            string address = data.GetStringExtra(DeviceListActivity.EXTRA_DEVICE_ADDRESS);
            // A special address value marks the Wi-Fi choice; the IP address and port then come
            // from a dialog instead.
            if (address == DeviceListActivity.EXTRA_WIFI_SELECTED)
            {
                ShowWiFiDialog();
                return;
            }

            // The address must belong to a bonded device, since First throws when nothing matches;
            // BT_Name is stored as "name,address".
            BluetoothDevice device = BluetoothAdapter.DefaultAdapter.BondedDevices.First(bd => bd.Address == address);
            settings.Setting.BT_Name = device.Name + "," + address;
            // Choosing Bluetooth turns Wi-Fi off and the Wi-Fi dialog turns it on, so the last
            // choice decides the transport.
            settings.Setting.EnableWiFi = false;
            Connect();
        }

        private void ShowWiFiDialog()
        {
            var layout = (LinearLayout)LayoutInflater.Inflate(Resource.Layout.DialogWiFi, null, false);
            EditText ipAddress = layout.FindViewById<EditText>(Resource.Id.editTextIp);
            EditText tcpPort = layout.FindViewById<EditText>(Resource.Id.editTextPort);
            // The dialog is filled with the saved target, and the typed values are stored only
            // when it closes with DialogResult true.
            ipAddress.Text = settings.Setting.TargetIpAddress;
            tcpPort.Text = settings.Setting.TargetTcpPort;

            var dialog = new CommonDialogFragment { Title = "Wi-Fi", Layout = layout };
            dialog.OnDialogClosed += (sender, e) =>
            {
                if (dialog.DialogResult == true)
                {
                    settings.Setting.TargetIpAddress = ipAddress.Text;
                    settings.Setting.TargetTcpPort = tcpPort.Text;
                    // BT_Name is left as it was, so Connect still passes the last Bluetooth name
                    // to StartSamplingAsync.
                    settings.Setting.EnableWiFi = true;
                    Connect();
                }
            };
            dialog.Show(FragmentManager, "WiFi");
        }

        private void Connect()
        {
            // The settings are saved and copied into Elm327Comm before sampling starts, so the
            // connection uses the new transport; the returned task is discarded, not awaited.
            settings.Save();
            ApplyConnectionSettings();
            _ = _MT.StartSamplingAsync(true, settings.Setting.BT_Name);
        }

        /// <summary>
        /// Copies only the four connection values into Elm327Comm's static fields; it runs at start
        /// and before each connect.
        /// </summary>
        private static void ApplyConnectionSettings()
        {
            Elm327Comm.EnableTcpIp = settings.Setting.EnableWiFi;
            Elm327Comm.TargetIpAddress = settings.Setting.TargetIpAddress;
            Elm327Comm.TargetTcpPort = settings.Setting.TargetTcpPort;
            Elm327Comm.BT_Name = settings.Setting.BT_Name;
        }

        /// <summary>
        /// A list dialog whose item tap closes it; the picked index is applied and the settings saved.
        /// </summary>
        private void ShowItems(string title, string[] items, Action<int> apply)
        {
            // Only a SelectedIndex of zero or more is applied and saved; a close without a pick
            // changes nothing.
            var dialog = new CommonDialogFragment { Title = title, Items = items, HideApplyButton = true };
            dialog.OnDialogClosed += (sender, e) =>
            {
                if (dialog.SelectedIndex >= 0)
                {
                    apply(dialog.SelectedIndex);
                    settings.Save();
                }
            };
            dialog.Show(FragmentManager, title);
        }

        //------------------------------------------------------------------
        // Exit
        //------------------------------------------------------------------
        private void Exit()
        {
            // No StopSampling here: it clears the flag that MainTask.TerminateTask needs to end the loops.
            TerminateAll = true;
            // The credit and settings are written before the service stops and the process is
            // killed, because nothing runs after KillProcess.
            SaveTimeCredit();
            settings.Save();
            StopService(new Intent(this, typeof(MainTaskService)));
            Finish();
            // Killing the process after Finish also resets static state such as TerminateAll and
            // the time credit before a later start.
            Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
        }

        private static void SaveTimeCredit()
        {
            // TerminatedTime records when the credit was saved, next to the remaining amount.
            settings.TC.Remain = MainTask.TimeCredit;
            settings.TC.TerminatedTime = DateTime.Now;
            settings.SaveTC();
        }

        //------------------------------------------------------------------
        // Screen and log
        //------------------------------------------------------------------
        private void MainTaskValueChanged(object sender, EventArgs e)
        {
            // The views are changed only through RunOnUiThread, so ValueChanged can be raised from
            // any thread.
            RunOnUiThread(UpdateScreen);
        }

        private void UpdateScreen()
        {
            FindViewById<TextView>(Resource.Id.textSpeed).Text = MainTask.CD.Latest.Speed + " km/h";
            FindViewById<TextView>(Resource.Id.textRpm).Text = MainTask.CurrRpm + " rpm";
            FindViewById<TextView>(Resource.Id.textGear).Text = "Gear " + MainTask.ShiftIdx;
            FindViewById<TextView>(Resource.Id.textStatus).Text = Elm327Comm.ELM327StatMsg;
            // The mm:ss format shows only the minutes and seconds of the TimeSpan; e.g. 1 h 5 min
            // 30 s shows as 05:30.
            FindViewById<TextView>(Resource.Id.textCredit).Text = "Time credit " + MainTask.TimeCredit.ToString(@"mm\:ss");
            FindViewById<TextView>(Resource.Id.textLog).Text = MainTask.CDLog.ConnectLog;
        }

        /// <summary>
        /// Each of these three handlers sends its service's message to MainTask's log with the same
        /// flag set to true.
        /// </summary>
        private static void Elm327CommMessage(object sender, Elm327CommMessageEventArgs e)
        {
            MainTask.AppendLogMsg(e.Message, true);
        }

        private static void EngineSoundMessage(object sender, EngineSoundMessageEventArgs e)
        {
            MainTask.AppendLogMsg(e.Message, true);
        }

        private static void GpsMessage(object sender, GPSServiceMessageEventArgs e)
        {
            MainTask.AppendLogMsg(e.Message, true);
        }
    }
}
