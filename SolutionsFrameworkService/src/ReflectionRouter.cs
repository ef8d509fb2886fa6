/*
 * Resolves a URL route name to a controller. It scans the given assemblies for a non-abstract type
 * that implements IController and whose name, compared case-insensitively, is the route plus
 * "controller". The matched type is instantiated on every call. A (string, ICache<ScanResult>,
 * HttpListenerRequest) constructor is preferred; it receives the query string, the shared
 * ResultCache instance and the request. Otherwise the parameterless constructor is used. Ignored
 * route names return null before any scan runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using log4net;
using SolutionsFrameworkService.Controllers;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService
{
    public class ReflectionRouter : IRouter
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ReflectionRouter));
        public Assembly[] Assemblies { get; set; }
        /// <summary>
        /// This single shared cache is passed to every controller built through the three-argument
        /// constructor, so those controllers all see the same entries.
        /// </summary>
        private ICache<ScanResult> Cache { get; set; }
        private HashSet<string> IgnoredRoutes { get; set; }

        public ReflectionRouter(Assembly[] searchAssemblies)
        {
            Assemblies = searchAssemblies;
            Cache = ResultCache.Instance;
            // The set is case-insensitive, so "Favicon.ico" is ignored even though this lookup
            // runs before the name is lowercased.
            IgnoredRoutes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        }

        public void IgnoreRoute(string routeName)
        {
            IgnoredRoutes.Add(routeName);
        }

        public IController GetController(string routeName, string queryString, HttpListenerRequest request)
        {
            if (IgnoredRoutes.Contains(routeName))
            {
                Logger.WarnFormat("Attempted route '{0}' is ignored by this controller.", routeName);
                return null;
            }

            routeName = routeName.ToLowerInvariant();

            // The type scan runs on every request. The first match in assembly order wins.
            // Example: route "Scan" becomes "scan" and matches a type named ScanController.
            var controller = Assemblies.SelectMany(s => s.GetTypes())
                .Where(s => !s.IsAbstract)
                .Where(s => s.GetInterfaces()
                    .Any(i => i == typeof(IController)))
                .FirstOrDefault(t => t.Name.ToLowerInvariant() == routeName + "controller");

            if (controller == null)
                return null;

            var constructor = controller.GetConstructor(new[] { typeof(string), typeof(ICache<ScanResult>), typeof(HttpListenerRequest)});
            if (constructor != null)
            {
                return (IController)constructor.Invoke(new object[] { queryString, Cache, request });
            }

            constructor = controller.GetConstructor(new Type[] { });
            if (constructor != null)
            {
                return (IController)constructor.Invoke(new object[] { });
            }

            // This point is reached only when the matched type has neither supported constructor,
            // so the caller gets an exception instead of null.
            throw new ArgumentException(string.Format("Controller {0} must contain a constructor that takes (string, ICache) parameters or a default constructor.", controller));
        }
    }
}
