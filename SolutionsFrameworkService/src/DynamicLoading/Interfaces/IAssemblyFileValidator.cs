namespace SolutionsFrameworkService.DynamicLoading.Interfaces
{
    /// <summary>
    /// A check run on an assembly file path before loading. A file is loaded only if every
    /// validator in the list returns true.
    /// </summary>
    internal interface IAssemblyFileValidator
    {
        /// <summary>
        /// Validates the given file. Returns true if the file conforms to the validator's checks.
        /// </summary>
        /// <param name="assemblyFileToValidate">The file to validate</param>
        /// <returns>True, if the file passes all checks.</returns>
        bool Validate(string assemblyFileToValidate);
    }
}
