using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Utility
{
    public static class Utilities
    {
        /// <summary>
        /// Parses the generic status code into a standard success, fail, or error value.
        /// </summary>
        /// <param name="code">The HTTP Status Code</param>
        /// <returns>A SSF standard status code.</returns>
        public static Status GetStatusValueByCode(int code)
        {
            // 100–399 means Success, 400–499 means Fail, and everything else, including 0 and 5xx,
            // means Error.
            if (code > 99 && code < 400)
                return Status.Success;
            if (code >= 400 && code <= 499)
                return Status.Fail;
            return Status.Error;
        }
    }
}
