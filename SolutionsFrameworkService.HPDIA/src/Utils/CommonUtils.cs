using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SolutionsFrameworkService.HPDIA.Utils
{
    /// <summary>
    /// Folders, file names, the pipe name and the session id shared by the assistant and the
    /// program that starts it, plus small waiting helpers.
    /// </summary>
    internal static class CommonUtils
    {
        public delegate bool IsYieldCancelled();

        public const int MaxUrlLength = 2083;
        public const string HPDIAPipeName = "HPDIAPipe";

        public static string AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\MellaDor\\HPDIA";
        public static string DownloadsFolder = AppDataFolder + "\\Downloads";
        public static string HPDIADataXmlFile = AppDataFolder + "\\HPDIAData.xml";
        public static string HistoryXmlFile = AppDataFolder + "\\HPDIAHistory.xml";

        // The user's own key under HKEY_USERS is named by the user name (the user's SID can't be
        // read under Mono); the starting program writes SessionID to the same place.
        public static string UserSettingsKeyPath = Environment.UserName + "\\Software\\MellaDor\\HPDIA";

        public static void InitFolders()
        {
            if (!Directory.Exists(AppDataFolder))
                Directory.CreateDirectory(AppDataFolder);
        }

        /// <summary>
        /// The session id the starting program wrote for this session, or null when there is none.
        /// </summary>
        public static string SessionID
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.Users.OpenSubKey(UserSettingsKeyPath))
                    {
                        return key == null ? null : key.GetValue("SessionID") as string;
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        public static string Get64BitPath()
        {
            return Environment.Is64BitOperatingSystem ? "Wow6432Node" : string.Empty;
        }

        /// <summary>
        /// True as soon as a network is available, checking once a second for up to the given
        /// number of seconds (0 checks once).
        /// </summary>
        public static bool CheckForInternetWithWait(int seconds)
        {
            for (int i = 0; ; i++)
            {
                if (NetworkInterface.GetIsNetworkAvailable()) return true;
                if (i >= seconds) return false;
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Waits the given milliseconds, letting the UI thread handle its messages meanwhile.
        /// Returns false when isCancelled answers true before the time is up.
        /// </summary>
        public static bool YieldedDelay(int milliseconds, IsYieldCancelled isCancelled = null)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            bool uiThread = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
            do
            {
                if (isCancelled != null && isCancelled()) return false;
                if (uiThread) Application.DoEvents();
                Thread.Sleep(10);
            } while (DateTime.Now < end);
            return true;
        }
    }
}
