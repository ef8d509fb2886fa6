using System.Reflection;
using SolutionsFrameworkService.DynamicLoading.Interfaces;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    /// <summary>
    ///     An assembly loader that uses the Assembly.LoadFile method.
    /// </summary>
    internal class AssemblyLoader : IAssemblyLoaderHP
    {
        /// <summary>
        /// Needs an absolute path; each distinct path loads separately, even with identical
        /// assembly identity.
        /// </summary>
        public Assembly Load(string assemblyFile)
        {
            return Assembly.LoadFile(assemblyFile);
        }
    }
}
