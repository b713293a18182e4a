using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using Dawn;
using Xunit;

namespace VelviVo.Tests
{
    public class AnalyticsTests
    {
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
            var placeholder = user.Length > 3 ? "<UserName>" : user;
            try
            {
                Analytics.LogEvent("test_a", new Dictionary<string, object>
                {
                    ["path"] = $@"C:\Users\{user}\AppData",
                    ["inner"] = new Dictionary<string, object> { ["word"] = user + "x " + user }
                });
                Analytics.LogEvent("test_b", new Dictionary<string, object> { ["n"] = 1 });
                Analytics.Initialise(new Flags(new string[0]));
                for (var i = 0; i < 100 && server.AnalyticsPosts.Count == 0; i++)
                    Thread.Sleep(100);
                Analytics.LogEvent("test_c", new Dictionary<string, object>());
                Assert.True(Analytics.Completion().Wait(10000));

                List<string> posts;
                lock (server.AnalyticsPosts)
                    posts = server.AnalyticsPosts.ToList();
                var first = Events(posts[0]);
                var a = (Dictionary<string, object>)first.Single(e => (string)e["name"] == "test_a")["extra"];
                Assert.Equal($@"C:\Users\{placeholder}\AppData", a["path"]);
                Assert.Equal(user + "x " + placeholder, ((Dictionary<string, object>)a["inner"])["word"]);
                Assert.Contains(first, e => (string)e["name"] == "test_b");
                Assert.Contains(Events(posts.Last()), e => (string)e["name"] == "test_c");
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
