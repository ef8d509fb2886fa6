/*
 * An HTTP error with message ErrorCodes.ControllerNotFound, a caller-chosen status code and a
 * description.
 */
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Exceptions
{
    public class ControllerNotFoundException : SsfBaseException
    {
        public ControllerNotFoundException(int httpCode, string description) : base(httpCode, ErrorCodes.ControllerNotFound, description)
        {
        }
    }
}
