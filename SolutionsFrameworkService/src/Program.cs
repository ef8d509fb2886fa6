/*
 * Process entry point that hands a single SsfService instance to the Windows service runtime.
 */
using System.ServiceProcess;

namespace SolutionsFrameworkService
{
    internal static class Program
    {
        private static void Main()
        {
            var servicesToRun = new ServiceBase[] { new SsfService() };
            ServiceBase.Run(servicesToRun);
        }
    }
}
