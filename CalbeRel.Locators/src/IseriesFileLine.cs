/*
 * Holds the values of one log line: a combined date-time, status readings such as battery level,
 * signal and mode, and position values.
 */
using System;

namespace CalbeRel.Locators
{
    public class IseriesFileLine
    {
        public DateTime logDateTime { get; set; } // Combined date & time field
        public int calDueMonths { get; set; }
        public string estPerformed { get; set; }
        public int batteryLevel { get; set; }
        public string mode { get; set; }
        public int signal { get; set; }
        public bool hazard { get; set; }
        public string unit { get; set; }
        public string lineOrSonde { get; set; }
        /// <summary>
        /// Depth and both coordinates are nullable, so a line can carry none of these values.
        /// </summary>
        public double? depth { get; set; }
        public double? latitude { get; set; }
        public double? longitude { get; set; }
    }
}
