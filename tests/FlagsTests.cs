/*
 * Checks that Flags turns command-line switches into its mode booleans and string overrides, and
 * that Constants reads the installed gestalt from the product's registry key. The registry test
 * clears the value again in finally, so later tests see no gestalt.
 */
using Dawn;
using Xunit;

namespace VelviVo.Tests
{
    public class FlagsTests
    {
        [Fact]
        public void EachSwitchIsParsed()
        {
            // Switch names match in either case ("/UNINSTALL" sets UninstallMode just as
            // "/unattended" sets UnattendedMode), and key=value switches keep the value exactly as
            // given.
            var flags = new Flags(new[] { "/UNINSTALL", "/unattended", "/diagnostic", "/bypasshotfixcheck", "/channel=BETA", "/locale=fr-FR", "/drive=D" });
            Assert.True(flags.UninstallMode && flags.UnattendedMode && flags.DiagnosticMode && flags.BypassHotfixCheck);
            Assert.Equal(("BETA", "fr-FR", "D"), (flags.ReleaseChannel, flags.LocaleOverride, flags.DriveLetterOverride));

            var none = new Flags(new[] { "/other" });
            Assert.False(none.UninstallMode || none.UnattendedMode || none.DiagnosticMode || none.BypassHotfixCheck);
            // An unknown switch changes nothing, leaving the channel at LIVE and both overrides
            // null.
            Assert.Equal(("LIVE", null, null), (none.ReleaseChannel, none.LocaleOverride, none.DriveLetterOverride));
        }

        [Fact]
        public void InstalledGestaltIsReadFromTheRegistry()
        {
            try
            {
                TestSupport.SetInstalledValue("Gestalt", null);
                Assert.Null(Constants.GetInstalledGestalt());
                TestSupport.SetInstalledValue("Gestalt", 1);
                // The value is stored as the int 1 and comes back as 1u.
                Assert.Equal(1u, Constants.GetInstalledGestalt());
            }
            finally
            {
                TestSupport.SetInstalledValue("Gestalt", null);
            }
        }
    }
}
