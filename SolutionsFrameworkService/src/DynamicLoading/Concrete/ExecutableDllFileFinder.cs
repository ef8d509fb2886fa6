using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using SolutionsFrameworkService.DynamicLoading.Interfaces;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    /// <summary>
    ///     Finds files ending in .exe or .dll in the directory of the executing assembly, including the "plugins" sub-directory
    /// </summary>
    internal class ExecutableDllFileFinder : IAssemblyFileFinder
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ExecutableDllFileFinder));

        /// <summary>
        ///     Searches the directory containing the current executing assembly, and the sub-directory
        ///     "plugins" of the current executing assembly - for .exe or .dll files.
        /// </summary>
        public IEnumerable<string> FindFiles()
        {
            try
            {
                var directoriesToSearch = new List<string>();

                // GetDirectoryName can return null; then no directory is searched and the result
                // is empty.
                string executingAssemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (executingAssemblyDirectory != null)
                {
                    directoriesToSearch.Add(executingAssemblyDirectory);
                    string pluginsDirectory = Path.Combine(executingAssemblyDirectory, "plugins");
                    // The plugins folder is optional, and is added only when present so GetFiles
                    // is never called on a missing path.
                    if (Directory.Exists(pluginsDirectory))
                    {
                        directoriesToSearch.Add(pluginsDirectory);
                    }
                }

                var filesFound = new List<string>();
                foreach (string directory in directoriesToSearch)
                {
                    // Only the top directory is searched. Results put the executing directory
                    // before plugins, and .exe before .dll within each.
                    var exeFiles = Directory.GetFiles(directory, "*.exe");
                    var dllFiles = Directory.GetFiles(directory, "*.dll");

                    filesFound.AddRange(exeFiles);
                    filesFound.AddRange(dllFiles);
                }
                return filesFound;
            }
            catch (System.Exception ex)
            {
                // Any failure drops the partial results, and callers get an empty list rather than
                // an exception.
                Logger.Warn("Error occurred while gathering assemblies", ex);
                return new List<string>();
            }
        }
    }
}
