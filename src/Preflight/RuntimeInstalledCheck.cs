using Dawn.Gooey;
using Microsoft.Win32;

namespace Dawn.Preflight
{
    /// <summary>
    /// Checks if an old version of the Oculus Runtime is installed.
    /// </summary>
    public class RuntimeInstalledCheck : PreflightCheck {
        /// <summary>
        /// Executes this RuntimeInstalledCheck and checks if the Oculus Runtime is installed.
        /// </summary>
        /// <returns>False, if an old version of the runtime is installed, and true if it is not.</returns>
        protected override bool RunCheckImpl() {
            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) {
                using (var runtimeKey = localKey.OpenSubKey("SOFTWARE\\Oculus VR, LLC\\Oculus Runtime")) {
                    return runtimeKey == null;
                }
            }
        }

        /// <summary>
        /// Gets the error panel.
        /// </summary>
        public override ErrorPanel ErrorPanel {
            get {
                return new OldRuntimeInstalledErrorContent().GetPanel();
            }
        }

    }
}
