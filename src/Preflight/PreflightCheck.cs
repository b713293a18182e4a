using Dawn.Gooey;

namespace Dawn.Preflight
{
    public abstract class PreflightCheck
    {
        protected abstract bool RunCheckImpl();

        public bool RunCheck()
        {
            return Mixins.SafeCallMixin(RunCheckImpl, GetType().ToString(), "RunCheck");
        }

        public abstract ErrorPanel ErrorPanel { get; }
    }
}
