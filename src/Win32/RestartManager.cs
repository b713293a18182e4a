/*
 * Wraps a Restart Manager session. The constructor starts it and throws when that fails.
 * ShutDownObstacles registers files and forces whatever holds them to close. EndSession releases
 * the session, and nothing else here ends it, so callers must call it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Dawn.Win32
{
    // A Restart Manager session that closes the programs and services holding files open.
    public class RestartManager
    {
        private const int RmForceShutdown = 0x1;

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, StringBuilder sessionKey);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint sessionHandle, uint files, string[] fileNames,
            uint applications, IntPtr rgApplications, uint services, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmShutdown(uint sessionHandle, int actionFlags, IntPtr statusCallback);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        private readonly uint _session;

        public RestartManager()
        {
            // The key buffer has room for the 32-character session key plus its terminator; the
            // key isn't used afterwards.
            var result = RmStartSession(out _session, 0, new StringBuilder(33));
            if (result != 0)
            {
                throw new InvalidOperationException($"RmStartSession failed: {result}");
            }
        }

        // Closes whatever holds a file under path (or path itself) open; false when that fails.
        public bool ShutDownObstacles(string path)
        {
            // A directory contributes every file in its whole tree. A path that is neither a file
            // nor a directory gives nothing to close, which counts as success.
            var files = Directory.Exists(path)
                ? Directory.GetFiles(path, "*", SearchOption.AllDirectories)
                : File.Exists(path) ? new[] { path } : new string[0];
            if (files.Length == 0)
            {
                return true;
            }

            // Registered resources accumulate within the session, so a later call also shuts down
            // holders of files registered by earlier calls.
            var result = RmRegisterResources(_session, (uint)files.Length, files, 0, IntPtr.Zero, 0, null);
            if (result == 0)
            {
                // RmForceShutdown closes applications even if they don't answer the shutdown
                // request. It runs only when registration succeeded, and the error code of
                // whichever step failed is logged.
                result = RmShutdown(_session, RmForceShutdown, IntPtr.Zero);
            }

            if (result != 0)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Restart Manager couldn't shut down the programs using '{path}': {result}");
            }

            return result == 0;
        }

        public void EndSession()
        {
            RmEndSession(_session);
        }
    }
}
