/*
 * Maps a case-insensitive action name to a parameterless method of the IController or
 * ISoftwareController interfaces and invokes that method on the controller it is given. The
 * constructor builds the name lookup once. TryPerformAction looks up the name and invokes the
 * method. When the method returns void, it then invokes the method cached under "results", so a
 * successful dispatch always yields that method's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using log4net;
using SolutionsFrameworkService.Controllers;
using SolutionsFrameworkService.Models;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService
{
    public class ActionDispatcher
    {
         private static readonly ILog Logger = LogManager.GetLogger(typeof (ActionDispatcher));
        private const string ResultKey = "results";
        private const string DefaultActionKey = "defaultaction";
        
        private readonly Dictionary<string, MethodInfo> _methodCache;

        public ActionDispatcher()
        {
            _methodCache = new Dictionary<string, MethodInfo>();
            foreach (var method in typeof(IController).GetMethods().Concat(typeof(ISoftwareController).GetMethods()))
            {
                if (method.GetParameters().Length != 0)
                {
                    Logger.WarnFormat("Method {0} of IController cannot take parameters.", method.Name);
                    continue;
                }
                // Keys are lowercased, so a later method with the same lowercased name overwrites
                // an earlier one. ISoftwareController's methods are concatenated after
                // IController's, so its methods win.
                _methodCache[method.Name.ToLowerInvariant()] = method;
            }
            // An empty action name becomes an alias for the default action. The indexer throws
            // KeyNotFoundException here if no parameterless DefaultAction was cached.
            _methodCache[""] = _methodCache[DefaultActionKey];
        }

        public bool TryPerformAction(IController controller, string actionString, out object result)
        {
            // A null action becomes "" and so dispatches to the default action.
            actionString = (actionString ?? "").ToLowerInvariant();
          
            MethodInfo mi;
            if (!_methodCache.TryGetValue(actionString, out mi)) {
                result = null;
                return false;
            }

            result = mi.Invoke(controller, new object[0]);
            // Invoke returns null for a void method, so the current results are fetched and
            // returned in its place.
            if (mi.ReturnType == typeof(void)) {
                result = _methodCache[ResultKey].Invoke(controller, new object[0]);
            }
            
            return true;
        }
    }
}
