namespace selrovel
{
    /// <summary>
    /// What sendFilesToLsm needs for one batch of uploads, copied from the controls or settings
    /// before an upload thread starts.
    /// </summary>
    public class LsmFileUpload
    {
        public string startCode;
        public string senderName;
        public string senderDepartment;
        public string userName;
        public string userDept;
        public string[] fileNames;
    }
}
