/*
 * Passes only when the session config has a Gestalt value of at most 1 and lists all four required
 * package keys; on failure it shows the outdated-installer panel.
 */
using Daybreak.Core;
using Dawn.Gooey;
using Dawn.Models;

namespace Dawn.Preflight
{
    public class ConfigGestaltCheck : PreflightCheck
    {
        private readonly DawnSession _session;

        public ConfigGestaltCheck(DawnSession session)
        {
            _session = session;
        }

        protected override bool RunCheckImpl()
        {
            // The conditions are checked left to right, so a Gestalt of 2 fails before any package
            // key is looked up.
            return _session.Config.Gestalt <= 1 &&
                   _session.Config.Packages.ContainsKey("oculus-librarian") &&
                   _session.Config.Packages.ContainsKey("oculus-runtime") &&
                   _session.Config.Packages.ContainsKey("oculus-drivers") &&
                   _session.Config.Packages.ContainsKey("oculus-compat");
        }

        public override ErrorPanel ErrorPanel => new OutdatedInstallerErrorContent().GetPanel();
    }
}
