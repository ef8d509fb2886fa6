using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using log4net;

namespace SolutionsFrameworkService.Models
{
    public class ProductInstance
    {
        private static readonly HashSet<string> IncludedCacheKeys = new HashSet<string>
        {
            "cc",
            "lc",
            "productname",
            "productnumber"
        };

        private readonly string _originalString;
        private readonly NameValueCollection _originalQueryKeyValuePairs;
        private readonly string _address;
        private static readonly ILog Logger = LogManager.GetLogger(typeof (ProductInstance));

        public ProductInstance(string inputProductInstanceStr)
        {
            if (inputProductInstanceStr == null) 
            {
                throw new ArgumentNullException("inputProductInstanceStr", "Must provide a value.");
            }

            if (inputProductInstanceStr == "") 
            {
                throw new ArgumentException("Cannot be an empty string.", "inputProductInstanceStr");
            }

            // since we compare the productinstance from client to the cache keys we build, and 
            // we build them from the product instance that's been inputted here, in order to 
            // guarantee cache hits we lower case both cache keys and inputted productinstances.

            _originalString = inputProductInstanceStr.ToLower();
            _address = inputProductInstanceStr.ToLower();

            _originalQueryKeyValuePairs = new NameValueCollection();

            try
            {
                int firstQuestionMarkIndex = _originalString.IndexOf('?');
                int questionMarkCount = _originalString.Count(x => x == '?');

                if (questionMarkCount > 1)
                {
                    Logger.WarnFormat("Product Instance: '{0}' contains {1} question marks when it should only contain 1.", _originalString, questionMarkCount);
                }
                else if (firstQuestionMarkIndex == -1)
                {
                    Logger.WarnFormat("Product Instance: '{0}' contains no query. Are you missing a question mark?", _originalString);
                }
                else if (_originalString.Length < firstQuestionMarkIndex + 2)
                {
                    Logger.WarnFormat("Product Instance: '{0}' contains no query after the question mark", _originalString);
                }
                else
                {
                    _address = _originalString.Substring(0, firstQuestionMarkIndex);

                    var queryString = _originalString.Substring(firstQuestionMarkIndex + 1, _originalString.Length - firstQuestionMarkIndex - 1);

                    _originalQueryKeyValuePairs = System.Web.HttpUtility.ParseQueryString(queryString);
                }
            }                                 
            catch (UriFormatException ex) 
            {
                // log an error, but don't break
                Logger.ErrorFormat("Invalid Product Instance URI: '{0}'. \n", _originalString);
                Logger.Error("Threw the following exception:", ex);
            }
            catch (ArgumentOutOfRangeException ex) 
            {
                // log an error, but don't break
                Logger.ErrorFormat("Error parsing Product Instance: '{0}'", _originalString);
                Logger.Error("Threw the following exception:", ex);
            }
        }

        private bool IsParameterUsedByCache(string parameter)
        {
            return IncludedCacheKeys.Contains(parameter);
        }

        /// <summary>
        /// builds a cache key from the address and the query parameters used by the cache, <para />
        /// ordered by parameter name, with each parameter's comma separated values ordered and joined.<para />
        /// </summary>
        /// <returns></returns>
        public string BuildCacheKey()
        {
            // Start with '-' to delimit the cache key.
            const string delimiter = "-";
            string builtCacheKeyValue = delimiter + _address + "?";

            foreach (var key in (_originalQueryKeyValuePairs.AllKeys.OrderBy(x => x)))
            {
                if (IsParameterUsedByCache(key))
                {
                    var values = _originalQueryKeyValuePairs[key].Split(',');
                    var orderedValues = values.OrderBy(x => x).ToArray();

                    var valueForKey = string.Format("{0}{1}", key, string.Join("", orderedValues));
                    builtCacheKeyValue += valueForKey;
                }
            }
            
            Logger.InfoFormat("Built Cache Key: {0} from Product Instance: {1}", builtCacheKeyValue, _originalString);
            
            return builtCacheKeyValue;
        }

        public override string ToString()
        {
            return _originalString;
        }
    }
}
