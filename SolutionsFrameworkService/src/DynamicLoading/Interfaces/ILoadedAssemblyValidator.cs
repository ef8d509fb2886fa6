/*
 * Declares a pass-or-fail check that is applied to an assembly after it is loaded.
 */
using System.Reflection;

namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    internal interface ILoadedAssemblyValidator
    {
        bool Validate(Assembly loadedAssemblyToValidate);
    }
}
