namespace Dws.Models
{
    /// <summary>
    /// Command received on the ctrl topic; TOKEN starts empty so a reply is sent only for a
    /// command that carried one.
    /// </summary>
    public class DwsCtrl
    {
        public string CODE;
        public string TOKEN = "";
        public string URL;
    }

    /// <summary>
    /// Reply to a command, published on the feed topic.
    /// </summary>
    public class Feed
    {
        public string TOKEN;
        public string VALUE;
        public int RESULT;
    }

    public class Identity
    {
        public string NAME;
        public string MODEL;
        public string IP;
        public string MAC_ADDRESS;
        public Extradata EXTRA_DATA;
    }

    public class Extradata
    {
        public string BSP_VERSION;
        public string DRIVER_VERSION;
        public string ACTIVATION_KEY;
        public string HID;
    }

    public class Conn
    {
        public int CONNECTED;
    }

    /// <summary>
    /// Identity of the cash device, as the device manager answers SM_COMMAND_GET_DEVICE_INFO.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceData device = new DeviceData();
        public LicenseData license = new LicenseData();

        public class DeviceData
        {
            public string model;
            public string serial;
            public string driverVersion;
        }

        public class LicenseData
        {
            public string licenseKey;
            public string activationKey;
        }
    }
}
