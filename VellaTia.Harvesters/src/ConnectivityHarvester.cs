/*
 * Turns a product instance address into a single harvested file named connectivity.tmp whose text
 * names the connection kind. The address is parsed as a URI, and if parsing throws, the sequence
 * ends with no file.
 */
using System;
using System.Collections.Generic;
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    public class ConnectivityHarvester : IHarvester
    {
        private const string NetworkConnectivityType = "NW";
        private const string UsbConnectivityType = "USB";

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            Uri uri;
            try
            {
                uri = new Uri(productInstance);
            }
            //Need to catch bad productInstances
            catch (Exception)
            {
                yield break;
            }

            var file = new HarvestedFile { Filename = "connectivity.tmp" };

            switch (uri.Scheme)
            {
                case "usb":
                    file.Text = UsbConnectivityType;
                    break;

                case "http":
                case "https":
                    file.Text = NetworkConnectivityType;
                    break;

                default:
                    file.Text = uri.Scheme;
                    break;
            }

            yield return file;
        }
    }
}
