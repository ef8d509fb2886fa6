/*
 * Collects every value whose key ends in ".xml" as an XmlFile and uploads them all in one
 * OCVClient request. The request carries a language tag built from ProductInstance and its client
 * name. Any exception, including a null ProductInstance or null codes, is logged, and an empty
 * list is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTia.Builders.ServiceClient;
using VellaTia.Common;
using log4net;

namespace VellaTia.Builders
{
    public class OcvBuilder : IBuilder<string>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OcvBuilder));

        public Uri EnvironmentUri { get; set; }
        public int? MaxRecordCount { get; set; }
        public ProductInstance ProductInstance { get; set; }

        public string Name { get { return "OCV"; } }

        public IEnumerable<Object> Build(ParseData<string> parseData)
        {

            try
            {
               
                OCVClient ocvService = new OCVClient(EnvironmentUri);
                // For example, "EN" and "us" give "en-us-US": the language is lower-cased,
                // followed by the country in lower case and then in upper case.
                string languageInfo = string.Format("{0}-{1}-{2}", ProductInstance.LanguageCode.ToLower(), ProductInstance.CountryCode.ToLower(), ProductInstance.CountryCode.ToUpper());
                IEnumerable<IFile> files = ParseXmlFiles(parseData);
                
                // Returns the client's one-element list that holds the deserialized response.
                return  ocvService.Upload(files, languageInfo,ProductInstance.Client);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return new List<Object>();
        }

        private static IEnumerable<IFile> ParseXmlFiles(ParseData<string> parseData)
        {
            var files = new List<IFile>();
            foreach (var parseDataList in parseData.Values)
            {
                // Uses the same case-insensitive ".xml" key filter as CompressorBuilder, but keeps
                // duplicate names and sends each one.
                var xmlData = parseDataList.Where(x => x.Key.ToLowerInvariant().EndsWith(".xml"));
                foreach (var xmlNode in xmlData)
                {
                    var file = new XmlFile(xmlNode.Key, xmlNode.Value);
                    files.Add(file);
                }
            }
            return files;
        }

        private List<string> kvPairs = new List<string>();
       
    }
}
