using Dawn.Gooey;
using Microsoft.Win32;

namespace Dawn.Preflight
{
    /// <summary>
    /// Checks if the system has a display reboot scheduled.
    /// </summary>
    public class RebootScheduledCheck : PreflightCheck {
        /// <summary>
        /// Runs the check for whether or not a reboot is scheduled.
        /// </summary>
        /// <returns>False if a reboot is scheduled, and true if not.</returns>
        protected override bool RunCheckImpl() {
            using (var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)) {
                using (var runOnceKey = localKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce")) {
                    var status = false;
                    if (runOnceKey != null) {
                        status = runOnceKey.GetValue("*SELDEREXDisplayReboot") != null || runOnceKey.GetValue("SELDEREXDisplayReboot") != null;
                    }

                    return !status;
                }
            }
        }

        /// <summary>
        /// Returns a RebootNeededErrorContent's panel.
        /// </summary>
        public override ErrorPanel ErrorPanel {
            get {
                return new RebootNeededErrorContent().GetPanel();
            }
        }
    }

}
