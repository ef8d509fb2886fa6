/*
 * Holds one version string, set at construction and still settable afterwards.
 */
namespace SolutionsFrameworkService.Models
{
    public class VersionResult
    {
        public VersionResult(string version)
        {
            Version = version;
        }

        public string Version { get; set; }
    }
}
