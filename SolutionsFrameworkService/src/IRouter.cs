/*
 * Resolves a route name, query string and request to a controller, and lets route names be
 * ignored.
 */
using System.Net;
using SolutionsFrameworkService.Controllers;

namespace SolutionsFrameworkService
{
    public interface IRouter
    {
        void IgnoreRoute(string routeName);
        IController GetController(string routeName, string queryString, HttpListenerRequest request);
    }
}
