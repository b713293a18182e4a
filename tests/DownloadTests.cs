/*
 * Runs Downloader against a local InstallerServer. The tests check completion order and file
 * contents, reuse of verified cached files by a new session, replacement of a cached file that
 * fails verification, and refusal of served bytes whose signature does not match. They also check
 * that an answer without a length and cut short counts as failure, and that a cut answer is
 * retried with a Range request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dawn;
using Dawn.Setup;
using VelviVo.Server;
using Xunit;

namespace VelviVo.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// At 300000 bytes, a cut after 100000 leaves the video partial. Each value i*7 wraps
        /// modulo 256, so a misplaced byte changes the content.
        /// </summary>
        static readonly byte[] Video = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
        static readonly byte[] Package = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13)).ToArray();

        /// <summary>
        /// Every test reads session.Config, so the config is awaited before the session is
        /// returned.
        /// </summary>
        static DawnSession Session()
        {
            var session = new DawnSession(new Flags(new string[0]), DawnController.Action.Install);
            session.AwaitConfig();
            return session;
        }

        /// <summary>
        /// Request entries have the form "METHOD path [Range]", so this prefix also matches entries
        /// that carry a Range. The lock is needed because server threads keep appending.
        /// </summary>
        static string[] Gets(InstallerServer server, string file)
        {
            lock (server.Requests)
                return server.Requests.Where(r => r.StartsWith("GET /files/" + file)).ToArray();
        }

        [Fact]
        public void DownloadFetchesAndVerifiesPackagesAndARetryReusesThem()
        {
            // The server lists .exe files as redistributables and other files as applications.
            // redist.exe holds the package bytes reversed, so its hash and signature differ from
            // core's.
            var server = TestSupport.StartServer(("teaser.wmv", Video), ("core.zip", Package), ("redist.exe", Package.Reverse().ToArray()));
            var session = Session();
            try
            {
                var downloader = new Downloader(session);
                var completed = new List<string>();
                downloader.DownloadFileCompleted += (s, e) => completed.Add(e.File.CanonicalName);
                Assert.True(downloader.Download(CancellationToken.None));
                Assert.Equal(new[] { "teaser", "redist", "core" }, completed);
                Assert.Equal(Package, File.ReadAllBytes(session.GetDownloadLocation(session.Config.Packages["core"])));

                // A second session must find core and redist already verified in the cache, so
                // each file still shows only the first run's single GET.
                Assert.True(new Downloader(Session()).Download(CancellationToken.None));
                Assert.Single(Gets(server, "core.zip"));
                Assert.Single(Gets(server, "redist.exe"));
            }
            finally
            {
                session.Teardown(true);
                server.Stop();
            }
        }

        [Fact]
        public void DownloadReplacesACachedFileWithABadSignatureAndRefusesAServedOne()
        {
            var dir = TestSupport.TempDir();
            File.WriteAllBytes(Path.Combine(dir, "teaser.wmv"), new byte[10]);
            File.WriteAllBytes(Path.Combine(dir, "core.zip"), Package);
            var server = TestSupport.StartServer(dir);
            var session = Session();
            try
            {
                session.InitialiseDownloadCache();
                var cached = session.GetDownloadLocation(session.Config.Packages["core"]);
                // Zeros of the right length match the expected size but fail the signature, so the
                // downloader has to fetch the file again.
                File.WriteAllBytes(cached, new byte[Package.Length]);
                Assert.True(new Downloader(session).Download(CancellationToken.None));
                Assert.Equal(Package, File.ReadAllBytes(cached));

                session.Teardown(true);
                // The session still holds the config signed for the original bytes, while the
                // server now serves reversed ones, so the fresh copy cannot verify.
                File.WriteAllBytes(Path.Combine(dir, "core.zip"), Package.Reverse().ToArray());
                Assert.False(new Downloader(session).Download(CancellationToken.None));
            }
            finally
            {
                session.Teardown(true);
                server.Stop();
            }
        }

        [Fact]
        public void AnswersWithoutALengthAreNotTakenAsComplete()
        {
            var server = TestSupport.StartServer(("teaser.wmv", Video));
            var session = Session();
            try
            {
                server.OmitLength = true;
                // Without a Content-Length, the body ends when the connection drops after 100000
                // of 300000 bytes, and Download must not take that as complete.
                server.CutAfter = 100000;
                Assert.False(new Downloader(session).Download(CancellationToken.None));
            }
            finally
            {
                session.Teardown(true);
                server.Stop();
            }
        }

        [Fact]
        public void ACutDownloadIsRetriedAndResumedWithRange()
        {
            var server = TestSupport.StartServer(("teaser.wmv", Video), ("core.zip", Package));
            var session = Session();
            try
            {
                // The cut applies only to the next file response: it promises 300000 bytes, sends
                // 100000 and closes.
                server.CutAfter = 100000;
                Assert.True(new Downloader(session).Download(CancellationToken.None));
                Assert.Equal(Video, File.ReadAllBytes(session.GetDownloadLocation(session.Config.TeaserVideo)));
                var gets = Gets(server, "teaser.wmv");
                // Exactly two GETs are expected. The first asks for bytes=0- and the second starts
                // later instead of restarting at zero.
                Assert.Equal(2, gets.Length);
                Assert.EndsWith("bytes=0-", gets[0]);
                Assert.DoesNotContain("bytes=0-", gets[1]);
            }
            finally
            {
                session.Teardown(true);
                server.Stop();
            }
        }
    }
}
