using System;
using System.IO;
using Microsoft.Win32;

namespace SolutionsFrameworkService.HPDIA
{
    /// <summary>
    /// Debug trace to a file in the app data folder, on when the value named after the log is set
    /// to a non-zero number under the given HKLM key.
    /// </summary>
    internal static class DebugLog
    {
        public enum IndentType
        {
            None,
            Indent,
            Outdent
        }

        public static bool isDebug = false;
        private static string logFile;
        private static int indent = 0;
        private static readonly object sync = new object();

        public static void Initialize(string regKeyPath, string logFolder, string logName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regKeyPath))
                {
                    isDebug = key != null && Convert.ToInt32(key.GetValue(logName, 0)) != 0;
                }
                logFile = logFolder + "\\" + logName + "_debug.log";
            }
            catch
            {
                isDebug = false;
            }
        }

        // Indent takes effect after the message, Outdent before it, so an entered/exiting pair
        // lines up.
        public static void debugMessage(string message, IndentType indentType)
        {
            lock (sync)
            {
                if (indentType == IndentType.Outdent && indent > 0) indent--;
                try
                {
                    File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + new string(' ', indent * 2) + message + Environment.NewLine);
                }
                catch { }
                if (indentType == IndentType.Indent) indent++;
            }
        }
    }
}
