/*
 * Posts all given files in one multipart request to "<base>/OCVProxy/api/ocv/post". It sends a
 * User-Agent of "SSF/<client>" and the given Accept-Language. It returns a list whose only element
 * is the deserialized list of OcvResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RestSharp;

namespace VellaTia.Builders.ServiceClient
{
    public class OCVClient
    {
        readonly Uri _ocvServicePath;

        public OCVClient(Uri baseUri)
        {
            _ocvServicePath = BuildOCVServicePath(baseUri);
        }

        public IEnumerable<Object> Upload(IEnumerable<IFile> files, String languageInfo, string callerClient)
        {
            var client = new RestClient(_ocvServicePath.ToString());
            // "post" is a resource path appended to the base URL, and Method.POST is the HTTP
            // verb.
            var request = new RestRequest("post", Method.POST);
            request.AddHeader("User-Agent", string.Format("SSF/{0}", callerClient));

            request.AddHeader("Accept-Language", languageInfo);
            foreach (var file in files)
            {
                // The form field name and the file name are both file.Name. The text is sent as
                // UTF-8 bytes.
                request.AddFile(file.Name, Encoding.UTF8.GetBytes(file.Text), file.Name);
            }

            var response = client.Execute<List<OcvResult>>(request);
            var returnValue = new List<Object>{ response.Data };
            return returnValue;
        }

        private static System.Uri BuildOCVServicePath(System.Uri baseUri)
        {
            var builder = new UriBuilder(baseUri);
            // Path.Combine adds no extra "/" when the base path is "/", giving
            // "/OCVProxy/api/ocv".
            builder.Path = Path.Combine(baseUri.AbsolutePath, "OCVProxy/api/ocv");
            return builder.Uri;
        }
    }
}
