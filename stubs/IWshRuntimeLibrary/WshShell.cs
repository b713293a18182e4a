/*
 * Stand-in for the Windows Script Host interop assembly, for which there is no package: WshShell
 * and IWshShortcut late-bound to the COM class "WScript.Shell", with the members InstallShortcutsStep uses.
 */
using System;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    public class WshShell
    {
        private readonly dynamic _shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));

        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new Shortcut(_shell.CreateShortcut(pathLink));
        }

        private class Shortcut : IWshShortcut
        {
            private readonly dynamic _link;

            public Shortcut(dynamic link)
            {
                _link = link;
            }

            public string TargetPath { get => _link.TargetPath; set => _link.TargetPath = value; }
            public string Arguments { get => _link.Arguments; set => _link.Arguments = value; }
            public string WorkingDirectory { get => _link.WorkingDirectory; set => _link.WorkingDirectory = value; }
            public string IconLocation { get => _link.IconLocation; set => _link.IconLocation = value; }

            public void Save() => _link.Save();
        }
    }
}
