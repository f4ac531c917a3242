/*
 * Holds the reply to the locator request: the response code as text and mapped, and each device
 * with its serial, last-upload time as the server's text, and user.
 */
using System.Collections.Generic;

namespace CalbeRel.CableTracks
{
    public class UserInfo
    {
        public string Name { get; set; }
        public string Department { get; set; }
    }

    public class Device
    {
        public string Serial { get; set; }
        public string UTCLastUpload { get; set; }
        public UserInfo User { get; set; }
    }

    public class LocatorInformation
    {
        public string ResponseCodeString { get; set; }
        public ResponseCode ResponseCode { get; set; }
        public List<Device> Devices = new List<Device>();
    }
}
