/*
 * Queues usage-analytics events through one shared Analytics instance; each public method passes a
 * deferred builder delegate instead of a finished dictionary. Initialise must run first, because
 * every other member reads the _Analytics and _flags fields it sets. Every builder adds machine
 * details through the same instance before returning its dictionary. The waterfall methods also
 * share _lastWaterfallEventTime, so each step reports the time elapsed since the previous step, or
 * since Initialise for the first step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


using Daybreak.Core;
using Daybreak.Util;
using Daybreak.Net;
using Dawn.Gooey;
using Daybreak.Bootstrap;

namespace Dawn
{
    public static class DawnAnalytics
    {
        const long DawnAppId = 0L;
        const string DawnAccessToken = "YOUR_APP_ID|YOUR_ACCESS_TOKEN";

        static Analytics _Analytics;
        static Flags _flags;

        /// <summary>
        /// UTC time of the last waterfall event, set by Initialise and reset by every
        /// LogWaterfallStep call.
        /// </summary>
        static DateTime _lastWaterfallEventTime;

        /// <summary>
        /// Without this call, _Analytics is null and every logging method throws a
        /// NullReferenceException. Calling it again replaces the client and restarts the waterfall
        /// timer.
        /// </summary>
        public static void Initialise(Flags flags, Networker networker)
        {
            _flags = flags;
            _lastWaterfallEventTime = DateTime.UtcNow;

            // The substitution dictionary goes only to the client, and the client is then handed
            // to the Analytics instance that all events use.
            MarauderClient marauderClient = new MarauderClient(networker, DawnAppId,
                DawnAccessToken, BuildSubstitutions(), null, null);
            _Analytics = new Analytics(networker, DawnAppId, DawnAccessToken, marauderClient);
        }

        /// <summary>
        /// Returns the task that the shared Analytics instance exposes, so callers can wait on it
        /// before exiting.
        /// </summary>
        public static Task Completion()
        {
            return _Analytics.Completion();
        }

        static Dictionary<string, string> BuildSubstitutions()
        {
            return Analytics.BuildSubstitutions();
        }

        public static void LogMessage(string msg, Lumberjack.Severity severity)
        {
            // The message and severity are captured by the closure, and the dictionary is built
            // only when Analytics invokes it.
            _Analytics.LogEvent("velvivo_log", new Func<Dictionary<string, object>>(() => BuildLogMessageExtra(msg, severity)));
        }

        static Dictionary<string, object> BuildLogMessageExtra(string msg, Lumberjack.Severity severity)
        {
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                {"message", msg},
                {"severity", severity.ToString()}
            };
            AddMachineAnalyticsInfoToExtra(extra);
            return extra;
        }

        public static void LogWaterfallStep(string step, string progressionType)
        {
            // The duration is computed here, not inside the closure, so it reflects call time. For
            // example, Initialise at 0 ms, a step at 4,500 ms and the next at 6,000 ms give "4500"
            // and then "1500".
            string activeDuration = DateTime.UtcNow.MinusInMilliseconds(_lastWaterfallEventTime).ToString();
            // This must follow the duration read, or the next step would measure from the wrong
            // point.
            _lastWaterfallEventTime = DateTime.UtcNow;

            _Analytics.LogEvent("oculus_waterfall", new Func<Dictionary<string, object>>(() => BuildWaterfallStepExtra(step, progressionType, activeDuration)));
        }

        public static void LogWaterfallStep(ContentPanel panel)
        {
            // Takes the step name and progression type from the panel's own analytics properties.
            LogWaterfallStep(panel.AnalyticsWaterfallStep, panel.AnalyticsProgressionType);
        }

        private static Dictionary<string, object> BuildWaterfallStepExtra(string step, string progressionType, string activeDuration)
        {
            Dictionary<string, object> result = new Dictionary<string, object>
            {
                {"active_duration_ms", activeDuration },
                {"id", "0" },
                {"flow", "installer"},
                {"step", step },
                {"progression", progressionType },
                {"release_channel", _flags.ReleaseChannel },
                {"unattended_mode", _flags.UnattendedMode }
            };
            AddMachineAnalyticsInfoToExtra(result);
            return result;
        }

        public static void LogFileDownload(ISetupFile file,
            DateTime? startTransferTime, DateTime startRequestTime, DateTime endTime,
            long totalBytesRead, long? fileSize, int tries, bool success)
        {
            _Analytics.LogEvent("velvivo_download", new Func<Dictionary<string, object>>(() => BuildLogFileDownloadExtra(file, startTransferTime, startRequestTime, endTime, totalBytesRead, fileSize, tries, success)));
        }

        private static Dictionary<string, object> BuildLogFileDownloadExtra(ISetupFile file, DateTime? startTransferTime, DateTime startRequestTime, DateTime endTime, long totalBytesRead, long? fileSize, int tries, bool success)
        {
            // Both timings and the rate stay zero when no transfer start was recorded.
            double totalTransferTimeMs = 0;
            double startTransferTimeMs = 0;
            if (startTransferTime != null)
            {
                DateTime transferTime = (DateTime) startTransferTime;
                // Request-to-first-byte time and transfer duration are split here. For example, a
                // request at 0 ms, a transfer start at 250 ms and an end at 2,250 ms give 250 and
                // 2000. With 4,000,000 bytes read, the average rate is 4,000,000 / 2.0 = 2,000,000
                // bytes per second.
                startTransferTimeMs = transferTime.MinusInMilliseconds(startRequestTime);
                totalTransferTimeMs = endTime.MinusInMilliseconds(transferTime);
            }

            // When fileSize is null, the expected byte count falls back to the file's own
            // FileSize.
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                {"url", file.Uri },
                {"domain", file.Uri.Host },
                {"start_transfer_time", Math.Round(startTransferTimeMs) },
                {"total_transfer_time", Math.Round(totalTransferTimeMs)},
                {"transfer_rate_avg", totalTransferTimeMs > 0 ? Math.Round(totalBytesRead / (totalTransferTimeMs / 1000.0)) : 0d},
                {"package_name",file.FileName },
                {"success", success },
                {"bytes_down", totalBytesRead },
                {"expected_bytes_down", fileSize ?? file.FileSize },
                {"tries", tries }
            };
            AddMachineAnalyticsInfoToExtra(extra);
            return extra;
        }

        public static void LogSetupStep(string title, string caller, DateTime startTime, bool result, string error)
        {
            _Analytics.LogEvent("velvivo_step", new Func<Dictionary<string, object>>(() => BuildLogSetupStepExtra(title, caller, startTime, result, error)));
        }

        private static Dictionary<string, object> BuildLogSetupStepExtra(string title, string caller,
            DateTime startTime, bool result, string error)
        {
            // The duration is taken when the builder runs, not when LogSetupStep is called, unlike
            // the eager waterfall timing.
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                {"duration", DateTime.UtcNow.MinusInMilliseconds(startTime)},
                {"action", title },
                {"caller", caller },
                {"success", result },
                {"error", error }
            };
            AddMachineAnalyticsInfoToExtra(extra);
            return extra;
        }

        /// <summary>
        /// The shared instance receives the same dictionary object, which the builders then return.
        /// </summary>
        private static void AddMachineAnalyticsInfoToExtra(Dictionary<string, object> extra)
        {
            _Analytics.AddMachineAnalyticsInfoToExtra(extra);
        }
    }
}
