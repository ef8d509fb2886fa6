/*
 * Accepts a loaded assembly only when at least one of its non-abstract types implements the
 * interface type given to the constructor. If the types cannot be listed, the failure is logged
 * and the assembly is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using SolutionsFrameworkService.DynamicLoading.Interfaces;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    internal class ImplementsInterfaceChecker : ILoadedAssemblyValidator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ImplementsInterfaceChecker));

        private readonly Type _typeToCheckFor;

        public ImplementsInterfaceChecker(Type typeToCheckFor)
        {
            _typeToCheckFor = typeToCheckFor;
        }

        public bool Validate(Assembly loadedAssemblyToValidate)
        {
            return AssemblyImplementsInterface(loadedAssemblyToValidate);
        }

        public bool AssemblyImplementsInterface(Assembly assembly)
        {
            try
            {
                // Interfaces also report IsAbstract, so both they and abstract classes are
                // skipped. GetInterfaces includes interfaces inherited from base types, and the
                // match uses exact Type equality.
                return assembly.GetTypes().Where(s => !s.IsAbstract).Any(
                    s => s.GetInterfaces().Any(x => x == _typeToCheckFor));
            }
            catch (Exception ex)
            {
                // GetTypes throws, for example, when some type's dependency cannot be loaded; the
                // whole assembly is then treated as not implementing the interface.
                Logger.Warn(
                    string.Format("Unable to determine whether assembly {0}, contains {1}",
                        Path.GetFileName(assembly.Location), _typeToCheckFor.Name), ex);
                return false;
            }
        }
    }
}
