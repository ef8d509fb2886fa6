/*
 * Runs a localhost HTTP listener that answers each request with a WrappedResult serialized as
 * JSON, or as JSONP when a callback is given. The constructor loads plugin assemblies through
 * DynamicAssemblyLoader, adds the assembly that defines IController, and builds a ReflectionRouter
 * over them. Requests are accepted one after another through a BeginGetContext callback chain.
 * Each callback checks the host of the Origin header, or of the Referer header for JSONP, against
 * an allowed domain. It then routes the first path segment to a controller and the second to an
 * action through ActionDispatcher. Finally it wraps the outcome or the exception, writes it, and
 * re-arms the listener. Start must run before any request is served, and Stop ends the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using log4net;
using Newtonsoft.Json;
using SolutionsFrameworkService.DynamicLoading;
using SolutionsFrameworkService.DynamicLoading.Concrete;
using SolutionsFrameworkService.Utility;
using SolutionsFrameworkService.Exceptions;
using SolutionsFrameworkService.Models;
using SolutionsFrameworkService.Controllers;

namespace SolutionsFrameworkService
{
    public class SsfWebserver
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SsfWebserver));
        private readonly HttpListener _listener = new HttpListener();

        private const string CallbackKey = "callback";
        /// <summary>
        /// Only word characters (letters, digits and underscore) may appear in a callback name.
        /// Because of the *, an empty callback also matches.
        /// </summary>
        private readonly Regex _validJsonPCallback = new Regex(@"^[\w]*$");

        private IRouter Router { get; set; }
        private ActionDispatcher Dispatcher { get; set; }
        private int Port { get; set; }

        /// <summary>
        /// Port 8092 is used when no port is given.
        /// </summary>
        public SsfWebserver()
            : this(8092)
        {
        }

        public SsfWebserver(int port)
        {
            // Plugin loading runs inside the constructor, so every file check and load happens
            // when this object is created.
            var assemblies = LoadControllerPlugins().ToList();
            // The host's own assembly is always searched, so its built-in controllers resolve even
            // when no plugin passes validation.
            assemblies.Add(Assembly.GetAssembly(typeof(IController)));
            Router = new ReflectionRouter(assemblies.ToArray());

            // Ignore favicon requests until we do them.
            Router.IgnoreRoute("favicon.ico");
            Dispatcher = new ActionDispatcher();
            Port = port;
        }

        public void Start()
        {
            // Only the localhost prefix is registered, on the chosen port.
            _listener.Prefixes.Add("http://localhost:" + Port + "/");
            _listener.Start();

            // Arms the first asynchronous accept. GetContextCallback arms the next accept after
            // each request, which forms the accept loop.
            _listener.BeginGetContext(GetContextCallback, null);
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private static IEnumerable<Assembly> LoadControllerPlugins()
        {
            // The excluder is listed before the signature checker. Because All stops at the first
            // false, an excluded file is never signature-checked.
            var signedCheckerHp = new FileSignedCheckerHP();
            var excluder = new HardcodedFileExcluder();
            var finder = new ExecutableDllFileFinder();
            var assemblyFileValidators = new List<DynamicLoading.Interfaces.IAssemblyFileValidator>
            {
                excluder, signedCheckerHp
            };

            var assemblyLoader = new AssemblyLoader();
            // A loaded assembly is kept only if it passes both of these validators, checked in
            // this order.
            var loadedAssemblyValidators = new List<DynamicLoading.Interfaces.ILoadedAssemblyValidator>
            {
                new LoadedAssemblySignedCheckerHP(),
                new ImplementsInterfaceChecker(typeof(IController))
            };

            var loader = new DynamicAssemblyLoader(assemblyLoader, finder, assemblyFileValidators, loadedAssemblyValidators);
            return loader.LoadValidatedAssemblies();
        }


        private void GetContextCallback(IAsyncResult result)
        {
            // After Stop the listener is no longer listening, so this return ends the accept chain
            // instead of calling EndGetContext.
            if (!_listener.IsListening)
                return;

            try
            {
                var context = _listener.EndGetContext(result);

                var request = context.Request;
                var response = context.Response;

                // A request is treated as JSONP only when a callback value is present in the
                // query.
                var jsonpCallback = request.QueryString.Get(CallbackKey);

                string uri;
                if (jsonpCallback != null)
                {
                    // This removes the callback only from the parsed query collection. The raw
                    // Url.Query string that is later handed to the router is unchanged.
                    request.QueryString.Remove(CallbackKey);
                    // Repeated callback parameters come back comma-joined, so "cb,cb2" becomes
                    // "cb" and only the first name is kept.
                    jsonpCallback = jsonpCallback.Split(new[] { ',' })[0]; // just in case we get bogus data
                    // For JSONP the Referer header is the address checked; for every other request
                    // the Origin header is checked.
                    uri = request.Headers["Referer"];
                }
                else
                {
                    uri = request.Headers["Origin"];
                }

                WrappedResult wrappedOutput;

                // A missing header yields null, which IsWellFormedUriString rejects, so such a
                // request takes the malformed-origin branch with status 403.
                if (Uri.IsWellFormedUriString(uri, UriKind.Absolute))
                {
                    var uriHostName = new Uri(uri).GetComponents(UriComponents.Host, UriFormat.Unescaped);
                    // The host must be exactly the listed domain or a subdomain of it. The leading
                    // dot in the suffix test means a host that only ends in the same letters,
                    // without a dot before them, is rejected.
                    if (!uriHostName.Equals("hp.com", StringComparison.OrdinalIgnoreCase)
                        && !uriHostName.EndsWith(".hp.com", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = (int)HttpStatusCode.Forbidden;
                        var responseMessage = string.Format("Invalid origin or referer '{0}'", uri);
                        Logger.Warn(responseMessage);
                        wrappedOutput = new WrappedResult
                        {
                            Progress = -1,
                            Code = (HttpStatusCode)response.StatusCode,
                            Message = ErrorCodes.OriginNotHp,
                            ResultDate = DateTime.UtcNow,
                            Status = Status.Error,
                            Result = responseMessage
                        };
                    }
                    else
                    {
                        wrappedOutput = ProcessWrappedOutput(request, response);
                        // The allow-origin header echoes the exact checked value, and only after
                        // the host test has passed.
                        response.AddHeader("Access-Control-Allow-Origin", uri);
                    }
                }
                else
                {
                    response.StatusCode = (int)HttpStatusCode.Forbidden;
                    var responseMessage = string.Format("Malformed origin '{0}'", uri);
                    Logger.Warn(responseMessage);
                    wrappedOutput = new WrappedResult
                    {
                        Progress = -1,
                        Code = (HttpStatusCode)response.StatusCode,
                        Message = ErrorCodes.MalformedOrigin,
                        ResultDate = DateTime.UtcNow,
                        Status = Status.Error,
                        Result = responseMessage
                    };
                }

                // Every branch, whether allowed or rejected, reaches this call with a
                // WrappedResult, so rejected callers still receive a body that describes the
                // error.
                WriteResponse(wrappedOutput, jsonpCallback, response);
            }
            catch (Exception ex)
            {
                // A request that fails here is dropped; the listener goes on to the next one.
                Logger.Error("Error handling request.", ex);
            }

            // Re-armed after the request is handled, including after a caught exception. Because
            // of this, requests are processed one at a time.
            _listener.BeginGetContext(GetContextCallback, null);
        }

        private void WriteResponse(WrappedResult wrappedOutput, string jsonpCallback, HttpListenerResponse response)
        {
            try
            {
                // Serialized first, so that a valid callback can wrap the text directly.
                var serializedWrappedOutput = JsonConvert.SerializeObject(wrappedOutput);

                if (jsonpCallback != null)
                {
                    response.ContentType = "application/javascript";
                    // This overrides any status set earlier, such as 403 from the origin check.
                    // The original code is still carried in the body's Code field.
                    response.StatusCode = (int)HttpStatusCode.OK;

                    // Example: callback "cb" produces "cb({...});".
                    serializedWrappedOutput = string.Format("{0}({1});", jsonpCallback, serializedWrappedOutput);

                    // The name is checked after wrapping. On failure the wrapped text is replaced
                    // by a plain serialized 400 error object, which is not a JSONP call.
                    if (!_validJsonPCallback.IsMatch(jsonpCallback))
                    {
                        response.StatusCode = (int)HttpStatusCode.BadRequest;
                        Logger.WarnFormat("Invalid jsonp callback function.");
                        wrappedOutput = new WrappedResult
                        {
                            Code = HttpStatusCode.BadRequest,
                            Message = ErrorCodes.InvalidJsonpCallback,
                            Progress = -1,
                            ResultDate = DateTime.UtcNow,
                            Result = "Invalid jsonp callback function.",
                            Status = Utilities.GetStatusValueByCode((int)HttpStatusCode.BadRequest)
                        };
                        serializedWrappedOutput = JsonConvert.SerializeObject(wrappedOutput);
                    }
                }
                else
                {
                    response.ContentType = "application/json";
                }

                var buffer = Encoding.UTF8.GetBytes(serializedWrappedOutput);
                // The content length is the UTF-8 byte count, not the character count.
                response.ContentLength64 = buffer.Length;
                using (var output = response.OutputStream)
                    output.Write(buffer, 0, buffer.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                // Write failures are logged and the connection is closed. The listener loop in the
                // caller continues.
                Logger.Error("Error generating and sending response.", ex);
                response.Abort();
            }
        }

        private WrappedResult ProcessWrappedOutput(HttpListenerRequest request, HttpListenerResponse response)
        {
            WrappedResult wrappedOutput;
            try
            {
                // HttpException failures keep their own HTTP code. Any other exception becomes a
                // 500 with the exception message as the result.
                var output = HandleResponse(request);
                wrappedOutput = new WrappedResult(output);
            }
            catch (HttpException hex)
            {
                response.StatusCode = hex.GetHttpCode();
                wrappedOutput = new WrappedResult(hex);
            }
            catch (Exception ex)
            {
                response.StatusCode = (int)HttpStatusCode.InternalServerError;

                Logger.Error("Exception while handling response.", ex);

                // The initializer overwrites whatever the exception constructor set. For example,
                // Status becomes Error for code 500 through GetStatusValueByCode.
                wrappedOutput = new WrappedResult(ex)
                {
                    Code = (HttpStatusCode)response.StatusCode,
                    Status = Utilities.GetStatusValueByCode(response.StatusCode),
                    Progress = -1,
                    Message = ErrorCodes.UnknownErrorOccurred,
                    Result = ex.Message,
                    ResultDate = DateTime.UtcNow
                };
            }
            return wrappedOutput;
        }

        private object HandleResponse(HttpListenerRequest request)
        {
            // Lowercasing the path makes routing case-insensitive. Example: "/Scan/Run/x" splits
            // into scan, run and x; the controller is scan, the action is run, and the rest is
            // ignored.
            var url = request.Url.LocalPath.ToLowerInvariant();
            var routeArgs = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (routeArgs.Length == 0)
            {
                // A path of "/" yields no segments and therefore a 404.
                throw new ControllerNotProvidedException((int)HttpStatusCode.NotFound, "No controller provided.");
            }

            var controllerName = routeArgs[0];

            // The controller receives the raw query string, including its leading "?".
            var controller = Router.GetController(controllerName, request.Url.Query, request);

            if (controller == null)
            {
                throw new ControllerNotFoundException((int)HttpStatusCode.NotFound, String.Format("Unable to find controller for '{0}'", controllerName));
            }

            // When there is no second segment, a null action name is passed to the dispatcher.
            var actionName = routeArgs.Length > 1 ? routeArgs[1] : null;

            object result;

            try
            {
                if (!Dispatcher.TryPerformAction(controller, actionName, out result))
                {
                    throw new ActionNotFoundException((int)HttpStatusCode.NotFound, String.Format("Could not find action '{0}'.", actionName));
                }
            }
            catch (Exception ex)
            {
                // Exceptions that are already HttpException pass through with their own code. Any
                // other failure, whether from the action or from the dispatcher, is wrapped as a
                // 400 with the original exception inside.
                if (ex is HttpException)
                    throw;

                var message = String.Format("Error performing action '{0}' in controller '{1}", actionName, controllerName);
                throw new ActionFailedException((int)HttpStatusCode.BadRequest, ex, message);
            }

            return result;
        }
    }
}
