/*
 * Reports a failed action as an HTTP error whose message is ErrorCodes.ActionFailed. The caller
 * picks the status code, wraps the cause and may add a description.
 */
using System;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Exceptions
{
    public class ActionFailedException : SsfBaseException
    {
        public ActionFailedException(int httpCode, Exception innerException) : base(httpCode, ErrorCodes.ActionFailed, innerException)
        {
        }

        public ActionFailedException(int httpCode, Exception innerException, string description) : base(httpCode, ErrorCodes.ActionFailed, innerException, description)
        {
        }
    }
}
