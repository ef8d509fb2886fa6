/*
 * The arguments of a request, joined by GetKey into one string key.
 */
namespace SolutionsFrameworkService.Models
{
    public class PitArgs
    {
        public string CC { get; set; }

        public string Client { get; set; }

        public string FriendlyName { get; set; }

        public string LC { get; set; }

        public string OS { get; set; }

        public string PID { get; set; }

        public string ProductNumber { get; set; }

        public string GetKey()
        {
            // Each part is prefixed by a dot and null parts become empty, so CC "us" with the rest
            // null gives ".us......".
            return string.Format(".{0}.{1}.{2}.{3}.{4}.{5}.{6}", CC, Client, FriendlyName, LC, OS, PID, ProductNumber);
        }
    }
}
