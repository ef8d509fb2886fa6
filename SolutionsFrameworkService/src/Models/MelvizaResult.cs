/*
 * Status and event details of a call, together with its product solution result.
 */
namespace SolutionsFrameworkService.Models
{
    public class MelvizaResult
    {
        public string Status { get; set; }
        public string EventDetails { get; set; }
        public ProductSolution JsonResult { get; set; }
    }
}
