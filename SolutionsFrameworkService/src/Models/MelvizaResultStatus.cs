/*
 * Internal enum of result states, where InProgress is zero and so the default.
 */
namespace SolutionsFrameworkService.Models
{
    enum MelvizaResultStatus
    {
        InProgress,
        CompleteSuccess,
        Error,
        Timeout
    }
}
