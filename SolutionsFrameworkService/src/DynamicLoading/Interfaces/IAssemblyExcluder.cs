/*
 * Declares a check that reports whether an assembly file path is excluded.
 */
namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    internal interface IAssemblyExcluder
    {
        bool IsExcluded(string assemblyFile);
    }
}
