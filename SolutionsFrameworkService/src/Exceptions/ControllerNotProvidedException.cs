/*
 * An HTTP error with message ErrorCodes.ControllerNotProvided, a caller-chosen status code and a
 * description.
 */
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Exceptions
{
    public class ControllerNotProvidedException : SsfBaseException
    {
        public ControllerNotProvidedException(int httpCode, string description) : base(httpCode, ErrorCodes.ControllerNotProvided, description)
        {
        }
    }
}
