/*
 * Reports the installed version found for a fixed upgrade code; DefaultAction wraps it in a
 * VersionResult. It does not derive from Controller, so it uses no cache and no query parameters.
 */
using System.Net;
using SolutionsFrameworkService.Utility;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Controllers
{
    public class VersionController : IController
    {
        private const string upgradeCode = "{D42070C3-43CB-4E2B-9B96-2F8D84A6C8A8}";
        private readonly string _version;


        public VersionController()
        {                  
            // Looked up once per instance, so every DefaultAction call on that instance returns
            // the same value.
            _version = VersionChecker.GetInstallerVersion(upgradeCode);      
        }

        public object DefaultAction()
        {

            return new VersionResult(_version);
        }

        public HttpListenerRequest Request { get; set; }

       
    }
}
