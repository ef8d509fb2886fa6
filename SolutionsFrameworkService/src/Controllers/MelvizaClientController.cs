/*
 * Runs a FenreLia solution-document lookup for each product instance in the parameters and
 * publishes progress and results to the cache. Run starts a background thread when no scan is in
 * progress. That thread starts one asynchronous lookup per instance, waits on their handles with a
 * timeout in seconds, and cancels every instance if a wait times out. Progress events store
 * per-instance InProgress results capped at 98. Completion events append to _completedResults
 * under a lock, and the same lock stops progress updates from landing after the last completion.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading;
using VellaTia.Controller;
using log4net;
using SolutionsFrameworkService.Models;
using System.Web;

namespace SolutionsFrameworkService.Controllers
{
    public class MelvizaClientController : Controller<MelvizaClientParams>
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MelvizaClientController));
        private FenreLia _controller;
        /// <summary>
        /// This list is also the lock shared by the completion and progress handlers; its count
        /// against the number of instances decides between 98 and 100.
        /// </summary>
        private readonly List<MelvizaResult> _completedResults = new List<MelvizaResult>();

        private readonly string _fenreLiaEnvironmentUri = ConfigurationManager.AppSettings["FenreLiaEnvironmentUri"];
        private readonly string _harvesterTemplateServiceBaseUri = ConfigurationManager.AppSettings["HarvesterTemplateServiceBaseUri"];

        public MelvizaClientController(string queryString, ICache<ScanResult> cache, HttpListenerRequest request)
            : base(queryString, cache,request)
        {
            // Param is already parsed by the base constructor, so a missing or zero Timeout
            // becomes 100 seconds.
            if (Param.Timeout == 0)
            {
                Param.Timeout = 100;
            }
        }

        public override void Run()
        {
            if (!IsScanInProgress())
            {
                var harvesterTemplateService = new HarvesterTemplateService(new Uri(_harvesterTemplateServiceBaseUri));
                _controller = new FenreLia(new Uri(_fenreLiaEnvironmentUri), Param.Services,harvesterTemplateService);
                _controller.FindSolutionDocumentsProgressChanged += ControllerOnFindSolutionDocumentsProgressChanged;
                _controller.FindSolutionDocumentsCompleted += ControllerOnFindSolutionDocumentsCompleted;

                var findSolutionThread = new Thread(FindSolutionThreadWithTimeout);
                // Progress 0 is written before the thread starts so that IsScanInProgress reports
                // a running scan to later requests.
                SetResults(0, DateTime.UtcNow, "Starting Scan...");
                findSolutionThread.Start();
            }
            else
            {
                Logger.WarnFormat("MELVIZA Scan already in progress for key: {0}", Key);
            }
        }

        
        public string Version()
        {
            return typeof (FenreLia).Assembly.GetName().Version.ToString();
        }

        private void FindSolutionThreadWithTimeout()
        {
            SetResults(0, DateTime.UtcNow, "Starting SFS Scan...");
            
            // Each instance's URL-decoded ToString is the task id; the same string is used at the
            // cancel step below.
            var tasks = Param.ProductInstances
                .Select(productInstance => 
                _controller.FindSolutionDocumentsAsync(HttpUtility.UrlDecode(productInstance.ToString()))).ToList();

            // WaitAny returns the lowest signalled index; that handle is then taken out of the list,
            // so each lookup is counted once.
            var waitHandles = tasks.Select(asyncResult => asyncResult.AsyncWaitHandle).ToList();

            // Counts the lookups whose handles have not yet signalled.
            var asyncResultCount = waitHandles.Count;
            int signaledHandle;

            do
            {
                // WaitAny accepts at most 64 handles, so it waits on the first 64 still running.
                signaledHandle = WaitHandle.WaitAny(waitHandles.Take(64).ToArray(), Param.Timeout * 1000, false);
                if (signaledHandle != WaitHandle.WaitTimeout)
                {
                    // WaitAny only sees the first 64 handles, so the index it returns is also the
                    // position in the full list.
                    waitHandles.RemoveAt(signaledHandle);
                    asyncResultCount--;
                }
            } while (asyncResultCount > 0 && signaledHandle != WaitHandle.WaitTimeout);

            // The loop ended because every lookup signalled, not because of a timeout.
            if (signaledHandle != WaitHandle.WaitTimeout)
            {
                //All Async calls are completed and do not need to be cancelled.
                return;
            }

            // On timeout every instance is cancelled, including those that already finished.
            foreach (var instance in Param.ProductInstances)
            {
                _controller.CancelFindSolutionDocumentsAsync(HttpUtility.UrlDecode(instance.ToString()));
            }
        }

        /// <summary>
        /// Each completed instance is kept; progress reaches 100 once every instance has completed,
        /// with the one result, or with the list of them when there are several instances.
        /// </summary>
        private void ControllerOnFindSolutionDocumentsCompleted(object sender, FindSolutionsCompletedEventArgs e)
        {
            Logger.Info("MELVIZA Scan completed");
            try
            {
                var result = new ProductSolution
                {
                    ProductInstance = e.TaskId as string,
                    Solutions = e.FoundDocuments,
                    EventDetails = e.Error != null ? string.Format("{0}\n{1}", e.Error.Message, e.Error.StackTrace) : ""
                };

                // An error takes precedence over cancellation when both are reported.
                var status = MelvizaResultStatus.CompleteSuccess;

                if (e.Error != null)
                {
                    status = MelvizaResultStatus.Error;
                    Logger.Error("MELVIZA Scan error occurred.");
                }
                else if (e.Cancelled)
                {
                    status = MelvizaResultStatus.Timeout;
                    Logger.Error("MELVIZA Scan timed out or was cancelled.");
                }

                var melvizaResult = new MelvizaResult { JsonResult = result, Status = status.ToString(), EventDetails =  result.EventDetails ?? string.Empty};

                lock (_completedResults)
                {
                    _completedResults.Add(melvizaResult);
                    // Example: with 3 instances, the second completion stores 98 with a list of
                    // two and the third stores 100 with all three. With one instance the single
                    // result is stored, not a list. ToList stores a snapshot, so later additions
                    // do not alter a stored list.
                    SetResults(_completedResults.Count < Param.ProductInstances.Length ? 98 : 100, DateTime.UtcNow,
                        Param.ProductInstances.Length == 1 ? (object)melvizaResult : _completedResults.ToList());
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Error in MelvizaClient complete handler", exception);
                // Any failure here ends the whole scan at 100, even while other instances are
                // still pending.
                SetResults(100, DateTime.UtcNow, new Exception(ErrorCodes.MelvizaClientError,exception));
            }
        }

        private void ControllerOnFindSolutionDocumentsProgressChanged(object sender, FindSolutionProgressChangedEventArgs e)
        {
            Logger.InfoFormat("MELVIZA Scan progress: {0}", e.ProgressPercentage);

            var result = new ProductSolution
            {
                ProductInstance = e.TaskId as string,
                Solutions = e.FoundDocuments,
                EventDetails = e.EventDetails
            };

            var melvizaResult = new MelvizaResult { JsonResult = result, EventDetails = result.EventDetails ?? string.Empty, Status = MelvizaResultStatus.InProgress.ToString()};

            // Capped at 98 so that only the completion handler can report 100.
            var progress = e.ProgressPercentage;
            if (e.ProgressPercentage > 98)
            {
                progress = 98;
            }
            // Progress and completion are posted through the thread pool, so a report can arrive
            // after the last completion; it then leaves the finished scan as it is.
            lock (_completedResults)
            {
                // Each progress report replaces the stored result with that one instance's
                // InProgress result.
                if (_completedResults.Count < Param.ProductInstances.Length)
                    SetResults(progress, DateTime.UtcNow, melvizaResult);
            }
        }

        protected override string GetKey()
        {
            return Param.GetKey();
        }


    }
}
