/*
 * A static text logger that writes each accepted message as one flushed line to a stream opened by
 * Initialise. Writes are serialised by a single lock. Log may also raise WroteMessage with the
 * bare message, while SafeLog writes to the stream only.
 */
using System;
using System.IO;
using System.Threading;

namespace Dawn {
  public static class Lumberjack {
    /// <summary>
    /// Spam is -1, below LogLevel (Debug), so Spam messages are never written.
    /// </summary>
    public enum Severity { Spam = -1, Debug, Warning, Error, Fatal };
    const Severity LogLevel = Severity.Debug;

    static StreamWriter LogStream;
    static readonly object Lock = new object();

    public class MessageEventArgs : EventArgs {
      public Severity Severity { get; set; }
      public string Message { get; set; }
    }

    /// <summary>
    /// Raised for each message that may go to analytics.
    /// </summary>
    public static event EventHandler<MessageEventArgs> WroteMessage;

    /// <summary>
    /// Sets up the log stream.
    /// </summary>
    public static void Initialise(Func<StreamWriter> createLogStream) {

      // open log stream for synchronized appending to file
      try {
        LogStream = createLogStream();

        LogStream.WriteLine(Environment.NewLine);
        LogStream.WriteLine("Starting up VelviVo v1.7.0.258476.");
      }
      catch (Exception) {
        // A failure while opening the stream or writing the header leaves the stream null, and
        // every later call then returns without writing.
        LogStream = null;
      }
    }

    static void Log(Severity severity, bool logToAnalytics, string formatString, params object[] args) {
      // IsEntered is true only when this thread already holds the lock, such as a WroteMessage
      // handler that logs again. That nested message is dropped rather than recursing.
      if (Monitor.IsEntered(Lock)) {
        return;
      }

      lock (Lock) {
        if (LogStream == null || severity < LogLevel) {
          return;
        }

        // With no arguments the string is used as is, so braces in it are not parsed as format
        // items.
        string message = args.Length == 0 ? formatString : string.Format(formatString, args);
        // Each line starts with the severity name and the local time in brackets.
        string line = string.Format("[{0}] [{1}] ", severity, DateTime.Now) + message;
        LogStream.WriteLine(line);
        LogStream.Flush();

        // Handlers get the message without the prefix. Spam is never forwarded.
        if (logToAnalytics && severity > Severity.Spam) {
          WroteMessage?.Invoke(null, new MessageEventArgs { Severity = severity, Message = message });
        }
      }
    }

    public static void Log(Severity severity, string formatString, params object[] args) {
      Log(severity, severity >= LogLevel, formatString, args);
    }

    public static void SafeLog(Severity severity, string formatString, params object[] args) {
      // Passes false, so these messages never raise WroteMessage.
      Log(severity, false, formatString, args);
    }
  }
}
