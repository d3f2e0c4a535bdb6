/*
 * Checks saving and loading by the settings singleton against the real file under ExtDataFolder:
 * the backup copy kept on save, numbered profiles, effects turned off on SDK 19, reading the older
 * type, and leaving a file of another type unread. The tests share the singleton and the file, so
 * each one starts from Initialize, a save, or a file it writes itself.
 */
using System.Runtime.Serialization;
using Android.StandIn;
using ES4HV.Droid;
using Xunit;

namespace ES4HV.Tests
{
    [Collection("1 Settings")]
    public class SettingsTests
    {
        readonly ES4HV_Settings settings = ES4HV_Settings.GetInstance;
        readonly string path = Path.Combine(ES4HV_Settings.ExtDataFolder, ES4HV_Settings.SettingsFileName);

        [Fact]
        public void SaveLoad_RoundTripAndBakCopy()
        {
            settings.Setting.ES_Name = "FIRST";
            Assert.True(settings.Save());
            settings.Setting.ES_Name = "SECOND";
            settings.Setting.OpeMode = 3;
            // The second save keeps the first file as the copy. Once the file is deleted below,
            // FIRST loads rather than SECOND.
            Assert.True(settings.Save());

            settings.Setting.Initialize();
            Assert.Equal("SECOND", settings.Load().ES_Name);
            Assert.Equal(3, settings.Setting.OpeMode);

            // With the file gone, the copy made before the last save loads.
            File.Delete(path);
            Assert.Equal("FIRST", settings.Load().ES_Name);
        }

        [Fact]
        public void Profiles_SaveLoadAndNameOnly()
        {
            settings.Setting.Initialize();
            settings.Setting.ES_Name = "PROFILE3";
            // Save(3) writes profile 3 only. Load(3, true) reads it and leaves the current Setting
            // alone, an unused slot gives an empty ES_Name, and Load(3) applies the profile and
            // sets ProfileNum to 3.
            Assert.True(settings.Save(3));
            settings.Setting.ES_Name = "CURRENT";

            Assert.Equal("PROFILE3", settings.Load(3, true).ES_Name);
            Assert.Equal("CURRENT", settings.Setting.ES_Name);
            Assert.Equal("", settings.Load(4, true).ES_Name);

            Assert.Equal("PROFILE3", settings.Load(3).ES_Name);
            Assert.Equal(3, settings.Setting.ProfileNum);
        }

        [Fact]
        public void Load_OnSdk19TurnsLiteEffectsOff()
        {
            settings.Setting.Initialize();
            settings.Save();
            Device.SdkLevel = 19;
            try
            {
                var loaded = settings.Load();
                Assert.False(loaded.EnableSub || loaded.EnableShift || loaded.EnableTurbo || loaded.EnableBlowoff);
            }
            finally
            {
                // The finally block puts the level back so a failed assert cannot leave SDK 19 for
                // later tests. The last Load shows that the saved EnableSub is still true.
                Device.SdkLevel = 28;
            }
            Assert.True(settings.Load().EnableSub);
        }

        [Fact]
        public void Load_ReadsTheOlderFormat()
        {
            settings.Setting.Initialize();
            settings.Setting.SubVolume = 33;
            // SubVolume is set to 33 in memory only, and the file is written as
            // MainActivity.Settings. Its fields load, while SubVolume keeps 33.
            ES4HV_Settings.SaveToBinaryFile(new MainActivity.Settings { ES_Name = "OLD", BT_Name = "CAR,01:02", OpeMode = 1, RpmMax = 7000 }, path);

            var loaded = settings.Load();
            Assert.Equal(("OLD", "CAR,01:02", 1, 7000), (loaded.ES_Name, loaded.BT_Name, loaded.OpeMode, loaded.RpmMax));
            // The fields the older format lacks keep their values.
            Assert.Equal(33, loaded.SubVolume);
        }

        [Serializable]
        public class OtherType
        {
            /// <summary>
            /// Set only by the OnDeserialized callback, so it stays false unless an OtherType is
            /// deserialized.
            /// </summary>
            public static bool Read;
            [OnDeserialized] void Done(StreamingContext context) => Read = true;
        }

        [Fact]
        public void Load_LeavesAFileOfAnotherTypeUnread()
        {
            ES4HV_Settings.SaveToBinaryFile(new OtherType(), path);
            // Both forms of Load run on the foreign file; Read staying false shows that neither
            // one built the object.
            settings.Load();
            settings.Load(0, true);
            Assert.False(OtherType.Read);
        }
    }
}
