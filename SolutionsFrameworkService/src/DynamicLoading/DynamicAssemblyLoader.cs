/*
 * Finds candidate assembly files, keeps those that pass every file validator, loads each one that
 * remains, then keeps the loaded assemblies that pass every loaded-assembly validator. The finder,
 * loader and both validator lists are injected, and LoadValidatedAssemblies chains the steps in
 * that fixed order. A file that throws while loading is logged and skipped, and the remaining
 * files are still loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using SolutionsFrameworkService.DynamicLoading.Interfaces;

namespace SolutionsFrameworkService.DynamicLoading
{
    internal class DynamicAssemblyLoader
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DynamicAssemblyLoader));
        private readonly IAssemblyLoaderHP _loader;
        private readonly IAssemblyFileFinder _finder;
        private readonly IEnumerable<IAssemblyFileValidator> _assemblyFileValidators;
        private readonly IEnumerable<ILoadedAssemblyValidator> _loadedAssemblyValidators;

        public DynamicAssemblyLoader(IAssemblyLoaderHP loader, IAssemblyFileFinder finder, IEnumerable<IAssemblyFileValidator> assemblyFileValidators, IEnumerable<ILoadedAssemblyValidator> loadedAssemblyValidators)
        {
            _loader = loader;
            _finder = finder;
            _loadedAssemblyValidators = loadedAssemblyValidators;
            _assemblyFileValidators = assemblyFileValidators;
        }

        public IEnumerable<Assembly> LoadValidatedAssemblies()
        {
            // The outer Where stays lazy, so the loaded-assembly validators run again each time
            // the caller enumerates the returned sequence.
            return GetValidatedLoadedAssemblies(LoadFiles(GetValidatedFiles(_finder.FindFiles())));
        }

        private IEnumerable<string> GetValidatedFiles(IEnumerable<string> filesToValidate)
        {
            // A file is kept only if every validator returns true. All stops at the first false,
            // so later validators never see a rejected file. With an empty validator list every
            // file passes.
            return filesToValidate.Where(assemblyFile => _assemblyFileValidators.All(x => x.Validate(assemblyFile)));
        }

        private IEnumerable<Assembly> GetValidatedLoadedAssemblies(IEnumerable<Assembly> loadedAssembliesToValidate)
        {
            return loadedAssembliesToValidate.Where(loadedAssembly => _loadedAssemblyValidators.All(x => x.Validate(loadedAssembly)));
        }

        /// <summary>
        /// Builds a concrete list, so every load attempt happens here inside the try/catch rather
        /// than during later enumeration.
        /// </summary>
        private IEnumerable<Assembly> LoadFiles(IEnumerable<string> filesToLoad)
        {
            var loadedAssemblies = new List<Assembly>();
            Assembly loadedAssembly;
            foreach (var assemblyFile in filesToLoad)
            {
                try
                {
                    loadedAssembly = _loader.Load(assemblyFile);
                    Logger.DebugFormat("Assembly {0} loaded.", assemblyFile);
                    loadedAssemblies.Add(loadedAssembly);
                }
                catch (Exception ex)
                {
                    // The exception goes to the log at warning level, and the file is left out of
                    // the result.
                    Logger.Warn(string.Format("Error dynamically loading assembly: {0}", assemblyFile), ex);
                }
            }

            return loadedAssemblies;
        }
    }
}
