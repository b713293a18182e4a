using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Dawn {
  public static class Lumberjack {
    public enum Severity { Spam = -1, Debug, Warning, Error, Fatal };
    const Severity LogLevel = Severity.Debug;

    static readonly StreamWriter LogStream;
    static readonly object Lock = new object();

    /// <summary>
    /// Sets up the log stream.
    /// </summary>
    static Lumberjack() {

      // open log stream for synchronized appending to file
      try {
        string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string oculusDir = Path.Combine(commonAppData, "Oculus");
        if (!Directory.Exists(oculusDir)) {
          var oculusDirSecurity = new DirectorySecurity(commonAppData, AccessControlSections.All);
          Directory.CreateDirectory(oculusDir, oculusDirSecurity);
        }

        string logFile = Path.Combine(oculusDir, "VelviVo.log");
        if (!File.Exists(logFile)) {
          File.Create(logFile).Dispose();

          var logFileSecurity = new FileSecurity(logFile, AccessControlSections.Access);
          logFileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), FileSystemRights.Read, AccessControlType.Allow));
          File.SetAccessControl(logFile, logFileSecurity);
        }

        LogStream = new StreamWriter(logFile, true);

        LogStream.WriteLine(Environment.NewLine);
        LogStream.WriteLine("Starting up VelviVo v1.7.0.258476.");
      }
      catch (Exception) {
        LogStream = null;
      }
    }

    static void Log(Severity severity, bool logToAnalytics, string formatString, params object[] args) {
      if (Monitor.IsEntered(Lock)) {
        return;
      }

      lock (Lock) {
        if (LogStream == null || severity < LogLevel) {
          return;
        }

        string message = args.Length == 0 ? formatString : string.Format(formatString, args);
        string line = string.Format("[{0}] [{1}] ", severity, DateTime.Now) + message;
        LogStream.WriteLine(line);
        LogStream.Flush();

        if (logToAnalytics && severity > Severity.Spam) {
          Analytics.LogMessage(message, severity);
        }
      }
    }

    public static void Log(Severity severity, string formatString, params object[] args) {
      Log(severity, severity >= LogLevel, formatString, args);
    }

    public static void AnalyticsSafeLog(Severity severity, string formatString, params object[] args) {
      Log(severity, false, formatString, args);
    }
  }
}
