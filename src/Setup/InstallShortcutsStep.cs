/*
 * Creates and removes four shortcuts: the client on the all-users desktop and in a Start Menu
 * folder, plus an uninstall shortcut and a support web link in that folder. The shortcut set is
 * rebuilt from the session's install path each time it is used, so install and uninstall act on
 * the same files. Shortcut files are written through the Windows Script Host COM shell object.
 */
using System;
using System.IO;
using Daybreak.Core;
using Dawn.Models;
using IWshRuntimeLibrary;
using File = System.IO.File;

namespace Dawn.Setup
{
    public class InstallShortcutsStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallShortcutsStep(DawnSession session)
        {
            _session = session;
        }

        private static string StartMenuFolder
        {
            // The folder is under the all-users Start Menu, not the current user's.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Oculus"); }
        }

        protected override bool InstallImpl()
        {
            if (!Directory.Exists(StartMenuFolder))
            {
                Directory.CreateDirectory(StartMenuFolder);
            }

            // The step always returns true; an exception from any shortcut leaves this method to
            // the SetupStep wrapper.
            foreach (var shortcut in Shortcuts())
            {
                shortcut.Create();
            }

            return true;
        }

        protected override bool UninstallImpl()
        {
            // The shortcuts are deleted first because Directory.Delete without recursion only
            // removes an empty folder.
            foreach (var shortcut in Shortcuts())
            {
                shortcut.Delete();
            }

            if (Directory.Exists(StartMenuFolder))
            {
                Directory.Delete(StartMenuFolder);
            }

            return true;
        }

        private Shortcut[] Shortcuts()
        {
            var desktopLocation = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // Path.Combine throws if InstallPath is null, so install and uninstall both need it
            // set.
            var icon = Path.Combine(_session.InstallPath, "Oculus.ico");
            // The ", 0" suffix is the shell's icon location syntax for the first icon in the
            // executable.
            var uninstallIcon = Path.Combine(_session.InstallPath, "VelviVo.exe, 0");
            var shortcuts = new Shortcut[]
            {
                new Shortcut
                {
                    ShortcutLocation = Path.Combine(desktopLocation, "Oculus.lnk"),
                    TargetPath = _session.GetSupportPath("oculus-client", "OculusClient.exe"),
                    IconLocation = icon
                },
                new Shortcut
                {
                    ShortcutLocation = Path.Combine(StartMenuFolder, "Oculus.lnk"),
                    TargetPath = _session.GetSupportPath("oculus-client", "OculusClient.exe"),
                    IconLocation = icon
                },
                new Shortcut
                {
                    ShortcutLocation = Path.Combine(StartMenuFolder, "Uninstall Oculus.lnk"),
                    TargetPath = Path.Combine(_session.InstallPath, "VelviVo.exe"),
                    TargetArguments = "/uninstall",
                    IconLocation = uninstallIcon

                },
                new Shortcut
                {
                    ShortcutLocation = Path.Combine(StartMenuFolder, "Oculus Support.lnk"),
                    TargetPath = "https://support.oculus.example/",
                    IconLocation = icon
                }
            };

            return shortcuts;
        }

        /// <summary>
        /// A plain description of one .lnk file, with separate create and delete steps.
        /// </summary>
        private class Shortcut
        {
            public string ShortcutLocation;
            public string TargetPath;
            public string TargetArguments;
            public string IconLocation;

            public void Create()
            {
                var wsh = new WshShell();
                IWshShortcut sc = wsh.CreateShortcut(ShortcutLocation);
                sc.TargetPath = TargetPath;
                // Only file targets get a working directory; an http target gives a Uri whose
                // IsFile is false, and a relative path would make the Uri constructor throw.
                if (new Uri(TargetPath).IsFile)
                {
                    sc.WorkingDirectory = Path.GetDirectoryName(TargetPath);
                }
                sc.Arguments = TargetArguments;
                sc.IconLocation = IconLocation;
                sc.Save();
            }

            public void Delete()
            {
                // File here is System.IO.File through the alias at the top, because
                // IWshRuntimeLibrary also defines a File type.
                if (File.Exists(ShortcutLocation))
                {
                    File.Delete(ShortcutLocation);
                }
            }
        }
    }
}
