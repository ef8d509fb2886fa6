/*
 * Looks up software for a product through the software lookup service on a background thread, then
 * compares each entry with the locally installed version and publishes the status. Run stores
 * progress 0 and starts Worker when no scan is in progress. Worker stores the raw lookup results
 * at 50, fills Status and OldVersion for each entry, and stores the list at 100. Any exception
 * ends the scan with a PitError at 100.
 */
using System;
using System.Configuration;
using System.Net;
using System.Threading;
using FusionHarvester;
using log4net;
using SolutionsFrameworkService.Models;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Controllers
{
    public class PitController : Controller<PitArgs>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (PitController));

        private readonly string _softwareLookupServiceBaseUri = ConfigurationManager.AppSettings["SoftwareLookupServiceBaseUri"];
        public PitController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(queryString,cache,request)
        {
        }

        public override void Run()
        {
            if (!IsScanInProgress())
            {

                // Progress 0 with no result marks the scan as running before the thread starts.
                SetResults(0, DateTime.UtcNow, null);

                var worker = new Thread(Worker);
                worker.Start();

            }
        }

        private void Worker()
        {
            
            try
            {

                var swlsClient = new ProductIdentificationClient(new Uri(_softwareLookupServiceBaseUri));

                // Only the parameter fields copied here are sent to the lookup service.
                var swlsResults = swlsClient.CallSoftwareLookupService(new PitArgs
                {
                    CC = Param.CC,
                   Client = Param.Client,
                    FriendlyName = Param.FriendlyName,
                    LC = Param.LC,
                    OS = Param.OS,
                    PID = Param.PID,
                    ProductNumber = Param.ProductNumber
                    
                });

                // The half-way result lets clients see the lookup entries before the installed
                // versions are checked.
                SetResults(50, DateTime.UtcNow, swlsResults);

                foreach (var res in swlsResults)
                {

                    var fusionHarvester = new FusionHarvester.FusionHarvester();

                    var fusion = fusionHarvester.HarvestLaserJetInformation(res.UpgradeCode, res.FriendlyName);

                    string installerVersion = "";

                    if((fusion != null) && (fusion.Type != null) && (res.Type != null))
                    {
                        // The harvested version counts only when its type equals the entry's type,
                        // ignoring case. Example: "Driver" and "driver" match; a null on either
                        // side leaves the version empty.
                        installerVersion = fusion.Type.Equals(res.Type, StringComparison.OrdinalIgnoreCase) ? fusion.InstanceVersion : "";
                    }
                    
                    if (String.IsNullOrEmpty(installerVersion))
                    {
                        // If no version came from the harvester, the installed version is looked
                        // up by the entry's upgrade code.
                        installerVersion = VersionChecker.GetInstallerVersion(res.UpgradeCode);
                    }

                  

                    res.Status = CompareVersion(installerVersion, res.Version);
                    // OldVersion is never null; a missing installed version becomes an empty
                    // string.
                    res.OldVersion = installerVersion ?? ""; //Ensure previously installed driver is not set to null, it should return a value even it's an empty string
                }

                SetResults(100, DateTime.UtcNow, swlsResults);
            }
            catch (Exception e)
            {
                Logger.Error("Error in PIT", e);
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.PitError, e));
            }

        }

        protected override string GetKey()
        {
            return Param.GetKey();
        }

        /// <summary>
        /// Returns "not installed" for an empty installed version, "out of date" when it is lower,
        /// "current" when equal, and an empty string when it is newer. Comparison is numeric per
        /// part, so "1.2" against "1.10" is out of date. A version string that cannot be parsed
        /// throws, and Worker turns that into a PitError.
        /// </summary>
        private string CompareVersion(string installer, string swls)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(installer))
            {
                var installerVersion = new Version(installer);
                var swlsVersion = new Version(swls);

                var versionCompareResult = installerVersion.CompareTo(swlsVersion);
                if(versionCompareResult < 0)
                {
                    //installer < swls
                    result = "out of date";
                }
                else if (versionCompareResult == 0)
                {
                    //installer = swls 
                    result = "current";
                }
            }
            else
            {
                result = "not installed";
            }
 
            return result;
        }
       
    }
}
