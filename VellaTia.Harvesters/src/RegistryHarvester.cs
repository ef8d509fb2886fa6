/*
 * Reads the registry values named by template files and renders them as "name: value" lines,
 * yielding one harvested text per template file. The public HarvestFiles forces the lazy overload
 * to run inside a try, so any exception becomes a null result. Each template file name is split
 * into a key path and a value name. The value is looked up under SOFTWARE\Wow6432Node first, then
 * under SOFTWARE, and last through P/Invoke against the native 64-bit view of the machine hive.
 * Binary values are decoded into a compact year-month-day string, and other kinds are printed as
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using VellaTia.Common;
using Microsoft.Win32;

namespace VellaTia.Harvesters
{
    public class RegistryHarvester : IHarvester
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof (RegistryHarvester));
        /// <summary>
        /// Predefined Win32 handle for the local machine hive, used as the parent key for the raw
        /// RegOpenKeyEx calls.
        /// </summary>
        private static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(2147483650u);

        /// <summary>
        /// No CharSet is given, so the key name is marshalled as ANSI.
        /// </summary>
        [DllImport("Advapi32.dll")]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out UIntPtr phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(UIntPtr hKey);

        /// <summary>
        ///   Constructs a new registry harvester using the LocalMachine as the base key
        /// </summary>
        public RegistryHarvester()
            : this(Registry.LocalMachine)
        {
        }

        /// <summary>
        ///   Constructs a new registry harvester that will use the given key as the base.
        /// </summary>
        public RegistryHarvester(RegistryKey baseKey)
        {
            BaseKey = baseKey;
        }

        public string SourceName
        {
            get { return "registry"; }
        }

        /// <summary>
        /// The root that the two-argument HarvestFiles passes to the lazy overload. It is settable,
        /// so it can be swapped between calls.
        /// </summary>
        public RegistryKey BaseKey { get; set; }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            try
            {
                // ToList runs the lazy overload to completion inside this try, so an exception
                // thrown during enumeration is caught here. Without it, the error would surface
                // later in the caller's loop.
                return HarvestFiles(productInstance, templateFiles, BaseKey).ToList();
            }
            catch (Exception)
            {
                //very quiet failure here, but we want to give back the xml of everything else
                return null;
            }
        }

        /// <summary>
        /// Lazily yields one HarvestedFile per template file. The StringBuilder is created once and
        /// never cleared, so each yielded Text holds that template file's lines plus all earlier
        /// ones. Each match adds one line, with its own name but the same looked-up value.
        /// </summary>
        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles,
                                                       RegistryKey root)
        {
            var sb = new StringBuilder();

            // for each file type 
            foreach (var templateFile in templateFiles)
            {
                try
                {
                    // get matches
                    foreach (var match in templateFile.Matches.Matches)
                    {
                        // seperate reg keys
                        var fileName = templateFile.FileName;
                        // Splits at the last backslash, so a FileName of A\B\Val gives key path
                        // A\B and value name Val. A name without any backslash gives index -1,
                        // Substring throws, and the catch below ends the whole enumeration.
                        var index = fileName.LastIndexOf('\\');
                        var regKeyWow64 = String.Format("SOFTWARE\\Wow6432Node\\{0}", fileName.Substring(0, index));
                        var regKey = String.Format("SOFTWARE\\{0}", fileName.Substring(0, index));
                        var regValueName = fileName.Substring(index + 1, fileName.Length - index - 1);

                        //get att from reg
                        var tempKey = root.OpenSubKey(regKeyWow64, false);
                        // The Wow6432Node key wins whenever it exists, even if it lacks the value.
                        // In that case GetValue returns null, Convert.ToString gives an empty
                        // string, and the line reads "Name: " without the other views being tried.
                        if (tempKey != null)
                        {
                            // Binary registry values come back as byte[]. They are decoded by
                            // ConvertByteKeytoDateString, whose null result for unfitting bytes
                            // prints as nothing.
                            if (tempKey.GetValue(regValueName) != null &&
                                tempKey.GetValue(regValueName).GetType().FullName.Equals("System.Byte[]"))
                            {
                                //for now lets convert to what we know!
                                var dtValue = ConvertByteKeytoDateString(tempKey.GetValue(regValueName));
                                sb.AppendFormat("{0}: {1}\n", match.Name, dtValue);
                            }
                            else
                            {
                                // A value that is neither binary nor a string, such as a DWORD, is
                                // printed as its text.
                                string s = Convert.ToString(tempKey.GetValue(regValueName));
                                sb.AppendFormat("{0}: {1}\n", match.Name, s);
                            }
                            tempKey.Close();
                        }
                        else
                        {
                            // Falls back to the plain SOFTWARE path through the same managed API,
                            // with the same value handling.
                            tempKey = root.OpenSubKey(regKey, false);
                            if (tempKey != null)
                            {
                                if (tempKey.GetValue(regValueName) != null &&
                                    tempKey.GetValue(regValueName).GetType().FullName.Equals("System.Byte[]"))
                                {
                                    //for now lets convert to what we know!
                                    var dtValue = ConvertByteKeytoDateString(tempKey.GetValue(regValueName));
                                    sb.AppendFormat("{0}: {1}\n", match.Name, dtValue);
                                }
                                else
                                {
                                    string s = Convert.ToString(tempKey.GetValue(regValueName));
                                    sb.AppendFormat("{0}: {1}\n", match.Name, s);
                                }
                                tempKey.Close();
                            }
                            else
                            {
                                // Neither key opened through the managed root, so the value is
                                // read from the native 64-bit view, with the hive chosen by the
                                // root's name.
                                var value = GetValueFrom64RegistryKey(root.Name, regKey, regValueName);
                                if (value != null)
                                {
                                    sb.AppendFormat("{0}: {1}\n", match.Name, value);
                                }
                                else
                                {
                                    // Printed when the key is absent from all three views, or when
                                    // a binary value found only in the 64-bit view cannot be
                                    // decoded.
                                    sb.AppendFormat("{0}: no\n", match.Name);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure logs and ends the enumeration, so the current template file and
                    // all remaining ones yield nothing. Files already yielded stay with the
                    // caller.
                    Logger.Error("The registry harvester failed.", ex);
                    yield break;
                }

                // With a null root and at least one match, the calls above would already have
                // thrown. With no matches, this check skips the yield for that template.
                if (root != null)
                {
                    // RelativePath records the root key's name, so the output shows which hive was
                    // read.
                    yield return new HarvestedFile
                                     {
                                         Filename = "Registry",
                                         RelativePath = root.ToString(),
                                         Text = sb.ToString()
                                     };
                }
            }
        }

        /// <summary>
        /// Asks the native 64-bit view for the value's kind, then reads the value as bytes or as
        /// text. Returns null when the key cannot be opened or when binary data fails to decode.
        /// </summary>
        private string GetValueFrom64RegistryKey(string rootRegistry, string regKeyName, string regValueName)
        {
            // Only "HKEY_LOCAL_MACHINE" maps to a hive. Any other root name passes a zero handle
            // to RegOpenKeyEx.
            UIntPtr hiveKey = GetRegHiveFromString(rootRegistry);
            string valType = GetRegKey64Type(hiveKey, regKeyName, RegSAM.WOW64_64Key, regValueName);
            if (valType != null)
            {
                if (valType.Equals("Binary"))
                {
                    return ConvertByteKeytoDateString(GetRegKey64AsByteArray(hiveKey, regKeyName, RegSAM.WOW64_64Key,
                                                                             regValueName));
                }
                else
                {
                    return GetRegKey64AsString(hiveKey, regKeyName, RegSAM.WOW64_64Key, regValueName);
                }
            }

            return null;
        }

        /// <summary>
        ///   How we convert Byte Arrays within the registry to strings
        /// </summary>
        private string ConvertByteKeytoDateString(object keyValue)
        {
            try
            {
                // Reads three 16-bit fields in the machine's byte order: bytes 0-1 as year, 2-3 as
                // month and 6-7 as day, skipping bytes 4-5. A null input, a non-byte[] input or
                // fewer than eight bytes throws inside the try and returns null.
                var installedDate = (byte[]) keyValue;

                var bY = new byte[] {installedDate[0], installedDate[1]};
                var bM = new byte[] {installedDate[2], installedDate[3]};
                var bD = new byte[] {installedDate[6], installedDate[7]};
                UInt16 uD = BitConverter.ToUInt16(bD, 0);
                UInt16 uM = BitConverter.ToUInt16(bM, 0);
                UInt16 uY = BitConverter.ToUInt16(bY, 0);

                // The year is printed unpadded, while month and day are padded to two digits.
                // Month 3 and day 9 become "0309" after the year.
                return string.Concat(uY, uM.ToString("D2"), uD.ToString("D2"));
            }
            catch
            {
                return null;
            }
        }

        private static UIntPtr GetRegHiveFromString(string inString)
        {
            if (inString == "HKEY_LOCAL_MACHINE")
            {
                return HKEY_LOCAL_MACHINE;
            }
            else
            {
                return UIntPtr.Zero;
            }
        }

        /// <summary>
        /// Opens the key with query access plus the requested view flag and reads into a throwaway
        /// buffer only to learn the value's kind. The query's return code is ignored, so a missing
        /// value reports whatever lpType holds afterwards, starting from Unknown. Null comes only
        /// from a failed open.
        /// </summary>
        private static string GetRegKey64Type(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string inPropertyName)
        {
            UIntPtr hkResult = UIntPtr.Zero;
            try
            {
                uint open = RegOpenKeyEx(inHive, inKeyName, 0,
                                         (Int32) RegSAM.QueryValue | (Int32) in32or64key, out hkResult);
                if (open != 0)
                {
                    return null;
                }

                Microsoft.Win32.RegistryValueKind lpType = Microsoft.Win32.RegistryValueKind.Unknown;
                UInt32 lpcbData = 1024 /* size byte[]*/;
                StringBuilder pointer = new StringBuilder(1024);

                RegQueryValueExString(hkResult, inPropertyName, 0, ref lpType, pointer, ref lpcbData);
                return lpType.ToString();
            }
            finally
            {
                // Closing in finally releases the handle on early returns and exceptions too. A
                // zero handle means nothing was opened.
                if (hkResult != UIntPtr.Zero)
                {
                    RegCloseKey(hkResult);
                }
            }
        }

        /// <summary>
        /// Uses the same open as GetRegKey64Type but returns the buffer's text, up to 1024 bytes of
        /// ANSI data. The query's status is ignored, so the builder's contents are returned as they
        /// stand.
        /// </summary>
        private static string GetRegKey64AsString(UIntPtr inHive, string inKeyName, RegSAM in32or64key,
                                                  string inPropertyName)
        {
            UIntPtr hkResult = UIntPtr.Zero;
            try
            {
                uint open = RegOpenKeyEx(inHive, inKeyName, 0,
                                         (Int32) RegSAM.QueryValue | (Int32) in32or64key, out hkResult);
                if (open != 0)
                {
                    return null;
                }

                Microsoft.Win32.RegistryValueKind lpType = Microsoft.Win32.RegistryValueKind.Unknown;
                UInt32 lpcbData = 1024 /* size byte[]*/;
                StringBuilder pointer = new StringBuilder(1024);

                RegQueryValueExString(hkResult, inPropertyName, 0, ref lpType, pointer, ref lpcbData);
                string data = pointer.ToString();

                return data;
            }
            finally
            {
                if (hkResult != UIntPtr.Zero)
                {
                    RegCloseKey(hkResult);
                }
            }
        }

        private static byte[] GetRegKey64AsByteArray(UIntPtr inHive, string inKeyName, RegSAM in32or64key,
                                                     string inPropertyName)
        {
            UIntPtr hkResult = UIntPtr.Zero;
            try
            {
                uint open = RegOpenKeyEx(inHive, inKeyName, 0,
                                         (Int32) RegSAM.QueryValue | (Int32) in32or64key, out hkResult);
                if (open != 0)
                {
                    return null;
                }

                Microsoft.Win32.RegistryValueKind lpType = Microsoft.Win32.RegistryValueKind.Unknown;
                UInt32 lpcbData = 2048; /* max size byte[]*/
                byte[] data = new byte[2048];

                // The first query only learns the size: lpcbData is updated to the value's byte
                // length, even when the value is larger than 2048 bytes. The array is then
                // reallocated to exactly that length and read again, so the result carries no
                // trailing padding.
                RegQueryValueExByteArray(hkResult, inPropertyName, 0, ref lpType, data, ref lpcbData);
                data = new byte[lpcbData];
                RegQueryValueExByteArray(hkResult, inPropertyName, 0, ref lpType, data, ref lpcbData);
                return data;
            }
            finally
            {
                if (hkResult != UIntPtr.Zero)
                {
                    RegCloseKey(hkResult);
                }
            }
        }

        /// <summary>
        /// With no CharSet, this binds to the ANSI entry point, so the value name and the string
        /// data are marshalled as ANSI.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueExString(UIntPtr hKey, string lpValueName, int lpReserved,
                                                       ref Microsoft.Win32.RegistryValueKind lpType,
                                                       System.Text.StringBuilder lpData, ref uint lpcbData);

        /// <summary>
        /// Binds to the Unicode entry point. Byte data comes back raw, so only the value name's
        /// marshalling differs from the string variant.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueExByteArray(UIntPtr hKey, string lpValueName, int lpReserved,
                                                           ref Microsoft.Win32.RegistryValueKind lpType,
                                                           [Out] byte[] lpData, ref uint lpcbData);

        /// <summary>
        ///   Options for use with OpenSubKey
        /// </summary>
        public enum RegSAM
        {
            /// <summary>
            /// The raw calls OR QueryValue with WOW64_64Key, which opens the 64-bit view regardless
            /// of the process's bitness.
            /// </summary>
            QueryValue = 0x0001,
            SetValue = 0x0002,
            CreateSubKey = 0x0004,
            EnumerateSubKeys = 0x0008,
            Notify = 0x0010,
            CreateLink = 0x0020,
            WOW64_32Key = 0x0200,
            WOW64_64Key = 0x0100,
            WOW64_Res = 0x0300,
            Read = 131097,
            Write = 131078,
            Execute = 131097,
            AllAccess = 983103
        }
    }
}
