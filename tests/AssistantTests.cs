/*
 * End-to-end and unit tests for the download assistant. AssistantWorld builds one user's
 * environment in a fresh temp folder. It starts the launcher and the assistant under Mono, with
 * environment variables that point app data and the registry into that folder. It then reads
 * progress back from the assistant's XML data file, and WaitFor polls until the expected status
 * codes appear. The process tests depend on the launcher printing one output line that carries the
 * assistant's pid. The Row helper builds a WebDownloaderVM directly over a one-file data document,
 * so state parsing, write-back and the button and text display can be checked without starting
 * processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using SolutionsFrameworkService.HPDIA.Controls;
using SolutionsFrameworkService.HPDIA.Models;
using SolutionsFrameworkService.HPDIA.Utils;
using SolutionsFrameworkService.HPDIA.ViewModels;
using SolutionsFrameworkService.HPDIA.Views;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A user's world for the download and install assistant in a fresh temp folder: its app data
    /// (XDG_DATA_HOME) and registry (MONO_REGISTRY_PATH), with the launcher and the assistant run
    /// as processes under the test's X display, where a window manager activates the window.
    /// </summary>
    public sealed class AssistantWorld : IDisposable
    {
        /// <summary>
        /// Static, so one window manager serves every world in the run; it starts once, with the
        /// first world created while a display is set, and nothing here stops it.
        /// </summary>
        private static Process windowManager;
        /// <summary>
        /// Each world gets its own folder for xdg data, the registry and any served web files, and
        /// Dispose deletes it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "assistant-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Launch sets this only when the launcher's output names a pid; Dispose kills it if it is
        /// still running.
        /// </summary>
        public Process Assistant;
        /// <summary>
        /// When set, Mono passes it to child processes as http_proxy; the download test points it
        /// at the web server's plain HTTP address.
        /// </summary>
        public string Proxy;

        public AssistantWorld()
        {
            // Creating Downloads also creates AppData and Root above it, so a test can seed files
            // into the downloads folder before the assistant starts.
            Directory.CreateDirectory(Downloads);
            // With no X display set, no window manager is started and the world is still built.
            if (windowManager == null && Environment.GetEnvironmentVariable("DISPLAY") != null)
            {
                windowManager = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true });
                // The fixed pause gives the window manager time to come up before the first window
                // is created.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The first segment matches the XDG_DATA_HOME that Mono sets, so these are the paths the
        /// assistant is expected to read and write.
        /// </summary>
        public string AppData { get { return Path.Combine(Root, "xdg", "MellaDor", "HPDIA"); } }
        public string Downloads { get { return Path.Combine(AppData, "Downloads"); } }
        public string DataFile { get { return Path.Combine(AppData, "HPDIAData.xml"); } }

        /// <summary>
        /// Builds a process for an exe that sits beside the test assembly, without starting it;
        /// only standard output is redirected, and Launch reads it.
        /// </summary>
        public ProcessStartInfo Mono(string exe, string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // MONO_IOMAP=all makes Mono map backslashes and ignore case in file paths, so
            // Windows-style paths in the programs resolve on Linux.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "xdg");
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Root, "registry");
            if (Proxy != null) info.EnvironmentVariables["http_proxy"] = Proxy;
            info.EnvironmentVariables["no_proxy"] = "localhost,127.0.0.1";
            return info;
        }

        /// <summary>
        /// Runs the launcher with the arguments; when it starts the assistant, Assistant is it.
        /// </summary>
        public string Launch(params string[] args)
        {
            // Each argument is wrapped in double quotes, so titles with spaces such as "The Tool"
            // stay one argument each.
            using (var launcher = Process.Start(Mono("Launcher.exe", string.Join(" ", args.Select(a => "\"" + a + "\"")))))
            {
                // One line: the assistant it starts keeps the output open.
                var output = launcher.StandardOutput.ReadLine();
                // If the line has no "pid N", Assistant keeps its earlier value; after the second
                // launch in the download test it still refers to the first assistant.
                launcher.WaitForExit();
                var pid = Regex.Match(output, @"pid (\d+)");
                if (pid.Success) Assistant = Process.GetProcessById(int.Parse(pid.Groups[1].Value));
                return output;
            }
        }

        /// <summary>
        /// Returns the text of one child of the HPDIAFile whose DownloadUrl equals url exactly. It
        /// returns null when the file is missing or unparsable mid-write, when no row matches, or
        /// when the row lacks the field, so WaitFor can keep polling instead of failing.
        /// </summary>
        public string Status(string url, string field = "DownloadStatus")
        {
            try
            {
                var doc = new XmlDocument();
                // Shared for writing too, so that reading never stands in the assistant's way.
                using (var stream = new FileStream(DataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    doc.Load(stream);
                // The first row with a matching URL wins.
                foreach (XmlNode file in doc.SelectNodes("/HPDIAData/HPDIAFiles/HPDIAFile"))
                    if (file.SelectSingleNode("DownloadUrl").InnerText == url)
                        return file.SelectSingleNode(field)?.InnerText;
            }
            catch (IOException) { }
            catch (XmlException) { }
            return null;
        }

        /// <summary>
        /// Evaluates done, and if it is false checks the deadline before sleeping 200 ms; with the
        /// default of 60 it throws TimeoutException about a minute after the first check.
        /// </summary>
        public static void WaitFor(Func<bool> done, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Only the assistant is killed; the launcher has already exited and the window manager is
        /// shared. An IOException from deleting a folder still in use is ignored.
        /// </summary>
        public void Dispose()
        {
            if (Assistant != null && !Assistant.HasExited) Assistant.Kill();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tests in the "Assistant" collection run one at a time, never in parallel with each other.
    /// </summary>
    [Collection("Assistant")]
    public class AssistantTests
    {
        /// <summary>
        /// The DownloadStatus code for a finished download; the status theory below pairs 5 with
        /// "Downloaded".
        /// </summary>
        private const string Downloaded = "5";

        [Fact]
        public void Launcher_StartsTheAssistant_WhichDownloadsEachFileIntoItsRow()
        {
            using (var world = new AssistantWorld())
            {
                var site = Path.Combine(world.Root, "web", "downloads");
                Directory.CreateDirectory(site);
                // The fixed seed 6 gives the same binary content on every run, and the file is
                // compared byte for byte later.
                var tool = new byte[300000];
                new Random(6).NextBytes(tool);
                File.WriteAllBytes(Path.Combine(site, "tool.exe"), tool);
                File.WriteAllText(Path.Combine(site, "readme.txt"), "read me");
                File.WriteAllText(Path.Combine(site, "notes.txt"), "notes");
                // This copy of notes.txt already carries the name the assistant gives a download
                // ("Title - file"), so the later notes download is expected to end as already
                // downloaded, code 6.
                File.WriteAllText(Path.Combine(world.Downloads, "Notes - notes.txt"), "notes");
                using (var web = new WebStandIn(Path.Combine(world.Root, "web")))
                {
                    // Files are fetched from HttpsUri, while the proxy is the plain HTTP address.
                    world.Proxy = web.HttpUri.ToString();
                    var toolUrl = web.HttpsUri + "tool.exe";
                    var readmeUrl = web.HttpsUri + "readme.txt";

                    Assert.Contains("started the assistant", world.Launch(toolUrl, "The Tool", readmeUrl, "Read me"));
                    AssistantWorld.WaitFor(() => world.Status(toolUrl) == Downloaded && world.Status(readmeUrl) == Downloaded);
                    // The saved name is the title, a space, a dash, a space, then the URL's file
                    // name.
                    Assert.Equal(tool, File.ReadAllBytes(Path.Combine(world.Downloads, "The Tool - tool.exe")));
                    Assert.Equal("read me", File.ReadAllText(Path.Combine(world.Downloads, "Read me - readme.txt")));
                    Assert.Equal("100", world.Status(toolUrl, "DownloadProgress"));
                    // DownloadSize must equal the byte count, 300000, and the progress must read
                    // 100.
                    Assert.Equal(tool.Length.ToString(), world.Status(toolUrl, "DownloadSize"));
                    // The assistant keeps running after its downloads finish; the second launch
                    // below depends on that.
                    Assert.False(world.Assistant.HasExited);

                    // While it runs, new files reach it through its pipe: not https fails at once,
                    // a missing one is not found, one already whole in the downloads stays as it is.
                    var plainUrl = web.HttpUri + "readme.txt";
                    var missingUrl = web.HttpsUri + "missing.exe";
                    var notesUrl = web.HttpsUri + "notes.txt";
                    // A second launch while the assistant runs hands the three files over instead
                    // of starting another assistant. Codes 3, 4 and 6 are failed, not found and
                    // already downloaded.
                    Assert.Contains("handed 3", world.Launch(plainUrl, "Plain", missingUrl, "Missing", notesUrl, "Notes"));
                    AssistantWorld.WaitFor(() => world.Status(plainUrl) == "3" && world.Status(missingUrl) == "4" && world.Status(notesUrl) == "6");
                    Assert.False(File.Exists(Path.Combine(world.Downloads, "Missing - missing.exe")));
                }
            }
        }

        /// <summary>
        /// The assistant must exit on its own within 30 s, both with no data file and with a data
        /// file whose SessionID is not this user's.
        /// </summary>
        [Fact]
        public void Assistant_QuitsUnseen_WithoutADataFileOfThisSession()
        {
            using (var world = new AssistantWorld())
            {
                using (var assistant = Process.Start(world.Mono("SolutionsFrameworkService.HPDIA.exe", "")))
                    Assert.True(assistant.WaitForExit(30000));

                // The data file's session isn't the one set for this user (none is).
                const string data = "<HPDIAData><Properties><SessionID>other</SessionID></Properties><HPDIAFiles><HPDIAFile>"
                    + "<DownloadUrl>https://localhost:1/a.exe</DownloadUrl><FileTitle>A</FileTitle>"
                    + "<LaunchPoint>x</LaunchPoint><CallingProcess>x</CallingProcess></HPDIAFile></HPDIAFiles></HPDIAData>";
                File.WriteAllText(world.DataFile, data);
                using (var assistant = Process.Start(world.Mono("SolutionsFrameworkService.HPDIA.exe", "")))
                    Assert.True(assistant.WaitForExit(30000));
                // An empty Downloads folder shows that the stored row was not downloaded.
                Assert.Empty(Directory.GetFiles(world.Downloads));
            }
        }

        /// <summary>
        /// A row as frmMain makes it, on a form whose handles exist, for the file node given.
        /// </summary>
        private static WebDownloaderVM Row(string folder, string fileNode)
        {
            // CommonUtils paths are static, so each Row call repoints them; UpdateHPDIAFileNode
            // later writes to the file set here.
            CommonUtils.AppDataFolder = folder;
            CommonUtils.DownloadsFolder = Path.Combine(folder, "Downloads");
            CommonUtils.HPDIADataXmlFile = Path.Combine(folder, "HPDIAData.xml");
            File.WriteAllText(CommonUtils.HPDIADataXmlFile, "<HPDIAData><Properties /><HPDIAFiles>" + fileNode + "</HPDIAFiles></HPDIAData>");
            var doc = new XmlDocument();
            doc.Load(CommonUtils.HPDIADataXmlFile);
            Localization.Instance.Initialize("en", "us");

            var host = new Form();
            var button = new HPButton();
            var bar = new HPProgressBar();
            var status = new Label();
            var name = new Label();
            host.Controls.AddRange(new Control[] { button, bar, status, name });
            // Reading Handle forces each control's window handle to be created, which a shown form
            // would have, without showing anything.
            foreach (Control control in new Control[] { host, button, bar, status, name })
                control.Handle.ToString();
            // The document holds a single HPDIAFile, so "//HPDIAFile" selects it.
            return new WebDownloaderVM(new frmMain(), doc.SelectSingleNode("//HPDIAFile"), button, bar, status, name);
        }

        /// <summary>
        /// Every node has the title "Driver", which is why the labels and local paths end in
        /// "Driver" or "Driver - name"; state is appended as raw XML.
        /// </summary>
        private static string Node(string url, string state)
        {
            return "<HPDIAFile><DownloadUrl>" + url + "</DownloadUrl><FileTitle>Driver</FileTitle>"
                + "<LaunchPoint>page</LaunchPoint><CallingProcess>host</CallingProcess>" + state + "</HPDIAFile>";
        }

        [Fact]
        public void Row_ReadsItsStateFromTheFileNode_AndWritesItBack()
        {
            var folder = Path.Combine(Path.GetTempPath(), "assistant-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The URL ends in SETUP.EXE, so the row counts as an installer.
                var vm = Row(folder, Node("https://localhost/pkg/SETUP.EXE",
                    "<DownloadStatus>5</DownloadStatus><DownloadProgress>40</DownloadProgress><DownloadSize>1234</DownloadSize>"
                    + "<DownloadStart>05/06/2020 07:08:09</DownloadStart><AttemptType>1</AttemptType><InstallStatus>4</InstallStatus>"
                    + "<MainExitCode>7</MainExitCode><DownloadJobId>0f8fad5b-d9cb-469f-a165-70867728950e</DownloadJobId>"));
                var d = vm.Downloader;
                Assert.Equal(WebDownloaderInstaller.DownloadStatusType.Downloaded, d.DownloadStatus);
                Assert.False(vm.WasDownloading);
                Assert.Equal(1234UL, d.DownloadSize);
                Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), d.DownloadStart);
                // Stored AttemptType 1 reads as ReDownload, InstallStatus 4 as Failed and
                // DownloadStatus 5 as Downloaded.
                Assert.Equal(WebDownloaderVM.AttemptType.ReDownload, vm.AttemptTypeValue);
                Assert.Equal(WebDownloaderInstaller.InstallStatusType.Failed, d.InstallStatus);
                Assert.Equal("7", d.MainExitCode);
                Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), d.DownloadJobId);
                Assert.True(d.IsInstaller);
                // The local path is joined with a backslash: DownloadsFolder, then "\Driver -
                // SETUP.EXE".
                Assert.Equal(CommonUtils.DownloadsFolder + "\\Driver - SETUP.EXE", d.LocalFilePath);
                Assert.Equal("(SETUP.EXE)", vm.FileTextLabel.Text);

                d.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Cancelled;
                d.InstallStatus = WebDownloaderInstaller.InstallStatusType.NotInstalled;
                d.DownloadStart = new DateTime(2021, 12, 31, 23, 59, 58);
                // Write-back stores enums as numbers (Cancelled 2, NotInstalled 0) and
                // DownloadStart as month/day/year with 24-hour time. Untouched fields such as
                // DownloadSize and AttemptType are written back unchanged.
                vm.UpdateHPDIAFileNode();
                var doc = new XmlDocument();
                doc.Load(CommonUtils.HPDIADataXmlFile);
                var node = doc.SelectSingleNode("//HPDIAFile");
                Assert.Equal("2", node.SelectSingleNode("DownloadStatus").InnerText);
                Assert.Equal("0", node.SelectSingleNode("InstallStatus").InnerText);
                Assert.Equal("12/31/2021 23:59:58", node.SelectSingleNode("DownloadStart").InnerText);
                Assert.Equal("1234", node.SelectSingleNode("DownloadSize").InnerText);
                Assert.Equal("1", node.SelectSingleNode("AttemptType").InnerText);

                // Out-of-range stored values are left out; an unfinished status marks the row as
                // one that was downloading.
                vm = Row(folder, Node("https://localhost/readme", "<DownloadStatus>1</DownloadStatus><InstallStatus>99</InstallStatus>"));
                Assert.True(vm.WasDownloading);
                Assert.Equal(WebDownloaderInstaller.InstallStatusType.NotInstalled, vm.Downloader.InstallStatus);
                // The URL has no extension, so this row is not an installer.
                Assert.False(vm.Downloader.IsInstaller);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Each case gives the stored download and install codes, and the button and progress text
        /// expected after StartDownload. A .txt file offers Open, .exe and .msi offer Install, and
        /// a finished install offers Reinstall. A failed install shows MainExitCode 9 in its text.
        /// A download code of -1 leaves DownloadStatus out, and with an http URL the row must end
        /// as failed.
        /// </summary>
        [Theory]
        [InlineData("https://localhost/a.exe", 2, 0, "Retry", true, "Cancelled: Driver")]
        [InlineData("https://localhost/a.exe", 3, 0, "Retry", true, "Download failed: Driver")]
        [InlineData("https://localhost/a.exe", 4, 0, "Retry", true, "File not found: Driver")]
        [InlineData("https://localhost/a.exe", 5, 0, "Install", true, "Downloaded: Driver")]
        [InlineData("https://localhost/a.txt", 5, 0, "Open", true, "Downloaded: Driver")]
        [InlineData("https://localhost/a.msi", 6, 0, "Install", true, "Already downloaded: Driver")]
        [InlineData("https://localhost/a.exe", 5, 3, "Reinstall", true, "Installed: Driver")]
        [InlineData("https://localhost/a.exe", 5, 4, "Reinstall", true, "Install failed (9): Driver")]
        [InlineData("http://localhost/a.exe", -1, 0, "Retry", true, "Download failed: Driver")]
        public void Row_ShowsItsStatus_InTheButtonAndText(string url, int download, int install, string button, bool enabled, string text)
        {
            var folder = Path.Combine(Path.GetTempPath(), "assistant-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var state = (download >= 0 ? "<DownloadStatus>" + download + "</DownloadStatus>" : "")
                    + "<InstallStatus>" + install + "</InstallStatus><MainExitCode>9</MainExitCode>";
                var vm = Row(folder, Node(url, state));
                // In every case here the button stays enabled.
                vm.StartDownload();

                Assert.Equal(button, vm.ActionButton.Text);
                Assert.Equal(enabled, vm.ActionButton.Enabled);
                Assert.Equal(text, vm.ProgressTextLabel.Text);
                // Only the http case without a status is checked in the file: its failure must be
                // persisted as code 3.
                if (download < 0)
                    Assert.Contains("<DownloadStatus>3</DownloadStatus>", File.ReadAllText(CommonUtils.HPDIADataXmlFile));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
