/*
 * Preflight check that passes only when a DawnConfig exists and finished loading; otherwise it
 * shows a connection-failure error panel.
 */
using Dawn.Gooey;

namespace Dawn.Preflight
{
    public class DawnSuccessfullyInitialisedCheck : PreflightCheck {
        private readonly DawnConfig _config;

        public DawnSuccessfullyInitialisedCheck(DawnConfig config) {
            _config = config;
        }

        protected override bool RunCheckImpl() {
            // A null config and a failed download or parse both fail the check.
            return _config != null && _config.Initialised;
        }

        public override string LogDescription {
            get {
                return
                    "Must be able to reach Oculus servers for VelviVo configuration.";
            }
        }

        public override ErrorPanel ErrorPanel {
            get {
                return new ConnectionFailureErrorContent().GetPanel();
            }
        }
    }
}
