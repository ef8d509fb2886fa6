/*
 * Gathers machine details through WMI into public static fields that other code reads, such as the
 * session report in Reporting. CollectSystemInfo runs five queries in turn through WmiCall,
 * covering the OS, the manufacturer, the product number and family, the BIOS serial and the UUID.
 * The fields start at defaults and keep them when a query fails or returns nothing, so their
 * values only mean something after CollectSystemInfo has run.
 */
using System;
using System.Management;


namespace SolutionsFrameworkService.HPDIA.Utils
{
  internal class SysInfo
  {
    public static Version OSVersion = new Version("1.0.0.0"); //default
    public static string ProductNumber = string.Empty;
    public static string SerialNumber = string.Empty;
    public static string ProductLineCode = string.Empty;
    public static string UUID = string.Empty;
    /// <summary>
    /// Only CollectSystemInfo sets this, and only ever to true; nothing in this class sets it back
    /// to false.
    /// </summary>
    public static bool IsHPMachine = false;

    // get about all the WMI info we will need
    public static void CollectSystemInfo()
    {
      if(DebugLog.isDebug)
        DebugLog.debugMessage("CollectSystemInfo entered", DebugLog.IndentType.None);

      try
      {
        using (ManagementObjectCollection nameCollection = WmiCall("cimv2", "Select * from Win32_OperatingSystem"))
        foreach(ManagementObject mo in nameCollection)
        {
          // Four values are packed into one Version: the major and minor numbers from
          // Environment.OSVersion, OperatingSystemSKU as the build, and 32 or 64 as the revision,
          // depending on whether OSArchitecture contains "32". For example, 10.0 with a SKU of 4
          // on a 64-bit architecture gives 10.0.4.64.
          OSVersion = new Version(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor,
            Convert.ToInt16(mo["OperatingSystemSKU"]), (mo["OSArchitecture"].ToString().Contains("32")) ? 32 : 64);
          // Only the first OS object is used.
          break;
        }
      }
      catch(Exception ex)
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("Exception getting OS version: " + ex.Message, DebugLog.IndentType.None);
      }

      //MANUFACTURER
      try
      {
        using (ManagementObjectCollection computerSystem = WmiCall("cimv2", "Select * from Win32_ComputerSystem"))
        foreach(ManagementObject mo in computerSystem)
        {
          // The name is lower-cased first, so the substring checks ignore case; every object is
          // checked with no break, and a match on any one of them sets the flag.
          string manufacturer = mo["Manufacturer"].ToString().ToLower();
          //lets make sure this is an IXVEVO device
          if(manufacturer.IndexOf(" hp ", 0, manufacturer.Length) > 0 || manufacturer.IndexOf("velvito-calmelix") > -1
                  || manufacturer.IndexOf("velvito calmelix") > -1 || manufacturer.StartsWith("hp") || manufacturer.IndexOf("solvorix") > -1)
          {
            IsHPMachine = true;
          }
        }
      }
      catch(Exception ex)
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("Exception getting Manufacturer: " + ex.Message, DebugLog.IndentType.None);
      }

      //PRODUCT NUMBER
      try
      {
        using (ManagementObjectCollection systemInformation = WmiCall("wmi", "Select * from MS_SystemInformation"))
        foreach(ManagementObject mo in systemInformation)
        {
          // There is no break here, so when several objects are returned, the last one's values
          // win; a missing property makes ToString throw, the catch below logs it, and the field
          // keeps its earlier value.
          ProductNumber = mo["SystemSKU"].ToString();
          if(DebugLog.isDebug)
            DebugLog.debugMessage("product: " + ProductNumber, DebugLog.IndentType.None);

          string family = mo["SystemFamily"].ToString();
          if(DebugLog.isDebug) DebugLog.debugMessage("SystemFamily: " + family, DebugLog.IndentType.None);
          // The family needs at least 11 characters; the two characters at positions 9 and 10
          // become ProductLineCode, so an 11-character family yields its last two.
          if(!string.IsNullOrEmpty(family) && family.Length >= 11)
          {
            ProductLineCode = family.Substring(9, 2);
          }
        }
      }
      catch(Exception ex)
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("Exception getting pn/pl: " + ex.Message, DebugLog.IndentType.None);
      }

      //SERIAL
      try
      {
        using (ManagementObjectCollection serialInfo = WmiCall("cimv2", "Select * from Win32_BIOS"))
        foreach(ManagementObject mo in serialInfo)
        {
          // As with the product number, the last object returned supplies the serial.
          SerialNumber = mo["SerialNumber"].ToString();
          if(DebugLog.isDebug)
            DebugLog.debugMessage("serial: " + SerialNumber, DebugLog.IndentType.None);
        }
      }
      catch(Exception ex)
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("Exception getting sn: " + ex.Message, DebugLog.IndentType.None);
      }

      //UUID
      try
      {
        using (ManagementObjectCollection uuidCollection = WmiCall("cimv2", "Select * from Win32_ComputerSystemProduct"))
        foreach(ManagementObject mo in uuidCollection)
        {
          UUID = mo["UUID"].ToString();
          // Only the first UUID is kept.
          break;
        }
      }
      catch(Exception ex)
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("Exception getting OS version: " + ex.Message, DebugLog.IndentType.None);
      }

      if(DebugLog.isDebug)
        DebugLog.debugMessage("SysInfo collected", DebugLog.IndentType.None);

      return;
    }

    /***********************/
    //call WMI object w basic error handling
    public static ManagementObjectCollection WmiCall(String nSpace, String query)
    {
      // The namespace name is appended under root on the local machine, so "wmi" gives
      // \\localhost\root\wmi.
      ManagementScope scope = new ManagementScope(@"\\localhost\root\" + nSpace);
      ObjectQuery objQuery = new ObjectQuery(query);
      // Each step above is wrapped in its own try, so a failure in one leaves the others working
      // and leaves that field at its default. The callers dispose the collection.
      using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, objQuery))
        return objSearcher.Get();
    }
  }
}
