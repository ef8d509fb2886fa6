/*
 * Finds the installed Windows printer whose registry data matches the host of a product instance
 * address, then reads that printer's driver name. It then locates the driver's key under the print
 * environments and hands that key's path to RegistryHarvester, yielding whatever files it
 * produces. The steps run lazily, as the sequence is enumerated. An unparsable address, a missing
 * key or an unmatched printer ends the sequence with no files.
 */
using System;
using System.Collections.Generic;
using VellaTia.Common;
using Microsoft.Win32;

namespace VellaTia.Harvesters
{
    public class DriverHarvester : IHarvester
    {
        public string SourceName { get { return "driver"; } }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            Uri uri;

            try
            {
               uri = new Uri(productInstance);
            }
            catch (UriFormatException)
            {
                yield break;
            }

            // Each subkey under Printers is one installed printer. The loop keeps the first one
            // whose stored address contains the URI host.
            RegistryKey printers = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Print\\Printers");
            if (printers == null)
                yield break;

            RegistryKey printerKey = null;
            RegistryKey candidateKey;
            var driverDataConstant = "";
            var ipKeyConstant = "";
            var ipAddress = "";

            foreach (var subkeyName in printers.GetSubKeyNames())
            {
                candidateKey = printers.OpenSubKey(subkeyName);
                driverDataConstant = "";
                ipKeyConstant = "";

                // The scheme picks where the address is stored. For usb it is the PnPData
                // DeviceInstanceId value, and for http or https it is the PrinterDriverData
                // HPEWSIPAddress value.
                switch (uri.Scheme.ToUpperInvariant())
                {
                    case "USB":
                        driverDataConstant = "PnPData";
                        ipKeyConstant = "DeviceInstanceId";
                        break;

                    case "HTTP":
                    case "HTTPS":
                        driverDataConstant = "PrinterDriverData";
                        ipKeyConstant = "HPEWSIPAddress";
                        break;
                }

                try
                {
                    ipAddress = candidateKey.OpenSubKey(driverDataConstant).GetValue(ipKeyConstant).ToString();

                    if (ipAddress.ToUpperInvariant().Contains(uri.Host.ToUpperInvariant()))
                    {
                        printerKey = candidateKey;
                        break;
                    }
                }
                catch (Exception)
                {
                    //Some printers don't have one or the other of the above keys.
                    // Just ignore this exception and move on.
                }
                // Keys that didn't match, including ones whose lookup threw, are closed here. The
                // matched key skips this through the break.
                if (candidateKey != null)
                    candidateKey.Close();
            }
            printers.Close();

            if (printerKey == null)
                yield break;

            var driverName = string.Empty;

            try
            {
                //Get Driver name for printer
                driverName = printerKey.OpenSubKey("DsSpooler").GetValue("driverName").ToString();
                printerKey.Close();
            }
            catch (Exception)
            {
                yield break;
            }

            // Each environment subkey is tried in turn, looking for the driver name first under
            // Version-3 and then under Version-4. The first key found ends the search.
            RegistryKey env = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Environments");
            if (env == null)
                yield break;

            RegistryKey driverKey = null;

            foreach (var subkeyName in env.GetSubKeyNames())
            {
                try
                {
                    driverKey = env.OpenSubKey(string.Format("{0}\\Drivers\\Version-3\\{1}", subkeyName, driverName));
                    if (driverKey == null)
                        driverKey = env.OpenSubKey(string.Format("{0}\\Drivers\\Version-4\\{1}", subkeyName, driverName));
                    if (driverKey != null)
                        break;
                }
                catch
                {
                    try
                    {
                        driverKey = env.OpenSubKey(string.Format("{0}\\Drivers\\Version-4\\{1}", subkeyName, driverName));
                        if (driverKey != null)
                            break;
                    }
                    catch
                    {
                    }
                }
            }

            env.Close();
            if (driverKey == null)
                yield break;

            //launch registry harvester
            var reg = new RegistryHarvester();
            // RegistryKey.Name begins with the hive, as in HKEY_LOCAL_MACHINE\SYSTEM\..., so
            // cutting through the first backslash leaves the path below the hive. That path is
            // passed on with no templates.
            foreach (var file in reg.HarvestFiles(driverKey.Name.Substring(driverKey.Name.IndexOf("\\", StringComparison.InvariantCulture) + 1), null))
            {
                yield return file;
            }
        }
    }
}
