/*
 * Queues installer events, each with a deferred builder for its extra fields, and a background
 * loop flushes the queue every five seconds as one JSON batch posted to the analytics endpoint.
 * Initialise starts machine detection and the loop together. The loop waits for detection to
 * finish, and extras are built only at flush time, so every event carries OS, GPU and antivirus
 * values even if it was logged earlier. Before serialising, every string in the extras has the
 * user's account and display names replaced by placeholders. Completion cancels the loop, which
 * then flushes one last time.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Daybreak.Core;
using Dawn.Gooey;
using Dawn.Models;
using Dawn.Win32;
using Microsoft.Win32;

namespace Dawn
{
    public static class Analytics
    {
        private const long AnalyticsAppId = 0L;
        private const string AnalyticsAccessToken = "YOUR_APP_ID|YOUR_CLIENT_TOKEN";
        private static readonly string AnalyticsEndpoint = Environment.GetEnvironmentVariable("VELVIVO_ANALYTICS_URL") ?? "https://graph.facebook.com/logging_client_events";

        /// <summary>
        /// Read by waterfall step extras for the release channel and unattended mode, and null
        /// until Initialise runs.
        /// </summary>
        private static Flags _flags;

        /// <summary>
        /// Packet counter sent as "seq", starting at 0; only Tick increments it, and Tick runs only
        /// on the loop task.
        /// </summary>
        private static int _seq = 0;

        // Because fbanalytics uses a 10s granularity for timestamp and we can have multiple events in 10 seconds
        // we'll have to come up with some other unique ID (i.e. per user session) for this. We'll do this
        // with the start time of the session.
        private static JavaScriptSerializer _serializer;
        /// <summary>
        /// Set once in Initialise; its Unix time is sent as the session_id of every packet, so
        /// events from one run can be grouped.
        /// </summary>
        private static DateTime _startTime;
        /// <summary>
        /// Start of the current waterfall step, set in Initialise and moved forward by each
        /// LogWaterfallStep call.
        /// </summary>
        private static DateTime _lastEventTime;
        private static Task _initTask;
        private static Task _loopTask;
        private static CancellationTokenSource _cancelSource;
        private static CancellationToken _cancelToken;

        /// <summary>
        /// Maps literal text to its placeholder; SanitizeDict applies every entry to every string
        /// value.
        /// </summary>
        private static Dictionary<string, string> _substitutions;

        /// <summary>
        /// Returns the seconds since 1970-01-01 as text, which can include a fractional part; a
        /// time 90 seconds after the epoch gives "90".
        /// </summary>
        private static string ToUnixTime(this DateTime dt)
        {
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return dt.MinusInSeconds(unixEpoch);
        }

        // Note: ToUniversalTime works around a bug for negative intervals that makes it skip the hour :(
        // e.g. over DST it will give us 1.5hrs for 2:30am - 2:30pm because the 1h DST offset (gained by subtracting the
        // older times zone first) is lost at the end.
        private static string MinusInSeconds(this DateTime minuend, DateTime subtrahend)
        {
            // Both sides are converted to UTC before subtracting, so the interval counts real
            // elapsed time.
            return (minuend.ToUniversalTime() - subtrahend.ToUniversalTime()).TotalSeconds.ToString(CultureInfo.InvariantCulture);
        }

        // Note: For this to be sane, you need both things to be UTC or have the same timezone.
        // Otherwise windows will subtract the difference between timezones before returning you an interval
        private static double MinusInMilliseconds(this DateTime minuend, DateTime subtrahend)
        {
            // Example: 10:00:07.5 minus 10:00:00 gives 7500.
            return (minuend.ToUniversalTime() - subtrahend.ToUniversalTime()).TotalMilliseconds;
        }

        public static void Initialise(Flags flags)
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "Initialising Analytics.");
            // The source must exist before the tasks start, because the init task and the loop
            // both use its token.
            _cancelSource = new CancellationTokenSource();
            _cancelToken = _cancelSource.Token;
            _flags = flags;
            _serializer = new JavaScriptSerializer(); // Use the defaults
            _startTime = DateTime.Now;
            _lastEventTime = DateTime.Now;

            _substitutions = new Dictionary<string, string>();

            try
            {
                // Fuck it just replace ALL usernames.
                String username = Environment.UserName; // this can come in other forms!
                // Names of three characters or fewer get no entry, since whole-word replacement of
                // such short text would also hit ordinary words; a null name likewise adds
                // nothing.
                if (username != null && username.Length > 3)   // don't replace stupdily short things
                    _substitutions[username] = "<UserName>";

                // If this throws, the catch keeps any entry already added, so the account name can
                // still be replaced.
                String friendlyName = DisplayName();
                if (friendlyName != null && friendlyName.Length > 3)
                    _substitutions[friendlyName] = "<DisplayName>";
            }
            catch (Exception e)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Exception building substitutions!{Environment.NewLine}{e}");
            }

            // The substitutions are complete before the loop can Tick and read them.
            // We've got to run this asynchronously because of some horrendous busyloop that needs to terminate.
            _initTask = Task.Run(InitialiseAsync, _cancelToken);
            // The loop runs for the whole session and blocks on _initTask before its first Tick.
            _loopTask = Task.Run(Loop);
        }

        // Apart, so that where the AccountManagement assembly is missing (Mono) the catch above gets the error.
        private static string DisplayName() => UserPrincipal.Current.DisplayName;

        /// <summary>
        /// Runs on a pool thread, so Initialise returns without waiting for the registry and WMI
        /// lookups.
        /// </summary>
        private static void InitialiseAsync()
        {
            MachineAnalytics.Initialise();
        }

        /// <summary>
        /// Cancels the loop and returns its task, and awaiting that task waits for the final flush.
        /// This must follow Initialise, because _cancelSource is null before then.
        /// </summary>
        public static Task Completion()
        {
            _cancelSource.Cancel();
            return _loopTask;
        }

        private static void UploadAnalyticsPacket(string packet)
        {
            // The access token is masked before the packet text reaches the log.
            Lumberjack.SafeLog(Lumberjack.Severity.Spam, $"Sending analytics packet:{Environment.NewLine}{packet.Replace(AnalyticsAccessToken, "<redacted>")}");
            using(DawnWebClient wc = new DawnWebClient())
            {
                wc.Headers.Add("Content-Type", "application/json");
                try
                {
                    string response = wc.UploadString(AnalyticsEndpoint, packet);
                    Lumberjack.SafeLog(Lumberjack.Severity.Spam, $"Got response:{Environment.NewLine}{response}");
                }
                catch (Exception e)
                {
                    // A failed send is only logged; the events in that packet were already removed
                    // from the queue and are not resent.
                    Lumberjack.SafeLog(Lumberjack.Severity.Warning, $"Error sending analytics: {e.Message}");
                }
            }
        }

        // Which recursively replaces all strings in the dict
        private static Dictionary<string, object> SanitizeDict(Dictionary<string, object> data)
        {
            // Builds a new dictionary rather than editing the input. Strings receive every
            // substitution, nested Dictionary<string, object> values are processed recursively,
            // and everything else (lists, numbers, bools, nulls) is copied unchanged.
            Dictionary<string, object> output = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> kv in data)
            {
                if (kv.Value is String)
                {
                    string value = kv.Value as String;
                    // We have to do a smart search because we don't want to replace where the username is a substring of
                    // another word we need
                    foreach (var entry in _substitutions)
                    {
                        // The \b anchors match whole words only: with "alex" mapped,
                        // "C:\Users\alex\log" becomes "C:\Users\<UserName>\log" while "alexander"
                        // stays as it is. Regex.Escape makes names containing dots or brackets
                        // match literally.
                        value = Regex.Replace(value, @"\b" + Regex.Escape(entry.Key) + @"\b", entry.Value);
                    }
                    output[kv.Key] = value;
                }
                else if (kv.Value is Dictionary<string, object>)
                {
                    // Re-run this function
                    output[kv.Key] = SanitizeDict((Dictionary<string, object>)kv.Value);
                }
                else
                {
                    output[kv.Key] = kv.Value;
                }
            }

            return output;
        }

        private static string CreateAnalyticsPacket(List<Dictionary<string,  object>> data)
        {
            // Sanitising happens here, just before serialising, so it also covers extras that were
            // built at flush time.
            List<Dictionary<string, object>> sanitizedList = data.Select(datum => SanitizeDict(datum)).ToList();

            // Envelope for one batch, with the sanitised events under "data" next to fields that
            // apply to the whole session.
            Dictionary<string, object> messageDict = new Dictionary<string, object>
            {
                ["app_id"] = AnalyticsAppId,
                ["app_ver"] = "1.9.0.0",
                ["data"] = sanitizedList,
                ["device_id"] = MachineAnalytics.DeviceID,
                ["log_type"] = "client_event",
                ["seq"] = _seq++,
                ["session_id"] = ToUnixTime(_startTime),
                ["time"] = ToUnixTime(DateTime.Now),
                ["uid"] = "0"
            };

            Dictionary<string, object> batchDict = new Dictionary<string, object>
            {
                ["access_token"] = AnalyticsAccessToken,
                ["message"] = messageDict
            };

            // JavaScriptSerializer turns the nested dictionaries and lists into JSON objects and
            // arrays.
            return _serializer.Serialize(batchDict);
        }

        private static void Loop()
        {
            // Waiting here ensures MachineAnalytics' properties are set before any extra builder
            // reads them.
            _initTask.Wait();
            try
            {
                while (!_cancelToken.IsCancellationRequested)
                {
                    Tick();
                    // Wait(_cancelToken) throws OperationCanceledException as soon as Completion
                    // cancels, which ends the sleep early instead of after the full five seconds.
                    Task.Delay(5000).Wait(_cancelToken); // Glob the events into 5s intervals
                }
            }
            catch (OperationCanceledException)
            {
                // I know, I know.
            }
            // There's a final tick for the dispose.
            Tick();
        }

        private static void Tick()
        {
            // The queue is copied and cleared under the lock, and the upload runs after the lock
            // is released, so events logged during an upload go to the next tick.
            List<Dictionary<string, object>> events = new List<Dictionary<string, object>>();
            // ExtraFunc runs while the lock is held, so callers of LogEvent block while extras are
            // being built.
            lock (_queueLock)
            {
                foreach (QueuedLog log in _queuedLogs)
                {
                    Dictionary<string, object> eventData = new Dictionary<string, object>
                    {
                        ["name"] = log.Name,
                        ["time"] = log.Time,
                        ["extra"] = log.ExtraFunc() // The function may take some time.
                    };
                    events.Add(eventData);
                }
                _queuedLogs.Clear();
            }

            // An empty tick sends nothing and does not advance _seq.
            if (events.Count > 0)
            {
                UploadAnalyticsPacket(CreateAnalyticsPacket(events));
            }
        }

        /// <summary>
        /// Holds one pending event until the next Tick turns it into a dictionary.
        /// </summary>
        private struct QueuedLog
        {
            public string Name;
            public string Time; // We record this at the time we're requested to log, not when we log
            public Func<Dictionary<string, object>> ExtraFunc; // Deferred mainly to avoid race condition
        }

        private static readonly object _queueLock = new object();
        /// <summary>
        /// Shared between callers of LogEvent and the loop task, and every access goes through
        /// _queueLock.
        /// </summary>
        private static readonly List<QueuedLog> _queuedLogs = new List<QueuedLog>();

        public static void LogEvent(string name, Dictionary<string, object> extra)
        {
            // The dictionary is captured rather than copied, so changes made to it before the next
            // Tick appear in the packet.
            LogEvent(name, () => extra);
        }

        public static void LogEvent(string name, Func<Dictionary<string, object>> extraFunc)
        {
            lock (_queueLock)
            {
                // Time is taken now in Unix seconds, so it reflects when the event happened even
                // though sending waits for the next tick.
                _queuedLogs.Add(new QueuedLog
                {
                    Name = name, Time = ToUnixTime(DateTime.Now), ExtraFunc = extraFunc
                });
            }
        }

        public static void LogMessage(string msg, Lumberjack.Severity severity)
        {
            // The message text is sanitised later like any other string, so user names inside log
            // messages are replaced too.
            LogEvent("velvivo_log", () => BuildLogMessageExtra(msg, severity));
        }

        private static Dictionary<string, object> BuildLogMessageExtra(string msg, Lumberjack.Severity severity)
        {
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                ["message"] = msg,
                ["severity"] = severity.ToString()
            };
            AddMachineAnalyticsInfoToExtra(extra);

            return extra;
        }

        private static Dictionary<string, object> BuildWaterfallStepExtra(string step, string progressionType, string activeDuration)
        {
            // "id" and "flow" are fixed values, and the other fields come from the caller and
            // _flags.
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                // Num ms this step took or null if we can't calculate it
                ["active_duration_ms"] = activeDuration,
                ["id"] = "0",
                ["flow"] = "installer",
                ["step"] = step,
                ["progression"] = progressionType,
                ["release_channel"] = _flags.ReleaseChannel,
                ["unattended_mode"] = _flags.UnattendedMode
            };
            AddMachineAnalyticsInfoToExtra(extra);

            return extra;
        }

        /// <summary>
        /// Duration runs from the previous waterfall step, or from Initialise for the first step.
        /// It is computed now rather than in the deferred builder, so calls at 10:00:00 and
        /// 10:00:07.5 give "7500".
        /// </summary>
        public static void LogWaterfallStep(string step, string progressionType)
        {
            // Try to calculate an active duration (ie. how long did they spend on this step)
            string activeDuration = DateTime.Now.MinusInMilliseconds(_lastEventTime).ToString(CultureInfo.InvariantCulture);
            _lastEventTime = DateTime.Now;

            LogEvent("oculus_waterfall", () => BuildWaterfallStepExtra(step, progressionType, activeDuration));
        }

        public static void LogWaterfallStep(ContentPanel panel)
        {
            LogWaterfallStep(panel.AnalyticsWaterfallStep, panel.AnalyticsProgressionType);
        }

        public static void LogPackageDownload(Downloadable downloadable, FileDownloader.RequestState state)
        {
            LogEvent("velvivo_download", () => BuildLogPackageExtra(downloadable, state));
        }

        public static Dictionary<string, object> BuildLogPackageExtra(Downloadable downloadable, FileDownloader.RequestState state)
        {
            double totalTransferTime = 0, startTransferTime = 0;

            // With no StartTransferTime, both times and the rate stay 0.
            if (state.StartTransferTime != null)
            {
                // So transfer starts at StartTransferTime and ends at EndTime
                DateTime startTransfer = state.StartTransferTime.Value;
                // But request starts at RequestStartTime
                startTransferTime = startTransfer.MinusInMilliseconds(state.StartRequestTime);
                // it transferred for TransferTime
                totalTransferTime = state.EndTime.MinusInMilliseconds(startTransfer);
            }

            // Example: 2,000,000 bytes read over 4000 ms of transfer gives a transfer_rate_avg of
            // 500000 bytes/s. expected_bytes_down prefers the size from the request state and
            // falls back to the package's own size.
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                ["url"] = downloadable.Uri,
                ["domain"] = downloadable.Uri.Host,
                ["start_transfer_time"] = Math.Round(startTransferTime), // ms
                ["total_transfer_time"] = Math.Round(totalTransferTime), // ms
                ["transfer_rate_avg"] = totalTransferTime > 0 ? Math.Round(state.TotalRead / (totalTransferTime / 1000d)) : 0d, // bytes/(ms/1000) = bytes/s

                ["package_name"] = downloadable.CanonicalName,
                ["success"] = state.Success,
                ["bytes_down"] = state.TotalRead,
                ["expected_bytes_down"] = state.FileSize ?? downloadable.FileSize,
                ["tries"] = state.Tries,
            };

            AddMachineAnalyticsInfoToExtra(extra);

            return extra;
        }

        public static void LogSetupStep(string title, string caller, DateTime startTime, bool result, string error)
        {
            LogEvent("velvivo_step", () => BuildLogSetupStepExtra(title, caller, startTime, result ,error));
        }

        public static Dictionary<string, object> BuildLogSetupStepExtra(string title, string caller, DateTime startTime, bool result, string error)
        {
            // The duration is measured when Tick builds this, so it runs from startTime to the
            // flush and includes the time the event spent in the queue.
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                ["duration"] = DateTime.Now.MinusInMilliseconds(startTime), // ms
                ["action"] = title, // function name or whatever
                ["caller"] = caller, // function that called it (ignored for now)
                ["success"] = result,
                ["error"] = error
            };

            AddMachineAnalyticsInfoToExtra(extra);

            return extra;
        }

        /// <summary>
        /// Overwrites any os, gpu or antivirus keys already present in extra.
        /// </summary>
        private static void AddMachineAnalyticsInfoToExtra(Dictionary<string, object> extra)
        {
            extra["os"] = MachineAnalytics.OS;
            extra["gpu"] = MachineAnalytics.GPUs;
            extra["antivirus"] = MachineAnalytics.AntiVirus;
        }
    }
}
