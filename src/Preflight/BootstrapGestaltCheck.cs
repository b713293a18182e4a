using Dawn.Gooey;

namespace Dawn.Preflight
{
    public class BootstrapGestaltCheck : PreflightCheck
    {
        private readonly DawnConfig _config;

        public BootstrapGestaltCheck(DawnConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// This check will fail if either the bootstrap is outdated, or the feed doesn't support the bootstrap.
        /// </summary>
        /// <returns>Success if the bootstrap is compatible with this version of the installer</returns>
        protected override bool RunCheckImpl()
        {
            if (_config == null)
            {
                return false;
            }

            return _config.Gestalt <= 1 &&
                   _config.Packages.ContainsKey("oculus-librarian") &&
                   _config.Packages.ContainsKey("oculus-runtime") &&
                   _config.Packages.ContainsKey("oculus-drivers") &&
                   _config.Packages.ContainsKey("oculus-compat");
        }

        public override string LogDescription => "VelviVo must be compatible with the current Oculus Gestalt.";
        public override ErrorPanel ErrorPanel => new OutdatedInstallerErrorContent().GetPanel();
    }
}
