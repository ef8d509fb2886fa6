using VellaTia.Common;

namespace VellaTia.Controller
{
    /// <summary>
    /// Supplies the harvester template for a product query such as "productLine=X".
    /// </summary>
    public interface IHarvesterTemplateService
    {
        HarvesterTemplate GetHarvesterTemplates(string productQuery);
    }
}
