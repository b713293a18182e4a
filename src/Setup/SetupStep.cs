/*
 * Base class for setup steps. Subclasses supply install and undo actions, and InstallPhase calls
 * them only through Install and Uninstall.
 */
namespace Dawn.Setup
{
    public abstract class SetupStep
    {
        protected abstract bool InstallImpl();

        protected abstract bool UninstallImpl();

        /// <summary>
        /// Defaults to the full type name and is passed to SafeCallMixin with each call.
        /// </summary>
        public virtual string Description => GetType().ToString();

        public bool Install()
        {
            // Install and Uninstall differ only in which action and label they pass to
            // Mixins.SafeCallMixin.
            return Mixins.SafeCallMixin(InstallImpl, Description, "Install");
        }

        public bool Uninstall()
        {
            return Mixins.SafeCallMixin(UninstallImpl, Description, "Uninstall");
        }
    }
}
