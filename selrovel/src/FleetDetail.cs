namespace selrovel
{
    /// <summary>
    /// One row of the LSM fleet grid.
    /// </summary>
    public class FleetDetail
    {
        public string Serial { get; set; }
        public string UTCLastUpload { get; set; }
        public string Name { get; set; }
        public string Department { get; set; }
    }
}
