namespace SolutionsFrameworkService.Models
{
    /// <summary>
    /// A software package the software lookup service lists for a product; PIT adds the installed
    /// version and how it compares.
    /// </summary>
    public class SwlsObject
    {
        public string UpgradeCode { get; set; }
        public string FriendlyName { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string FileUrl { get; set; }
        public string Status { get; set; }
        public string OldVersion { get; set; }
    }
}
