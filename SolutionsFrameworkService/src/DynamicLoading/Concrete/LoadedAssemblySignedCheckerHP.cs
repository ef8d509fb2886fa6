/*
 * Applies the same certificate check as the file checker, but to an assembly that is already
 * loaded, reaching its file through Assembly.Location. Validate exposes it as a loaded-assembly
 * validator. A candidate passes when the running assembly is unsigned. Otherwise it passes only
 * when its public key and certificate hash equal the running assembly's and its Authenticode
 * signature verifies against the file's contents. Exceptions are logged and give false.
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
    internal class LoadedAssemblySignedCheckerHP : SignCheckerHP, IAssemblySignCheckerHP, ILoadedAssemblyValidator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LoadedAssemblySignedCheckerHP));

        public bool Validate(Assembly loadedAssemblyToValidate)
        {
            return IsSignedHP(loadedAssemblyToValidate);
        }

        public bool IsSignedHP(Assembly assembly)
        {
            // When the running assembly has no certificate, every loaded assembly is accepted.
            if (!IsCurrentExecutingAssemblySigned)
            {
                return true;
            }

            try
            {
                // The certificate is read from the file at Location, so this step depends on the
                // assembly having been loaded from a file on disk.
                X509Certificate assemblyCert = X509Certificate.CreateFromSignedFile(assembly.Location);
                Logger.DebugFormat("Loaded Assembly {0}, has the following Cert Hash String: {1}", Path.GetFileName(assembly.Location), assemblyCert.GetCertHashString());
                Logger.DebugFormat("Loaded Assembly {0}, has the following Public Key String: {1}", Path.GetFileName(assembly.Location), assemblyCert.GetPublicKeyString());

                Logger.DebugFormat("Executed and Loaded Assemblies have equal CertHashes: {0}", assemblyCert.GetPublicKey().SequenceEqual(ExecutingAssemblyCertificate.GetPublicKey()));
                Logger.DebugFormat("Executed and Loaded Assemblies have equal public keys: {0}", assemblyCert.GetCertHash().SequenceEqual(ExecutingAssemblyCertificate.GetCertHash()));
                // The byte comparisons run first; WinVerifyTrust is called only when both of them
                // match.
                if (assemblyCert.GetPublicKey().SequenceEqual(ExecutingAssemblyCertificate.GetPublicKey()) && assemblyCert.GetCertHash().SequenceEqual(ExecutingAssemblyCertificate.GetCertHash())
                    && IsSignatureValid(assembly.Location))
                {
                    Logger.InfoFormat("Executing assembly {0} and loaded assembly {1} have compatible certificates.", Assembly.GetExecutingAssembly().Location, assembly.Location);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Reached when the file is unsigned or cannot be read; the method then returns
                // false.
                Logger.Warn(string.Format("Assembly not signed: {0}", Path.GetFileName(assembly.Location)), ex);
            }

            return false;
        }
    }
}
