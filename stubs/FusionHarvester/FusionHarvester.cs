// Stand-in for the installed printer-software harvester (it can't be had here): the installed
// instances are the <instance> elements of $STANDIN_DATA/fusion.xml, e.g.
//   <instances><instance upgradeCode="{...}" friendlyName="..." type="Driver" version="1.2.0" /></instances>
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FusionHarvester
{
    public class FusionHarvester
    {
        /// <summary>
        /// The instance installed for the upgrade code and friendly name, or null.
        /// </summary>
        public InstalledInstance HarvestLaserJetInformation(string upgradeCode, string friendlyName)
        {
            var world = Environment.GetEnvironmentVariable("STANDIN_DATA");
            var file = string.IsNullOrEmpty(world) ? null : Path.Combine(world, "fusion.xml");
            if (file == null || !File.Exists(file))
                return null;

            return XDocument.Load(file).Root.Elements("instance")
                .Where(e => string.Equals((string)e.Attribute("upgradeCode"), upgradeCode, StringComparison.OrdinalIgnoreCase)
                    && (string)e.Attribute("friendlyName") == friendlyName)
                .Select(e => new InstalledInstance { Type = (string)e.Attribute("type"), InstanceVersion = (string)e.Attribute("version") })
                .FirstOrDefault();
        }
    }

    public class InstalledInstance
    {
        public string Type { get; set; }
        public string InstanceVersion { get; set; }
    }
}
