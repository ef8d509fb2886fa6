/*
 * Defines the contract for sources that turn a product instance and template files into harvested
 * files.
 */
using System.Collections.Generic;

namespace VellaTia.Harvesters
{
    public interface IHarvester
    {
        IEnumerable<Common.HarvestedFile> HarvestFiles(string productInstance, IEnumerable<Common.TemplateFile> templateFiles);
    }
}
