/*
 * Turns a product instance string into solution documents, either synchronously or on a background
 * thread that reports progress and completion events. The work goes through fixed stages. The
 * instance is validated, and a harvester template for its product line is fetched and filtered to
 * the requested services. Harvesters then collect files for each builder, parsers pull values from
 * each file through nested match data, and builders turn those values into documents grouped by
 * builder name. Asynchronous runs are keyed by the product instance string in a dictionary guarded
 * by its SyncRoot. Removing a key marks that run as cancelled, and progress and completion are
 * posted through the run's AsyncOperation to the event handlers.
 */
namespace VellaTia.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using System.Text;

    using VellaTia.Builders;
    using VellaTia.Common;
    using VellaTia.Harvesters;
    using VellaTia.Parsers;

    using log4net;

    /// <summary>
    /// The Identification Framework Controller controls the workflow of finding solution copmlonents.
    /// </summary>
    [DesignerCategory("")]
    public class FenreLia : Component
    {
        #region Static Fields

        private static readonly ILog Logger = LogManager.GetLogger(typeof(FenreLia));
        #endregion

        #region Fields

        /// <summary>
        /// Maps each pending run's user state (the product instance string) to its AsyncOperation.
        /// An entry exists from FindSolutionDocumentsAsync until cancellation or normal completion,
        /// and TaskCanceled treats a missing entry as cancelled. Every access locks SyncRoot,
        /// because the worker thread and the caller's thread both read and change it.
        /// </summary>
        private readonly ListDictionary _userStateToAsyncOp = new ListDictionary();

        /// <summary>
        /// Set once by InitializeCallbacks; it is passed to PostOperationCompleted so the completed
        /// event is raised through the operation's synchronization context.
        /// </summary>
        private SendOrPostCallback _onFindSolutionDocumentsCompletedCallback;

        /// <summary>
        /// Set once by InitializeCallbacks; it is passed to AsyncOperation.Post so progress events
        /// are raised through the operation's synchronization context.
        /// </summary>
        private SendOrPostCallback _onFindSolutionDocumentsProgressReportCallback;

        /// <summary>
        /// Starts as an empty handler, so FindCompleted can invoke the field without a null check.
        /// The remove accessor cannot take this initial entry out, because callers have no
        /// reference to it.
        /// </summary>
        private EventHandler<FindSolutionsCompletedEventArgs> _findSolutionDocumentsCompleted =
            (sender, e) => { };

        /// <summary>
        /// Starts as an empty handler for the same reason, so ReportProgress can invoke it without
        /// a null check.
        /// </summary>
        private EventHandler<FindSolutionProgressChangedEventArgs> _findSolutionDocumentsProgressChanged =
            (sender, e) => { };

        #endregion

        /// <summary>
        /// Raised once per asynchronous run, through the run's AsyncOperation, whether the run
        /// finished, failed or was cancelled. The event arguments carry the documents, the
        /// exception, the cancelled flag and the product instance as user state.
        /// </summary>
        public event EventHandler<FindSolutionsCompletedEventArgs> FindSolutionDocumentsCompleted
        {
            add
            {
                // Lock-free add. The loop builds the combined delegate from a snapshot and swaps
                // it in only if the field still holds that snapshot. If another thread changed the
                // field in between, CompareExchange returns the newer value and the loop retries
                // against it, so concurrent subscriptions are not lost.
                var newHandler = _findSolutionDocumentsCompleted;
                EventHandler<FindSolutionsCompletedEventArgs> handlerBeforeChange;
                do
                {
                    handlerBeforeChange = newHandler;
                    var handlerAfterChange = (EventHandler<FindSolutionsCompletedEventArgs>)Delegate.Combine(handlerBeforeChange, value);
                    newHandler = Interlocked.CompareExchange(ref _findSolutionDocumentsCompleted, handlerAfterChange, handlerBeforeChange);
                } while (newHandler != handlerBeforeChange);
            }

            remove
            {
                // Same compare-and-swap retry as in add, using Delegate.Remove. Removing a handler
                // that was never added leaves the chain unchanged, and the loop then exits after
                // one pass.
                var newHandler = _findSolutionDocumentsCompleted;
                EventHandler<FindSolutionsCompletedEventArgs> handlerBeforeChange;
                do
                {
                    handlerBeforeChange = newHandler;
                    var handlerAfterChange = (EventHandler<FindSolutionsCompletedEventArgs>)Delegate.Remove(handlerBeforeChange, value);
                    newHandler = Interlocked.CompareExchange(ref _findSolutionDocumentsCompleted, handlerAfterChange, handlerBeforeChange);
                } while (newHandler != handlerBeforeChange);
            }
        }

        /// <summary>
        /// Occurs when there is progress in finding solutions.
        /// </summary>
        public event EventHandler<FindSolutionProgressChangedEventArgs> FindSolutionDocumentsProgressChanged
        {
            add
            {
                // Same compare-and-swap retry as the completed event, so concurrent subscribe and
                // unsubscribe calls on different threads do not overwrite each other.
                var newHandler = _findSolutionDocumentsProgressChanged;
                EventHandler<FindSolutionProgressChangedEventArgs> handlerBeforeChange;
                do
                {
                    handlerBeforeChange = newHandler;
                    var handlerAfterChange = (EventHandler<FindSolutionProgressChangedEventArgs>)Delegate.Combine(handlerBeforeChange, value);
                    newHandler = Interlocked.CompareExchange(ref _findSolutionDocumentsProgressChanged, handlerAfterChange, handlerBeforeChange);
                } while (newHandler != handlerBeforeChange);
            }
            remove
            {
                var newHandler = _findSolutionDocumentsProgressChanged;
                EventHandler<FindSolutionProgressChangedEventArgs> handlerBeforeChange;
                do
                {
                    handlerBeforeChange = newHandler;
                    var handlerAfterChange = (EventHandler<FindSolutionProgressChangedEventArgs>)Delegate.Remove(handlerBeforeChange, value);
                    newHandler = Interlocked.CompareExchange(ref _findSolutionDocumentsProgressChanged, handlerAfterChange, handlerBeforeChange);
                } while (newHandler != handlerBeforeChange);
            }
        }

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FenreLia"/> class.
        /// </summary>
        /// <param name="environmentUri">
        /// The environment Uri.
        /// </param>
        /// <param name="services">
        /// The services to include, a null value will include all.
        /// </param>
        /// <param name="harvesterTemplateService">Template Service</param>
        public FenreLia(Uri environmentUri, string[] services, IHarvesterTemplateService harvesterTemplateService)
            : this(
                environmentUri,
                services,
                harvesterTemplateService,
                InitializeHarvesterFactory(),
                InitializeParserFactory(),
                InitializeBuilderFactory())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FenreLia"/> class.
        /// </summary>
        /// <param name="environmentUri">
        /// The environment Uri.
        /// </param>
        /// <param name="services">
        /// The services to include, a null value will include all.
        /// </param>
        /// <param name="harvesterTemplateService">Template Service</param>
        /// <param name="harvesterFactory">Harvester Factory</param>
        /// <param name="parserFactory">Parser Factory</param>
        /// <param name="builderFactory">Builder Factory</param>
        public FenreLia(
            Uri environmentUri,
            string[] services,
            IHarvesterTemplateService harvesterTemplateService,
            IFactory<IHarvester> harvesterFactory,
            IFactory<IParser<string>> parserFactory,
            IFactory<IBuilder<string>> builderFactory)
        {
            // Callbacks are assigned before anything else so that they are ready before any run
            // can be started on this instance.
            this.InitializeCallbacks();

            this.EnvironmentUri = environmentUri;
            // Used in FindSolutionDocuments as a case-insensitive filter on each template
            // builder's Service. When it is null, that method reports progress and returns an
            // empty result without running any builder.
            this.Services = services;
            this.HarvesterTemplateService = harvesterTemplateService;
            this.HarvesterFactory = harvesterFactory;
            this.ParserFactory = parserFactory;
            this.BuilderFactory = builderFactory;
        }
        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// Gets the environment URI.
        /// </summary>
        /// <value>
        /// The environment URI.
        /// </value>
        private Uri EnvironmentUri { get; set; }

        /// <summary>
        /// Gets the services.
        /// </summary>
        /// <value>
        /// The services.
        /// </value>
        private string[] Services { get; set; }

        /// <summary>
        /// Gets the harvester template service.
        /// </summary>
        /// <value>
        /// The harvester template service.
        /// </value>
        private IHarvesterTemplateService HarvesterTemplateService { get; set; }

        /// <summary>
        /// Gets the harvester factory.
        /// </summary>
        /// <value>
        /// The harvester factory.
        /// </value>
        private IFactory<IHarvester> HarvesterFactory { get; set; }
        /// <summary>
        /// Resolves a parser by a template file's MatchType, such as the "xpath" or "regex" names
        /// registered by default.
        /// </summary>
        private IFactory<IParser<string>> ParserFactory { get; set; }
        /// <summary>
        /// Resolves a builder by a template builder's Service name, such as the "sfs",
        /// "Compressor", "CQS" or "OCV" names registered by default.
        /// </summary>
        private IFactory<IBuilder<string>> BuilderFactory { get; set; }


        #endregion

        /// <summary>
        /// Finds solution documents async.
        /// </summary>
        /// <param name="productInstance">The product instance.</param>
        /// <returns></returns>
        public IAsyncResult FindSolutionDocumentsAsync(string productInstance)
        {
            // The product instance string is the operation's user state. It is the key in the
            // pending-run dictionary and the id that callers pass to
            // CancelFindSolutionDocumentsAsync.
            var asyncOp = AsyncOperationManager.CreateOperation(productInstance);

            lock (this._userStateToAsyncOp.SyncRoot)
            {
                // Only one pending run per product instance string is allowed. Once a run
                // completes or is cancelled, its key is gone and the same string can be submitted
                // again.
                if (this._userStateToAsyncOp.Contains(productInstance))
                {
                    throw new ArgumentException("productInstance parameter must be unique", "productInstance");
                }

                this._userStateToAsyncOp[productInstance] = asyncOp;
            }

            var workerDelegate = new FindSolutionDocumentsCallback(this.FindSolutionDocumentsWorker);

            // BeginInvoke runs the worker on a thread-pool thread and returns at once, with no
            // AsyncCallback and no state. Results arrive only through the
            // FindSolutionDocumentsCompleted event, which the worker's CompletionMethod raises.
            return workerDelegate.BeginInvoke(productInstance, asyncOp, null, null);
        }

        /// <summary>
        /// Cancels the find solution documents async.
        /// </summary>
        /// <param name="taskId">The task id.</param>
        public void CancelFindSolutionDocumentsAsync(object taskId)
        {
            lock (this._userStateToAsyncOp.SyncRoot)
            {
                // The ListDictionary indexer returns null for an unknown key, so cancelling an id
                // that is not pending, or has already finished, does nothing.
                var asyncOp = this._userStateToAsyncOp[taskId] as AsyncOperation;
                if (asyncOp == null)
                {
                    return;
                }

                // Removing the entry is the whole cancellation signal. The worker checks
                // TaskCanceled before its run starts and again when building the completion
                // arguments, so a cancelled run still raises the completed event, with canceled
                // set to true.
                this._userStateToAsyncOp.Remove(taskId);
            }
        }
        /// <summary>
        /// Finds the solution documents.
        /// </summary>
        /// <param name="productInstance">The product instance.</param>
        /// <returns>a listing of documents as dictionary of name/values</returns>
        public Dictionary<string, List<object>> FindSolutionDocuments(string productInstance)
        {
            // A null AsyncOperation makes the private overload run its body once with no
            // cancellation checks and no progress posts, and any exception goes straight back to
            // the caller.
            return FindSolutionDocuments(productInstance, null);
        }
        
        /// <summary>
        /// Gets the harvester template.
        /// </summary>
        /// <param name="productLine">The product line.</param>
        /// <returns></returns>
        public HarvesterTemplate GetHarvesterTemplate(string productLine)
        {
            // The template service receives a query string built from the product line, for
            // example "productLine=abc" for product line "abc".
            return HarvesterTemplateService.GetHarvesterTemplates("productLine=" + productLine);
        }

        #region Initializers

        /// <summary>
        /// Initializes the harvester factory.
        /// </summary>
        /// <returns></returns>
        private static IFactory<IHarvester> InitializeHarvesterFactory()
        {
            // Each harvester type is registered under the name that template files use as their
            // Source. HarvestFiles groups files by Source and looks the harvester up by that key.
            var returnValue = new HarvesterFactory();

            returnValue.Register<LedmHarvester>("ledm");
            returnValue.Register<NetApiHarvester>("netapi");
            returnValue.Register<DriverHarvester>("driver");
            returnValue.Register<RegistryHarvester>("registry");
            returnValue.Register<ConnectivityHarvester>("connectivity");
            returnValue.Register<FileHarvester>("file");

            return returnValue;
        }

        private static IFactory<IParser<string>> InitializeParserFactory()
        {
            // The names registered here are matched against each template file's MatchType in
            // ParseFilesByBuilder. A file whose type has no parser is skipped without a log entry.
            var retVal = new ParserFactory<string>();
            retVal.Register<XpathParser>("xpath");
            retVal.Register<RegExParser>("regex");

            return retVal;
        }

        private static IFactory<IBuilder<string>> InitializeBuilderFactory()
        {
            // The names registered here are matched against each template builder's Service. A
            // service with no builder is logged and skipped when documents are built.
            var retVal = new BuilderFactory<string>();
            retVal.Register<SfsBuilder>("sfs");
            retVal.Register<CompressorBuilder>("Compressor");
            retVal.Register<CQSBuilder>("CQS");
            retVal.Register<OcvBuilder>("OCV");

            return retVal;
        }
        #endregion
        
        #region parsing and matching
        /// <summary>
        /// Walks a match tree depth-first. A node with a non-blank MatchExpression is parsed
        /// against the whole file text, and its children are not visited. A node without one only
        /// gathers the joined results of its children. A node with neither an expression nor
        /// children yields an empty ParseData. For example, a root with no expression and two leaf
        /// children gives Join(Join(empty, leaf1), leaf2).
        /// </summary>
        private static ParseData<string> ParseRecursive(IParser<string> parser, MatchData matches, string fileText)
        {
            var returnValue = new ParseData<string>();
            if (!matches.MatchExpression.IsNullOrWhiteSpace())
                returnValue = ParseData<string>.Join(returnValue, parser.ParseValues(fileText, matches));
            else if (matches.Matches != null && matches.Matches.Count > 0)
            {
                foreach (var match in matches.Matches)
                    returnValue = ParseData<string>.Join(returnValue, ParseRecursive(parser, match, fileText));

            }
            return returnValue;
        }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Determines if the task has been cancled (not existing in the colleciton of awaiting operations).
        /// </summary>
        /// <param name="taskId">The task id.</param>
        /// <returns></returns>
        private Boolean TaskCanceled(object taskId)
        {
            // True when the key is missing: it was never added, it was cancelled, or it was
            // removed by a normal completion.
            lock (_userStateToAsyncOp.SyncRoot)
                return _userStateToAsyncOp[taskId] == null;
        }
        #endregion

        #region Functions

        private void InitializeCallbacks()
        {
            _onFindSolutionDocumentsCompletedCallback = FindCompleted;
            _onFindSolutionDocumentsProgressReportCallback = ReportProgress;
        }

        /// <summary>
        /// Runs on the thread of the synchronization context captured when the operation was
        /// created, through PostOperationCompleted.
        /// </summary>
        private void FindCompleted(object operationState)
        {
            var e = operationState as FindSolutionsCompletedEventArgs;
            this._findSolutionDocumentsCompleted(this, e);
        }

        /// <summary>
        /// Runs through AsyncOperation.Post on the captured context. The progress arguments hold a
        /// reference to the result dictionary while it is still being filled.
        /// </summary>
        private void ReportProgress(object state)
        {
            var e = state as FindSolutionProgressChangedEventArgs;
            this._findSolutionDocumentsProgressChanged(this, e);
        }
        #endregion

        /// <summary>
        /// Body of the background thread started by BeginInvoke. Exceptions from the search are
        /// caught and handed to the completion event instead of escaping the thread-pool thread.
        /// </summary>
        private void FindSolutionDocumentsWorker(string productInstance, AsyncOperation asyncOp)
        {
            Dictionary<string, List<object>> foundDocuments = null;
            Exception exception = null;
            // Getting the document can take a long time, 
            // and we don't want to block the UI, so call it asynchronously.

            // Check that the task has not been cancelled.
            if (!TaskCanceled(asyncOp.UserSuppliedState))
            {
                try
                {
                    // Find the solution documents.
                    foundDocuments = FindSolutionDocuments(productInstance, asyncOp);
                }
                catch (Exception e)
                {
                    // Any failure, including an invalid product instance, is reported through the
                    // completion event's exception rather than thrown to the caller.
                    exception = e;
                }
            }
            //Completion should run even if cancelled.
            CompletionMethod(foundDocuments, exception, TaskCanceled(asyncOp.UserSuppliedState), asyncOp);
        }

        /// <summary>
        /// Ends one asynchronous run. It posts the completed event with the results, the exception
        /// and the cancelled flag through the operation. This must be the last post for the
        /// operation, because it completes the AsyncOperation.
        /// </summary>
        private void CompletionMethod(
            Dictionary<string, List<object>> foundDocuments,
            Exception exception,
            Boolean canceled,
            AsyncOperation asyncOp)
        {
            // If the task was not previously canceled,
            // remove the task from the lifetime collection.
            if (!canceled)
            {
                lock (this._userStateToAsyncOp.SyncRoot)
                {
                    // Removing the key lets the same product instance string be submitted again.
                    // After a cancellation the key is already gone, which is why this step is
                    // skipped then.
                    this._userStateToAsyncOp.Remove(asyncOp.UserSuppliedState);
                }
            }

            // Package the results to be posted back to the main thread.
            var args = new FindSolutionsCompletedEventArgs(foundDocuments, exception, canceled, asyncOp.UserSuppliedState);

            // End the task. The asyncOp object is responsible for marshaling the call.
            asyncOp.PostOperationCompleted(this._onFindSolutionDocumentsCompletedCallback, args);
        }

        #region Find Solutions
        /// <summary>
        /// Shared by the public synchronous overload (asyncOp null) and the worker. Progress runs
        /// 1, 5, 20, 25, 49 and 50, then 50 to 95 across builders, then 98. Early exits post 99 and
        /// return whatever has been collected, which is an empty dictionary at those points.
        /// </summary>
        private Dictionary<string, List<object>> FindSolutionDocuments(string productInstance, AsyncOperation asyncOp)
        {
            var returnValue = new Dictionary<string, List<object>>();
            var runs = 0;

            // The runs counter makes the body run at most once. Cancellation is checked only
            // before the body starts, not between its steps.
            while ((asyncOp == null && runs == 0) ||
                (asyncOp != null && !TaskCanceled(asyncOp.UserSuppliedState) && runs == 0))
            {
                runs++;

                PostSolutionProgress(1, "Finding document started ...", returnValue, asyncOp);

                var prodInst = new ProductInstance(productInstance);

                // Throws before any template lookup. In asynchronous runs the worker catches this
                // and reports it through the completion event.
                if (!prodInst.IsValid)
                    throw new ArgumentException(string.Format("Invalid product instance: {0}", productInstance), "productInstance");

                Logger.Debug("Using product instance " + productInstance);

                PostSolutionProgress(5, "Getting the Harvester Template...", returnValue, asyncOp);
                var harvesterTemplate = GetHarvesterTemplate(prodInst.ProductLine);

                // A missing template, or one with a null or empty builder list, ends the run with
                // an empty result rather than an error.
                if (harvesterTemplate == null || harvesterTemplate.Builders == null || !harvesterTemplate.Builders.Any())
                {
                    PostSolutionProgress(99, "No templates found.", returnValue, asyncOp);
                    return returnValue;
                }

                // A null Services array runs no builder at all and returns an empty result.
                if (Services == null)
                {
                    PostSolutionProgress(99, "The Services parameter is 'null'. No builders will be run.", returnValue, asyncOp);
                    return returnValue;
                }

                // Keeps builders whose Service appears in Services, ignoring case. For example,
                // Services ["SFS"] against builders sfs and OCV keeps only sfs.
                var selectedBuilders =
                    harvesterTemplate.Builders.Where(b => Services.Contains(b.Service, StringComparer.InvariantCultureIgnoreCase)).ToList();

                // The debug listing of removed builders is written only when filtering dropped
                // something. If nothing matched, the run ends at 99 instead.
                if (selectedBuilders.Count != harvesterTemplate.Builders.Count)
                {
                    if (!selectedBuilders.Any())
                    {
                        PostSolutionProgress(99, 
                            string.Format("No templates matched list of requested services: {0}.", String.Join(", ", Services)), 
                            returnValue, asyncOp);
                        return returnValue;
                    }

                    Logger.DebugExpensive(() =>
                    {
                        var debug = new StringBuilder();

                        debug.AppendLine("Some builders were removed because they were not included in the Services parameter:");
                        debug.AppendFormat("\tAvailable builders: [{0}]\n", string.Join(", ", harvesterTemplate.Builders.Select(b => b.Service).ToArray()));
                        debug.AppendFormat("\tServices Parameter: [{0}]\n", string.Join(", ", Services));
                        debug.AppendFormat("\tRemaining builders: [{0}]", string.Join(", ", selectedBuilders.Select(b => b.Service).ToArray()));

                        return debug.ToString();
                    });
                }

                // Replaces the fetched template's builder list with the filtered one. Harvesting,
                // parsing and the debug dump below see only the selected builders.
                harvesterTemplate.Builders = selectedBuilders;

                // dump out template for debugging
                Logger.DebugExpensive(() =>
                {
                    // Declared as null first so that the lambda can call itself through the
                    // variable to walk nested MatchData.
                    System.Func<MatchData, string> recurseMatches = null;
                    // ReSharper disable AccessToModifiedClosure
                    recurseMatches = matches =>
                    {
                        var matchString = "";
                        if (!string.IsNullOrEmpty(matches.Name))
                            matchString = string.Format("\t\t{0}: {1}\r\n", matches.Name, matches.MatchExpression);
                        if (matches.Matches != null)
                            matchString = matches.Matches.Aggregate(matchString, (current, childMatch) => current + recurseMatches(childMatch));

                        return matchString;
                    };
                    // ReSharper restore AccessToModifiedClosure


                    var s = new StringBuilder();
                    // Counts template files across all selected builders, not the builders
                    // themselves. For example, two builders with 3 and 2 files give 5.
                    s.AppendFormat("Found {0} harvester templates.\r\n", harvesterTemplate.Builders.Aggregate(0, (i, pair) => i + pair.Files.Count));

                    foreach (var builder in harvesterTemplate.Builders)
                    {
                        s.AppendFormat("Builder {0}:\r\n", builder.Service);
                        foreach (var file in builder.Files)
                        {
                            s.AppendFormat("\t{0}\r\n", file.FileName);
                            s.Append(recurseMatches(file.Matches));
                        }
                    }

                    return s.ToString();
                });

                PostSolutionProgress(20, "Finished getting the harvester template.", returnValue, asyncOp);

                PostSolutionProgress(25, "Harvesting the files...", returnValue, asyncOp);

                // Harvesters receive the product instance's Address, not the raw product instance
                // string.
                var harvestedFiles = HarvestFiles(prodInst.Address, harvesterTemplate);

                Logger.DebugExpensive(() =>
                {
                    var s = new StringBuilder();
                    // Sums the template/file pairs across builders. This can be lower than the
                    // template file count when a harvester is missing or returns fewer files.
                    s.AppendFormat("Harvested {0} files.\r\n", harvestedFiles.Builders.Aggregate(0, (i, pair) => i + pair.Value.Count));

                    foreach (var builderFiles in harvestedFiles.Builders)
                    {
                        s.AppendFormat("Builder {0} - {1}:\r\n", builderFiles.Key.Service, builderFiles.Key.Description);
                        foreach (var file in builderFiles.Value)
                        {
                            var fileSnippet = file.File.Text;
                            // Long file text is shortened for the log. For example, a
                            // 100-character text becomes its first 59 characters with newlines
                            // removed, followed by an ellipsis. Text of 60 characters or fewer is
                            // logged unchanged.
                            if (fileSnippet != null && fileSnippet.Length > 60)
                                fileSnippet = fileSnippet.Substring(0, 59).Replace(Environment.NewLine, "") + "…";
                            s.AppendFormat("\t{0}: {1}\r\n", file.File.Filename, fileSnippet);
                        }
                    }

                    return s.ToString();
                });

                PostSolutionProgress(49, "Finished harvesting the files.", returnValue, asyncOp);

                PostSolutionProgress(50, "Finding solutions ...", returnValue, asyncOp);
                var parsedFiles = ParseFilesByBuilder(harvestedFiles);

                Logger.DebugExpensive(() =>
                {
                    var s = new StringBuilder();
                    // Counts builders with parsed data, one entry per selected builder, not the
                    // individual values.
                    s.AppendFormat("Parsed {0} values.\r\n", parsedFiles.Count);

                    foreach (var values in parsedFiles)
                    {
                        foreach (var pair in values.Value.Values)
                        {
                            var line = string.Join("&", pair.Select(c => c.Key + "=" + c.Value).ToArray());
                            s.AppendLine("\t" + line);
                        }
                    }

                    return s.ToString();
                });

                // Used only for the progress fraction. The loop below does not run when it is
                // zero, so there is no division by zero.
                var total = parsedFiles.Count;
                var finishedIndex = 0;

                foreach (var builderValues in parsedFiles)
                {
                    // Incremented before the null-builder check, so skipped services still move
                    // progress forward.
                    finishedIndex++;

                    var builder = BuilderFactory.Find(builderValues.Key.Service);
                    // A service with no registered builder is logged and skipped; the others still run.
                    if (builder == null)
                    {
                        Logger.ErrorFormat("Cannot find builder with name {0}.", builderValues.Key.Service);
                        continue;
                    }

                    // The builder instance comes from the factory and is configured for this run
                    // before Build is called.
                    builder.EnvironmentUri = EnvironmentUri;
                    builder.ProductInstance = prodInst;
                    builder.MaxRecordCount = harvesterTemplate.RecordCount;

                    var valueListForTheBuilder = new List<object>();
                    valueListForTheBuilder.AddRange(builder.Build(builderValues.Value));

                    Logger.DebugExpensive(() =>
                    {
                        var s = new StringBuilder();
                        s.AppendFormat("Output for builder {0}-{1}:\r\n", builderValues.Key.Service, builderValues.Key.Description);
                        foreach (var item in valueListForTheBuilder)
                            s.AppendLine("\t" + Newtonsoft.Json.JsonConvert.SerializeObject(item));
                        return s.ToString();
                    });

                    List<object> builderDocuments;
                    // Results are keyed by the builder's Name, not its Service. Two template
                    // builders that resolve to the same Name have their documents appended to one
                    // list.
                    if (returnValue.TryGetValue(builder.Name, out builderDocuments))
                    {
                        builderDocuments.AddRange(valueListForTheBuilder);
                    }
                    else
                    {
                        returnValue.Add(builder.Name, valueListForTheBuilder);
                    }

                    // Maps finished builders onto the range 50 to 95. For example, with 4
                    // builders, after the first one the value is 50 + (int)(45 * 0.25) = 50 + 11 =
                    // 61, and after the fourth it is 95.
                    PostSolutionProgress(50 + (int)(45 * (finishedIndex / (float)total)), "Finding solutions ...", returnValue, asyncOp);
                }

                PostSolutionProgress(98, "Finished getting solutions.", returnValue, asyncOp);

            } // while loop

            return returnValue;
        }

        private void PostSolutionProgress(
            Int32 percent,
            String message,
            Dictionary<string, List<object>> foundDocuments,
            AsyncOperation op)
        {
            // A synchronous call has no operation to post to, so progress is neither logged nor
            // reported.
            if (op == null)
                return;

            Logger.Debug(
                string.Format(
                "{0}%: {1}",
                    percent,
                    message
                )
            );

            var progressArgs = new FindSolutionProgressChangedEventArgs(
                percent,
                message,
                foundDocuments,
                op.UserSuppliedState);

            // Post marshals the progress event onto the context captured when the operation was
            // created. The handler may run after this method returns.
            op.Post(this._onFindSolutionDocumentsProgressReportCallback, progressArgs);

            // Sleeps the worker thread for at least one millisecond after each post, giving up its
            // current time slice.
            Thread.Sleep(1);
        }

        /// <summary>
        /// Builds one entry per template builder, in template order. Each entry pairs the builder's
        /// template files with the files harvested for them. A builder whose harvesters are missing
        /// or return nothing still gets an entry, with an empty list.
        /// </summary>
        private HarvestBuilderGrouping HarvestFiles(
            string productInstance,
            HarvesterTemplate harvesterTemplate)
        {
            var retval = new HarvestBuilderGrouping();
            var harvesterCache = new Dictionary<string, IHarvester>();
            foreach (var builder in harvesterTemplate.Builders)
            {
                var harvesterPairs = new List<HarvesterPair>();

                // Files are grouped by Source, so each harvester is called once per builder with
                // all of that builder's templates for its source.
                foreach (var sourceTemplates in builder.Files.GroupBy(f => f.Source))
                {
                    IHarvester harvester;

                    if (!harvesterCache.TryGetValue(sourceTemplates.Key, out harvester))
                    {
                        // create a harvester for each set of templates
                        harvester = HarvesterFactory.Find(sourceTemplates.Key);
                        if (harvester == null)
                        {
                            Logger.ErrorFormat("Cannot find harvester with name {0}.", sourceTemplates.Key);
                            // Files for a source with no registered harvester are dropped for this
                            // builder, and the other sources still run.
                            continue;
                        }
                    }

                    var templates = sourceTemplates.GetEnumerator();
                    var harvestedFiles = harvester.HarvestFiles(productInstance, sourceTemplates);
                    var files = harvestedFiles.GetEnumerator();
                    // Pairs templates and harvested files by position: the nth template goes with
                    // the nth file. Pairing stops at the shorter sequence. An exception while
                    // enumerating either sequence is logged at debug level and ends pairing for
                    // this source only, keeping the pairs already made.
                    while (true)
                    {
                        try
                        {
                            var hasTemplate = templates.MoveNext();
                            var hasFile = files.MoveNext();
                            if (!hasTemplate || !hasFile) break;
                            harvesterPairs.Add(new HarvesterPair()
                            {
                                Template = templates.Current,
                                File = files.Current
                            });
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("error in fenrelia", ex);
                            break;
                        }
                    }
                }

                // The pair list is added even when it is empty, so parsing and building still see
                // this builder.
                retval.Builders.Add(new KeyValuePair<HarvesterTemplateBuilder, List<HarvesterPair>>(builder, harvesterPairs));
            }

            return retval;
        }

        /// <summary>
        /// Produces one ParseData per harvested builder entry, in the same order. It joins the
        /// results of every template/file pair that has a parser for its MatchType.
        /// </summary>
        private List<KeyValuePair<HarvesterTemplateBuilder, ParseData<string>>> ParseFilesByBuilder(HarvestBuilderGrouping harvestedFiles)
        {
            var parsers = new Dictionary<string, IParser<string>>();
            var retval = new List<KeyValuePair<HarvesterTemplateBuilder, ParseData<string>>>();
            foreach (var builder in harvestedFiles.Builders)
            {
                var parsedData = new ParseData<string>();
                foreach (var harvesterPair in builder.Value)
                {
                    var template = harvesterPair.Template;

                    IParser<string> parser;
                    if (!parsers.TryGetValue(template.MatchType, out parser))
                    {
                        parser = ParserFactory.Find(template.MatchType);
                    }

                    // Pairs whose MatchType has no registered parser add nothing, and the builder
                    // still gets whatever the other pairs produced.
                    if (parser != null)
                    {
                        parsedData = ParseData<string>.Join(parsedData, ParseRecursive(parser, template.Matches, harvesterPair.File.Text));
                    }
                }

                retval.Add(new KeyValuePair<HarvesterTemplateBuilder, ParseData<string>>(builder.Key,
                    parsedData));
            }

            return retval;
        }
        #endregion Find Solutions

        #region private classes
        /// <summary>
        /// Signature used with BeginInvoke to run FindSolutionDocumentsWorker on a thread-pool
        /// thread.
        /// </summary>
        private delegate void FindSolutionDocumentsCallback(
            string productInstance,
            AsyncOperation asyncOp);

        /// <summary>
        /// Ordered list, not a dictionary, of template builders and their harvested pairs. It keeps
        /// template order and allows the same builder to appear more than once.
        /// </summary>
        private class HarvestBuilderGrouping
        {
            public HarvestBuilderGrouping()
            {
                Builders = new List<KeyValuePair<HarvesterTemplateBuilder, List<HarvesterPair>>>();
            }

            public List<KeyValuePair<HarvesterTemplateBuilder, List<HarvesterPair>>> Builders { get; private set; }
        }

        /// <summary>
        /// Links one template file, which supplies the parser type and match tree, to the harvested
        /// file whose text that template is parsed against.
        /// </summary>
        private class HarvesterPair
        {
            public TemplateFile Template { get; set; }
            public HarvestedFile File { get; set; }
        }
        #endregion
    }
}
