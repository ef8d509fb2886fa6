/*
 * Request parameters whose GetKey builds a cache key from the filtered service names followed by
 * each product instance's own cache key.
 */
using System.Linq;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Models
{
    public class MelvizaClientParams
    {
        public string[] Services { get; set; }

        public ProductInstance[] ProductInstances { get; set; }

        [OptionalParameter]
        public int Timeout { get; set; }

        public string GetKey()
        {
            var filteredServices = FilterNonCachedServices();
            var productInstanceKeys = ProductInstances.Select(x => x.BuildCacheKey()).ToArray();

            // For example, services {"Warranty","COMPRESSOR","Drivers"} filter to "drivers" and
            // "warranty", so the key starts "driverswarranty" and the instance keys follow.
            var key = string.Format("{0}{1}", string.Join("", filteredServices), string.Join("", productInstanceKeys));
            return key;
        }

        /// <summary>
        /// Lower-cases the service names, drops "compressor" and sorts the rest, so neither order
        /// nor case changes the key. An empty array is returned as is.
        /// </summary>
        public string[] FilterNonCachedServices()
        {
            if (!Services.Any()) { return Services; }

            string[] filteredServices =
                Services.Select(x => x.ToLower())
                    .Where(x => x != "compressor")
                    .OrderBy(x => x)
                    .ToArray();

            return filteredServices;
        }
    }
}
