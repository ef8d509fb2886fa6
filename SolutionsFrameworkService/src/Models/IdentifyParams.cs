/*
 * Detection parameters extended with language and country codes, which are also appended to the
 * cache key.
 */
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Models
{
    public class IdentifyParams : ProductDetectionParams
    {
        public string Lc { get; set; }

        public string Cc { get; set; }

        [OptionalParameter]
        public bool IdentifyAsDetected { get; set; }

        public override string GetKey()
        {
            // For example, a base key ".1.0.0.0.0.0.0" with Lc "en" and Cc "us" becomes
            // ".1.0.0.0.0.0.0.en.us". IdentifyAsDetected is not part of it.
            return base.GetKey() + string.Format(".{0}.{1}", Lc, Cc);
        }
    }
}
