/*
 * Checks Analytics against a local InstallerServer from end to end. Events logged before
 * Initialise reach the first post, and a later event arrives in the last post. The user name is
 * replaced in nested values, time is in Unix seconds under a foreign zone and culture, and a
 * download that never started reports a zero transfer rate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Dawn;
using Dawn.Models;
using Xunit;

namespace VelviVo.Tests
{
    public class AnalyticsTests
    {
        /// <summary>
        /// Reads one post's JSON and returns message.data as a list of event objects; a post with
        /// any other shape throws.
        /// </summary>
        private static List<Dictionary<string, object>> Events(string post) =>
            ((IEnumerable)((Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(post)["message"])["data"])
            .Cast<Dictionary<string, object>>().ToList();

        [Fact]
        public void EventsAreBatchedSanitisedAndFlushed()
        {
            var server = TestSupport.StartServer(("teaser.wmv", new byte[1]));
            // Analytics read VELVIVO_ANALYTICS_URL when another test first touched it, maybe for a server since stopped.
            typeof(Analytics).GetField("AnalyticsEndpoint", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, server.AnalyticsUrl);
            TestSupport.EnsureWindowsVersionKeys();
            var user = Environment.UserName;
            // Names of three characters or fewer are expected to stay as written, while longer
            // ones become "<UserName>".
            var placeholder = user.Length > 3 ? "<UserName>" : user;
            // Event times are Unix times whatever the local time zone and culture.
            var zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            // Drops the cached local zone so that it is read again after TZ changes.
            TimeZoneInfo.ClearCachedData();
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // French formatting uses a comma as the decimal separator, so parsing time with the
            // invariant culture below shows the value was not written with it.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("fr-FR");
            try
            {
                // A download whose transfer never started still makes a packet that parses.
                var video = new Video(new Dictionary<string, object> { ["uri"] = "http://127.0.0.1/never-started.wmv", ["size"] = "1", ["duration_ms"] = "1" });
                var state = new FileDownloader.RequestState(Path.Combine(TestSupport.TempDir(), "teaser.wmv"), CancellationToken.None);
                // Nothing will be written to this file, so its handle is closed before the state
                // is logged.
                state.OutFile.Close();
                Analytics.LogPackageDownload(video, state);
                Analytics.LogEvent("test_a", new Dictionary<string, object>
                {
                    ["path"] = $@"C:\Users\{user}\AppData",
                    ["inner"] = new Dictionary<string, object> { ["word"] = user + "x " + user }
                });
                Analytics.LogEvent("test_b", new Dictionary<string, object> { ["n"] = 1 });
                Analytics.Initialise(new Flags(new string[0]));
                // Polls for up to 100 × 100 ms = 10 s until the first batch arrives, so test_c is
                // logged after it.
                for (var i = 0; i < 100 && server.AnalyticsPosts.Count == 0; i++)
                    Thread.Sleep(100);
                Analytics.LogEvent("test_c", new Dictionary<string, object>());
                Assert.True(Analytics.Completion().Wait(10000));

                List<string> posts;
                lock (server.AnalyticsPosts)
                    posts = server.AnalyticsPosts.ToList();
                var first = Events(posts[0]);
                var time = double.Parse((string)((Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(posts[0])["message"])["time"], CultureInfo.InvariantCulture);
                // A time shifted by New York's offset of four or five hours is at least 14400 s
                // off and fails this ±60 s bound.
                Assert.InRange(time - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), -60, 60);
                var download = first.Select(e => (Dictionary<string, object>)e["extra"]).Single(e => e.ContainsKey("url") && $"{e["url"]}".Contains("never-started"));
                Assert.Equal(0, Convert.ToDouble(download["transfer_rate_avg"]));
                var a = (Dictionary<string, object>)first.Single(e => (string)e["name"] == "test_a")["extra"];
                Assert.Equal($@"C:\Users\{placeholder}\AppData", a["path"]);
                // Only the standalone copy of the name is replaced; the copy directly followed by
                // "x" is kept.
                Assert.Equal(user + "x " + placeholder, ((Dictionary<string, object>)a["inner"])["word"]);
                Assert.Contains(first, e => (string)e["name"] == "test_b");
                Assert.Contains(Events(posts.Last()), e => (string)e["name"] == "test_c");
            }
            finally
            {
                // Restores the zone, the culture and the server even when an assertion fails,
                // since these are process-wide and would leak into other tests.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
                CultureInfo.DefaultThreadCurrentCulture = culture;
                server.Stop();
            }
        }
    }
}
