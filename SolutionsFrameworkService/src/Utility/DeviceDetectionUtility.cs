/*
 * Bridges a COM device-detection library and the service's models. InstantiateDeviceDetection
 * copies each detection switch and the maximum timeout from ProductDetectionParams onto a new
 * DeviceDetectionClass, which is returned through its DeviceDetection interface. GetDevicesFromCom
 * takes the untyped result of a detection run and copies the fields of each non-null entry into a
 * list of DeviceResult.
 */
using SolutionsFrameworkService.Models;
using System;
using System.Collections.Generic;
using DeviceDetectionCOMLib;

namespace SolutionsFrameworkService.Utility
{
    public class DeviceDetectionUtility
    {
        public static DeviceDetection InstantiateDeviceDetection(ProductDetectionParams detectionParams)
        {
            DeviceDetection deviceDetectionObject = new DeviceDetectionClass{
                USB = detectionParams.USB,
                SystemBios= detectionParams.SystemBios,
                HTTP = detectionParams.HTTP,
                SNMP = detectionParams.SNMP,
                EnumPrinter = detectionParams.EnumPrinter,
                SLP = detectionParams.SLP,
                WSD = detectionParams.WSD,
                MaximumTimeOut = detectionParams.MaximumTimeOut};
            return deviceDetectionObject;
        }

        public static List<DeviceResult> GetDevicesFromCom(Object results)
        {
            List<DeviceResult> deviceList = new List<DeviceResult>();
            // A null argument, or one that is not a DeviceCollection, gives an empty list rather
            // than an exception.
            DeviceCollection deviceCollection = results as DeviceCollection;
            int count = deviceCollection != null ? deviceCollection.Count : 0;

            if (deviceCollection != null)
                for (int i = 1; i <= count; i++)
                {
                    // Null slots are skipped, so the list can be shorter than Count. Each field
                    // read indexes the collection again.
                    if (deviceCollection[i] != null)
                        deviceList.Add(new DeviceResult
                        {
                            DetectMethod = deviceCollection[i].DetectMethod,
                            DeviceType = deviceCollection[i].DeviceType,
                            IpAddress = deviceCollection[i].IpAddress,
                            IsDefaultPrinter = deviceCollection[i].IsDefaultPrinter,
                            ModelName = deviceCollection[i].ModelName,
                            ModelNumber = deviceCollection[i].ModelNumber,
                            SerialNumber = deviceCollection[i].SerialNumber,
                            VidPid = deviceCollection[i].VidPid
                        });
                }
            return deviceList;
        }
    }
}
