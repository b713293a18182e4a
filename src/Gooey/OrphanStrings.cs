/*
 * Collects shared texts that belong to no single panel as static properties, grouped into dialog
 * texts, status texts and button labels. Each property is expression-bodied, so every read calls
 * fb.t again with the English text and its note instead of reusing an earlier result. The button
 * labels are shared across panels; for example, Uninstall appears both on the uninstall
 * confirmation and on the already-installed screen.
 */
namespace Dawn.Gooey
{
    public static class OrphanStrings
    {
        public static string WindowTitle => fb.t("VelviVo",
            "Window title for the VelviVo application.");
        
        public static string ExitConfirmationAlertBoxTitle => fb.t("Confirm",
            "Title text of a Yes/No dialog box.");

        public static string ExitConfirmationAlertBoxText => fb.t("Are you sure you want to exit?",
            "Body of a Yes/No dialog box, displayed when the user attempts to quit the application.");
        
        /// <summary>
        /// This title and the body below are passed by SelectAppLibraryContentPanel to
        /// Shlobj.ShowFolderPicker, together with the ChooseFolder label.
        /// </summary>
        public static string ChooseFolderErrorAlertBoxTitle => fb.t("Error",
            "Title text of a dialog box with an OK button.");

        public static string ChooseFolderErrorAlertBoxText => fb.t(
            "The folder you selected isn’t valid. Please pick a different folder.",
            "Body of an error dialog box with an OK button, displayed when the user makes an invalid selection.");

        /// <summary>
        /// Status lines with notes that describe them as shown next to an indeterminate progress
        /// spinner.
        /// </summary>
        public static class StatusTexts
        {
            public static string Working => fb.t("Working…",
                "Status text, displayed alongside an indeterminate progress spinner; displayed while the installer performs short chunks of work.");
            
            public static string CleaningUp => fb.t("Cleaning up…",
                "Status text, displayed alongside an indeterminate progress spinner; displayed when an installation is cancelled, while the installer reverts its work.");
            
            public static string VerifyingSystemSetup => fb.t("Verifying system setup…",
                "Status text, displayed alongside an indeterminate progress spinner; displayed while the installer confirms the computer meets install requirements.");
        }

        /// <summary>
        /// Button labels used by more than one panel. Repair and Uninstall each appear on their own
        /// confirmation screen and on the already-installed screen.
        /// </summary>
        public static class Buttons
        {
            public static string Repair => fb.t("Repair", "Button label to repair (reinstall, preserving data) an existing Oculus installation.");
            public static string Uninstall => fb.t("Uninstall", "Button label to uninstall an existing Oculus installation.");
            public static string Update => fb.t("Update", "Button label to update an existing Oculus installation.");
            public static string OpenOculus => fb.t("Open Oculus", "Button label to launch the existing Oculus installation, exiting the installer.");
            public static string ChooseFolder => fb.t("Choose Folder", "Button label to select a folder.");
        }
    }
}
