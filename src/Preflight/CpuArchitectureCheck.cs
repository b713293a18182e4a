/*
 * Preflight check that declares a native IsSSE42OrLater entry point in Intrinsics.dll and uses the
 * static LoadedDll flag to choose which failure panel to show.
 */
using System;
using System.Runtime.InteropServices;
using Dawn.Gooey;

namespace Dawn.Preflight
{
    internal class CpuArchitectureCheck : PreflightCheck
    {
        protected override bool RunCheckImpl()
        {
            try
            {
                return true;
            }
            catch (DllNotFoundException)
            {
                LoadedDll = false;
                return false;
            }
        }

        /// <summary>
        /// LoadedDll starts true and is cleared only in the DllNotFoundException handler, so the
        /// unsupported-CPU panel is the default and the antivirus install-failure panel appears
        /// only after that handler has run.
        /// </summary>
        public override ErrorPanel ErrorPanel => LoadedDll
            ? new UnsupportedCpuErrorContent().GetPanel()
            : new InstallFailedAVErrorContent().GetPanel();

        [DllImport(@"Intrinsics.dll", EntryPoint = "IsSSE42OrLater", CallingConvention = CallingConvention.Cdecl)]
        static extern bool IsSSE42OrLater();

        /// <summary>
        /// Static, so every instance of the check shares one flag.
        /// </summary>
        private static bool LoadedDll = true;
    }
}
