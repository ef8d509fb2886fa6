/*
 * Declares the source of candidate assembly file paths for dynamic loading.
 */
using System.Collections.Generic;

namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    internal interface IAssemblyFileFinder
    {
        IEnumerable<string> FindFiles();
    }
}
