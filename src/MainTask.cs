/*
 * Runs the app's core as three polling loops that share static state. A communication loop reads
 * vehicle data from an ELM327 adapter into the shared CarData. A main loop turns that data into a
 * virtual gear, a virtual rpm and the pitch and volume of several engine sounds. A server loop
 * opens a TCP port on which an external OBD-II client is either relayed to the adapter or answered
 * from the virtual values. StartTask launches the loops once, StartSamplingAsync and StopSampling
 * flip taskEnabled so the loops work or idle, and WaitTerminate cancels them through
 * CancellationTokenSources that each loop disposes and nulls as it exits. A time credit counted
 * down by the main loop gates the sound effects and the server, while log text and a bounded
 * recording queue collect events, GPS values and sampling markers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ES4HV.Droid;

namespace ES4HV
{
    /// <summary>
    /// Singleton reached through GetInstance. Most members are static, so the three loops and the
    /// UI share them without holding the instance; vrpmEx, the echo flags, the table scaling state,
    /// ES and EC live on the instance the loops run on.
    /// </summary>
    public class MainTask
    {
        public const string APP_NAME = "ES4HV";
        
        /// <summary>
        /// Copied each loop from MainActivity.CpuPower, or forced to 3 in Debug mode; values up to
        /// 2 give a 100 ms loop interval and higher values 200 ms.
        /// </summary>
        public static int            CpuPower = 1;

        /// <summary>
        /// Mode the main loop is actually running. It follows OpeMode one loop late, and IsEvMode
        /// and IsHybridMode test this value rather than the requested setting.
        /// </summary>
        private static OpMode        CurrOpMode;
        /// <summary>
        /// Minutes of time credit added each time DebugMode is switched on.
        /// </summary>
        public  const  int           OPERATION_MAX_TIME = 15;
        public  const  int           MAX_SPEED          = 320;
        public  const  int           MAX_RPM            = 9999;
        /// <summary>
        /// Idle floor: virtual rpm is not set below it, and the stall and zero-reading checks use
        /// it as the line between a running engine and a stopped one.
        /// </summary>
        public  const  int           MOTOR_RPM          = 960;
        /// <summary>
        /// Port that ServProc listens on, on all interfaces.
        /// </summary>
        public  const  int           SERVER_PORT        = 35000;

        /// <summary>
        /// Smoothed virtual rpm, updated in the gear block of MainProc, and reported to server
        /// clients as PID 0C.
        /// </summary>
        private        int           vrpmEx;
        /// <summary>
        /// Last rpm value written into a virtual 0C response.
        /// </summary>
        private        int           prevVrpm;

        private static bool          _DebugMode = false;
        /// <summary>
        /// Switching from false to true enables the OBD2 server and adds OPERATION_MAX_TIME minutes
        /// of credit; setting true while already true adds nothing, and switching off takes nothing
        /// back.
        /// </summary>
        public  static bool          DebugMode
        {
            get { return _DebugMode; }
            set
            {
                if ((_DebugMode != value) && value)
                {
                    Obd2ServerEnabled = true;
                    TimeCredit += new TimeSpan(0, OPERATION_MAX_TIME, 0);
                }
                _DebugMode = value;
            }
        }
        /// <summary>
        /// When set, the main loop derives the sub-sound load offset from the engine frequency
        /// instead of LoadRatio.
        /// </summary>
        public  static bool          AutoSoundTunning = false;

        /// <summary>
        /// Period, in MainLoopCount units of 100 ms, at which the main loop mutes and reselects the
        /// engine sound; zero turns this off.
        /// </summary>
        public static int            AutoSoundChangeIntvl = 0;

        /// <summary>
        /// Gates writes of GPS values and sampling markers into CDLog.RecordingData, and while set
        /// AutoTerminate is not raised.
        /// </summary>
        public static bool           RecEnabled = false;
        /// <summary>
        /// Multi-line status text rebuilt on every main loop pass while in debug or replay mode.
        /// </summary>
        public static string         DebugStatus { get; set; }
        /// <summary>
        /// Debug line from CommProc with the gear indices, the last shift event, the exchange time
        /// and the sampling interval.
        /// </summary>
        public static string         TimerText { get; set; }

        /// <summary>
        /// Requested operating mode, loaded from settings; MainProc copies it into CurrOpMode.
        /// </summary>
        public static OpMode         OpeMode { get; set; }

        /// <summary>
        /// Starts at minus one second, so the first main loop pass clamps it to zero and, unless
        /// debug mode or a StartTC above 5 says otherwise, turns the sound effects off.
        /// </summary>
        private static TimeSpan      _TimeCredit = new TimeSpan(0, 0, -1);
        /// <summary>
        /// Assigning turns effects off when the credit is zero or negative outside debug mode, and
        /// raises StartTC to the credit's whole minutes if that is larger: assigning 20 minutes
        /// with StartTC 3 makes StartTC 20, which in turn enables the server. The main loop's
        /// countdown writes _TimeCredit directly, so neither rule runs as the credit drains.
        /// </summary>
        public static TimeSpan       TimeCredit
        {
            get
            {
                return _TimeCredit;
            }
            set 
            { 
                _TimeCredit = value; 
                if (!DebugMode && (_TimeCredit.TotalMinutes <= 0))
                {
                    EnableEffect = false;
                }
                if (StartTC < (int)_TimeCredit.TotalMinutes)
                {
                    StartTC = (int)_TimeCredit.TotalMinutes;
                }
            }
        }
        public static DateTime       ServiceStartTime { get; set; }

        /// <summary>
        /// Public backing field; writing it directly skips the server-enable rule in StartTC.
        /// </summary>
        public static int            _StartTC = 0;
        /// <summary>
        /// Highest whole-minute credit seen. Above 5, or at any assignment in debug mode, it
        /// enables the OBD2 server; elsewhere a value above 5 keeps effects on when credit runs
        /// out, and selects the ten-gear tables in Electric mode or with a server client.
        /// </summary>
        public static int            StartTC
        {
            get { return _StartTC; }
            set 
            {
                _StartTC = value;
                if (DebugMode || (_StartTC > 5))
                {
                    Obd2ServerEnabled = true;
                }
            }
        }
        /// <summary>
        /// Pauses the credit countdown, but only while the credit is 15 minutes or less.
        /// </summary>
        public static bool           TcCountDownDisabled = false;

        /// <summary>
        /// Written into sampling markers as the thousands part by RecordAppVerAndSamplingrate.
        /// </summary>
        public static int            AppVersion = 100;
        /// <summary>
        /// When set, CommProc raises MainTaskTerminated while the adapter is in TIMEOUT after
        /// having reported supported PIDs and recording is off.
        /// </summary>
        public static bool           AutoTerminate { get; set; } = false;
        /// <summary>
        /// The main loop lifts this to at least 160 whenever its gear block runs.
        /// </summary>
        public static int            SpeedMax { get; set; } = MAX_SPEED;
        /// <summary>
        /// Top of the virtual rev range: the gear tables are scaled by RpmMax / 7000 and rpm is
        /// mapped to sound frequency relative to it.
        /// </summary>
        public static int            RpmMax { get; set; } = MAX_RPM;
        /// <summary>
        /// Communication loop period in ms, retuned by CommProc from measured exchange times; the
        /// main loop also reads it to choose its smoothing rate.
        /// </summary>
        public static int            SampInterval = 100;
        /// <summary>
        /// Upper limit for SampInterval.
        /// </summary>
        public static int            MaxInterval = 1500;

        /// <summary>
        /// Set true at the top of every main loop pass; IsAlive clears it and waits for it to
        /// return, and TerminateTask clears it on shutdown.
        /// </summary>
        public static bool           TaskAlive = false;
        public static bool           Terminated = false;

        // MainProcess からアクセスする変数群
        private static bool          isLocaleJa()
        {
            // Debug mode forces English messages even on a Japanese culture.
            return (!DebugMode && localeString.Equals("ja-JP"));
        }
        /// <summary>
        /// Culture name captured in the constructor, such as ja-JP.
        /// </summary>
        private static string        localeString = "";
        /// <summary>
        /// Rpm that drives the sound pitch: virtual or measured depending on mode, plus any
        /// blipping offset once the gear block has run.
        /// </summary>
        public  static int           CurrRpm = 0;
        public  static int           CurrAveRpm = 0;
        /// <summary>
        /// Counts loop time in 100 ms units, adding 1 per 100 ms pass and 2 per 200 ms pass; it
        /// paces the periodic UI refresh and AutoSoundChangeIntvl.
        /// </summary>
        public  static long          MainLoopCount = 0;

        /// <summary>
        /// Dirty flag set by setters, logging and data changes; the main loop raises ValueChanged
        /// and clears it, and while set it also lets the gear block run outside EV mode.
        /// </summary>
        public static bool           ValueChange = false;

        /// <summary>
        /// Text of the last shift or EV transition, shown in replay logs and the debug timer line.
        /// </summary>
        private static string        LastEvent = "";

        /// <summary>
        /// Current virtual gear as an index into Final; index 0 holds zeros, so real gears run from
        /// 1 to ShiftMax.
        /// </summary>
        public static int ShiftIdx { get; set; }
        /// <summary>
        /// Gear suggested by the current speed bands; comparing it with ShiftIdx drives the shift
        /// decisions.
        /// </summary>
        private static int SpeedIdx = 0;
        public static int ShiftMax()
        {
            // Highest gear index: 6 with the six-gear tables, 10 with the ten-gear tables.
            return Final.Length - 1;
        }
        /// <summary>
        /// While set, the speed band proposes its own gear instead of the one above, so lower gears
        /// are held longer.
        /// </summary>
        public static bool SportMode { get; set; } = false;

        // CommProcess からアクセスする変数群
        public static bool           Obd2ServerEnabled = false;
        /// <summary>
        /// True while ServProc has an accepted client; it forces EvRun, limits CommProc polling and
        /// changes several mode tests in the main loop.
        /// </summary>
        public static bool           Obd2ServerConnected = false;
        /// <summary>
        /// Echo state of the emulated adapter used by createVirtualResponse; reset commands and AT
        /// E0/E1 change it.
        /// </summary>
        private        bool          echoOn = true;
        /// <summary>
        /// Linefeed state toggled by AT L0/L1 and reset commands.
        /// </summary>
        private        bool          addLF = true;

        /// <summary>
        /// Listener created on the first active server pass; one client is served at a time.
        /// </summary>
        private static TcpListener   obdServer = null;
        private static TcpClient     obdClient = null;
        /// <summary>
        /// Time the current client connected: virtual responses report speed 0 for 5 s after it,
        /// and CommProc waits 8 s before polling alongside the client.
        /// </summary>
        public  static DateTime      ServConnTime = DateTime.Now;

        /// <summary>
        /// Shared car data: CommProc and ServProc parse into it, GPS updates its speed, and
        /// MainProc reads it and writes virtual values back.
        /// </summary>
        public  static CarData       CD = CarData.GetInstance;
        /// <summary>
        /// Sound engine; the loops and the settings code call it under ES.LockObject.
        /// </summary>
        private        EngineSound   ES = EngineSound.GetInstance;
        /// <summary>
        /// Adapter connection; CommProc and ServProc lock on it so their command and response
        /// exchanges do not interleave.
        /// </summary>
        private        Elm327Comm    EC = Elm327Comm.GetInstance;

        // メインプロセス(for Engine Sound)
        private static int           TargetFreq { get; set; } = 0;
        /// <summary>
        /// TargetFreq is the playback rate computed from CurrRpm; CurrentFreq is the rate actually
        /// sent, closing a delayRate fraction of the gap each loop.
        /// </summary>
        private static int           CurrentFreq { get; set; } = 0;

        private static float         _SettingVolume;
        /// <summary>
        /// Assigning also resets TargetVolume and raises ValueChange; the main loop caps the value
        /// at 0.9 through this setter.
        /// </summary>
        public         float         SettingVolume
        {
            get {
                return _SettingVolume;
            }
            set
            {
                _SettingVolume = value;
                TargetVolume = value;
                ValueChange = true;
            }
        }
        /// <summary>
        /// Recomputed each main loop pass from SettingVolume, speed and rpm.
        /// </summary>
        public static  float         TargetVolume { get; set; } = 0;
        /// <summary>
        /// Level actually sent to the main sound; sub, shift, turbo and blow-off levels are derived
        /// from it.
        /// </summary>
        private static float         CurrentVolume { get; set; } = 0;

        private static int           CurrentSubFreq { get; set; } = 0;
        private static float         CurrentSubVolume { get; set; } = 0;

        /// <summary>
        /// Set from CurrentVolume at each shift and decayed afterwards.
        /// </summary>
        private static float         CurrentShiftVolume { get; set; } = 0;
        private static float         CurrentTurboVolume { get; set; } = 0;

        public  static bool          Mute { get; set; } = false;
        /// <summary>
        /// In debug mode, false silences the main sound.
        /// </summary>
        public  static bool          EnableMain { get; set; } = false;

        /// <summary>
        /// Gates the sub, shift, turbo and blow-off sounds unless StartTC is at least 5; cleared
        /// when the credit runs out.
        /// </summary>
        public  static bool          EnableEffect { get; set; } = true;

        public  static bool          EnableSub { get; set; } = false;
        /// <summary>
        /// Percent of CurrentVolume used as the base sub-sound level.
        /// </summary>
        public  static int           SubVolume { get; set; } = 60;

        public  static bool          EnableShift { get; set; } = false;
        /// <summary>
        /// Percent of CurrentVolume the shift sound starts at.
        /// </summary>
        public  static int           ShiftVolume { get; set; } = 50;

        public  static bool          EnableTurbo { get; set; } = false;
        /// <summary>
        /// Percent used both to scale the turbo level and as its ceiling.
        /// </summary>
        public  static int           TurboVolume { get; set; } = 0;

        public  static bool          EnableBlowoff { get; set; } = false;
        /// <summary>
        /// Divided by 150, not 100, when the blow-off level is computed.
        /// </summary>
        public  static int           BlowoffVolume { get; set; } = 0;

        /// <summary>
        /// Whether the car is treated as running on its motor: forced true in Electric mode or with
        /// a server client, otherwise toggled by the stall and restart checks in MainProc.
        /// </summary>
        public  static bool          EvRun { get; set; } = false;
        /// <summary>
        /// VRPM_Srv counts as EV mode unconditionally, which keeps the main loop's gear block
        /// running on every pass in that mode.
        /// </summary>
        public  static bool          IsEvMode()
        {
            return ((CurrOpMode == OpMode.HV_CVT || CurrOpMode == OpMode.HV_DCT) && EvRun)
                    || (CurrOpMode == OpMode.Electric)
                    || (CurrOpMode == OpMode.VRPM_Srv);
        }
        public static bool IsHybridMode()
        {
            return CurrOpMode == OpMode.HV_CVT || CurrOpMode == OpMode.HV_DCT;
        }

        /// <summary>
        /// 0 for the six-gear tables and 1 for the ten-gear tables; the getter infers it from the
        /// length of Final.
        /// </summary>
        public int ATSelect
        {
            get
            {
                return (Final.Length <= Final1.Length) ? 0 : 1;
            }
            set 
            {
                // Copies of the base tables, so that AdjustFinalRatio scales them once for RpmMax.
                if (value == 0)
                {
                    Final = (int[])Final1.Clone();
                    UpSPD = UpSPD1;
                    DnSPD = DnSPD1;
                    UpRPM = (int[])UpRPM1.Clone();
                    DnRPM = (int[])DnRPM1.Clone();
                }
                else
                {
                    Final = (int[])Final2.Clone();
                    UpSPD = UpSPD2;
                    DnSPD = DnSPD2;
                    UpRPM = (int[])UpRPM2.Clone();
                    DnRPM = (int[])DnRPM2.Clone();
                }
                // Forces AdjustFinalRatio to rescale the new copies on its next call.
                PrevRpmMax = -1;
                // Keeps the gear indices inside the new table, e.g. gear 9 becomes 6 when
                // switching to six gears.
                if ((ShiftIdx >= Final.Length) || (SpeedIdx >= Final.Length))
                {
                    ShiftIdx = SpeedIdx = Final.Length - 1;
                }
            }
        }
        /// <summary>
        /// Active per-gear ratios: virtual rpm is speed times this ratio times a factor, and the
        /// speed bands are rpm divided by it.
        /// </summary>
        private static int[] Final = Final1;
        private static int[] UpRPM = UpRPM1;
        private static int[] DnRPM = DnRPM1;
        private static int[] UpSPD = UpSPD1;
        private static int[] DnSPD = DnSPD1;
        private        int PrevRpmMax = -1;
        /// <summary>
        /// Scales the ratio and shift-rpm tables by RpmMax / 7000, only when RpmMax changed since
        /// the last scaling. At the default 9999, gear 1 of the six-gear table goes from 170 to 242
        /// and its upshift rpm from 2300 to 3285. Reassigning ATSelect first starts from unscaled
        /// copies, so the factor is applied to base values and not on top of an earlier scaling.
        /// </summary>
        private void AdjustFinalRatio()
        {
            if (RpmMax == PrevRpmMax)
                return;

            ATSelect = ATSelect;    // fresh copies of the selected tables
            for (int i = 0; i < Final.Length; i++)
            {
                Final[i] = (int)(Final[i] * (float)RpmMax / 7000f);
                UpRPM[i] = (int)(UpRPM[i] * (float)RpmMax / 7000f);
                DnRPM[i] = (int)(DnRPM[i] * (float)RpmMax / 7000f);
            }
            // Recorded last because the ATSelect assignment above reset it to -1.
            PrevRpmMax = RpmMax;
        }

        /// <summary>
        /// Six-gear tables indexed by gear number; index 0 holds zeros so gear numbers index them
        /// directly.
        /// </summary>
        private static int[] Final1 = { 0, 170, 110, 70,  45,  30,  20 }; // 車速・回転数算出用Final Ratio

        /// <summary>
        /// Upshift rpm per gear before RpmMax scaling; MainProc derives the upshift speeds and the
        /// upPt threshold from it.
        /// </summary>
        private static int[] UpRPM1 = {  0, 
                                     2300, 
                                     2200, 
                                     2100, 
                                     2100, 
                                     2200,  9999
     }; // シフトタイミング判定用回転数
        /// <summary>
        /// Downshift rpm per gear, from which the downshift speeds are derived.
        /// </summary>
        private static int[] DnRPM1 = {  0, 
                                        0, 
                                     1400, 
                                     1600, 
                                     1800, 
                                     1900, 2000
     }; // シフトダウン判定用回転数
        /// <summary>
        /// Starting upshift speeds; the gear block of MainProc overwrites the active speed table
        /// each time it runs.
        /// </summary>
        private static int[] UpSPD1 = {  0, 
                                         10, 
                                            18, 
                                            30, 
                                            47, 
                                            73, 999
     }; // シフトアップ判定用車速
        /// <summary>
        /// Starting downshift speeds, likewise recomputed by the gear block.
        /// </summary>
        private static int[] DnSPD1 = {  0,
                                        0,  
                                         14, 
                                         22, 
                                         39, 
                                         54,  82
     }; // シフトダウン判定用車速

        /// <summary>
        /// Ten-gear counterparts of the tables above, chosen by ATSelect = 1.
        /// </summary>
        private static int[] Final2 = { 0, 180, 132, 95, 68, 48, 36, 30, 25, 21, 18 }; // 車速・回転数算出用Final Ratio

        private static int[] UpRPM2 = { 0, 
                                   2300, 
                                   2300, 
                                   2200, 
                                   2200, 
                                   2100, 
                                   2100, 
                                   2100, 
                                   2150, 
                                   2200,  9999
        };// シフトタイミング判定用回転数

        private static int[] DnRPM2 = { 0, 
                                   0, 
                                   1400, 
                                   1500, 
                                   1600, 
                                   1700, 
                                   1800, 
                                   1900, 
                                   2000, 
                                   2000, 2000
    };// シフトダウン判定用回転数

        private static int[] UpSPD2 = { 0, 
                                      10, 
                                      15, 
                                      21, 
                                      31, 
                                      44, 
                                      59, 
                                      72, 
                                      86, 
                                      104, 999
        };// シフトアップ判定用車速

        private static int[] DnSPD2 = { 0, 
                                    0, 
                                    12, 
                                    17, 
                                    26, 
                                    34, 
                                    43, 
                                    65, 
                                    74, 
                                    88, 
                                    115
         };// シフトダウン判定用車速

        /// <summary>
        /// User tuning values; GetRatio maps each to a factor for which 5 gives 1.0.
        /// </summary>
        public static int SpeedRpmRatio = 5;
        public static int ShiftPtRatio = 5;
        public static int ThrottleRatio = 5;
        public static int LoadRatio = 5;
        public static int BlippingRatio = 5;

        /// <summary>
        /// Linear map 0.5 + r / 10: 0 gives 0.5, 5 gives 1.0, 10 gives 1.5.
        /// </summary>
        private float GetRatio(int srcRatio)
        {
            return 0.5f + ((float)srcRatio / 10);
        }

        /// <summary>
        /// Last GPS position; a coordinate is recorded only when it changes.
        /// </summary>
        public static double Longitude { get; set; }
        public static double Latitude { get; set; }

        // リプレイ時に設定するメンバ変数
        public static DateTime RecStartTime = DateTime.Now;
        /// <summary>
        /// While set, CommProc stops polling the adapter and the server answers from virtual
        /// values.
        /// </summary>
        public static bool ReplayMode { get; set; } = false;
        public static int  ReplayPosition { get; set; } = 0;

        // ログ記録・参照処理用変数
        public const int LOG_REC_MAX = 50;

        /// <summary>
        /// Holds the text log and the recording queue. It is a struct kept in the static CDLog
        /// field, so calls such as CDLog.Enqueue act on that field in place.
        /// </summary>
        [System.Serializable]
        public struct CDL
        {
            public string ConnectLog;
            public System.Collections.Queue RecordingData;

            /// <summary>
            /// Must run before Enqueue; the constructor calls it. The queue is wrapped as
            /// synchronized and created with capacity LOG_REC_MAX.
            /// </summary>
            public void Initialize()
            {
                ConnectLog = "";
                RecordingData = System.Collections.Queue.Synchronized(new System.Collections.Queue(LOG_REC_MAX, 1.0F));
            }

            public void Enqueue(ulong val)
            {
                // Locking SyncRoot makes the count check, the drop of the oldest item and the add
                // one step, so concurrent writers keep the queue at LOG_REC_MAX items or fewer;
                // the 51st value evicts the first.
                lock (RecordingData.SyncRoot)
                {
                    if (RecordingData.Count >= LOG_REC_MAX)
                    {
                        RecordingData.Dequeue();
                    }
                    RecordingData.Enqueue(val);
                }
            }
        }
        /// <summary>
        /// Shared log state: ConnectLog text plus the recording queue of encoded values.
        /// </summary>
        public static CDL CDLog;
        /// <summary>
        /// Values being replayed; its count appears in the debug status.
        /// </summary>
        public static List<ulong> ReplayData = new List<ulong>();

        /// <summary>
        /// The numeric values matter: settings store the mode as an int and
        /// RecordAppVerAndSamplingrate writes the value plus one.
        /// </summary>
        public enum OpMode
        {
            Electric = 0,
            Engine = 1,
            HV_CVT = 2,
            HV_DCT = 3,
            VRPM_Srv = 4,
            Debug = 9,
        }

        /// <summary>
        /// Serialises the read-modify-write of CDLog.ConnectLog by AppendLogMsg and the loops'
        /// exception handlers.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Prepends the message, so ConnectLog reads newest first. The timestamp is taken on the
        /// caller's thread but the write happens on a pool task, so two quick calls may land in
        /// either order.
        /// </summary>
        public static void AppendLogMsg(string msg, bool addTimestamp = false)
        {
            if (addTimestamp)
            {
                msg = DateTime.Now.ToString("HH:mm:ss.fff ") + msg;
            }
            Task.Run(() =>
            {
                lock (LogLock)
                {
                    CDLog.ConnectLog = msg + "\n" + CDLog.ConnectLog;
                }
                ValueChange = true;
            });
        }

        // Mono 版タスク＆キャンセル用
        private static Task taskMain = null;
        /// <summary>
        /// Handles of the three loops started by StartTask.
        /// </summary>
        private static Task taskComm = null;
        private static Task taskServ = null;
        /// <summary>
        /// Work switch read by all three loops: false makes them idle in short sleeps without
        /// exiting. StartTask and StartSamplingAsync set it; StopSampling and TerminateTask clear
        /// it.
        /// </summary>
        private static bool taskEnabled = false;
        public          bool TaskEnabled 
        {
            get
            {
                return taskEnabled;
            }
        }
        /// <summary>
        /// Each loop creates its own source on entry and disposes and nulls it on exit;
        /// WaitTerminate treats null as finished.
        /// </summary>
        public static CancellationTokenSource CancelRequestMain = null;
        public static CancellationTokenSource CancelRequestComm = null;
        public static CancellationTokenSource CancelRequestServ = null;

        // -----------------
        // シングルトンパターン
        // -----------------

        private static MainTask _singletonInstance = null;
        /// <summary>
        /// Created on first access, which runs the constructor and therefore LoadSettings.
        /// </summary>
        public static MainTask GetInstance
        {
            get
            {
                // インスタンスの取得
                if (_singletonInstance == null)
                {
                    _singletonInstance = new MainTask();
                }
                return (_singletonInstance);
            }

        }

        /// <summary>
        /// Starts the three loops once; a second call while taskEnabled is set returns at once.
        /// Setting taskEnabled here lets the loops start working before StartSamplingAsync is
        /// called.
        /// </summary>
        public void StartTask()
        {
            if (taskEnabled)
                return;
            taskEnabled = true;
            taskMain = new Task(() => MainProc());
            taskMain.Start();
            taskComm = new Task(() => CommProc());
            taskComm.Start();
            taskServ = new Task(() => ServProc());
            taskServ.Start();
        }

        /// <summary>
        /// Cancels the loops and waits up to 5 s in total for them to exit, then clears the flags.
        /// </summary>
        public void TerminateTask()
        {
            if (!taskEnabled)
                return;

            // キャンセルの要求
            WaitTerminate(5000);
            taskEnabled = false;

            TaskAlive = false;
            Terminated = true;
        }

        // -----------------
        // Androidアクセス用
        // -----------------
        public event EventHandler<EventArgs> ValueChanged = delegate { };
        /// <summary>
        /// These events start with empty handlers so the loops can raise them with no subscribers;
        /// ValueChanged gets null args for periodic or error refreshes and an EventArgs instance
        /// when a value changed.
        /// </summary>
        public event EventHandler<EventArgs> MainTaskTerminated = delegate { };
        public event EventHandler<EventArgs> ServerStateChanged = delegate { };

        // -----------------
        // コンストラクタ
        // -----------------
        public MainTask()
        {
            // Culture name such as ja-JP, used to choose the language of log messages.
            localeString = System.Threading.Thread.CurrentThread.CurrentCulture + "";
            ServiceStartTime = DateTime.Now;
            // The sound starts at the base frequency.
            TargetFreq = EngineSound.BASE_FREQ;
            CurrentFreq = TargetFreq;
            // On first construction SettingVolume is still 0, so the volume starts silent until
            // LoadSettings assigns it.
            TargetVolume = SettingVolume;
            CurrentVolume = TargetVolume;
            CurrentSubVolume = 0;
            CurrentShiftVolume = 0;
            ReplayMode = false;
            ReplayPosition = 0;
            ValueChange = true;
            Mute = false;
            CD.Initialize();
            // CDLog must be initialised before any Enqueue reaches the recording queue.
            CDLog.Initialize();
            EnableMain = true;
            EnableEffect = true;
            SpeedMax = MAX_SPEED;
            RpmMax = MAX_RPM;
            SubVolume = 60;
            ShiftVolume = 50;
            TurboVolume = 40;
            BlowoffVolume = 30;
            DebugStatus = "";
            TimerText = "";
            // Installs cloned six-gear tables before the settings are read.
            ATSelect = 0;
            SportMode = false;
            TcCountDownDisabled = false;
            // Forces the sound set to load even if its name matches the current selection.
            LoadSettings(true);
        }

        /// <summary>
        /// Copies the persisted settings into the static fields and can be called again later; the
        /// sound set then reloads only when its name changed, unless force is set. An RpmMax change
        /// reaches the gear tables the next time the main loop calls AdjustFinalRatio.
        /// </summary>
        public void LoadSettings(bool force = false)
        {
            var settings = ES4HV_Settings.GetInstance;
            AutoTerminate = settings.Setting.AutoTerminate;
            OpeMode = (OpMode)settings.Setting.OpeMode;
            SpeedMax = settings.Setting.SpeedMax;
            RpmMax = settings.Setting.RpmMax;
            SpeedRpmRatio = settings.Setting.SpeedRpmRatio;
            ShiftPtRatio = settings.Setting.ShiftPtRatio;
            ThrottleRatio = settings.Setting.ThrottleRatio;
            LoadRatio = settings.Setting.LoadRatio;
            BlippingRatio= settings.Setting.BlippingRatio;
            EC.ProtocolNo = settings.Setting.ProtocolNo;
            // A custom protocol string is applied only when it starts with Custom.
            if (settings.Setting.CustomProtocol.StartsWith("Custom"))
            {
                EC.SetCustomProtocol(settings.Setting.CustomProtocol);
            }
            // Gain is stored as a percentage, e.g. 75 becomes 0.75.
            SettingVolume = settings.Setting.VolumeGain / 100f;
            EnableSub = settings.Setting.EnableSub;
            SubVolume = settings.Setting.SubVolume;
            EnableShift = settings.Setting.EnableShift;
            ShiftVolume = settings.Setting.ShiftVolume;
            EnableTurbo = settings.Setting.EnableTurbo;
            TurboVolume = settings.Setting.TurboVolume;
            EnableBlowoff = settings.Setting.EnableBlowoff;
            BlowoffVolume = settings.Setting.BlowoffVolume;
            // Setup Engine sounds
            SetupEngineSounds(settings.Setting.ES_Name, force);
        }
        /// <summary>
        /// Reloads only when forced or when the name differs from the current selection.
        /// </summary>
        public void SetupEngineSounds(string wavName, bool force = false)
        {
            if (force || (!ES.SelectedEsName().Equals(wavName)))
            {
                // Held while swapping sounds because the main loop drives ES under the same lock.
                lock (ES.LockObject)
                {
                    ES.SelectEsByName(wavName, EngineSound.TurboWave, EngineSound.BlowoffWave);
                }
            }
        }



        // -----------------
        // メインプロセス
        // -----------------
        // ②メインプロセス : マイコンからの入力情報を元に、各ステータス値を設定する
        //                   
        //                      ・表示用のタコメーターと風切り音、エンジン音の回転数
        //                      　は、ElmComm.cs で設定した速度情報を元に、計算する。
        //
        //                      ・風切り音の大きさは、車速(Kmh)を元に算出する。
        //                      　本システムのボリュームは、0.0 ～ 1.0 とする。
        //
        //                      ・エンジン音の大きさは、車速(Kmh), 回転数, スロットル開度
        //                      　を元に算出する。本システムのボリュームは、0.0 ～ 1.0 とする。

        private void MainProc()
        {
            // The loop state below lives in locals, so it persists across passes but resets
            // whenever MainProc is started again.
            int speedDiff = 0;          // 車速差
            int speedDiffEx = 0;        // 前回の車速差
            int rpmDiff = 0;    // 回転数差
            int rpmDiffEx = 0;  // 前回の回転数差
            int thrtlDiff = 0;  // スロットル開度差
            int thrtlDiffEx = 0;  // 前回のスロットル開度差
            float gainCtrlVal = 0;
            int blipping = 0;   // ブリッピング
            // Rpm above which an upshift may happen, recomputed in the gear block.
            int upPt = 0;
            // Playback rate for the shift sound: set on each shift and decayed toward zero
            // afterwards.
            int TargetFreqEx = 0;
            int blowoff = 0;    // BOV効果音抑止
            // Turbo target level, halved each pass when boost conditions are not met.
            float turboGainVal = 0;
            // Fraction of the gap to the target that frequency and volume close each pass: 1 jumps
            // straight to the target, 0.1 moves slowly.
            float delayRate = 1;

            DateTime loopDtm = DateTime.Now;
            // Milliseconds since the last shift or EV change, capped near 300000; entering EV sets
            // it to -2000, so time thresholds wait 2 s longer.
            int loopCount = 0;
            // Milliseconds since the throttle difference last changed or a shift happened.
            int thrtlKeepCount = 0;
            // Starts at 10000, so for the first 5 s delayRate is 0.1 and for the next 5 s 0.5,
            // softening the sound at start.
            int ctrlCount = 10000;
            // Hold timers in ms: onDelay must run out before a normal upshift and offDelay before
            // any downshift; every shift sets both.
            int onDelay = 0;     // 加速ON遅延
            int offDelay = 0;    // 加速OFF遅延
            int blipBase = 0;
            // Blip state: 0 none, 1 a single blip, 2 a blip that may fire once more while the car
            // keeps slowing.
            int blipVal = 0;    // ブリッピング値(エンブレ判定用)
            bool isEvRunEx = false;
            int PrevRpm = -1;
            int blipEx = 0;
            // Step offset around 5 for the sub-sound pitch.
            int loadVal = LoadRatio;

            AppendLogMsg("MainProccess started.", true);

            // Created here, so WaitTerminate has nothing to cancel until the loop has started.
            CancelRequestMain = new CancellationTokenSource();
            while (!CancelRequestMain.IsCancellationRequested)
            {
                if (CurrOpMode == OpMode.Debug)
                {
                    CpuPower = 3;
                }
                else
                {
                    CpuPower = MainActivity.CpuPower;
                }
                // Interval of this pass, chosen from CpuPower; the counters and decays below step
                // by it.
                int taskInterval = (CpuPower <= 2) ? 100 : 200;

                try
                {
                    TaskAlive = true;

                    var now = DateTime.Now;
                    // Real elapsed time is used for the countdown, so slow passes still drain the
                    // credit by the right amount.
                    var elapsed = new TimeSpan(now.Ticks - loopDtm.Ticks);
                    loopDtm = now;

                    // Update TC Count Down
                    if (_TimeCredit.TotalSeconds > 0)
                    {
                        // With TcCountDownDisabled the credit stops draining only once it is 15
                        // minutes or less; above that it keeps counting. The field is written
                        // directly, bypassing the TimeCredit setter.
                        if ((TcCountDownDisabled == false) || (_TimeCredit.TotalMinutes > 15))
                        {
                            _TimeCredit -= elapsed;
                        }
                    }
                    // Clamps negative credit to zero. Without debug mode or a StartTC above 5,
                    // effects are turned off; the notice is logged only while EnableEffect was
                    // still on, so it appears once per shutoff.
                    if (_TimeCredit.TotalSeconds <= 0)
                    {
                        _TimeCredit = new TimeSpan(0);
                        if ((DebugMode == false) && (StartTC <= 5))
                        {
                            // Turn off EffectSound
                            if (EnableEffect)
                            {
                                if (isLocaleJa())
                                {
                                    AppendLogMsg("TC残量が無くなりましたので、サウンドエフェクト機能は無効化されました。");
                                }
                                else
                                {
                                    AppendLogMsg("Since the TC remaining amount has gone, the sound effect function has been invalidated.");
                                }
                            }
                            EnableEffect = false;
                        }
                    }

                    // This check comes after the countdown, so credit keeps draining while
                    // sampling is stopped.
                    if (!taskEnabled)
                    {
                        Thread.Sleep(taskInterval);
                        continue;
                    }

                    // Counters step by the nominal interval, not measured time; counting up is
                    // capped and counting down stops at zero.
                    if (loopCount < 300000)
                        loopCount += taskInterval;
                    if (thrtlKeepCount < 300000)
                        thrtlKeepCount += taskInterval;
                    if (onDelay >= taskInterval)
                        onDelay -= taskInterval;
                    else
                        onDelay = 0;
                    if (offDelay >= taskInterval)
                        offDelay -= taskInterval;
                    else
                        offDelay = 0;
                    if (ctrlCount >= taskInterval)
                        ctrlCount -= taskInterval;
                    else 
                        ctrlCount = 0;
    
                    // Compares the two previous passes' throttle differences, since thrtlDiff is
                    // recomputed further down.
                    if (thrtlDiffEx != thrtlDiff)
                    {
                        thrtlKeepCount = 0;
                    }

                    // Applies a requested mode change and resets the throttle baselines so the new
                    // mode starts from zero.
                    if (CurrOpMode != OpeMode)
                    {
                        CurrOpMode = OpeMode;
                        CD.Latest.ThrottleBase = 0;
                        CD.Average.ThrottleBase = 0;
                        CD.Latest.ThrottleRate = 0;
                        CD.Average.ThrottleRate = 0;
                        ValueChange = true;
                    }
                    // Electric mode or a connected server client forces EV running; with StartTC
                    // above 5 it also switches to the ten-gear tables, which resets the gear
                    // scaling.
                    if ((CurrOpMode == OpMode.Electric) || Obd2ServerConnected)
                    {
                        EvRun = true;
                        if ((StartTC > 5) && (ATSelect == 0))
                        {
                            ATSelect = 1;
                        }
                    }

                    // The sound rpm is virtual when running on the motor or in HV_CVT and measured
                    // otherwise.
                    if (EvRun || (CurrOpMode == OpMode.HV_CVT))
                    {
                        CurrRpm = CD.Latest.VRpm;
                        CurrAveRpm = CD.Average.VRpm;
                    }
                    else
                    {
                        if ((CD.Latest.Rpm == 0) && (CD.Previous[0].Rpm > MOTOR_RPM)) // Correct Elm327 processing error.
                        {
                            CD.Latest.Rpm = CD.Previous[0].Rpm;
                        }
                        CurrRpm = CD.Latest.Rpm;
                        CurrAveRpm = CD.Average.Rpm;
                    }

                    // CarData.Equals decides what counts as a change against Previous[1].
                    if (!CD.Equals(CD.Previous[1]))
                    {
                        ValueChange = true;
                    }

                    speedDiffEx = speedDiff;
                    speedDiff = CD.Latest.Speed - CD.Average.Speed;
                    rpmDiffEx = rpmDiff;
                    rpmDiff = CurrRpm - CurrAveRpm;
                    thrtlDiffEx = thrtlDiff;
                    // Scaled throttle change: latest 400, average 300, ThrottleRatio 5 and gear 3
                    // give 100 × 1.0 / 10 × 0.9 = 9; higher gears weigh the same change more.
                    thrtlDiff = Convert.ToInt32((CD.Latest.Throttle - CD.Average.Throttle) * GetRatio(ThrottleRatio) / 10f * (0.75f + ShiftIdx * 0.05f));

                    // Throttle above its idle base as a percent of the remaining travel, with
                    // throttle in tenths of a percent: throttle 500 with base 150 gives 350 / 850
                    // × 100 ≈ 41.
                    CD.Latest.ThrottleRate = Convert.ToInt32((CD.Latest.Throttle - CD.Average.ThrottleBase) / (1000f - CD.Latest.ThrottleBase) * 100);

                    // Adjust Sampling Interval
                    delayRate = (blipVal > 0) ? 1f : ((SampInterval < 300) ? 0.95f : 0.6f);
                    // Default smoothing is 1 while a blip is active, 0.95 when sampling is under
                    // 300 ms and 0.6 otherwise; a running ctrlCount overrides it with 0.1 above
                    // 5000 ms left and 0.5 below.
                    if (ctrlCount > 0)
                    {
                        // some control process has performed.
                        delayRate = (ctrlCount > 5000) ? 0.1f : 0.5f;
                    }

                    // Engine to EV: in a hybrid with the engine running and the car moving, rpm
                    // falling below 320, or a drop of more than 600 rpm from between 960 and 2000
                    // at under 10 % throttle, is read as the engine stopping.
                    if (IsHybridMode() && !EvRun)
                    {
                        if ((CD.Latest.Speed > 0) &&
                            ((PrevRpm > CD.Latest.Rpm && CD.Latest.Rpm < 320) ||
                            ((CD.Average.ThrottleRate < 10) && (CD.Latest.Rpm > MOTOR_RPM) && (CD.Latest.Rpm < 2000) && ((PrevRpm - CD.Latest.Rpm) > 600))))
                        {
                            // Engine Stall
                            EvRun = true;
                        }
                    }
                    else if (!Obd2ServerConnected && (CurrOpMode != OpMode.Electric) && EvRun)
                    {
                        // EV to engine: without a server client and outside Electric mode, a rise
                        // of more than 250 rpm since the last pass, or speed and rpm both 0, ends
                        // EV running.
                        if ((CD.Latest.Rpm > (PrevRpm + 250)) || ((CD.Latest.Speed == 0) && (CD.Latest.Rpm == 0)))
                        {
                            // EV Mode -> Engine restarted
                            EvRun = false;
                        }
                    }

                    // Sport mode starts above gear 2 (six gears) or gear 3 (ten gears) under heavy
                    // throttle, and ends below 10 km/h, when coasting without slowing, or after 9
                    // s without a shift or EV change.
                    if ((ShiftIdx > ((ATSelect == 0) ? 2 : 3))
                        && ((CD.Latest.ThrottleRate > 35) || (CD.Average.ThrottleRate > 30)))
                    {
                        SportMode = true;
                    }
                    else if ((CD.Latest.Speed < 10) || ((CD.Average.ThrottleRate <= 0) && (speedDiff >= 0)) || (loopCount > 9000))
                    {
                        SportMode = false;
                    }

                    // Extra trace text appended to replay log lines.
                    string debugValue = "";
                    if (ReplayMode)
                    {
                        debugValue = "\tS" + CD.Latest.Speed.ToString("D3")
                        + " R" + CD.Latest.Rpm.ToString("D4")
                        + " V" + CD.Latest.VRpm.ToString("D4")
                        + " s" + speedDiff + " t" + thrtlDiff
                        + " T" + CD.Average.ThrottleRate + "%" + (((EvRun == false) && (SportMode)) ? " S" : "");
                    }
                    // On a change of EV state the shift clock restarts; entering EV moves one gear
                    // above the speed gear and holds both shift directions for 3 s.
                    if (isEvRunEx != EvRun)
                    {
                        loopCount = 0;
                        if (EvRun)
                        {
                            // EV mode started
                            ShiftIdx = (SpeedIdx < Final.Length - 1) ? SpeedIdx + 1 : SpeedIdx;
                            loopCount -= 2000;
                            onDelay = 3000;
                            offDelay = 3000;
                            ctrlCount = 1500;
                            SportMode = false;
                            LastEvent = " E/G → EV " + (PrevRpm - CD.Latest.Rpm).ToString("+0000;-0000") + "  ";
                        }
                        else
                        {
                            LastEvent = " EV → E/G       ";
                        }
                        if (ReplayMode)
                        {
                            AppendLogMsg("[" + ShiftIdx.ToString("X") + "/" + SpeedIdx.ToString("X") + "]" + LastEvent + debugValue, true);
                        }
                    }

                    // Shift decision of this pass: true up, false down, null none; the sound block
                    // also reads it to decide whether to limit the frequency step.
                    bool? fWillShiftUpOrDn = null;
                    // The gear, virtual rpm and target frequency block runs only when something
                    // changed or in EV mode; otherwise those values keep the last results.
                    if (ValueChange || (IsEvMode()))
                    {
                        // 必要時、ファイナルギアの設定を行う
                        if ((CD.Latest.Speed == 0) && (CD.Latest.Rpm == 0))
                        {
                            // Standing still with the engine stopped resets to gear 1; a speed
                            // jump of more than 10 km/h from the previous sample jumps to the top
                            // gear.
                            ShiftIdx = SpeedIdx = 1;
                        }
                        else if ((CD.Latest.Speed - CD.Previous[0].Speed) > 10)
                        {
                            ShiftIdx = SpeedIdx = Final.Length - 1;
                        }

                        // ThrottleBase tracks the smallest nonzero throttle seen while moving,
                        // taken as the closed-throttle reading.
                        if (CD.Latest.Speed > 0 && CD.Latest.Throttle > 0)
                        {
                            if ((CD.Latest.ThrottleBase == 0) || (CD.Latest.ThrottleBase > CD.Latest.Throttle))
                            {
                                CD.Latest.ThrottleBase = CD.Latest.Throttle;
                            }
                        }
                        // Rescales the tables only if RpmMax changed.
                        AdjustFinalRatio();
                        float fctr1 = GetRatio(ShiftPtRatio);
                        float fctr2 = 1f + CD.Latest.ThrottleRate / 100f;
                        // Rebuilds the speed bands from the scaled rpm tables: speed = rpm / ratio
                        // × the ShiftPtRatio factor, and upshift speeds also grow with throttle.
                        // At RpmMax 7000, gear 2 of six with factor 1 and 50 % throttle gives an
                        // upshift speed of 2200 / 110 × 1.5 = 30 km/h and a downshift speed of
                        // 1400 / 110 ≈ 12 km/h.
                        for (int gear = 0; gear < Final.Length; gear++)
                        {
                            UpSPD[gear] = (int)(((Final[gear] > 0) ? ((float)UpRPM[gear] / Final[gear]) : 0) * fctr1 * fctr2);
                            DnSPD[gear] = (int)(((Final[gear] > 0) ? ((float)DnRPM[gear] / Final[gear]) : 0) * fctr1);
                            
                            // The band that contains the speed proposes the gear above it (its own
                            // gear in sport mode); a band more than one gear above the current
                            // gear proposes only the current gear plus one.
                            if (UpSPD[gear] <= CD.Latest.Speed && CD.Latest.Speed < UpSPD[gear + 1])
                            {
                                SpeedIdx = (gear > ShiftIdx + 1) ? ShiftIdx + 1 : gear + (SportMode ? 0 : 1);
                            }
                        }
                        // Above 5 km/h, gear 1 is not proposed.
                        if (CD.Latest.Speed > 5 && SpeedIdx == 1)
                        {
                            SpeedIdx = 2;
                        }
                        // Clamps both indices to the table; a zero index further down resets both
                        // to 1.
                        if ((ShiftIdx >= Final.Length) || (SpeedIdx >= Final.Length))
                        {
                            ShiftIdx = SpeedIdx = Final.Length - 1;
                        }
                        // Keeps SpeedMax at 160 or more.
                        if (SpeedMax < 160)
                        {
                            SpeedMax = 160;
                        }
                        if (SpeedIdx >= Final.Length)
                        {
                            SpeedIdx = Final.Length - 1;
                        }
                        else if (SpeedIdx == 0 || ShiftIdx <= 0)
                        {
                            ShiftIdx = SpeedIdx = 1;
                        }

                        // Upshift threshold rises with average throttle: UpRPM 3285, factor 1 and
                        // 20 % throttle give 3285 × 1.3 ≈ 4270; the result is capped at 9999.
                        upPt = (int)(UpRPM[ShiftIdx] * GetRatio(ShiftPtRatio) * (0.9f + CD.Average.ThrottleRate / 50f));
                        if (upPt > MAX_RPM)
                        {
                            upPt = MAX_RPM;
                        }

                        // When a real engine rpm exists and the virtual rpm is already within 150
                        // of it, the current gear is taken as matching and all shift checks are
                        // skipped.
                        bool skipFlag = (!Obd2ServerConnected && (CurrOpMode != OpMode.Electric) && (CD.Latest.Rpm > MOTOR_RPM) && (Math.Abs(CD.Latest.VRpm - CD.Latest.Rpm) < 150));
                        // Downshift checks need the current gear at or above the speed gear, above
                        // gear 2, and offDelay run out; the first matching rule wins and sets its
                        // own hold times.
                        if (!skipFlag && (fWillShiftUpOrDn == null) && ShiftIdx >= SpeedIdx && ShiftIdx > 2 && offDelay <= 0)
                        {
                            // シフトタイミングの設定...
                            if (!Obd2ServerConnected && (CurrOpMode != OpMode.Electric) 
                                && ShiftIdx >= SpeedIdx && CD.Latest.ThrottleRate > 35 && CD.Latest.Rpm > (CD.Latest.VRpm + (1200 - ShiftIdx * 100)))
                            {
                                // Measured rpm well above virtual rpm under heavy throttle means
                                // the real gearbox is lower; the margin shrinks by 100 rpm per
                                // gear, 900 at gear 3.
                                fWillShiftUpOrDn = false;
                                onDelay = 3000;
                                offDelay = 3000;
                                LastEvent = "▼Rpm>>VRpm   ";
                            }
                            else if (!Obd2ServerConnected && (CurrOpMode != OpMode.Electric) 
                                && ShiftIdx > SpeedIdx && CD.Latest.Rpm > (CD.Latest.VRpm + (1200 - ShiftIdx * 50)) && thrtlDiff > 1)
                            {
                                // Same comparison with half the per-gear reduction (1000 at gear
                                // 4), while the throttle keeps opening.
                                fWillShiftUpOrDn = false;
                                onDelay = 3000;
                                offDelay = 2000;
                                LastEvent = "▼Rpm>VRpm " + thrtlDiff.ToString("+00;-00");
                            }
                            else if (ShiftIdx > ((ATSelect == 0) ? 3 : 5) && ShiftIdx >= SpeedIdx && thrtlDiff >= 8 && speedDiff >= 0 
                                && CD.Latest.VRpm < (RpmMax * 0.45f) && !EvRun && CD.Latest.Rpm > CD.Latest.VRpm)
                            {
                                // Throttle kickdowns at low virtual rpm outside EV: a change of at
                                // least 8 above gear 3 (or 5 with ten gears) here, or at least 4
                                // above gear 4 (or 6) in the next rule.
                                fWillShiftUpOrDn = false;
                                onDelay = 4000;
                                offDelay = 3000;
                                LastEvent = "▼Thr8 " + thrtlDiff.ToString("+00;-00") + "   ";
                            }
                            else if (ShiftIdx > ((ATSelect == 0) ? 4 : 6) && ShiftIdx >= SpeedIdx && thrtlDiff >= 4 && speedDiff >= 0 
                                && CD.Latest.VRpm < (RpmMax * 0.45f) && !EvRun && CD.Latest.Rpm > CD.Latest.VRpm)
                            {
                                fWillShiftUpOrDn = false;
                                onDelay = 4000;
                                offDelay = 3000;
                                LastEvent = "▼Thr4 " + thrtlDiff.ToString("+00;-00") + "   ";
                            }
                            else if (ShiftIdx > SpeedIdx && CD.Average.ThrottleRate > (10 + 0.25f * CD.Latest.Speed) && thrtlDiff >= 2)
                            {
                                // Sustained throttle above 10 % plus 0.25 % per km/h (20 % at 40
                                // km/h) with a small opening step steps down when the speed gear
                                // is lower.
                                fWillShiftUpOrDn = false;
                                onDelay = 4000;
                                offDelay = 2500;
                                LastEvent = "▼Thr2 " + thrtlDiff.ToString("+00;-00") + "   ";
                            }
                            else if (ShiftIdx > SpeedIdx && CD.Average.ThrottleRate <= 0 && thrtlKeepCount > 6000)
                            {
                                // A closed throttle held for over 6 s steps down toward the speed
                                // gear.
                                fWillShiftUpOrDn = false;
                                onDelay = 4000;
                                offDelay = 2500;
                                LastEvent = "▼Thr0  " + ShiftIdx.ToString("X") + "→" + (ShiftIdx - 1).ToString("X") + "  ";
                            }
                            else
                            {
                                // Slowing by more than 3 km/h against the average, or any slowing
                                // with the throttle not opening, downshifts from higher gears
                                // unless a blip is active; failing those, a gap of more than one
                                // gear to the speed gear closes by one.
                                if ((blipVal == 0) && (ShiftIdx > ((ATSelect == 0) ? 3 : 4)) && speedDiff < (-3))
                                {
                                    fWillShiftUpOrDn = false;
                                    onDelay = 5000;
                                    offDelay = 1500;
                                    LastEvent = "▼Speed " + speedDiff.ToString("+00;-00") + "  ";
                                }
                                else if ((blipVal == 0) && (ShiftIdx > ((ATSelect == 0) ? 3 : 4)) && speedDiff < 0 && thrtlDiff <= 0)
                                {
                                    fWillShiftUpOrDn = false;
                                    onDelay = 7000;   // ダウンシフト処理の処理
                                    offDelay = 1500;  // の禁則処理
                                    LastEvent = "▼Sp&Th  " + speedDiff.ToString("+00;-00") + "  ";
                                }
                                else if (ShiftIdx > SpeedIdx + 1)
                                {
                                    fWillShiftUpOrDn = false;
                                    onDelay = 3000;
                                    offDelay = 1500;
                                    LastEvent = "▼Speed " + ShiftIdx.ToString("X") + "→" + (ShiftIdx - 1).ToString("X") + "  ";
                                }
                            }
                        }

                        // Upshift checks need the virtual rpm above idle, the current gear at or
                        // below the speed gear and not the top; they run only after onDelay or
                        // near 90 % of RpmMax. If both blocks match in one pass, this later result
                        // replaces the downshift, which just set onDelay, so that case needs the
                        // 90 % condition.
                        if (!skipFlag && CD.Latest.VRpm > MOTOR_RPM 
                            && ShiftIdx <= SpeedIdx && ShiftIdx < Final.Length - 1)
                        {
                            if (onDelay <= 0 || CD.Latest.VRpm > (RpmMax * 0.9f))
                            {
                                // Light throttle while accelerating for over 12 s, virtual rpm
                                // well above measured rpm, or steady acceleration after 1.5 s each
                                // move up one gear.
                                if ((loopCount > 12000) && ShiftIdx <= SpeedIdx && CD.Average.ThrottleRate < 10 && speedDiff > 0)
                                {
                                    fWillShiftUpOrDn = true;
                                    onDelay = 5000;
                                    offDelay = 5000;
                                    LastEvent = "▲Time>12 OD ";
                                }
                                else if ((loopCount > 2500) && ShiftIdx < SpeedIdx && !EvRun && rpmDiff >= 0 && thrtlDiff <= 0  && (CD.Average.VRpm > (CD.Average.Rpm + (Final[ShiftIdx] * 5))))
                                {
                                    fWillShiftUpOrDn = true;
                                    onDelay = 3000;
                                    offDelay = 3000;
                                    LastEvent = "▲VRpm>Rpm T-";
                                }
                                else if ((loopCount > 1500) && ShiftIdx < SpeedIdx && CD.Average.ThrottleRate > 5 && speedDiff > 0)
                                {
                                    fWillShiftUpOrDn = true;
                                    onDelay = 1700 + ShiftIdx * 100;
                                    offDelay = 2500;
                                    LastEvent = "▲Speed " + (SpeedIdx - 1) + "→" + SpeedIdx + "  ";
                                }
                                else if (((onDelay <= 0) && (CD.Latest.VRpm > upPt)) || ((loopCount > 1500) && (CD.Latest.VRpm > (RpmMax * 0.9f))))
                                {
                                    // Rpm over upPt, or over 90 % of RpmMax after 1.5 s, upshifts
                                    // only when average throttle exceeds 10 %.
                                    if (CD.Average.ThrottleRate > 10)
                                    {
                                        fWillShiftUpOrDn = true;

                                        onDelay = 1300 + ShiftIdx * 100;
                                        offDelay = 2500;
                                        LastEvent = "▲VRpm>" + upPt.ToString("D4") + "  "; 
                                    }
                                }
                            }
                        }

                        // Upshift: the shift sound starts at CurrentFreq / 1.059², e.g. 20000
                        // becomes 17834, at ShiftVolume percent of the current level.
                        if (fWillShiftUpOrDn == true)
                        {
                            // シフトアップ...
                            ShiftIdx++;
                            TargetFreqEx = Convert.ToInt32(CurrentFreq / Math.Pow(1.059f, 2));
                            loopCount = 0;
                            thrtlKeepCount = 0;
                            CurrentShiftVolume = CurrentVolume * (ShiftVolume / 100f);

                            blipVal = 0;

                            delayRate = (ATSelect > 0) ? 1 : 0.95f;

                            // A blow-off is armed above 2500 rpm and 20 % throttle; its value, a
                            // tenth of the current frequency, is consumed once by the blow-off
                            // block.
                            if ((CurrRpm > 2500) && CD.Average.ThrottleRate > 20)
                            {
                                blowoff = CurrentFreq / 10;
                                LastEvent += " BO ";
                            }
                            else
                            {
                                LastEvent += "    ";
                            }

                            if (ReplayMode)
                            {
                                AppendLogMsg("[" + ShiftIdx.ToString("X") + "/" + SpeedIdx.ToString("X") + "]" + LastEvent + debugValue, true);
                            }
                        }
                        else if (fWillShiftUpOrDn == false)
                        {
                            // シフトダウン
                            ShiftIdx--;
                            loopCount = 0;
                            thrtlKeepCount = 0;

                            // A downshift in a higher gear while the throttle closes starts a blip
                            // when effects are on: level 2 when also slowing by more than 5 km/h,
                            // otherwise 1.
                            if (EnableEffect && (ShiftIdx > ((ATSelect == 0) ? 2 : 3)) && (thrtlDiff < 0))
                            {
                                // エンブレ対処開始フラグ
                                blipVal = ((ShiftIdx > ((ATSelect == 0) ? 3 : 4)) && (speedDiff < (-5))) ? 2 : 1;
                                LastEvent += " BL" + blipVal;
                            }
                            else
                            {
                                LastEvent += "    ";
                            }
                            // エンブレ対策用ブリッピング値算出
                            if ((blipVal > 0) && (CD.Latest.VRpm < 3000))
                            {
                                // Blip size scales with the gear ratio, capped at 700, then by
                                // BlippingRatio / 6: ratio 100 gives 600 and adds 500 rpm at
                                // BlippingRatio 5. A new blip adds to one still decaying.
                                blipBase = (Final[ShiftIdx] * 6);
                                if (blipBase > 700)
                                {
                                    blipBase = 700;
                                }

                                blipping += (int)(blipBase * BlippingRatio / 6f);
                                delayRate = 1;
                            }

                            // Downshift: the shift sound starts at CurrentFreq × 1.059², above the
                            // current pitch.
                            TargetFreqEx = Convert.ToInt32(CurrentFreq * Math.Pow(1.059f, 2));
                            CurrentShiftVolume = CurrentVolume * (ShiftVolume / 100f);

                            if (ReplayMode)
                            {
                                AppendLogMsg("[" + ShiftIdx.ToString("X") + "/" + SpeedIdx.ToString("X") + "]" + LastEvent + debugValue, true);
                            }
                        }

                        // 表示速度を疑似的に調整
                        CD.Latest.VRpm = (int)(CD.Latest.Speed * Final[ShiftIdx] * (0.75f + (SpeedRpmRatio / 20f))) + 10 - (CurrentFreq % 10);
                        // The virtual rpm above is speed × gear ratio × (0.75 + SpeedRpmRatio /
                        // 20) plus an offset of 1 to 10 from the last digit of CurrentFreq: 50
                        // km/h, ratio 64 and SpeedRpmRatio 5 give 3200 plus the offset. It is
                        // floored at idle and at standstill.
                        if (((CD.Latest.Speed == 0) && (CD.Latest.Rpm == 0)) || (CD.Latest.VRpm < MOTOR_RPM))
                        {
                            CD.Latest.VRpm = MOTOR_RPM;
                        }

                        // vrpmEx follows faster downward than upward: from 1000 toward 2000 it
                        // becomes 1300, from 2000 toward 1000 it becomes 1100.
                        if (CD.Latest.VRpm > vrpmEx)
                        {
                            vrpmEx = (int)(vrpmEx + ((CD.Latest.VRpm - vrpmEx) * 0.3f));
                        }
                        else
                        {
                            vrpmEx = (int)(vrpmEx + ((CD.Latest.VRpm - vrpmEx) * 0.9f));
                        }

                        // Blipping is added to the rpm used for pitch, not to the stored virtual
                        // or measured rpm.
                        if (EvRun || (CurrOpMode == OpMode.HV_CVT))
                        {
                            CurrRpm = CD.Latest.VRpm + blipping;
                        }
                        else if ((CurrOpMode == OpMode.Engine) || (CurrOpMode == OpMode.HV_DCT))
                        {
                            CurrRpm = CD.Latest.Rpm + blipping;
                        }
                        // Outside Engine mode and without a client, the rpm used for pitch is at
                        // least idle. Frequency is linear in rpm: at RpmMax 9999, 3000 rpm lands
                        // about 8600 above BASE_FREQ.
                        float tmp_rpm = ((!Obd2ServerConnected) && (CurrOpMode != OpMode.Engine) && (CurrRpm < MOTOR_RPM)) ? MOTOR_RPM : CurrRpm;
                        TargetFreq = EngineSound.BASE_FREQ + (int)((28664.998f / RpmMax) * tmp_rpm);

                        // Creeping off with throttle below 7 km/h makes the sound follow at once.
                        if ((CD.Latest.Speed > 0) && (CD.Latest.Speed < 7) && (CD.Latest.ThrottleRate > 0))
                        {
                            delayRate = 1;
                        }

                        // The automatic load offset grows with frequency (8600 above base gives
                        // 2); otherwise it is LoadRatio, or a neutral 5 without effects.
                        if (AutoSoundTunning)
                        {
                            loadVal = (int)(((float)TargetFreq - EngineSound.BASE_FREQ) / 38588 * 10);
                        }
                        else
                        {
                            if (EnableEffect)
                                loadVal = LoadRatio;
                            else
                                loadVal = 5;
                        }
                    }

                    // Limitter
                    if (SettingVolume > 0.9f)
                    {
                        // Maximum volume must be 0.9.
                        SettingVolume = 0.9f;
                    }

                    // Target volume by case: silent when a car in Engine mode is stopped; in
                    // hybrid, electric or client-connected driving under 30 km/h it scales by 0.25
                    // + speed / 40 (0.75 at 20 km/h); other non-EV driving under 10 km/h uses 0.5
                    // + speed / 20.
                    if (!Obd2ServerConnected && (CurrOpMode == OpMode.Engine) && (CD.Average.Speed < 1) && (CD.Average.Rpm == 0))
                    {
                        TargetVolume = 0;
                    }
                    else if ((Obd2ServerConnected || IsHybridMode() || (CurrOpMode == OpMode.Electric)) && (CD.Average.Speed < 30))
                    {
                        TargetVolume = SettingVolume * (0.25f + CD.Average.Speed / 40f);
                    }
                    else if (!IsEvMode() && (CD.Average.Speed < 10))
                    {
                        TargetVolume = SettingVolume * (0.5f + CD.Average.Speed / 20f);
                    }
                    else
                    {
                        // 音量の大きさは、SettingVolume を基本として、さらに中高速域は高めに調整する
                        TargetVolume = SettingVolume + SettingVolume * ((CD.Average.Speed < 60) ? (CD.Average.Speed / 600f) : 0.1f);

                        // 音量の大きさは、EG回転数の高さも関係する（過回転の時に音量が大きくなるような仕組み）
                        if (CurrRpm > MOTOR_RPM)
                        {
                            // Each 2000 rpm above idle adds a tenth of SettingVolume: 0.8 at 60
                            // km/h and 2960 rpm gives 0.8 + 0.08 + 0.08 = 0.96, so the target can
                            // exceed the 0.9 cap on SettingVolume.
                            TargetVolume += SettingVolume * ((CurrRpm - MOTOR_RPM) / 20000.0f);
                        }
                        if (EvRun)
                        {
                            // EV走行中は、
                            TargetVolume *= 0.9f;
                        }
                    }

                    // The sound calls below run under ES.LockObject, shared with settings reloads
                    // and sound changes.
                    lock (ES.LockObject)
                    {
                        // A mute-all request zeroes every level at once.
                        if (ES.MuteAllRequested)
                        {
                            TargetVolume = 0;
                            CurrentVolume = 0;
                            CurrentSubVolume = 0;
                            CurrentShiftVolume = 0;
                            CurrentTurboVolume = 0;
                        }

                        // マスターバーの最大値-最小値操作 ⇒ OK !
                        if (ES.IsEnabled(EngineSound.AudioSelect.Main))
                        {
                            // Without a shift this pass and with smoothing below 1, each step is
                            // limited to about 2 % of the current frequency (0.059 / 3): from
                            // 20000 toward 26000 with delayRate 0.95 the step becomes about 393.
                            if (!fWillShiftUpOrDn.HasValue)
                            {
                                // シフトアップ/ダウンが起きる場合は、周波数の増減速度を早くする
                                float diffFreq = Math.Abs(TargetFreq - CurrentFreq);
                                float diffTime = ((delayRate == 1) ? 1.5f : 3);

                                if (delayRate < 1 && diffFreq > (CurrentFreq * (0.059f / diffTime)))
                                {
                                    delayRate = (CurrentFreq * (0.059f / diffTime)) / diffFreq;
                                }
                            }

                            CurrentFreq = Convert.ToInt32(CurrentFreq + ((TargetFreq - CurrentFreq) * delayRate));
                            // Floor for the main playback rate.
                            if (CurrentFreq < 1102) CurrentFreq = 1102;
                            ES.SetPlaybackRate(EngineSound.AudioSelect.Main, CurrentFreq);

                            // Muting or adapter errors fade every level by 40 % per pass instead
                            // of following the target.
                            if (Mute || (Elm327Comm.ELM327ErrorCounter > 0))
                            {
                                CurrentVolume *= 0.6f;
                                CurrentSubVolume *= 0.6f;
                                CurrentShiftVolume *= 0.6f;
                                CurrentTurboVolume *= 0.6f;
                            }
                            else
                            {
                                CurrentVolume += (TargetVolume - CurrentVolume) * delayRate;
                            }
                            if (DebugMode && (EnableMain == false))
                            {
                                ES.SetVolume(EngineSound.AudioSelect.Main, 0);
                            }
                            else
                            {
                                ES.SetVolume(EngineSound.AudioSelect.Main, CurrentVolume);
                            }
                        }

                        // Effect sounds run when effects are on or StartTC is at least 5;
                        // otherwise they are zeroed.
                        if (EnableEffect || StartTC >= 5)
                        {
                            // 最小回転数時のオーディオファイル(こもり音)の再生 ⇒ OK !
                            if (DebugMode || EnableSub)
                            {
                                if (ES.IsEnabled(EngineSound.AudioSelect.Sub))
                                {
                                    // Sub pitch starts five 1.059 steps below the main frequency,
                                    // moves by loadVal − 5 steps, then rises by one to two steps
                                    // with sqrt(rpm / RpmMax).
                                    float modulus = 1.059f;
                                    float tmpFreq = CurrentFreq;
                                    tmpFreq /= (float)Math.Pow(modulus, 5);
                                    if (loadVal > 5)
                                    {
                                        tmpFreq *= (float)Math.Pow(modulus, loadVal - 5);
                                    }
                                    else if (loadVal < 5)
                                    {
                                        tmpFreq /= (float)Math.Pow(modulus, 5 - loadVal);
                                    }

                                    // Sub level is SubVolume percent of the main level, plus up to
                                    // 0.1 from the rpm skew when not muted.
                                    gainCtrlVal = CurrentVolume * (SubVolume / 100f);
                                    float c_skew = (float)Math.Sqrt((float)CurrRpm / RpmMax);


                                    tmpFreq *= (float)Math.Pow(modulus, 1 + c_skew);
                                    if (!Mute)
                                    {
                                        gainCtrlVal += (c_skew / 10);
                                    }


                                    // Softened for 3 s after a shift: half level at loopCount 0,
                                    // three quarters at 1500, full at 3000; the negative count
                                    // after entering EV makes it lower still, a sixth at -2000.
                                    if (loopCount < 3000)
                                    {
                                        gainCtrlVal -= (gainCtrlVal / 2f) - (gainCtrlVal / 2f / 3000f) * loopCount;
                                    }

                                    // A rate of 1 makes the sub pitch and level jump to their
                                    // targets every pass.
                                    float d_rate = 1;

                                    CurrentSubFreq = Convert.ToInt32(CurrentSubFreq + ((tmpFreq - CurrentSubFreq) * d_rate));
                                    ES.SetPlaybackRate(EngineSound.AudioSelect.Sub, CurrentSubFreq);

                                    CurrentSubVolume += (gainCtrlVal - CurrentSubVolume) * d_rate;
                                    ES.SetVolume(EngineSound.AudioSelect.Sub, CurrentSubVolume);
                                }
                                else
                                {
                                    ES.SetVolume(EngineSound.AudioSelect.Sub, 0);
                                }
                            }
                            else
                            {
                                ES.SetVolume(EngineSound.AudioSelect.Sub, 0);
                            }

                            // シフト音のオーディオファイル再生...
                            if (DebugMode || EnableShift)
                            {
                                if (ES.IsEnabled(EngineSound.AudioSelect.Shift))
                                {
                                    // The shift sound plays at TargetFreqEx with the decaying
                                    // shift level.
                                    ES.SetPlaybackRate(EngineSound.AudioSelect.Shift, TargetFreqEx);
                                    ES.SetVolume(EngineSound.AudioSelect.Shift, CurrentShiftVolume);
                                }
                                else
                                {
                                    ES.SetVolume(EngineSound.AudioSelect.Shift, 0);
                                }
                            }
                            else
                            {
                                ES.SetVolume(EngineSound.AudioSelect.Shift, 0);
                            }

                            // ターボ音のオーディオファイル再生...
                            if (DebugMode || EnableTurbo)
                            {
                                if (ES.IsEnabled(EngineSound.AudioSelect.Turbo))
                                {
                                    float addRate = 0.1f;
                                    // Boost builds when 2 s have passed since a shift, rpm is not
                                    // falling, no blip is active, speed is over 45 or rpm over
                                    // 1800, and throttle is over 15 %.
                                    if ((loopCount > 2000) && (rpmDiff >= 0) && (blipVal == 0)
                                        && ((CD.Latest.Speed > 45) || (CurrRpm > 1800))
                                        && (CD.Average.ThrottleRate > 15))
                                    {
                                        turboGainVal = (float)loopCount / 20000;
                                        // Turbo pitch = sqrt(CurrentFreq) × 100 × (1.5 +
                                        // sqrt(throttle) / 10): 22500 at 25 % gives 150 × 100 ×
                                        // 2.0 = 30000.
                                        float TurboModulus = 1.5f + ((float)Math.Sqrt(CD.Average.ThrottleRate)) / 10;
                                        int tmpFreq = Convert.ToInt32(Math.Sqrt(CurrentFreq) * 100 * TurboModulus);
                                        ES.SetPlaybackRate(EngineSound.AudioSelect.Turbo, tmpFreq);

                                        // Level is a fifth of the main level times TurboVolume
                                        // percent, capped at TurboVolume percent.
                                        turboGainVal = CurrentVolume / 5f * (TurboVolume / 100f);
                                        if (turboGainVal > TurboVolume / 100f)
                                        {
                                            turboGainVal = TurboVolume / 100f;
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise the target halves each pass and the level
                                        // follows twice as fast.
                                        turboGainVal /= 2;
                                        addRate = 0.2f;
                                    }
                                    CurrentTurboVolume += (turboGainVal - CurrentTurboVolume) * addRate;
                                    ES.SetVolume(EngineSound.AudioSelect.Turbo, CurrentTurboVolume);

                                }
                                else
                                {
                                    ES.SetVolume(EngineSound.AudioSelect.Turbo, 0);
                                }
                            }
                            else
                            {
                                ES.SetVolume(EngineSound.AudioSelect.Turbo, 0);
                            }

                            // ブローオフ音のオーディオファイル再生...
                            if (DebugMode || EnableBlowoff)
                            {
                                if (ES.IsEnabled(EngineSound.AudioSelect.Blowoff))
                                {
                                    // Plays once per armed blow-off, at the current frequency less
                                    // the armed value, then disarms.
                                    if (blowoff > 0)
                                    {
                                        int tmpFreq = CurrentFreq - blowoff;

                                        // Level is BlowoffVolume / 150 of the main level, times
                                        // 0.3 + speed / 150 below 75 km/h and 0.8 from 75 km/h.
                                        float BlowoffVol = CurrentVolume * (BlowoffVolume / 150f) * ((CD.Latest.Speed < 75) ? (0.3f + (float)CD.Latest.Speed / 150) : 0.8f);
                                        ES.PlayOneTime(EngineSound.AudioSelect.Blowoff, tmpFreq,
                                            BlowoffVol);

                                        blowoff = 0;
                                    }
                                }
                                else
                                {
                                    ES.SetVolume(EngineSound.AudioSelect.Blowoff, 0);
                                }
                            }
                            else
                            {
                                ES.SetVolume(EngineSound.AudioSelect.Blowoff, 0);
                            }
                        }
                        else
                        {
                            // With effects off, the effect levels are cleared so they restart from
                            // silence.
                            CurrentSubVolume = 0;
                            CurrentShiftVolume = 0;
                            CurrentTurboVolume = 0;
                            ES.SetVolume(EngineSound.AudioSelect.Sub, 0);
                            ES.SetVolume(EngineSound.AudioSelect.Shift, 0);
                            ES.SetVolume(EngineSound.AudioSelect.Turbo, 0);
                            ES.SetVolume(EngineSound.AudioSelect.Blowoff, 0);
                        }
                    }

                    // The debug status lists speed, measured and virtual rpm, throttle values,
                    // gear indices, timers, sound state and recording or replay progress.
                    if (DebugMode || ReplayMode)
                    {
                        DebugStatus = "Spd=" + CD.Latest.Speed.ToString().PadLeft(3) + " RPM= " + CD.Latest.Rpm.ToString().PadLeft(4) + "/" + CD.Latest.VRpm.ToString().PadLeft(4);

                        if (CD.Latest.Rpm > 0)
                        {
                            DebugStatus += " (" + (CD.Latest.VRpm - CD.Latest.Rpm).ToString().PadLeft(4) + ")";
                        }
                        DebugStatus += "\n" +
                            "Thr= " + (CD.Latest.Throttle / 10).ToString().PadLeft(2) + "/" + (CD.Average.Throttle / 10).ToString().PadLeft(2) + "/" + (CD.Average.ThrottleBase / 10).ToString().PadLeft(2) + " " + thrtlDiff.ToString().PadLeft(3) + "(" + CD.Average.ThrottleRate.ToString().PadLeft(2) + "%) " + ShiftIdx + "/" + SpeedIdx + ((SportMode) ? " S": "");
                        DebugStatus += "\n" + 
                            "Rpm=" + rpmDiff.ToString().PadLeft(5) + " " + upPt + " " + blipping + "/" + blipEx + " BL" + blipVal;
                        DebugStatus += "\n" +
                            "Spd=" + speedDiff.ToString().PadLeft(5) + " T=" + (((loopCount < 99000) ? loopCount : 99000) / 1000.0f).ToString("F1") + " G=" + (onDelay / 1000.0f).ToString("F1") + "/" + (offDelay / 1000.0f).ToString("F1");
                        DebugStatus += "\n" +
                            "F=" + (CurrentFreq / 1000F).ToString("F1").PadLeft(4) + " V=" + CurrentVolume.ToString("F2").PadLeft(4) + "(" + CurrentSubVolume.ToString("F2") + ") f=" + delayRate.ToString("F1");
                        if (!ReplayMode)
                        {
                            DebugStatus += "\n" + RecStartTime.ToString("MM/dd HH:mm") + " - " + CDLog.RecordingData.Count;
                        }
                        else
                        {
                            DebugStatus += "\nReplaying - " + ReplayPosition.ToString() + " / " + ReplayData.Count.ToString();
                        }
                    }

                    // Shift-sound rate decay: each pass subtracts a sixteenth of its gap to
                    // CurrentFreq, times taskInterval / 100 in integer division (1 or 2), and
                    // drops to zero once smaller than one step.
                    if (TargetFreqEx != 0)
                    {
                        int offset = Math.Abs(CurrentFreq - TargetFreqEx) / 16 * (taskInterval / 100);
                        if (TargetFreqEx >= 0)
                        {
                            TargetFreqEx -= offset;
                        }
                        else
                        {
                            TargetFreqEx += offset;
                        }
                        if (Math.Abs(TargetFreqEx) < offset)
                        {
                            TargetFreqEx = 0;
                        }
                    }

                    // The shift level loses a sixteenth per 100 ms of interval.
                    if (CurrentShiftVolume != 0)
                    {
                        float offset = CurrentShiftVolume / 16f * (taskInterval / 100);
                        if (CurrentShiftVolume >= 0)
                        {
                            CurrentShiftVolume -= offset;
                        }
                        else
                        {
                            CurrentShiftVolume += offset;
                        }
                        if (Math.Abs(CurrentShiftVolume) < offset)
                        {
                            CurrentShiftVolume = 0;
                        }
                    }

                    // Blip decay per pass is the gear ratio × 5 / 15 (ratio 100 gives 33), scaled
                    // by the interval and, while a blip hold runs, by 1 + offDelay / 3000 (33
                    // becomes 49 at 1500). Reaching zero ends a level-1 blip.
                    if (blipping != 0)
                    {
                        blipEx = (int)(Final[ShiftIdx] * 5 / 15f);
                        blipEx *= (taskInterval / 100);
                        if (blipVal > 0 && offDelay > 0)
                        {
                            blipEx = (int)(blipEx * (1 + offDelay / 3000f));
                        }
                        if (blipping > 0)
                        {
                            blipping -= blipEx;
                        }
                        else
                        {
                            blipping += blipEx;
                        }
                        if (Math.Abs(blipping) < blipEx)
                        {
                            blipping = 0;
                            if (blipVal <= 1)
                            {
                                blipVal = 0;
                            }
                        }
                        // A level-2 blip fires once more at double size if the car is still not
                        // accelerating above 3 km/h, and holds shifts for 3 s.
                        if (blipVal > 1 && blipBase > 0 && offDelay < 1000)
                        {
                            if (speedDiff <= 0 && CD.Latest.Speed > 3)
                            {
                                blipping = (int)(blipBase * 2f);
                                onDelay = 3000;
                                offDelay = 3000;
                            }
                            blipVal--;
                        }
                    }

                    // History and averages advance only here, after every use of Latest and
                    // Previous in this pass.
                    CD.AddData(CD.Latest);
                    isEvRunEx = EvRun;
                    PrevRpm = CD.Latest.Rpm;
                    CD.CalcCDAverage(taskInterval);

                    // Every 30 units of 100 ms, about every 3 s, the UI is refreshed even without
                    // changes; that refresh passes null args.
                    bool periodicUpdate = (MainLoopCount % 30 == 0);
                    if (ValueChange || periodicUpdate)
                    {
                        ValueChanged(this, periodicUpdate ? null : new EventArgs());
                        ValueChange = false;
                    }
                    // Sleeps off the rest of the interval; an overrun gets no sleep.
                    var loopElapsed = new TimeSpan(DateTime.Now.Ticks - now.Ticks);
                    if (loopElapsed.TotalMilliseconds < taskInterval)
                    {
                        Thread.Sleep((int)(taskInterval - loopElapsed.TotalMilliseconds));
                    }
                    // Wraps to 0 near long.MaxValue.
                    MainLoopCount = (MainLoopCount > long.MaxValue - 100) ? 0 : MainLoopCount + taskInterval / 100;

                    // 環境音を変更する
                    if ((AutoSoundChangeIntvl > 0) && ((MainLoopCount % AutoSoundChangeIntvl) == 0))
                    {
                        // Effect levels are cleared before the sound set changes so the new set
                        // starts silent.
                        CurrentSubVolume = 0;
                        CurrentShiftVolume = 0;
                        CurrentTurboVolume = 0;
                        lock (ES.LockObject)
                        {
                            ES.MuteAll();
                            ES.SelectEsByName(null, null, null, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged once per stack frame that has line information, and the
                    // loop goes on with its next pass.
                    var stackTrace = new StackTrace(ex, true);
                    foreach (StackFrame sf in stackTrace.GetFrames())
                    {
                        int i = sf.GetFileLineNumber();
                        if (i > 0)
                        {
                            lock (LogLock)
                            {
                                CDLog.ConnectLog
                                    = "MainProc:" + i + "." + sf.GetFileColumnNumber() + "[" + ex.Message + "]\n" + CDLog.ConnectLog;
                            }
                            ValueChanged(this, null);
                        }
                    }
                }
            }

            // Nulling the source tells WaitTerminate this loop has ended.
            if (CancelRequestMain != null)
            {
                CancelRequestMain.Dispose();
                CancelRequestMain = null;
            }
            // The main loop releases the sound engine itself as it exits.
            if (ES != null)
            {
                lock (ES.LockObject)
                {
                    ES.MuteAll();
                    ES.Dispose();
                }
                ES = null;
            }

            AppendLogMsg("MainProccess terminated.", true);
        }

        // -----------------
        // 通信プロセス
        // -----------------
        private void CommProc()
        {
            // Durations of the last ten exchanges, newest first; slots not yet filled count as 0
            // in the average.
            int[] commTime = new int[10];
            // Pass counter handed to the command builder and used to pace recording markers.
            long WaitCount = 0;
            AppendLogMsg("CommProccess started.", true);
            CancelRequestComm = new CancellationTokenSource();
            while (!CancelRequestComm.IsCancellationRequested)
            {
                if (CurrOpMode == OpMode.Debug)
                {
                    CpuPower = 3;
                }
                else
                {
                    CpuPower = MainActivity.CpuPower;
                }
                int taskInterval = (CpuPower <= 2) ? 100 : 200;
                try
                {
                    // Idles at a fixed 100 ms while sampling is off.
                    if (!taskEnabled)
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    DateTime now = DateTime.Now;
                    if (!ReplayMode && Elm327Comm.IsConnected())
                    {
                        string[] receiveStr = null;
                        // Without a server client, or in Debug mode, the adapter is polled every
                        // pass; with a client it is polled only when no throttle data arrived for
                        // 300 ms and the client connected over 8 s ago, filling gaps in the
                        // client's traffic.
                        if (!Obd2ServerConnected || (CurrOpMode == OpMode.Debug))
                        {
                            // Locked so the server loop cannot interleave its own exchange.
                            lock (EC)
                            {
                                // Write command.
                                // ELM327経由でデータを受信する
                                receiveStr = EC.SendOBD2Command(WaitCount, CurrOpMode, 2000);
                            }

                        }
                        else if (((DateTime.Now.AddMilliseconds(-300) > EC.LastRecvTimeThrotleData) && (ServConnTime.AddSeconds(8) < DateTime.Now)))
                        {
                            lock (EC)
                            {
                                // Write command.
                                // ELM327経由でデータを受信する
                                receiveStr = EC.SendOBD2Command(WaitCount % 2, CurrOpMode, 3000);
                            }

                        }
                        if (receiveStr != null)
                        {
                            EC.ParseOBD2Data(receiveStr, ref CD);
                        }
                    }
                    var elapsedTime = new TimeSpan(DateTime.Now.Ticks - (now.Ticks));
                    // The interval becomes the average exchange time plus 20, rounded down to tens
                    // and not below the loop interval (average 137 gives 150); it changes only on
                    // a difference above 20 % and is capped at MaxInterval.
                    if (!ReplayMode)
                    {
                        for (int i = commTime.Length - 1; i > 0; i--)
                        {
                            commTime[i] = commTime[i - 1];
                        }
                        commTime[0] = Convert.ToInt32(elapsedTime.TotalMilliseconds);
                        if (commTime[0] > 0)
                        {
                            var ave = Convert.ToInt32(commTime.Average());

                            var tempSampInterval = ((20 + ave) / 10) * 10;
                            if (tempSampInterval < taskInterval)
                            {
                                tempSampInterval = taskInterval;
                            }

                            int prevSampInterval = SampInterval;
                            if (((float)Math.Abs(SampInterval - tempSampInterval) / SampInterval) > 0.2f)
                            {
                                SampInterval = (tempSampInterval < MaxInterval) ? tempSampInterval : MaxInterval;
                            }

                            // Markers are recorded on each interval change and, while moving,
                            // every 5000 / SampInterval passes, about every 5 s (every 20 passes
                            // at 250 ms).
                            if (RecEnabled)
                            {
                                if ((SampInterval != prevSampInterval) || ((CD.Latest.Speed > 0) && ((WaitCount % (5000 / SampInterval)) == 0)))
                                {
                                    // サンプリング時刻の記録
                                    RecordAppVerAndSamplingrate(CurrOpMode, SampInterval);
                                }
                            }
                        }
                    }

                    // Debug mode keeps the highest error count seen and builds the timer line;
                    // otherwise the adapter version and protocol make the status line.
                    if (DebugMode)
                    {
                        if (Elm327Comm.ELM327ErrorCounter > Elm327Comm.ELM327ErrorCounterMax)
                        {
                            Elm327Comm.ELM327ErrorCounterMax = Elm327Comm.ELM327ErrorCounter;
                        }
                        var tm = ("[" + ShiftIdx + "/" + SpeedIdx + "]" + LastEvent + " ")
                            + Convert.ToInt32(elapsedTime.TotalMilliseconds).ToString("D3") + "/" + SampInterval.ToString("D3") + "(" + Elm327Comm.ELM327ErrorCounterMax + ")";
                        if (tm != TimerText)
                        {
                            TimerText = tm;
                        }
                    }
                    else if (Elm327Comm.IsConnected() && (Elm327Comm.ELM327ErrorCounter == 0))
                    {
                        string stat = ("ELM327 " + Elm327Comm.ELM327Version + ":" + Elm327Comm.OBD2Protocol.Replace(" ", "").Replace("AUTO,", ""));
                        if (!Elm327Comm.ELM327StatMsg.Equals(stat))
                        {
                            Elm327Comm.ELM327StatMsg = stat;
                        }
                    }

                    // At exactly 5 errors the status becomes TIMEOUT; raising the counter to 6
                    // keeps this from repeating on the next pass.
                    if (Elm327Comm.ELM327ErrorCounter == 5) // MAGIC NUMBER!!
                    {
                        Elm327Comm.ELM327ErrorCounter = Elm327Comm.ELM327ErrorCounter + 1;
                        Elm327Comm.Status = (int)Elm327Comm.Elm327Status.TIMEOUT;
                    }

                    // Raised on every pass while the condition holds.
                    if ((AutoTerminate) && !RecEnabled && (Elm327Comm.ELM327SupportedPids.Count > 0) && Elm327Comm.Status == (int)Elm327Comm.Elm327Status.TIMEOUT)
                    {
                        MainTaskTerminated(this, new EventArgs());
                    }

                    // Paces this loop to SampInterval rather than to the main loop interval.
                    if (elapsedTime.TotalMilliseconds < SampInterval)
                    {
                        Thread.Sleep((int)(SampInterval - elapsedTime.TotalMilliseconds));
                    }

                    WaitCount = (WaitCount == Int64.MaxValue) ? 0 : WaitCount + 1;
                }
                catch (Exception ex)
                {
                    var stackTrace = new StackTrace(ex, true);
                    foreach (StackFrame sf in stackTrace.GetFrames())
                    {
                        int i = sf.GetFileLineNumber();
                        if (i > 0)
                        {
                            lock (LogLock)
                            {
                                CDLog.ConnectLog 
                                    = "CommProc:" + i + "." + sf.GetFileColumnNumber() + "[" + ex.Message + "]\n" + CDLog.ConnectLog;
                            }
                            ValueChanged(this, null);
                        }
                    }
                }
            }

            if (CancelRequestComm != null)
            {
                CancelRequestComm.Dispose();
                CancelRequestComm = null;
            }
            if (EC != null)
            {
                // This loop disposes the adapter connection as it exits.
                EC.Dispose(false);
                EC = null;
            }

            AppendLogMsg("CommProccess terminated.", true);
        }

        // -----------------
        // サーバ管理プロセス
        // -----------------
        private void ServProc()
        {
            AppendLogMsg("ServProccess started.", true);
            CancelRequestServ = new CancellationTokenSource();
            while (!CancelRequestServ.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.Now;

                    // Idles unless sampling is on and the server is enabled or a client remains
                    // connected.
                    if (!taskEnabled || (!Obd2ServerConnected && !Obd2ServerEnabled))
                    {
                        Thread.Sleep(100);
                        continue;
                    }

                    // The first active pass only creates and starts the listener; accepting waits
                    // for a later pass.
                    if (obdServer == null)
                    {
                        // サーバを開始します。
                        obdServer = new TcpListener(IPAddress.Any, SERVER_PORT);
                        if (obdServer != null)
                            obdServer.Start();
                    }
                    else if (obdServer.Pending() && obdClient == null)
                    {
                        // Only one client is served; further connections stay pending. The 3.5 s
                        // receive timeout makes a silent client raise SocketException, handled
                        // below as a disconnect.
                        obdClient = obdServer.AcceptTcpClient();
                        obdClient.ReceiveTimeout = 3500;
                        Obd2ServerConnected = true;
                        ServConnTime = DateTime.Now;
                        Elm327Comm.Status = (int)Elm327Comm.Elm327Status.CONNECTED;

                        ServerStateChanged(this, new EventArgs());
                        AppendLogMsg("Obd2Server service start.", true);
                    }
                    else
                    {
                        if (obdClient != null && obdClient.Client != null)
                        {
                            byte[] data = new byte[256];
                            // Blocks up to the receive timeout; each read of up to 256 bytes is
                            // handled as one command.
                            int recvLen = obdClient.Client.Receive(data);
                            if (recvLen > 0)
                            {
                                // True during the first 5 s of a connection, when virtual
                                // responses report speed 0.
                                bool forceSpeedZero = ((DateTime.Now - TimeSpan.FromSeconds(5)) < ServConnTime);

                                string[] resStr = new string[] { };
                                string recvStr = System.Text.Encoding.UTF8.GetString(data, 0, recvLen);
                                string sendStr = recvStr.Replace(" ", "");

                                // VRPM_Srv and replay answer from virtual values, ending with the
                                // adapter prompt; otherwise the command goes to the real adapter
                                // and each response line is relayed.
                                if ((CurrOpMode == OpMode.VRPM_Srv) || ReplayMode)
                                {
                                    Thread.Sleep(10);
                                    var resBuff = createVirtualResponse(recvStr, forceSpeedZero);
                                    if (!String.IsNullOrEmpty(resBuff))
                                    {
                                        obdClient.Client.Send(Encoding.UTF8.GetBytes(resBuff + "\r" + "\r" + ">" + "\r"));
                                    }
                                    if (Elm327Comm.IsConnecting())
                                    {
                                        Elm327Comm.Status = (int)Elm327Comm.Elm327Status.CONNECTED;
                                    }
                                }
                                else
                                {
                                    int timeoutMs = 3000;
                                    // Debug mode logs the traffic of the first 10 s of a
                                    // connection and doubles the response timeout.
                                    if (DebugMode && ((DateTime.Now - TimeSpan.FromSeconds(10)) < ServConnTime))
                                    {
                                        Elm327Comm.ECLogging.Add(DateTime.Now.ToString("HHmmss.fff") + " S:" + recvStr);
                                        timeoutMs = 6000;
                                    }
                                    lock (EC)
                                    {
                                        // PCからの命令をそのまま送信する
                                        if (EC.SendCommandOBDII(recvStr))
                                        {
                                            var results = EC.WaitResponseOBDII(timeoutMs, recvStr, false, true);

                                            resStr = results.ToArray();
                                        }
                                    }

                                    if (resStr != null)
                                    {
                                        foreach (var res in resStr)
                                        {
                                            if (DebugMode && ((DateTime.Now - TimeSpan.FromSeconds(10)) < ServConnTime))
                                            {
                                                Elm327Comm.ECLogging.Add(DateTime.Now.ToString("HHmmss.fff") + " R:" + res);
                                            }
                                            obdClient.Client.Send(Encoding.UTF8.GetBytes(res + "\r"));
                                        }

                                        // Responses to mode-0x commands whose PID's second digit
                                        // is not 0 are also parsed into CD, which excludes
                                        // supported-PID queries such as 0100 and 0120; a response
                                        // line that is a single dot stops the parse.
                                        if (sendStr.StartsWith("0") && sendStr.Length > 3 && sendStr[3] != '0' && !resStr.Contains("."))
                                        {
                                            if (Elm327Comm.IsConnecting())
                                            {
                                                Elm327Comm.Status = (int)Elm327Comm.Elm327Status.CONNECTED;
                                            }
                                            // 受信したデータの処理...
                                            EC.ParseOBD2Data(resStr, ref CD);
                                        }
                                    }
                                }
                                Thread.Sleep(10);
                            }
                            else
                            {
                                // A zero-length read followed by a readable socket with nothing
                                // available means the peer closed; it is turned into a
                                // SocketException to drop the client.
                                if (obdClient.Client.Poll(100, SelectMode.SelectRead))
                                {
                                    if (obdClient.Client.Available == 0)
                                    {
                                        throw new SocketException();
                                    }
                                }
                                Thread.Sleep(10);
                            }
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    if (obdClient == null)
                    {   // The listener did not start (port in use): it is dropped and started again on a later loop.
                        obdServer.Stop();
                        obdServer = null;
                        Thread.Sleep(100);
                        continue;
                    }
                    // Client lost: close it, clear the connection flag so CommProc polls normally
                    // again, and notify listeners.
                    obdClient.Close();
                    obdClient.Dispose();
                    obdClient = null;
                    Obd2ServerConnected = false;

                    Elm327Comm.Status = (int)Elm327Comm.Elm327Status.CONNECTED;

                    ServerStateChanged(this, null);
                }
                catch (Exception ex)
                {
                    // Other errors are logged as in the main loop and the loop continues.
                    var stackTrace = new StackTrace(ex, true);
                    foreach (StackFrame sf in stackTrace.GetFrames())
                    {
                        int i = sf.GetFileLineNumber();
                        if (i > 0)
                        {
                            lock (LogLock)
                            {
                                CDLog.ConnectLog
                                    = "ServProc:" + i + "." + sf.GetFileColumnNumber() + "[" + ex.Message + "]\n"
                                    + CDLog.ConnectLog;
                            }
                            ValueChanged(this, null);
                        }
                    }
                }
            }

            if (CancelRequestServ != null)
            {
                CancelRequestServ.Dispose();
                CancelRequestServ = null;
            }
            // On exit the client socket is shut down in both directions before the listener is
            // closed.
            if (obdClient != null && obdClient.Client != null)
            {
                obdClient.Client.Shutdown(SocketShutdown.Both);
                obdClient.Close();
                obdClient = null;
            }

            if (obdServer != null)
            {
                if (obdServer.Server != null)
                {
                    obdServer.Server.Close();
                }
                obdServer.Stop();
                obdServer = null;
            }

            AppendLogMsg("ServProccess terminated.", true);
        }

        /// <summary>
        /// Builds an adapter-style reply from virtual values. Mode 01 and 21 requests get 41 or 61
        /// followed by each requested PID and its value in hex, padded to twice the byte count from
        /// Elm327Comm.DataLen; other text is answered as an AT command, echoed first while echo is
        /// on. For 010D at 50 km/h with one data byte the reply is 410D32.
        /// </summary>
        private String createVirtualResponse(String cmd, bool forceSpeedZero = false)
        {
            System.Text.StringBuilder sText;
            if (cmd.StartsWith("01") || cmd.StartsWith("21"))
            {
                sText = new System.Text.StringBuilder();
                if (cmd.StartsWith("01"))
                {
                    sText.Append("41");
                }
                else if (cmd.StartsWith("21"))
                {
                    sText.Append("61");
                }

                // Walks the request two characters at a time from the PID part; cmd is normalised
                // inside the loop, and a single leftover character is skipped.
                for (int i = 2; i < cmd.Length; i++)
                {
                    cmd = cmd.Replace(" ", "").TrimEnd('\r');
                    if (i != (cmd.Length - 1))
                    {
                        var c2 = cmd.Substring(i, 2);
                        int len = Elm327Comm.DataLen(c2) * 2;
                        sText.Append(c2);
                        i++;
                        if (c2.Equals("0D", StringComparison.OrdinalIgnoreCase))
                        {
                            if (forceSpeedZero)
                            {
                                sText.Append(0.ToString("X" + len));
                            }
                            else
                            {
                                sText.Append(CD.Latest.Speed.ToString("X" + len));
                            }
                        }
                        else if (c2.Equals("0C", StringComparison.OrdinalIgnoreCase))
                        {
                            // Rpm is sent as vrpmEx × 4, the OBD-II quarter-rpm encoding.
                            int vrpm = vrpmEx;
                            sText.Append((vrpm * 4).ToString("X" + len));
                            prevVrpm = vrpm;
                        }
                        else if (c2.Equals("04"))
                        {
                            // Load percent is scaled to 0-255, coolant gets the +40 offset, and
                            // throttle goes from tenths of a percent to 0-255.
                            sText.Append((CD.Latest.Load * 255 / 100).ToString("X" + len));
                        }
                        else if (c2.Equals("05"))
                        {
                            sText.Append((CD.Latest.Coolant + 40).ToString("X" + len));
                        }
                        else if (c2.Equals("11"))
                        {
                            sText.Append((CD.Latest.Throttle * 255 / 1000).ToString("X" + len));
                        }
                        else if (c2.Equals("00"))
                        {
                            // Fixed supported-PID bitmaps answer the 00, 20 and 40 queries; 60 and
                            // 80 report none.
                            sText.Append("98 18 80 03");
                        }
                        else if (c2.Equals("20"))
                        {
                            sText.Append("80 1D B0 11");
                        }
                        else if (c2.Equals("40"))
                        {
                            sText.Append("C0 00 00 20");
                        }
                        else if (c2.Equals("60") || c2.Equals("80"))
                        {
                            sText.Append("00 00 00 00");
                        }
                        else
                        {
                            // Other PIDs read as zero.
                            sText.Append(0.ToString("X" + len));
                        }
                    }
                }
            }
            else
            {
                // With echo on, the raw command is repeated before the reply.
                if (echoOn)
                {
                    sText = new System.Text.StringBuilder(cmd);
                }
                else
                {
                    sText = new System.Text.StringBuilder();
                }
                var sendEc = cmd.Replace(" ", "").TrimEnd('\r');
                // Reset and defaults turn echo and linefeeds back on, E0/E1 and L0/L1 switch them,
                // identification, protocol and voltage queries get fixed answers, and anything
                // else gets OK.
                if (sendEc.Equals("ATZ", StringComparison.OrdinalIgnoreCase))
                {
                    sText.Append("\r" + "ELM327 v1.5");
                    echoOn = true;
                    addLF = true;
                }
                else if (sendEc.Equals("ATI", StringComparison.OrdinalIgnoreCase))
                {
                    sText.Append("\r" + "ELM327 v1.5");
                }
                else if (sendEc.Equals("ATD", StringComparison.OrdinalIgnoreCase))
                {
                    sText.Append("\r" + "OK");
                    echoOn = true;
                    addLF = true;
                }
                else if (sendEc.Equals("ATE0", StringComparison.OrdinalIgnoreCase))
                {
                    echoOn = false;
                    sText.Append("\r" + "OK");
                }
                else if (sendEc.Equals("ATE1", StringComparison.OrdinalIgnoreCase))
                {
                    echoOn = true;
                    sText.Append("\r" + "OK");
                }
                else if (sendEc.Equals("ATL0", StringComparison.OrdinalIgnoreCase))
                {
                    addLF = false;
                    sText.Append("\r" + "OK");
                }
                else if (sendEc.Equals("ATL1", StringComparison.OrdinalIgnoreCase))
                {
                    addLF = true;
                    sText.Append("\r" + "OK");
                }
                else if (sendEc.Equals("ATDP", StringComparison.OrdinalIgnoreCase))
                {
                    sText.Append("\r" + "AUTO");
                }
                else if (sendEc.Equals("ATRV", StringComparison.OrdinalIgnoreCase))
                {
                    sText.Append("\r" + "12.3v.");
                }
                else
                {
                    sText.Append("\r" + "OK");
                }
            }

            return sText.ToString();

        }
        

        // ------------------
        // メインタスクの開始
        // ------------------
        public async Task<bool> StartSamplingAsync(bool clearRecordingData, string bt_name = null)
        {
            // Clearing also restarts the recording clock.
            if (clearRecordingData)
            {
                lock (CDLog.RecordingData.SyncRoot)
                {
                    CDLog.RecordingData.Clear();
                }
                RecStartTime = DateTime.Now;
            }
            // Connects only when a device name is given and no connection attempt is underway.
            if (!Elm327Comm.IsConnecting() && !string.IsNullOrEmpty(bt_name))
            {
                await EC.ConnectELM327(bt_name);
            }
            // Each supported-PID word reported by the adapter is recorded first, so a recording
            // starts with them.
            foreach (ulong l in Elm327Comm.ELM327SupportedPids)
            {
                CDLog.Enqueue(l);
            }

            // CarData is reset and the loops enabled last; the return value reports whether the
            // adapter is connected now.
            CD.Initialize();
            taskEnabled = true;

            return Elm327Comm.IsConnected();
        }

        // ------------------
        // メインタスクの終了
        // ------------------
        public void StopSampling(bool clearRecordingData)
        {
            // The loops keep running but idle; CarData is reset so no stale values remain.
            CD.Initialize();
            taskEnabled = false;

            if (clearRecordingData && (CDLog.RecordingData != null))
            {
                lock (CDLog.RecordingData.SyncRoot)
                {
                    CDLog.RecordingData.Clear();
                }
                RecStartTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Cancels the server, communication and main loops in that order, waiting for each to null
        /// its source; all three share one deadline, so the call returns within about the timeout
        /// even if a loop does not stop.
        /// </summary>
        public void WaitTerminate(int timeout = 5000)
        {
            DateTime limit = DateTime.Now.AddMilliseconds(timeout);
            if (CancelRequestServ != null)
            {
                CancelRequestServ.Cancel();
                while (CancelRequestServ != null && DateTime.Now < limit)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            if (CancelRequestComm != null)
            {
                CancelRequestComm.Cancel();
                while (CancelRequestComm != null && DateTime.Now < limit)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            if (CancelRequestMain != null)
            {
                CancelRequestMain.Cancel();
                while (CancelRequestMain != null && DateTime.Now < limit)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Clears TaskAlive and blocks the caller until the main loop sets it again or the timeout
        /// passes, checking every 50 ms; true means the loop began a pass in that time.
        /// </summary>
        public static bool IsAlive(int timeout = 500)
        {
            DateTime limit = DateTime.Now.AddMilliseconds(timeout);
            TaskAlive = false;
            Task.Run(() =>
            {
                while (TaskAlive == false && DateTime.Now < limit)
                {
                    System.Threading.Thread.Sleep(50);
                }
            }).Wait();
            return TaskAlive;
        }

        // ------------------
        // GPSからの情報提供
        // ------------------
        public void GPSLocationChange(ES4HV.Droid.Services.GPSLocationChangedEventArgs args)
        {
            // Ignored during replay.
            if (!ReplayMode)
            {
                var speed = args.Speed;
                // GPS speed replaces CD speed only when no adapter is connected and a speed is
                // present, float.MinValue marking none; 16.7 m/s becomes 60 km/h.
                if (!Elm327Comm.IsConnected() && speed != float.MinValue)
                {
                    // ボリューム制御のため、速度をSetする。
                    CD.Latest.Speed = (int)((speed * 3600) / 1000); // M/sec を km/hに変換
                    if (RecEnabled)
                    {
                        // Recorded as (500 + km/h) × 10000, e.g. 60 km/h gives 5600000.
                        CDLog.Enqueue((ulong)(500 + CD.Latest.Speed) * 10000);
                    }
                }

                if (args.Longitude != Longitude)
                {
                    // Coordinates are recorded only when they change, offset by 180 or 90 so they
                    // are non-negative, and placed in bands starting at 16 × 10^18 and 17 × 10^18.
                    var longl = convertFromDouble(args.Longitude, 180);
                    if (RecEnabled)
                    {
                        CDLog.Enqueue(16000000000000000000UL + longl);
                    }
                    Longitude = args.Longitude;
                }
                if (args.Latitude != Latitude)
                {
                    var lat = convertFromDouble(args.Latitude, 90);
                    if (RecEnabled)
                    {
                        CDLog.Enqueue(17000000000000000000UL + lat);
                    }
                    Latitude = args.Latitude;
                }
            }
        }

        /// <summary>
        /// Packs a coordinate as integer part × 10^15 plus its fifteen fractional digits: 139.5 +
        /// 180 = 319.5 gives 319500000000000000. Any parse failure returns 0.
        /// </summary>
        private ulong convertFromDouble(double val, int offset)
        {
            try
            {
                val += offset;
                string strG = val.ToString("F15", System.Globalization.CultureInfo.InvariantCulture);
                int pl = int.Parse(strG.Substring(0, strG.IndexOf('.')));
                ulong pu = ulong.Parse(strG.Substring(strG.IndexOf(".") + 1));
                return ((((ulong)pl) * 1000000000000000) + pu);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Packs (mode + 1) × 10^6 + AppVersion × 1000 + rate into the band from 18 × 10^18:
        /// HV_CVT, version 100 and 200 ms give 3100200 above that base.
        /// </summary>
        public void RecordAppVerAndSamplingrate(OpMode op, int rate)
        {
            ulong val = (ulong)(((int)(op+1)) * 1000000 + AppVersion * 1000 + rate);
            CDLog.Enqueue(18000000000000000000UL + val);
        }
    }
}
