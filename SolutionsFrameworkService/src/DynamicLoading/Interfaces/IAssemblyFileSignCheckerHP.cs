/*
 * Declares IsSignedHP, a yes-or-no check on an assembly file path.
 */
namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    internal interface IAssemblyFileSignCheckerHP
    {
        bool IsSignedHP(string assemblyFile);
    }
}
