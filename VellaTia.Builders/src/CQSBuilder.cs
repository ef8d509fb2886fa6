/*
 * Turns each group of key/value pairs in the parse data into a query string and adds the product
 * parameters taken from ProductInstance. It then asks CQSClient for matching results, yielding one
 * result sequence per group. Build reads ProductInstance and EnvironmentUri only when the result
 * is enumerated, so both must be set by then. MaxRecordCount is not applied by this builder.
 */
using VellaTia.Builders.ServiceClient;
using VellaTia.Common;
using System;
using System.Collections.Generic;
using System.Text;

namespace VellaTia.Builders
{
    public class CQSBuilder : IBuilder<string>
    {
        /// <summary>
        /// Instance state that holds one query string per group of the current enumeration.
        /// </summary>
        readonly List<string> kvPairs = new List<string>();

        #region Properties
        public Uri EnvironmentUri { get; set; }
        public int? MaxRecordCount { get; set; }
        public ProductInstance ProductInstance { get; set; }

        public string Name { get { return "Cqs"; } }
        #endregion

        #region Build
        /// <summary>
        /// This is an iterator, so nothing is sent until the result is enumerated. Each enumeration
        /// builds kvPairs anew.
        /// </summary>
        public IEnumerable<Object> Build(ParseData<string> parseData)
        {
            // This runs only once enumeration starts, because the method is an iterator.
            var cqsService = new CQSClient(EnvironmentUri);
            // This is cleared first so that groups from an earlier enumeration are not queried
            // again.
            kvPairs.Clear();

            foreach (var pairs in parseData.Values)
            {
                var querystring = BuildQueryString(pairs);
                kvPairs.Add(querystring);
            }

            foreach (var kvP in kvPairs)
            {
                // Each group query is joined with the product parameters, e.g.
                // "a=1&b=2&productNumber=X&lc=en&cc=US&client=MELVIZA".
                var retValue = cqsService.GetCQSValue(kvP + "&" + ProductInformationForQueryString());
                // Each yielded item is a whole IEnumerable<CQSResult> for one group. The items are
                // not flattened into single results.
                yield return retValue;
            }
        }
        #endregion

        #region Private Methods
        private string BuildQueryString(List<KeyValuePair<string, string>> pairs)
        {
            var returnValue = new StringBuilder();
            // Joins pairs as "k1=v1&k2=v2". There is no leading "&", and an empty list gives "".
            // Values are escaped for the query.
            pairs.ForEach(pair => returnValue.AppendFormat("{0}{1}={2}", returnValue.Length == 0 ? string.Empty : "&", pair.Key, Uri.EscapeDataString(pair.Value)));
            return returnValue.ToString();
        }

        private string ProductInformationForQueryString()
        {
            StringBuilder builder = new StringBuilder();
            // Dereferences ProductInstance, so a null instance throws when the query is built.
            // Empty or null fields are left out of the query entirely.
            if (!string.IsNullOrEmpty(ProductInstance.ProductLine))
                builder.AppendQueryKeyValue("productLine", ProductInstance.ProductLine);
            if (!string.IsNullOrEmpty(ProductInstance.ProductName))
                builder.AppendQueryKeyValue("productName", ProductInstance.ProductName);
            if (!string.IsNullOrEmpty(ProductInstance.ProductNameOid))
                builder.AppendQueryKeyValue("productNameOid", ProductInstance.ProductNameOid);
            if (!string.IsNullOrEmpty(ProductInstance.ProductNumber))
                builder.AppendQueryKeyValue("productNumber", ProductInstance.ProductNumber);
            if (!string.IsNullOrEmpty(ProductInstance.ProductBigSeriesOid))
                builder.AppendQueryKeyValue("productBigSeriesOid", ProductInstance.ProductBigSeriesOid);

            // Both codes must be present to be used. If only one is set, both fall back to "en"
            // and "US".
            if (!string.IsNullOrEmpty(ProductInstance.LanguageCode) && !string.IsNullOrEmpty(ProductInstance.CountryCode))
            {
                builder.AppendQueryKeyValue("lc", ProductInstance.LanguageCode);
                // The country code is upper-cased, e.g. "us" becomes "cc=US", while the language
                // code is sent as given.
                builder.AppendQueryKeyValue("cc", ProductInstance.CountryCode.ToUpper());
            }
            else
            {
                builder.AppendQueryKeyValue("lc", "en");
                builder.AppendQueryKeyValue("cc", "US");
            }

            // This is the last pair, so it has no trailing "&". Every earlier pair ends with "&",
            // which makes the joined string well formed.
            builder.AppendQueryKeyValue("client", "MELVIZA", false);

            return builder.ToString();
        }
        #endregion
    }
}
