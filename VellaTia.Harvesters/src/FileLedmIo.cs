using System;
using System.IO;

namespace VellaTia.Harvesters
{
    /// <summary>
    /// Reads LEDM data from a local directory or a UNC share instead of from a device.
    /// </summary>
    public class FileLedmIo : ILedmIo
    {
        /// <summary>
        /// Gets or sets the directory from which Ledm data is to be read
        /// </summary>
        private string LedmFileDir { get; set; }

        /// <summary>
        /// Constructor for a <see cref="FileLedmIo"/> object
        /// </summary>
        public FileLedmIo(string ledmDir, string uncShare = null)
        {
            if (string.IsNullOrEmpty(uncShare))
            {
                // A leading slash before a drive is dropped, so "/C:/data" becomes "C:/data"; a
                // rooted path without a drive, "/data", stays as it is.
                LedmFileDir = ledmDir.StartsWith("/") && ledmDir.IndexOf(':') == 2 ? ledmDir.Substring(1) : ledmDir;
            }
            else
            {
                // Windows UNC share path format. Eg. \\Server\folder\file.txt
                LedmFileDir = @"\\" + uncShare + ledmDir;
            }
        }

        /// <summary>
        /// Verify whether directory exists.
        /// </summary>
        /// <returns>Returns an object if directory exists else null.</returns>
        public object VerifyAddress()
        {
            return Directory.Exists(LedmFileDir) ? new object() : null;
        }

        /// <summary>
        /// Read the ledm data from specified file
        /// </summary>
        /// <param name="ledmFilePath">Relative path of the location for the file without the root directory.</param>
        /// <returns>Returns the content of the file.</returns>
        public string GetLedmData(string ledmFilePath)
        {
            // Leading slashes are trimmed because Path.Combine would otherwise treat the second
            // part as rooted and discard LedmFileDir.
            var filePath = Path.Combine(LedmFileDir, ledmFilePath.TrimStart(new[] { '/', '\\' }));
            if (!File.Exists(filePath))
            {
                return null;
            }

            try
            {
                return File.ReadAllText(filePath);
            }
            catch (UnauthorizedAccessException)
            {
                // A missing or unreadable file both give null, so callers cannot tell the two
                // apart.
                return null;
            }
        }
    }
}
