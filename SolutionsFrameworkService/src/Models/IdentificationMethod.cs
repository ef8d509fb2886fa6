/*
 * Int-backed enum naming how an item was identified.
 */
namespace SolutionsFrameworkService.Models
{
    public enum IdentificationMethod : int
    {
        /// <summary>
        /// Value zero, so default and unset fields read as UNIDENTIFIED.
        /// </summary>
        UNIDENTIFIED,
        PRODUCT_NUMBER,
        PRODUCT_NAME_OID,
        SUPPORT_NAME_OID,
        PRODUCT_NAME,
        PRODUCT_SERIES_OID,
        PRODUCT_BIG_SERIES_OID,
        SERIAL_NUMBER
    };
}
