/*
 * Build starts a background thread and returns an empty list at once, so callers never see the
 * outcome. The thread first writes every value whose key ends in ".xml" as a file in a fresh temp
 * folder. It then zips that folder into the temp directory under a name made from product number,
 * serial number and UTC time, and uploads the zip with QariProxyClient. Finally it deletes both
 * the folder and the zip. Failures are logged rather than thrown, and a failure while writing
 * files stops the run before zipping.
 */
using VellaTia.Builders.ServiceClient;
using VellaTia.Common;
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VellaTia.Builders
{
    public class CompressorBuilder : IBuilder<string>
    {

        #region Private Members
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CompressorBuilder));
        #endregion

        #region Properties
        public Uri EnvironmentUri { get; set; }
        public int? MaxRecordCount { get; set; }

        public ProductInstance ProductInstance { get; set; }

        public string Name { get { return "Compressor"; } }
        #endregion

        #region Build/Work

        /// <summary>
        /// Returns an empty list at once; the work runs on a new thread, which is handed the data
        /// as it starts.
        /// </summary>
        public IEnumerable<Object> Build(ParseData<string> parseData)
        {
            Thread newThread = new Thread(BuildWork);
            newThread.Start(parseData);
            return new List<Object>();
        }

        private void BuildWork(object parseData)
        {
            ParseData<string> parsedData = (ParseData<string>)parseData;

            // The result is <temp>\<new GUID>\ledmfiles. The GUID level keeps concurrent runs
            // apart, and it is the folder that cleanup later deletes.
            var tempFilesPath = Path.Combine(Path.GetTempPath(), String.Format("{0}\\{1}", Guid.NewGuid(), "ledmfiles"));

            var directory = default(DirectoryInfo);

            // When the folder already exists, directory stays null. In that case neither cleanup
            // block deletes anything.
            if (!Directory.Exists(tempFilesPath))
            {
                directory = Directory.CreateDirectory(tempFilesPath);
            }
            else
            {
                Logger.Error("Directory already Exists.");
            }

            try
            {
                CreateXmlFiles(parsedData, tempFilesPath);
            }
            catch (Exception ex)
            {
                // An incomplete set of files is neither zipped nor uploaded.
                Logger.Error(ex);
                // The parent is the GUID folder, so deleting it recursively removes ledmfiles as
                // well.
                if (directory != null && directory.Parent != null)
                {
                    directory.Parent.Delete(true);
                }
                return;
            }

            var fastZip = new FastZip();
            // For example, productNumber "P1" and serialNumber "S9" give "P1_S9_" followed by the
            // UTC time and ".zip".
            var zipFileName = CreateFileName(parsedData);
            string fileNameWithPath = null;
            try
            {
                var zipFilePath = Path.Combine(Path.GetTempPath(), zipFileName);
                // A product or serial number containing ".." or a rooted path could point outside
                // temp. The throw is caught below, which leaves fileNameWithPath null.
                if (!IsInsideDirectory(zipFilePath, Path.GetTempPath()))
                {
                    throw new BuilderException(String.Format("Zip file name '{0}' does not resolve to the temp directory.", zipFileName));
                }
                fileNameWithPath = zipFilePath;

                // Recurses into tempFilesPath with no file filter, so every file written above
                // goes into the zip.
                fastZip.CreateZip(fileNameWithPath, tempFilesPath, true, null);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            // This runs whether or not the zip step succeeded; an upload error is only logged.
            try
            {

                var qariProxyClient = new QariProxyClient(EnvironmentUri);
                qariProxyClient.Upload(fileNameWithPath);

            }
            catch (Exception ex)
            {

                Logger.Error(ex);
            }
            finally
            {
                if (directory != null && directory.Parent != null)
                {
                    directory.Parent.Delete(true);
                }

                // The zip is removed even when the upload failed.
                if (fileNameWithPath != null && File.Exists(fileNameWithPath))
                {
                    File.Delete(fileNameWithPath);
                }
            }
        }

        private static string CreateFileName(ParseData<string> parseData)
        {
            var productNumber = default(string);
            var serialNumber = default(string);
            // Keys are matched case-insensitively across all groups, and a later match overwrites
            // an earlier one. A missing value becomes an empty segment, e.g. "_S9_...zip".
            foreach (var dataItem in parseData.Values.SelectMany(group => group))
            {
                switch (dataItem.Key.ToLowerInvariant())
                {
                    case "productnumber":
                        productNumber = dataItem.Value;
                        break;
                    case "serialnumber":
                        serialNumber = dataItem.Value;
                        break;
                }
            }
            var timestamp = DateTime.UtcNow;
            // The time is in UTC and goes down to hundredths of a second, so two runs in the same
            // hundredth could share a name.
            var zipFileName = String.Format("{0}_{1}_{2:yyyy_MM_dd_HH_mm_ss_ff}.zip", productNumber, serialNumber, timestamp);
            return zipFileName;
        }

        private static void CreateXmlFiles(ParseData<string> parseData, string directoryPath)
        {
            var files = new List<string>();
            foreach (var parseDataList in parseData.Values)
            {
                // A key ending in ".xml", in any case, is taken as the file name and its value as
                // the file content.
                var xmlData = parseDataList.Where(x => x.Key.ToLowerInvariant().EndsWith(".xml"));
                foreach (var xmlNode in xmlData)
                {
                    var filename = xmlNode.Key;
                    var content = xmlNode.Value;
                    var filepath = Path.Combine(directoryPath, filename);
                    // Rejects names such as "..\x.xml" that resolve outside the folder; those are
                    // logged and skipped.
                    if (!IsInsideDirectory(filepath, directoryPath))
                    {
                        Logger.Error(String.Format("File name '{0}' does not resolve to the target directory.", filename));
                        continue;
                    }
                    // When a name repeats, the first content written wins and later ones are
                    // ignored.
                    if (!File.Exists(filepath))
                    {
                        using (var writer = File.CreateText(filepath))
                        {
                            writer.Write(content);
                        }
                        files.Add(filepath);
                    }
                }
            }
        }

        private static bool IsInsideDirectory(string path, string directory)
        {
            // A separator is appended so that "C:\tmp\abc" does not accept "C:\tmp\abcd\f".
            // Comparison ignores case.
            var basePath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
        #endregion
    }
}
