/*
 * A link's display text and its URI.
 */
namespace SolutionsFrameworkService.Models
{
    public class Link
    {
        public string Text { get; set; }
        public string Uri { get; set; }
    }
}
