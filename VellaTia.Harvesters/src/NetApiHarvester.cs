/*
 * Captures details of the operating system, the runtime and the processor count, and yields them
 * as a single text file named "Environment" with no relative path. The iterator is lazy, so the
 * values are read when the caller enumerates the result, not when HarvestFiles is called.
 */
using System;
using System.Collections.Generic;
using VellaTia.Common;

namespace VellaTia.Harvesters
{
    public class NetApiHarvester : IHarvester
    {
        public string SourceName
        {
            get { return "netapi"; }
        }

        public IEnumerable<HarvestedFile> HarvestFiles(string productInstance, IEnumerable<TemplateFile> templateFiles)
        {
            var envOs = Environment.OSVersion;
            var envCLR = Environment.Version;
            // Each detail goes on its own "Label: value" line ending in a newline, so the text can
            // be split or scanned line by line.
            var envInfo = String.Format("OS Version String: {0}\nOS Service Pack: {1}\nOS Platform: {2}\nOS Version Build: {3}\nOS Version Major: {4}\nOS Version Major Revision: {5}\nOS Version Minor: {6}\nOS Version Minor Revision: {7}\nOS Version Revision: {8}\nCLR Version Build: {9}\nCLR Version Major: {10}\nCLR Version Major Revision: {11}\nCLR Version Minor: {12}\nCLR Version Minor Revision: {13}\nProcessor Count: {14}\n", envOs.VersionString, envOs.ServicePack, envOs.Platform, envOs.Version.Build, envOs.Version.Major, envOs.Version.MajorRevision, envOs.Version.Minor, envOs.Version.MinorRevision, envOs.Version.Revision, envCLR.Build, envCLR.Major, envCLR.MajorRevision, envCLR.Minor, envCLR.MinorRevision, Environment.ProcessorCount);

            yield return new HarvestedFile
                             {
                                 Filename = "Environment",
                                 RelativePath = null,
                                 Text = envInfo
                             };
        }
    }
}
