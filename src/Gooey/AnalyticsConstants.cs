/*
 * Holds the fixed step names for analytics events, grouped by flow: install, upgrade, already
 * installed with repair, and uninstall, plus the shared cancel and error steps. The strings are
 * the values that get sent, so renaming a constant changes nothing outside, but changing a value
 * changes what is reported.
 */
namespace Dawn.Gooey {
  public static class AnalyticsConstants {
    // Waterfall step names sent as "step" with each oculus_waterfall event.
    public static class Step {
      public const string
        InstallWelcome = "install_welcome",
        InstallTerms = "install_terms",
        InstallVerifyRequirements = "install_verify_requirements",
        InstallHealthSafetyWarning = "install_health_safety_warning",
        InstallSelectAppLibrary = "install_select_app_library",
        InstallConfirm = "install_confirm",
        InstallDownload = "install_download",
        InstallSetup = "install_setup",
        InstallComplete = "install_complete",
        UpgradeWelcome = "upgrade_welcome",
        UpgradeComplete = "upgrade_complete",
        AlreadyInstalledWelcome = "already_installed_welcome",
        RepairConfirm = "repair_confirm",
        UninstallWelcome = "uninstall_welcome",
        UninstallComplete = "uninstall_complete",
        Cancel = "cancel",
        Error = "error";
    }
  }
}
