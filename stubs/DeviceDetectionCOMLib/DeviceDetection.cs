// Stand-in for the device-detection COM server (devices can't be had here): the devices are the
// <device> elements of $STANDIN_DATA/devices.xml, e.g.
//   <devices><device method="USB" modelName="..." modelNumber="..." serialNumber="..." ipAddress=""
//     deviceType="printer" vidPid="03F0:1234" isDefaultPrinter="true" /></devices>
// A device is found when the switch of its method is on (method: SYSTEM_BIOS, USB, WSD, SLP, SNMP,
// ENUM_PRINTER, DEF_PRINTER (both EnumPrinter), HTTP); DetectMethod is the method's index in that
// list, counted from 1 (the order of the service's DetectionMethod).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace DeviceDetectionCOMLib
{
    public delegate void DeviceDetectionProgressHandler(int progressPercent, object devices);

    public delegate void DeviceDetectionCompletedHandler(object devices);

    public delegate void DeviceDetectionErrorHandler(int errorCode);

    public interface DeviceDetection
    {
        bool USB { get; set; }
        bool SystemBios { get; set; }
        bool HTTP { get; set; }
        bool SNMP { get; set; }
        bool EnumPrinter { get; set; }
        bool SLP { get; set; }
        bool WSD { get; set; }
        int MaximumTimeOut { get; set; }

        event DeviceDetectionProgressHandler OnDetectionProgress;
        event DeviceDetectionCompletedHandler OnDetectionCompleted;
        event DeviceDetectionErrorHandler OnDetectionError;

        void StartDetection();
    }

    public class DeviceDetectionClass : DeviceDetection
    {
        /// <summary>The error code raised when the world's device list can't be read.</summary>
        public const int UnreadableWorld = 2;

        private static readonly string[] Methods = { "SYSTEM_BIOS", "USB", "WSD", "SLP", "SNMP", "ENUM_PRINTER", "DEF_PRINTER", "HTTP" };

        public bool USB { get; set; }
        public bool SystemBios { get; set; }
        public bool HTTP { get; set; }
        public bool SNMP { get; set; }
        public bool EnumPrinter { get; set; }
        public bool SLP { get; set; }
        public bool WSD { get; set; }
        public int MaximumTimeOut { get; set; }

        public event DeviceDetectionProgressHandler OnDetectionProgress;
        public event DeviceDetectionCompletedHandler OnDetectionCompleted;
        public event DeviceDetectionErrorHandler OnDetectionError;

        public void StartDetection()
        {
            new Thread(Detect) { IsBackground = true }.Start();
        }

        private bool IsOn(string method)
        {
            switch (method)
            {
                case "SYSTEM_BIOS": return SystemBios;
                case "USB": return USB;
                case "WSD": return WSD;
                case "SLP": return SLP;
                case "SNMP": return SNMP;
                case "ENUM_PRINTER":
                case "DEF_PRINTER": return EnumPrinter;
                case "HTTP": return HTTP;
                default: return false;
            }
        }

        private void Detect()
        {
            List<Device> found;
            try
            {
                found = ReadWorld().Where(d => IsOn(Methods[d.DetectMethod - 1])).ToList();
            }
            catch (Exception)
            {
                if (OnDetectionError != null)
                    OnDetectionError(UnreadableWorld);
                return;
            }

            var collection = new DeviceCollection();
            foreach (var device in found)
            {
                collection.Add(device);
                if (OnDetectionProgress != null)
                    OnDetectionProgress(collection.Count * 100 / found.Count, collection.Copy());
            }
            if (OnDetectionCompleted != null)
                OnDetectionCompleted(collection);
        }

        private static IEnumerable<Device> ReadWorld()
        {
            var world = Environment.GetEnvironmentVariable("STANDIN_DATA");
            var file = string.IsNullOrEmpty(world) ? null : Path.Combine(world, "devices.xml");
            if (file == null || !File.Exists(file))
                return new Device[0];

            return XDocument.Load(file).Root.Elements("device").Select(e => new Device
            {
                DetectMethod = Array.IndexOf(Methods, (string)e.Attribute("method")) + 1,
                DeviceType = (string)e.Attribute("deviceType"),
                IpAddress = (string)e.Attribute("ipAddress"),
                IsDefaultPrinter = (bool?)e.Attribute("isDefaultPrinter") ?? false,
                ModelName = (string)e.Attribute("modelName"),
                ModelNumber = (string)e.Attribute("modelNumber"),
                SerialNumber = (string)e.Attribute("serialNumber"),
                VidPid = (string)e.Attribute("vidPid")
            }).Where(d => d.DetectMethod > 0).ToList();
        }
    }

    public class Device
    {
        public int DetectMethod { get; set; }
        public string DeviceType { get; set; }
        public string IpAddress { get; set; }
        public bool IsDefaultPrinter { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string SerialNumber { get; set; }
        public string VidPid { get; set; }
    }

    /// <summary>The detected devices, indexed from 1 as a COM collection is.</summary>
    public class DeviceCollection
    {
        private readonly List<Device> _devices = new List<Device>();

        public int Count
        {
            get { return _devices.Count; }
        }

        public Device this[int index]
        {
            get { return _devices[index - 1]; }
        }

        internal void Add(Device device)
        {
            _devices.Add(device);
        }

        internal DeviceCollection Copy()
        {
            var copy = new DeviceCollection();
            copy._devices.AddRange(_devices);
            return copy;
        }
    }
}
