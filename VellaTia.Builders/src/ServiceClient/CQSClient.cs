/*
 * Sends a query string to the base path plus "/IOGProxy/CQS" via WebService.GetResponse and
 * deserializes the JSON body into CQSResult objects.
 */
using VellaTia.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace VellaTia.Builders.ServiceClient
{
    public class CQSClient : WebService, ICQSClient
    {
        public CQSClient(Uri baseUri) : base(BuildCQSUri(baseUri)) { }

        public IEnumerable<CQSResult> GetCQSValue(string cqsQuery)
        {
            try
            {
                var serviceResponse = GetResponse(cqsQuery);
                // A body of "null" or an empty body deserializes to null, which is returned as is.
                var cqsResult = JsonConvert.DeserializeObject<IEnumerable<CQSResult>>(serviceResponse);
                return cqsResult;
            }
            catch (Exception)
            {
                // Any exception, whether from the request or from parsing, yields an empty array
                // instead.
                return new CQSResult[0];
            }
        }

        private static System.Uri BuildCQSUri(System.Uri baseUri)
        {
            var builder = new UriBuilder(baseUri);
            builder.Path = baseUri.AbsolutePath + "/IOGProxy/CQS";
            return builder.Uri;
        }
    }
}
