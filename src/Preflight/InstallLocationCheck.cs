/*
 * Checks that a clean install has a resolved install path. On failure the panel depends on whether
 * the user forced a drive letter, and both panels quote the required disk space.
 */
using Daybreak.Core;
using Dawn.Gooey;
using Dawn.Win32;

namespace Dawn.Preflight
{
    public class InstallLocationCheck : PreflightCheck
    {
        private readonly DawnSession _session;

        public InstallLocationCheck(DawnSession session)
        {
            _session = session;
        }

        protected override bool RunCheckImpl()
        {
            // When CleanInstall is false the check passes without looking at InstallPath.
            if (!_session.CleanInstall)
            {
                return true;
            }

            return _session.InstallPath != null;
        }

        public override ErrorPanel ErrorPanel
        {
            get
            {
                // With DriveLetterOverride set the ineligible-drive panel is shown, otherwise the
                // insufficient-space panel; both receive RequiredDiskSpace formatted as text.
                var sizeStr = Shlwapi.FormatByteSize(_session.Config.RequiredDiskSpace);
                return (_session.Flags.DriveLetterOverride != null)
                    ? new IneligibleDriveSelectedErrorContent(sizeStr).GetPanel()
                    : new InsufficientDiskSpaceErrorContent(sizeStr).GetPanel();
            }
        }
    }
}
