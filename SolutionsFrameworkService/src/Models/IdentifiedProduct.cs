/*
 * Adds display data to the ProductKey identity fields: large and small image URIs, four links,
 * further OIDs, a product line code, an audience and the identification method.
 */
namespace SolutionsFrameworkService.Models
{
    public class IdentifiedProduct : ProductKey
    {
        public string LgImgUri { get; set; }
        public string SmImgUri { get; set; }
        public Link FaqLink { get; set; }
        public Link ManualLink { get; set; }
        public Link SupportLink { get; set; }
        public Link SoftwareLink { get; set; }
        public long SupportSubcategoryOid { get; set; }
        public long ProductNumberOid { get; set; }
        public string ProductLineCode { get; set; }
        public string Audience { get; set; }
        public IdentificationMethod IdMethod { get; set; }
    }
}
