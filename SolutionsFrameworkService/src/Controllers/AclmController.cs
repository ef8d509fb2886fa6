/*
 * Starts an asynchronous ACLM detection for the product, locale and environment given in the query
 * parameters, and publishes its progress and outcome to the shared result cache under this
 * controller's key. Run refuses to start a second scan with the same key while one is running,
 * unless Force is set. Progress callbacks are capped at 98, so only the completion handler reports
 * 100. On completion, empty or unparsable XML is stored as an error, and an ISSUERESULT document
 * becomes its issue list unless raw XML was requested. Any other document is stored as the raw
 * string.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using System.Xml.Serialization;
using AclmControl;
using Code;
using log4net;
using SolutionsFrameworkService.Models;

namespace SolutionsFrameworkService.Controllers
{
    public class AclmController : Controller<AclmParams>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (AclmController));
        
        private AclmControl.AclmControl _aclmControl;
        private readonly string _aclmControlFileName = ConfigurationManager.AppSettings["AclmControlFileName"];

        public AclmController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(queryString, cache, request)
        {
            // Results() uses this three-minute window to treat a scan whose progress has not
            // changed for that long as crashed.
            MaxTimeBetweenResults = new TimeSpan(00, 3, 00); // This should be shorter than sfs' timeout
        }

        public override void Run()
        {
            var isScanInProgress = IsScanInProgress();

            // Example: with a running scan and Force=false nothing happens; with Force=true a
            // second detection starts and overwrites the same cache entry.
            if (!isScanInProgress || Param.Force)
            {
                if (isScanInProgress && Param.Force)
                {
                    Logger.WarnFormat("Forcing new ACLM scan that is already running for key: {0}\n You should only do this if you are sure that the scan has stopped scanning.", Key);
                }

                _aclmControl = new AclmControl.AclmControl();

                _aclmControl.OnDetectAsyncProgress += AclmDetectionProgress;
                _aclmControl.OnDetectAsyncComplete += AclmDetectionComplete;

                // Writing progress 0 before DetectAsync makes IsScanInProgress true for later
                // requests with the same key.
                SetResults(0, DateTime.UtcNow, "Starting Scan...");
                _aclmControl.DetectAsync(Param.ProductOid, Param.Lc, Param.Cc, Param.Env);
            }
        }

        public void AclmDetectionProgress(int percent)
        {
            //When percent reaches 100, the scan is not done yet; it's converting
            // the results to XML. Just cap it at 98 until the scan is actually complete.
            if (percent > 98)
            {
                percent = 98;
            }

            Logger.InfoFormat("Aclm Progress: {0}%", percent);
            SetResults(percent, DateTime.UtcNow, "Scan in progress...");
        }

        private void AclmDetectionComplete(string xml)
        {
            try
            {
                if (string.IsNullOrEmpty(xml))
                {
                    SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmXmlEmpty));
                    return;
                }

                XDocument aclmXml;
                try
                {
                    aclmXml = XDocument.Parse(xml);
                }
                catch (Exception e)
                {
                    SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmParseError,e));
                    return;
                }


                // A raw XML string is stored when Param.Xml is true or the root element is not
                // ISSUERESULT.
                if (!Param.Xml && aclmXml.Root != null && aclmXml.Root.Name.LocalName == "ISSUERESULT")
                {
                    var xmlSerializer = new XmlSerializer(typeof (ISSUERESULT));
                    StringReader sr = new StringReader(xml);
                    var result = (ISSUERESULT) xmlSerializer.Deserialize(sr);

                    Logger.InfoFormat("Aclm Detection Finished: {0} issues detected.", result.Detected);
                    // The deserialized ISSUE array is stored as a list, with progress 100 marking
                    // the scan finished.
                    SetResults(100, DateTime.UtcNow, result.ISSUE.ToList());
                }
                else
                {
                    SetResults(100, DateTime.UtcNow, xml);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in ACLM complete handler", e);
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.AclmUnknownError));
            }

            

        }



        /// <summary>
        /// The key comes from the parameters, so requests with the same parameters share one cache
        /// entry and one scan.
        /// </summary>
        protected override string GetKey()
        {
            return Param.GetKey();
        }
    }
}
