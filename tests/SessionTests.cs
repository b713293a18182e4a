/*
 * Checks DawnSession and DawnConfig: loading the installer config from the local server, the sizes
 * computed from it, the install and support paths taken from the registry, and how long the
 * download cache lasts. A session starts fetching the config when it is constructed, and
 * AwaitConfig waits for that fetch before Config is read. The constructor points the config URL at
 * an unused port, so sessions built without a server get no config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dawn;
using Dawn.Models;
using Xunit;

namespace VelviVo.Tests
{
    public class SessionTests
    {
        // Sessions start loading the config at once: keep them off the default address.
        public SessionTests() => Environment.SetEnvironmentVariable("VELVIVO_CONFIG_URL", "http://127.0.0.1:1/");

        [Fact]
        public void ConfigLoadsFromServerWithChannelAndTokenAndIsNullWhenUnreachable()
        {
            var server = TestSupport.StartServer(("teaser.wmv", new byte[10]), ("core.zip", new byte[20]));
            // The session reads the config URL that StartServer put in the environment, so the
            // server must be running before the session is constructed.
            var session = new DawnSession(new Flags(new[] { "/channel=BETA" }), DawnController.Action.Install);
            session.AwaitConfig();
            // Stopping the server leaves its URL in the environment, unreachable, and that is what
            // the offline session below tries.
            server.Stop();
            Assert.Equal(new[] { "core" }, session.Config.Packages.Keys);
            // The total counts the 10-byte video and the 20-byte package, 10 + 20 = 30, while
            // Packages holds only core.
            Assert.Equal(30, session.Config.TotalDownloadSize);
            Assert.Contains(server.Requests, r => r.StartsWith("GET /bootstrap_installer_config?") && r.Contains("channel_name=BETA") && r.Contains("access_token="));

            var offline = new DawnSession(new Flags(new string[0]), DawnController.Action.Install);
            offline.AwaitConfig();
            Assert.Null(offline.Config);
        }

        [Fact]
        public void ConfigSizesSkipWhatTheConfigLacks()
        {
            var server = TestSupport.StartServer(("core.zip", new byte[20]));
            var session = new DawnSession(new Flags(new string[0]), DawnController.Action.Install);
            session.AwaitConfig();
            var config = new DawnConfig(new Flags(new string[0]), DawnController.Action.Install);
            server.Stop();
            config.Teardown();
            // With no video file served, the total is just the 20-byte package.
            Assert.Equal(20, session.Config.TotalDownloadSize);
            Assert.True(config.Initialised);
            Assert.Equal(20, config.TotalDownloadSize);

            var newer = new Config(new Dictionary<string, object> { ["gestalt_version"] = "2" });
            Assert.Empty(newer.Downloadables);
            // A config whose gestalt_version is 2 lists no downloadables and asks for 1024 × 1024
            // × 1024 = 1,073,741,824 bytes of disk space.
            Assert.Equal(1024L * 1024 * 1024, newer.RequiredDiskSpace);
        }

        [Fact]
        public void InstallPathComesFromRegistryWhenInstalledAndSupportPathSkipsNulls()
        {
            var dir = TestSupport.TempDir();
            TestSupport.SetInstalledValue("Base", dir);
            try
            {
                // A Repair session takes InstallPath from the Base value of the product's registry
                // key.
                var session = new DawnSession(new Flags(new string[0]), DawnController.Action.Repair);
                Assert.Equal(dir, session.InstallPath);
                Assert.Equal(Path.Combine(dir, "Support"), session.GetSupportPath());
                // GetSupportPath joins the Support folder with whichever of the package and file
                // arguments are given.
                Assert.Equal(Path.Combine(dir, "Support", "core", "a.txt"), session.GetSupportPath("core", "a.txt"));
                Assert.Equal(Path.Combine(dir, "Support", "a.txt"), session.GetSupportPath(file: "a.txt"));
            }
            finally
            {
                TestSupport.SetInstalledValue("Base", null);
                Directory.Delete(dir);
            }
        }

        [Fact]
        public void DownloadCacheIsKeptOnFailureAndDeletedOnSuccess()
        {
            var session = new DawnSession(new Flags(new string[0]), DawnController.Action.Install);
            var video = new Video(new Dictionary<string, object> { ["uri"] = "http://127.0.0.1/teaser.wmv", ["size"] = "1", ["duration_ms"] = "1" });
            session.InitialiseDownloadCache();
            var file = session.GetDownloadLocation(video);
            File.WriteAllText(file, "x");
            // Teardown(false) keeps the downloaded file, and Teardown(true) deletes the cache
            // folder itself.
            session.Teardown(false);
            Assert.True(File.Exists(file));
            session.Teardown(true);
            Assert.False(Directory.Exists(Path.GetDirectoryName(file)));
        }
    }
}
