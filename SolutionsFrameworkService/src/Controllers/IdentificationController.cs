/*
 * Turns device-detection callback data into device lists, sends them to the Product Identification
 * Service, and publishes the results to the cache. Progress callbacks are capped at 98. When
 * IdentifyAsDetected is set, they identify only newly found devices and keep the successful
 * identifications in _identifiedDevices. Otherwise they publish detection-only results. The
 * completion callback identifies every detected device in one call and stores the result at 100.
 * Failures reading the detection data or calling the service become error results.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using DeviceDetectionCOMLib;
using FusionHarvester;
using log4net;
using SolutionsFrameworkService.Models;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Controllers
{
    public partial class IdentificationController: Controller<IdentifyParams>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(IdentificationController));
       
        private DeviceDetection _deviceDetector;
        
        /// <summary>
        /// Grows across progress callbacks and is stored as the progress result. ShouldBeScanned
        /// checks it so a device already identified is not sent again.
        /// </summary>
        private readonly List<IdentificationResult> _identifiedDevices = new List<IdentificationResult>();
        public IdentificationController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request) 
            : base(queryString, cache, request)
        {
            // Four minutes without a new result makes Results() treat the scan as crashed.
            MaxTimeBetweenResults = new TimeSpan(00, 4, 00); // This should be shorter than sfs' timeout
        }

        protected override string GetKey()
        {
            return Param.GetKey();
        }

        private void DeviceDetectionCompleted(object results)
        {
            var deviceResults = new List<DeviceResult>();
            var identificationResults = new List<IdentificationResult>();
            try
            {
                // If the detection data cannot be read, nothing is identified and an error is
                // stored at 100.
                deviceResults = DeviceDetectionUtility.GetDevicesFromCom(results);
            }
            catch (Exception e)
            {
                Logger.Error("Error in Identification/ProductDetection complete. Failed to get Devices from COM.", e);
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError));
                return;
            }


            try
            {
                identificationResults = CallProductIdentification(deviceResults);

            }
            catch(Exception e)
            {
                Logger.Error("Error in Identification/ProductDetection complete. PIDS call failed", e);
                // When the identification call fails, the detected devices are still returned,
                // each with this message and a null ProductIdentification.
                SetResults(100, DateTime.UtcNow, DeviceResultsToDetectIdentifyResults(deviceResults,"Product Identification Service call failed or service not available."));
                return;
            }

            

            // Completion identifies all detected devices again and does not reuse
            // _identifiedDevices; this list replaces whatever progress stored.
            SetResults(100, DateTime.UtcNow,identificationResults);
        }

        private void DeviceDetectionProgress(int progressPercent, object results)
        {
            //When percent reaches 100, the scan is not done yet. PIDS still needs to identify the devices.
            // Just cap it at 98 until the scan is actually complete.
            if (progressPercent > 98)
            {
                progressPercent = 98;
            }
            List<DeviceResult> deviceResults;
            try
            {
                deviceResults = DeviceDetectionUtility.GetDevicesFromCom(results);
            }
            catch (Exception e)
            {
                Logger.Error("Error in Identification progress. Failed to get Devices from COM.", e);
                SetResults(progressPercent, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError, e));
                return;
            }

            // Incremental identification only runs when the IdentifyAsDetected parameter is set.
            if (Param.IdentifyAsDetected)
            {

                try
                {
                    var deviceResultsToIdentify = new List<DeviceResult>();
                    // New devices are looked for only when more devices are detected than have
                    // been identified. Example: 3 detected and 3 identified means no service call.
                    if (deviceResults.Count > _identifiedDevices.Count)
                    {
                        deviceResultsToIdentify.AddRange(deviceResults.Where(ShouldBeScanned));
                    }

                    if (deviceResultsToIdentify.Any())
                    {
                        var identificationResults = CallProductIdentification(deviceResultsToIdentify);
                        // Only identifications with a method other than UNIDENTIFIED and with both
                        // product name and number are kept. The rest fail the ShouldBeScanned
                        // check later and are sent again on the next progress call.
                        _identifiedDevices.AddRange(identificationResults.Where(x => x.ProductIdentification.IdMethod != IdentificationMethod.UNIDENTIFIED && !string.IsNullOrEmpty(x.ProductIdentification.ProductName) && !string.IsNullOrEmpty(x.ProductIdentification.ProductNumber)));
                    }

                    SetResults(progressPercent, DateTime.UtcNow, _identifiedDevices);
                }
                catch (Exception e)
                {
                    Logger.Error("Error in ProductDetection progress", e);
                    SetResults(progressPercent, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError));
                }

            }
            else
            {
                // Without incremental identification, identifiable devices are published with no
                // identification and an empty error message.
                SetResults(progressPercent, DateTime.UtcNow, DeviceResultsToDetectIdentifyResults(deviceResults.Where(ShouldBeScanned)));

            }

            Logger.InfoFormat("Device Detection Progress: {0}%", progressPercent);
        }

        private void DeviceDetectionError(int errorCode)
        {
            Logger.ErrorFormat("Identification: Device Detection error occured for key {1}. Error code: {0}", errorCode,Key);
            // The numeric code is appended to the DeviceDetectionErrorCode text, and the scan ends
            // at 100.
            SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionErrorCode + errorCode));
        }

        private List<IdentificationResult> DeviceResultsToDetectIdentifyResults(IEnumerable<DeviceResult> results, string errorMessage = "")
        {
            //This one does NOT get results from PIDS
            return results.Select(deviceResult => DeviceResultToDetectIdentifyResult(deviceResult, errorMessage)).ToList();
            
        }

        private IdentificationResult DeviceResultToDetectIdentifyResult(DeviceResult result, string errorMessage = "")
        {
            //This one does NOT get results from PIDS
            return new IdentificationResult
            {
                ErrorMessage = errorMessage,
                DeviceDetection = result,
                ProductIdentification = null
            };
        }

        private List<IdentificationResult> CallProductIdentification(List<DeviceResult> devices)
        {
            // A new client is built on every call from the configured base URI.
            var pids =
                new ProductIdentificationClient(
                    new Uri(ConfigurationManager.AppSettings["ProductIdentificationServiceBaseUri"]));

            // The request carries the country and language codes from the parameters, the fixed
            // client name "SSF", and all given devices in one array.
            var identificationResults = pids.IdentifyProducts(new PidsPostParams
            {
                cc = Param.Cc,
                lc = Param.Lc,
                client = "SSF",
                pk = devices.ToArray()
            });
            return identificationResults;

        }

        private bool ShouldBeScanned(DeviceResult deviceResult)
        {
            if (!deviceResult.IsIdentifiable())
            {
                return false;
            }

            // A device counts as already identified only when IP address, serial number, model
            // number and model name all match.
            if (_identifiedDevices.Any(
                x => x.DeviceDetection.IpAddress == deviceResult.IpAddress
                    && x.DeviceDetection.SerialNumber == deviceResult.SerialNumber
                    && x.DeviceDetection.ModelNumber == deviceResult.ModelNumber
                    && x.DeviceDetection.ModelName == deviceResult.ModelName))
            {
                // Skip any device that was already identified.
                return false;
            }

            return true;
        }

        
    }
}
