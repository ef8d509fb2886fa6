/*
 * Converts device-detection callback data into device lists and stores them in the cache under a
 * key built from the parameters. Progress is capped at 98, so only the completion callback stores
 * 100. Failures reading the data are stored as DeviceDetectionError exceptions at the current
 * progress. The error callback ends the scan at 100 with the numeric code appended to the error
 * text.
 */
using System;
using System.Net;
using DeviceDetectionCOMLib;
using System.Configuration;
using log4net;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Controllers
{
    using Models;

    public partial class ProductDetectionController : Controller<ProductDetectionParams>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ProductDetectionController));
        private DeviceDetection _deviceDetector;
        private readonly string _deviceDetectionFileName = ConfigurationManager.AppSettings["DeviceDetectionFileName"];

        public ProductDetectionController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)  : base(queryString, cache, request)
        {
            // After four minutes with no new result, Results() treats the scan as crashed.
            MaxTimeBetweenResults = new TimeSpan(00, 4, 00); // This should be shorter than sfs' timeout 
        }

        protected override string GetKey()
        {
            return Param.GetKey();
        }

        private void DeviceDetectionCompleted(object results)
        {
            try
            {
                var devices = DeviceDetectionUtility.GetDevicesFromCom(results);
                // The final device list is stored at 100, which ends the scan for
                // IsScanInProgress.
                SetResults(100, DateTime.UtcNow, devices);
            }
            catch (Exception e)
            {
                Logger.Error("Error in ProductDetection complete", e);
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError, e));
            }
        }

        private void DeviceDetectionProgress(int progressPercent, object results)
        {
            //When percent reaches 100, the scan is not done yet.
            // Just cap it at 98 until the scan is actually complete.
            if (progressPercent > 98)
            {
                progressPercent = 98;
            }
            try
            {
                var devices = DeviceDetectionUtility.GetDevicesFromCom(results);
                // Each progress call replaces the stored list with the devices reported so far.
                SetResults(progressPercent, DateTime.UtcNow, devices);  
            }
            catch(Exception e)
            {
                Logger.Error("Error in ProductDetection progress", e);
                // Progress is kept, not set to 100, so a read failure during progress leaves the
                // scan running.
                SetResults(progressPercent, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionError, e));
            }

            Logger.InfoFormat("Device Detection Progress: {0}%", progressPercent);
        }

        private void DeviceDetectionError(int errorCode)
        {
            Logger.ErrorFormat("Device Detection error occured for key {1}. Error code: {0}", errorCode,Key);
            // Example: code 5 gives DeviceDetectionErrorCode followed by "5", stored at 100.
            SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.DeviceDetectionErrorCode + errorCode));
        }


        
    }
}
