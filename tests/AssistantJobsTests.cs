/*
 * Runs the assistant's main window and launcher end to end against a local download site, an
 * installer program compiled from source, the data file and the report log. MainWindow builds one
 * window in this process: it points CommonUtils at the world's folders, writes the data file and a
 * registry session key, then creates frmMain on a shared UI thread and reads its private fields by
 * reflection. Tests drive a window by clicking and polling with Until, or start the real
 * executable through AssistantWorld and talk to it over its pipe. Site must run before a window so
 * the proxy points at the site. Disposing a window removes its registry key and clears the default
 * proxy. Tests share the "Assistant" collection, so xUnit runs them one at a time over this static
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using SolutionsFrameworkService.HPDIA.Models;
using SolutionsFrameworkService.HPDIA.Utils;
using SolutionsFrameworkService.HPDIA.ViewModels;
using SolutionsFrameworkService.HPDIA.Views;
using Xunit;
using DL = SolutionsFrameworkService.HPDIA.Models.WebDownloaderInstaller.DownloadStatusType;
using IS = SolutionsFrameworkService.HPDIA.Models.WebDownloaderInstaller.InstallStatusType;

namespace Tests
{
    /// <summary>
    /// The assistant's main window shown in this process, in the world's folders, with a data file
    /// and a session id (under a key of its own) as the launcher leaves them, and the usage
    /// reports sent through the web stand-in. All windows run on one UI thread, as in the program:
    /// Mono hands every WindowsFormsSynchronizationContext call (the download events) to the
    /// thread of one static control, which is made that thread's.
    /// </summary>
    public sealed class MainWindow : IDisposable
    {
        /// <summary>
        /// Built once per process on first use; every MainWindow posts to this one control, so all
        /// forms share one message loop.
        /// </summary>
        private static readonly Control ui = StartUi();
        /// <summary>
        /// Unique per window, so parallel or leftover keys never collide. It is both the top-level
        /// subkey under HKEY_USERS and the session id written to the registry and the data file.
        /// </summary>
        private readonly string userKey = "assistant-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Created on the UI thread; tests read it from their own thread while polling.
        /// </summary>
        internal frmMain Form;

        /// <summary>
        /// Starts a background STA thread, creates a control with a handle there, and registers it
        /// in the synchronization context's static field. It then runs a message loop with no form
        /// for the rest of the process, and returns once the control is published.
        /// </summary>
        private static Control StartUi()
        {
            Control control = null;
            var thread = new Thread(() =>
            {
                var c = new Control();
                c.CreateControl();
                // The registration must happen on this thread and before Application.Run, so posts
                // made through the context land on the loop started below.
                typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, c);
                // Published last, so the waiting thread never sees a control that is not yet
                // registered.
                control = c;
                // A loop with no main form never ends by itself; IsBackground keeps it from
                // holding the test process open.
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            AssistantWorld.WaitFor(() => control != null);
            return control;
        }

        /// <summary>
        /// The order matters: folders, registry key and data file must exist before the form is
        /// created, since the form reads them. files and properties are raw XML fragments. restart
        /// is set before Show.
        /// </summary>
        public MainWindow(AssistantWorld world, WebStandIn web, string files, string properties = "", bool restart = false)
        {
            // These are static, so only one window may be set up at a time.
            CommonUtils.AppDataFolder = world.AppData;
            CommonUtils.DownloadsFolder = world.Downloads;
            CommonUtils.HPDIADataXmlFile = world.DataFile;
            CommonUtils.HistoryXmlFile = Path.Combine(world.AppData, "HPDIAHistory.xml");
            // Rooted at userKey, so Dispose can drop the whole tree with one delete.
            CommonUtils.UserSettingsKeyPath = userKey + "\\Software\\MellaDor\\HPDIA";
            using (var key = Registry.Users.CreateSubKey(CommonUtils.UserSettingsKeyPath))
                key.SetValue("SessionID", userKey);
            // The same id goes into the file and the registry. Nothing is escaped, so callers must
            // pass well-formed fragments, such as those from File and Rows.
            System.IO.File.WriteAllText(world.DataFile, "<HPDIAData><Properties><SessionID>" + userKey + "</SessionID><Language>en</Language>"
                + properties + "</Properties><HPDIAFiles>" + files + "</HPDIAFiles></HPDIAData>");
            // Without a stand-in the reports go to a port where nothing listens.
            WebRequest.DefaultWebProxy = new WebProxy(web == null ? "http://127.0.0.1:" + WebStandIn.FreePort() : web.HttpUri.ToString(), true);
            // Cleared so each window starts from uninitialized localization, as a new process
            // would.
            Localization.Initialized = false;
            // Invoke blocks until the form exists, so Form is set before Show is queued. The
            // initializer sets the restart flag before any form event runs.
            ui.Invoke((Action)(() => Form = new frmMain { IsRestartFromRunOnce = restart }));
            // Queued without waiting; the wait below is what makes the constructor return only
            // when the form is ready.
            Run(() => Form.Show());
            // Ready once the rows are made and the timer that follows has started collecting
            // system information.
            AssistantWorld.WaitFor(() => Closed || Get<Thread>("sysInfoThread") != null);
        }

        /// <summary>
        /// True once a shown, non-modal form has been closed and disposed. The constructor,
        /// WaitClosed and Dispose all rely on it.
        /// </summary>
        public bool Closed { get { return Form.IsDisposed; } }

        /// <summary>
        /// Waits for the condition; on timeout the error names the rows' states.
        /// </summary>
        public void Until(Func<bool> done, int seconds = 30)
        {
            // The condition is polled from the test thread, not the UI thread.
            try { AssistantWorld.WaitFor(done, seconds); }
            catch (TimeoutException)
            {
                // For each row: title, download status, install status, error text and quoted
                // label text, joined by "; ". A stuck test then shows where every row stopped.
                throw new TimeoutException(string.Join("; ", Rows.Select(r => r.Downloader.FileTitle + " " + r.Downloader.DownloadStatus + " "
                    + r.Downloader.InstallStatus + " " + r.Downloader.ErrorText + " '" + r.ProgressTextLabel.Text + "'")));
            }
        }

        /// <summary>
        /// Read afresh on each call, so it always gives the list the form holds now.
        /// </summary>
        internal List<WebDownloaderVM> Rows { get { return Get<List<WebDownloaderVM>>("downloadVMList"); } }

        internal WebDownloaderVM Row(string url)
        {
            // Single throws when no row or more than one row has the URL, so a test lists each URL
            // once.
            return Rows.Single(r => r.Downloader.RemoteFileUrl == url);
        }

        public T Get<T>(string field)
        {
            // Looks up a private instance field by exact name. A wrong name gives a null
            // FieldInfo, and a field of another type fails the cast.
            return (T)typeof(frmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>
        /// Clicks the form's button or menu item of that field on the UI thread, without waiting.
        /// </summary>
        public void Click(string field)
        {
            // The field must be a Button or a ToolStripItem, since anything else fails the cast.
            // The lookup and click both run on the UI thread.
            Run(() => { var item = Get<object>(field); if (item is Button) ((Button)item).PerformClick(); else ((ToolStripItem)item).PerformClick(); });
        }

        public void Run(Action action)
        {
            // Returns at once; callers see the effect only by polling with Until.
            ui.BeginInvoke(action);
        }

        /// <summary>
        /// Polls up to 20 seconds for the first visible open form of type T. The assignment inside
        /// the lambda keeps the match for the return.
        /// </summary>
        public static T Dialog<T>() where T : Form
        {
            T dialog = null;
            AssistantWorld.WaitFor(() => (dialog = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, 20);
            return dialog;
        }

        public static void Answer(Form dialog, DialogResult answer)
        {
            // Clicks the first button whose DialogResult matches, on the dialog's own thread.
            // First throws if the dialog has no such button.
            dialog.BeginInvoke((Action)(() => dialog.Controls.OfType<Button>().First(b => b.DialogResult == answer).PerformClick()));
        }

        public void WaitClosed()
        {
            Until(() => Closed);
        }

        /// <summary>
        /// Closing runs only when the test left the form open. IsFormCloseNow is set in the same UI
        /// call as Close, so the close already sees it.
        /// </summary>
        public void Dispose()
        {
            if (!Closed)
            {
                Run(() => { Form.IsFormCloseNow = true; Form.Close(); });
                AssistantWorld.WaitFor(() => Closed);
            }
            // false means no error if the key is already gone.
            Registry.Users.DeleteSubKeyTree(userKey, false);
            // Cleared so later tests and code do not send requests to a site that has been
            // disposed.
            WebRequest.DefaultWebProxy = null;
        }

        /// <summary>
        /// Builds one HPDIAFile element. state is appended raw inside it, as Rows does with
        /// "&lt;DownloadStatus&gt;5&lt;/DownloadStatus&gt;&lt;InstallStatus&gt;3&lt;/InstallStatus&gt;".
        /// </summary>
        public static string File(string url, string title, string state = "")
        {
            return "<HPDIAFile><DownloadUrl>" + url + "</DownloadUrl><FileTitle>" + title + "</FileTitle>"
                + "<LaunchPoint>page</LaunchPoint><CallingProcess>host</CallingProcess>" + state + "</HPDIAFile>";
        }
    }

    /// <summary>
    /// Shares the collection with the other assistant tests, so none run alongside these over the
    /// static CommonUtils, registry and proxy state.
    /// </summary>
    [Collection("Assistant")]
    public class AssistantJobsTests
    {
        /// <summary>
        /// Compiled on the first .exe requested and kept for the process, so mcs runs once however
        /// many tests ask.
        /// </summary>
        private static byte[] installer;

        /// <summary>
        /// Puts the files on the world's download site: an .exe is the installer stand-in
        /// (stubs/Installer, built once with mcs), any other file a line of text.
        /// </summary>
        private static WebStandIn Site(AssistantWorld world, params string[] names)
        {
            // The site serves files from web/downloads under the world's root.
            var site = Path.Combine(world.Root, "web", "downloads");
            Directory.CreateDirectory(site);
            foreach (var name in names)
            {
                if (name.EndsWith(".exe"))
                {
                    if (installer == null)
                    {
                        var root = AppDomain.CurrentDomain.BaseDirectory;
                        // Walks up from the test binaries until a folder holding stubs is found.
                        while (!Directory.Exists(Path.Combine(root, "stubs")))
                            root = Path.GetDirectoryName(root.TrimEnd('/'));
                        var exe = Path.Combine(world.Root, "setup.exe");
                        // UseShellExecute false starts mcs directly. The output lands in this
                        // world's root and is read once into installer.
                        using (var mcs = Process.Start(new ProcessStartInfo("mcs", "-out:\"" + exe + "\" \"" + Path.Combine(root, "stubs", "Installer", "Setup.cs") + "\"") { UseShellExecute = false }))
                            mcs.WaitForExit();
                        installer = System.IO.File.ReadAllBytes(exe);
                    }
                    // Each .exe on the site holds the same bytes, whatever its name.
                    System.IO.File.WriteAllBytes(Path.Combine(site, name), installer);
                }
                else
                    System.IO.File.WriteAllText(Path.Combine(site, name), name);
            }
            var web = new WebStandIn(Path.Combine(world.Root, "web"));
            // Processes started through the world use the same site as in-process windows.
            world.Proxy = web.HttpUri.ToString();
            return web;
        }

        /// <summary>
        /// A download that never finishes: a listener that takes the connection and never answers.
        /// </summary>
        private static TcpListener Unfinished(out string url)
        {
            // Port 0 lets the system pick a free port; Start must come first so LocalEndpoint
            // carries it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The URL is https, but nothing ever accepts or answers, so a client that connects
            // stays waiting for the handshake.
            url = "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/slow.exe";
            return listener;
        }

        private static string Property(AssistantWorld world, string name)
        {
            var doc = new XmlDocument();
            // ReadWrite sharing lets this read while the running assistant still has the file
            // open.
            using (var stream = new FileStream(world.DataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                doc.Load(stream);
            // Returns null when the property element does not exist.
            return doc.SelectSingleNode("/HPDIAData/Properties/" + name)?.InnerText;
        }

        private static string[] Reports(string root, string page)
        {
            var log = Path.Combine(root, "web", "reports.log");
            // Empty rather than throwing before the first report, so polls on Length can start at
            // once.
            return System.IO.File.Exists(log) ? System.IO.File.ReadAllLines(log).Where(l => l.Contains(page)).ToArray() : new string[0];
        }

        private static Dictionary<string, string> Query(string report)
        {
            return report.Substring(report.IndexOf('?') + 1).Split('&').ToDictionary(p => p.Split('=')[0], p => Uri.UnescapeDataString(p.Split('=')[1].Replace('+', ' ')));
        }

        [Fact]
        public void Install_RunsTheInstallerAndWaits_OpenHandsOtherFilesToTheSystem()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "good.exe", "bad-3.exe", "readme.txt"))
            {
                string good = web.HttpsUri + "good.exe", bad = web.HttpsUri + "bad-3.exe", readme = web.HttpsUri + "readme.txt";
                using (var window = new MainWindow(world, web, MainWindow.File(good, "Good") + MainWindow.File(bad, "Bad") + MainWindow.File(readme, "Read me")))
                {
                    // Each row must reach download status 5 before its button is tried.
                    window.Until(() => new[] { good, bad, readme }.All(u => world.Status(u) == "5"));
                    // Each row's button is in view, at least where a click lands.
                    var downloads = window.Get<FlowLayoutPanel>("flpDownloads");
                    // Maps each action button's centre from button to screen to panel coordinates,
                    // then checks the point lies inside the panel's client area.
                    Assert.All(window.Rows, r => Assert.True(downloads.ClientRectangle.Contains(downloads.PointToClient(r.ActionButton.PointToScreen(
                        new Point(r.ActionButton.Width / 2, r.ActionButton.Height / 2))))));
                    Assert.True(window.Get<Button>("btnInstallAll").Enabled);
                    // Clicked on the UI thread; the test thread only watches the saved statuses.
                    window.Run(() => window.Row(good).ActionButton.PerformClick());
                    // While Good's InstallStatus is 1, Bad's button and Install All must be
                    // disabled.
                    window.Until(() => world.Status(good, "InstallStatus") == "1");
                    Assert.False(window.Row(bad).ActionButton.Enabled);
                    Assert.False(window.Get<Button>("btnInstallAll").Enabled);
                    // The buttons come back in list order once the install has ended, just after its status is saved.
                    window.Until(() => world.Status(good, "InstallStatus") == "3" && window.Row(readme).ActionButton.Enabled);
                    Assert.Equal("Installed: Good", window.Row(good).ProgressTextLabel.Text);
                    Assert.Equal("Reinstall", window.Row(good).ActionButton.Text);
                    // The installer's exit code is saved per file.
                    Assert.Equal("0", world.Status(good, "MainExitCode"));

                    window.Run(() => window.Row(bad).ActionButton.PerformClick());
                    // Bad's install ends in status 4, and its exit code shows in parentheses in
                    // the label.
                    window.Until(() => world.Status(bad, "InstallStatus") == "4" && window.Row(readme).ActionButton.Enabled);
                    Assert.Equal("Install failed (3): Bad", window.Row(bad).ProgressTextLabel.Text);
                    Assert.True(window.Row(good).ActionButton.Enabled);
                    // installs.log holds one "title - file" line for each install run, in the
                    // order they ran.
                    Assert.Equal("Good - good.exe\nBad - bad-3.exe\n", System.IO.File.ReadAllText(Path.Combine(world.Downloads, "installs.log")));

                    // No program opens a text file here (no xdg-open): the row shows the failure.
                    Assert.Equal("Open", window.Row(readme).ActionButton.Text);
                    window.Run(() => window.Row(readme).ActionButton.PerformClick());
                    // Opening the text file ends in status 6 rather than 4, and its label has no
                    // exit code.
                    window.Until(() => world.Status(readme, "InstallStatus") == "6");
                    Assert.Equal("Install failed : Read me", window.Row(readme).ProgressTextLabel.Text);
                }
            }
        }

        [Fact]
        public void InstallAll_InstallsEachInListOrder_WithTheFlagSavedMeanwhile()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "second.exe", "readme.txt", "first.exe"))
            {
                string first = web.HttpsUri + "first.exe", readme = web.HttpsUri + "readme.txt", second = web.HttpsUri + "second.exe";
                using (var window = new MainWindow(world, web, MainWindow.File(first, "First") + MainWindow.File(readme, "Read me") + MainWindow.File(second, "Second")))
                {
                    // Install All is enabled only after the downloads, so the click waits for
                    // both.
                    window.Until(() => new[] { first, readme, second }.All(u => world.Status(u) == "5") && window.Get<Button>("btnInstallAll").Enabled);
                    window.Click("btnInstallAll");
                    window.Until(() => world.Status(first, "InstallStatus") == "1");
                    // The flag is saved to the data file as soon as the first install starts.
                    Assert.Equal("True", Property(world, "InstallAll"));
                    // Both the second install ending and the flag reset are awaited together.
                    window.Until(() => world.Status(second, "InstallStatus") == "3" && Property(world, "InstallAll") == "False");
                    Assert.Equal("First - first.exe\nSecond - second.exe\n", System.IO.File.ReadAllText(Path.Combine(world.Downloads, "installs.log")));
                    // Installs started by Install All are saved with AttemptType 4.
                    Assert.Equal("4", world.Status(second, "AttemptType"));
                    // The text file in between is never installed by Install All.
                    Assert.Equal("0", world.Status(readme, "InstallStatus"));
                }
            }
        }

        [Fact]
        public void Feedback_OkSavesTheAnswerAndComment_WhichComeBackWhenOpenedAgain()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "readme.txt"))
            using (var window = new MainWindow(world, web, MainWindow.File(web.HttpsUri + "readme.txt", "Read me")))
            {
                window.Click("lnkFeedback");
                var feedback = MainWindow.Dialog<frmFeedback>();
                // Both this call and Answer go to the dialog's thread in order, so the fields are
                // set before OK is clicked.
                feedback.BeginInvoke((Action)(() => { feedback.optNo.Checked = true; feedback.txtComments.Text = "too slow"; }));
                MainWindow.Answer(feedback, DialogResult.OK);
                window.Until(() => Property(world, "FeedbackComment") == "too slow");
                // Choosing No is saved as FeedbackResponse 1.
                Assert.Equal("1", Property(world, "FeedbackResponse"));

                window.Click("lnkFeedback");
                feedback = MainWindow.Dialog<frmFeedback>();
                // A second opening shows what the first saved.
                Assert.True(feedback.optNo.Checked);
                Assert.Equal("too slow", feedback.txtComments.Text);
                MainWindow.Answer(feedback, DialogResult.Cancel);
                window.Until(() => !feedback.Visible);
            }
        }

        [Fact]
        public void ViewDownloads_HandsTheFolderToTheSystem_WhichHasNoOpenerHere()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "readme.txt"))
            using (var window = new MainWindow(world, web, MainWindow.File(web.HttpsUri + "readme.txt", "Read me")))
            {
                Exception error = null;
                var done = false;
                // The click runs inside try on the UI thread, so the exception is caught and
                // recorded there rather than escaping the message loop.
                window.Run(() => { try { window.Get<Button>("lnkDownloads").PerformClick(); } catch (Exception e) { error = e; } done = true; });
                window.Until(() => done);
                // Opening the folder fails with Win32Exception when no program is found to open
                // it.
                Assert.IsType<System.ComponentModel.Win32Exception>(error);
                // The failure leaves the window open.
                Assert.False(window.Closed);
            }
        }

        [Fact]
        public void Closing_AllDownloaded_ExitsAtOnceWithTheReport_AndTheHistorySizesALaterDownload()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "readme.txt"))
            {
                var readme = web.HttpsUri + "readme.txt";
                var history = Path.Combine(world.AppData, "HPDIAHistory.xml");
                // Both sessions use one world, so the second sees the first session's history.
                for (var session = 1; session <= 2; session++)
                {
                    using (var window = new MainWindow(world, web, MainWindow.File(readme, "Read me")))
                    {
                        // The first session has no history and advises 0 bytes. The second advises
                        // 10, the size of "readme.txt" saved by the first.
                        Assert.Equal(session == 1 ? 0UL : 10UL, window.Row(readme).Downloader.DownloadSizeAdvisory);
                        // The second session ends in status 6 where the first ended in 5.
                        window.Until(() => world.Status(readme) == (session == 1 ? "5" : "6"));
                        // With every row finished, closing shows no prompt.
                        window.Run(() => window.Form.Close());
                        window.WaitClosed();
                        // Closing deletes the data file and clears the session id.
                        Assert.False(System.IO.File.Exists(world.DataFile));
                        Assert.Null(CommonUtils.SessionID);
                    }
                    var sessions = new XmlDocument();
                    sessions.Load(history);
                    // One HPDIAData element is added to the history per session.
                    Assert.Equal(session, sessions.SelectNodes("/HPDIAHistory/HPDIASessions/HPDIAData").Count);
                    Assert.Equal("10", sessions.SelectSingleNode("//HPDIAFile/DownloadSize").InnerText);
                    Assert.Equal(session, Reports(world.Root, "AppSession").Length);
                    // Each closing sends one AppSession report with f7 1.
                    Assert.Equal("1", Query(Reports(world.Root, "AppSession").Last())["f7"]);
                }
            }
        }

        [Fact]
        public void Launcher_HandsRequestsAndRestartOverThePipe_WithEachAttemptAndTheSessionReported()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "tool.exe"))
            {
                string tool = web.HttpsUri + "tool.exe", late = web.HttpsUri + "late.txt";
                // The first launch starts the assistant; late.txt is not on the site yet.
                Assert.Contains("started", world.Launch(tool, "Tool", late, "Late"));
                // Tool reaches status 5 and Late status 4, each with one AppUsage report.
                AssistantWorld.WaitFor(() => world.Status(tool) == "5" && world.Status(late) == "4" && Reports(world.Root, "AppUsage").Length == 2);
                // Sorted by title in f5, so the checks do not depend on which attempt finished
                // first.
                var attempts = Reports(world.Root, "AppUsage").Select(Query).OrderBy(q => q["f5"]).ToArray();
                // Late's f7 is -1, which the reports test gives for DL.FileNotFound.
                Assert.Equal(new[] { "Late", "-1", "0" }, new[] { attempts[0]["f5"], attempts[0]["f7"], attempts[0]["f6"] });
                Assert.Equal(new[] { tool, "0", "0" }, new[] { attempts[1]["f4"], attempts[1]["f7"], attempts[1]["f6"] });

                // The file not found then appears: asked again, the failed row retries.
                System.IO.File.WriteAllText(Path.Combine(world.Root, "web", "downloads", "late.txt"), "late");
                // With the assistant running, a second launch hands the request over instead of
                // starting another process.
                Assert.Contains("handed 1", world.Launch(late, "Late"));
                AssistantWorld.WaitFor(() => world.Status(late) == "5" && Reports(world.Root, "AppUsage").Length == 3);
                var retry = Query(Reports(world.Root, "AppUsage").Last());
                // The retry is reported with f6 1, where first attempts carry 0.
                Assert.Equal(new[] { "1", "0" }, new[] { retry["f6"], retry["f7"] });

                using (var pipe = new NamedPipeClientStream(".", "HPDIAPipe", PipeDirection.Out))
                {
                    pipe.Connect(5000);
                    // Exactly the 8 bytes of "/Restart", with no terminator. Connect waits at most
                    // 5000 ms.
                    pipe.Write(Encoding.ASCII.GetBytes("/Restart"), 0, 8);
                }
                AssistantWorld.WaitFor(() => world.Assistant.HasExited);
                // The exit sends a single AppSession report with f7 2.
                Assert.Equal("2", Query(Reports(world.Root, "AppSession").Single())["f7"]);
                Assert.False(System.IO.File.Exists(world.DataFile));
            }
        }

        [Fact]
        public void Restart_RestoresTheRows_AndResumesInstallAllWhereItStopped()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world, "first.exe", "second.exe"))
            {
                string first = web.HttpsUri + "first.exe", second = web.HttpsUri + "second.exe";
                world.Launch(first, "First", second, "Second");
                AssistantWorld.WaitFor(() => world.Status(first) == "5" && world.Status(second) == "5");
                // The machine goes down while the first installs, in an Install All.
                world.Assistant.Kill();
                world.Assistant.WaitForExit();
                var doc = new XmlDocument();
                doc.Load(world.DataFile);
                doc.SelectSingleNode("//InstallAll").InnerText = "True";
                // [1] picks the first HPDIAFile within its parent, so only First is marked as
                // installing.
                doc.SelectSingleNode("//HPDIAFile[1]/InstallStatus").InnerText = "1";
                doc.Save(world.DataFile);

                // Started with /Restart so it reads the saved data file.
                world.Assistant = Process.Start(world.Mono("SolutionsFrameworkService.HPDIA.exe", "/Restart"));
                AssistantWorld.WaitFor(() => world.Status(second, "InstallStatus") == "3" && Property(world, "InstallAll") == "False");
                // First, marked as installing, is taken as complete and is not installed again.
                Assert.Equal("3", world.Status(first, "InstallStatus"));
                // Only Second runs, so the log has one line.
                Assert.Equal("Second - second.exe\n", System.IO.File.ReadAllText(Path.Combine(world.Downloads, "installs.log")));
                // With work done on restart, the process keeps running.
                Assert.False(world.Assistant.HasExited);
            }
        }

        /// <summary>
        /// states is a comma list with one entry per row. "D" or "D:I" sets DownloadStatus and
        /// InstallStatus, and "-" sets neither. Appending ":0" defaults the install status: "5"
        /// becomes "5:0" and gives "0", and "5:3" becomes "5:3:0" and gives "3". Rows are titled
        /// F0, F1, and so on.
        /// </summary>
        private static string Rows(string states, Func<int, string, string> url)
        {
            return string.Concat(states.Split(',').Select((state, i) => MainWindow.File(url(i, state), "F" + i, state == "-" ? "" : "<DownloadStatus>"
                + state.Split(':')[0] + "</DownloadStatus><InstallStatus>" + (state + ":0").Split(':')[1] + "</InstallStatus>")));
        }

        [Theory]
        [InlineData("5,5", true, true)]
        [InlineData("5,6", true, true)]
        [InlineData("5,3", true, false)]
        [InlineData("5,-", true, false)]
        [InlineData("5", false, false)]
        public void InstallAllButton_ShownFromTheSecondRow_EnabledWhenAllEndedAndTwoDownloaded(string states, bool shown, bool enabled)
        {
            // The listener keeps a "-" row downloading for the whole test.
            string slow;
            var listener = Unfinished(out slow);
            try
            {
                using (var world = new AssistantWorld())
                using (var window = new MainWindow(world, null, Rows(states, (i, state) => state == "-" ? slow : "https://localhost/f" + i + ".exe")))
                {
                    // Checked as soon as the constructor reports ready.
                    Assert.Equal(shown, window.Get<Button>("btnInstallAll").Visible);
                    Assert.Equal(enabled, window.Get<Button>("btnInstallAll").Enabled);
                }
            }
            finally
            {
                // Stopped in finally, so the port is freed even when an assert fails.
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(DialogResult.Cancel)]
        [InlineData(DialogResult.No)]
        [InlineData(DialogResult.Yes)]
        public void ExitPrompt_WithADownloadUnfinished_CancelStays_NoHidesToTheTray_YesExits(DialogResult answer)
        {
            string slow;
            var listener = Unfinished(out slow);
            try
            {
                using (var world = new AssistantWorld())
                using (var window = new MainWindow(world, null, MainWindow.File(slow, "Slow")))
                {
                    window.Run(() => window.Form.Close());
                    var prompt = MainWindow.Dialog<ExitPrompt>();
                    MainWindow.Answer(prompt, answer);
                    window.Until(() => !prompt.Visible);
                    if (answer == DialogResult.Cancel)
                        Assert.True(window.Form.Visible);
                    if (answer == DialogResult.No)
                    {
                        // No hides the window and shows the tray balloon.
                        window.Until(() => !window.Form.Visible);
                        Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.GetType().Name == "BalloonWindow" && f.Visible);
                        // The tray menu's Open brings the window back; Exit then closes it.
                        window.Click("mnuOpen");
                        window.Until(() => window.Form.Visible);
                        window.Click("mnuExit");
                    }
                    if (answer != DialogResult.Cancel)
                    {
                        window.WaitClosed();
                        Assert.False(System.IO.File.Exists(world.DataFile));
                        // Exiting cancels the unfinished download.
                        window.Until(() => window.Rows[0].Downloader.DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Cancelled);
                    }
                    // Whatever the answer, no prompt stays visible.
                    Assert.Empty(Application.OpenForms.OfType<ExitPrompt>().Where(f => f.Visible));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void Reports_CarryTheStatusCodes_TheTimeOfTheAttemptsKind_AndErrorsCutTo200()
        {
            using (var world = new AssistantWorld())
            using (var web = Site(world))
            {
                // Set directly because no window is built here.
                WebRequest.DefaultWebProxy = new WebProxy(web.HttpUri, true);
                // 250 characters, so the cut to 200 shows.
                var error = new string('e', 250);
                // Each tuple holds the download status, the install status, the third argument,
                // and the expected f7 and f8. DL maps to f7 as Downloaded 0, Cancelled 1, Failed
                // 2, AlreadyDownloaded 3 and FileNotFound -1. IS maps to f8 as NotInstalled and
                // Failed -1, Installed 0, FileNotFound 3, Exception 4, InvalidSignature 5 and
                // AppClosing 6.
                var cases = new[]
                {
                    (DL.Downloaded, IS.NotInstalled, 0, "0", "-1"), (DL.Cancelled, IS.NotInstalled, 1, "1", "-1"),
                    (DL.Failed, IS.NotInstalled, 0, "2", "-1"), (DL.AlreadyDownloaded, IS.NotInstalled, 0, "3", "-1"),
                    (DL.FileNotFound, IS.NotInstalled, 0, "-1", "-1"), (DL.Downloaded, IS.Installed, 2, "0", "0"),
                    (DL.Downloaded, IS.Failed, 3, "0", "-1"), (DL.Downloaded, IS.FileNotFound, 4, "0", "3"),
                    (DL.Downloaded, IS.Exception, 5, "0", "4"), (DL.Downloaded, IS.InvalidSignature, 2, "0", "5"),
                    (DL.Downloaded, IS.AppClosing, 2, "0", "6")
                };
                // Only the case with third argument 1 carries the long error, and only the case
                // with 3 carries an exit code.
                foreach (var c in cases)
                    Reporting.SendIISLog(new WebDownloaderInstaller
                    {
                        RemoteFileUrl = "https://localhost/a b.exe", FileTitle = "A", CallingProcess = "host", LaunchPoint = "page",
                        DownloadStatus = c.Item1, InstallStatus = c.Item2, DownloadTime = 7, InstallTime = 9,
                        ErrorText = c.Item3 == 1 ? error : "", MainExitCode = c.Item3 == 3 ? "3" : null
                    }, c.Item3);
                var sent = Reports(world.Root, "AppUsage").Select(Query).ToArray();
                Assert.Equal(cases.Length, sent.Length);
                // A third argument of 0 or 1 reports DownloadTime 7 in f10 and leaves out f11; any
                // larger value reports InstallTime 9 in f11 and leaves out f10.
                for (var i = 0; i < cases.Length; i++)
                {
                    Assert.Equal(new[] { cases[i].Item4, cases[i].Item5, cases[i].Item3 <= 1 ? "7" : "9" },
                        new[] { sent[i]["f7"], sent[i]["f8"], sent[i][cases[i].Item3 <= 1 ? "f10" : "f11"] });
                    Assert.False(sent[i].ContainsKey(cases[i].Item3 <= 1 ? "f11" : "f10"));
                }
                // The URL comes back intact, space included, once Query unescapes it.
                Assert.Equal("https://localhost/a b.exe", sent[0]["f4"]);
                Assert.Equal(200, sent[1]["f14"].Length);
                Assert.False(sent[0].ContainsKey("f14") || sent[0].ContainsKey("f12"));
                // Case 6 is the one with MainExitCode 3.
                Assert.Equal("3", sent[6]["f12"]);

                // A session report with only a code carries f7 alone.
                Reporting.SendIISLog(2);
                // With more arguments, the code, number and text fill f7, f10 and f11, and the
                // error in f12 is cut to 200.
                Reporting.SendIISLog(3, 2, "a b", error);
                var sessions = Reports(world.Root, "AppSession").Select(Query).ToArray();
                Assert.Equal("2", sessions[0]["f7"]);
                Assert.False(sessions[0].ContainsKey("f10") || sessions[0].ContainsKey("f11") || sessions[0].ContainsKey("f12"));
                Assert.Equal(new[] { "3", "2", "a b" }, new[] { sessions[1]["f7"], sessions[1]["f10"], sessions[1]["f11"] });
                Assert.Equal(200, sessions[1]["f12"].Length);
                // Cleared here since no MainWindow Dispose will do it.
                WebRequest.DefaultWebProxy = null;
            }
        }

        [Fact]
        public void TrayText_CountsEachRowByItsDownloadAndItsInstall()
        {
            string slow;
            var listener = Unfinished(out slow);
            try
            {
                using (var world = new AssistantWorld())
                using (var window = new MainWindow(world, null, Rows("5:3,5:4,2,3,4,6,5:1,-", (i, state) => state == "-" ? slow : "https://localhost/f" + i + ".exe")))
                {
                    // Setting a balloon is what refreshes the tray counts.
                    window.Run(() => window.Form.SetNotifyBalloon(1, "counts", ToolTipIcon.Info));
                    // The counts add to 10 across 8 rows, because a row counts once for its
                    // download and once for its install.
                    var counts = "1 downloading\r\n4 downloaded\r\n1 installing\r\n1 installed\r\n1 cancelled\r\n2 failed";
                    // Tag holds the count text the tooltip is built from.
                    window.Until(() => (string)window.Form.ntiSysTray.Tag == counts);
                    // The tooltip text is set through NotifyIcon's private field "text"; the
                    // Windows-only "added" flag it reads next is missing here, and the call fails.
                    Assert.Equal("Download and Install Assistant\r\n" + counts, window.Form.ntiSysTray.Text);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData("5:0", "False", true)]
        [InlineData("1", "False", true)]
        [InlineData("5:3", "False", false)]
        [InlineData("5:1", "False", false)]
        [InlineData("5:1,5:4", "True", true)]
        [InlineData("5:1,5:4", "False", false)]
        public void Restart_StaysOnlyWithSomethingToDownloadOrInstall(string states, string installAll, bool stays)
        {
            using (var world = new AssistantWorld())
            using (var window = new MainWindow(world, null, Rows(states, (i, state) => "http://localhost/f" + i + ".exe"), "<InstallAll>" + installAll + "</InstallAll>", true))
            {
                // A window that stays clears IsRestartFromRunOnce; one with nothing left to do
                // closes itself.
                if (stays)
                    window.Until(() => !window.Form.IsRestartFromRunOnce);
                else
                    window.WaitClosed();
                Assert.Equal(stays, !window.Closed);
                // An install left running is taken as complete.
                Assert.DoesNotContain(window.Rows, r => r.Downloader.InstallStatus == IS.Installing);
            }
        }
    }
}
