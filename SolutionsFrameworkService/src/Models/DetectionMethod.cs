/*
 * Lists the ways a device may have been detected, with UNKNOWN first.
 */
namespace SolutionsFrameworkService.Models
{
    public enum DetectionMethod
    {
        UNKNOWN,
        SYSTEM_BIOS,
        USB,
        WSD,
        SLP,
        SNMP,
        ENUM_PRINTER,
        DEF_PRINTER,
    }
}
