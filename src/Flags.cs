/*
 * Parses command line switches case-insensitively, splitting each argument at its first '=' only,
 * so a value may itself contain '='. Unknown arguments are ignored, and a later repeat of a switch
 * overrides an earlier one. A valued switch given without '=' sets its property to null.
 * ReleaseChannel stays LIVE unless /channel appears.
 */
namespace Dawn
{
    /// <summary>
    /// Command line switches: /uninstall, /unattended, /diagnostic, /bypasshotfixcheck, /channel=X, /locale=X, /drive=X.
    /// </summary>
    public class Flags
    {
        public bool UninstallMode { get; }
        public bool UnattendedMode { get; }
        public bool DiagnosticMode { get; }
        public bool BypassHotfixCheck { get; }
        public string ReleaseChannel { get; } = "LIVE";
        public string LocaleOverride { get; }
        public string DriveLetterOverride { get; }

        public Flags(string[] args)
        {
            foreach (var arg in args)
            {
                var parts = arg.Split(new[] { '=' }, 2);
                var value = parts.Length > 1 ? parts[1] : null;
                switch (parts[0].ToLowerInvariant())
                {
                    case "/uninstall": UninstallMode = true; break;
                    case "/unattended": UnattendedMode = true; break;
                    case "/diagnostic": DiagnosticMode = true; break;
                    case "/bypasshotfixcheck": BypassHotfixCheck = true; break;
                    case "/channel": ReleaseChannel = value; break;
                    case "/locale": LocaleOverride = value; break;
                    case "/drive": DriveLetterOverride = value; break;
                }
            }
        }
    }
}
