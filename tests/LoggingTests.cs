/*
 * Checks that Lumberjack writes to the writer made by its Initialise factory and raises
 * WroteMessage. The factory captures the writer so the test can dispose it. Re-initialising with a
 * factory that returns null detaches the file before the test reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dawn;
using Xunit;

namespace VelviVo.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void LumberjackWritesTheLogAndRaisesWroteMessage()
        {
            var file = Path.GetTempFileName();
            StreamWriter writer = null;
            var raised = new List<Lumberjack.MessageEventArgs>();
            EventHandler<Lumberjack.MessageEventArgs> handler = (s, e) => raised.Add(e);
            // Initialise writes a start-up line, which the test later finds as "Starting up
            // VelviVo".
            Lumberjack.Initialise(() => writer = new StreamWriter(file));
            Lumberjack.WroteMessage += handler;
            try
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, "disk {0} full", "C");
                // Spam messages are left out of the file.
                Lumberjack.Log(Lumberjack.Severity.Spam, "too chatty");
                // SafeLog writes to the file without raising WroteMessage, so the warning is the
                // only one of these three messages among the raised events.
                Lumberjack.SafeLog(Lumberjack.Severity.Error, "kept from analytics");
            }
            finally
            {
                Lumberjack.WroteMessage -= handler;
                Lumberjack.Initialise(() => null);
                writer.Dispose();
            }
            var text = File.ReadAllText(file);
            File.Delete(file);
            Assert.Contains("Starting up VelviVo", text);
            Assert.Contains("[Warning]", text);
            Assert.Contains("disk C full", text);
            Assert.Contains("kept from analytics", text);
            Assert.DoesNotContain("too chatty", text);
            // Filtering by text drops events raised by other lines, such as the start-up message.
            var mine = raised.Where(e => e.Message.Contains("disk") || e.Message.Contains("analytics")).ToList();
            Assert.Single(mine);
            Assert.Equal((Lumberjack.Severity.Warning, "disk C full"), (mine[0].Severity, mine[0].Message));
        }
    }
}
