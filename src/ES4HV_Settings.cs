/*
 * Persists the app's settings and a running time allowance as binary-serialized structs in an
 * ES4HV folder, through one shared instance that holds them in its Setting and TC fields. Settings
 * are written uncompressed, with a "-N" suffix for numbered profiles, and the time allowance is
 * written gzip-compressed. Save (profile 0 only) and SaveTC first copy the existing file to a
 * "_bak" file. Loading accepts either the struct types here or the matching Droid.MainActivity
 * types, deletes a main file that reads as neither, and can fall back to the backup. Every read
 * goes through a binder that resolves only those four types.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using Android.OS;

namespace ES4HV
{
    [Serializable]
    public class ES4HV_Settings
    {
        public static string SettingsFileName = @"ES4HV.settings";
        public static string TCFileName = @"ES4HV.tc";
        public static string BakExtention = @"_bak";
        /// <summary>
        /// Resolved once when the type is initialised, and replaced by the constructor on API
        /// levels 18 and 19.
        /// </summary>
        public static string SDCARD = Android.OS.Environment.ExternalStorageDirectory.AbsolutePath;
        public static string AppDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Built from the initial SDCARD. The constructor rebuilds it after possibly changing
        /// SDCARD, so every path built afterwards follows the replacement.
        /// </summary>
        public static string ExtDataFolder = Path.Combine(SDCARD, @"ES4HV");

        [Serializable]
        public struct STR_Settings
        {
            public int AppVersion;               /* Setting file version */
            public string BT_Name;               /* Bluetooth デバイス名  */
            public string ES_Name;               /* Sound Profile名  */
            public bool UnitMile;                /* TRUE=miles  FALSE=km  */
            public bool UnitF;                   /* TRUE=F      FALSE=?   */
            public int VolumeGain;               /* Audio Volume Gain   */
            public int OpeMode;                  /* Operation Mode   */
            public int SpeedMax;                 /* Speedmeter Max value  */
            public int RpmMax;                   /* タコメーターMax回転数設定 rpm */
            public int RpmWarn;                  /* シフトインジケータ回転数 rpm */
            public int CoolantHot;               /* HOT 水温警告値設定 ℃ */
            public int CoolantCool;              /* 低水温警告値設定 ℃ */
            public int BatteryFull;              /* FULL バッテリ警告値設定 V */
            public int BatteryEmpty;             /* LOW バッテリ警告値設定 V */
            public int ProtocolNo;               /* OBD2プロトコル番号 */
            public string CustomProtocol;        /* SearchPID用 志望プロトコル番号 */
            public int SpeedRpmRatio;            /* 速度-回転音 Volumeバランス */
            public int ShiftPtRatio;             /* シフトポイント音 Volumeバランス */
            public int ThrottleRatio;            /* スロットル-エンジン音 Volumeバランス */
            public int LoadRatio;                /* エンジン負荷-エンジン音 Volumeバランス */
            public int BlippingRatio;            /* ブリッピング音 Volumeバランス */
            public bool KeepScreenON;            /* 画面OFF禁止     */
            public bool AutoTerminate;           /* 自動terminate  */
            public int ValueFont;                /* Font種別 0=sans-serif, 1=sans-serif-light, 2=sans-serif-thin  */
            public int ValueColor;               /* 値の表示色 ARGB形式  */
            public int ProfileNum;                  /* プロファイル番号  */

        /* for ES4HV Lite   */
            public bool EnableSub;                  /* サブウーハー有効フラグ */
            public int SubVolume;                   /* サウンド量調整 % */
            public bool EnableShift;                /* シフトポイント音有効フラグ */
            public int ShiftVolume;                 /* サウンド量調整 % */
            public bool EnableTurbo;                /* スロットルMAX音有効フラグ  */
            public int TurboVolume;                 /* サウンド量調整 % */
            public bool EnableBlowoff;              /* 高スロットルOFF音有効フラグ  */
            public int BlowoffVolume;               /* サウンド量調整 % */

        /* for ES4HV Plus */
            public bool EnableWiFi;                 /* WiFi接続機能有効フラグ  */
            public string TargetIpAddress;          /* 対象アダプタ IP address */
            public string TargetTcpPort;            /* ポート番号  */

            /// <summary>
            /// The constructor calls this before any Load, so a failed Load leaves these defaults
            /// in place.
            /// </summary>
            public void Initialize()
            {
                AppVersion = 100;
                BT_Name = "OBDII";
                ES_Name = "DEFAULT";
                UnitMile = false;
                UnitF = false;
                VolumeGain = 65;
                OpeMode = 2;
                SpeedMax = 180;
                RpmMax = 8000;
                RpmWarn = 6800;
                CoolantHot = 98;
                CoolantCool = 60;
                BatteryFull = 80;
                BatteryEmpty = 20;
                ProtocolNo = 0;
                CustomProtocol = "";
                SpeedRpmRatio = 5;
                ShiftPtRatio = 5;
                ThrottleRatio = 5;
                LoadRatio = 5;
                BlippingRatio = 5;
                KeepScreenON = true;
                AutoTerminate = false;
                ValueFont = 0;
                ValueColor = (int)Android.Graphics.Color.White;
                ProfileNum = 0;
                EnableSub = true;
                SubVolume = 80;
                EnableShift = true;
                ShiftVolume = 50;
                EnableTurbo = false;
                TurboVolume = 30;
                EnableBlowoff = false;
                BlowoffVolume = 20;
                EnableWiFi = false;
                TargetIpAddress = @"192.168.0.10";
                TargetTcpPort = "35000";
            }
        }

        [Serializable]
        public struct STR_TimeCredit
        {
            public TimeSpan Remain;               /* 残り無料時間  */
            public DateTime StartedTime;          /* アプリ起動時刻   */
            public DateTime TerminatedTime;       /* アプリ異常終了時刻 */

            /// <summary>
            /// Both timestamps start at DateTime.MinValue, so LoadTC's StartedTime &gt;=
            /// TerminatedTime check flags this state as invalid if nothing else is read.
            /// </summary>
            public void Initialize()
            {
                Remain = new TimeSpan(0,15,0);        /* 15分  */
                StartedTime = DateTime.MinValue;      /* アプリ起動時刻   */
                TerminatedTime = DateTime.MinValue;   /* アプリ異常終了時刻 */
            }
        }

        // singleton
        private static ES4HV_Settings _singletonInstance = null;
        /// <summary>
        /// The constructor sets up the folder and the defaults but reads no file, so Load and
        /// LoadTC must be called separately.
        /// </summary>
        public static ES4HV_Settings GetInstance
        {
            get
            {
                if (_singletonInstance == null)
                    _singletonInstance = new ES4HV_Settings();
                return _singletonInstance;
            }
        }

        public STR_Settings Setting;
        public STR_TimeCredit TC;

        // construct
        private ES4HV_Settings()
        {
            // On API levels 18 and 19, data goes under the app's local data folder instead of
            // external storage. ExtDataFolder has to be rebuilt next because its static
            // initializer already used the old SDCARD.
            if (((int)Build.VERSION.SdkInt == 18) || ((int)Build.VERSION.SdkInt == 19))
                SDCARD = AppDataFolder;     /* Android 4.3 */
            ExtDataFolder = Path.Combine(SDCARD, @"ES4HV");
            try
            {    /* ES4HV folder作成 */
                // A failure to create the folder is ignored, and later reads and writes then fail
                // inside their own try blocks.
                if (!Directory.Exists(ExtDataFolder)) { Directory.CreateDirectory(ExtDataFolder); }
            }
            catch (Exception) { }

            Setting = new STR_Settings();
            TC = new STR_TimeCredit();
            Setting.Initialize();
            TC.Initialize();
        }

        // Save Profile
        public bool Save(int profile = 0)
        {
            string path = Path.Combine(ExtDataFolder, SettingsFileName);
            try
            {
                // Only the default profile gets a backup. The copy overwrites any earlier _bak
                // file, and a failed copy does not stop the save.
                if ((profile == 0) && File.Exists(path))
                    File.Copy(path, path + BakExtention, true);     /* bak save */
            }
            catch (Exception) { }
            // Profile 3 writes to "ES4HV.settings-3", while profile 0 or a negative number uses
            // the base name.
            if (profile > 0)
                path += "-" + profile;
            try
            {
                SaveToBinaryFile(Setting, path);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        // LoadProfile
        public STR_Settings Load(int profile = 0, bool notApply = false)
        {
            string path = Path.Combine(ExtDataFolder, SettingsFileName);
            if (profile > 0)
                path += "-" + profile;
            // Reads a profile without touching Setting. If the file is missing, unreadable or
            // holds the other settings type, the read or cast throws and buff is returned instead.
            // buff has an empty ES_Name, and its other fields are zero, false or null rather than
            // the Initialize defaults.
            if (notApply)
            {   // Profile Name 取得だけ
                STR_Settings buff = new STR_Settings();
                buff.ES_Name = "";
                try
                {
                    return (STR_Settings)LoadFromBinaryFile(path);
                }
                catch { return buff; }
            }
            if (File.Exists(path))
            {
                // First tries the Droid.MainActivity.Settings type and copies it into Setting
                // through its CopyTo. If that fails, it reads STR_Settings directly, and if both
                // fail the file is deleted. For profile 0, the backup check below then finds the
                // main file gone and loads the _bak copy.
                try
                {
                    ((Droid.MainActivity.Settings)LoadFromBinaryFile(path)).CopyTo(ref Setting);
                }
                catch
                {
                    try
                    {
                        Setting = (STR_Settings)LoadFromBinaryFile(path);
                    }
                    catch
                    {
                        try { File.Delete(path); }
                        catch { }
                    }
                }
                // Assigned whether or not a read succeeded.
                Setting.ProfileNum = profile;
            }
            // Reached for profile 0 when the file never existed or was just deleted above. A
            // failed backup read leaves Setting unchanged.
            if ((profile == 0) && !File.Exists(path) && File.Exists(path + BakExtention))
            {  // bak Load
                try
                {
                    Setting = (STR_Settings)LoadFromBinaryFile(path + BakExtention);
                }
                catch { }
            }
            // On API 19 and below, the four optional sound layers are switched off whatever the
            // file said.
            if (Build.VERSION.SdkInt <= BuildVersionCodes.Kitkat)
            {
                Setting.EnableSub = false;
                Setting.EnableShift = false;
                Setting.EnableTurbo = false;
                Setting.EnableBlowoff = false;
            }
            return Setting;
        }

        // save TC
        public bool SaveTC()
        {
            string path = Path.Combine(ExtDataFolder, TCFileName);
            try
            {
                // Each SaveTC keeps the previous file as _bak, which LoadTC uses to recover a
                // larger remaining time.
                if (File.Exists(path))
                    File.Copy(path, path + BakExtention, true);     /* bak save */
            }
            catch (Exception) { }
            try
            {
                // Compressed with gzip, so every read of this file passes gzip true.
                SaveToBinaryFile(TC, path, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        // Load TC
        public void LoadTC()
        {
            bool flgErr = false;
            string path = Path.Combine(ExtDataFolder, TCFileName);
            string pathInApp = Path.Combine(AppDataFolder, TCFileName);

            // A file in the app's local data folder takes priority. It is read uncompressed and
            // then deleted, and the save at the end writes it to the external path, which
            // completes the move. In this branch flgErr stays false, so the backup is not
            // consulted. If the read fails, the old file stays and TC keeps its defaults.
            if (File.Exists(pathInApp))
            {    // Old data move
                try
                {
                    TC = (STR_TimeCredit)LoadFromBinaryFile(pathInApp);
                    File.Delete(pathInApp);
                }
                catch { }
            }
            else if (File.Exists(path))
            {    // normal load
                // Tries the Droid.MainActivity.TC type first and the local struct second, in the
                // same order Load uses for settings. If neither reads, the file is deleted and the
                // backup is consulted.
                try
                {
                    ((Droid.MainActivity.TC)LoadFromBinaryFile(path, true)).CopyTo(ref TC);
                }
                catch (Exception)
                {
                    try
                    {   /* normal */
                        TC = (STR_TimeCredit)LoadFromBinaryFile(path, true);
                    }
                    catch
                    {
                        try { File.Delete(path); }
                        catch { }
                        flgErr = true;
                    }
                }
                // A record whose termination time is not later than its start time is treated as
                // suspect, which lets the backup below raise Remain.
                if (TC.StartedTime >= TC.TerminatedTime)
                    flgErr = true;
                // Refills the allowance when less than 15 minutes remain and the recorded
                // termination is more than 10 minutes old. For example, Remain 4 min with
                // TerminatedTime 30 minutes ago becomes 15 min, while TerminatedTime 5 minutes ago
                // leaves it at 4.
                if ((TC.Remain.TotalMinutes < 15.0) && (TC.TerminatedTime.AddMinutes(10) < DateTime.Now) &&
                        (TC.Remain.TotalMinutes < 15.0))
                {     // 起動後10分以上経過時間、残り15分以下なら　リセット  for v1.9.7
                    TC.Remain = new TimeSpan(0, 15, 0);        /* 15分  */
                }
            }
            else { flgErr = true; }

            // The backup never lowers Remain: it is copied only when its remaining time is
            // strictly larger. The Droid.MainActivity.TC form, read through its TimeCredit field,
            // is tried before STR_TimeCredit.
            if (flgErr && File.Exists(path + BakExtention))
            {      // Load from bak data
                try
                {   /* v1.9.4 */
                    Droid.MainActivity.TC buff = (Droid.MainActivity.TC)LoadFromBinaryFile(path + BakExtention, true);
                    if (buff.TimeCredit.TotalMinutes > TC.Remain.TotalMinutes)
                        TC.Remain = buff.TimeCredit;
                }
                catch(Exception)
                {
                    try
                    {   /* v1.9.5 normal */
                        STR_TimeCredit buff = (STR_TimeCredit)LoadFromBinaryFile(path + BakExtention, true);
                        if (buff.Remain.TotalMinutes > TC.Remain.TotalMinutes)
                            TC.Remain = buff.Remain;
                    }
                    catch {  }
                }
            }
            try
            {
                // Both timestamps are set to the same moment before writing. This save calls
                // SaveToBinaryFile directly rather than SaveTC, so the _bak file is left
                // unchanged.
                TC.StartedTime = TC.TerminatedTime = DateTime.Now;
                SaveToBinaryFile(TC, path, true);
            }
            catch(Exception) { }
        }

        /// <summary>
        /// FileMode.Open throws when the file is missing, which every caller catches. The caller
        /// casts the returned object to the type it expects, and a wrong type also throws.
        /// </summary>
        public static object LoadFromBinaryFile(string path, bool gzip = false)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // Any type in the stream other than the four listed in SettingsBinder aborts
                // deserialization with an exception.
                BinaryFormatter formatter = new BinaryFormatter { Binder = new SettingsBinder() };
                if (gzip)
                {
                    using (GZipStream inStream = new GZipStream(fs, CompressionMode.Decompress))
                    {
                        return formatter.Deserialize(inStream);
                    }
                }
                else
                {
                    return formatter.Deserialize(fs);
                }
            }
        }

        /// <summary>
        /// The files on shared storage are read as the settings and time credit types alone.
        /// </summary>
        private sealed class SettingsBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Matches on the full type name only and ignores assemblyName. Nested types arrive
            /// with a "+" separator, such as "ES4HV.ES4HV_Settings+STR_Settings".
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in new[] { typeof(STR_Settings), typeof(STR_TimeCredit), typeof(Droid.MainActivity.Settings), typeof(Droid.MainActivity.TC) })
                {
                    if (type.FullName == typeName) return type;
                }
                throw new System.Runtime.Serialization.SerializationException("Unexpected type: " + typeName);
            }
        }

        public static void SaveToBinaryFile(object obj, string path, bool gzip = false)
        {
            // FileMode.Create replaces any existing file at path.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                if (gzip)
                {
                    // leaveOpen true lets the GZipStream be disposed first, which writes its
                    // compressed trailer, while the outer using still closes the FileStream.
                    using (GZipStream outStream = new GZipStream(fs, CompressionMode.Compress, true))
                    {
                        formatter.Serialize(outStream, obj);
                    }
                }
                else
                {
                    formatter.Serialize(fs, obj);
                }
            }
        }
    }
}
