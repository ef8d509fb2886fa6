/*
 * Identity fields for a product: instance string, number, name, serial number, pid, several OIDs
 * and how it was detected.
 */
namespace SolutionsFrameworkService.Models
{
    public class ProductKey
    {
        public string ProductInstance{ get; set; }
        public string ProductNumber { get; set; }
        public long ProductNameOid { get; set; }
        public long SupportNameOid { get; set; }
        public string ProductName { get; set; }
        public long ProductSeriesOid { get; set; }
        public long ProductBigSeriesOid { get; set; }
        public string SerialNumber { get; set; }
        public string Pid { get; set; }
        public DetectionMethod DetectMethod { get; set; }
    }
}
