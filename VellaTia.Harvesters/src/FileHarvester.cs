/*
 * Reports, for each match entry of each template, whether the template's file exists directly
 * under the Program Files folder. The answers are lines of the form "name: yes" or "name: no",
 * gathered into a single harvested file named File. The Files list and the helpers below gather
 * candidate file paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VellaTia.Common;
using System.Text;
using System.Linq;
using log4net;

namespace VellaTia.Harvesters
{
	public class FileHarvester : IHarvester
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(FileHarvester));

		public IEnumerable<HarvestedFile> HarvestFiles( string productInstance, IEnumerable<TemplateFile> templateFiles ){
			var sb = new StringBuilder();
			var location = "";
			foreach( var templateFile in templateFiles ){
				var filename = templateFile.FileName;
				foreach( var matchData in templateFile.Matches.Matches ){
					// The path depends only on the template, so every match of one template gets
					// the same answer. RelativePath ends up holding the last path built, or empty
					// when no template has a match entry.
					location = string.Format( "{0}\\{1}", Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles ), filename );
					if( File.Exists( location ) )
						sb.AppendFormat( "{0}: yes\n", matchData.Name );
					else
						sb.AppendFormat( "{0}: no\n", matchData.Name );
				}

			}
			yield return new HarvestedFile { Filename = "File", RelativePath = location, Text = sb.ToString() };
		}

		/// <summary>
		/// List of file paths
		/// </summary>
		public IEnumerable<string> Files { get; set; }

		/// <summary>
		/// Keeps, in list order, each name in Files that exists as a file under sourceDir.
		/// </summary>
		private List<FileInfo> HarvestFileList( string sourceDir ){
			var fileList = new List<FileInfo>();
			string filePath = string.Empty;

			foreach( string fileName in Files ){
				filePath = Path.Combine( sourceDir, fileName );
				if( File.Exists( filePath ) )
					fileList.Add( new FileInfo( filePath ) );
			}
			
			return fileList;
		}

		/// <summary>
		/// Walks depth-first, so each subdirectory's files come before the files of the directory
		/// itself.
		/// </summary>
		private List<FileInfo> HarvestAllFiles( DirectoryInfo directory ){
			var fileList = new List<FileInfo>();

			foreach( DirectoryInfo subdir in directory.GetDirectories() )
				fileList.AddRange( HarvestAllFiles(subdir) );

			foreach( FileInfo file in directory.GetFiles() )
				fileList.Add(file);

			return fileList;
		}

        /// <summary>
        /// Adds paths to Files, skipping any already present. When Files is null or empty, it takes
        /// filesToAdd as given, duplicates included.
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
