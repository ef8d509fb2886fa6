namespace SolutionsFrameworkService.Models
{
    /// <summary>
    /// A device found by device detection, as it is posted to product identification.
    /// </summary>
    public class DeviceResult
    {
        public int DetectMethod { get; set; }
        public string DeviceType { get; set; }
        public string IpAddress { get; set; }
        public bool IsDefaultPrinter { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string VidPid { get; set; }

        /// <summary>
        /// The identification service matches a device by its model number or its model name.
        /// </summary>
        public bool IsIdentifiable()
        {
            return !string.IsNullOrEmpty(ModelNumber) || !string.IsNullOrEmpty(ModelName);
        }
    }
}
