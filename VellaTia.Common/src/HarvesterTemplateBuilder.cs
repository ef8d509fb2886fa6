/*
 * Groups template files under a description and service; Files starts null.
 */
using System.Collections.Generic;

namespace VellaTia.Common
{
    public class HarvesterTemplateBuilder
    {
        public string Description { get; set; }
        public string Service { get; set; }
        public List<TemplateFile> Files { get; set; }
    }
}
