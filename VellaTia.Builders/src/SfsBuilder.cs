/*
 * Build merges the given parse data into the instance's stored _combinedSignatures and turns each
 * group into a query string, optionally capped by MaxRecordCount. For each string it sends the
 * string plus ProductInstance.QueryString to SolutionFindingService and yields every document
 * returned. Because Build is an iterator, nothing runs until enumeration, and each enumeration
 * merges the data again.
 */
using VellaTia.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VellaTia.Builders
{
    public class SfsBuilder : IBuilder<string>
    {
        #region Properties

        public Uri EnvironmentUri { get; set; }
        public int? MaxRecordCount { get; set; }
        public ProductInstance ProductInstance { get; set; }

        public string Name { get { return "Sfs"; } }

        public List<string> CombinedSignatures
        {
            get
            {
                var returnValue = new List<string>();
                // Recomputed on every read from the current _combinedSignatures.
                _combinedSignatures.Values.ForEach(signature => returnValue.Add(BuildQueryString(signature)));
                return returnValue;
            }
        }
        #endregion

        #region Private Members
        private ParseData<string> _combinedSignatures = new ParseData<string>();
        private List<string> _signatures = new List<string>();
        #endregion

        #region Build

        public IEnumerable<Object> Build(ParseData<string> data)
        {
            var solutionFindingService = new SolutionFindingService(EnvironmentUri);

            foreach (var pairs in data.Values)
            {
                _signatures.Add(BuildQueryString(pairs));
            }

            // The joined value is kept on the instance, so whatever Join keeps from earlier calls
            // is queried again on later ones.
            _combinedSignatures = ParseData<string>.Join(_combinedSignatures, data);

            IEnumerable<string> supportCaseFilters = CombinedSignatures;

            // A null or non-positive cap means no limit; for example, 3 keeps the first three
            // query strings.
            if (MaxRecordCount.HasValue && MaxRecordCount.GetValueOrDefault() > 0)
                supportCaseFilters = supportCaseFilters.Take(MaxRecordCount.Value);

            foreach (var issueSignature in supportCaseFilters)
            {
                // A null ProductInstance throws here during enumeration.
                var parameterizedQuery = issueSignature + "&" + ProductInstance.QueryString;
                foreach (var document in solutionFindingService.GetDocuments(parameterizedQuery))
                {
                    yield return document;
                }
            }
        }
        #endregion

        #region Private Methods
        private string BuildQueryString(List<KeyValuePair<string, string>> pairs)
        {
            var returnValue = new StringBuilder();
            // For example, [("a","x y"),("b","1")] gives "a=x%20y&b=1", and an empty group gives
            // "".
            pairs.ForEach(pair => returnValue.AppendFormat("{0}{1}={2}", returnValue.Length == 0 ? string.Empty : "&", pair.Key, Uri.EscapeDataString(pair.Value)));
            return returnValue.ToString();
        }
        #endregion
    }
}
