/*
 * An HTTP error with message ErrorCodes.ActionNotFound, a caller-chosen status code and a
 * description.
 */
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Exceptions
{
    public class ActionNotFoundException : SsfBaseException
    {
        public ActionNotFoundException(int httpCode, string description) : base(httpCode, ErrorCodes.ActionNotFound, description)
        {
        }
    }
}
