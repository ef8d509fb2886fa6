/*
 * Decides whether an assembly file on disk may be loaded by comparing it with the certificate of
 * the running assembly, which the SignCheckerHP base reads once in its constructor. Validate
 * exposes the same check as a file validator, so it can run before the file is ever loaded. A file
 * passes when the running assembly is unsigned. Otherwise it passes only when its certificate's
 * public key and hash both match the running assembly's byte for byte and its Authenticode
 * signature verifies. Any other outcome fails, including an exception while reading the
 * certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using log4net;
using SolutionsFrameworkService.DynamicLoading.Interfaces;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    internal class FileSignedCheckerHP : SignCheckerHP, IAssemblyFileSignCheckerHP, IAssemblyFileValidator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FileSignedCheckerHP));

        public bool Validate(string assemblyFileToValidate)
        {
            return IsSignedHP(assemblyFileToValidate);
        }

        public bool IsSignedHP(string assemblyFile)
        {
            // With no certificate on the running assembly there is nothing to compare against, so
            // every file is accepted.
            if (!IsCurrentExecutingAssemblySigned)
            {
                return true;
            }

            try
            {
                // Throws for a file without an Authenticode signature; the catch below turns that
                // into a false result.
                X509Certificate assemblyCert = X509Certificate.CreateFromSignedFile(assemblyFile);
                Logger.DebugFormat("Loaded Assembly {0}, has the following Cert Hash String: {1}", Path.GetFileName(assemblyFile), assemblyCert.GetCertHashString());
                Logger.DebugFormat("Loaded Assembly {0}, has the following Public Key String: {1}", Path.GetFileName(assemblyFile), assemblyCert.GetPublicKeyString());

                Logger.DebugFormat("Executed and Loaded Assemblies have equal CertHashes: {0}", assemblyCert.GetPublicKey().SequenceEqual(ExecutingAssemblyCertificate.GetPublicKey()));
                Logger.DebugFormat("Executed and Loaded Assemblies have equal public keys: {0}", assemblyCert.GetCertHash().SequenceEqual(ExecutingAssemblyCertificate.GetCertHash()));
                // && short-circuits, so the native WinVerifyTrust call in IsSignatureValid runs
                // only after both byte comparisons have matched.
                if (assemblyCert.GetPublicKey().SequenceEqual(ExecutingAssemblyCertificate.GetPublicKey()) && assemblyCert.GetCertHash().SequenceEqual(ExecutingAssemblyCertificate.GetCertHash())
                    && IsSignatureValid(assemblyFile))
                {
                    Logger.InfoFormat("Executing assembly {0} and loaded assembly {1} have compatible certificates.", Assembly.GetExecutingAssembly().Location, assemblyFile);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file or an unsigned file, is logged here and
                // falls through to return false.
                Logger.Warn(string.Format("Assembly not signed: {0}", Path.GetFileName(assemblyFile)), ex);
            }

            return false;
        }
    }
}
