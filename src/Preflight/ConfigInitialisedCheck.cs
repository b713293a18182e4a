/*
 * Passes only if the session has a config once AwaitConfig returns; on failure it shows the
 * connection-failure panel.
 */
using Daybreak.Core;
using Dawn.Gooey;

namespace Dawn.Preflight
{
    public class ConfigInitialisedCheck : PreflightCheck
    {
        private readonly DawnSession _session;

        public ConfigInitialisedCheck(DawnSession session)
        {
            _session = session;
        }

        protected override bool RunCheckImpl()
        {
            // This is called before the null test, so the test sees the config as it stands after
            // that call.
            _session.AwaitConfig();
            return _session.Config != null;
        }

        public override ErrorPanel ErrorPanel => new ConnectionFailureErrorContent().GetPanel();
    }
}
