/*
 * Base class for preflight checks. Subclasses supply the test and the failure panel, and callers
 * run the test through RunCheck.
 */
using Dawn.Gooey;

namespace Dawn.Preflight
{
    public abstract class PreflightCheck
    {
        protected abstract bool RunCheckImpl();

        public bool RunCheck()
        {
            // The result comes from Mixins.SafeCallMixin, which is given the test, the log
            // description and the operation label "RunCheck".
            return Mixins.SafeCallMixin(RunCheckImpl, LogDescription, "RunCheck");
        }

        /// <summary>
        /// Defaults to the full type name, for example "Dawn.Preflight.OsVersionCheck".
        /// </summary>
        public virtual string LogDescription => GetType().ToString();

        public abstract ErrorPanel ErrorPanel { get; }
    }
}
