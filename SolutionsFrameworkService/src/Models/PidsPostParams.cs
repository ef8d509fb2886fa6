/*
 * Holds a client name, lc and cc strings, and DeviceResult entries in pk.
 */
namespace SolutionsFrameworkService.Models
{
    public class PidsPostParams
    {
        public string client { get; set; }

        public string lc { get; set; }

        public string cc { get; set; }

        public DeviceResult[] pk { get; set; }
    }
}
