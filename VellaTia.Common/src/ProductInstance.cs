/*
 * Parses a product address string once, in the constructor, into read-only parts. These are the
 * address without its query, the raw query string and named query parameters such as product
 * number, line, name, country, language and client. IsValid is false when the string does not
 * match the address pattern or parsing throws. In that case the parts keep their initial values.
 */
using System.Text.RegularExpressions;

namespace VellaTia.Common
{
    public class ProductInstance
    {
        private readonly string _originalString;
        private readonly bool _bIsValid;
        private readonly string _address = "";
        private readonly string _queryString = "";
        private readonly string _productNumber = "";
        private readonly string _productLine = "";
        private readonly string _productName = "";
        private readonly string _productNameOid = "";
        private readonly string _productBigSeriesOid = "";
        private readonly string _client = "";
        private readonly string _countryCode = "us";
        private readonly string _languageCode = "en";

        public ProductInstance(string originalString)
        {
            _originalString = originalString;
            try
            {
                var regex = new Regex(
                    "^(?<AbsoluteUriWithNoQuery>(https?|file|usb):///?[^\\?#]+)\\??(?<Query>[^#]*)?",
                    RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace);
                var match = regex.Match(originalString);

                if (match.Success)
                {
                    _bIsValid = true;
                    _address = match.Groups["AbsoluteUriWithNoQuery"].Value;
                    _queryString = match.Groups["Query"].Value;

                    // Each parameter takes only word characters after the "=", so
                    // "productNumber=AB12-3" yields "AB12". An absent parameter yields an empty
                    // string.
                    _productNumber = Regex.Match(QueryString, "productNumber=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    _productLine = Regex.Match(QueryString, "productLine=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    _countryCode = Regex.Match(QueryString, "cc=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    _languageCode = Regex.Match(QueryString, "lc=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;

                    // Unlike the others, the name runs to the next "&" or newline, so spaces and
                    // punctuation are kept; it is not URL-decoded.
                    _productName = Regex.Match(QueryString, "productName=([^&\\n]+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    _productBigSeriesOid = Regex.Match(QueryString, "productBigSeriesOid=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
                    _productNameOid = Regex.Match(QueryString, "productNameOid=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value;

                    _client = Regex.Match(QueryString, "client=(\\w+)", RegexOptions.IgnoreCase).Groups[1].Value ?? "";
                }
                else
                {
                    _bIsValid = false;
                }
            }
            catch
            {
                _bIsValid = false;
            }
        }

        public string OriginalString
        {
            get { return _originalString; }
        }

        public string Address
        {
            get { return _address; }
        }

        public string QueryString
        {
            get { return _queryString; }
        }

        public string ProductNumber
        {
            get { return _productNumber; }
        }

        public string ProductLine
        {
            get { return _productLine; }
        }

        public bool IsValid
        {
            get { return _bIsValid; }
        }

        public string CountryCode
        {
            get { return _countryCode; }
        }

        public string LanguageCode
        {
            get { return _languageCode; }
        }

        public string ProductName
        {
            get { return _productName; }
        }

        public string ProductBigSeriesOid
        {
            get { return _productBigSeriesOid; }
        }

        public string ProductNameOid
        {
            get { return _productNameOid; }
        }

        public string Client
        {
            get { return _client; }
        }
    }
}
