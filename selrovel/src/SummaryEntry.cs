using System;

namespace selrovel
{
    /// <summary>
    /// Class details for the Summary Report. 
    /// </summary>
    public class SummaryEntry
    {
        /// <summary>
        /// EST result of a period; the report keeps the greatest value seen, so the worst result,
        /// a failure, is the greatest.
        /// </summary>
        public enum ReportEst { No = 0, Pass = 1, Fail = 2 };

        /// <summary>
        /// Holds the values of one entry in the Summary Report, keyed by fileIndex, with its time
        /// span and status values.
        /// </summary>
        public SummaryEntry()
        {
        }
        public Int32 fileIndex { get; set; }
        public DateTime startTime { get; set; }
        public DateTime endTime { get; set; }
        public TimeSpan period { get; set; }
        public Int32 calDue { get; set; }
        public Int32 EST { get; set; }
        public Int32 Battery { get; set; }
        public bool GpsAvailable { get; set; }
    }
}
