using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace ES4HV.Droid
{
    /// <summary>
    /// Handling orientation and keyboard changes itself keeps the activity, and its result, from
    /// being recreated on rotation.
    /// </summary>
    [Activity(Label = "@string/select_device", Theme = "@android:style/Theme.Dialog", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.KeyboardHidden)]
    public class DeviceListActivity : Activity
    {
        // Debugging
        const string TAG = "DeviceListActivity";
        /// <summary>
        /// Never read; DoDiscovery logs whatever its value.
        /// </summary>
        const bool Debug = true;

        public const string EXTRA_DEVICE_ADDRESS = "device_address";
        /// <summary>
        /// Sent in EXTRA_DEVICE_ADDRESS in place of an address when the caller should use Wi-Fi
        /// rather than Bluetooth.
        /// </summary>
        public const string EXTRA_WIFI_SELECTED = "*wifi selected*";

        // Member fields
        BluetoothAdapter btAdapter;
        /// <summary>
        /// Static so the nested Receiver, which holds no activity field, can add to it. Each
        /// OnCreate replaces both adapters, so only the newest activity's lists are filled.
        /// </summary>
        static ArrayAdapter<string> pairedDevicesArrayAdapter;
        static ArrayAdapter<string> newDevicesArrayAdapter;

        /// <summary>
        /// The result starts as Canceled and is only replaced on a real choice, so backing out
        /// reports Canceled.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Setup the window
            RequestWindowFeature(WindowFeatures.IndeterminateProgress);
            SetContentView(Resource.Layout.ActivityDeviceList);

            // Set result CANCELED in case the user backs out
            SetResult(Result.Canceled);

            // Initialize the button that chooses Wi-Fi instead of a paired device
            Button wifiButton = FindViewById<Button>(Resource.Id.button_wifi);
            wifiButton.Click += (sender, e) =>
                                    {
                                        (sender as View).Visibility = ViewStates.Gone;
                                        Intent intent = new Intent();
                                        intent.PutExtra(EXTRA_DEVICE_ADDRESS, EXTRA_WIFI_SELECTED);
                                        SetResult(Result.Ok, intent);
                                        Finish();
                                    };

            // Initialize array adapters. One for already paired devices and
            // one for newly discovered devices
            pairedDevicesArrayAdapter = new ArrayAdapter<string>(this, Resource.Layout.ActivityDeviceListItem);
            newDevicesArrayAdapter = new ArrayAdapter<string>(this, Resource.Layout.ActivityDeviceListItem);

            // Find and set up the ListView for paired devices
            ListView paired = FindViewById<ListView>(Resource.Id.paired_devices);
            paired.Adapter = pairedDevicesArrayAdapter;
            paired.ItemClick += DeviceListClick;

            // Get the local Bluetooth adapter
            btAdapter = BluetoothAdapter.DefaultAdapter;

            // If there are paired devices, add each one to the ArrayAdapter
            if (btAdapter == null)
                return;

            // The "none paired" entry is added only when nothing is bonded. If every bonded device
            // is filtered out by class, the list stays empty.
            ICollection<BluetoothDevice> pairedDevices = btAdapter.BondedDevices;

            if (pairedDevices.Count > 0)
            {
                FindViewById<View>(Resource.Id.title_paired_devices).Visibility = ViewStates.Visible;
                foreach (BluetoothDevice bd in pairedDevices)
                {
                    // Leaves out audio/video, health, imaging, phone and wearable devices. Only
                    // the other classes are offered as the vehicle link.
                    if (bd.BluetoothClass.MajorDeviceClass != MajorDeviceClass.AudioVideo
                        && bd.BluetoothClass.MajorDeviceClass != MajorDeviceClass.Health
                        && bd.BluetoothClass.MajorDeviceClass != MajorDeviceClass.Imaging
                        && bd.BluetoothClass.MajorDeviceClass != MajorDeviceClass.Phone
                        && bd.BluetoothClass.MajorDeviceClass != MajorDeviceClass.Wearable)
                        pairedDevicesArrayAdapter.Add(bd.Name + "\n (" + bd.Address + ")");
                }
            }
            else
            {
                // No devices have been paired
                string noDevices = Resources.GetText(Resource.String.none_paired);
                // This entry has no second line, so a click on it gives no result and the caller
                // sees Canceled.
                pairedDevicesArrayAdapter.Add(noDevices);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Make sure we're not doing discovery anymore
            if (btAdapter != null)
            {
                btAdapter.Dispose();
                btAdapter = null;
            }
        }

        /// <summary>
        /// Discovery results reach newDevicesArrayAdapter only through Receiver, which must be
        /// registered for ActionFound and ActionDiscoveryFinished.
        /// </summary>
        void DoDiscovery()
        {
            Log.Debug(TAG, "doDiscovery()");
            if (btAdapter == null) return;

            // Indicate scanning in the title
            SetTitle(Resource.String.discovering);

            // Turn on sub-title for new devices
            FindViewById<View>(Resource.Id.title_new_devices).Visibility = ViewStates.Visible;

            // If we're already discovering, stop it
            if (btAdapter.IsDiscovering)
                btAdapter.CancelDiscovery();

            // Request discover from BluetoothAdapter
            btAdapter.StartDiscovery();
        }

        /// <summary>
        /// Every path, including errors or a null adapter, ends in Finish. The result is Ok only
        /// when a second line was found.
        /// </summary>
        void DeviceListClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            try
            {
                if (btAdapter == null) return;

                // Cancel discovery because it's costly and we're about to connect
                if (btAdapter.IsDiscovering)
                    btAdapter.CancelDiscovery();

                // Get the device MAC address from the second line of the View
                string[] dev = (e.View as TextView).Text.ToString().Split('\n');
                if (dev.Length > 1)
                {
                    // " (AA:BB...)" becomes "AA:BB..." after trimming and removing the
                    // parentheses.
                    string address = dev[1].Trim().Replace("(", "").Replace(")", "");
                    Intent intent = new Intent();
                    intent.PutExtra(EXTRA_DEVICE_ADDRESS, address);
                    SetResult(Result.Ok, intent);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Finish();
            }
        }

        public class Receiver : BroadcastReceiver
        {
            Activity _activity;
            public Receiver(Activity activity)
            {
                _activity = activity;
            }
            public override void OnReceive(Context context, Intent intent)
            {
                string action = intent.Action;

                // When discovery finds a device
                if (action == BluetoothDevice.ActionFound)
                {
                    // Get the BluetoothDevice object from the Intent
                    var device = (BluetoothDevice)intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
                    // If it's already paired, skip it, because it's been listed already
                    if (device.BondState != Bond.Bonded)
                    {
                        // Unlike paired entries, the address is not in parentheses. The Replace
                        // calls in DeviceListClick cope with both forms.
                        newDevicesArrayAdapter.Add(device.Name + "\n" + device.Address);
                    }
                }
                // When discovery is finished, change the Activity title
                else if (action == BluetoothAdapter.ActionDiscoveryFinished)
                {
                    _activity.SetTitle(Resource.String.select_device);
                    if (newDevicesArrayAdapter.Count == 0)
                    {
                        string noDevices = _activity.Resources.GetText(Resource.String.none_found).ToString();
                        newDevicesArrayAdapter.Add(noDevices);
                    }
                }
            }
        }
    }
}
