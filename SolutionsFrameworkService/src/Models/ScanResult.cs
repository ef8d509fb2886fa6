using System;

namespace SolutionsFrameworkService.Models
{
    /// <summary>
    /// A scan's state in the cache: its progress (0 to 100, negative when there is none), when it
    /// was last updated, and its result so far.
    /// </summary>
    public class ScanResult
    {
        public DateTime ResultDate { get; set; }
        public int Progress { get; set; }
        public object Result { get; set; }
    }
}
