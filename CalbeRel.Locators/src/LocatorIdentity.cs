/*
 * Plain property holder for a locator's identity, its last reported readings, and contact and user
 * names. It has no logic or validation, so it holds whatever values the code filling it assigns.
 */
using System;

namespace CalbeRel.Locators
{
    public class LocatorIdentity
    {
        public string serialNumber { get; set; }
        public string modelType { get; set; }
        public string firmwareVersion { get; set; }
        public DateTime dateAndTime { get; set; }
        public int calDueMonths { get; set; }
        public bool estOk { get; set; }
        public string mode { get; set; }
        public string uom { get; set; }
        public int batteryLevel { get; set; }
        public int ssi { get; set; }
        public int depth { get; set; }
        public string contactName { get; set; }
        public string contactTelephone { get; set; }
        public string userName { get; set; }
    }
}
