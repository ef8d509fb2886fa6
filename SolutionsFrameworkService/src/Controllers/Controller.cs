/*
 * Generic base for scan controllers. It parses the query string into a parameter object of type T,
 * and stores scan progress and results in a shared cache under a key made from the concrete type
 * name plus the subclass's GetKey. Subclasses call SetResults when a scan starts and from their
 * callbacks. Clients read the state through Results, which treats an in-progress result older than
 * MaxTimeBetweenResults as a crashed scan and finalizes it with a message. Progress 0–99 means
 * running and 100 means finished; negative values count as not running, and -2 means nothing is
 * cached.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Web;
using log4net;
using SolutionsFrameworkService.Models;
using SolutionsFrameworkService.Utility;

namespace SolutionsFrameworkService.Controllers
{
    public abstract class Controller<T> : ISoftwareController where T : class, new()
    {

         private static readonly ILog Logger =
           LogManager.GetLogger(typeof (Controller<T>));

        public HttpListenerRequest Request { get; private set; }

        /// <summary>
        /// Param is created before any constructor body runs, so ParseParams fills this instance in
        /// place.
        /// </summary>
        protected readonly T Param = new T();
        protected readonly ICache<ScanResult> Cache;

        protected TimeSpan MaxTimeBetweenResults;


        public abstract void Run();

        protected abstract string GetKey();

        /// <summary>
        /// Registers the converters for string[] and ProductInstance[] properties once per closed
        /// generic type, before any instance parses its parameters.
        /// </summary>
        static Controller()
        {
            Converters.Register<string[], StringToArrayConverter>();
            Converters.Register<ProductInstance[], StringToProductInstanceConverter>();
        }


        protected Controller(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
        {
            // Subclass constructor bodies run after this one, so they may overwrite this
            // five-minute default.
            MaxTimeBetweenResults = new TimeSpan(00, 5, 00); // Default is 5 minutes
            Cache = cache;
            // Parsing happens in the base constructor, so derived constructors already see the
            // filled Param.
            ParseParams(queryString);
            Request = request;
        }

        protected Controller(string queryString, ICache<ScanResult> cache, HttpListenerRequest request, TimeSpan maxTimeBetweenResults)
        {
            Request = request;
            MaxTimeBetweenResults = maxTimeBetweenResults;
            Cache = cache;
            ParseParams(queryString);
        }

        public virtual object DefaultAction()
        {
            throw new HttpException((int)HttpStatusCode.NotFound, "No default action.");
        }

        public string Key
        {
            // Example: AclmController whose GetKey returns "abc" gets the key
            // "SolutionsFrameworkService.Controllers.AclmControllerabc", which keeps different
            // controller types apart even with equal parameters.
            get { return GetType().FullName + GetKey(); }
        }

        public ScanResult Results()
        {
            var result = GetResults();

            // Only running scans can go stale; results at 100, or the -2 placeholder, are returned
            // unchanged.
            if (result.Progress >= 0 && result.Progress < 100)
            {
                var timeBetweenResults = DateTime.UtcNow.Subtract(result.ResultDate);

                // Example: progress 40 last written 6 minutes ago with a 5-minute limit is
                // replaced by a message at 100. The recursive call then reads that entry and
                // stops, because 100 is not in the running range.
                if (timeBetweenResults > MaxTimeBetweenResults)
                {
                    SetResults(100, DateTime.UtcNow,
                       new { Message = "Age of result exceeded the allowable age implying that the scan crashed. Please try scanning again." }); 
                    result = Results();
                }
            }

            return result;
        }

        private ScanResult GetResults()
        {
            ScanResult result;
            if (Cache.TryGetValue(Key, out result))
            {
                return result;
            }

            Logger.WarnFormat("Failed to get Results() for class {0}. Perhaps a scan hasn't been called yet?", GetType().FullName);

            // This placeholder is not stored in the cache; progress -2 marks that no scan has
            // written a result yet.
            return new ScanResult { ResultDate = new DateTime(1970, 1, 1), Progress = -2, Result = null};
        }

        protected void SetResults(int newProgress, DateTime newDate, object newResults)
        {
            var result = new ScanResult { ResultDate = newDate, Progress = newProgress, Result = newResults };

            Logger.InfoFormat("Attempting to set results for class {0}: Progress={1}, New Date = {2}, New Result={3}", GetType().FullName, newProgress, newDate, newResults);
            
            // If updating the existing entry is refused, the result is added as a new entry
            // stamped with the current time.
            if (!Cache.TrySetValue(Key, result))
            {
                Logger.WarnFormat("Failed to set existing results for class {0}: Progress={1}, New Date={2}, New Result={3}.\n Adding new entry to the cache instead", GetType().FullName, newProgress, newDate, newResults);
                // This can happen
                Cache.Add(Key, result, DateTime.UtcNow);
            }
        }

        protected bool IsScanInProgress()
        {
            ScanResult scanResult;
            Cache.TryGetValue(Key, out scanResult);
            if (scanResult != null)
            {
                // A scan is running only while progress is in 0..99. A missing entry, a negative
                // value or 100 all let a new scan start.
                var inProgress = (scanResult.Progress < 100);
                var notCrashed = (0 <= scanResult.Progress);

                return inProgress && notCrashed;
            } 
            return false;
        }

        private void ParseParams(string queryString)
        {
            var qs = HttpUtility.ParseQueryString(queryString);
            // Each public property of T is filled from the query-string value that has the same
            // name.
            foreach (var property in typeof (T).GetProperties())
            {
                var arg = qs.Get(property.Name);
                var isOptionalParameter = property.GetCustomAttributes(
                    typeof (OptionalParameterAttribute), false).Length != 0;

                if (arg != null)
                {
                    var converter = TypeDescriptor.GetConverter(property.PropertyType);

                    // Properties whose type cannot convert from a string keep their default value.
                    if (!converter.CanConvertFrom(typeof (string)))
                    {
                        Logger.WarnFormat("Unable to convert '{0}' to {1}", arg, property.PropertyType);
                        continue;
                    }

                    // The conversion uses the invariant culture. A value that fails to convert
                    // throws out of the controller's constructor.
                    var value = converter.ConvertFromInvariantString(arg);
                    property.SetValue(Param, value, null);
                }
                else if (!isOptionalParameter)
                {
                    Logger.InfoFormat(
                        "Missing parameter '{0}' in query string.", property.Name);
                }
            }
        }
    }
}
