/*
 * Uploads one local file by HTTP with WebClient.UploadFile to a fixed path under the base URI.
 */
using System;
using System.IO;
using System.Net;

namespace VellaTia.Builders
{
    class QariProxyClient
    {
        readonly Uri _qariServicePath;

        public QariProxyClient(Uri baseUri)
        {
            _qariServicePath = BuildQariProxyServicePath(baseUri);
        }

        private Uri BuildQariProxyServicePath(Uri baseUri)
        {
            var builder = new UriBuilder(baseUri);
            builder.Path = baseUri.AbsolutePath + "/qariproxy/api/Upload/Post";
            return builder.Uri;
        }

        public void Upload(String file)
        {
            using (var client = new WebClient())
            {
                client.UploadFile(_qariServicePath, file);
            }
        }
    }
}
