/*
 * Tests for the parsing and harvesting library. XpathParser and RegExParser turn text into
 * ParseData rows, and ParseData.Join crosses rows. The harvesters read device pages, registry
 * values, local files and facts about the machine. The LEDM test sets the process-wide
 * STANDIN_DATA variable to a temp folder laid out by host name, and the class is in the
 * STANDIN_DATA collection, so its tests never run in parallel with others in that collection.
 * TestWorld gives each test its own temp folder, and these tests leave them in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using VellaTia.Common;
using VellaTia.Harvesters;
using VellaTia.Parsers;
using Xunit;

namespace Tests
{
    [Collection("STANDIN_DATA")]
    public class LibraryChainTests
    {
        /// <summary>
        /// Every match uses the expression "x"; only the names and the file name matter to the
        /// harvesters that take these templates.
        /// </summary>
        private static TemplateFile Template(string fileName, params string[] names)
        {
            var matches = new MatchData();
            foreach (var name in names)
                matches.Matches.Add(new MatchData { Name = name, MatchExpression = "x" });
            return new TemplateFile { FileName = fileName, Matches = matches };
        }

        [Fact]
        public void XpathParser_GivesARowPerNode_WholeXmlForXmlNames_AndNothingForBadXml()
        {
            var parser = new XpathParser();
            const string xml = "<r><c>A</c><c>B</c></r>";

            // Each matched node becomes its own row, holding one pair under the match's name.
            var rows = parser.ParseValues(xml, new MatchData { Name = "code", MatchExpression = "//c" });
            Assert.Equal(new[] { "A", "B" }, rows.Values.Select(r => r.Single().Value));
            Assert.All(rows.Values, r => Assert.Equal("code", r[0].Key));

            // A name ending in .xml yields the matched element's outer XML, here the whole
            // document.
            var whole = parser.ParseValues(xml, new MatchData { Name = "status.xml", MatchExpression = "/r" });
            Assert.Equal(xml, whole.Values.Single().Single().Value);

            // An XPath that returns a number gives one row with its text, "2".
            var count = parser.ParseValues(xml, new MatchData { Name = "n", MatchExpression = "count(//c)" });
            Assert.Equal("2", count.Values.Single().Single().Value);

            // Unparsable or null input gives no rows instead of throwing.
            Assert.Empty(parser.ParseValues("not xml", new MatchData { Name = "n", MatchExpression = "//c" }).Values);
            Assert.Empty(parser.ParseValues(null, new MatchData { Name = "n", MatchExpression = "//c" }).Values);
        }

        [Fact]
        public void RegExParser_TakesFirstGroupOrWholeMatch()
        {
            var parser = new RegExParser();
            var text = "Processor Count: 2\nInstallDate: 20150307\n";

            // With a capture group the value is the first group, "2"; without one it is the whole
            // match; each match makes one row, so two "yes" lines give ListCount 2.
            var grouped = parser.ParseValues(text, new MatchData { Name = "cpu", MatchExpression = "Processor Count: (\\d+)" });
            Assert.Equal("2", grouped.Values.Single().Single().Value);

            var whole = parser.ParseValues("NW", new MatchData { Name = "conn", MatchExpression = "NW|USB" });
            Assert.Equal(new KeyValuePair<string, string>("conn", "NW"), whole.Values.Single().Single());

            Assert.Equal(2, parser.ParseValues("a: yes\nb: yes\n", new MatchData { Name = "y", MatchExpression = "\\w+: yes" }).ListCount);
            Assert.Empty(parser.ParseValues(null, new MatchData { Name = "n", MatchExpression = "x" }).Values);
        }

        [Fact]
        public void ParseDataJoin_CrossesRows()
        {
            var left = new ParseData<string>();
            left.Add("a", "1", true);
            left.Add("a", "2", true);
            var right = new ParseData<string>();
            right.Add("b", "x", true);
            right.Add("b", "y", true);
            right.Add("b", "z", true);

            // Every left row is paired with every right row, 2 × 3 = 6, with the right side
            // varying fastest, so the last row is a=2 and b=z.
            var joined = ParseData<string>.Join(left, right);

            Assert.Equal(6, joined.ListCount);
            Assert.Equal("a=2&b=z", string.Join("&", joined.Values[5].Select(p => p.Key + "=" + p.Value)));
            // Joining with an empty ParseData returns the left instance itself.
            Assert.Same(left, ParseData<string>.Join(left, new ParseData<string>()));
        }

        [Fact]
        public void LedmHarvester_ReadsFilesAndDevicePages()
        {
            var world = TestWorld.Create();
            var product = Path.Combine(world, "product");
            Directory.CreateDirectory(Path.Combine(product, "DevMgmt"));
            File.WriteAllText(Path.Combine(product, "DevMgmt", "Status.xml"), "<s/>");
            Directory.CreateDirectory(Path.Combine(world, "ledm", "10.0.0.9", "DevMgmt"));
            File.WriteAllText(Path.Combine(world, "ledm", "10.0.0.9", "DevMgmt", "Status.xml"), "<net/>");
            Directory.CreateDirectory(Path.Combine(world, "ledm", "USB001", "DevMgmt"));
            File.WriteAllText(Path.Combine(world, "ledm", "USB001", "DevMgmt", "Status.xml"), "<usb/>");
            Environment.SetEnvironmentVariable("STANDIN_DATA", world);
            var templates = new[] { Template("/DevMgmt/Status.xml"), Template("/DevMgmt/Missing.xml") };
            var harvester = new LedmHarvester();

            // A file URI reads from disk, and a missing file gives null Text.
            var fromFile = harvester.HarvestFiles("file://" + product + "/?productLine=XX", templates).ToList();
            Assert.Equal("<s/>", fromFile[0].Text);
            Assert.Equal("Status.xml", fromFile[0].Filename);
            Assert.Null(fromFile[1].Text);

            // A networked host is read from STANDIN_DATA/ledm/host, and a missing page there gives
            // "" rather than null.
            var fromNet = harvester.HarvestFiles("http://10.0.0.9/?productLine=XX", templates).ToList();
            Assert.Equal("<net/>", fromNet[0].Text);
            Assert.Equal("", fromNet[1].Text);

            // The USB id is matched without regard to case; a host with no folder yields no files.
            Assert.Equal("<usb/>", harvester.HarvestFiles("usb://usb001/?productLine=XX", templates).First().Text);
            Assert.Empty(harvester.HarvestFiles("http://10.0.0.8/?productLine=XX", templates));
        }

        [Fact]
        public void RegistryHarvester_WritesStringsBinaryDatesAndNo()
        {
            // A uniquely named key under HKEY_CURRENT_USER keeps runs apart; the harvester is
            // given it as its root.
            var root = Registry.CurrentUser.CreateSubKey("TestsRoot" + Guid.NewGuid().ToString("N"));
            try
            {
                var key = root.CreateSubKey("SOFTWARE\\Vendor\\App");
                key.SetValue("Name", "yes");
                key.SetValue("InstallDate", new byte[] { 0xDF, 0x07, 3, 0, 0, 0, 7, 0 });
                // FileName is the key path below SOFTWARE followed by the value name, and the
                // match name is the label written in the output.
                var template = new TemplateFile { FileName = "Vendor\\App\\InstallDate", Matches = new MatchData() };
                template.Matches.Matches.Add(new MatchData { Name = "InstallDate" });
                var names = new TemplateFile { FileName = "Vendor\\App\\Name", Matches = new MatchData() };
                names.Matches.Matches.Add(new MatchData { Name = "name" });

                var files = new RegistryHarvester(root).HarvestFiles("http://h/", new[] { template, names }).ToList();

                // Only the last harvested file is checked; it holds one "label: value" line per
                // template, in template order, and the binary value comes out as an eight-digit
                // date.
                Assert.Equal("InstallDate: 20150307\nname: yes\n", files.Last().Text);
            }
            finally
            {
                // root.Name starts with the hive name and a backslash, so the part after the first
                // backslash is the subkey path DeleteSubKeyTree takes.
                Registry.CurrentUser.DeleteSubKeyTree(root.Name.Substring(root.Name.IndexOf('\\') + 1));
            }
        }

        [Fact]
        public void CustomHarvester_SkipsAMissingFile_AndReadsPathsWithSpaces()
        {
            var folder = Path.Combine(TestWorld.Create(), "log files");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "b.log"), "B");
            // Paths are given as file URIs, so the space in "log files" is percent-encoded; a.log
            // is never written.
            var paths = new[] { "a.log", "b.log" }.Select(name => new Uri(Path.Combine(folder, name)).AbsoluteUri);

            var files = new CustomHarvester(paths).HarvestFiles("http://h/", null).ToList();

            Assert.Equal("B", files.Single().Text);
        }

        [Fact]
        public void OtherHarvesters_YieldTheirFiles()
        {
            // ConnectivityHarvester reports NW for an https URI and USB for a usb one.
            // NetApiHarvester takes null arguments here, and FileHarvester writes "no" for a file
            // that does not exist.
            Assert.Equal("NW", new ConnectivityHarvester().HarvestFiles("https://h/", null).Single().Text);
            Assert.Equal("USB", new ConnectivityHarvester().HarvestFiles("usb://p/", null).Single().Text);
            Assert.Contains("Processor Count: " + Environment.ProcessorCount, new NetApiHarvester().HarvestFiles(null, null).Single().Text);
            Assert.Equal("exe: no\n", new FileHarvester().HarvestFiles("http://h/", new[] { Template("NoSuch\\app.exe", "exe") }).Single().Text);
        }
    }

    internal static class TestWorld
    {
        /// <summary>
        /// A new empty folder under the temp path, which these tests never remove.
        /// </summary>
        public static string Create()
        {
            var folder = Path.Combine(Path.GetTempPath(), "world-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
