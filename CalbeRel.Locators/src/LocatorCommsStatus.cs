using System;

namespace CalbeRel.Locators
{
    /// <summary>
    /// Information related to T9 comms presented in one container
    /// </summary>
    public class LocatorCommsStatus
    {
        /// <summary>
        /// Mode in terms of main app
        /// </summary>
        public LocatorCommsMode mode;
        /// <summary>
        /// Overall progress of file downloads, 0 - 1.0 (when in retrieving files mode)
        /// </summary>
        public Double overallDownloadProgress;
        /// <summary>
        /// Progress of the file currently being downloaded, 0 - 1.0 (when file being downloaded)
        /// </summary>
        public Double fileDownloadProgress;
        /// <summary>
        /// Number of files which have completed downloading
        /// </summary>
        public int filesDownloaded;
        /// <summary>
        /// True when downloading of files is complete (and app no longer polling T9 for status)
        /// </summary>
        public bool downloadComplete;
    }
}
