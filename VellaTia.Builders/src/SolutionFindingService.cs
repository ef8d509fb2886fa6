/*
 * Defines the solution document shapes and a client that sends a signature query to the base path
 * plus "/solutions/documentList" via WebService.GetResponse. The client deserializes the JSON
 * array into SolutionDocument objects. It always returns an array, empty on any failure, so
 * callers can iterate without null checks.
 */
using VellaTia.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace VellaTia.Builders
{
    public class SolutionDocument
    {
        public string Id { get; set; }

        public Signature Signature { get; set; }

        public string cc { get; set; }

        public string lc { get; set; }

        public string DocumentDisclosure { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Uri { get; set; }

        public string UriType { get; set; }

        public string SolutionType { get; set; }

        public string Created { get; set; }

        public string ContentUpdated { get; set; }
    }

    public class Signature
    {
        public string Client { get; set; }

        public string Severity { get; set; }

        /// <summary>
        /// Free-form signature attributes as name/value pairs.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
    }

    public class SolutionFindingService : WebService, ISolutionFindingService
    {
        public SolutionFindingService(Uri baseUri) : base(BuildSfsUri(baseUri)) { }

        public SolutionDocument[] GetDocuments(string issueSignature)
        {
            try
            {
                var response = GetResponse(issueSignature);
                // A JSON "null" or empty body deserializes to null, which gives an empty array too.
                var result = JsonConvert.DeserializeObject<SolutionDocument[]>(response);
                return result ?? new SolutionDocument[0];
            }
            catch (Exception)
            {
                // Request and parse exceptions are swallowed, so an empty result does not tell "no
                // matches" apart from "call failed".
                return new SolutionDocument[0];
            }
        }

        private static System.Uri BuildSfsUri(System.Uri baseUri)
        {
            var builder = new UriBuilder(baseUri);
            builder.Path = baseUri.AbsolutePath + "/solutions/documentList";
            return builder.Uri;
        }
    }
}
