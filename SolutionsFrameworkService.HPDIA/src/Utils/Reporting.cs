/*
 * Sends usage telemetry as fire-and-forget HTTP GET requests whose query strings carry numbered
 * fields f1, f2 and so on. The first SendIISLog overload reports one download or install attempt
 * from a WebDownloaderInstaller and maps its status enums to small integers. The second reports a
 * whole session, using the values SysInfo.CollectSystemInfo stores plus the Localization settings.
 * Both first ask CommonUtils whether the Internet is reachable, optionally waiting, and send
 * nothing if it is not. Both cut error text to 200 characters, swallow exceptions raised while
 * building and sending, and log only when DebugLog.isDebug is set.
 */
using System;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Forms;

using SolutionsFrameworkService.HPDIA.Models;


namespace SolutionsFrameworkService.HPDIA.Utils
{
  class Reporting
  {
    public static bool IsIISReport = true;

    //send the info about a download/install attempt - status, size, time...
    // last one is whether to check for connectivity for 5 secs when called
    // (basically for calls made on app close)
    public static void SendIISLog(WebDownloaderInstaller downloader, int attemptType, bool waitForConnectivity=false)
    {
      // A 5-second wait is passed only when waitForConnectivity is set, otherwise 0; when the
      // check fails, the else branch only logs, so no report is sent.
      if(CommonUtils.CheckForInternetWithWait(waitForConnectivity ? 5 : 0))
      {
        string strUri = "http://stats.example/support/AppUsage.html";
        int maxErrLength = 200;
        string errorText = string.Empty;
        HttpWebRequest request = null;

        try
        {
          // Keeps at most the first 200 characters, so a 350-character error is sent as its first
          // 200; a null ErrorText throws here and the outer catch logs it, so nothing goes out.
          if(downloader.ErrorText.Length > maxErrLength)
          {
            errorText = downloader.ErrorText.Substring(0,maxErrLength);
          }
          else
          {
            errorText = downloader.ErrorText;
          }

          // The field order is fixed and the query starts with '?', so it is appended straight
          // onto strUri; of these fields only f4, f5 and f14 are URL-encoded.
          StringBuilder query = new StringBuilder();
          query.Append("?f1=" + CommonUtils.SessionID);
          query.Append("&f2=" + downloader.CallingProcess);
          query.Append("&f3=" + downloader.LaunchPoint);
          query.Append("&f4=" + HttpUtility.UrlEncode(downloader.RemoteFileUrl));
          query.Append("&f5=" + HttpUtility.UrlEncode(downloader.FileTitle));
          query.Append("&f6=" + attemptType.ToString());
          // Any status not listed below, including an unset one, is reported as -1.
          int DLstatus = -1; //setup default
          switch(downloader.DownloadStatus)
          {
            case WebDownloaderInstaller.DownloadStatusType.Cancelled:
              DLstatus = 1;
              break;
            case WebDownloaderInstaller.DownloadStatusType.Failed:
              DLstatus = 2;
              break;
            case WebDownloaderInstaller.DownloadStatusType.Downloaded:
              DLstatus = 0;
              break;
            case WebDownloaderInstaller.DownloadStatusType.AlreadyDownloaded:
              DLstatus = 3;
              break;
          }
          query.Append("&f7=" + DLstatus.ToString());
          // As with f7, install states not listed report -1; this mapping never produces the codes
          // 1 or 2.
          int Istatus = -1;
          switch(downloader.InstallStatus)
          {
            case WebDownloaderInstaller.InstallStatusType.Installed:
              Istatus = 0;
              break;
            case WebDownloaderInstaller.InstallStatusType.FileNotFound:
              Istatus = 3;
              break;
            case WebDownloaderInstaller.InstallStatusType.Exception:
              Istatus = 4;
              break;
            case WebDownloaderInstaller.InstallStatusType.InvalidSignature:
              Istatus = 5;
              break;
            case WebDownloaderInstaller.InstallStatusType.AppClosing:
              Istatus = 6;
              break;
          }
          query.Append("&f8=" + Istatus.ToString());
          query.Append("&f9=" + downloader.DownloadSize.ToString());
          // Exactly one timing field is sent: an attemptType of 1 or less gives f10 with the
          // download time, while an attemptType of 2 gives f11 with the install time instead.
          if(attemptType <= 1)
          {
            query.Append("&f10=" + downloader.DownloadTime.ToString());
          }
          else
          {
            query.Append("&f11=" + downloader.InstallTime.ToString());
          }
          // Exit codes that are null are left out entirely rather than sent empty.
          if(downloader.MainExitCode != null)
          {
            query.Append("&f12=" + downloader.MainExitCode);
          }
          if(downloader.SubExitCode != null)
          {
            query.Append("&f13=" + downloader.SubExitCode);
          }
          // errorText is reused as the finished fragment; when it is empty, appending it adds
          // nothing, so f14 appears only when there is error text.
          if(errorText != string.Empty)
          {
            errorText = "&f14=" + HttpUtility.UrlEncode(errorText);
          }
          query.Append(errorText);

          if(DebugLog.isDebug) DebugLog.debugMessage("SendIISLog for attempt: " + query.ToString(), DebugLog.IndentType.None);

          // make the request -- don't care about the response
          request = (HttpWebRequest)HttpWebRequest.Create(strUri + query.ToString());
          request.Proxy = WebRequest.DefaultWebProxy;
          // Timeout is in milliseconds, so GetResponse waits up to 10 seconds.
          request.Timeout = 10000;
          try
          {
            // The response is closed unread (an open one holds one of the two connections a host
            // gets, and later reports time out), and any error it raises is swallowed so that
            // reporting cannot disturb the caller.
            request.GetResponse().Close();
          }
          catch
          { }
        }
        catch(Exception ex)
        {
          if(DebugLog.isDebug) DebugLog.debugMessage("Exception in SendIISLog for attempt: " + ex.Message, DebugLog.IndentType.None);
        }
        finally
        {
          request = null;
        }
      }
      else
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("SendIISLog for attempt: no Internet connectivity"
            + (waitForConnectivity ? " even after 5 seconds" : string.Empty), DebugLog.IndentType.None);
      }
    }

    //send the info about session - time spent, options chosen, success...
    public static void SendIISLog(int downloadCount, int feedbackResponse=-1, string feedbackComment="", string errorText="", bool waitForConnectivity = false)
    {
      if(CommonUtils.CheckForInternetWithWait(waitForConnectivity ? 5 : 0))
      {
        string strUri = "http://stats.example/support/AppSession.html";
        int maxErrLength = 200;
        string errorMessage = string.Empty;
        HttpWebRequest request = null;

        try
        {
          // This is the same 200-character cut as in the attempt report; a null errorText throws
          // and is logged by the outer catch.
          if(errorText.Length > maxErrLength)
          {
            errorMessage = errorText.Substring(0,maxErrLength);
          }
          else
          {
            errorMessage = errorText;
          }

          StringBuilder query = new StringBuilder();
          query.Append("?f1=" + CommonUtils.SessionID);
          query.Append("&f2=" + Application.ProductVersion);
          query.Append("&f3=" + SysInfo.OSVersion.ToString());
          query.Append("&f4=" + SysInfo.UUID);
          query.Append("&f5=" + HttpUtility.UrlEncode(SysInfo.ProductNumber));
          // The boolean is sent as 1 or 0.
          query.Append("&f6=" + ((SysInfo.IsHPMachine) ? 1 : 0).ToString());
          query.Append("&f7=" + downloadCount.ToString());
          query.Append("&f8=" + Localization.Language);
          query.Append("&f9=" + Localization.Country);

          // For example, a feedbackResponse of 0 sends f10=0 plus the encoded comment, even when
          // the comment is empty.
          if(feedbackResponse >= 0)
          {
            query.Append("&f10=" + feedbackResponse.ToString());
            query.Append("&f11=" + HttpUtility.UrlEncode(feedbackComment));
          }
          // The reuse works as in the attempt report: f12 appears only when there is error text.
          if(errorMessage != string.Empty)
          {
            errorMessage = "&f12=" + HttpUtility.UrlEncode(errorMessage);
          }
          query.Append(errorMessage);

          if(DebugLog.isDebug) DebugLog.debugMessage("SendIISLog for session: " + query.ToString(), DebugLog.IndentType.None);

          // make the request -- don't care about the response
          request = (HttpWebRequest)HttpWebRequest.Create(strUri + query.ToString());
          request.Proxy = WebRequest.DefaultWebProxy;
          request.Timeout = 10000;
          try
          {
            request.GetResponse().Close();
          }
          catch
          { }
        }
        catch(Exception ex)
        {
          if(DebugLog.isDebug) DebugLog.debugMessage("Exception in SendIISLog for session: " + ex.Message, DebugLog.IndentType.None);
        }
        finally
        {
          request = null;
        }
      }
      else
      {
        if(DebugLog.isDebug)
          DebugLog.debugMessage("SendIISLog for session: no Internet connectivity"
            + (waitForConnectivity ? " even after 5 seconds" : string.Empty), DebugLog.IndentType.None);
      }
    }
  }
}
