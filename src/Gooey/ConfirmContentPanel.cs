/*
 * Builds the install confirmation screen: a title, the disk space needed shown as a size string
 * formatted from the byte count passed in, the fixed install folder, a help link and an Install
 * Now button. The button hands control back through the inherited OnContinue. The analytics
 * properties report this screen as the install-confirm step with a continue progression.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dawn.Win32;

namespace Dawn.Gooey {
    public class ConfirmContentPanel : ContentPanel {
        /// <summary>
        /// Only displayed; nothing in this panel chooses or checks where files are installed.
        /// </summary>
        private const string InstallPath = @"C:\Program Files (x86)\Oculus";

        public override string AnalyticsWaterfallStep {
            get { return AnalyticsConstants.Step.InstallConfirm; }
        }

        public override string AnalyticsProgressionType {
            get { return "continue"; }
        }

        public ConfirmContentPanel(long requiredBytes) {
            Children.Add(
                new TextBlock {
                    Style = Assets.TitleTextStyle(),
                    Text = "Install Oculus Software"
                });

            var humanReadableRequired = Shlwapi.FormatByteSize(requiredBytes);

            Children.Add(
                new TextBlock {
                    Style = Assets.RegularTextStyle(),
                    Text = "Oculus software needs " + humanReadableRequired + " of disk space."
                });

            Children.Add(
                new TextBlock {
                    Style = Assets.RegularTextStyle(),
                    Text = "We’ll install all files to a fixed path:" + Environment.NewLine + InstallPath
                });

            // The bracketed text is linked to index 0 of the Uri array, its only entry.
            Children.Add(
                TextBlockLinkifier.LinkifiedTextBlock(
                    "Having trouble? [Get help.](0)",
                    new[] {new Uri("http://help-link.example/61321")}));

            var continueButton = new SleekTextButton {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = "Install Now"
            };
            continueButton.Click += (sender, args) => { OnContinue(); };
            Children.Add(continueButton);
        }
    }
}
