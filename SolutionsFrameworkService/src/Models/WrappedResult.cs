using System;
using System.Net;
using System.Web;
using SolutionsFrameworkService.Exceptions;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Models
{
    /// <summary>
    /// The body of every answer: an action's output, or the error that stopped it.
    /// </summary>
    public class WrappedResult
    {
        public int Progress { get; set; }
        public HttpStatusCode Code { get; set; }
        public string Message { get; set; }
        public DateTime ResultDate { get; set; }
        public Status Status { get; set; }
        public object Result { get; set; }

        public WrappedResult()
        {
        }

        /// <summary>
        /// A ScanResult gives its progress, date and result; any other output is a finished result.
        /// </summary>
        public WrappedResult(object output)
        {
            Code = HttpStatusCode.OK;
            Status = Status.Success;
            var scanResult = output as ScanResult;
            if (scanResult != null)
            {
                Progress = scanResult.Progress;
                ResultDate = scanResult.ResultDate;
                Result = scanResult.Result;
            }
            else
            {
                Progress = 100;
                ResultDate = DateTime.UtcNow;
                Result = output;
            }
        }

        /// <summary>
        /// The exception's HTTP code and status; an SsfBaseException's message is an ErrorCodes value
        /// and its description the result.
        /// </summary>
        public WrappedResult(HttpException exception)
        {
            Code = (HttpStatusCode)exception.GetHttpCode();
            Status = Utilities.GetStatusValueByCode(exception.GetHttpCode());
            Progress = -1;
            ResultDate = DateTime.UtcNow;
            var ssfException = exception as SsfBaseException;
            if (ssfException != null)
            {
                Message = ssfException.Message;
                Result = ssfException.Description;
            }
            else
            {
                Result = exception.Message;
            }
        }

        /// <summary>
        /// Any other exception: the caller fills the fields.
        /// </summary>
        public WrappedResult(Exception exception)
        {
        }
    }
}
