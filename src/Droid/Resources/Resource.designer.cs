// Generated from aapt's R.java for src/Droid/Resources (aapt package -m -J gen -M Properties/AndroidManifest.xml -S Resources
// -I /usr/share/android-framework-res/framework-res.apk); layouts keep the names the code uses.
namespace ES4HV.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int ic_notification = 2130837504;
        }

        public partial class Id
        {
            public const int buttonApply = 2131099656;
            public const int buttonClose = 2131099657;
            public const int buttonConnect = 2131099665;
            public const int buttonExit = 2131099670;
            public const int buttonMode = 2131099667;
            public const int buttonProfile = 2131099669;
            public const int buttonProtocol = 2131099668;
            public const int buttonSound = 2131099666;
            public const int button_wifi = 2131099651;
            public const int editTextIp = 2131099658;
            public const int editTextPort = 2131099659;
            public const int frameLayoutBody = 2131099655;
            public const int listViewItems = 2131099654;
            public const int paired_devices = 2131099649;
            public const int textCredit = 2131099664;
            public const int textGear = 2131099662;
            public const int textItem = 2131099672;
            public const int textLog = 2131099671;
            public const int textRpm = 2131099661;
            public const int textSpeed = 2131099660;
            public const int textStatus = 2131099663;
            public const int textViewBody = 2131099653;
            public const int textViewTitle = 2131099652;
            public const int title_new_devices = 2131099650;
            public const int title_paired_devices = 2131099648;
        }

        public partial class Layout
        {
            public const int ActivityDeviceList = 2130903040;
            public const int ActivityDeviceListItem = 2130903041;
            public const int CommonDialog = 2130903042;
            public const int DialogWiFi = 2130903043;
            public const int Main = 2130903044;
            public const int SimpleListItemSingleChoice = 2130903045;
        }

        public partial class String
        {
            public const int discovering = 2130968579;
            public const int none_found = 2130968578;
            public const int none_paired = 2130968577;
            public const int select_device = 2130968576;
        }

        public partial class Style
        {
            public const int ES4HVTheme = 2131034112;
        }
    }
}
