/*
 * Splash screen that starts a background task on every resume, and that task launches
 * MainActivity; NoHistory keeps the splash out of the back stack so Back does not return to it.
 */
using Android.App;
using Android.OS;
using Android.Content;
using Android.Content.PM;
using Android.Widget;
using Android.Graphics;
using System.Threading.Tasks;
using Android.Util;

namespace ES4HV.Droid
{
    [Activity(MainLauncher = false, Theme = "@style/ES4HVTheme", NoHistory = true)]

    public class SplashActivity : Activity
    {
        static readonly string TAG = "ES4HV:" + typeof(SplashActivity).Name;

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
            Log.Debug(TAG, "SplashActivity.OnCreate");
        }

        // Launches the startup task
        protected override void OnResume()
        {
            base.OnResume();

            // The task is created and started by hand and nothing waits on it, so OnResume returns
            // at once.
            Task startupWork = new Task(() => {
                StartMainActivity();
            });
            startupWork.Start();
        }

        private void StartMainActivity() {
            Log.Debug (TAG, "Startup work is finished - starting MainActivity.");
            // Uses the application context and runs on the task's thread rather than the UI
            // thread.
            StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity))); 
        }

    }
}
