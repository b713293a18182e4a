/*
 * Places a copy of the running executable in the install folder as the uninstaller and registers
 * it under the 64-bit machine Uninstall key. On uninstall it deletes that key. If the uninstaller
 * is running from its installed location during a clean install, it first moves itself aside for
 * deletion on reboot.
 */
using System;
using System.IO;
using System.Reflection;
using Daybreak.Core;
using Dawn.Win32;
using Microsoft.Win32;

namespace Dawn.Setup
{
    public class InstallUninstallerStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallUninstallerStep(DawnSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Depends on InstallPath; Path.Combine throws if it is null.
        /// </summary>
        private string UninstallPath => Path.Combine(_session.InstallPath, "VelviVo.exe");

        protected override bool InstallImpl()
        {
            return
                CopyUninstaller(UninstallPath) &&
                CreateUninstallRegistryKey(UninstallPath);
        }

        protected override bool UninstallImpl()
        {
            var currentLocation = Assembly.GetExecutingAssembly().Location;

            Lumberjack.Log(Lumberjack.Severity.Debug, $"Current exe: {currentLocation}, uninstall path: {UninstallPath}");
            // string.Equals is ordinal and case-sensitive, so the same path written in different
            // case is not treated as a match.
            if (currentLocation.Equals(UninstallPath) && _session.CleanInstall)
            {
                // The file goes to the root of its own drive, e.g. C:\ becomes
                // C:\VelviVo-<guid>.exe, so the move stays on one volume. The GUID keeps repeated
                // runs from colliding.
                var deletePath = Path.Combine(Path.GetPathRoot(currentLocation), $"VelviVo-{Guid.NewGuid()}.exe");
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Moving {currentLocation} to {deletePath}");

                // The running executable is moved instead of deleted, then hidden and queued for
                // removal at the next reboot.
                File.Move(currentLocation, deletePath);
                File.SetAttributes(deletePath, File.GetAttributes(deletePath) | FileAttributes.Hidden);
                Kernel.DeleteOnReboot(deletePath);
            }

            return DeleteUninstallRegistryKey();
        }

        private static bool CopyUninstaller(string destination)
        {
            var curr = Assembly.GetExecutingAssembly().Location;
            // When the installer already runs from the destination there is nothing to copy.
            if (curr.Equals(destination))
            {
                return true;
            }

            try
            {
                // Overwrites any existing uninstaller at the destination.
                File.Copy(curr, destination, true);
            }
            catch (Exception)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error copying {curr} into {destination}");
                return false;
            }

            return true;
        }

        private bool CreateUninstallRegistryKey(string uninstallPath)
        {
            using (var basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var oculusKey = basekey.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Oculus"))
            {
                if (oculusKey == null)
                {
                    return false;
                }
                oculusKey.SetValue("DisplayName", "Oculus", RegistryValueKind.String);
                oculusKey.SetValue("Publisher", "Oculus VR, LLC", RegistryValueKind.String);
                oculusKey.SetValue("URLInfoAbout", "http://www.oculus.example", RegistryValueKind.String);
                oculusKey.SetValue("DisplayVersion", "<3", RegistryValueKind.String);
                oculusKey.SetValue("InstallLocation", _session.InstallPath, RegistryValueKind.ExpandString);
                oculusKey.SetValue("UninstallString", $"\"{uninstallPath}\" /uninstall", RegistryValueKind.ExpandString);
                oculusKey.SetValue("DisplayIcon", uninstallPath, RegistryValueKind.ExpandString);
                // NoModify and NoRepair set to 1 hide the modify and repair options for this
                // entry.
                oculusKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
                oculusKey.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            return true;
        }

        private static bool DeleteUninstallRegistryKey()
        {
            using (var basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // Passing false makes a missing key a no-op instead of an exception, so this
                // always reports success.
                basekey.DeleteSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Oculus", false);
            }
            return true;
        }
    }
}
