using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using log4net;

namespace SolutionsFrameworkService.DynamicLoading.Concrete
{
    public abstract class SignCheckerHP
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SignCheckerHP));

        protected readonly X509Certificate ExecutingAssemblyCertificate;
        protected readonly bool IsCurrentExecutingAssemblySigned;

        protected SignCheckerHP()
        {
            string executingAssemblyFile = Assembly.GetExecutingAssembly().Location;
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
    }
}
