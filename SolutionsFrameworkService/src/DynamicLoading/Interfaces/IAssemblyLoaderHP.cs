using System.Reflection;

namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    /// <summary>
    /// Turns a file path that has passed the file validators into a loaded Assembly.
    /// DynamicAssemblyLoader logs and skips the file if this throws.
    /// </summary>
    internal interface IAssemblyLoaderHP
    {
        /// <summary>
        /// Loads the given assembly file, and if valid, returns an Assembly object.
        /// </summary>
        /// <param name="assemblyFile">The assembly file to load</param>
        /// <returns>The loaded Assembly object</returns>
        Assembly Load(string assemblyFile);
    }
}
