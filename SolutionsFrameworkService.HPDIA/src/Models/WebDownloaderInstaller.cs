/*
 * Downloads one remote file over HTTP on a background thread, trying up to three times, then
 * either runs it as an installer and waits for it, or hands it to the system to open.
 * StartDownload captures the calling thread's SynchronizationContext, and every event goes through
 * Raise, which sends it to that context and logs any handler exception instead of letting it
 * escape. The worker records its progress in DownloadStatus, and DownloadWork turns the final
 * status into a single end event. CancelDownload sets a volatile flag and aborts the live request.
 * AbortAction is polled in the loops, and once it answers true the end events are not raised.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using SolutionsFrameworkService.HPDIA.Utils;

namespace SolutionsFrameworkService.HPDIA.Models
{
    /// <summary>
    /// Downloads one file on a worker thread with progress events, then installs (runs and waits
    /// for) or opens it. Events come from the worker thread.
    /// </summary>
    internal class WebDownloaderInstaller : IDisposable
    {
        // Callers compare by order: the ends of a download all come after Downloading, and the
        // successful ones last.
        public enum DownloadStatusType
        {
            Initializing,
            Downloading,
            /// <summary>
            /// CancelDownload relies on this order: any status after Downloading means the transfer
            /// has ended and there is nothing left to cancel.
            /// </summary>
            Cancelled,
            Failed,
            FileNotFound,
            Downloaded,
            AlreadyDownloaded
        }

        // Callers compare by order: an install under way is at or before InstallNotStarted, a
        // finished one (installed or not) after it.
        public enum InstallStatusType
        {
            NotInstalled,
            Installing,
            InstallNotStarted,
            Installed,
            Failed,
            FileNotFound,
            Exception,
            InvalidSignature,
            /// <summary>
            /// Set when AbortAction answers true while InstallOrOpen is still waiting for the
            /// installer; the installer is left running and no exit code is recorded.
            /// </summary>
            AppClosing
        }

        public enum TransferMethodType
        {
            Http
        }

        /// <summary>
        /// BytesReceived is the running total for the current try. ProgressPercentage runs from 0
        /// to 100 and stays 0 when the size is unknown.
        /// </summary>
        public class DownloadProgress : EventArgs
        {
            public UInt64 BytesReceived;
            public int ProgressPercentage;
        }

        public delegate void CompletedEventHandler(object sender, EventArgs e);
        public delegate void WebDownloadEventHandler(object sender, DownloadProgress e);

        /// <summary>
        /// Per try, OnDownloadSizeRetrieved fires, then OnDownloadStart unless the file is already
        /// present, then OnDownloadProgress on each percent change. After the last try comes at
        /// most one of OnDownloadExists, OnDownloadComplete, OnDownloadCancel or OnDownloadError.
        /// </summary>
        public event CompletedEventHandler OnDownloadInit;
        public event CompletedEventHandler OnDownloadStart;
        public event CompletedEventHandler OnDownloadSizeRetrieved;
        public event WebDownloadEventHandler OnDownloadProgress;
        public event CompletedEventHandler OnDownloadCancel;
        public event CompletedEventHandler OnDownloadComplete;
        public event CompletedEventHandler OnDownloadExists;
        public event CompletedEventHandler OnDownloadError;
        public event CompletedEventHandler OnInstallInit;
        public event CompletedEventHandler OnInstallComplete;
        public event CompletedEventHandler OnInstallError;
        public event CompletedEventHandler OnInstallFileNotFound;

        /// <summary>
        /// Answers true once work must stop (the form is closing).
        /// </summary>
        public CommonUtils.IsYieldCancelled AbortAction;

        public string RemoteFileUrl;
        public string LocalFilePath;
        public string FileTitle;
        public string LaunchPoint;
        public string CallingProcess;
        /// <summary>
        /// Cleared when a download or an install starts; afterwards it holds the message of the
        /// latest exception.
        /// </summary>
        public string ErrorText = string.Empty;
        /// <summary>
        /// The installer's exit code as text; it stays null for opened files and when the wait is
        /// given up.
        /// </summary>
        public string MainExitCode;
        public string SubExitCode;
        public bool IsInstaller;
        public Guid DownloadJobId;
        public UInt64 DownloadSize;
        /// <summary>
        /// Used as DownloadSize when the response gives no length, so that progress can still be
        /// computed.
        /// </summary>
        public UInt64 DownloadSizeAdvisory;
        /// <summary>
        /// Whole seconds of the successful try only, because each Transfer call restarts its own
        /// clock.
        /// </summary>
        public UInt64 DownloadTime;
        public UInt64 InstallTime;
        public DateTime DownloadStart;
        public DateTime InstallStart;
        public DownloadStatusType DownloadStatus;
        public InstallStatusType InstallStatus;
        public TransferMethodType TransferType;

        /// <summary>
        /// Seconds between the tries of a failed download.
        /// </summary>
        public int RetryDelay;

        /// <summary>
        /// Counts the first try, so at most two RetryDelay waits happen before the download is
        /// marked Failed.
        /// </summary>
        private const int Tries = 3;
        /// <summary>
        /// Volatile because the caller's thread writes it while the worker thread reads it.
        /// </summary>
        private volatile bool cancelRequested;
        private SynchronizationContext caller;
        /// <summary>
        /// Kept in a field so that CancelDownload, running on another thread, can abort the request
        /// of the current try; each try replaces it.
        /// </summary>
        private HttpWebRequest request;
        private Thread worker;

        private bool IsAborted
        {
            // With no AbortAction set, the download is never treated as aborted.
            get { return AbortAction != null && AbortAction(); }
        }

        public void StartDownload()
        {
            // Events are raised on the thread that starts the download (the UI thread), one at a
            // time, as the rows' handlers load and save the shared data file.
            caller = SynchronizationContext.Current;
            // Resetting these fields lets a repeated call start from a fresh state and a new job
            // id.
            cancelRequested = false;
            ErrorText = string.Empty;
            DownloadStart = DateTime.Now;
            DownloadJobId = Guid.NewGuid();
            DownloadStatus = DownloadStatusType.Initializing;
            // Raised on the calling thread before the worker exists, so this event always comes
            // first.
            Raise(OnDownloadInit);

            worker = new Thread(DownloadWork);
            // A background thread does not keep the process alive once the main window has closed.
            worker.IsBackground = true;
            worker.Start();
        }

        public void CancelDownload()
        {
            if (DownloadStatus > DownloadStatusType.Downloading) return;
            cancelRequested = true;
            // Copied to a local first, because the worker may replace the field between the null
            // check and the Abort call.
            HttpWebRequest current = request;
            // Abort makes a pending GetResponse or Read throw. DownloadWork's catch then sees
            // cancelRequested and ends the download as Cancelled.
            if (current != null) current.Abort();
        }

        private void DownloadWork()
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    Transfer();
                    break;
                }
                catch (Exception ex)
                {
                    // This removes a half-written file before the outcome is decided; files from
                    // an earlier, complete download are not touched, as DeletePartialFile checks
                    // the status.
                    DeletePartialFile();
                    // A cancel wins over whatever error the abort produced.
                    if (cancelRequested || IsAborted)
                    {
                        DownloadStatus = DownloadStatusType.Cancelled;
                        break;
                    }
                    ErrorText = ex.Message;
                    WebException webEx = ex as WebException;
                    HttpWebResponse response = webEx == null ? null : webEx.Response as HttpWebResponse;
                    // A 404 ends the download at once, because retrying cannot help.
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        DownloadStatus = DownloadStatusType.FileNotFound;
                        break;
                    }
                    // With Tries at 3, failures on tries 1 and 2 wait RetryDelay seconds and try
                    // again, and a failure on try 3 sets Failed. A cancel during the wait makes
                    // the next Transfer throw at its cancel check, so the loop still ends as
                    // Cancelled.
                    if (attempt >= Tries)
                    {
                        DownloadStatus = DownloadStatusType.Failed;
                        break;
                    }
                    // Wait before the next try; a cancel during the wait ends it at once.
                    CommonUtils.YieldedDelay(RetryDelay * 1000, () => cancelRequested || IsAborted);
                }
            }
            // The end is announced after the transfer, so a handler's fault can't count as a
            // failed try. Nothing is announced once the form is closing.
            if (IsAborted) return;
            switch (DownloadStatus)
            {
                case DownloadStatusType.AlreadyDownloaded:
                    Raise(OnDownloadExists);
                    break;
                case DownloadStatusType.Downloaded:
                    Raise(OnDownloadComplete);
                    break;
                case DownloadStatusType.Cancelled:
                    Raise(OnDownloadCancel);
                    break;
                // Covers Failed and FileNotFound.
                default:
                    Raise(OnDownloadError);
                    break;
            }
        }

        private void Transfer()
        {
            DateTime started = DateTime.Now;
            // The request is stored before the cancel check, so a cancel that arrives after this
            // point can abort it.
            request = (HttpWebRequest)WebRequest.Create(RemoteFileUrl);
            if (cancelRequested) throw new OperationCanceledException();
            using (WebResponse response = request.GetResponse())
            {
                long length = response.ContentLength;
                // ContentLength is -1 when the server sends no length.
                DownloadSize = length >= 0 ? (UInt64)length : DownloadSizeAdvisory;
                Raise(OnDownloadSizeRetrieved);

                // An existing file counts as downloaded only when the server reports a length and
                // the sizes match exactly. The content is not compared, and with no length the
                // file is always fetched again.
                if (length >= 0 && File.Exists(LocalFilePath) && new FileInfo(LocalFilePath).Length == length)
                {
                    DownloadStatus = DownloadStatusType.AlreadyDownloaded;
                    return;
                }

                // Set before the file is opened, so from here on a failure makes DeletePartialFile
                // remove the output.
                DownloadStatus = DownloadStatusType.Downloading;
                Raise(OnDownloadStart);

                UInt64 received = 0;
                // Starting at -1 makes the first chunk always raise progress, even at 0%.
                int lastPercent = -1;
                byte[] buffer = new byte[65536];
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(LocalFilePath, FileMode.Create, FileAccess.Write))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after every read and before writing, so a cancel stops the
                        // download within one buffer.
                        if (cancelRequested || IsAborted) throw new OperationCanceledException();
                        output.Write(buffer, 0, read);
                        received += (UInt64)read;
                        // Example: with DownloadSize 2,000,000 and 65,536 bytes received,
                        // 6,553,600 / 2,000,000 gives 3 under integer division. Min caps the value
                        // at 100 when more bytes arrive than the size promised.
                        int percent = DownloadSize > 0 ? (int)Math.Min(100, received * 100 / DownloadSize) : 0;
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            DownloadProgress progress = new DownloadProgress { BytesReceived = received, ProgressPercentage = percent };
                            // Each event gets its own DownloadProgress instance, because Send runs
                            // the handler while the loop waits.
                            Raise(() => { if (OnDownloadProgress != null) OnDownloadProgress(this, progress); });
                        }
                    }
                }
                // Checked again after the stream ends, so a cancel that cut the stream short is
                // not reported as Downloaded.
                if (cancelRequested || IsAborted) throw new OperationCanceledException();
            }
            DownloadTime = (UInt64)(DateTime.Now - started).TotalSeconds;
            DownloadStatus = DownloadStatusType.Downloaded;
        }

        private void DeletePartialFile()
        {
            try
            {
                // Only a file this try was writing is deleted. Errors are ignored so that the
                // catch in DownloadWork can go on deciding the status.
                if (DownloadStatus == DownloadStatusType.Downloading && File.Exists(LocalFilePath))
                    File.Delete(LocalFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Runs an installer and waits for it (the UI keeps working meanwhile), recording its exit
        /// code, time and status; any other file is handed to the system to open.
        /// </summary>
        public void InstallOrOpen()
        {
            ErrorText = string.Empty;
            MainExitCode = null;
            SubExitCode = null;
            if (!File.Exists(LocalFilePath))
            {
                InstallStatus = InstallStatusType.FileNotFound;
                Raise(OnInstallFileNotFound);
                return;
            }
            if (!IsInstaller)
            {
                try
                {
                    // Process.Start with only a path opens the file with its associated program.
                    // Installed here means only that the launch succeeded.
                    Process.Start(LocalFilePath);
                    InstallStatus = InstallStatusType.Installed;
                    Raise(OnInstallComplete);
                }
                catch (Exception ex)
                {
                    ErrorText = ex.Message;
                    InstallStatus = InstallStatusType.Exception;
                    Raise(OnInstallError);
                }
                return;
            }

            InstallStart = DateTime.Now;
            InstallStatus = InstallStatusType.Installing;
            Raise(OnInstallInit);
            try
            {
                using (Process installer = Process.Start(LocalFilePath))
                {
                    // Polls every 250 ms. YieldedDelay pumps messages on the UI thread, which
                    // keeps the window responsive.
                    while (!installer.HasExited)
                    {
                        // YieldedDelay answers false only when AbortAction answers true, so with
                        // no AbortAction the wait lasts until the installer exits.
                        if (!CommonUtils.YieldedDelay(250, AbortAction))
                        {
                            InstallStatus = InstallStatusType.AppClosing;
                            Raise(OnInstallError);
                            return;
                        }
                    }
                    MainExitCode = installer.ExitCode.ToString();
                    InstallTime = (UInt64)(DateTime.Now - InstallStart).TotalSeconds;
                    // Exit code 0 means Installed; any other code means Failed.
                    InstallStatus = installer.ExitCode == 0 ? InstallStatusType.Installed : InstallStatusType.Failed;
                }
                Raise(InstallStatus == InstallStatusType.Installed ? OnInstallComplete : OnInstallError);
            }
            catch (Exception ex)
            {
                ErrorText = ex.Message;
                InstallStatus = InstallStatusType.Exception;
                Raise(OnInstallError);
            }
        }

        /// <summary>
        /// For an install left marked Installing: waits in the background for a running process of
        /// the installer's name to end, then marks it installed.
        /// </summary>
        public void CheckInstallerProcessAndAsyncWait()
        {
            // Processes are matched by the file name without its extension, so "setup.exe" looks
            // for processes named "setup". If none is running, the install is marked done at once.
            Thread waiter = new Thread(() =>
            {
                foreach (Process running in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LocalFilePath)))
                {
                    // A process that exits or cannot be queried is skipped, and the wait moves on
                    // to the next match.
                    try
                    {
                        while (!running.HasExited && !IsAborted) Thread.Sleep(250);
                    }
                    catch { }
                }
                if (IsAborted) return;
                // Measured from the InstallStart value already held by this instance.
                InstallTime = (UInt64)(DateTime.Now - InstallStart).TotalSeconds;
                InstallStatus = InstallStatusType.Installed;
                // The caller context is captured only by StartDownload, so without it this handler
                // runs on the waiter thread.
                Raise(OnInstallComplete);
            });
            waiter.IsBackground = true;
            waiter.Start();
        }

        /// <summary>
        /// TB is the largest unit; larger values stay in TB.
        /// </summary>
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A byte count in the largest unit that keeps it at 1 or more, e.g. 1536 gives "1.5 KB".
        /// </summary>
        public static string SizeSuffix(UInt64 value)
        {
            int unit = 0;
            decimal size = value;
            // Example: 1,572,864 is divided twice, to 1,536 and then 1.5, giving "1.5 MB". A value
            // of 500 stays "500 bytes". The format keeps one decimal, so 1,100 bytes gives "1.1
            // KB".
            while (size >= 1024 && unit < SizeSuffixes.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return string.Format("{0:0.#} {1}", size, SizeSuffixes[unit]);
        }

        private void Raise(CompletedEventHandler handler)
        {
            if (handler != null) Raise(() => handler(this, EventArgs.Empty));
        }

        /// <summary>
        /// Send blocks the worker until the handler finishes on the caller's thread. A handler's
        /// exception comes back through Send and is caught here, so it never reaches the transfer
        /// loop.
        /// </summary>
        private void Raise(Action raise)
        {
            try
            {
                if (caller != null)
                    caller.Send(_ => raise(), null);
                else
                    raise();
            }
            catch (Exception ex)
            {
                if (DebugLog.isDebug) DebugLog.debugMessage("Exception in a download event: " + ex.Message, DebugLog.IndentType.None);
            }
        }

        public void Dispose()
        {
            // Stops a download that is still running; an install wait or a waiter thread is not
            // affected.
            CancelDownload();
        }
    }
}
