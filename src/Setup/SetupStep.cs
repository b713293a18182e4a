namespace Dawn.Setup
{
    public abstract class SetupStep
    {
        protected abstract bool InstallImpl();

        protected abstract bool UninstallImpl();


        public bool Install()
        {
            return Mixins.SafeCallMixin(InstallImpl, GetType().ToString(), "Install");
        }

        public bool Uninstall()
        {
            return Mixins.SafeCallMixin(UninstallImpl, GetType().ToString(), "Uninstall");
        }
    }
}
