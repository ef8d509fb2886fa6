/*
 * Selects which detection methods to run and how long to wait for them, and reduces the method
 * flags to a cache key.
 */
using SolutionsFrameworkService.Controllers;
using SolutionsFrameworkService.Utility;


namespace SolutionsFrameworkService.Models
{
    public class ProductDetectionParams : IForceable
    {
        public bool USB { get; set; }
        public bool SystemBios { get; set; }
        public bool HTTP { get; set; }
        public bool SNMP { get; set; }
        public bool EnumPrinter { get; set; }
        public bool SLP { get; set; }
        public bool WSD { get; set; }

        /// <summary>
        ///     Input the maximum time out in seconds
        ///     Default will be set to 30 seconds
        /// </summary>
        [OptionalParameter]
        public int MaximumTimeOut { get; set; }

        /// <summary>
        /// The constructor sets the 30-second default, which stays in place when no timeout is
        /// supplied.
        /// </summary>
        public ProductDetectionParams()
        {
            MaximumTimeOut = 30;
        }

        public virtual string GetKey()
        {
            // bool.GetHashCode gives 1 for true and 0 for false, so USB alone gives
            // ".1.0.0.0.0.0.0". MaximumTimeOut and Force are left out of the key.
            return string.Format(".{0}.{1}.{2}.{3}.{4}.{5}.{6}",
                USB.GetHashCode(),
                SystemBios.GetHashCode(),
                HTTP.GetHashCode(),
                SNMP.GetHashCode(),
                EnumPrinter.GetHashCode(),
                SLP.GetHashCode(),
                WSD.GetHashCode());
        }

        [OptionalParameter]
        public bool Force { get; set; }
    }
}
