/*
 * Holds one harvested file's text with its name and relative path.
 */
using System.Diagnostics;

namespace VellaTia.Common
{
    /// <summary>
    /// The debugger shows instances as "RelativePath:Filename".
    /// </summary>
    [DebuggerDisplay("{RelativePath}:{Filename}")]
    public class HarvestedFile
    {
        public string RelativePath { get; set; }
        public string Filename { get; set; }
        public string Text { get; set; }
    }
}
