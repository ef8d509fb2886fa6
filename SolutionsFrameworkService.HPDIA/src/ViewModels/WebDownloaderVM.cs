/*
 * Binds one downloadable file, described by a node of the persisted data XML, to its row of
 * controls on the main form and keeps the two in step. The constructor copies the node into a
 * WebDownloaderInstaller, restoring status, progress, timestamps and exit codes, and subscribes to
 * the installer's download and install events. Those events go to UpdateUI, which picks the text,
 * button state, progress value, taskbar state and tray balloon from the current status, raises
 * this class's own events, and writes the state back through UpdateHPDIAFileNode. Every control
 * update goes through Control.Invoke, so the handlers can run on any thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using SolutionsFrameworkService.HPDIA.Controls;
using SolutionsFrameworkService.HPDIA.Models;
using SolutionsFrameworkService.HPDIA.Utils;
using SolutionsFrameworkService.HPDIA.Views;
using System.Xml;
using System.IO;

namespace SolutionsFrameworkService.HPDIA.ViewModels
{
    /// <summary>
    /// ViewModel for a HPDIAPanel UserControl, contains a WebDownloaderInstaller and a reference to the UserControl to update.
    /// In MVVM terms, the WebDownloaderInstaller Class is the Model and the frmMain UI and HPDIADataXmlFile act as the View.
    /// </summary>
    internal class WebDownloaderVM : IDisposable
    {
        /// <summary>
        /// Download task and Install process
        /// </summary>
        public WebDownloaderInstaller Downloader;

		/// <summary>
        /// Owner form containing download tasks list
        /// </summary>
        public frmMain mainForm;

        /// <summary>
        /// UserControl download ProgressBar value
        /// </summary>
        public HPProgressBar ProgressBarStatus;

        /// <summary>
        /// UserControl download status text
        /// </summary>
        public Label ProgressTextLabel;
        
        /// <summary>
        /// Download ProgressBar value
        /// </summary>
        private int DownloadProgress;

        /// <summary>
        /// Indicates DownloadStatus when started: Initializing or Downloading
        /// </summary>
        public bool WasDownloading;

        /// <summary>
        /// Filename, appears in () under download title
        /// </summary>
        public Label FileTextLabel;

        /// <summary>
        /// Installation button, also used as download progress button
        /// </summary>
        public HPButton ActionButton;

        /// <summary>
        /// Indicates WebDownloaderInstaller AttemptType
        /// </summary>
        public AttemptType AttemptTypeValue;

        /// <summary>
        /// Indicates Main System Tray icon Info / Error
        /// </summary>
        public ToolTipIcon TrayIcon;

        /// <summary>
        /// Progress status text with only a {0} for the value replaced
        /// </summary>
        public string DownloadText;

        /// <summary>
        /// RemoteFileUrl string after the last /
        /// </summary>
		private string fileNameOnly;

        /// <summary>
        /// AttemptType passable to clients
        /// </summary>
        public enum AttemptType
        {
            /// <summary>
            /// The numeric value of each member is what UpdateHPDIAFileNode stores in the XML and
            /// what the constructor reads back (Download is 0, ReInstallAll is 5), so reordering or
            /// inserting members changes the meaning of saved data.
            /// </summary>
            Download,
            ReDownload,
            Install,
            ReInstall,
            InstallAll,
            ReInstallAll
        }

        /// <summary>
        /// Delegate for event handler of multiple events for clients
        /// </summary>
        public delegate void DownloaderVMEventHandler(object sender);

        /// <summary>
        /// Raised from the install branch of UpdateUI when InstallStatus is not ordered after
        /// InstallNotStarted, unless that call was made with sendEvents false.
        /// </summary>
        public event DownloaderVMEventHandler OnInstallInit;
        /// <summary>
        /// Raised from the download branch of UpdateUI whenever DownloadStatus is ordered after
        /// Downloading, so it fires for cancellation, failure and file-not-found as well as for a
        /// finished download.
        /// </summary>
        public event DownloaderVMEventHandler OnDownloadComplete;
        /// <summary>
        /// Raised from the install branch of UpdateUI when InstallStatus is ordered after
        /// InstallNotStarted; it is suppressed for an AppClosing status while Windows is ending.
        /// </summary>
        public event DownloaderVMEventHandler OnInstallComplete;
        /// <summary>
        /// Raised from SetProgress after the label and the bar have been updated.
        /// </summary>
        public event DownloaderVMEventHandler OnDownloadProgress;

        /// <summary>
        /// The node must contain DownloadUrl, FileTitle, LaunchPoint and CallingProcess children,
        /// because their InnerText is read without a null check. Every other child is optional, and
        /// when one is missing or unusable the installer keeps its default for that field.
        /// </summary>
        public WebDownloaderVM(frmMain owner, XmlNode hpdiaFileNode, HPButton actionButton, HPProgressBar progressBar, Label progressText, Label fileText)
        {
            mainForm = owner;
            Downloader = new WebDownloaderInstaller();

            // The lambda reads IsFormCloseNow each time the installer calls it, so the installer
            // sees a form close that happens after construction.
            Downloader.AbortAction = new CommonUtils.IsYieldCancelled(() => { return mainForm.IsFormCloseNow; });

            // Grab all the files and job settings from the xml node:
            Downloader.RemoteFileUrl = hpdiaFileNode.SelectSingleNode("DownloadUrl").InnerText;
            // Looked up from the history file by URL. It is 0 when the URL has never been seen or
            // had no size recorded.
            Downloader.DownloadSizeAdvisory = GetFileSizeFromHistoryFile(Downloader.RemoteFileUrl);
            Downloader.FileTitle = hpdiaFileNode.SelectSingleNode("FileTitle").InnerText;
            Downloader.LaunchPoint = hpdiaFileNode.SelectSingleNode("LaunchPoint").InnerText;
            Downloader.CallingProcess = hpdiaFileNode.SelectSingleNode("CallingProcess").InnerText;
            Downloader.RetryDelay = 10;

            XmlNode DownloadJobIdNode = hpdiaFileNode.SelectSingleNode("DownloadJobId");
            if (DownloadJobIdNode != null)
            {
                // A value that is not a valid Guid is ignored, and DownloadJobId keeps its
                // default.
                try { Downloader.DownloadJobId = new Guid(hpdiaFileNode.SelectSingleNode("DownloadJobId").InnerText); }
                catch { }
            }

            XmlNode DownloadSizeNode = hpdiaFileNode.SelectSingleNode("DownloadSize");
            if (DownloadSizeNode != null)
            {
                // TryParse writes 0 on failure, so an unparsable DownloadSize resets the size to 0
                // rather than keeping an earlier value.
                UInt64.TryParse(DownloadSizeNode.InnerText, out Downloader.DownloadSize);
            }

            XmlNode DownloadStatusNode = hpdiaFileNode.SelectSingleNode("DownloadStatus");
            if (DownloadStatusNode != null)
            {
                int intEnumValue = Convert.ToInt16(DownloadStatusNode.InnerText);
                // A stored number above the largest DownloadStatusType member is ignored and the
                // status keeps its default. The check is made against the enum as it is now, so
                // values written by UpdateHPDIAFileNode round-trip only while the member order
                // stays the same.
                if (intEnumValue <= (int)Enum.GetValues(typeof(WebDownloaderInstaller.DownloadStatusType))
                    .Cast<WebDownloaderInstaller.DownloadStatusType>().Max())
                    Downloader.DownloadStatus = (WebDownloaderInstaller.DownloadStatusType)intEnumValue;
                // Evaluated even when the stored value was rejected, in which case it compares the
                // installer's default status. True means the saved job had not got past
                // Downloading and can be resumed.
                WasDownloading = Downloader.DownloadStatus <= WebDownloaderInstaller.DownloadStatusType.Downloading;
            }

            XmlNode DownloadProgressNode = hpdiaFileNode.SelectSingleNode("DownloadProgress");
            if (DownloadProgressNode != null)
            {
                int progressValue = Convert.ToInt16(DownloadProgressNode.InnerText);
                // Only 0 to 100 is accepted, because the value is later pushed straight into the
                // progress bar.
                if (progressValue >= 0 && progressValue <= 100)
                    DownloadProgress = progressValue;
            }

            XmlNode DownloadStartNode = hpdiaFileNode.SelectSingleNode("DownloadStart");
            if (DownloadStartNode != null)
            {
                try
                {
                    // The fixed positions match the format UpdateHPDIAFileNode writes: month at
                    // 0-1, day at 3-4, year at 6-9, hour at 11-12, minute at 14-15 and second at
                    // 17-18. A shorter string or an invalid date throws, and the catch leaves
                    // DownloadStart at its default.
                    string Value = DownloadStartNode.InnerText; // "MM/dd/yyyy HH:mm:ss"
                    Downloader.DownloadStart = new DateTime(
                        Convert.ToInt16(Value.Substring(6, 4)),
                        Convert.ToInt16(Value.Substring(0, 2)),
                        Convert.ToInt16(Value.Substring(3, 2)),
                        Convert.ToInt16(Value.Substring(11, 2)),
                        Convert.ToInt16(Value.Substring(14, 2)),
                        Convert.ToInt16(Value.Substring(17, 2)));
                }
                catch { }
            }

            XmlNode InstallStartNode = hpdiaFileNode.SelectSingleNode("InstallStart");
            if (InstallStartNode != null)
            {
                try
                {
                    // Parsed with the same fixed positions as DownloadStart, and a failure
                    // likewise leaves InstallStart unchanged.
                    string Value = InstallStartNode.InnerText; // "MM/dd/yyyy HH:mm:ss"
                    Downloader.InstallStart = new DateTime(
                        Convert.ToInt16(Value.Substring(6, 4)),
                        Convert.ToInt16(Value.Substring(0, 2)),
                        Convert.ToInt16(Value.Substring(3, 2)),
                        Convert.ToInt16(Value.Substring(11, 2)),
                        Convert.ToInt16(Value.Substring(14, 2)),
                        Convert.ToInt16(Value.Substring(17, 2)));
                }
                catch { }
            }

            XmlNode AttemptTypeNode = hpdiaFileNode.SelectSingleNode("AttemptType");
            if (AttemptTypeNode != null)
            {
                int intEnumValue = Convert.ToInt16(AttemptTypeNode.InnerText);
                // A value above the largest AttemptType member is ignored and AttemptTypeValue
                // stays at Download, the zero member.
                if (intEnumValue <= (int)Enum.GetValues(typeof(AttemptType)).Cast<AttemptType>().Max())
                    AttemptTypeValue = (AttemptType)intEnumValue;
            }

            XmlNode InstallStatusNode = hpdiaFileNode.SelectSingleNode("InstallStatus");
            if (InstallStatusNode != null)
            {
                int intEnumValue = Convert.ToInt16(InstallStatusNode.InnerText);
                if (intEnumValue <= (int)Enum.GetValues(typeof(WebDownloaderInstaller.InstallStatusType))
                    .Cast<WebDownloaderInstaller.InstallStatusType>().Max())
                    Downloader.InstallStatus = (WebDownloaderInstaller.InstallStatusType)intEnumValue;
            }

            XmlNode MainExitCodeNode = hpdiaFileNode.SelectSingleNode("MainExitCode");
            if (MainExitCodeNode != null)
            {
                try { Downloader.MainExitCode = MainExitCodeNode.InnerText; }
                catch { }
            }

            XmlNode SubExitCodeNode = hpdiaFileNode.SelectSingleNode("SubExitCode");
            if (SubExitCodeNode != null)
            {
                try { Downloader.SubExitCode = SubExitCodeNode.InnerText; }
                catch { }
            }

			// LastIndexOf returns -1 when the URL has no '/', and adding 1 then gives 0, so the
			// whole URL becomes the name. For "a/b/Setup.EXE" the result is "Setup.EXE".
			fileNameOnly = Downloader.RemoteFileUrl.Substring(Downloader.RemoteFileUrl.LastIndexOf("/") + 1);
			
			if (fileNameOnly.Contains("."))
			{
				// The extension is taken after the last '.' and lowercased. "Setup.EXE" gives
				// "exe", which matches the list and marks the file as an installer, and this
				// decides whether UpdateUI offers Install or Open once the download is done.
				string Extension = fileNameOnly.Substring(fileNameOnly.LastIndexOf(".") + 1).ToLower();
				string[] InstallerTypes = { "exe", "msi", "msp", "msu", "p2" };
				foreach (string installerType in InstallerTypes)
					if (installerType == Extension)
						Downloader.IsInstaller = true;
			}

            // Title and file name are joined, and then every character that is not valid in a file
            // name is replaced by a space. A FileTitle "Tool: A" with file "x.exe" becomes "Tool
            // A - x.exe" in the downloads folder.
            Downloader.LocalFilePath = CommonUtils.DownloadsFolder + "\\" + MakeSafeFilename(Downloader.FileTitle + " - " + fileNameOnly, ' ');

            FileTextLabel = fileText;
            FileTextLabel.Text = "(" + fileNameOnly + ")";

            ActionButton = actionButton;
            ProgressBarStatus = progressBar;
            ProgressTextLabel = progressText;
            // The translated template is expected to hold a "{0}" that SetProgress replaces with
            // the received and total sizes.
            DownloadText = Localization.Instance.GetTranslationFromKey("ProgressStatus_Downloading");

            // Register Event Handlers for Downloading
            Downloader.OnDownloadInit += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadEvent);
            // Start, cancel, completion, existing-file and error events all share one handler,
            // because UpdateUI reads DownloadStatus itself to decide what to show.
            Downloader.OnDownloadStart += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadEvent);
            // The size event only persists the XML, so the newly learned DownloadSize is saved
            // without changing the UI.
            Downloader.OnDownloadSizeRetrieved += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadSizeRetrieved);
            Downloader.OnDownloadProgress += new WebDownloaderInstaller.WebDownloadEventHandler(Downloader_OnDownloadProgress);
            Downloader.OnDownloadCancel += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadEvent);
            Downloader.OnDownloadComplete += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadEvent);
            Downloader.OnDownloadExists += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadEvent);
            Downloader.OnDownloadError += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnDownloadEvent);

            // Register Event Handlers for Installing
            Downloader.OnInstallInit += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnInstallEvent);
            // Install start, completion, error and missing file also share one handler, which
            // branches on InstallStatus.
            Downloader.OnInstallComplete += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnInstallEvent);
            Downloader.OnInstallError += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnInstallEvent);
            Downloader.OnInstallFileNotFound += new WebDownloaderInstaller.CompletedEventHandler(Downloader_OnInstallEvent);
        }

        /// <summary>
        /// For New Downloads, Resumes, Checking File, and Installing concurrently
        /// </summary>
        public void StartDownload(bool isRetry = false)
        {
            // TransferType is reset to its default on every call, so each start or retry begins
            // with the default transfer method.
            Downloader.TransferType = default(WebDownloaderInstaller.TransferMethodType);

            bool StartDownloadResult = false;
            // A retry skips the saved-state checks below and always starts a new download.
            if (isRetry)
                StartDownloadResult = true; // User wants to retry, so directly run StartDownload after this
            
            // See if there's something to install and not currently downloading, or if there's a local file to check
            else if (Downloader.InstallStatus >= WebDownloaderInstaller.InstallStatusType.InstallNotStarted)
            {
                // A job saved while installing gets a full bar and disabled controls but no events
                // or XML write. Unless the app was restarted from RunOnce, the installer is asked
                // to check the running installer process and wait for it.
                if (Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.Installing)
                {
                    SetProgressPercentage(100);
                    UpdateUI(false, false, false, false);
                    if (!mainForm.IsRestartFromRunOnce)
                        Downloader.CheckInstallerProcessAndAsyncWait();
                }
                else
                {
                    // Any other install state is shown as it is, with no balloon, no XML write and
                    // no events.
                    UpdateUI(false, false, false, false);
                }
            }

            // See if there's something to download and not currently installing
            else if (Downloader.DownloadStatus <= WebDownloaderInstaller.DownloadStatusType.Downloading)
                StartDownloadResult = true;
            else
                UpdateUI(true, false, false, false);

            // Reached on a retry, or when the saved download had not got past Downloading. Any
            // later download status was shown above without starting anything.
            if (StartDownloadResult)
            {
                // The attempt type is set before the download starts, so the first XML write made
                // by the download events already records it.
                AttemptTypeValue = isRetry ? AttemptType.ReDownload : AttemptType.Download;
                // Only URLs starting with "https" (in any letter case) are downloaded. Any other
                // scheme is marked Failed at once and shown through the normal download event
                // path, which also saves and raises OnDownloadComplete.
                if (Downloader.RemoteFileUrl.ToLower().StartsWith("https"))
                {
                    // Downloader needs the folder to function
                    if (!Directory.Exists(CommonUtils.DownloadsFolder))
                        Directory.CreateDirectory(CommonUtils.DownloadsFolder);

                    // The downloads folder is created first because the installer writes
                    // LocalFilePath into it.
                    Downloader.StartDownload();
                }
                else
                {
                    Downloader.DownloadStatus = WebDownloaderInstaller.DownloadStatusType.Failed;
                    UpdateUI(true, true, true);
                }
            }
        }

        /// <summary>
        /// Allows ui to cancel the download. Popups, retries, or checking file continue after CancelDownload
        /// </summary>
        public void CancelDownload()
        {
            // Only forwards the request. The resulting cancel event comes back through
            // Downloader_OnDownloadEvent, which updates the UI.
            Downloader.CancelDownload();
        }

        /// <summary>
        /// Called from ActionButton in frmMain
        /// </summary>
        /// <param name="isRetry">true if InstallStatus was Failed</param>
        internal void InstallOrOpen(bool isRetry)
        {
            // IsInstallAll on the main form decides whether the attempt is recorded as part of an
            // install-all run.
            if (isRetry)
                AttemptTypeValue = mainForm.IsInstallAll ? AttemptType.ReInstallAll : AttemptType.ReInstall;
            else
                AttemptTypeValue = mainForm.IsInstallAll ? AttemptType.InstallAll : AttemptType.Install;

            // The attempt type is written to the XML before the installer is launched, so the
            // saved state already reflects this attempt when the install events start saving.
            UpdateHPDIAFileNode();
            Downloader.InstallOrOpen();
        }

        /// <summary>
        /// Marks the install as done without an installer event, using the time since InstallStart
        /// in whole seconds as InstallTime, and then refreshes the UI through the install branch
        /// with events enabled.
        /// </summary>
        internal void ForceInstallComplete(bool showBalloon, bool updateXml)
        {
            Downloader.InstallStatus = WebDownloaderInstaller.InstallStatusType.Installed;
            Downloader.InstallTime = (UInt64)(DateTime.Now - Downloader.InstallStart).TotalSeconds;

            UpdateUI(false, showBalloon, updateXml);
        }

        /// <summary>
        /// Replaces any invalid file name chars in the string with the passed character and returns
        /// </summary>
        /// <param name="filename">string with special characters to convert</param>
        /// <returns>string that can be used to save a file</returns>
        private string MakeSafeFilename(string filename, char replaceChar)
        {
            // Each invalid character is replaced in turn. The result keeps its length and never
            // gets shorter.
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
                filename = filename.Replace(invalidChar, replaceChar);

            return filename;
        }

        /// <summary>
        /// Updates the HPDIA xml node to reflect new download/install time stamps and status
        /// </summary>
        private void Downloader_OnDownloadSizeRetrieved(object sender, EventArgs e)
        {
            // Fired when the installer learns the remote size. Saving at that point lets a later
            // constructor call restore DownloadSize.
            UpdateHPDIAFileNode();
        }

        private void Downloader_OnDownloadProgress(object sender, WebDownloaderInstaller.DownloadProgress e)
        {
            // Progress comes only through SetProgress, not UpdateUI, so the Downloading case there
            // does not touch the controls.
            SetProgress(e.BytesReceived, e.ProgressPercentage);
        }

        private void Downloader_OnDownloadEvent(object sender, EventArgs e)
        {
            UpdateUI(true, true, true);
        }

        private void Downloader_OnInstallEvent(object sender, EventArgs e)
        {
            UpdateUI(false, true, true);
        }

        /// <summary>
        /// isDownloadEvent chooses whether DownloadStatus or InstallStatus drives the display.
        /// showBalloon is passed on to SetProgressText. updateXml saves at the end. sendEvents is
        /// false only for the passive refresh in StartDownload, and the install branch also clears
        /// it for AppClosing.
        /// </summary>
        private void UpdateUI(bool isDownloadEvent, bool showBalloon, bool updateXml, bool sendEvents = true)
        {
            if (isDownloadEvent)
            {
                switch (Downloader.DownloadStatus)
                {
                    case WebDownloaderInstaller.DownloadStatusType.Initializing:
                        // TrayIcon is set before SetProgressText in each case, because
                        // SetProgressText uses the current TrayIcon for its balloon. The
                        // FileNotFound case does not set it, so its balloon reuses the last icon.
                        TrayIcon = ToolTipIcon.Info;
                        SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_Initializing"), false);

                        // The initializing balloon is built here with its own text and lifetime,
                        // and SetProgressText is told not to show one.
                        if (showBalloon)
                            mainForm.SetNotifyBalloon(5, Localization.Instance.GetTranslationFromKey("SysTrayBalloon_Downloading") + " " + Downloader.FileTitle, ToolTipIcon.Info);

                        SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Cancel"));

						SetProgressPercentage(0);
                        break;
                    case WebDownloaderInstaller.DownloadStatusType.Downloading:
                        // Only persists. The label and bar are driven by SetProgress while bytes
                        // arrive.
                        UpdateHPDIAFileNode();
                        break;
                    case WebDownloaderInstaller.DownloadStatusType.Cancelled:
                        TrayIcon = ToolTipIcon.Warning;
                        SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_Cancelled"), showBalloon);

                        SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"));

                        // The bar is put back to the last percentage SetProgress recorded, so a
                        // cancelled download shows how far it got.
                        SetProgressPercentage(DownloadProgress);
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Paused);
                        break;
                    case WebDownloaderInstaller.DownloadStatusType.Failed:
                        TrayIcon = ToolTipIcon.Error;
                        SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_DownloadFailed"), showBalloon);

                        SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"));

                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
                        break;
                    case WebDownloaderInstaller.DownloadStatusType.FileNotFound:
                        SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_FileNotFound"), showBalloon);

                        SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"));

                        SetProgressPercentage(0);
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
                        break;
                    case WebDownloaderInstaller.DownloadStatusType.Downloaded:
                        TrayIcon = ToolTipIcon.Info;
                        SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_Downloaded"), showBalloon);

                        // While an install-all run is going, or any other row is installing, the
                        // Install button is shown but disabled.
                        if (Downloader.IsInstaller)
                            SetActionButton(!mainForm.IsInstallAll && !mainForm.IsAnyInstalling, Localization.Instance.GetTranslationFromKey("Button_Install"));
                        else
                            SetActionButton(true, Localization.Instance.GetTranslationFromKey("SysTrayMenu_Open"));

                        if (Downloader.DownloadStatus == WebDownloaderInstaller.DownloadStatusType.Downloaded)
                            SetProgressPercentage(100);
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.NoProgress);
                        break;
                    case WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded:
                        TrayIcon = ToolTipIcon.Info;
                        SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_FileExists"), showBalloon);

                        if (Downloader.IsInstaller)
                            SetActionButton(!mainForm.IsInstallAll && !mainForm.IsAnyInstalling, Localization.Instance.GetTranslationFromKey("Button_Install"));
                        else
                            SetActionButton(true, Localization.Instance.GetTranslationFromKey("SysTrayMenu_Open"));

						SetProgressPercentage(100);
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.NoProgress);
                        break;
                }

                // The comparison uses the enum order, so any status after Downloading counts as
                // finished for listeners, including Cancelled and Failed.
                if (sendEvents && Downloader.DownloadStatus > WebDownloaderInstaller.DownloadStatusType.Downloading)
                {
                    if (OnDownloadComplete != null)
                        OnDownloadComplete(this);
                }
            }
            else
            {
                switch (Downloader.InstallStatus)
                {
                    case WebDownloaderInstaller.InstallStatusType.Installing:
                        TrayIcon = ToolTipIcon.Info;
                        // The trailing ": " is added so the label reads as the installing text
                        // followed by the file title.
                        SetProgressText(Localization.Instance.GetTranslationFromKey("Button_Installing") + ": ", showBalloon);

                        SetActionButton(false, Localization.Instance.GetTranslationFromKey("Button_Installing"));

                        SetProgressPercentage(100);
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Indeterminate);
                        break;
                    case WebDownloaderInstaller.InstallStatusType.Installed:
                        // A non-installer file that reaches Installed keeps its existing text and
                        // button, and only the bar and taskbar are updated.
                        if (Downloader.IsInstaller)
                        {
                            TrayIcon = ToolTipIcon.Info;
                            SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_InstallComplete"), showBalloon);

                            SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Reinstall"));
                        }

                        SetProgressPercentage(100);
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.NoProgress);
                        break;
                    default:
                        TrayIcon = ToolTipIcon.Error;

                        // The default case covers every install status other than Installing and
                        // Installed, and it always leaves the taskbar in the error state.
                        if (Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.FileNotFound)
                        {
                            SetProgressText(Localization.Instance.GetTranslationFromKey("ProgressStatus_FileNotFound"), showBalloon);

                            SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Retry"));

                            SetProgressPercentage(0);
                        }
                        else if (Downloader.InstallStatus == WebDownloaderInstaller.InstallStatusType.AppClosing && mainForm.IsWindowsEnding)
                        {
                            // Download file is still ok. If the system started ending during installing, the State Window would say
                            // "Failed" instead of "Downloaded" to cause a redownload attempt (and likely show UAC permissions request)
                            // Don't bother updating since the user likely won't ever see it because of System reboot.
                            sendEvents = false;
                            // Clearing both flags means the interrupted install is neither
                            // reported to listeners nor saved, so the stored status stays as it
                            // was before the install.
                            updateXml = false;
                        }
                        else
                        {
                            string statusText = Localization.Instance.GetTranslationFromKey("ProgressStatus_InstallFailed");
                            // With a null exit code the "({0})" placeholder is removed. Otherwise
                            // "{0}" becomes the code, so a template such as "Install failed ({0})"
                            // with code "1603" reads "Install failed (1603)".
                            SetProgressText(Downloader.MainExitCode == null ? statusText.Replace("({0})", string.Empty) : statusText.Replace("{0}", Downloader.MainExitCode), showBalloon);

                            SetActionButton(true, Localization.Instance.GetTranslationFromKey("Button_Reinstall"));

                            SetProgressPercentage(100);
                        }
                        
                        Windows7TaskbarExtension.SetProgressState(mainForm, Windows7TaskbarState.Error);
                        break;
                }

                if (sendEvents)
                {
                    // Ordering decides which event is raised: any status after InstallNotStarted
                    // counts as a finished attempt, and any earlier status is reported as install
                    // start.
                    if (Downloader.InstallStatus > WebDownloaderInstaller.InstallStatusType.InstallNotStarted)
                    {
                        if (OnInstallComplete != null)
                            OnInstallComplete(this);
                    }
                    else if (OnInstallInit != null)
                        OnInstallInit(this);
                }
            }

            // The save comes last because UpdateHPDIAFileNode stores ProgressBarStatus.Value.
            // Invoke runs synchronously, so the value set in the switch above is the one saved.
            if (updateXml)
                UpdateHPDIAFileNode();
        }

        private void SetActionButton(bool enabled, string text)
        {
            // A control that has been removed from its parent is skipped. Any exception from
            // Invoke, such as when the handle no longer exists, is dropped so the status update
            // still goes on.
            if (ActionButton != null && ActionButton.Parent != null)
            {
                try
                {
                    ActionButton.Invoke(new Action(() =>
                    {
                        ActionButton.Enabled = enabled;
                        ActionButton.Text = text;
                    }));
                }
                catch
                {

                }
            }
        }

        public void SetProgress(UInt64 bytesReceived, int progressPercentage)
        {
            // The percentage is kept so that the Cancelled case in UpdateUI can restore the bar
            // later.
            DownloadProgress = progressPercentage;
            // Both sizes are formatted by SizeSuffix and joined with "/". DownloadSize is 0 until
            // the size is known or restored.
            SetProgressText(DownloadText.Replace("{0}", WebDownloaderInstaller.SizeSuffix(bytesReceived) + "/" + WebDownloaderInstaller.SizeSuffix(Downloader.DownloadSize)), false);
            SetProgressPercentage(progressPercentage);

            if (OnDownloadProgress != null)
                OnDownloadProgress(this);
        }

        /// <summary>
        /// Invoke blocks until the value is set, and UpdateHPDIAFileNode relies on that when it
        /// reads the bar afterwards.
        /// </summary>
        private void SetProgressPercentage(int progressPercentage)
        {
            if (ProgressBarStatus != null && ProgressBarStatus.Parent != null)
            {
                try
                {
                    ProgressBarStatus.Invoke(new Action(() =>
                    {
                        ProgressBarStatus.Value = progressPercentage;
                    }));
                }
                catch
                {

                }
            }
        }

        private void SetProgressText(string prefix, bool showBalloon)
        {
            if (ProgressTextLabel != null && ProgressTextLabel.Parent != null)
            {
                try
                {
                    ProgressTextLabel.Invoke(new Action(() =>
                    {
                        // The tooltip adds the "(file name)" label text to the prefix and title,
                        // while the label itself shows only the prefix and title.
                        string toolTipString = prefix + " " + Downloader.FileTitle + " " + FileTextLabel.Text;
                        mainForm.tlpProgress.SetToolTip(ProgressTextLabel, toolTipString);
                        mainForm.tlpProgress.SetToolTip(FileTextLabel, toolTipString);

                        ProgressTextLabel.Text = prefix + " " + Downloader.FileTitle;
                        // The balloon repeats the label text with whatever TrayIcon the caller set
                        // beforehand.
                        if (showBalloon) mainForm.SetNotifyBalloon(3, ProgressTextLabel.Text, TrayIcon);
                    }));
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Rewrites this file's node in the data XML from the installer's current state. The
        /// document is found by matching DownloadUrl exactly, so a URL changed after construction
        /// matches no node, and then the file is written back without changes.
        /// </summary>
        internal void UpdateHPDIAFileNode()
        {
            try
            {
                XmlDocument xDoc = null;
                // The same helper is called before and after the edits. With xDoc null it provides
                // the document that the XPath below queries, and afterwards it is given the edited
                // document and the same path.
                XmlUtils.LoadOrSaveXMLDoc(ref xDoc, CommonUtils.HPDIADataXmlFile);
                // XPathLiteral quotes the URL, so an apostrophe or double quote in it cannot break
                // the query.
                XmlNode HPDIAFileNode = xDoc.DocumentElement.SelectSingleNode("HPDIAFiles/HPDIAFile[DownloadUrl=" + XPathLiteral(Downloader.RemoteFileUrl) + "]");
                if (HPDIAFileNode != null)
                {
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "AttemptType", Convert.ToInt16(AttemptTypeValue).ToString(), HPDIAFileNode);
                    // An empty job id is never written, so a saved id is not overwritten by a job
                    // that has none yet.
                    if (Downloader.DownloadJobId != Guid.Empty)
                        XmlUtils.AddOrUpdateXmlNode(ref xDoc, "DownloadJobId", Downloader.DownloadJobId.ToString(), HPDIAFileNode);
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "DownloadStatus", Convert.ToInt16(Downloader.DownloadStatus).ToString(), HPDIAFileNode);
                    // Both timestamps use the fixed "MM/dd/yyyy HH:mm:ss" layout that the
                    // constructor parses by character position. Changing this format breaks
                    // restoring them.
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "DownloadStart", Downloader.DownloadStart.ToString("MM/dd/yyyy HH:mm:ss"), HPDIAFileNode);
                    // The value comes from the bar rather than DownloadProgress, so it reflects
                    // the last value actually shown.
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "DownloadProgress", ProgressBarStatus.Value.ToString(), HPDIAFileNode);
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "DownloadSize", Downloader.DownloadSize.ToString(), HPDIAFileNode);
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "InstallStatus", Convert.ToInt16(Downloader.InstallStatus).ToString(), HPDIAFileNode);
                    XmlUtils.AddOrUpdateXmlNode(ref xDoc, "InstallStart", Downloader.InstallStart.ToString("MM/dd/yyyy HH:mm:ss"), HPDIAFileNode);
                    // Exit codes are written only when present, so earlier codes stay in the file
                    // until new ones arrive.
                    if(Downloader.MainExitCode != null)
                        XmlUtils.AddOrUpdateXmlNode(ref xDoc, "MainExitCode", Downloader.MainExitCode, HPDIAFileNode);
                    if(Downloader.SubExitCode != null)
                        XmlUtils.AddOrUpdateXmlNode(ref xDoc, "SubExitCode", Downloader.SubExitCode, HPDIAFileNode);
                }
                
                // Every exception from loading, querying or saving is caught below and dropped, so
                // a failed save leaves the previous file in place without telling the caller.
                XmlUtils.LoadOrSaveXMLDoc(ref xDoc, CommonUtils.HPDIADataXmlFile);

                // Allow saving file to complete...
                CommonUtils.YieldedDelay(20);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the DownloadSize recorded for this URL in any earlier session of the history
        /// file, or 0 when the file, the entry or a parsable size is missing.
        /// </summary>
        private UInt64 GetFileSizeFromHistoryFile(string RemoteFileUrl)
        {
            UInt64 sizeFromHistory = 0;
            string path = CommonUtils.AppDataFolder + @"\HPDIAHistory.xml";
            XmlDocument xDoc = null;

            // Open file and load
            if (File.Exists(path))
            {
                XmlUtils.LoadOrSaveXMLDoc(ref xDoc, path);
                // translate lowercases only A to Z in the stored URL, and the searched URL is
                // lowercased in code, so the match ignores ASCII letter case. The first matching
                // entry in document order wins.
                XmlNode oldHpdiaFileNode = xDoc.DocumentElement.SelectSingleNode("HPDIASessions/HPDIAData/HPDIAFiles/HPDIAFile[translate(DownloadUrl, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz') = " + XPathLiteral(RemoteFileUrl.ToLower()) + "]");
                if (oldHpdiaFileNode != null)
                {
                    XmlNode sizeNode = oldHpdiaFileNode.SelectSingleNode("DownloadSize");
                    if (sizeNode != null)
                    {
                        UInt64.TryParse(sizeNode.InnerText, out sizeFromHistory);
                    }
                }
            }

            return sizeFromHistory;
        }

        /// <summary>
        /// Builds an XPath string literal for the value, whatever quotes it holds
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // A string without apostrophes goes in single quotes and one without double quotes
            // goes in double quotes. A null value becomes the empty literal.
            if (value == null)
                return "''";
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";

            // When both quote kinds occur, the value is split at each apostrophe and rejoined with
            // concat. For a'b"c this gives concat('a', "'", 'b"c').
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }

        public void Dispose()
        {
            // Only the installer is disposed. The controls and the main form belong to the caller.
            Downloader.Dispose();
        }
    }
}
