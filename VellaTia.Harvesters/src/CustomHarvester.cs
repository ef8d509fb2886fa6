using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VellaTia.Common;
using log4net;

namespace VellaTia.Harvesters
{
    public class CustomHarvester : IHarvester
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CustomHarvester));

        /// <summary>
        /// Constructor for <see cref="CustomHarvester"/>
        /// </summary>
        /// <param name="logFilepaths">List of file paths to harvest.</param>
        public CustomHarvester(IEnumerable<string> logFilepaths)
        {
            Files = logFilepaths;
        }

        /// <summary>
        /// Product instance
        /// </summary>
        public string ProductInstance { get; set; }

        /// <summary>
        /// List of file paths
        /// </summary>
        public IEnumerable<string> Files { get; set; }

        /// <summary>
        /// Harvest files at the specified file paths
        /// </summary>
        /// <param name="productInstance">Product instance.</param>
        /// <param name="templateFiles">Templates.</param>
        /// <returns>Files to harvest.</returns>
        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            if (templateFiles != null && templateFiles.Any())
            {
                // Adds the templates' file names to the path list.
                CombineFiles(templateFiles.Select(templateFile => templateFile.FileName));
            }

            // Files must be absolute URI strings; a relative path makes new Uri throw out of the
            // enumeration.
            foreach (var file in Files)
            {
                // A null entry or a denied read ends the whole harvest, so later paths in the list
                // are skipped; a missing file is skipped alone.
                if (file == null) yield break;
                var fileUri = new Uri(file);
                var fileInfo = new FileInfo(fileUri.LocalPath);
                string text;

                if (!fileInfo.Exists) continue;

                try
                {
                    text = File.ReadAllText(fileUri.LocalPath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Warn(string.Format("Unable to access file {0}.", fileUri.LocalPath), ex);
                    yield break;
                }
                yield return new HarvestedFile { Filename = fileInfo.Name, Text = text };
            }
        }

        /// <summary>
        /// Appends entries not already present, keeping existing order; the result is stored as an
        /// array.
        /// </summary>
        private void CombineFiles(IEnumerable<string> filesToAdd)
        {
            if (Files == null || !Files.Any())
            {
                Files = filesToAdd;
                return;
            }

            var files = Files.ToList();
            foreach (var file in filesToAdd)
            {
                if (!files.Contains(file))
                {
                    files.Add(file);
                }
            }

            Files = files.ToArray();
        }
    }
}
