/*
 * Contract for routable controllers: a default action and the HTTP request being served.
 */
using System.Net;

namespace SolutionsFrameworkService.Controllers
{
    public interface IController
    {
        object DefaultAction();
        HttpListenerRequest Request { get; }
    }
}
