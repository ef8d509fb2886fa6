/*
 * Tests for the FenreLia controller, which finds solution documents for a product instance.
 * SolutionsWorld writes product pages, one harvester template per product line, and JSON answers
 * into a temp folder that WebStandIn serves. Each test builds a controller over it with a list of
 * service names. The tests expect the controller to fetch the line's template, harvest and parse
 * the product's files, and run a builder per requested service, keyed by service name. Synchronous
 * calls return that dictionary, while asynchronous calls raise progress and completion events,
 * which RunAsync collects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using VellaTia.Builders;
using VellaTia.Builders.ServiceClient;
using VellaTia.Common;
using VellaTia.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A world for the web stand-in and a product folder: product line XX has the four builders,
    /// YY only sfs with a record count of 1, ZZ a service without a builder before sfs.
    /// </summary>
    public sealed class SolutionsWorld : IDisposable
    {
        public SolutionsWorld()
        {
            // TestWorld gives a new temp folder, which is shared by every test in the class.
            Folder = TestWorld.Create();
            var product = Path.Combine(Folder, "product", "DevMgmt");
            Directory.CreateDirectory(product);
            // Two alert codes: 65536 matches d1, while 1234 matches d2 only on line XX and d3 only
            // on line ZZ.
            File.WriteAllText(Path.Combine(product, "ProductStatusDyn.xml"), "<Status><Code>65536</Code><Code>1234</Code></Status>");
            File.WriteAllText(Path.Combine(product, "ConsumableConfigDyn.xml"), "<Consumables><Label>CZ101</Label><Label>CZ102</Label></Consumables>");
            File.WriteAllText(Path.Combine(product, "ProductConfigDyn.xml"), "<Config><ProductNumber>PN1</ProductNumber><SerialNumber>SN1</SerialNumber></Config>");
            // A file URI to the product folder, with the product line, language and country in the
            // query; tests replace XX with YY, ZZ or QQ to pick another template.
            Instance = "file://" + Path.Combine(Folder, "product") + "/?productLine=XX&lc=en&cc=us";

            Directory.CreateDirectory(Path.Combine(Folder, "templates"));
            // Each builder names one device file and XPath matches given as name and expression
            // pairs; OCV and Compressor also match a whole file by a name ending in .xml.
            Write("templates/XX.json", new HarvesterTemplate
            {
                ProductLine = "XX",
                Builders =
                {
                    Builder("sfs", "/DevMgmt/ProductStatusDyn.xml", "alertCode", "//Code"),
                    Builder("CQS", "/DevMgmt/ConsumableConfigDyn.xml", "pen", "//Label"),
                    Builder("OCV", "/DevMgmt/ConsumableConfigDyn.xml", "ConsumableConfigDyn.xml", "/*"),
                    Builder("Compressor", "/DevMgmt/ProductConfigDyn.xml", "productNumber", "//ProductNumber",
                        "serialNumber", "//SerialNumber", "ProductConfigDyn.xml", "/*")
                }
            });
            // RecordCount 1 limits sfs to the first parsed code, 65536, so only d1 comes back.
            Write("templates/YY.json", new HarvesterTemplate
            {
                ProductLine = "YY",
                RecordCount = 1,
                Builders = { Builder("sfs", "/DevMgmt/ProductStatusDyn.xml", "alertCode", "//Code") }
            });
            // Extra comes first and has no builder; the test expects it skipped while sfs still
            // runs.
            Write("templates/ZZ.json", new HarvesterTemplate
            {
                ProductLine = "ZZ",
                Builders = { Builder("Extra", "/DevMgmt/ProductStatusDyn.xml", "alertCode", "//Code"), Builder("sfs", "/DevMgmt/ProductStatusDyn.xml", "alertCode", "//Code") }
            });
            // d2's key is "alertcode" in lower case and is still expected to match the parsed
            // alertCode, so keys compare without regard to case.
            Write("documents.json", new[]
            {
                Document("d1", "alertCode", "65536"),
                Document("d2", "alertcode", "1234", "productLine", "XX"),
                Document("d3", "alertCode", "1234", "productLine", "ZZ")
            });
            // Offers are matched on query values: CZ101 together with country and client, CZ999
            // which is never parsed, and "CZ 1&2", which must be URL-escaped to match.
            Write("offers.json", new object[]
            {
                new { match = new { pen = "CZ101", cc = "US", client = "MELVIZA" }, offer = new CQSResult { offerIdField = 7, nameField = "Black ink" } },
                new { match = new { pen = "CZ999" }, offer = new CQSResult { offerIdField = 8, nameField = "Other ink" } },
                new { match = new { pen = "CZ 1&2" }, offer = new CQSResult { offerIdField = 9, nameField = "Twin ink" } }
            });
            // A documents service under /null that answers a JSON null.
            Directory.CreateDirectory(Path.Combine(Folder, "downloads", "null", "solutions"));
            File.WriteAllText(Path.Combine(Folder, "downloads", "null", "solutions", "documentList"), "null");
            // CZ101 is among the product's labels; CZ103 is not, so no cyan result is expected.
            Write("supplies.json", new[]
            {
                new { id = "CZ101", color = "Black", result = "Genuine", description = "Original black" },
                new { id = "CZ103", color = "Cyan", result = "Genuine", description = "Original cyan" }
            });
            // The server starts last, after every file it serves has been written.
            StandIn = new WebStandIn(Folder);
        }

        public string Folder { get; private set; }

        public string Instance { get; private set; }

        public WebStandIn StandIn { get; private set; }

        /// <summary>
        /// The controller and its template service both use the plain HTTP address; service names
        /// may be in any case, and results come back under keys such as "Sfs".
        /// </summary>
        public FenreLia Controller(params string[] services)
        {
            return new FenreLia(StandIn.HttpUri, services, new HarvesterTemplateService(StandIn.HttpUri));
        }

        /// <summary>
        /// Only the server is released; the temp folder stays.
        /// </summary>
        public void Dispose()
        {
            StandIn.Dispose();
        }

        private void Write(string name, object value)
        {
            File.WriteAllText(Path.Combine(Folder, name), JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// namesAndExpressions must hold name and XPath pairs; each pair becomes one match under a
        /// single ledm xpath file.
        /// </summary>
        private static HarvesterTemplateBuilder Builder(string service, string file, params string[] namesAndExpressions)
        {
            var matches = new MatchData();
            for (var i = 0; i < namesAndExpressions.Length; i += 2)
                matches.Matches.Add(new MatchData { Name = namesAndExpressions[i], MatchExpression = namesAndExpressions[i + 1] });
            return new HarvesterTemplateBuilder
            {
                Service = service,
                Files = new List<TemplateFile> { new TemplateFile { FileName = file, Source = "ledm", MatchType = "xpath", Matches = matches } }
            };
        }

        /// <summary>
        /// properties holds key and value pairs; a repeated key keeps its last value.
        /// </summary>
        private static SolutionDocument Document(string id, params string[] properties)
        {
            var pairs = new Dictionary<string, string>();
            for (var i = 0; i < properties.Length; i += 2)
                pairs[properties[i]] = properties[i + 1];
            return new SolutionDocument { Id = id, Title = "Doc " + id, Signature = new Signature { Properties = pairs } };
        }
    }

    /// <summary>
    /// One SolutionsWorld serves all the tests in this class, so no test may change its files.
    /// </summary>
    public class FindSolutionDocumentsTests : IClassFixture<SolutionsWorld>
    {
        private readonly SolutionsWorld _world;

        public FindSolutionDocumentsTests(SolutionsWorld world)
        {
            _world = world;
        }

        /// <summary>
        /// Subscribes before starting, waits up to 30 s for completion, then up to a further 100 ×
        /// 50 ms for a progress event of 98 or more, unless the run ended with an error.
        /// </summary>
        private static Run RunAsync(FenreLia controller, string instance)
        {
            var run = new Run();
            // Progress handlers can run on pool threads, so adding is done under the list's lock.
            controller.FindSolutionDocumentsProgressChanged += (s, e) => { lock (run.Progress) run.Progress.Add(e); };
            controller.FindSolutionDocumentsCompleted += (s, e) => { run.Completed = e; run.Done.Set(); };
            controller.FindSolutionDocumentsAsync(instance);
            Assert.True(run.Done.WaitOne(30000));
            // Progress is posted through the thread pool, so the last one may come after completion.
            for (var i = 0; i < 100 && run.Completed.Error == null; i++)
            {
                lock (run.Progress)
                    if (run.Progress.Any(p => p.ProgressPercentage >= 98))
                        break;
                Thread.Sleep(50);
            }
            return run;
        }

        [Fact]
        public void FindSolutionDocuments_HarvestsParsesAndReturnsTheSfsDocuments()
        {
            // Upper-case "SFS" still yields the key "Sfs", and d3 is left out because its
            // productLine is ZZ.
            var found = _world.Controller("SFS").FindSolutionDocuments(_world.Instance);

            Assert.Equal(new[] { "Sfs" }, found.Keys);
            Assert.Equal(new[] { "d1", "d2" }, found["Sfs"].Cast<SolutionDocument>().Select(d => d.Id));
        }

        [Fact]
        public void FindSolutionDocumentsAsync_ReportsProgressAndCompletesWithTheDocuments()
        {
            var run = RunAsync(_world.Controller("sfs"), _world.Instance);

            Assert.Null(run.Completed.Error);
            Assert.False(run.Completed.Cancelled);
            // TaskId is the instance string given to the async call.
            Assert.Equal(_world.Instance, run.Completed.TaskId);
            Assert.Equal(2, run.Completed.FoundDocuments["Sfs"].Count);
            var percents = run.Progress.Select(p => p.ProgressPercentage).ToList();
            Assert.Contains(1, percents);
            Assert.Contains(98, percents);
            // Progress is reported from 1 to 98; no event above 98 is expected.
            Assert.All(percents, p => Assert.InRange(p, 1, 98));
        }

        [Fact]
        public void NullOrUnmatchedServicesAndUnknownProductLine_EndEmpty()
        {
            // A null service list, unknown service names and an unknown product line each complete
            // without error and with an empty result, with the reason given in a progress message.
            var none = RunAsync(_world.Controller(null), _world.Instance);
            Assert.Empty(none.Completed.FoundDocuments);
            Assert.Contains(none.Progress, p => p.EventDetails == "The Services parameter is 'null'. No builders will be run.");

            var unmatched = RunAsync(_world.Controller("foo", "bar"), _world.Instance);
            Assert.Empty(unmatched.Completed.FoundDocuments);
            Assert.Contains(unmatched.Progress, p => p.EventDetails == "No templates matched list of requested services: foo, bar.");

            var unknown = RunAsync(_world.Controller("sfs"), _world.Instance.Replace("XX", "QQ"));
            Assert.Empty(unknown.Completed.FoundDocuments);
            Assert.Contains(unknown.Progress, p => p.EventDetails == "No templates found.");
            // A product line with no template gives null.
            Assert.Null(_world.Controller("sfs").GetHarvesterTemplate("QQ"));
        }

        [Fact]
        public void InvalidInstanceOrTemplateServiceDown_EndWithTheError()
        {
            // An instance without a scheme throws ArgumentException when called synchronously, and
            // arrives as the completion Error when called asynchronously.
            Assert.Throws<ArgumentException>(() => _world.Controller("sfs").FindSolutionDocuments("nowhere/?productLine=XX"));
            Assert.IsType<ArgumentException>(RunAsync(_world.Controller("sfs"), "nowhere/?productLine=XX").Completed.Error);

            // Nothing listens on a free port, so the template request fails with a WebException
            // that is reported in Completed.Error.
            var down = new Uri("http://127.0.0.1:" + WebStandIn.FreePort() + "/");
            var controller = new FenreLia(down, new[] { "sfs" }, new HarvesterTemplateService(down));
            Assert.IsType<System.Net.WebException>(RunAsync(controller, _world.Instance).Completed.Error);
        }

        [Fact]
        public void RunningTask_RefusesASecondCallAndEndsCancelled()
        {
            // The template request is held back, so the task is certainly still running while the
            // second call and the cancel are made.
            var templates = new HeldTemplateService(new HarvesterTemplateService(_world.StandIn.HttpUri));
            var controller = new FenreLia(_world.StandIn.HttpUri, new[] { "sfs" }, templates);
            FindSolutionsCompletedEventArgs completed = null;
            var done = new ManualResetEvent(false);
            controller.FindSolutionDocumentsCompleted += (s, e) => { completed = e; done.Set(); };

            controller.FindSolutionDocumentsAsync(_world.Instance);
            Assert.True(templates.Asked.WaitOne(30000));
            // A second async call for the same instance while the first runs throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => controller.FindSolutionDocumentsAsync(_world.Instance));
            // Cancel is asked for before the held request is released, so the task ends Cancelled
            // with no Error.
            controller.CancelFindSolutionDocumentsAsync(_world.Instance);
            templates.Release.Set();

            Assert.True(done.WaitOne(30000));
            Assert.True(completed.Cancelled);
            Assert.Null(completed.Error);
        }

        [Fact]
        public void SfsBuilder_QueriesNoMoreSignaturesThanTheRecordCount()
        {
            var found = _world.Controller("sfs").FindSolutionDocuments(_world.Instance.Replace("XX", "YY"));

            Assert.Equal(new[] { "d1" }, found["Sfs"].Cast<SolutionDocument>().Select(d => d.Id));
        }

        [Fact]
        public void CqsOcvAndCompressorBuilders_QueryOffersCheckSuppliesAndUploadTheZip()
        {
            var found = _world.Controller("CQS", "OCV", "Compressor").FindSolutionDocuments(_world.Instance);

            // Cqs gives one entry per parsed pen label: CZ101 has one offer, CZ102 has none.
            var offers = found["Cqs"].Cast<IEnumerable<CQSResult>>().ToList();
            Assert.Equal(2, offers.Count);
            Assert.Equal("Black ink", offers[0].Single().nameField);
            Assert.Empty(offers[1]);

            // OCV gives a list of key and result pairs, with the match name
            // ConsumableConfigDyn.xml as the key.
            var check = ((List<OcvResult>)found["OCV"].Single()).Single();
            Assert.Equal("ConsumableConfigDyn.xml", check.Key);
            Assert.Equal("Genuine", check.Value.Supplies.Black.Result);
            Assert.Equal("CZ101", check.Value.Supplies.Black.SupplyUniqueId);
            Assert.Null(check.Value.Supplies.Cyan);

            // Compressor returns no documents; its effect is an uploaded zip that arrives in the
            // background, so the folder is polled for up to 300 × 100 ms.
            Assert.Empty(found["Compressor"]);
            var uploads = Path.Combine(_world.Folder, "uploads");
            for (var i = 0; i < 300 && !(Directory.Exists(uploads) && Directory.GetFiles(uploads).Any()); i++)
                Thread.Sleep(100);
            var zip = Directory.GetFiles(uploads).Single();
            // The zip's name starts with the parsed product number and serial number.
            Assert.StartsWith("PN1_SN1_", Path.GetFileName(zip));
            using (var file = new ZipFile(zip))
            {
                var entry = file.Cast<ZipEntry>().Single();
                Assert.EndsWith("ProductConfigDyn.xml", entry.Name);
                // The single entry holds the harvested ProductConfigDyn.xml in full.
                Assert.Contains("<SerialNumber>SN1</SerialNumber>", new StreamReader(file.GetInputStream(entry)).ReadToEnd());
            }
        }

        [Fact]
        public void ServiceWithoutABuilder_IsSkipped_AndTheOthersRun()
        {
            var found = _world.Controller("sfs", "Extra").FindSolutionDocuments(_world.Instance.Replace("XX", "ZZ"));

            Assert.Equal(new[] { "Sfs" }, found.Keys);
        }

        [Fact]
        public void CqsBuilder_EscapesTheParsedValues_AndSendsEachGroupOncePerEnumeration()
        {
            // Built directly, without a controller: "CZ 1&2" only reaches the Twin ink offer if
            // the space and ampersand are escaped in the query.
            var builder = new CQSBuilder { EnvironmentUri = _world.StandIn.HttpUri, ProductInstance = new ProductInstance(_world.Instance) };
            var offers = builder.Build(new ParseData<string>("pen", "CZ 1&2"));

            // Enumerating once first shows that a second enumeration still gives exactly one
            // group.
            offers.ToList();
            Assert.Equal("Twin ink", offers.Cast<IEnumerable<CQSResult>>().Single().Single().nameField);
        }

        [Fact]
        public void SfsBuilder_FindsNoDocumentsWhenTheServiceAnswersNull()
        {
            // The base ends in "null", so the sfs request reaches the documentList file that holds
            // a JSON null.
            var builder = new SfsBuilder { EnvironmentUri = new Uri(_world.StandIn.HttpUri, "null"), ProductInstance = new ProductInstance(_world.Instance) };

            Assert.Empty(builder.Build(new ParseData<string>("alertCode", "65536")));
        }

        /// <summary>
        /// State of one async run; the completion handler sets Completed and then Done.
        /// </summary>
        private sealed class Run
        {
            public readonly List<FindSolutionProgressChangedEventArgs> Progress = new List<FindSolutionProgressChangedEventArgs>();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public FindSolutionsCompletedEventArgs Completed;
        }

        /// <summary>Holds the template request until released, so a task can be caught while it runs.</summary>
        private sealed class HeldTemplateService : IHarvesterTemplateService
        {
            private readonly IHarvesterTemplateService _inner;
            public readonly ManualResetEvent Asked = new ManualResetEvent(false);
            public readonly ManualResetEvent Release = new ManualResetEvent(false);

            public HeldTemplateService(IHarvesterTemplateService inner)
            {
                _inner = inner;
            }

            /// <summary>
            /// Signals Asked, then waits up to 30 s for Release before calling the real service, so
            /// the run goes on even if Release is never set.
            /// </summary>
            public HarvesterTemplate GetHarvesterTemplates(string productQuery)
            {
                Asked.Set();
                Release.WaitOne(30000);
                return _inner.GetHarvesterTemplates(productQuery);
            }
        }
    }
}
