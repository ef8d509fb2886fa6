/*
 * Shows a window and tray icon that download, and optionally install, the files listed in an XML
 * data file, with one row per file holding a progress bar, status labels and an action button. On
 * load the data file must exist and carry the current session's ID. BootStrapper then localizes
 * the UI, writes a RunOnce restart entry and creates the view-model list. XML processing starts on
 * first activation, or at once when launched with /Restart, and then decides whether to stay. More
 * URLs arrive over a named pipe on a worker thread and are passed to ProcessXmlData on the UI
 * thread, which adds or retries rows through CreateDownloader. Closing cancels unfinished
 * downloads, waits for logging threads and may send a report, archive the data into a history file
 * and delete it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace SolutionsFrameworkService.HPDIA.Views
{
    /// <summary>
    /// Each WebDownloaderVM is tied to one row of controls and raises download and install events.
    /// These events drive the taskbar progress, the Install All button and background log threads.
    /// </summary>
    internal class frmMain : Form
    {
        /// <summary>
        /// Per-user RunOnce key. BootStrapper stores a value named after the product that
        /// relaunches the executable with /Restart. ExitRoutine removes that value on a normal
        /// exit, so it is left in place only when the session ends.
        /// </summary>
        private const string runOnceKey = "Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce";
        private DateTime appStartTime = DateTime.Now;
        /// <summary>
        /// One view model per distinct download URL, in creation order. Install All and the reboot
        /// processor both work through it by index. It is created only in BootStrapper, so it stays
        /// null when bootstrapping fails.
        /// </summary>
        private List<ViewModels.WebDownloaderVM> downloadVMList;
        /// <summary>
        /// When true, FormClosing skips the exit prompt and runs ExitRoutine. It also stops the
        /// install loops and cancels the NotifyWait delay.
        /// </summary>
        internal bool IsFormCloseNow = false;
        /// <summary>
        /// A single flag, not a counter: OnInstallInit sets it and OnInstallComplete clears it.
        /// While it is set, Install All is not enabled and no report is sent at shutdown.
        /// </summary>
        internal bool IsAnyInstalling = false;
        /// <summary>
        /// True while an Install All sequence runs. It is also written to the XML InstallAll
        /// property, so after a restart the items after the one left Installing are still
        /// installed.
        /// </summary>
        internal bool IsInstallAll = false;
        /// <summary>
        /// Set in BootStrapper when the first command-line argument is exactly "/Restart". It
        /// routes ProcessXmlData to PostRebootProcessor and is passed to every log call.
        /// </summary>
        internal bool IsRestartFromRunOnce = false;
        /// <summary>
        /// Set by the session-ending event, by a "/Restart" pipe message or by a shutdown close
        /// reason. It stops pipe relistening and makes ExitRoutine take its shutdown branch.
        /// </summary>
        internal bool IsWindowsEnding = false;
        /// <summary>
        /// True once no item is at or below Downloading. It is cleared whenever a download or retry
        /// starts, and while true, closing skips the exit prompt.
        /// </summary>
        private bool AllDownloaded = false;
        /// <summary>
        /// Holds the last caught exception message, which SendReport includes in its summary log.
        /// </summary>
        private string ErrorText = string.Empty;
        /// <summary>
        /// Stays true until the first Activated event. Until then each refresh timer tick pulls the
        /// window to the foreground.
        /// </summary>
        private bool isFirstTime = true;
        /// <summary>
        /// Cleared by the first ProcessXmlData call, so the first activation does not process the
        /// XML again after the restart path has already done so.
        /// </summary>
        private bool startupProcessXml = true;
        /// <summary>
        /// When true, ExitRoutine cancels the close and hides the window instead of sending the
        /// report.
        /// </summary>
        private bool ShowFeedback = false;
        /// <summary>
        /// Keeps a normal exit from sending the report more than once.
        /// </summary>
        private bool ReportSent = false;
        private frmFeedback feedbackForm;
        private bool IsFeedbackObtained = false;
        /// <summary>
        /// -1 means no answer. ShowFeedbackWindow maps 0 to yes, 1 to no and 2 to unsure.
        /// BootStrapper restores the value from the XML.
        /// </summary>
        private int FeedbackResponse = -1;
        private string FeedbackComment = string.Empty;
        /// <summary>
        /// Started at most once by CollectSysInfoAsync; SendReport joins it before reporting.
        /// </summary>
        private Thread sysInfoThread = null;
        /// <summary>
        /// Set by SetNotifyBalloon and polled by NotifyWait, so that a newer balloon ends the older
        /// wait early.
        /// </summary>
        private bool newBalloonNotification;
        /// <summary>
        /// Every per-attempt log thread is kept here so SendReport can join them all before sending
        /// the summary.
        /// </summary>
        private List<Thread> sendLogThreadList;
        /// <summary>
        /// The current one-instance pipe server. It is replaced after every client connection and
        /// set to null on close, which stops the callback from relistening.
        /// </summary>
        private NamedPipeServerStream pipeServer;

        private IContainer components;
        private PictureBox pictureBox1;
        private Label lblTitle;
        internal NotifyIcon ntiSysTray;
        private Controls.HPButton btnInstallAll;
        private Button lnkDownloads;
        private Label lblStatus;
        private Controls.HPButton btnAction;
        private FlowLayoutPanel flpMain;
        private FlowLayoutPanel flpTitleLogo;
        private FlowLayoutPanel flpDownloads;
        private TableLayoutPanel tblDownload;
        private Controls.HPProgressBar pbrStatus;
        private TableLayoutPanel tblBottom;
        private FlowLayoutPanel flpStatus;
        private Label lblFileName;
        private ContextMenuStrip cmsMain;
        private ToolStripMenuItem mnuOpen;
        private ToolStripMenuItem mnuExit;
        private Button lnkFeedback;
        private System.Windows.Forms.Timer tmrRefresh;
        internal ToolTip tlpProgress;
        private System.Windows.Forms.Timer tmrRebootProcessor;

        internal frmMain()
        {
            InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The tray icon stays hidden until the first activation, so nothing appears when the
            // app quits during load.
            ntiSysTray.Visible = false;

            Utils.CommonUtils.InitFolders();

            bool quitApp = true;
            Properties.Resources.ResourceManager.GetStream("HPDIA_Trans.xml");
            // Debug logging is set up from a registry path and the app data folder. Every later
            // log call checks DebugLog.isDebug first.
            DebugLog.Initialize(
                "SOFTWARE\\" + Utils.CommonUtils.Get64BitPath() + "\\MellaDor\\CPSS\\ActiveCheck", 
                Utils.CommonUtils.AppDataFolder,
                "HPDIA");
            if (DebugLog.isDebug) DebugLog.debugMessage("============Begin " + Application.ProductName + " v" + Application.ProductVersion + "============", DebugLog.IndentType.None);
            // The window is kept only when the data file exists and BootStrapper returns true; in
            // every other case quitApp stays true.
            if (File.Exists(Utils.CommonUtils.HPDIADataXmlFile))
            {
                // only show our window if the HPDIAData file exists.
                Icon = Properties.Resources.HPSA_updater;
                ntiSysTray.Icon = Properties.Resources.HPSA_updater;

                lnkDownloads.ForeColor = ColorTranslator.FromHtml("#007DBA");
                lnkFeedback.ForeColor = ColorTranslator.FromHtml("#007DBA");

                if (BootStrapper())
                {
                    quitApp = false;
                }
                else
                {
                    // should only get here if we don't have any HPSA metadata xml available.  Do not show anything.
                    quitApp = true;
                }
            }
            // IsFormCloseNow is set before Close so FormClosing skips the prompt. The return means
            // no pipe listener or timer is started.
            if (quitApp)
            {
                IsFormCloseNow = true;
                Close();
                return;
            }
            // Pipe listening starts only after a successful bootstrap, so later launches can hand
            // URLs only to a form that is already set up.
            ListenForPipeRequests();
            // The restart path processes the XML at once. The normal path starts a 300 ms timer
            // that keeps forcing the window forward until activation triggers processing.
            if (IsRestartFromRunOnce)
            {
                // load the xmldoc and process any resident files until the user indicates finish
                ProcessXmlData();
            }
            else
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("enabling timer in load", DebugLog.IndentType.None);
                tmrRefresh.Interval = 300;
                tmrRefresh.Enabled = true;
            }
        }

        /// <summary>
        /// Returns true only when all of the following hold: the data file's first HPDIAFile has a
        /// title (or one derived from its URL), localization is not yet initialized, and the stored
        /// SessionID equals the current one. On success it restores feedback state, localizes the
        /// UI, writes RunOnce, hooks session ending and creates downloadVMList. Any exception is
        /// logged to ErrorText and gives false.
        /// </summary>
        private bool BootStrapper()
        {
            if (DebugLog.isDebug) DebugLog.debugMessage("BootStrapper entered", DebugLog.IndentType.Indent);
            bool bootstrapped = false;
            try
            {
                // is this a restart?
                string[] args = Environment.GetCommandLineArgs();
                // Only the first argument is checked, with an exact case-sensitive match.
                if (args.Length > 1 && args[1] == "/Restart") IsRestartFromRunOnce = true;
                if (DebugLog.isDebug) DebugLog.debugMessage("args.length=" + args.Length.ToString() + "; IsRestartFromRunOnce="+IsRestartFromRunOnce.ToString(), DebugLog.IndentType.None);
                XmlDocument xDoc = null;
                if (DebugLog.isDebug) DebugLog.debugMessage("loading HPDIADataXmlFile to look for first valid download request", DebugLog.IndentType.None);
                Utils.XmlUtils.LoadOrSaveXMLDoc(ref xDoc, Utils.CommonUtils.HPDIADataXmlFile);
                // Only the first HPDIAFile is examined. If it or its FileTitle is missing, the
                // next line throws and the catch below makes the result false.
                XmlNode firstValidNode = xDoc.DocumentElement.SelectSingleNode("HPDIAFiles/HPDIAFile");
                string firstFileTitle = firstValidNode.SelectSingleNode("FileTitle").InnerText;
                if (firstFileTitle == null || firstFileTitle == string.Empty)
                {
                    // file title is missing so derive it from url
                    string url = firstValidNode.SelectSingleNode("DownloadUrl").InnerText;
                    firstFileTitle = url.Substring(url.LastIndexOf("/") + 1);
                }
                if (firstFileTitle == null || firstFileTitle == string.Empty)
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage("No valid download requests found in xml", DebugLog.IndentType.None);
                }   
                else
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage("First valid file to download: " + firstFileTitle, DebugLog.IndentType.None);

                    // When localization is already initialized, none of the setup below runs and
                    // the method returns false.
                    if (!Utils.Localization.Initialized)
                    {
                        // only set up the form if it hasn't already been set up by a previous call
                        XmlNode propNode = xDoc.DocumentElement.SelectSingleNode("Properties");
                        XmlNode xSessionID = propNode.SelectSingleNode("SessionID");
                        // The data must carry a SessionID equal to the current one; otherwise it
                        // belongs to another session and nothing is shown.
                        if (xSessionID != null && Utils.CommonUtils.SessionID == xSessionID.InnerText)
                        {
                            if (DebugLog.isDebug) DebugLog.debugMessage("Looking for lang country", DebugLog.IndentType.None);
                            // Defaults are "en" and "us". The language is lower-cased and the
                            // country is kept as written.
                            string lang = "en";
                            string country = "us";
                            if (propNode != null)
                            {
                                XmlNode xLang = propNode.SelectSingleNode("Language");
                                if (xLang != null) lang = xLang.InnerText.ToLower();
                                XmlNode xCountry = propNode.SelectSingleNode("Country");
                                if (xCountry != null) country = xCountry.InnerText;
                            }
                            if (DebugLog.isDebug) DebugLog.debugMessage("Lang=" + lang + " country=" + country, DebugLog.IndentType.None);
                            XmlNode xFeedbackResponse = propNode.SelectSingleNode("FeedbackResponse");
                            XmlNode xFeedbackComment = propNode.SelectSingleNode("FeedbackComment");
                            // Feedback is restored only when both nodes exist. A response that
                            // Convert.ToInt16 cannot parse leaves FeedbackResponse at -1, but the
                            // comment is still taken.
                            if (xFeedbackResponse != null && xFeedbackComment != null)
                            {
                                try
                                {
                                    FeedbackResponse = Convert.ToInt16(xFeedbackResponse.InnerText);
                                }
                                catch { }
                                FeedbackComment = xFeedbackComment.InnerText;
                            }

                            Utils.Localization.Instance.Initialize(lang, country);

                            Text = Utils.Localization.Instance.GetTranslationFromKey("App_Title");
                            // If the translated title starts with "IXVEVO", the subtitle is shown
                            // in the label instead of repeating the window title.
                            if (Text.StartsWith("IXVEVO"))
                            {
                                lblTitle.Text = Utils.Localization.Instance.GetTranslationFromKey("App_SubTitle");
                            }
                            else
                            {
                                lblTitle.Text = Text;
                            }
                            if (DebugLog.isDebug) DebugLog.debugMessage("Localizing UI elements", DebugLog.IndentType.None);
                            Utils.Localization.Instance.SetRTLMode(this);
                            btnAction.Text = Utils.Localization.Instance.GetTranslationFromKey("Button_Install");
                            btnInstallAll.Text = Utils.Localization.Instance.GetTranslationFromKey("Button_InstallAll");
                            // The Install button's minimum size is set to the Install All button's
                            // current size so both match. AdjustButtonWidth widens both later.
                            btnAction.MinimumSize = btnInstallAll.Size;
                            if (DebugLog.isDebug) DebugLog.debugMessage("btnInstall.Size: " + btnAction.Size.Width.ToString() + "; " + btnAction.Size.Height.ToString(), DebugLog.IndentType.None);

                            lnkDownloads.Text = Utils.Localization.Instance.GetTranslationFromKey("Link_Downloads");
                            lnkFeedback.Text = Utils.Localization.Instance.GetTranslationFromKey("Feedback");

                            mnuExit.Text = Utils.Localization.Instance.GetTranslationFromKey("SysTrayMenu_Exit");
                            mnuOpen.Text = Utils.Localization.Instance.GetTranslationFromKey("SysTrayMenu_Open");

                            // The first row shows the translated Initializing text followed by the
                            // first file title until its download starts reporting.
                            lblStatus.Text = Utils.Localization.Instance.GetTranslationFromKey("ProgressStatus_Initializing") + " " + firstFileTitle;

                            // Set up a fail safe method to allow this app to be restarted during windows session restart
                            try
                            {
                                if (DebugLog.isDebug) DebugLog.debugMessage("Setting up fail safe app execution point at startup for current user", DebugLog.IndentType.None);
                                // CreateSubKey opens or creates the key. The executable path is
                                // quoted so paths with spaces survive. A failure is only recorded
                                // in ErrorText and does not stop bootstrapping.
                                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(runOnceKey))
                                    rk.SetValue(Application.ProductName, "\"" + Application.ExecutablePath + "\" /Restart");
                            }
                            catch (Exception exc)
                            {
                                ErrorText = "Exception setting RunOnce: " + exc.Message;
                                if (DebugLog.isDebug) DebugLog.debugMessage(ErrorText, DebugLog.IndentType.None);
                            }
                            // The handler only sets IsWindowsEnding, so a later FormClosing treats
                            // the close as a shutdown and skips the prompt.
                            SystemEvents.SessionEnding += new SessionEndingEventHandler(SystemEvents_SessionEnding);

                            // This is the only place the list is created, so every later list
                            // access depends on this path having been reached.
                            downloadVMList = new List<ViewModels.WebDownloaderVM>();
                            bootstrapped = true;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorText = "Exception in BootStrapper: " + exc.Message;
                if (DebugLog.isDebug) DebugLog.debugMessage(ErrorText + "\r\n" + exc.StackTrace, DebugLog.IndentType.None);
            }
            if (DebugLog.isDebug) DebugLog.debugMessage("BootStrapper exiting, returning " + bootstrapped.ToString(), DebugLog.IndentType.Outdent);
            return bootstrapped;
        }

        /// <summary>
        /// With an empty urlRequest, creates downloaders for every child of HPDIAFiles, refreshes
        /// Install All and restores IsInstallAll from the XML. With a URL, it creates or retries
        /// only the first HPDIAFile whose DownloadUrl matches exactly; no match adds nothing.
        /// Afterwards it either runs the post-reboot decision or re-arms the refresh timer.
        /// </summary>
        private void ProcessXmlData(string urlRequest = "")
        {
            // Cleared before any work, so the first activation will not call this again even if
            // processing below throws.
            startupProcessXml = false;
            if (DebugLog.isDebug) DebugLog.debugMessage("ProcessXmlData entered, urlRequest=" + urlRequest, DebugLog.IndentType.Indent);
            try
            {
                XmlDocument xDoc = null;
                // process the xml metadata
                Utils.XmlUtils.LoadOrSaveXMLDoc(ref xDoc, Utils.CommonUtils.HPDIADataXmlFile);

                if (urlRequest == string.Empty)
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage("metadata file is loaded, enumerating entries", DebugLog.IndentType.None);

                    // for the initial batch of files from Meta Data
                    foreach (XmlNode xFileNode in xDoc.DocumentElement.SelectSingleNode("HPDIAFiles").ChildNodes)
                    {
                        // Every child node of HPDIAFiles is passed on. A node without a
                        // DownloadUrl child throws, and the catch below then skips the rest of the
                        // batch.
                        CreateDownloader(xFileNode);
                    }
                    SetInstallAllButtonState();
                    // Restored after the rows exist, so PostRebootProcessor and the reboot timer
                    // can resume an interrupted Install All.
                    IsInstallAll = GetInstallAllFromXmlData(xDoc);
                }
                else
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage("metadata file is loaded, checking for entry for " + urlRequest, DebugLog.IndentType.None);
                    // callback instructs us to create another one

                    // for the subsequent file
                    XmlNode xFileNode = null;
                    foreach (XmlNode xCandidate in xDoc.DocumentElement.SelectNodes("HPDIAFiles/HPDIAFile"))
                    {
                        XmlNode xUrl = xCandidate.SelectSingleNode("DownloadUrl");
                        // Exact, case-sensitive comparison here. CreateDownloader then matches
                        // against existing rows case-insensitively.
                        if (xUrl != null && xUrl.InnerText == urlRequest)
                        {
                            xFileNode = xCandidate;
                            break;
                        }
                    }
                    if (xFileNode != null)
                    {
                        CreateDownloader(xFileNode);
                    }
                }
                // Restart mode decides whether to stay. Otherwise the refresh timer is re-armed;
                // because isFirstTime is already false, its next tick stops it and runs the
                // one-off work.
                if (IsRestartFromRunOnce)
                {
                    PostRebootProcessor();
                }
                else
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage("Forcing foreground", DebugLog.IndentType.None);
                    Utils.WindowForeground.BringToFront(this);
                    tmrRefresh.Interval = 300;
                    tmrRefresh.Enabled = true;
                }
            }
            catch (Exception exc)
            {
                ErrorText = "Exception in ProcessXmlData: " + exc.Message;
                if (DebugLog.isDebug) DebugLog.debugMessage(ErrorText + "\r\n" + exc.StackTrace, DebugLog.IndentType.None);
            }
            if (DebugLog.isDebug) DebugLog.debugMessage("ProcessXmlData exiting", DebugLog.IndentType.Outdent);
        }

        /// <summary>
        /// Two phases. Before the first activation, each tick brings a visible window to the front.
        /// After it, the next tick disables the timer, starts the one-time system info thread and
        /// scrolls and repaints the rows.
        /// </summary>
        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            if (DebugLog.isDebug) DebugLog.debugMessage("timer click, isFirstTime=" + isFirstTime.ToString(), DebugLog.IndentType.None);
            if (isFirstTime)
            {
                if (Visible)
                {
                    // keep forcing us into the foreground until we get the user's attention
                    if (DebugLog.isDebug) DebugLog.debugMessage("Forcing foreground", DebugLog.IndentType.None);
                    Utils.WindowForeground.BringToFront(this);
                }
            }
            else
            {
                tmrRefresh.Enabled = false;
                CollectSysInfoAsync();
                Utils.WindowForeground.BringToFront(this);
                if (downloadVMList != null && downloadVMList.Count > 0)
                {
                    // in case the finish button gets bumped off the view by flpDownloads, force control visbility
                    flpDownloads.ScrollControlIntoView(downloadVMList[downloadVMList.Count - 1].ProgressTextLabel);
                    // Repaints every progress bar so no stale drawing remains after the layout
                    // changes.
                    foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
                    {
                        // refresh any status bars that may have data left over
                        vm.ProgressBarStatus.Invalidate();
                    }
                }
            }
        }

        /// <summary>
        /// Starts collection at most once per run, at below-normal priority. SendReport later joins
        /// this thread so the collected data is complete before reporting.
        /// </summary>
        private void CollectSysInfoAsync()
        {
            if (sysInfoThread == null)
            {
                sysInfoThread = new Thread(Utils.SysInfo.CollectSystemInfo);
                sysInfoThread.Priority = ThreadPriority.BelowNormal;
                sysInfoThread.Start();
            }
        }

        /// <summary>
        /// Looks for an existing row with the same URL, ignoring case. If the row is Cancelled,
        /// Failed or FileNotFound, its download restarts; any other state leaves it alone. A new
        /// URL uses the designer row when the list is empty, or a cloned row otherwise. The new row
        /// is wired to this form's handlers, added to the list and started.
        /// </summary>
        private void CreateDownloader(XmlNode HPDIAFileNode)
        {
            string URL = HPDIAFileNode.SelectSingleNode("DownloadUrl").InnerText;
            ViewModels.WebDownloaderVM foundWebDownloaderVM = null;
            // The loop does not stop at a match, so with duplicate URLs in the list the last match
            // wins.
            foreach (ViewModels.WebDownloaderVM tempVM in downloadVMList)
            {
                if (URL.ToLower() == tempVM.Downloader.RemoteFileUrl.ToLower())
                {
                    foundWebDownloaderVM = tempVM;
                }
            }
            if (foundWebDownloaderVM != null)
            {
                // file url is already in the list
                // Download status cancelled, failed or file not found
                // means it's OK to retry
                if (foundWebDownloaderVM.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.Cancelled ||
                    foundWebDownloaderVM.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.Failed ||
                    foundWebDownloaderVM.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.FileNotFound)
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage(URL + " already in the list, status=" + foundWebDownloaderVM.Downloader.DownloadStatus + "; restarting download", DebugLog.IndentType.None);
                    foundWebDownloaderVM.StartDownload(true);
                }
                else
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage(URL + " already in the list, ignoring", DebugLog.IndentType.None);
                }
            }
            else
            {
                // file url could not be found in the list
                // create a new downloader
                ViewModels.WebDownloaderVM webDownloaderVM = null;
                // The first item reuses the designer-built row, so no layout changes are needed.
                if (downloadVMList.Count == 0)
                {
                    if (DebugLog.isDebug) DebugLog.debugMessage("Creating downloader for first item", DebugLog.IndentType.None);
                    // this is the first item to download, not yet added to the list
                    webDownloaderVM = new ViewModels.WebDownloaderVM(this, HPDIAFileNode, btnAction, pbrStatus, lblStatus, lblFileName);
                }
                else
                {
                    // The row height used to grow the panel and the form; the designer value is
                    // 54.
                    int deltaHeight = tblDownload.Height;
                    if (DebugLog.isDebug) DebugLog.debugMessage("Window height: " + Height.ToString(), DebugLog.IndentType.None);
                    // already have some items in the list, must make the window taller and add another table
                    if (downloadVMList.Count == 1)
                    {
                        //add Install All button
                        btnInstallAll.Visible = true;
                    }
                    if (DebugLog.isDebug) DebugLog.debugMessage("downloadVMList.Count: " + downloadVMList.Count.ToString(), DebugLog.IndentType.None);
                    // The second and third items each add one row height. With a 54-pixel row,
                    // flpDownloads grows from 58 to 112 and then 166, held by its 162 maximum
                    // height, and the form's minimum height goes from 190 to 244 and then 298.
                    if (downloadVMList.Count < 3)
                    {
                        if (DebugLog.isDebug) DebugLog.debugMessage("Increasing height by " + deltaHeight.ToString(), DebugLog.IndentType.None);
                        // add another row height when the download items are less than 3
                        flpDownloads.Height += deltaHeight;
                        MinimumSize = new Size(MinimumSize.Width, MinimumSize.Height + deltaHeight);
                    }
                    // From the fourth item the panel no longer grows and scrolls instead. The
                    // bottom table is narrowed and its right margin widened by the scroll bar
                    // width to stay aligned with the rows.
                    if (downloadVMList.Count == 3)
                    {
                        // limit the table height, the table is scrollable from here on
                        if (DebugLog.isDebug) DebugLog.debugMessage("download count so far is 3, this is 4th one, so reducing progressbar, status label and bottom table widths by scrollbar width", DebugLog.IndentType.None);
                        tblBottom.Margin = new Padding(tblBottom.Margin.Left, tblBottom.Margin.Top, tblBottom.Margin.Right + SystemInformation.VerticalScrollBarWidth, tblBottom.Margin.Bottom);
                        tblBottom.Size = new Size(tblBottom.Size.Width - SystemInformation.VerticalScrollBarWidth, tblBottom.Size.Height);
                    }
                    SuspendLayout();
                    // clone the controls and add a new table for the next control
                    Label newLblStatus = new Label();
                    // Only the font, margin, sizing, docking and alignment of the template
                    // controls are copied. Text, colors and enabled state are left to the view
                    // model.
                    newLblStatus.Font = lblStatus.Font;
                    newLblStatus.Margin = lblStatus.Margin;
                    newLblStatus.AutoSize = lblStatus.AutoSize;
                    newLblStatus.AutoEllipsis = lblStatus.AutoEllipsis;
                    newLblStatus.Dock = lblStatus.Dock;
                    newLblStatus.TextAlign = lblStatus.TextAlign;
                    //

                    Label newLblFileName = new Label();
                    newLblFileName.Font = lblFileName.Font;
                    newLblFileName.Margin = lblFileName.Margin;
                    newLblFileName.AutoSize = lblFileName.AutoSize;
                    newLblFileName.AutoEllipsis = lblFileName.AutoEllipsis;
                    newLblFileName.Dock = lblFileName.Dock;
                    newLblFileName.TextAlign = lblFileName.TextAlign;
                    //

                    Controls.HPProgressBar newProgressBar = new Controls.HPProgressBar();
                    newProgressBar.Size = pbrStatus.Size;
                    newProgressBar.AutoSize = pbrStatus.AutoSize;
                    newProgressBar.AutoSizeMode = pbrStatus.AutoSizeMode;
                    newProgressBar.MinimumSize = pbrStatus.MinimumSize;
                    newProgressBar.Dock = pbrStatus.Dock;
                    newProgressBar.Margin = pbrStatus.Margin;
                    //
                    Controls.HPButton newActionButton = new Controls.HPButton();
                    newActionButton.Font = btnAction.Font;
                    newActionButton.Margin = btnAction.Margin;
                    newActionButton.Size = btnAction.Size;
                    newActionButton.AutoSize = btnAction.AutoSize;
                    newActionButton.UseVisualStyleBackColor = btnAction.UseVisualStyleBackColor;
                    newActionButton.TextImageRelation = btnAction.TextImageRelation;
                    //
                    TableLayoutPanel newDownloadTable = new TableLayoutPanel();
                    newDownloadTable.Size = tblDownload.Size;
                    newDownloadTable.Margin = tblDownload.Margin;
                    newDownloadTable.AutoSize = tblDownload.AutoSize;
                    newDownloadTable.AutoSizeMode = tblDownload.AutoSizeMode;
                    newDownloadTable.Dock = tblDownload.Dock;
                    newDownloadTable.ColumnCount = tblDownload.ColumnCount;
                    newDownloadTable.RowCount = tblDownload.RowCount;
                    // The first column stretches to fill and the second sizes to the button.
                    newDownloadTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                    newDownloadTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

                    FlowLayoutPanel newStatusFlowPanel = new FlowLayoutPanel();
                    newStatusFlowPanel.AutoSize = flpStatus.AutoSize;
                    newStatusFlowPanel.AutoSizeMode = flpStatus.AutoSizeMode;
                    newStatusFlowPanel.Margin = flpStatus.Margin;
                    newStatusFlowPanel.WrapContents = false;
                    newStatusFlowPanel.Controls.Add(newLblStatus);
                    newStatusFlowPanel.Controls.Add(newLblFileName);

                    //
                    newDownloadTable.Controls.Add(newStatusFlowPanel, 0, 0);
                    newDownloadTable.Controls.Add(newProgressBar, 0, 1);
                    
                    newDownloadTable.Controls.Add(newActionButton, 1, 1);

                    //
                    flpDownloads.Controls.Add(newDownloadTable);

                    // resume layout
                    ResumeLayout(false);
                    // After resuming without layout, PerformLayout runs one pass for all the
                    // controls added while layout was suspended.
                    PerformLayout();

                    if (DebugLog.isDebug) DebugLog.debugMessage("Creating downloader for 2nd or subsequent item", DebugLog.IndentType.None);
                    // now create the downloader and associate it to the new progress bar, label, and button
                    webDownloaderVM = new ViewModels.WebDownloaderVM(this, HPDIAFileNode, newActionButton, newProgressBar, newLblStatus, newLblFileName);
                }
                // Caps the status label at the progress bar width minus the file-name label width,
                // so both labels fit on one line above the bar. For example, 485 - 100 gives 385.
                webDownloaderVM.ProgressTextLabel.MaximumSize = new Size(webDownloaderVM.ProgressBarStatus.Width - webDownloaderVM.FileTextLabel.Width, webDownloaderVM.ProgressTextLabel.Height);

                // The Tag points back to the view model so the shared ActionButton_Click can find
                // the row that was clicked.
                webDownloaderVM.ActionButton.Tag = webDownloaderVM;
                webDownloaderVM.ActionButton.Click += ActionButton_Click;
                webDownloaderVM.OnDownloadComplete += webDownloaderVM_OnDownloadComplete;
                webDownloaderVM.OnInstallInit += webDownloaderVM_OnInstallInit;
                webDownloaderVM.OnInstallComplete += webDownloaderVM_OnInstallComplete;
                // this event gives the overall progress bar status
                webDownloaderVM.OnDownloadProgress += webDownloaderVM_OnDownloadProgress;

                // Cleared before StartDownload, so SetInstallAllButtonState recomputes it even if
                // the download finishes at once.
                AllDownloaded = false;
                downloadVMList.Add(webDownloaderVM);
                if (DebugLog.isDebug) DebugLog.debugMessage("Initiating download", DebugLog.IndentType.None);
                webDownloaderVM.StartDownload();
                if (DebugLog.isDebug) DebugLog.debugMessage("Download initiated", DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Called after processing in restart mode; it scans the rows in order. It stays and arms
        /// the reboot timer if anything is still downloading, any downloaded item is NotInstalled,
        /// or under Install All any item comes after the one left Installing. Otherwise it
        /// completes rows left Installing, collects system info and closes.
        /// </summary>
        private void PostRebootProcessor()
        {
            if (DebugLog.isDebug) DebugLog.debugMessage("IsRestartFromRunOnce is true, deciding whether to stay or quit", DebugLog.IndentType.None);
            bool somethingToDo = false;
            bool somethingToInstall = false;
            bool somethingInstalling = false;
            int installing = -1;
            //loop through all the download/install table objects to determine
            // 1) whether there is anything still downloading, 
            for (int i = 0; i < downloadVMList.Count; i++)
            {
                ViewModels.WebDownloaderVM vm = downloadVMList[i];
                // Relies on the order of the status enum: values up to Downloading count as
                // unfinished and values from Downloaded count as finished. WasDownloading catches
                // items that were mid-download when this run started.
                if (vm.Downloader.DownloadStatus <= Models.WebDownloaderInstaller.DownloadStatusType.Downloading || vm.WasDownloading)
                {
                    // 1) just downloaded so can only happen here, in order to detect if another user is downloading the same file
                    // 2 or the item has been downloading all the while
                    // 3) or the file item was already downloading when we started
                    somethingToDo = true;
                    // One unfinished download is enough to stay, so the scan stops.
                    break;
                }
                else if (vm.Downloader.DownloadStatus >= Models.WebDownloaderInstaller.DownloadStatusType.Downloaded)
                {
                    switch (vm.Downloader.InstallStatus)
                    {
                        case Models.WebDownloaderInstaller.InstallStatusType.Installing:
                            // will only land here if restarting as a result of run once key
                            installing = i;
                            somethingInstalling = true;
                            break;
                        case Models.WebDownloaderInstaller.InstallStatusType.NotInstalled:
                            somethingToInstall = true;
                            break;
                        default:
                            // The default case covers install states other than Installing and
                            // NotInstalled. Example: with Install All, row 1 Installing sets
                            // installing to 1, and a later row 2 in the default case gives i = 2 >
                            // 1, which counts as something to install.
                            if (IsInstallAll && installing != -1 && i > installing)
                            {
                                somethingToInstall = true;
                                break;
                            }
                            // installed or could not install already
                            break;
                    }
                }
            }
            if (somethingToDo || somethingToInstall)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("One or more items were downloading or one or more items are pending install, so must stay to show the user about download status", DebugLog.IndentType.None);
                tmrRebootProcessor.Interval = 300;
                tmrRebootProcessor.Enabled = true;
            }
            else
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("No pending downloads or pending installs available, app will not be shown", DebugLog.IndentType.None);
                // Nothing needs the user, so rows left Installing are forced complete before
                // quitting.
                if (somethingInstalling)
                {
                    foreach (ViewModels.WebDownloaderVM vm1 in downloadVMList)
                    {
                        if (DebugLog.isDebug) DebugLog.debugMessage("Forcing install complete on installing item", DebugLog.IndentType.None);
                        if (vm1.Downloader.InstallStatus == Models.WebDownloaderInstaller.InstallStatusType.Installing)
                        {
                            vm1.ForceInstallComplete(false, true);
                        }
                    }
                }
                // Runs synchronously on the UI thread because the form closes right after, without
                // the background thread.
                Utils.SysInfo.CollectSystemInfo();
                IsFormCloseNow = true;
                Close();
            }
        }

        /// <summary>
        /// One-shot timer, disabled first. Rows still marked Installing are set to Installed and
        /// forced complete. Under Install All, every later downloaded installer is then clicked in
        /// list order, stopping if a close was requested. When the form stays open, Install All is
        /// cleared in memory and in the XML, and restart mode ends.
        /// </summary>
        private void tmrRebootProcessor_Tick(object sender, EventArgs e)
        {
            tmrRebootProcessor.Enabled = false;
            if (DebugLog.isDebug) DebugLog.debugMessage("tmrRebootProcessor_Tick: IsInstallAll=" + IsInstallAll, DebugLog.IndentType.None);
            CollectSysInfoAsync();
            int installing = -1;
            for (int i = 0; i < downloadVMList.Count; i++)
            {
                ViewModels.WebDownloaderVM vm = downloadVMList[i];
                if (vm.Downloader.InstallStatus == Models.WebDownloaderInstaller.InstallStatusType.Installing)
                {
                    installing = i;
                    vm.Downloader.InstallStatus = Models.WebDownloaderInstaller.InstallStatusType.Installed;
                    vm.ForceInstallComplete(true, true);
                }
                else if (installing != -1 && i > installing && vm.Downloader.DownloadStatus >= Models.WebDownloaderInstaller.DownloadStatusType.Downloaded && vm.Downloader.IsInstaller && IsInstallAll)
                {
                    // PerformClick runs ActionButton_Click for that row, the same path as a user
                    // click.
                    vm.ActionButton.PerformClick();
                }
                if (IsFormCloseNow) break;
            }
            if (IsFormCloseNow == false)
            {
                IsInstallAll = false;
                UpdateXmlDataProperties("InstallAll", IsInstallAll.ToString());
                SetInstallAllButtonState();
                // From here on, log calls report this run as not restarted.
                IsRestartFromRunOnce = false;
            }
        }

        private void webDownloaderVM_OnDownloadProgress(object sender)
        {
            // Only items whose status is exactly Downloading are counted. downloadingCount is the
            // number of such items and numerator is the total of their progress bar values.
            int downloadingCount = 0;
            int numerator = 0;
            foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
            {
                if (vm.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.Downloading)
                {
                    downloadingCount++;
                    numerator = numerator + vm.ProgressBarStatus.Value;
                }
            }
            Utils.Windows7TaskbarExtension.SetProgressState(this, Utils.Windows7TaskbarState.Normal);
            //normalize progress to downloading items only
            Utils.Windows7TaskbarExtension.SetProgressValue(this, numerator / downloadingCount, 100);
        }

        private void webDownloaderVM_OnInstallInit(object sender)
        {
            // ActionButton_Click disables all install buttons while installing, so only one
            // install is expected at a time.
            IsAnyInstalling = true;
        }

        private void webDownloaderVM_OnDownloadComplete(object sender)
        {
            // Each completed download is logged in the background before the Install All state is
            // re-evaluated.
            SendLogForAttempt(sender);
            SetInstallAllButtonState();
        }

        private void webDownloaderVM_OnInstallComplete(object sender)
        {
            // Cleared before the Install All state is re-checked, because SetInstallAllButtonState
            // keeps the button disabled while this flag is set.
            IsAnyInstalling = false;
            SendLogForAttempt(sender);
            SetInstallAllButtonState();
        }

        private void SendLogForAttempt(object sender)
        {
            ViewModels.WebDownloaderVM vm = (ViewModels.WebDownloaderVM)sender;
            // One thread per event. It captures the view model and reads IsRestartFromRunOnce when
            // it runs, not when it is created.
            Thread sendLogThread = new Thread(() =>
            {
                Utils.Reporting.SendIISLog(vm.Downloader, (int)vm.AttemptTypeValue, IsRestartFromRunOnce);
            });
            sendLogThread.Start();
            // The list is created lazily on the first log. SendReport joins every thread in it
            // before the final summary.
            if (sendLogThreadList == null)
            {
                sendLogThreadList = new List<Thread>();
            }
            sendLogThreadList.Add(sendLogThread);
        }

        internal void SetNotifyBalloon(int timeoutSeconds, string text, ToolTipIcon icon)
        {
            newBalloonNotification = true;
            try
            {
                // The timeout is given in seconds and passed in milliseconds, with the window
                // title as the balloon title. The tray tooltip counts are then refreshed.
                // Exceptions, for example after disposal, are ignored.
                ntiSysTray.ShowBalloonTip(timeoutSeconds * 1000, Text, text, icon);
                SetNotifyText();
            }
            catch
            {
            }
        }

        private void NotifyWait(int timeoutSeconds)
        {
            //We wait this time to see if we get another balloon notification - if so we don't jag tthe notify icon
            newBalloonNotification = false;
            // Waits up to timeoutSeconds one-second yielded delays. It returns early when a newer
            // balloon arrives, and stops waiting when the delay reports cancellation because
            // IsFormCloseNow became true.
            for (int i = 0; i < timeoutSeconds; i++)
            {
                // yield this thread to allow the gui to refresh
                int sleepMs = 1000;
                Utils.CommonUtils.IsYieldCancelled isCancelled = new Utils.CommonUtils.IsYieldCancelled(() => { return IsFormCloseNow; });
                if (Utils.CommonUtils.YieldedDelay(sleepMs, isCancelled) == false) break;
                if (newBalloonNotification) return;
            }
            if (!IsDisposed)
            {
                // Hiding and reshowing the tray icon clears the balloon still shown.
                ntiSysTray.Visible = false;
                ntiSysTray.Visible = true;
            }
        }

        /// <summary>
        /// Counts rows by install and download state and builds one translated line per non-zero
        /// count, in a fixed order, joined by CRLF. A row can count in both groups; for example, an
        /// Installed row that was Downloaded counts as both installed and downloaded.
        /// </summary>
        internal void SetNotifyText()
        {
            int downloading = 0;
            int downloaded = 0;
            int installing = 0;
            int installed = 0;
            int cancelled = 0;
            int failed = 0;
            foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
            {
                // Relies on enum order: states from Installing onward are treated as an install
                // attempt. Anything other than Installed or Installing counts as failed.
                if (vm.Downloader.InstallStatus >= Models.WebDownloaderInstaller.InstallStatusType.Installing)
                {
                    if (vm.Downloader.InstallStatus == Models.WebDownloaderInstaller.InstallStatusType.Installed)
                    {
                        installed++;
                    }
                    else if (vm.Downloader.InstallStatus == Models.WebDownloaderInstaller.InstallStatusType.Installing)
                    {
                        installing++;
                    }
                    else
                    {
                        failed++;
                    }
                }
                if (vm.Downloader.DownloadStatus <= Models.WebDownloaderInstaller.DownloadStatusType.Downloading)
                {
                    downloading++;
                }
                else if (vm.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.Downloaded || vm.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded)
                {
                    downloaded++;
                }
                else
                {
                    if (vm.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.Cancelled)
                    {
                        cancelled++;
                    }
                    if (vm.Downloader.DownloadStatus == Models.WebDownloaderInstaller.DownloadStatusType.Failed)
                    {
                        failed++;
                    }
                }
            }
            string text = string.Empty;
            if (downloading > 0)
            {
                if (text != string.Empty) text = text + "\r\n";
                // Each translation carries a {0} placeholder that receives the count; for example,
                // 2 downloading rows fill in "2".
                text = text + Utils.Localization.Instance.GetTranslationFromKey("SysTrayTip_Downloading").Replace("{0}", downloading.ToString());
            }
            if (downloaded > 0)
            {
                if (text != string.Empty) text = text + "\r\n";
                text = text + Utils.Localization.Instance.GetTranslationFromKey("SysTrayTip_Downloaded").Replace("{0}", downloaded.ToString());
            }
            if (installing > 0)
            {
                if (text != string.Empty) text = text + "\r\n";
                text = text + Utils.Localization.Instance.GetTranslationFromKey("SysTrayTip_Installing").Replace("{0}", installing.ToString());
            }
            if (installed > 0)
            {
                if (text != string.Empty) text = text + "\r\n";
                text = text + Utils.Localization.Instance.GetTranslationFromKey("SysTrayTip_Installed").Replace("{0}", installed.ToString());
            }
            if (cancelled > 0)
            {
                if (text != string.Empty) text = text + "\r\n";
                text = text + Utils.Localization.Instance.GetTranslationFromKey("SysTrayTip_Cancelled").Replace("{0}", cancelled.ToString());
            }
            if (failed > 0)
            {
                if (text != string.Empty) text = text + "\r\n";
                text = text + Utils.Localization.Instance.GetTranslationFromKey("SysTrayTip_Failed").Replace("{0}", failed.ToString());
            }
            // The Tag keeps the counts text without the window title.
            ntiSysTray.Tag = text;

            //This code allows us to extend the text length beyond 64 characters
            SetNotifyIconText(ntiSysTray, Text + "\r\n" + text);
        }

        /// <summary>
        /// Writes the NotifyIcon's private text field by reflection, which skips the length check
        /// of the public Text property. If the icon is already added, the shell is refreshed
        /// through UpdateIcon. This depends on private member names of the framework's NotifyIcon.
        /// </summary>
        internal static void SetNotifyIconText(NotifyIcon ni, string text)
        {
            // Longer text is cut to 124 characters plus "...", giving 127. This fits the shell's
            // 128-character tooltip field including its terminating null; a 200-character string,
            // for example, becomes 127.
            if (text.Length >= 128)
                text = text.Substring(0, 124) + "...";
            Type t = typeof(NotifyIcon);
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            t.GetField("text", hidden).SetValue(ni, text);
            if ((bool)t.GetField("added", hidden).GetValue(ni))
                t.GetMethod("UpdateIcon", hidden).Invoke(ni, new object[] { true });
        }

        /// <summary>
        /// Reads Properties/InstallAll with Convert.ToBoolean, so "True" or "false" in any case is
        /// accepted. A missing node or an unparsable value gives false.
        /// </summary>
        private bool GetInstallAllFromXmlData(XmlDocument HPDIADataXmlDoc)
        {
            try
            {
                XmlNode xProperties = HPDIADataXmlDoc.DocumentElement.SelectSingleNode("Properties");
                if (xProperties != null)
                {
                    XmlNode xInstallAll = xProperties.SelectSingleNode("InstallAll");
                    if (xInstallAll != null)
                        return Convert.ToBoolean(xInstallAll.InnerText);
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("GetInstallAllFromXmlData exception: " + exc.Message, DebugLog.IndentType.None);
            }
            return false;
        }

        /// <summary>
        /// Loads the data file by passing a null document, adds or updates the named child of
        /// Properties, then writes it back by passing the loaded document. Without a Properties
        /// node nothing is written, and exceptions are only logged.
        /// </summary>
        private void UpdateXmlDataProperties(string name, string value)
        {
            try
            {
                XmlDocument HPDIADataXmlDoc = null;
                Utils.XmlUtils.LoadOrSaveXMLDoc(ref HPDIADataXmlDoc, Utils.CommonUtils.HPDIADataXmlFile);
                XmlNode xProperties = HPDIADataXmlDoc.DocumentElement.SelectSingleNode("Properties");
                if (xProperties != null)
                {
                    Utils.XmlUtils.AddOrUpdateXmlNode(ref HPDIADataXmlDoc, name, value, xProperties);
                    Utils.XmlUtils.LoadOrSaveXMLDoc(ref HPDIADataXmlDoc, Utils.CommonUtils.HPDIADataXmlFile);
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("UpdateInstallAllInXmlData exception: " + exc.Message, DebugLog.IndentType.None);
            }
        }

        /// <summary>
        /// Recomputes AllDownloaded: any row at or below Downloading makes it false. Install All is
        /// enabled only when all rows are finished, there are at least two rows, at least two
        /// reached Downloaded or later, no Install All is running and nothing is installing.
        /// Otherwise the button keeps its current state.
        /// </summary>
        private void SetInstallAllButtonState()
        {
            int numSuccessfulDownloads = 0;
            AllDownloaded = true;
            if (DebugLog.isDebug) DebugLog.debugMessage("SetInstallAllButtonState: checking states of all downlods to determine whether to enable install all button", DebugLog.IndentType.None);
            foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
            {
                if (vm.Downloader.DownloadStatus > Models.WebDownloaderInstaller.DownloadStatusType.Downloading)
                {
                    if (vm.Downloader.DownloadStatus >= Models.WebDownloaderInstaller.DownloadStatusType.Downloaded)
                    {
                        numSuccessfulDownloads++;
                    }
                }
                else
                {
                    AllDownloaded = false;
                }
            }
            if (AllDownloaded && downloadVMList.Count > 1)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("All downloads finished", DebugLog.IndentType.None);
                // Example: three finished rows of which two reached Downloaded or later, with
                // nothing installing, enables the button.
                bool enableInstallAll = (numSuccessfulDownloads > 1 && !IsInstallAll && !IsAnyInstalling);
                if (DebugLog.isDebug) DebugLog.debugMessage("successfulDownloads=" + numSuccessfulDownloads + "; IsInstallAll=" + IsInstallAll + "; IsAnyInstalling=" + IsAnyInstalling + "; enableInstallAll=" + enableInstallAll, DebugLog.IndentType.None);
                try
                {
                    // Invoke marshals the change to the UI thread because download events may
                    // arrive on other threads. Exceptions, such as a handle that is not yet
                    // created, are ignored.
                    btnInstallAll.Invoke((MethodInvoker)delegate() { btnInstallAll.Enabled = enableInstallAll; });
                }
                catch { }
            }
        }

        /// <summary>
        /// Measures seven translated button captions in the action button's font and keeps the size
        /// of the widest. After adding 12 pixels of width, for example 80 becoming 92, it sets that
        /// as the minimum size of both buttons. It needs localization and a window handle, so it
        /// runs on first activation.
        /// </summary>
        private void AdjustButtonWidth()
        {
            try
            {
                Size s = new Size(0, 0);
                using (Graphics g = btnAction.CreateGraphics())
                {
                    string[] translationKeys = new string[] { "Button_Cancel", "Button_Cancelling", "Button_Install", "Button_Installing", "Button_Retry", "Button_Reinstall", "Button_InstallAll" };
                    for (int i = 0; i < translationKeys.Length; i++)
                    {
                        string transKey = translationKeys[i];
                        string value = Utils.Localization.Instance.GetTranslationFromKey(transKey);
                        Size s1 = g.MeasureString(value, btnAction.Font).ToSize();
                        if (s1.Width > s.Width) s = s1;
                    }
                }
                s.Width += 12;
                btnAction.MinimumSize = s;
                btnInstallAll.MinimumSize = s;
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            // The pipe server is closed here as well, in case FormClosing did not already close it
            // and set it to null.
            if (pipeServer != null)
            {
                pipeServer.Close();
                pipeServer = null;
            }
        }

        /// <summary>
        /// Runs its work only on the first activation: it shows the tray icon, brings the window
        /// forward, sizes the buttons and processes the XML unless the restart path already did.
        /// </summary>
        private void frmMain_Activated(object sender, EventArgs e)
        {
            if (isFirstTime)
            {
                ntiSysTray.Visible = true;
                if (DebugLog.isDebug) DebugLog.debugMessage("First time activation, adjusting Button widths", DebugLog.IndentType.None);
                isFirstTime = false;
                Utils.WindowForeground.BringToFront(this);
                AdjustButtonWidth();
                if (startupProcessXml) ProcessXmlData();
            }
        }

        // synchronous
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // On shutdown the prompt is skipped. Otherwise a close with unfinished downloads asks
            // the user first: Cancel keeps the window, Yes exits, and No cancels the close and
            // hides the window to the tray after a balloon. Every confirmed exit runs ExitRoutine,
            // which may itself cancel the close.
            if (DebugLog.isDebug) DebugLog.debugMessage("form closing, IsWindowsEnding="+IsWindowsEnding+"; e.CloseReason="+e.CloseReason, DebugLog.IndentType.None);
            if (IsWindowsEnding || e.CloseReason == CloseReason.WindowsShutDown)
            {
                IsWindowsEnding = true;
                IsFormCloseNow = true;
            }

            if (IsFormCloseNow == false)
            {
                // With every download finished, no prompt is needed.
                if (AllDownloaded)
                {
                    IsFormCloseNow = true;
                }
                else
                {
                    ExitPrompt prompt = new ExitPrompt();
                    Utils.Localization.Instance.SetRTLMode(prompt);
                    prompt.Text = this.Text;
                    prompt.Icon = Icon;
                    DialogResult result = prompt.ShowDialog();

                    switch (result)
                    {
                        case DialogResult.Cancel:
                            // do nothing
                            e.Cancel = true;
                            break;
                        case DialogResult.Yes:
                            IsFormCloseNow = true;
                            break;
                        case DialogResult.No:
                            e.Cancel = true;
                            SetNotifyBalloon(5, ntiSysTray.Text, ToolTipIcon.Info);
                            Visible = false;
                            break;
                    }
                }
            }
            if (IsFormCloseNow)
            {
                // order important, time spent here should not block our session
                ExitRoutine(e);
                // Setting the field to null after closing makes WaitForConnectionCallBack return
                // at its first check instead of relistening.
                if (pipeServer != null)
                {
                    pipeServer.Close();
                    pipeServer = null;
                }
            }
        }

        // IPC: listen for new URLs
        public void ListenForPipeRequests()
        {
            bool endNow = false;
            try
            {
                // accept first connection, then start up next pipe
                // that is available for another connection at the next request
                pipeServer = new NamedPipeServerStream(Utils.CommonUtils.HPDIAPipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // The pipe is inbound only, byte mode, with at most one server instance. The
                // callback runs on a thread-pool thread and creates the next listener after each
                // client.
                pipeServer.BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), pipeServer);
            }
            catch (Exception exc)
            {
                endNow = true;
                ErrorText = "Exception in ListenForPipeRequests: " + exc.Message;
                if (DebugLog.isDebug) DebugLog.debugMessage(ErrorText, DebugLog.IndentType.None);
            }
            finally
            {
                // On failure a partly created server is closed, and no listener remains for this
                // run.
                if (endNow && pipeServer != null)
                {
                    pipeServer.Close();
                }
            }
        }

        // this is executed as a separate thread
        private void WaitForConnectionCallBack(IAsyncResult iar)
        {
            // A null server means the form is closing, so the connection is not handled and no new
            // listener is started.
            if (pipeServer == null) return;
            string urlRequest = null;
            try
            {
                // Finish the asynchronous operation
                NamedPipeServerStream pipeS = pipeServer = (NamedPipeServerStream)iar.AsyncState;

                // pipeS and pipeServer are the same object here. The using block disposes it, and
                // the finally block closes it again.
                using (pipeS)
                {
                    // Completes the pending wait, which matches the connection to this callback's
                    // BeginWaitForConnection call.
                    pipeServer.EndWaitForConnection(iar);

                    // Only a single Read of at most MaxUrlLength bytes is done, so a longer
                    // message or one split across writes is cut to its first chunk.
                    Byte[] buffer = new byte[Utils.CommonUtils.MaxUrlLength];
                    // Read the incoming message
                    int numberOfBytes = pipeServer.Read(buffer, 0, Utils.CommonUtils.MaxUrlLength);
                    // Convert byte buffer to string
                    string stringData = System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length).Substring(0, numberOfBytes);
                    // The message is decoded as ASCII and trimmed to the bytes actually read; for
                    // example, a 25-byte URL gives a 25-character string.
                    if (DebugLog.isDebug) DebugLog.debugMessage("stringData received=" + stringData, DebugLog.IndentType.None);
                    // An exact "/Restart" message asks this instance to end. Only text starting
                    // with http or ftp, in any case, is taken as a URL; anything else is ignored.
                    if (stringData == "/Restart")
                    {
                        IsWindowsEnding = true;
                    }
                    else if (stringData.ToLower().StartsWith("http") || stringData.ToLower().StartsWith("ftp"))
                    {
                        urlRequest = stringData;
                    }
                }
            }
            catch (Exception exc)
            {
                ErrorText = "Exception in WaitForConnectionCallBack: " + exc.Message;
                if (DebugLog.isDebug) DebugLog.debugMessage(ErrorText, DebugLog.IndentType.None);
            }
            finally
            {
                if (pipeServer != null)
                {
                    pipeServer.Close();
                }
            }
            // After each client, a fresh listener is started unless the app is ending.
            if (IsWindowsEnding == false)
            {
                // startup next one successively until we are asked to end
                ListenForPipeRequests();
            }
            // do something with the data
            try
            {
                // Form state may only be touched on the UI thread, so Invoke runs the close or the
                // URL processing there. Failures, such as a disposed form, are ignored.
                Invoke((Action)(() =>
                {
                    if (IsWindowsEnding == true) Close();
                    else if (urlRequest != null)
                    {
                        ProcessXmlData(urlRequest);
                    }
                }));
            }
            catch { }
        }

        /// <summary>
        /// On shutdown, the report is sent only if everything is downloaded and no install is
        /// pending. Otherwise the data file and RunOnce entry stay so the app resumes with
        /// /Restart. On a normal exit it removes RunOnce, cancels unfinished downloads, sends the
        /// report once and closes any feedback form.
        /// </summary>
        private void ExitRoutine(FormClosingEventArgs e)
        {
            if (DebugLog.isDebug) DebugLog.debugMessage("ExitRoutine", DebugLog.IndentType.None);
            try
            {
                if (IsWindowsEnding || e.CloseReason == CloseReason.WindowsShutDown)
                {
                    // we are exiting anyway because of system shutdown
                    // is anything downloading or pending install?
                    IsWindowsEnding = true;
                    // SendReport deletes the data file, so it is skipped here whenever work is
                    // still pending, leaving that file for the restarted run.
                    if (AllDownloaded && !IsInstallAll && !IsAnyInstalling)
                    {
                        SendReport();
                    }
                }
                else
                {
                    // Passing false to DeleteValue tolerates a missing value. A missing key makes
                    // OpenSubKey return null, and the resulting exception is ignored.
                    try
                    {
                        // remove autorun in case we end up canceling...
                        using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(runOnceKey, true))
                            rk.DeleteValue(Application.ProductName, false);
                    }
                    catch { }

                    if (ShowFeedback)
                    {
                        e.Cancel = true;
                        ntiSysTray.Visible = false;
                        Hide();
                    }

                    // cancel any download that didn't complete
                    if (downloadVMList != null && AllDownloaded == false)
                    {
                        foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
                        {
                            // Only rows at or below Downloading are cancelled, with a 30 ms
                            // yielded pause after each.
                            if (vm.Downloader.DownloadStatus <= Models.WebDownloaderInstaller.DownloadStatusType.Downloading)
                            {
                                vm.CancelDownload();
                                Utils.CommonUtils.YieldedDelay(30);
                            }
                        }
                        // Set after cancelling, so a repeated close does not cancel again.
                        AllDownloaded = true;
                    }
                    if (!ShowFeedback && !ReportSent)
                    {
                        SendReport();
                        ReportSent = true;
                    }
                    ShowFeedback = false;
                    // The feedback form is closed and disposed so it does not outlive the main
                    // window.
                    if (feedbackForm != null && !feedbackForm.IsDisposed)
                    {
                        feedbackForm.Close();
                        feedbackForm.Dispose();
                        feedbackForm = null;
                    }
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("Exception in ExitRoutine: " + exc.Message, DebugLog.IndentType.None);
            }
        }

        private void SystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            if (DebugLog.isDebug) DebugLog.debugMessage("windows logoff/shutdown", DebugLog.IndentType.None);
            IsWindowsEnding = true;
        }


        /// <summary>
        /// Blocks the calling thread until the system-info thread and every log thread finish. It
        /// then sends a summary when any rows exist and appends the data document's root into the
        /// history file's HPDIASessions node, creating HPDIAHistory/Properties/HPDIASessions if the
        /// file is new. Finally it deletes the data file and the user's SessionID value, so a later
        /// launch finds no data and quits.
        /// </summary>
        internal void SendReport()
        {
            if (sysInfoThread != null)
            {
                sysInfoThread.Join();
            }
            if (sendLogThreadList != null)
            {
                foreach (Thread th in sendLogThreadList)
                {
                    th.Join();
                }
            }
            if (downloadVMList != null && downloadVMList.Count > 0)
            {
                Utils.Reporting.SendIISLog(downloadVMList.Count, FeedbackResponse, FeedbackComment, ErrorText, IsRestartFromRunOnce);
            }
            try
            {
                // copy what we have to the history file
                if (File.Exists(Utils.CommonUtils.HPDIADataXmlFile))
                {
                    XmlDocument shDoc = null, xDoc = null;
                    XmlNode rootNode = null;
                    XmlNode sessionsNode = null;
                    Utils.XmlUtils.LoadOrSaveXMLDoc(ref xDoc, Utils.CommonUtils.HPDIADataXmlFile);
                    
                    try
                    {
                        if (File.Exists(Utils.CommonUtils.HistoryXmlFile))
                        {
                            if (DebugLog.isDebug) DebugLog.debugMessage(Utils.CommonUtils.HistoryXmlFile + " exists", DebugLog.IndentType.None);
                            Utils.XmlUtils.LoadOrSaveXMLDoc(ref shDoc, Utils.CommonUtils.HistoryXmlFile);
                            rootNode = shDoc.DocumentElement;
                            // An existing history file without an HPDIASessions node throws on
                            // append; the inner catch then skips archiving.
                            sessionsNode = rootNode.SelectSingleNode("HPDIASessions");
                        }
                        else
                        {
                            if (DebugLog.isDebug) DebugLog.debugMessage(Utils.CommonUtils.HistoryXmlFile + " doesnt exist yet, creaating new", DebugLog.IndentType.None);
                            if (!Directory.Exists(Utils.CommonUtils.AppDataFolder))
                            {
                                Directory.CreateDirectory(Utils.CommonUtils.AppDataFolder);
                            }
                            shDoc = new XmlDocument();
                            rootNode = Utils.XmlUtils.AddXmlNode(ref shDoc, "HPDIAHistory", null, shDoc);
                            Utils.XmlUtils.AddXmlNode(ref shDoc, "Properties", null, rootNode);
                            sessionsNode = Utils.XmlUtils.AddXmlNode(ref shDoc, "HPDIASessions", null, rootNode);
                        }
                        // ImportNode with deep copy brings the whole data document into the
                        // history document, so each session adds one element.
                        sessionsNode.AppendChild(shDoc.ImportNode(xDoc.DocumentElement, true));
                        Utils.XmlUtils.LoadOrSaveXMLDoc(ref shDoc, Utils.CommonUtils.HistoryXmlFile);
                    }
                    catch (Exception exc)
                    {
                        if (DebugLog.isDebug) DebugLog.debugMessage("Exception appending to history log: " + exc.Message, DebugLog.IndentType.None);
                    }
                }
            }
            catch (Exception exc)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("Exception in sendReport: " + exc.Message, DebugLog.IndentType.None);
            }
            // The data file is deleted even when archiving failed, and delete errors are ignored.
            try
            {
                // we no longer need this file, all the user's done all he wants
                File.Delete(Utils.CommonUtils.HPDIADataXmlFile);
            }
            catch { }
            try
            {
                // A missing key makes OpenSubKey return null, and the exception this causes is
                // ignored along with any other.
                Registry.Users.OpenSubKey(Utils.CommonUtils.UserSettingsKeyPath, true).DeleteValue("SessionID", false);
            }
            catch { }
        }

        /// <summary>
        /// The row's download status decides the action. Initializing or Downloading cancels the
        /// download. Cancelled, Failed or FileNotFound retries it. Downloaded or AlreadyDownloaded
        /// installs. Any other status does nothing.
        /// </summary>
        private void ActionButton_Click(object sender, EventArgs e)
        {
            //Determine which Button was clicked (CAST the **sender** object):
            Button thisButton = (Button)sender;
            //find this vm in the list
            ViewModels.WebDownloaderVM theVM = (ViewModels.WebDownloaderVM)thisButton.Tag;
            if (DebugLog.isDebug) DebugLog.debugMessage("ActionButton_Click: DownloadStatus=" + theVM.Downloader.DownloadStatus + "; InstallStatus=" + theVM.Downloader.InstallStatus, DebugLog.IndentType.None);
            switch (theVM.Downloader.DownloadStatus)
            {
                case Models.WebDownloaderInstaller.DownloadStatusType.Initializing:
                case Models.WebDownloaderInstaller.DownloadStatusType.Downloading:
                    //Cancel button
                    thisButton.Text = Utils.Localization.Instance.GetTranslationFromKey("Button_Cancelling");
                    // Shows "Cancelling: title" and disables the button until the view model
                    // reports the new state.
                    theVM.ProgressTextLabel.Text = thisButton.Text + ": " + theVM.Downloader.FileTitle;
                    thisButton.Enabled = false;
                    theVM.CancelDownload();
                    break;
                case Models.WebDownloaderInstaller.DownloadStatusType.Cancelled:
                case Models.WebDownloaderInstaller.DownloadStatusType.Failed:
                case Models.WebDownloaderInstaller.DownloadStatusType.FileNotFound:
                    //Retry button
                    AllDownloaded = false;
                    // Clears AllDownloaded first, so closing prompts again while the retry runs.
                    theVM.StartDownload(true);
                    break;
                case Models.WebDownloaderInstaller.DownloadStatusType.Downloaded:
                case Models.WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded:
                    //Install button
                    //disable all buttons temporarily before installing, one installer at a time
                    foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
                    {
                        // Every downloaded row's button is disabled and its XML node refreshed
                        // before installing, so one installer runs at a time and the data file
                        // holds current state should a restart happen.
                        if (vm.Downloader.DownloadStatus >= Models.WebDownloaderInstaller.DownloadStatusType.Downloaded)
                        {
                            vm.ActionButton.Enabled = false;
                            vm.UpdateHPDIAFileNode();
                        }
                    }
                    btnInstallAll.Enabled = false;
                    // Passes true when the row's install status is already past NotInstalled.
                    theVM.InstallOrOpen(theVM.Downloader.InstallStatus > Models.WebDownloaderInstaller.InstallStatusType.NotInstalled);
                    foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
                    {
                        if (vm.Downloader.DownloadStatus >= Models.WebDownloaderInstaller.DownloadStatusType.Downloaded)
                        {
                            vm.ActionButton.Enabled = true;
                        }
                    }
                    // Re-evaluates Install All, which was disabled before the install started.
                    SetInstallAllButtonState();
                    break;
            }
        }

        /// <summary>
        /// Sets InstallAll in memory and in the XML before the loop, so a restart during an install
        /// resumes the sequence. Downloaded installer rows are then clicked in list order, stopping
        /// if a close was requested. If the form is still open, the flag is cleared again in both
        /// places.
        /// </summary>
        private void btnInstallAll_Click(object sender, EventArgs e)
        {
            IsInstallAll = true;
            UpdateXmlDataProperties("InstallAll", IsInstallAll.ToString());

            //install apps in the order in which they were downloaded
            for (int i = 0; i < downloadVMList.Count; i++)
            {
                ViewModels.WebDownloaderVM vm = downloadVMList[i];
                if (vm.Downloader.DownloadStatus >= Models.WebDownloaderInstaller.DownloadStatusType.Downloaded)
                {
                    if (vm.Downloader.IsInstaller)
                    {
                        //install may fail / have a popup window
                        vm.ActionButton.PerformClick();
                    }
                    // A close requested during an install leaves InstallAll true in the XML for
                    // the restarted run.
                    if (IsFormCloseNow)
                        break;
                }
            }
            if (IsFormCloseNow == false)
            {
                IsInstallAll = false;
                UpdateXmlDataProperties("InstallAll", IsInstallAll.ToString());
            SetInstallAllButtonState();
            }
        }

        private void NotifyIcon1_Click(object sender, EventArgs e)
        {
            // Wired to BalloonTipClicked; it shows the window and brings it to the front.
            Visible = true;
            Utils.WindowForeground.SetForegroundWindow(Handle);
        }

        private void NotifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            //Show context menu only if right clicked
            if (e.Button == MouseButtons.Right)
            {
                // Wired to MouseDown. A right click calls NotifyIcon's private ShowContextMenu by
                // reflection to open cmsMain; any other button shows the window.
                typeof(NotifyIcon).GetMethod(
                    "ShowContextMenu",
                    BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(ntiSysTray, null);
            }
            else
            {
                Visible = true;
                Utils.WindowForeground.SetForegroundWindow(Handle);
            }
        }

        private void ImageLink_MouseEnter(object sender, EventArgs e)
        {
            Button thisButton = (Button)sender;
            // Each hover builds a new Font that differs from the current one only in style, giving
            // an underline that mimics a hyperlink.
            thisButton.Font = new Font(thisButton.Font, FontStyle.Underline);
        }

        private void ImageLink_MouseLeave(object sender, EventArgs e)
        {
            Button thisButton = (Button)sender;
            thisButton.Font = new Font(thisButton.Font, FontStyle.Regular);
        }

        private void lnkDownloads_Click(object sender, EventArgs e)
        {
            // Process.Start with a folder path opens it in the shell. Focus then moves to the
            // picture box, away from the link button.
            Process.Start(Utils.CommonUtils.DownloadsFolder);
            pictureBox1.Focus();
        }

        private void mnuOpen_Click(object sender, EventArgs e)
        {
            // Restores the window hidden by the "No" choice of the exit prompt.
            this.Visible = true;
            Utils.WindowForeground.SetForegroundWindow(this.Handle);
        }

        private void mnuExit_Click(object sender, EventArgs e)
        {
            // Setting IsFormCloseNow first makes FormClosing skip the exit prompt.
            IsFormCloseNow = true;
            Close();
        }

        /// <summary>
        /// The feedback form is created once and keeps its state between calls. The comment length
        /// limit is 256 or 512 depending on the report type, and any saved answer is preselected: 1
        /// selects no, 2 unsure, any other value of 0 or more yes. After the dialog, the checked
        /// option is mapped back to 0, 1 or 2. Both values are always saved to the XML so
        /// BootStrapper can restore them.
        /// </summary>
        private void ShowFeedbackWindow(bool isModal)
        {
            if (feedbackForm == null)
            {
                feedbackForm = new frmFeedback(this);
                feedbackForm.Text = this.Text;
                feedbackForm.Icon = this.Icon;
                feedbackForm.txtComments.MaxLength = Utils.Reporting.IsIISReport ? 256 : 512;
                Utils.Localization.Instance.SetRTLMode(feedbackForm);
                if (FeedbackResponse >= 0)
                {
                    switch (FeedbackResponse)
                    {
                        case 1:
                            feedbackForm.optNo.Checked = true;
                            break;
                        case 2:
                            feedbackForm.optUnsure.Checked = true;
                            break;
                        default:
                            feedbackForm.optYes.Checked = true;
                            break;
                    }
                }
                feedbackForm.txtComments.Text = FeedbackComment;
            }
            if (isModal)
            {
                if (feedbackForm.ShowDialog(this) == DialogResult.OK)
                {
                    IsFeedbackObtained = true;
                }
            }
            else
            {
                // A non-modal show does not wait, so the values read below come from the form's
                // state at the moment it opens.
                feedbackForm.Show(this);
            }
            if (IsFeedbackObtained)
            {
                if (feedbackForm.optYes.Checked)
                {
                    FeedbackResponse = 0;
                }
                if (feedbackForm.optNo.Checked)
                {
                    FeedbackResponse = 1;
                }
                if (feedbackForm.optUnsure.Checked)
                {
                    FeedbackResponse = 2;
                }
                // The comment is taken only once an answer exists; for example, choosing "No"
                // stores 1 along with the typed comment.
                if (FeedbackResponse >= 0)
                {
                    FeedbackComment = feedbackForm.txtComments.Text;
                }
            }
            UpdateXmlDataProperties("FeedbackResponse", FeedbackResponse.ToString());
            UpdateXmlDataProperties("FeedbackComment", FeedbackComment);
        }

        private void lnkFeedback_Click(object sender, EventArgs e)
        {
            ShowFeedbackWindow(true);
            pictureBox1.Focus();
        }

        private void flpDownloads_Scroll(object sender, ScrollEventArgs e)
        {
            // Repaints every progress bar after scrolling so no stale drawing remains.
            foreach (ViewModels.WebDownloaderVM vm in downloadVMList)
            {
                // refresh any status bars that may have data left over
                vm.ProgressBarStatus.Invalidate();
            }
        }

        private void flpDownloads_Layout(object sender, LayoutEventArgs e)
        {
            if (sender is FlowLayoutPanel)
            {
                FlowLayoutPanel flp = (FlowLayoutPanel)sender;
                // While the horizontal scroll bar shows, the right padding equals the vertical
                // scroll bar width; otherwise the padding is removed.
                if (flp.HorizontalScroll.Visible)
                {
                    int vsbw = SystemInformation.VerticalScrollBarWidth;
                    flp.Padding = new Padding(0, 0, vsbw, 0);
                }
                else
                {
                    flp.Padding = new Padding(0);
                }
            }
        }

        /// <summary>
        /// Builds the layout. The tblDownload row with pbrStatus, btnAction, lblStatus and
        /// lblFileName serves the first download and is the template CreateDownloader copies.
        /// flpDownloads flows bottom-up, scrolls, and is capped at 162 pixels high. Both action
        /// buttons start disabled and Install All hidden. The 600x190 minimum size is what
        /// CreateDownloader grows.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMain));
            this.pictureBox1 = new PictureBox();
            this.lblTitle = new Label();
            this.ntiSysTray = new NotifyIcon(this.components);
            this.cmsMain = new ContextMenuStrip(this.components);
            this.mnuOpen = new ToolStripMenuItem();
            this.mnuExit = new ToolStripMenuItem();
            this.lnkDownloads = new Button();
            this.lblStatus = new Label();
            this.flpMain = new FlowLayoutPanel();
            this.flpTitleLogo = new FlowLayoutPanel();
            this.flpDownloads = new FlowLayoutPanel();
            this.tblDownload = new TableLayoutPanel();
            this.pbrStatus = new Controls.HPProgressBar();
            this.btnAction = new Controls.HPButton();
            this.flpStatus = new FlowLayoutPanel();
            this.lblFileName = new Label();
            this.tblBottom = new TableLayoutPanel();
            this.btnInstallAll = new Controls.HPButton();
            this.lnkFeedback = new Button();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.tlpProgress = new ToolTip(this.components);
            this.tmrRebootProcessor = new System.Windows.Forms.Timer(this.components);
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.cmsMain.SuspendLayout();
            this.flpMain.SuspendLayout();
            this.flpTitleLogo.SuspendLayout();
            this.flpDownloads.SuspendLayout();
            this.tblDownload.SuspendLayout();
            this.flpStatus.SuspendLayout();
            this.tblBottom.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new Point(0, 0);
            this.pictureBox1.Margin = new Padding(0, 0, 0, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(44, 44);
            this.pictureBox1.TabIndex = 11;
            this.pictureBox1.TabStop = false;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Dock = DockStyle.Right;
            this.lblTitle.Font = new Font("IXVEVO Simplified", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new Point(47, 0);
            this.lblTitle.Margin = new Padding(3, 0, 0, 0);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(264, 47);
            this.lblTitle.TabIndex = 10;
            this.lblTitle.Text = "Download and Install Assistant";
            this.lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ntiSysTray
            // 
            this.ntiSysTray.ContextMenuStrip = this.cmsMain;
            this.ntiSysTray.Visible = true;
            this.ntiSysTray.BalloonTipClicked += new EventHandler(this.NotifyIcon1_Click);
            this.ntiSysTray.MouseDown += new MouseEventHandler(this.NotifyIcon1_MouseClick);
            // 
            // cmsMain
            // 
            this.cmsMain.Items.AddRange(new ToolStripItem[] {
            this.mnuOpen,
            this.mnuExit});
            this.cmsMain.Name = "cmsMain";
            this.cmsMain.Size = new Size(104, 48);
            // 
            // mnuOpen
            // 
            this.mnuOpen.Name = "mnuOpen";
            this.mnuOpen.Size = new Size(103, 22);
            this.mnuOpen.Text = "Open";
            this.mnuOpen.Click += new EventHandler(this.mnuOpen_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            this.mnuExit.Size = new Size(103, 22);
            this.mnuExit.Text = "Exit";
            this.mnuExit.Click += new EventHandler(this.mnuExit_Click);
            // 
            // lnkDownloads
            // 
            this.lnkDownloads.AutoSize = true;
            this.lnkDownloads.Cursor = Cursors.Hand;
            this.lnkDownloads.FlatAppearance.BorderSize = 0;
            this.lnkDownloads.FlatAppearance.MouseDownBackColor = Color.White;
            this.lnkDownloads.FlatAppearance.MouseOverBackColor = Color.White;
            this.lnkDownloads.FlatStyle = FlatStyle.Flat;
            this.lnkDownloads.Font = new Font("IXVEVO Simplified", 9.749999F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lnkDownloads.ForeColor = SystemColors.Highlight;
            this.lnkDownloads.Image = Properties.Resources.folder_24;
            this.lnkDownloads.ImageAlign = ContentAlignment.MiddleLeft;
            this.lnkDownloads.Location = new Point(0, 0);
            this.lnkDownloads.Margin = new Padding(0, 0, 3, 3);
            this.lnkDownloads.Name = "lnkDownloads";
            this.lnkDownloads.Size = new Size(143, 38);
            this.lnkDownloads.TabIndex = 15;
            this.lnkDownloads.TabStop = false;
            this.lnkDownloads.Text = " View downloads";
            this.lnkDownloads.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.lnkDownloads.UseVisualStyleBackColor = true;
            this.lnkDownloads.Click += new EventHandler(this.lnkDownloads_Click);
            this.lnkDownloads.MouseEnter += new EventHandler(this.ImageLink_MouseEnter);
            this.lnkDownloads.MouseLeave += new EventHandler(this.ImageLink_MouseLeave);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("IXVEVO Simplified", 9.749999F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new Point(0, 0);
            this.lblStatus.Margin = new Padding(0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(73, 16);
            this.lblStatus.TabIndex = 12;
            this.lblStatus.Text = "Initializing...";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // flpMain
            // 
            this.flpMain.AutoSize = true;
            this.flpMain.Controls.Add(this.flpTitleLogo);
            this.flpMain.Controls.Add(this.flpDownloads);
            this.flpMain.Controls.Add(this.tblBottom);
            this.flpMain.Dock = DockStyle.Fill;
            this.flpMain.FlowDirection = FlowDirection.TopDown;
            this.flpMain.Location = new Point(0, 0);
            this.flpMain.Name = "flpMain";
            this.flpMain.Size = new Size(584, 152);
            this.flpMain.TabIndex = 17;
            this.flpMain.WrapContents = false;
            // 
            // flpTitleLogo
            // 
            this.flpTitleLogo.AutoSize = true;
            this.flpTitleLogo.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flpTitleLogo.Controls.Add(this.pictureBox1);
            this.flpTitleLogo.Controls.Add(this.lblTitle);
            this.flpTitleLogo.Location = new Point(15, 10);
            this.flpTitleLogo.Margin = new Padding(15, 10, 3, 0);
            this.flpTitleLogo.Name = "flpTitleLogo";
            this.flpTitleLogo.Size = new Size(311, 47);
            this.flpTitleLogo.TabIndex = 18;
            this.flpTitleLogo.WrapContents = false;
            // 
            // flpDownloads
            // 
            this.flpDownloads.AutoScroll = true;
            this.flpDownloads.Controls.Add(this.tblDownload);
            this.flpDownloads.FlowDirection = FlowDirection.BottomUp;
            this.flpDownloads.Location = new Point(12, 57);
            this.flpDownloads.Margin = new Padding(12, 0, 0, 0);
            this.flpDownloads.MaximumSize = new Size(590, 162);
            this.flpDownloads.Name = "flpDownloads";
            this.flpDownloads.Size = new Size(576, 58);
            this.flpDownloads.TabIndex = 18;
            this.flpDownloads.WrapContents = false;
            this.flpDownloads.Scroll += new ScrollEventHandler(this.flpDownloads_Scroll);
            this.flpDownloads.Layout += new LayoutEventHandler(this.flpDownloads_Layout);
            // 
            // tblDownload
            // 
            this.tblDownload.AutoSize = true;
            this.tblDownload.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tblDownload.ColumnCount = 2;
            this.tblDownload.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tblDownload.ColumnStyles.Add(new ColumnStyle());
            this.tblDownload.Controls.Add(this.pbrStatus, 0, 1);
            this.tblDownload.Controls.Add(this.btnAction, 1, 1);
            this.tblDownload.Controls.Add(this.flpStatus, 0, 0);
            this.tblDownload.Location = new Point(0, 4);
            this.tblDownload.Margin = new Padding(0, 0, 15, 0);
            this.tblDownload.Name = "tblDownload";
            this.tblDownload.RowCount = 2;
            this.tblDownload.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tblDownload.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            this.tblDownload.Size = new Size(556, 54);
            this.tblDownload.TabIndex = 19;
            // 
            // pbrStatus
            // 
            this.pbrStatus.BackColor = Color.White;
            this.pbrStatus.Location = new Point(5, 22);
            this.pbrStatus.Margin = new Padding(5, 0, 2, 0);
            this.pbrStatus.Maximum = 100;
            this.pbrStatus.Minimum = 0;
            this.pbrStatus.Name = "pbrStatus";
            this.pbrStatus.Size = new Size(485, 26);
            this.pbrStatus.TabIndex = 10;
            this.pbrStatus.Value = 0;
            // 
            // btnAction
            // 
            this.btnAction.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnAction.BackColor = Color.FromArgb(0, 150, 214);
            this.btnAction.Cursor = Cursors.Hand;
            this.btnAction.Enabled = false;
            this.btnAction.Font = new Font("IXVEVO Simplified", 9.749999F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnAction.IsRedButton = false;
            this.btnAction.Location = new Point(502, 22);
            this.btnAction.Margin = new Padding(10, 0, 0, 0);
            this.btnAction.Name = "btnAction";
            this.btnAction.Padding = new Padding(1, 0, 1, 0);
            this.btnAction.Size = new Size(54, 27);
            this.btnAction.TabIndex = 11;
            this.btnAction.Text = "Install";
            this.btnAction.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnAction.UseVisualStyleBackColor = false;
            // 
            // flpStatus
            // 
            this.flpStatus.AutoSize = true;
            this.flpStatus.Controls.Add(this.lblStatus);
            this.flpStatus.Controls.Add(this.lblFileName);
            this.flpStatus.Location = new Point(3, 3);
            this.flpStatus.Name = "flpStatus";
            this.flpStatus.Size = new Size(73, 16);
            this.flpStatus.TabIndex = 13;
            this.flpStatus.WrapContents = false;
            // 
            // lblFileName
            // 
            this.lblFileName.AutoSize = true;
            this.lblFileName.Font = new Font("IXVEVO Simplified", 9.749999F);
            this.lblFileName.Location = new Point(73, 0);
            this.lblFileName.Margin = new Padding(0);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new Size(0, 16);
            this.lblFileName.TabIndex = 13;
            // 
            // tblBottom
            // 
            this.tblBottom.ColumnCount = 3;
            this.tblBottom.ColumnStyles.Add(new ColumnStyle());
            this.tblBottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tblBottom.ColumnStyles.Add(new ColumnStyle());
            this.tblBottom.Controls.Add(this.btnInstallAll, 2, 0);
            this.tblBottom.Controls.Add(this.lnkDownloads, 0, 0);
            this.tblBottom.Controls.Add(this.lnkFeedback, 1, 0);
            this.tblBottom.Dock = DockStyle.Bottom;
            this.tblBottom.Location = new Point(12, 118);
            this.tblBottom.Margin = new Padding(12, 3, 15, 0);
            this.tblBottom.Name = "tblBottom";
            this.tblBottom.RowCount = 1;
            this.tblBottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tblBottom.Size = new Size(561, 47);
            this.tblBottom.TabIndex = 18;
            // 
            // btnInstallAll
            // 
            this.btnInstallAll.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnInstallAll.BackColor = Color.FromArgb(215, 65, 11);
            this.btnInstallAll.Cursor = Cursors.Hand;
            this.btnInstallAll.Enabled = false;
            this.btnInstallAll.Font = new Font("IXVEVO Simplified", 9.749999F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnInstallAll.IsRedButton = true;
            this.btnInstallAll.Location = new Point(491, 4);
            this.btnInstallAll.Margin = new Padding(0, 4, 0, 0);
            this.btnInstallAll.Name = "btnInstallAll";
            this.btnInstallAll.Padding = new Padding(1, 0, 1, 0);
            this.btnInstallAll.Size = new Size(70, 27);
            this.btnInstallAll.TabIndex = 8;
            this.btnInstallAll.Text = "Install All";
            this.btnInstallAll.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnInstallAll.UseVisualStyleBackColor = false;
            this.btnInstallAll.Visible = false;
            this.btnInstallAll.Click += new EventHandler(this.btnInstallAll_Click);
            // 
            // lnkFeedback
            // 
            this.lnkFeedback.AutoSize = true;
            this.lnkFeedback.Cursor = Cursors.Hand;
            this.lnkFeedback.FlatAppearance.BorderSize = 0;
            this.lnkFeedback.FlatAppearance.MouseDownBackColor = Color.White;
            this.lnkFeedback.FlatAppearance.MouseOverBackColor = Color.White;
            this.lnkFeedback.FlatStyle = FlatStyle.Flat;
            this.lnkFeedback.Font = new Font("IXVEVO Simplified", 9.749999F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lnkFeedback.ForeColor = SystemColors.Highlight;
            this.lnkFeedback.Image = Properties.Resources.feedback_24;
            this.lnkFeedback.ImageAlign = ContentAlignment.MiddleLeft;
            this.lnkFeedback.Location = new Point(146, 0);
            this.lnkFeedback.Margin = new Padding(0, 0, 3, 3);
            this.lnkFeedback.Name = "lnkFeedback";
            this.lnkFeedback.Size = new Size(92, 38);
            this.lnkFeedback.TabIndex = 15;
            this.lnkFeedback.TabStop = false;
            this.lnkFeedback.Text = "Feedback";
            this.lnkFeedback.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.lnkFeedback.UseVisualStyleBackColor = true;
            this.lnkFeedback.Click += new EventHandler(this.lnkFeedback_Click);
            this.lnkFeedback.MouseEnter += new EventHandler(this.ImageLink_MouseEnter);
            this.lnkFeedback.MouseLeave += new EventHandler(this.ImageLink_MouseLeave);
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Tick += new EventHandler(this.tmrRefresh_Tick);
            // 
            // tmrRebootProcessor
            // 
            this.tmrRebootProcessor.Tick += new EventHandler(this.tmrRebootProcessor_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = Color.White;
            this.ClientSize = new Size(584, 152);
            this.Controls.Add(this.flpMain);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimumSize = new Size(600, 190);
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "IXVEVO Download and Install Assistant";
            this.Activated += new EventHandler(this.frmMain_Activated);
            this.FormClosing += new FormClosingEventHandler(this.frmMain_FormClosing);
            this.Load += new EventHandler(this.frmMain_Load);
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.cmsMain.ResumeLayout(false);
            this.flpMain.ResumeLayout(false);
            this.flpMain.PerformLayout();
            this.flpTitleLogo.ResumeLayout(false);
            this.flpTitleLogo.PerformLayout();
            this.flpDownloads.ResumeLayout(false);
            this.flpDownloads.PerformLayout();
            this.tblDownload.ResumeLayout(false);
            this.tblDownload.PerformLayout();
            this.flpStatus.ResumeLayout(false);
            this.flpStatus.PerformLayout();
            this.tblBottom.ResumeLayout(false);
            this.tblBottom.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
