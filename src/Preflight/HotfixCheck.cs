using System;
using Dawn.Gooey;
using System.Management;

namespace Dawn.Preflight {
    /// <summary>
    /// Checks if the hotfixes KB2670838 and KB3033929 are installed on Windows 7 platforms.
    /// </summary>
    public class HotfixCheck : PreflightCheck {
        private const string DirectXHotfixId = "KB2670838";
        private const string Sha2HotfixId = "KB3033929";

        private readonly DawnSession _session;

        /// <summary>
        /// Constructs a HotfixCheck for checking if Windows hotfixes that are required by Oculus are installed and should be for Windows 7 and Windows Server 2008 R2.
        /// </summary>
        public HotfixCheck(DawnSession session) {
            _session = session;
        }

        /// <summary>
        /// Executes this HotfixCheck and checks if the Windows Hotfixes that are required by Oculus are installed.
        /// </summary>
        /// <returns>False if the hotfixes are missing, otherwise true.</returns>
        protected override bool RunCheckImpl() {
            if (_session.Flags.BypassHotfixCheck) {
                return true;
            }

            var osVersion = Environment.OSVersion.Version;

            // If Environment.OSVersion.Version corresponds to Windows 7 or Windows Server 2008 R2.
            if (osVersion.Major == 6 && osVersion.Minor == 1) {
                using (var output = new ManagementObjectSearcher(new ObjectQuery(string.Format("SELECT * FROM Win32_QuickFixEngineering WHERE HotFixID = \"{0}\" OR HotFixID = \"{1}\"", DirectXHotfixId, Sha2HotfixId))))
                using (var results = output.Get()) {
                    return results.Count == 2;
                }
            }

            return true;
        }

        /// <summary>
        /// The error panel created when the MissingHotfixesErrorContent is processed (Only happens on Window 7).
        /// </summary>
        public override ErrorPanel ErrorPanel {
            get {
                return new MissingHotfixesErrorContent().GetPanel();
            }
        }
    }
}
