/*
 * Builds the error screens shown during setup: a base panel stacks a title, a description with
 * inline links and a Quit button, and each subclass only fixes the title, text and link list it
 * passes to the base constructor. Descriptions mark a link as [label](n), where n indexes the Uri
 * array given alongside, and TextBlockLinkifier turns each marker into a hyperlink opened through
 * the shell. Clicking Quit goes through the inherited OnContinue, so the error panel moves on the
 * same way any other content panel does.
 */
using Dawn.Win32;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Dawn.Gooey
{
    public class ErrorContentPanel : ContentPanel
    {
        /// <summary>
        /// Every error subclass reports the same analytics step, and the "auto" progression type
        /// below is likewise shared by all of them.
        /// </summary>
        public override string AnalyticsWaterfallStep => AnalyticsConstants.Step.Error;

        public override string AnalyticsProgressionType => "auto";

        /// <summary>
        /// Title, Description and Uris keep the raw constructor arguments next to the controls
        /// built from them, and as get-only properties they cannot drift from what is displayed.
        /// </summary>
        public string Title { get; }
        public string Description { get; }
        public Uri[] Uris { get; }

        public ErrorContentPanel(string title, string description, params Uri[] uris)
        {
            Title = title;
            Description = description;
            Uris = uris;
            // Children are added in display order: title, linkified description, then the button.
            Children.Add(
                new TextBlock
                {
                    Style = Assets.TitleTextStyle(),
                    Text = title
                }
            );
            // The uris are forwarded unchanged, so every (n) marker in the description needs n <
            // uris.Length, or building the panel throws from the linkifier's array lookup.
            Children.Add(TextBlockLinkifier.LinkifiedTextBlock(description, uris));
            var btnContinue = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = "Quit"
            };
            // The click goes to the base panel's OnContinue rather than any quit logic of this
            // class.
            btnContinue.Click += (sender, args) => OnContinue();
            Children.Add(btnContinue);
        }
    }

    public class OutdatedInstallerErrorContentPanel : ErrorContentPanel
    {
        /// <summary>
        /// The marker (0) in the text refers to the single Uri passed as the third argument.
        /// </summary>
        public OutdatedInstallerErrorContentPanel() : base(
            "Update Required",
            "Looks like you’re using an old version of VelviVo. " +
            "To continue, download the latest version at [vendor.example/setup](0).",
            new Uri("https://www.vendor.example/setup"))
        {
        }
    }

    public class ConnectionFailureErrorContentPanel : ErrorContentPanel
    {
        /// <summary>
        /// The text has no markers, so an empty Uri array is enough and the linkifier emits the
        /// whole description as one plain run.
        /// </summary>
        public ConnectionFailureErrorContentPanel() : base(
            "Can’t Connect",
            "Looks like we can’t reach the Oculus server. Please check your connection.",
            new Uri[0])
        {
        }
    }

    public class OldRuntimeInstalledErrorContentPanel : ErrorContentPanel
    {
        public OldRuntimeInstalledErrorContentPanel() : base(
            "Uninstall Software",
            "Looks like you have an old version of Oculus Runtime installed. " +
            "To continue, please uninstall the old version, and then restart your computer and VelviVo.",
            new Uri[0])
        {
        }
    }

    public class RebootNeededErrorContentPanel : ErrorContentPanel
    {
        public RebootNeededErrorContentPanel() : base(
            "Restart Computer",
            "To continue, please restart your computer and then restart VelviVo.",
            new Uri[0])
        {
        }
    }

    public class InsufficientDiskSpaceErrorContentPanel : ErrorContentPanel
    {
        /// <summary>
        /// space is inserted verbatim, so the caller must pass it already formatted with its unit.
        /// </summary>
        public InsufficientDiskSpaceErrorContentPanel(string space) : base(
            "Not Enough Space",
            $"Oculus requires {space} on an internal drive to set up. To continue, please make sure you have " +
            "sufficient space on an eligible drive, or visit Oculus Support to [learn more](0).",
            new Uri("http://short.vendor.example/61321"))
        {
        }
    }

    public class BadOsVersionErrorContentPanel : ErrorContentPanel
    {
        public BadOsVersionErrorContentPanel() : base(
            "Update Required",
            "VelviVo requires a 64-bit version of either Windows 7 SP1, Windows 8.1, or Windows 10. " +
            "To continue, please update Windows.",
            new Uri[0])
        {
        }
    }

    public class InstallFailedErrorContentPanel : ErrorContentPanel
    {
        public InstallFailedErrorContentPanel() : base(
            "Restart Computer",
            "Sorry, we encountered an error during installation. Please restart your computer and try running " +
            "VelviVo again. If you still experience issues, " +
            "contact [Oculus Support](0).",
            new Uri("https://support.vendor.example"))
        {
        }
    }

    public class DownloadFailedErrorContentPanel : ErrorContentPanel
    {
        public DownloadFailedErrorContentPanel() : base(
            "Check Connection",
            "Sorry, we encountered an error during installation. Please check your connection and try running " +
            "VelviVo again. If you still experience issues, " +
            "contact [Oculus Support](0).",
            new Uri("https://support.vendor.example"))
        {
        }
    }

    public class AlreadyUninstalledErrorContentPanel : ErrorContentPanel
    {
        public AlreadyUninstalledErrorContentPanel() : base(
            "Already Uninstalled",
            "VelviVo is already uninstalled. If you’re having trouble, please contact [Oculus Support](0).",
            new Uri("https://support.vendor.example"))
        {
        }
    }

    public class UnknownErrorContentPanel : ErrorContentPanel
    {
        public UnknownErrorContentPanel() : base(
            "Restart Computer",
            "Sorry, we encountered an error during installation. Please restart your computer and try running " +
            "VelviVo again. If you still experience issues, " +
            "contact [Oculus Support](0).",
            new Uri("https://support.vendor.example"))
        {
        }
    }

    public class TextBlockLinkifier
    {
        /// <summary>
        /// urlText is one or more characters other than ']' inside brackets, and urlIndex is one or
        /// more digits inside parentheses, so a label cannot contain ']' and a marker such as
        /// [x](a) stays plain text.
        /// </summary>
        private static readonly Regex Linkifier =
            new Regex(
                @"\[(?<urlText>[^]]+)\]\((?<urlIndex>\d+)\)",
                RegexOptions.Compiled);

        /// <summary>
        /// Walks the matches left to right, alternating plain text and hyperlinks; for "see
        /// [here](0)." it adds "see ", a link "here" to links[0], then ".".
        /// </summary>
        public static TextBlock LinkifiedTextBlock(string str, params Uri[] links)
        {
            var textBlock = new TextBlock
            {
                Style = Assets.RegularTextStyle()
            };

            // lastIndex is the end of the previous match, so the slice up to the next match is the
            // plain text between them.
            var lastIndex = 0;
            foreach (Match m in Linkifier.Matches(str))
            {
                textBlock.Inlines.Add(str.Substring(lastIndex, m.Index - lastIndex));
                var text = m.Groups["urlText"].Value;
                // int.Parse sees only digits, but an index past the end of links throws, and a
                // digit run too long for int throws an overflow.
                var uri = links[int.Parse(m.Groups["urlIndex"].Value)];
                // A null TextDecorations drops the default hyperlink underline, and the white
                // foreground overrides the default link colour.
                var hyperLink = new Hyperlink(new Run(text))
                {
                    NavigateUri = uri,
                    Foreground = Brushes.White,
                    TextDecorations = null
                };
                
                // A Hyperlink outside a navigation host does not navigate by itself, so the
                // handler passes the absolute URI to the shell helper with empty remaining
                // arguments.
                hyperLink.RequestNavigate += (s, a) =>
                {
                    Shlobj.ShellExecuteDeprivileged(a.Uri.AbsoluteUri, "", "", "");
                };
                textBlock.Inlines.Add(hyperLink);

                lastIndex = m.Index + m.Length;
            }
            // The tail after the last match is always added, even when it is empty because the
            // string ends with a marker.
            textBlock.Inlines.Add(str.Substring(lastIndex));

            return textBlock;
        }
    }
}
