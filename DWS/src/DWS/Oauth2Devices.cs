/*
 * Two plain data holders: a device record whose codes start null and whose VAT number starts
 * empty, and a response carrying one device key.
 */
namespace DWS
{
    public class Oauth2Devices
    {
        public string devicecode;
        public string catdevicetypecode;
        public string vatnumber;

        public Oauth2Devices()
        {
            devicecode = null;
            catdevicetypecode = null;
            vatnumber = "";
        }
    }

    public class Oauth2DevicesResponse
    {
        public string authDeviceKey;
        public Oauth2DevicesResponse()
        {

        }
    }
}
