/*
 * Base for both sign checkers. The constructor captures the running assembly's certificate once
 * per instance and records whether it had one. Subclasses compare each candidate's certificate
 * with it and then call IsSignatureValid, which asks Windows' WinVerifyTrust to verify the file's
 * Authenticode signature. The private structs mirror the native WinVerifyTrust argument structures
 * so they can be marshaled to wintrust.dll.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    public abstract class SignCheckerHP
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SignCheckerHP));

        /// <summary>
        /// Holds null when the running assembly is unsigned, so read it only when
        /// IsCurrentExecutingAssemblySigned is true.
        /// </summary>
        protected readonly X509Certificate ExecutingAssemblyCertificate;
        protected readonly bool IsCurrentExecutingAssemblySigned;

        protected SignCheckerHP()
        {
            string executingAssemblyFile = Assembly.GetExecutingAssembly().Location;
            // CreateFromSignedFile throws for a file without a signature. The catch records that
            // case rather than letting construction fail.
            try
            {
                ExecutingAssemblyCertificate = X509Certificate.CreateFromSignedFile(executingAssemblyFile);
                IsCurrentExecutingAssemblySigned = true;
                Logger.InfoFormat("Executing Assembly {0}, has the following Cert Hash String: {1}", Path.GetFileName(executingAssemblyFile), ExecutingAssemblyCertificate.GetCertHashString());
                Logger.InfoFormat("Executing Assembly {0}, has the following Public Key String: {1}", Path.GetFileName(executingAssemblyFile), ExecutingAssemblyCertificate.GetPublicKeyString());
            }
            catch (Exception exception)
            {
                ExecutingAssemblyCertificate = null;
                IsCurrentExecutingAssemblySigned = false;
                Logger.Warn(string.Format("Executing assembly {0}, is not signed.", Path.GetFileName(executingAssemblyFile)), exception);
            }
        }

        /// <summary>
        /// Verifies the file's Authenticode signature against its contents; the certificate alone
        /// can be copied onto an altered file.
        /// </summary>
        protected static bool IsSignatureValid(string file)
        {
            // Size is taken from the marshaled size of the struct, which lets the native call
            // recognize the layout it received.
            var fileInfo = new WinTrustFileInfo { Size = Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = file };
            // WinTrustData refers to the file info by pointer, so the struct is copied into native
            // memory; the finally block releases it even if the call throws.
            var fileInfoPointer = Marshal.AllocHGlobal(fileInfo.Size);
            try
            {
                // false is passed because the block is freshly allocated and holds no previous
                // structure to release.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                var data = new WinTrustData { Size = Marshal.SizeOf(typeof(WinTrustData)), UIChoice = 2 /* none */, UnionChoice = 1 /* file */, FileInfo = fileInfoPointer };
                // No parent window is passed and UI is turned off. A return of zero means the
                // signature verified; any other code, such as for an unsigned or altered file,
                // gives false.
                return WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref data) == 0;
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }

        /// <summary>
        /// Passed as the action to WinVerifyTrust to choose the generic verification policy.
        /// </summary>
        private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>
        /// Sequential layout marshals fields in declaration order, so order and types must match
        /// the native structure. The Unicode charset marshals FilePath as a wide string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int Size;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Fields not assigned in IsSignatureValid stay zero when the struct is marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public int UIChoice;
            public int RevocationChecks;
            public int UnionChoice;
            public IntPtr FileInfo;
            public int StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public int ProvFlags;
            public int UIContext;
            public IntPtr SignatureSettings;
        }
    }
}
