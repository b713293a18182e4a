using System;
using System.IO;
using Microsoft.Win32;
using VelviVo.Server;
using Xunit;

// The installer keeps static state (log, locale, analytics, download cache, registry): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelviVo.Tests
{
    public static class TestSupport
    {
        /// <summary>A new empty folder under the temp path, deleted when the tests end.</summary>
        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "velvivo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain.CurrentDomain.DomainUnload += (s, a) => { if (Directory.Exists(dir)) Directory.Delete(dir, true); };
            return dir;
        }

        /// <summary>Starts the server stand-in on the given files and points the installer's settings at it.</summary>
        public static InstallerServer StartServer(params (string name, byte[] content)[] files)
        {
            var dir = TempDir();
            foreach (var (name, content) in files)
                File.WriteAllBytes(Path.Combine(dir, name), content);
            return StartServer(dir);
        }

        /// <summary>Starts the server stand-in on the files in dir and points the installer's settings at it.</summary>
        public static InstallerServer StartServer(string dir)
        {
            var server = new InstallerServer(dir, 0);
            server.Start();
            Environment.SetEnvironmentVariable("VELVIVO_CONFIG_URL", server.ConfigUrl);
            Environment.SetEnvironmentVariable("VELVIVO_ANALYTICS_URL", server.AnalyticsUrl);
            return server;
        }

        /// <summary>The Windows version keys the machine detection reads, which Mono's registry lacks.</summary>
        public static void EnsureWindowsVersionKeys()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                key.SetValue("ProductName", "Windows 10 Pro");
                key.SetValue("CurrentVersion", "6.3");
                key.SetValue("CurrentBuildNumber", "19045");
            }
        }

        /// <summary>Sets (or, with null, removes) a value of the installed product's registry key.</summary>
        public static void SetInstalledValue(string name, object value)
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus"))
            {
                if (value == null)
                    key.DeleteValue(name, false);
                else
                    key.SetValue(name, value);
            }
        }
    }
}
