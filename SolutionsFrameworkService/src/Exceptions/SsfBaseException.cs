/*
 * Base HTTP exception for the service. The status code and message go to HttpException, where the
 * message carries an ErrorCodes value, and Description holds optional extra text.
 */
using System;
using System.Web;

namespace SolutionsFrameworkService.Exceptions
{
    public class SsfBaseException : HttpException
    {
        public string Description { get; set; }

        public SsfBaseException(int httpCode, string message, string description) : base(httpCode, message)
        {
            Description = description;
        }

        /// <summary>
        /// This overload sets no description, so Description stays null.
        /// </summary>
        public SsfBaseException(int httpCode, string message, Exception innerException) : base(httpCode, message, innerException)
        {
        }

        public SsfBaseException(int httpCode, string message, Exception innerException, string description) : base(httpCode, message, innerException)
        {
            Description = description;
        }
    }
}
