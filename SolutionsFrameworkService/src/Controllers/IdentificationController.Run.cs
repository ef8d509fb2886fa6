/*
 * Starts a device identification scan for this controller's key unless one is already running.
 * Force starts a new scan anyway and logs a warning. A fresh detector is created, its progress,
 * completion and error events are wired to this controller, and the results are reset before
 * detection starts.
 */
using System;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Controllers
{
    public partial class IdentificationController
    {
        public override void Run()
        {
            var isScanInProgress = IsScanInProgress();

            // Skipped only when a scan is running and Force is false; both other cases fall
            // through.
            if (!isScanInProgress || Param.Force)
            {
                if (isScanInProgress && Param.Force)
                {
                    Logger.WarnFormat("Forcing new identification scan that is already running for key: {0}", Key);
                }

                _deviceDetector = DeviceDetectionUtility.InstantiateDeviceDetection(Param);

                _deviceDetector.OnDetectionProgress += DeviceDetectionProgress;
                _deviceDetector.OnDetectionCompleted += DeviceDetectionCompleted;
                _deviceDetector.OnDetectionError += DeviceDetectionError;

                // Reset before StartDetection, so the first progress the detector reports is not
                // overwritten by this starting state.
                SetResults(0, DateTime.UtcNow, "Starting Scan...");
                _deviceDetector.StartDetection();
            }
        }
    }
}
