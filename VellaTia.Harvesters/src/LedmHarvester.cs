/*
 * Reads LEDM data for a product instance address. The address is parsed as a URI, its scheme
 * selects through a dispatcher which ILedmIo to build, and each template file name is fetched
 * through that reader into one harvested file. The default constructor registers usb, http, https
 * and file, while the other constructor takes a dispatcher as given. Nothing is yielded for a
 * blank or unparsable address, a missing host, or a reader that can't be built or verified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    public class LedmHarvester : IHarvester
    {
        #region Mapping Functions
        // ProductInstance prefix mapping to Func<Uri, ILedmIo> used for ProductInstanceDispatcher
        private static VellaTia.Common.Func<Uri, ILedmIo> _byUsb = u => new UnifiedLedmIo(UnifiedLedmSource.Usb, u.Host.ToUpper());
        private static VellaTia.Common.Func<Uri, ILedmIo> _byHttp = u => new UnifiedLedmIo(UnifiedLedmSource.Net, u.Host);
        private static VellaTia.Common.Func<Uri, ILedmIo> _byHttps = u => new UnifiedLedmIo(UnifiedLedmSource.Net, u.Host);
        /// <summary>
        /// A file URI becomes a directory reader, where the host, when present, names a UNC server
        /// and the path names the directory.
        /// </summary>
        private static VellaTia.Common.Func<Uri, ILedmIo> _byFile = u => new FileLedmIo(u.AbsolutePath, u.Host);
        #endregion

        public LedmHarvester()
        {
            ProductInstanceDispatcher = new ProductInstanceDispatcher<ILedmIo>();
            ProductInstanceDispatcher.Register("usb", _byUsb);
            ProductInstanceDispatcher.Register("http", _byHttp);
            ProductInstanceDispatcher.Register("https", _byHttps);
            ProductInstanceDispatcher.Register("file", _byFile);
        }

        public LedmHarvester(IProductInstanceDispatcher<ILedmIo> productInstanceDispatcher)
        {
            ProductInstanceDispatcher = productInstanceDispatcher;
        }

        public IProductInstanceDispatcher<ILedmIo> ProductInstanceDispatcher { get; set; }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            if (VellaTia.Common.Utilities.IsNullOrWhiteSpace(productInstance)) yield break;
            Uri address;
            try
            {
                address = new Uri(productInstance);
            }
            catch (UriFormatException)
            {
                yield break;
            }
            // Non-file schemes need a host, and a file URI is rejected only when it has neither a
            // host nor a path.
            if (address.Scheme != "file" && Utilities.IsNullOrWhiteSpace(address.Host) ||
                address.Scheme == "file" && Utilities.IsNullOrWhiteSpace(address.Host) && Utilities.IsNullOrWhiteSpace(address.AbsolutePath)) yield break;
            
            var ledmIo = ProductInstanceDispatcher.Resolve(address);

            if (ledmIo == null || ledmIo.VerifyAddress() == null) yield break;
            if (templateFiles != null)
            {
                var templateFileNames = templateFiles.Select(x => x.FileName);
                foreach (var file in templateFileNames)
                {
                    HarvestedFile hFile = null;
                    try
                    {
                        // For file addresses, the name is split into directory and file name.
                        // Otherwise RelativePath keeps the whole name, and Filename drops
                        // everything through the first slash after a leading one, so
                        // "/DevMgmt/Status.xml" becomes "Status.xml" and a name with no slash
                        // stays whole.
                        hFile = new HarvestedFile
                            {
                                RelativePath = address.Scheme == "file" ? System.IO.Path.GetDirectoryName(file) : file,
                                Filename = address.Scheme == "file" ? System.IO.Path.GetFileName(file) : file.Substring(file.IndexOf('/', (file.StartsWith("/") ? 1 : 0)) + 1),
                                Text = ledmIo.GetLedmData(file)
                            };
                    }
                    catch(Exception) 
                    { 
                        // A failure while building the entry yields null in its place, so callers
                        // get one item per template name, possibly null.
                        hFile = null;
                    }
                    yield return hFile;
                }
            }
        }
    }
}
