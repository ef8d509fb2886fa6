/*
 * Parameters for a request, which can be forced through IForceable and reduced to a cache key by
 * GetKey.
 */
using SolutionsFrameworkService.Controllers;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Models
{
    public class AclmParams : IForceable
    {
        public long ProductOid { get; set; }

        public string Lc { get; set; }

        public string Cc { get; set; }

        public string Env { get; set; }

        [OptionalParameter]
        public bool Xml { get; set; }

        public string GetKey()
        {
            // For example, ProductOid 123 with Lc "en", Cc "us" and Env "prod" gives
            // ".123.en.us.prod". Xml and Force are not part of the key.
            return string.Format(".{0}.{1}.{2}.{3}", ProductOid, Lc, Cc, Env);
        }

        [OptionalParameter]
        public bool Force { get; set; }
    }
}
