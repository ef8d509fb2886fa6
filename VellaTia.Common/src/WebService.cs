/*
 * Base class for services that issue GET requests against a fixed base address and read the whole
 * reply as UTF-8 text. Subclasses pass the base address to the constructor and call GetResponse
 * with a query string. The static constructor runs once per process and sets default credentials
 * on the default proxy for all web requests.
 */
namespace VellaTia.Common
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    using log4net;

    public abstract class WebService
    {
        private const string HttpMethod = "GET";
        /// <summary>
        /// Each request asks for a fresh connection instead of reusing a pooled one.
        /// </summary>
        private const bool KeepAlive = false;
        private static readonly ILog Logger;

        static WebService()
        {
            Logger = LogManager.GetLogger(typeof(WebService));
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
        }

        protected WebService(Uri baseUri)
        {
            BaseUri = baseUri;
            // Defaults to JSON, but callers may change it before requesting.
            Accept = "application/json";
        }

        public string Accept { get; set; }
        protected Uri BaseUri;

        protected virtual string GetResponse(string query)
        {
            // Only the query part changes; scheme, host and path come from BaseUri.
            var uriBuilder = new UriBuilder(BaseUri) { Query = query };
            var uri = uriBuilder.ToString();
            Logger.DebugFormat("Requesting uri '{0}' from service {1}", uri, GetType().Name);

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.KeepAlive = KeepAlive;
            request.Method = HttpMethod;
            request.Accept = Accept;

            // GetResponse throws WebException on error status codes, so failures reach the caller
            // as exceptions.
            // Disposing the response releases the connection, also when reading throws.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                var responseStream = response.GetResponseStream();
                // A response without a body stream is reported as an empty string.
                if (responseStream == null)
                    return string.Empty;

                // The body is decoded as UTF-8 whatever charset the server declares.
                var streamReader = new StreamReader(responseStream, Encoding.UTF8);
                return streamReader.ReadToEnd();
            }
        }
    }
}
