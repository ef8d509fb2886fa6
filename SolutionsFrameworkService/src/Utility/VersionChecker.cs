/*
 * Reads the version of an installed product from Windows Installer, given an upgrade code.
 * MsiEnumRelatedProducts supplies the first related product code, at index 0. MsiGetProductInfo
 * then reads that product's VersionString property into a buffer of at least 256 characters. Any
 * managed exception is logged, and "0.0" is returned instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using log4net;

namespace SolutionsFrameworkService.Utility
{
    public static class VersionChecker
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(VersionChecker));
        [DllImport("msi.dll")]
        static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint lProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int MsiGetProductInfo(string productCode, string property, [Out] StringBuilder valueBuf, ref int cchValueBuf);

        public static string GetInstallerVersion(string upgradeCode)
        {
            try
            {
                StringBuilder productCode = new StringBuilder();
                StringBuilder productVersion = new StringBuilder();

                productCode.EnsureCapacity(256);
                productVersion.EnsureCapacity(256);

                // Passed by reference: MsiGetProductInfo reads the buffer size in characters and
                // writes back the length it used.
                int versionBufferSize = productVersion.Capacity;

                // Only index 0 is read, so when several products are related, just the first one
                // enumerated is used.
                MsiEnumRelatedProducts(upgradeCode, 0, 0, productCode);

                MsiGetProductInfo(productCode.ToString(), "VersionString", productVersion, ref versionBufferSize);

                return productVersion.ToString();
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("An error occured when trying to get version information: {0}", ex.Message);
                Logger.Error(ex);
                return "0.0";
            }
        }
    }
}
