/*
 * Outcome a WrappedResult reports: Success for any output, else chosen from the HTTP code.
 */
namespace SolutionsFrameworkService.Models
{
    public enum Status
    {
        Success,
        Fail,
        Error
    }
}
