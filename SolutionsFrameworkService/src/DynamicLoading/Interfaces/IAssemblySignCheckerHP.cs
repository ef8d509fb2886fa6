using System.Reflection;

namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    /// <summary>
    /// Checks the signature of an Assembly that is already loaded. This is the second check after
    /// the file-level one.
    /// </summary>
    internal interface IAssemblySignCheckerHP
    {
        /// <summary>
        /// Verifies that a Assembly object was loaded and signed with IXVEVO certificate.
        /// </summary>
        /// <param name="assembly">The assembly file to verify</param>
        /// <returns>True, if signed by IXVEVO</returns>
        bool IsSignedHP(Assembly assembly);
    }
}
