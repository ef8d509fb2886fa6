/*
 * Extends the controller contract with a run step, a key and a way to read scan results.
 */
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Controllers
{
    public interface ISoftwareController : IController
    {
        void Run();

        string Key { get; }

        ScanResult Results();
    }
}
