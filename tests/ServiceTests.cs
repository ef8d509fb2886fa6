/*
 * Exercises the service over HTTP and its controllers directly. ServiceTests share one in-process
 * web server from ServiceFixture and send plain GET requests through Get. They check the status,
 * the JSON body and the cross-origin header for routing, the origin gate, JSONP and plug-in
 * loading. The plug-in test compiles small controller assemblies into a plugins folder beside the
 * service assembly and starts a second server that loads them. ControllerTests build controllers
 * with the reflection router and check the cache key made from query parameters, and how Results
 * treats stale cached scans.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using SolutionsFrameworkService;
using SolutionsFrameworkService.Controllers;
using SolutionsFrameworkService.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's web server, run in this process on a free port.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly string BaseUrl;
        private readonly SsfWebserver _server;

        public ServiceFixture()
        {
            // Asks for a port that is free now, so the server doesn't clash with other listeners
            // on the machine.
            var port = WebStandIn.FreePort();
            _server = new SsfWebserver(port);
            _server.Start();
            BaseUrl = "http://localhost:" + port;
        }

        public void Dispose()
        {
            _server.Stop();
        }
    }

    public class Answer
    {
        public int Status;
        public string Body;
        public string AllowOrigin;

        public JObject Json
        {
            // Parses the body on every read. A JSONP body wrapped in a callback isn't plain JSON
            // and would not parse.
            get { return JObject.Parse(Body); }
        }
    }

    [Collection("STANDIN_DATA")]
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// The allowed origin sent with requests that must pass the origin gate.
        /// </summary>
        private const string Allowed = "https://www.hp.com";
        private readonly ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        public static Answer Get(string url, string origin = null, string referer = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            // With no proxy, requests to localhost go straight to the test server.
            request.Proxy = null;
            if (origin != null)
                request.Headers["Origin"] = origin;
            if (referer != null)
                request.Referer = referer;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return new Answer
                {
                    Status = (int)response.StatusCode,
                    Body = reader.ReadToEnd(),
                    AllowOrigin = response.Headers["Access-Control-Allow-Origin"]
                };
        }

        [Fact]
        public void Version_AnswersTheInstalledVersionOfTheServicesUpgradeCode()
        {
            var world = TestWorld.Create();
            // Each line holds an upgrade code, a product code and a version. Only the second
            // line's version is expected back.
            File.WriteAllText(Path.Combine(world, "installed-products.txt"),
                "{00000000-0000-0000-0000-000000000001} {0A000000-0000-0000-0000-000000000001} 1.0\n" +
                "{d42070c3-43cb-4e2b-9b96-2f8d84a6c8a8} {0B000000-0000-0000-0000-000000000002} 4.2.0.17\n");
            Environment.SetEnvironmentVariable("STANDIN_DATA", world);

            var answer = Get(_service.BaseUrl + "/version", Allowed);

            Assert.Equal(200, answer.Status);
            Assert.Equal("4.2.0.17", (string)answer.Json["Result"]["Version"]);
            Assert.Equal(100, (int)answer.Json["Progress"]);
        }

        [Fact]
        public void Gate_ServesOnlyTheAllowedDomainAndItsSubdomains()
        {
            var url = _service.BaseUrl + "/version";

            // A null origin means the Origin header is not sent at all.
            foreach (var origin in new[] { null, "/relative", "not a uri" })
            {
                var malformed = Get(url, origin);
                Assert.Equal(403, malformed.Status);
                Assert.Equal("malformed_origin", (string)malformed.Json["Message"]);
            }

            // Look-alikes: the allowed name as the tail of another name with no dot, and as a
            // subdomain of a foreign host.
            foreach (var origin in new[] { "https://example.com", "https://evilhp.com", "https://hp.com.example.com" })
            {
                var other = Get(url, origin);
                Assert.Equal(403, other.Status);
                Assert.Equal("origin_not_hp", (string)other.Json["Message"]);
                // A refused request gets no Access-Control-Allow-Origin header.
                Assert.Null(other.AllowOrigin);
            }

            foreach (var origin in new[] { "https://hp.com", "https://WWW.HP.COM", Allowed })
            {
                var served = Get(url, origin);
                Assert.Equal(200, served.Status);
                // The origin is echoed exactly as sent, upper case included.
                Assert.Equal(origin, served.AllowOrigin);
            }
        }

        [Fact]
        public void Jsonp_ChecksTheRefererAndWrapsTheBodyInTheCallback()
        {
            var url = _service.BaseUrl + "/version?callback=";

            // No Origin header is sent; the Referer alone comes from the allowed domain.
            var wrapped = Get(url + "cb_1", null, "https://www.hp.com/page");
            Assert.Equal(200, wrapped.Status);
            Assert.StartsWith("cb_1({", wrapped.Body);
            Assert.EndsWith("});", wrapped.Body);

            // An allowed Origin doesn't help when the Referer is foreign. The refusal still
            // arrives with 200, inside the body.
            var refused = Get(url + "cb_1", Allowed, "https://example.com/page");
            Assert.Equal(200, refused.Status);
            Assert.Contains("\"Message\":\"origin_not_hp\"", refused.Body);

            // A callback holding parentheses is refused with 400 instead of being wrapped.
            var invalid = Get(url + "alert(1)", null, "https://www.hp.com/page");
            Assert.Equal(400, invalid.Status);
            Assert.Equal("invalid_jsonp_callback", (string)invalid.Json["Message"]);
        }

        [Fact]
        public void Routing_AnswersNotFoundForMissingControllersAndActions()
        {
            var cases = new Dictionary<string, string>
            {
                { "/", "controller_not_provided" },
                { "/nosuch", "controller_not_found" },
                { "/favicon.ico", "controller_not_found" },
                { "/version/nosuch", "action_not_found" },
            };
            foreach (var route in cases)
            {
                var answer = Get(_service.BaseUrl + route.Key, Allowed);
                Assert.Equal(404, answer.Status);
                Assert.Equal(route.Value, (string)answer.Json["Message"]);
                // Routing failures report progress -1.
                Assert.Equal(-1, (int)answer.Json["Progress"]);
            }

            // Controller and action names match regardless of case. A random product oid gives a
            // key with no scan, reported as -2.
            var results = Get(_service.BaseUrl + "/Aclm/RESULTS?ProductOid=" + Guid.NewGuid().GetHashCode(), Allowed);
            Assert.Equal(200, results.Status);
            Assert.Equal(-2, (int)results.Json["Progress"]);
        }

        private static void Compile(string file, string source)
        {
            // The compiled controllers reference only System and the service assembly that defines
            // IController.
            var parameters = new CompilerParameters(new[] { "System.dll", typeof(IController).Assembly.Location }, file);
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // Compiler errors become the assertion's message.
            Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Errors.Cast<CompilerError>()));
        }

        private static string ControllerSource(string name, string answer)
        {
            // The route is the class name before Controller, so HelloController answers /hello.
            return "public class " + name + "Controller : SolutionsFrameworkService.Controllers.IController {" +
                   " public object DefaultAction() { return \"" + answer + "\"; }" +
                   " public System.Net.HttpListenerRequest Request { get; set; } }";
        }

        [Fact]
        public void Plugins_AreRoutedFirst_UnlessExcludedOrWithoutAController()
        {
            // Plug-ins are looked for in a plugins folder beside the service assembly.
            var serviceFolder = Path.GetDirectoryName(typeof(IController).Assembly.Location);
            var plugins = Path.Combine(serviceFolder, "plugins");
            Directory.CreateDirectory(plugins);
            try
            {
                // One assembly with two controllers, one of them named like a built-in controller.
                Compile(Path.Combine(plugins, "Plugin.dll"),
                    "namespace Plug { " + ControllerSource("Version", "plug-in version") + ControllerSource("Hello", "hello") + " }");
                // An assembly with this file name is excluded even though it holds a controller.
                Compile(Path.Combine(plugins, "log4net.dll"), ControllerSource("Excluded", "excluded"));
                Compile(Path.Combine(plugins, "Plain.dll"), "public class Plain { }");

                var load = typeof(SsfWebserver).GetMethod("LoadControllerPlugins", BindingFlags.NonPublic | BindingFlags.Static);
                var loaded = ((IEnumerable<Assembly>)load.Invoke(null, null)).Select(a => a.Location).ToList();
                Assert.Contains(Path.Combine(plugins, "Plugin.dll"), loaded);
                Assert.DoesNotContain(Path.Combine(plugins, "log4net.dll"), loaded);
                Assert.DoesNotContain(Path.Combine(plugins, "Plain.dll"), loaded);
                // The service's own assembly is not counted as a plug-in.
                Assert.DoesNotContain(typeof(IController).Assembly.Location, loaded);

                var port = WebStandIn.FreePort();
                // This server is created only after the plug-ins exist, so it can pick them up;
                // the shared fixture's server doesn't see them.
                var server = new SsfWebserver(port);
                server.Start();
                try
                {
                    var url = "http://localhost:" + port + "/";
                    Assert.Equal("hello", (string)Get(url + "hello", Allowed).Json["Result"]);
                    // The plug-in's Version controller is routed ahead of the built-in one.
                    Assert.Equal("plug-in version", (string)Get(url + "version", Allowed).Json["Result"]);
                    Assert.Equal("controller_not_found", (string)Get(url + "excluded", Allowed).Json["Message"]);
                }
                finally
                {
                    server.Stop();
                }
            }
            finally
            {
                // Removing the folder keeps the plug-ins from reaching servers in other tests.
                Directory.Delete(plugins, true);
            }
        }
    }

    public class ControllerTests
    {
        private static ISoftwareController Create(string route, string query)
        {
            return (ISoftwareController)new ReflectionRouter(new[] { typeof(IController).Assembly })
                .GetController(route, query, null);
        }

        [Fact]
        public void Params_AreReadFromTheQueryString_ArraysSplitOnCommas()
        {
            var aclm = Create("aclm", "?ProductOid=42&Lc=en&Cc=us&Env=pro&Xml=true");
            // The key is the controller's full type name followed by ProductOid, Lc, Cc and Env.
            // Xml plays no part in it.
            Assert.Equal(typeof(AclmController).FullName + ".42.en.us.pro", aclm.Key);

            var missing = Create("aclm", "?Lc=en");
            // A missing oid becomes 0, and missing strings become empty.
            Assert.EndsWith(".0.en..", missing.Key);

            var detection = Create("productdetection", "?USB=true&SNMP=True&WSD=false");
            // Booleans appear as 1 or 0, and True is read like true.
            Assert.EndsWith(".1.0.0.1.0.0.0", detection.Key);

            var instance = HttpUtility.UrlEncode("http://h/?productNumber=P1&lc=en&other=x");
            var melviza = Create("melvizaclient", "?Services=SFS,Compressor,cqs&ProductInstances=" + instance);
            // Service names are lower-cased and joined in sorted order, and Compressor does not
            // appear. The instance's query keeps only lc and productNumber, lower-cased, sorted
            // and run together, so other is dropped.
            Assert.EndsWith("cqssfs-http://h/?lcenproductnumberp1", melviza.Key);
        }

        [Fact]
        public void Results_ClosesAScanWhoseLastUpdateIsTooOld()
        {
            var aclm = Create("aclm", "?ProductOid=" + Guid.NewGuid().GetHashCode() + "&Lc=en&Cc=us&Env=x");
            // A key that was never scanned reports -2.
            Assert.Equal(-2, aclm.Results().Progress);

            ResultCache.Instance.Add(aclm.Key, new ScanResult { Progress = 50, ResultDate = DateTime.UtcNow.AddMinutes(-2), Result = "running" }, DateTime.UtcNow);
            // An unfinished entry updated two minutes ago is still returned as it is.
            Assert.Equal(50, aclm.Results().Progress);

            ResultCache.Instance.Add(aclm.Key, new ScanResult { Progress = 50, ResultDate = DateTime.UtcNow.AddMinutes(-4), Result = "running" }, DateTime.UtcNow);
            var closed = aclm.Results();
            // An unfinished entry four minutes old is closed at 100 with a crash message.
            Assert.Equal(100, closed.Progress);
            Assert.Contains("scan crashed", closed.Result.ToString());

            ResultCache.Instance.Add(aclm.Key, new ScanResult { Progress = 100, ResultDate = DateTime.UtcNow.AddHours(-1), Result = "done" }, DateTime.UtcNow);
            // A finished entry is kept however old it is.
            Assert.Equal("done", aclm.Results().Result);
        }
    }
}
