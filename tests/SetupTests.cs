/*
 * Runs setup steps against a temporary install folder and the local server. Each test gets a fresh
 * server and folder, with the folder registered as Base, and Dispose undoes both. The tests check
 * the uninstaller step's registry entry, how the packages step calls the librarian executable and
 * reacts to its exit code, and that a full uninstall removes the product's registry keys even when
 * some steps fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dawn;
using Dawn.Setup;
using Microsoft.Win32;
using VelviVo.Server;
using Xunit;

namespace VelviVo.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// This key is read through the 64-bit registry view, unlike the product key, which is read
        /// through the 32-bit view.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Oculus";
        /// <summary>
        /// Field initialisers run before the constructor, so the server is up and its URLs are set
        /// before any session is created.
        /// </summary>
        private readonly InstallerServer _server = TestSupport.StartServer(("teaser.wmv", new byte[1]), ("oculus-client.zip", new byte[] { 1, 2 }), ("oculus-librarian.zip", new byte[3]));
        private readonly string _installPath = TestSupport.TempDir();

        public SetupTests()
        {
            TestSupport.SetInstalledValue("Base", _installPath);
        }

        public void Dispose()
        {
            TestSupport.SetInstalledValue("Base", null);
            if (Directory.Exists(_installPath))
                Directory.Delete(_installPath, true);
            _server.Stop();
        }

        private static RegistryKey OpenUninstallKey() =>
            RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(UninstallKey);

        [Fact]
        public void UninstallerStepWritesAndRemovesItsKeys()
        {
            var step = new InstallUninstallerStep(new DawnSession(new Flags(new string[0]), DawnController.Action.Install));
            var exe = Path.Combine(_installPath, "VelviVo.exe");
            // Install copies the executable into the install folder and writes an uninstall entry
            // that runs it with /uninstall.
            Assert.True(step.Install());
            Assert.True(File.Exists(exe));
            using (var key = OpenUninstallKey())
            {
                Assert.Equal(_installPath, key.GetValue("InstallLocation"));
                Assert.Equal($"\"{exe}\" /uninstall", key.GetValue("UninstallString"));
            }
            Assert.True(step.Uninstall());
            // Uninstall deletes the whole key, so opening it returns null.
            Assert.Null(OpenUninstallKey());
        }

        [Fact]
        public void PackagesStepHandsEachPackageButTheLibrarianToTheLibrarian()
        {
            var session = new DawnSession(new Flags(new string[0]), DawnController.Action.Install);
            session.AwaitConfig();
            session.InitialiseDownloadCache();
            // The librarian is found under its own package's support folder, so it is placed there
            // by hand rather than downloaded.
            var librarian = session.GetSupportPath("oculus-librarian", "SELDEREXLibrarian.exe");
            var zip = session.GetDownloadLocation(session.Config.Packages["oculus-client"]);
            var log = Path.Combine(_installPath, "args");
            Directory.CreateDirectory(Path.GetDirectoryName(librarian));
            // The librarian stand-in logs its arguments and exits with the code in args.code.
            File.WriteAllText(librarian, $"#!/bin/sh\necho \"$@\" >> '{log}'\nexit $(cat '{log}.code')\n");
            // The script needs the execute bit before the step can start it.
            Process.Start("chmod", $"+x \"{librarian}\"").WaitForExit();
            try
            {
                File.WriteAllText(log + ".code", "0");
                Assert.True(new InstallPackagesStep(session).Install());
                // The librarian's own package is not passed. The client package goes in by its
                // zip, with its signature written beside it as zip.sig.
                Assert.Equal($"install-package {zip} {zip}.sig\n", File.ReadAllText(log));
                Assert.Equal(session.Config.Packages["oculus-client"].Signature, File.ReadAllText(zip + ".sig"));
                Assert.False(session.AntiVirusFailureDetected);

                File.WriteAllText(log + ".code", "7");
                Assert.False(new InstallPackagesStep(session).Install());
                // A nonzero exit from the librarian fails the step and sets
                // AntiVirusFailureDetected on the session.
                Assert.True(session.AntiVirusFailureDetected);
            }
            finally
            {
                session.Teardown(true);
            }
        }

        [Fact]
        public void UninstallRunsEveryStep()
        {
            var session = new DawnSession(new Flags(new string[0]), DawnController.Action.Uninstall);
            Assert.True(new InstallUninstallerStep(session).Install());
            // Mono aborts on the COM call that closes Explorer windows on the install folder, so the folder goes first.
            Directory.Delete(_installPath, true);
            // Under Mono the service, driver, firewall and environment steps fail; the others still run.
            Assert.False(InstallPhase.RunUninstall(session, CancellationToken.None));
            Assert.Null(OpenUninstallKey());
            // The product key is in the 32-bit view, where SetInstalledValue writes.
            Assert.Null(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus"));
        }
    }
}
