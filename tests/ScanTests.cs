using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Web;
using Code;
using Microsoft.CSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolutionsFrameworkService;
using SolutionsFrameworkService.Controllers;
using SolutionsFrameworkService.Models;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The service's scans in an application domain of their own, whose settings point the web
    /// services at the given URL. Scan answers the final ScanResult as the service's JSON.
    /// </summary>
    public sealed class ServiceDomain : MarshalByRefObject, IDisposable
    {
        private readonly AppDomain _domain;
        /// <summary>
        /// Proxy to the instance created inside the new domain. Because the class derives from
        /// MarshalByRefObject, calls on it run in that domain with its settings.
        /// </summary>
        private readonly ServiceDomain _remote;
        /// <summary>
        /// Path of the compiled host program; Dispose deletes it together with its configuration
        /// file.
        /// </summary>
        private readonly string _host;

        /// <summary>
        /// CreateInstanceAndUnwrap builds the remote instance through this constructor. That
        /// instance only serves ScanHere, so its fields stay unset.
        /// </summary>
        public ServiceDomain()
        {
        }

        public ServiceDomain(Uri webServices)
        {
            // Under Mono, once System.Web is loaded a domain reads its settings from the configuration
            // of its entry program in its base folder (none here), so the domain first runs an empty
            // program there whose configuration holds the URLs.
            _host = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host-" + Guid.NewGuid().ToString("N") + ".exe");
            // A new file name for each instance keeps two service domains from writing the same
            // host program or configuration.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = _host, GenerateExecutable = true }, "class Host { static void Main() { } }");
            Assert.False(compiled.Errors.HasErrors);
            File.WriteAllText(_host + ".config", "<configuration><appSettings>" + string.Concat(
                new[] { "ProductIdentificationServiceBaseUri", "SoftwareLookupServiceBaseUri", "FenreLiaEnvironmentUri", "HarvesterTemplateServiceBaseUri" }
                    .Select(key => "<add key='" + key + "' value='" + webServices + "' />")) + "</appSettings></configuration>");
            _domain = AppDomain.CreateDomain("service", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = _host + ".config" });
            _domain.ExecuteAssembly(_host);
            // Loads this test assembly into the new domain and returns a proxy to a ServiceDomain
            // living there.
            _remote = (ServiceDomain)_domain.CreateInstanceAndUnwrap(GetType().Assembly.FullName, GetType().FullName);
        }

        public JObject Scan(string route, string query)
        {
            // The result crosses back from the other domain as a JSON string and is parsed here,
            // in the calling domain.
            return JObject.Parse(_remote.ScanHere(route, query));
        }

        public string ScanHere(string route, string query)
        {
            // Runs inside the service domain, so the scan reads that domain's URL settings.
            return JsonConvert.SerializeObject(ScanTests.Scan(route, query));
        }

        public void Dispose()
        {
            // The domain is unloaded before the host program is deleted, so the files are deleted
            // only after it is gone.
            AppDomain.Unload(_domain);
            File.Delete(_host);
            File.Delete(_host + ".config");
        }
    }

    /// <summary>
    /// The scans as a page runs them: the router makes the controller from the query string, run
    /// starts it and results is polled until 100.
    /// </summary>
    [Collection("STANDIN_DATA")]
    public class ScanTests
    {
        /// <summary>
        /// Three devices, one per detection method, with serials S1 to S3. The SNMP device has no
        /// model number and the USB device no IP address, which the identification tests rely on.
        /// </summary>
        private const string Devices = "<devices>" +
            "<device method='USB' modelName='Laser 400' modelNumber='A1' serialNumber='S1' ipAddress='' />" +
            "<device method='SNMP' modelName='Ink 90' modelNumber='' serialNumber='S2' ipAddress='127.0.0.1' />" +
            "<device method='WSD' modelName='Desk 10' modelNumber='C3' serialNumber='S3' ipAddress='127.0.0.1' /></devices>";

        /// <summary>
        /// Every call makes a new controller. The router reads its parameters from the query
        /// string, and the request argument is null.
        /// </summary>
        internal static ISoftwareController Create(string route, string query)
        {
            return (ISoftwareController)new ReflectionRouter(new[] { typeof(IController).Assembly })
                .GetController(route, query, null);
        }

        internal static ScanResult Scan(string route, string query)
        {
            Create(route, query).Run();
            // After 60 seconds the loop returns whatever result it polled last, so a stuck scan
            // fails on the test's assertions instead of hanging.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            ScanResult result;
            while ((result = Create(route, query).Results()).Progress != 100 && DateTime.UtcNow < deadline)
                Thread.Sleep(50);
            return result;
        }

        internal static string World(string file, string text)
        {
            // Each call starts a new folder, so files from earlier tests don't leak in. The
            // environment variable is process-wide, which is why the test classes share one xUnit
            // collection and don't run in parallel.
            var world = TestWorld.Create();
            File.WriteAllText(Path.Combine(world, file), text);
            Environment.SetEnvironmentVariable("STANDIN_DATA", world);
            return world;
        }

        private static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the invoked method's own exception, so Assert.Throws sees, for example,
                // the ArgumentException from CompareVersion rather than the reflection wrapper.
                throw e.InnerException;
            }
        }

        [Fact]
        public void ProductDetection_FindsTheDevicesOfTheSwitchesOn_AndEndsWithTheDetectionError()
        {
            World("devices.xml", Devices);

            // WSD is off, so S3 is dropped and the remaining devices keep their file order.
            var found = (List<DeviceResult>)Scan("productdetection", "?USB=true&SNMP=true&WSD=false").Result;
            Assert.Equal(new[] { "S1", "S2" }, found.Select(d => d.SerialNumber));
            Assert.Equal(new[] { (int)DetectionMethod.USB, (int)DetectionMethod.SNMP }, found.Select(d => d.DetectMethod));

            // An unclosed root makes the device file unreadable, and the finished scan carries the
            // error as its result.
            World("devices.xml", "<devices>");
            var error = (Exception)Scan("productdetection", "?USB=true&SNMP=true&WSD=false").Result;
            Assert.Equal("device_detection_error_2", error.Message);
        }

        [Fact]
        public void Aclm_AnswersTheProductsIssues_OrTheRawXml_OrTheXmlsErrorValue()
        {
            World("issues.xml", "<issues><issue productOid='7' id='1' title='Jam' /><issue productOid='8' id='2' />" +
                                "<issue productOid='7' id='3' title='Spooler' /></issues>");
            const string query = "?ProductOid=7&Lc=en&Cc=us&Env=pro";

            // Only issues with productOid 7 are kept, in file order: ids 1 and 3.
            var issues = (List<ISSUE>)Scan("aclm", query).Result;
            Assert.Equal(new[] { "Jam", "Spooler" }, issues.Select(i => i.Title));

            var xml = (string)Scan("aclm", query + "&Xml=true").Result;
            // With Xml=true the result is the raw XML, and its count of 2 matches the two issues
            // for product 7.
            Assert.Contains("<Detected>2</Detected>", xml);

            World("issues.xml", "<issues>");
            // An unclosed issues file ends in the empty-XML error, not the parse error.
            Assert.Equal("aclm_xml_empty", ((Exception)Scan("aclm", query).Result).Message);

            var aclm = Create("aclm", query);
            // The parse error is reached by handing AclmDetectionComplete a truncated document
            // directly and then reading the result it stored.
            Call(aclm, "AclmDetectionComplete", "<ISSUERESULT>");
            Assert.Equal("aclm_xml_parse_error", ((Exception)aclm.Results().Result).Message);
        }

        [Fact]
        public void Identification_PairsEachDeviceWithTheProductTheServiceIdentifies()
        {
            var world = World("devices.xml", Devices);
            File.WriteAllText(Path.Combine(world, "products.json"),
                "[{'ProductNumber':'A1','ProductName':'Laser 400','ProductSeriesOid':11},{'ProductNumber':'B2','ProductName':'Ink 90'}]".Replace('\'', '"'));
            using (var web = new WebStandIn(world))
            using (var service = new ServiceDomain(web.HttpUri))
                foreach (var query in new[] { "", "&IdentifyAsDetected=true" })
                {
                    // The expected pairs are the same with and without IdentifyAsDetected.
                    var results = service.Scan("identification", "?USB=true&SNMP=true&WSD=true&Lc=en&Cc=us" + query)["Result"];
                    Assert.Equal(new[] { "S1", "S2", "S3" }, results.Select(r => (string)r["DeviceDetection"]["SerialNumber"]));
                    // S1 matches A1 by product number. S2 has no model number and matches B2 by
                    // its name. Neither C3 nor S3's name appears in products.json, so S3 stays
                    // unidentified.
                    Assert.Equal(new[] { "A1", "B2", null }, results.Select(r => (string)r["ProductIdentification"]["ProductNumber"]));
                    Assert.Equal(new[] { IdentificationMethod.PRODUCT_NUMBER, IdentificationMethod.PRODUCT_NAME, IdentificationMethod.UNIDENTIFIED }
                        .Select(m => (int)m), results.Select(r => (int)r["ProductIdentification"]["IdMethod"]));
                    // Only A1's entry carries a series oid, and it is copied into the
                    // identification.
                    Assert.Equal(11, (int)results[0]["ProductIdentification"]["ProductSeriesOid"]);
                }
        }

        [Fact]
        public void Pit_ListsTheProductsSoftwareWithItsInstalledState()
        {
            // Only the three win10 entries for P1 are expected back; the mac entry is left out.
            var world = World("software.json", ("[{'productNumber':'P1','os':'win10','software':{'UpgradeCode':'{U1}','FriendlyName':'Driver','Type':'Driver','Version':'1.1'}}," +
                "{'productNumber':'P1','os':'win10','software':{'UpgradeCode':'{U2}','FriendlyName':'App','Type':'Application','Version':'2.0'}}," +
                "{'productNumber':'P1','os':'win10','software':{'UpgradeCode':'{U3}','FriendlyName':'Scan','Type':'Application','Version':'3.0'}}," +
                "{'productNumber':'P1','os':'mac','software':{'UpgradeCode':'{U4}','FriendlyName':'Mac','Type':'Application','Version':'1.0'}}]").Replace('\'', '"'));
            File.WriteAllText(Path.Combine(world, "fusion.xml"), "<instances><instance upgradeCode='{U1}' friendlyName='Driver' type='driver' version='1.0' />" +
                                                                 "<instance upgradeCode='{U2}' friendlyName='App' type='Driver' version='1.5' /></instances>");
            File.WriteAllText(Path.Combine(world, "installed-products.txt"), "{U1} {P-U1} 1.1\n{U2} {P-U2} 2.0\n");
            using (var web = new WebStandIn(world))
            using (var service = new ServiceDomain(web.HttpUri))
            {
                var software = service.Scan("pit", "?ProductNumber=P1&OS=win10&LC=en&CC=us&Client=ssf")["Result"];
                Assert.Equal(new[] { "Driver", "App", "Scan" }, software.Select(s => (string)s["FriendlyName"]));
                // Driver has 1.0 installed against a listed 1.1, so it is out of date. App has 2.0
                // against 2.0, so it is current. Scan's upgrade code appears in neither file, so
                // it is not installed.
                Assert.Equal(new[] { "out of date", "current", "not installed" }, software.Select(s => (string)s["Status"]));
                // Driver's old version 1.0 is the one in fusion.xml. App's 2.0 is the one in
                // installed-products.txt rather than fusion's 1.5.
                Assert.Equal(new[] { "1.0", "2.0", "" }, software.Select(s => (string)s["OldVersion"]));
            }
        }

        [Fact]
        public void MelvizaClient_FindsTheSolutionDocumentsOfTheProductInstance()
        {
            // Only doc-1 has both the product line and the alert code the device reports, so it is
            // the only solution expected.
            var world = World("documents.json", "[{'Id':'doc-1','Signature':{'Properties':{'alertCode':'65601','productLine':'SP'}}},{'Id':'doc-2','Signature':{'Properties':{'alertCode':'1'}}}]".Replace('\'', '"'));
            Directory.CreateDirectory(Path.Combine(world, "templates"));
            // The template tells the SFS builder to read ProductStatusDyn.xml from the ledm source
            // and take alertCode from the //AlertCode node.
            File.WriteAllText(Path.Combine(world, "templates", "SP.json"), ("{'ProductLine':'SP','Builders':[{'Service':'sfs','Files':[{'FileName':'/DevMgmt/ProductStatusDyn.xml'," +
                "'Source':'ledm','MatchType':'xpath','Matches':{'Matches':[{'Name':'alertCode','MatchExpression':'//AlertCode'}]}}]}]}").Replace('\'', '"'));
            var device = Path.Combine(world, "ledm", "printer9", "DevMgmt");
            Directory.CreateDirectory(device);
            File.WriteAllText(Path.Combine(device, "ProductStatusDyn.xml"), "<Status><AlertCode>65601</AlertCode></Status>");
            using (var web = new WebStandIn(world))
            using (var service = new ServiceDomain(web.HttpUri))
            {
                // The instance is URL-encoded because it carries its own query string inside the
                // scan's query.
                var instance = HttpUtility.UrlEncode("http://printer9/?productLine=SP&lc=en&cc=us");
                var result = service.Scan("melvizaclient", "?Services=SFS&ProductInstances=" + instance)["Result"];

                Assert.Equal("CompleteSuccess", (string)result["Status"]);
                // The product instance comes back lower-cased, including its query values.
                Assert.Equal("http://printer9/?productline=sp&lc=en&cc=us", (string)result["JsonResult"]["ProductInstance"]);
                Assert.Equal("doc-1", (string)result["JsonResult"]["Solutions"]["Sfs"].Single()["Id"]);
            }
        }

        [Fact]
        public void Identification_GivesTheBareDevicesWithTheErrorWhenTheServiceFails()
        {
            World("devices.xml", Devices);
            // Nothing listens on a fresh free port, so every identification call fails.
            using (var service = new ServiceDomain(new Uri("http://127.0.0.1:" + WebStandIn.FreePort())))
            {
                // WSD is not in the query, so only the USB and SNMP devices appear.
                var results = service.Scan("identification", "?USB=true&SNMP=true&Lc=en&Cc=us")["Result"];
                Assert.Equal(new[] { "S1", "S2" }, results.Select(r => (string)r["DeviceDetection"]["SerialNumber"]));
                Assert.All(results, r => Assert.Equal(JTokenType.Null, r["ProductIdentification"].Type));
                Assert.All(results, r => Assert.Contains("service not available", (string)r["ErrorMessage"]));
            }
        }

        [Fact]
        public void Progress_IsCappedAt98UntilTheScanCompletes()
        {
            // A random product oid gives a key with no cached scan from other tests.
            var aclm = (AclmController)Create("aclm", "?ProductOid=" + Guid.NewGuid().GetHashCode());
            // A progress report of 100 during the scan shows as 98. Only the scan's completion
            // reaches 100.
            aclm.AclmDetectionProgress(100);
            Assert.Equal(98, aclm.Results().Progress);

            var detection = Create("productdetection", "?SLP=true&HTTP=true");
            Call(detection, "DeviceDetectionProgress", 100, null);
            Assert.Equal(98, detection.Results().Progress);
        }

        [Fact]
        public void Run_LeavesAScanInProgressRunning_UnlessForced()
        {
            World("issues.xml", "<issues><issue productOid='9' id='1' title='Jam' /></issues>");
            // Random values make keys that no earlier scan has used.
            var aclmQuery = "?ProductOid=9&Lc=" + Guid.NewGuid().ToString("N");
            var pitQuery = "?ProductNumber=" + Guid.NewGuid().ToString("N");
            foreach (var query in new[] { "aclm" + aclmQuery, "pit" + pitQuery })
            {
                var parts = query.Split('?');
                // A current ResultDate keeps the entry from being treated as stale;
                // ControllerTests shows a four-minute-old entry being closed.
                var running = new ScanResult { Progress = 50, ResultDate = DateTime.UtcNow, Result = "running" };
                ResultCache.Instance.Add(Create(parts[0], "?" + parts[1]).Key, running, DateTime.UtcNow);

                Create(parts[0], "?" + parts[1]).Run();
                // Getting back the very same instance shows Run neither restarted the scan nor
                // replaced the entry.
                Assert.Same(running, Create(parts[0], "?" + parts[1]).Results());
            }

            Create("pit", pitQuery + "&Force=true").Run();
            // Right after a forced pit Run, the unforced query still reads the running entry.
            Assert.Equal("running", Create("pit", pitQuery).Results().Result);

            // The forced aclm scan is polled to its end, and its result is the one issue for
            // product 9.
            var forced = Scan("aclm", aclmQuery + "&Force=true");
            Assert.Equal("Jam", ((List<ISSUE>)forced.Result).Single().Title);
        }

        [Fact]
        public void Identification_ScansOnlyIdentifiableDevicesNotYetIdentified()
        {
            var identification = Create("identification", "?USB=true");
            var identified = new DeviceResult { IpAddress = "127.0.0.1", SerialNumber = "S1", ModelNumber = "A1", ModelName = "Laser 400" };
            // Seeds the controller's private list of identified devices with one device, through
            // reflection.
            var list = (List<IdentificationResult>)identification.GetType()
                .GetField("_identifiedDevices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(identification);
            list.Add(new IdentificationResult { DeviceDetection = identified });

            Func<DeviceResult, bool> shouldBeScanned = d => (bool)Call(identification, "ShouldBeScanned", d);
            // Same serial, IP and model as the seeded device, so it is skipped.
            Assert.False(shouldBeScanned(new DeviceResult { IpAddress = "127.0.0.1", SerialNumber = "S1", ModelNumber = "A1", ModelName = "Laser 400" }));
            // Only the serial differs, so it is a new device and gets scanned.
            Assert.True(shouldBeScanned(new DeviceResult { IpAddress = "127.0.0.1", SerialNumber = "S2", ModelNumber = "A1", ModelName = "Laser 400" }));
            Assert.True(shouldBeScanned(new DeviceResult { ModelName = "Laser 400" }));
            // Without a model name or number the device is not scanned, even with a serial and an
            // IP.
            Assert.False(shouldBeScanned(new DeviceResult { SerialNumber = "S3", IpAddress = "127.0.0.1" }));
        }

        [Fact]
        public void Pit_ComparesTheInstalledVersionWithTheListedOne()
        {
            var pit = Create("pit", "?ProductNumber=A1");
            Func<string, string, string> compare = (installed, listed) => (string)Call(pit, "CompareVersion", installed, listed);

            // Version parts compare as numbers, so 1.2 is older than 1.10 and the result is out of
            // date.
            Assert.Equal("out of date", compare("1.2", "1.10"));
            Assert.Equal("current", compare("1.3.0", "1.3.0"));
            // An installed version newer than the listed one gives an empty status.
            Assert.Equal("", compare("2.0", "1.9"));
            Assert.Equal("not installed", compare("", "1.3"));
            // A listed version that isn't numeric throws, and Call passes the ArgumentException
            // through.
            Assert.Throws<ArgumentException>(() => compare("1.2", "latest"));
        }

        [Fact]
        public void MelvizaClient_ReportsATimeoutWhenTheLookupOutlastsIt_AndKeepsTheResultOfEachInstance()
        {
            // A web service that answers "no template" only after the scan's one-second timeout.
            var listener = new HttpListener();
            var url = "http://localhost:" + WebStandIn.FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // Accept loop on a background thread. Its unfinished work can't keep the test process
            // alive after the test ends.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Each request is answered on its own thread, so slow answers don't queue
                    // behind each other.
                    new Thread(() =>
                    {
                        // Three seconds is well past the scan's one-second timeout.
                        Thread.Sleep(3000);
                        using (var writer = new StreamWriter(context.Response.OutputStream))
                            writer.Write("null");
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            try
            {
                using (var service = new ServiceDomain(new Uri(url)))
                {
                    Func<IEnumerable<string>, Dictionary<string, string>> statuses = instances =>
                    {
                        var scan = service.Scan("melvizaclient", "?Services=SFS&Timeout=1&ProductInstances=" + string.Join(",", instances.Select(HttpUtility.UrlEncode)));
                        Assert.Equal(100, (int)scan["Progress"]);
                        return scan["Result"].ToDictionary(r => (string)r["JsonResult"]["ProductInstance"], r => (string)r["Status"]);
                    };
                    // A random product number gives these instances keys that no other scan has
                    // used.
                    var run = Guid.NewGuid().ToString("N");
                    // Instances without a scheme end at once with an error; 65, one more than a wait takes.
                    var invalid = Enumerable.Range(0, 65).Select(i => "nowhere" + i + "/?productnumber=" + run).ToList();
                    var all = statuses(invalid);
                    // All 65 instances come back, each under its own product instance.
                    Assert.Equal(invalid.OrderBy(i => i), all.Keys.OrderBy(i => i));
                    Assert.All(all.Values, status => Assert.Equal("Error", status));

                    // This instance has a scheme, so it reaches the slow web server and waits on
                    // it.
                    var slow = "http://h/?productnumber=" + run + "&productline=sp";
                    Assert.Equal("Timeout", (string)service.Scan("melvizaclient", "?Services=SFS&Timeout=1&ProductInstances=" + HttpUtility.UrlEncode(slow))["Result"]["Status"]);
                    // In a mixed scan each instance keeps its own outcome: the invalid one errors
                    // and the slow one times out.
                    var timed = statuses(new[] { invalid[0], slow });
                    Assert.Equal("Error", timed[invalid[0]]);
                    Assert.Equal("Timeout", timed[slow]);
                }
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
