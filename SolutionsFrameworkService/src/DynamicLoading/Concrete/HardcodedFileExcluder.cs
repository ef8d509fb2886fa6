/*
 * Rejects assembly files whose name is on a fixed list. Validate is the inverse of IsExcluded, so
 * that true means keep, as the file-validator contract expects.
 */
using System.Collections.Generic;
using System.IO;
using log4net;
using SolutionsFrameworkService.DynamicLoading.Interfaces;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    internal class HardcodedFileExcluder : IAssemblyExcluder, IAssemblyFileValidator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(HardcodedFileExcluder));
        private static readonly HashSet<string> FilesToExclude = new HashSet<string>
        {
            "AclmControl.exe",
            "HpDeviceDetection3.exe",
            "AclmControlProxy.dll",
            "Hpbuio32.dll",
            "HpDeviceDetection3Dll.dll",
            "FenreLia.dll",
            "VellaTia.Builders.dll",
            "VellaTia.Common.dll",
            "VellaTia.Harvesters.dll",
            "VellaTia.Parsers.dll",
            "Interop.DeviceDetectionCOMLib.dll",
            "HPUnifiedIODotNET.dll",
            "IXVEVO.ActiveCheckLocalMode.ServiceFacade.dll",
            "HPSupportSolutionsFrameworkService.exe",
            "SolutionsFrameworkService.exe",
            "RestSharp.dll",
            "NewtonSoft.Json.dll",
            "log4net.dll",
            "Interop.SHDocVw.dll",
            "ICSharpCode.SharpZipLib.dll",
        };

        public bool Validate(string assemblyFileToValidate)
        {
            return !IsExcluded(assemblyFileToValidate);
        }

        public bool IsExcluded(string assemblyFile)
        {
            // A null path counts as excluded, so Validate returns false for it.
            if(assemblyFile == null)
            {
                return true;
            }
            // Only the file name is compared, using the set's default case-sensitive comparer. For
            // example, "C:\app\plugins\log4net.dll" reduces to "log4net.dll" and is excluded,
            // while "Log4Net.dll" is not.
            bool excluded = FilesToExclude.Contains(Path.GetFileName(assemblyFile));
            return excluded;
        }
    }
}
