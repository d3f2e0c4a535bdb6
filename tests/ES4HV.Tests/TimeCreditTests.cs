/*
 * Checks how ES4HV_Settings loads the saved time credit: the default with no file, keeping a saved
 * remain, resetting after a long gap, falling back to the backup file, and reading an older record
 * type. Both tests share the settings singleton and one file, and they write their own state
 * before each load.
 */
using ES4HV.Droid;
using Xunit;

namespace ES4HV.Tests
{
    [Collection("2 Time credit")]
    public class TimeCreditTests
    {
        readonly ES4HV_Settings settings = ES4HV_Settings.GetInstance;
        readonly string path = Path.Combine(ES4HV_Settings.ExtDataFolder, ES4HV_Settings.TCFileName);

        /// <summary>
        /// Asserting the save result makes a failed write fail the test here, instead of at a later
        /// load.
        /// </summary>
        void SaveTC(TimeSpan remain, DateTime started, DateTime terminated)
        {
            settings.TC.Remain = remain;
            settings.TC.StartedTime = started;
            settings.TC.TerminatedTime = terminated;
            Assert.True(settings.SaveTC());
        }

        [Fact]
        public void LoadTC_FreshSavedAndResetAfterTenMinutes()
        {
            // Both the file and its backup are removed, so LoadTC finds nothing and keeps the
            // initialized 15 minutes.
            File.Delete(path);
            File.Delete(path + ES4HV_Settings.BakExtention);
            settings.TC.Initialize();
            settings.LoadTC();
            Assert.Equal(TimeSpan.FromMinutes(15), settings.TC.Remain);

            // A credit saved at exit keeps its remain.
            SaveTC(TimeSpan.FromMinutes(7), DateTime.Now.AddMinutes(-5), DateTime.Now);
            settings.LoadTC();
            Assert.Equal(TimeSpan.FromMinutes(7), settings.TC.Remain);

            // Ten minutes away with less than 15 left gives 15 again.
            SaveTC(TimeSpan.FromMinutes(3), DateTime.Now.AddMinutes(-20), DateTime.Now.AddMinutes(-11));
            settings.LoadTC();
            Assert.Equal(TimeSpan.FromMinutes(15), settings.TC.Remain);
        }

        [Fact]
        public void LoadTC_BakFallbackAndOlderFormat()
        {
            SaveTC(TimeSpan.FromMinutes(9), DateTime.Now.AddMinutes(-5), DateTime.Now);
            SaveTC(TimeSpan.FromMinutes(4), DateTime.Now.AddMinutes(-5), DateTime.Now);
            // The second save leaves the first one, 9 minutes, in the backup, so a broken main
            // file loads 9.
            File.WriteAllText(path, "broken");
            settings.LoadTC();
            Assert.Equal(TimeSpan.FromMinutes(9), settings.TC.Remain);

            // The v1.9.4 format.
            File.Delete(path + ES4HV_Settings.BakExtention);
            ES4HV_Settings.SaveToBinaryFile(new MainActivity.TC { TimeCredit = TimeSpan.FromMinutes(6) }, path, true);
            settings.LoadTC();
            Assert.Equal(TimeSpan.FromMinutes(6), settings.TC.Remain);
        }
    }
}
