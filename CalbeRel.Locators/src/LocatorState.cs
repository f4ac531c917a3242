namespace CalbeRel.Locators
{
    /// <summary>
    /// State of communications with locator
    /// </summary>
    public enum LocatorCommState
    {
        /// <summary>
        /// Waiting for response identifying device type
        /// </summary>
        WaitingForDeviceType,
        /// <summary>
        /// Response received, ready for commands
        /// </summary>
        Ready,
        /// <summary>
        /// Waiting for response to request for common header details
        /// </summary>
        WaitingForReplyCommonDetails,
        /// <summary>
        /// Waiting for response to request for list of files
        /// </summary>
        WaitingForReplyFileList,
        /// <summary>
        /// Waiting for response to command to check locator status
        /// </summary>
        DownloadReady,
        /// <summary>
        /// Waiting for response to command to specify which file to download
        /// </summary>
        WaitingForReplyFileDetails,
        /// <summary>
        /// Waiting for response to for content of file
        /// </summary>
        WaitingForReplyFileContent,
        /// <summary>
        /// Waiting for response to request of current contact details
        /// </summary>
        WaitingForReplyContactDetails,

        /// <summary>
        /// Performing a DateSearch
        /// </summary>
        DateSearch,

        /// <summary>
        /// Waiting for response to for content of file durign date search
        /// </summary>
        WaitingForReplyDateSearchFileDetails
    }

    /// <summary>
    /// Overall mode of operation for communications with locator
    /// </summary>
    public enum LocatorCommsMode
    {
        /// <summary>
        /// Not connected
        /// </summary>
        NotConnected,

        /// <summary>
        /// Connecting to locator
        /// </summary>
        Connecting,

        /// <summary>
        /// Connected to locator
        /// </summary>
        Connected,

        /// <summary>
        /// Locator is in download mode, waiting for instructions to download files
        /// </summary>
        InDownloadMode,

        /// <summary>
        /// In process of searching for files
        /// </summary>
        Searching,

        /// <summary>
        /// In process of downloading files
        /// </summary>
        RetrievingFiles
    }
}
