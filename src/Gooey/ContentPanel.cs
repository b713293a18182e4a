/*
 * Builds the installer's WPF screens. Each panel is a StackPanel that assembles its own titles,
 * body text and buttons in its constructor, and it reports the user's action through events
 * instead of acting on it. Every panel derives from ContentPanel, which supplies the Continue
 * event and requires two analytics strings. Panels that offer a way back add their own Cancel
 * event, and AlreadyInstalledContentPanel goes through ChoiceContentPanel to report one of several
 * numbered choices. A few panels expose public setters for countdown and download progress, or a
 * field for the chosen folder. The ErrorContent classes hold an error screen's title, description
 * and links and turn them into an ErrorPanel on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Daybreak.Gooey;
using Dawn.Win32;
using ChoiceCases = Dawn.Gooey.AlreadyInstalledContentPanel.AlreadyInstalledChoices;
using static Dawn.Gooey.AnalyticsConstants;

namespace Dawn.Gooey
{
    /// <summary>
    /// Event data for ChoiceContentPanel.Choice. The setter is private, so the choice is fixed at
    /// construction and every handler of one raise sees the same value.
    /// </summary>
    public class PanelChoiceArgs : EventArgs
    {
        public int Choice { get; private set; }

        public PanelChoiceArgs(int choice)
        {
            Choice = choice;
        }
    }

    /// <summary>
    /// Base for every screen. Subclasses add their children in the constructor, raise Continue
    /// through OnContinue when the user advances, and name the analytics step and progression type
    /// for that screen.
    /// </summary>
    public abstract class ContentPanel : StackPanel
    {
        public event EventHandler Continue;

        /// <summary>
        /// Raises Continue with empty event data. The null-conditional call makes this a no-op when
        /// nothing is subscribed, so a click before a handler is attached is simply lost.
        /// </summary>
        protected virtual void OnContinue()
        {
            Continue?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Each concrete panel returns a Step constant here. ErrorPanel reports Step.Error for
        /// every error screen.
        /// </summary>
        public abstract string AnalyticsWaterfallStep { get; }
        /// <summary>
        /// The panels in this file return one of two values here, "auto" or "continue".
        /// </summary>
        public abstract string AnalyticsProgressionType { get; }
    }

    /// <summary>
    /// Panel that reports one of several numbered options through the Choice event. Subclasses map
    /// their buttons to ints and name a DefaultChoice.
    /// </summary>
    public abstract class ChoiceContentPanel : ContentPanel
    {
        public event EventHandler<PanelChoiceArgs> Choice;

        /// <summary>
        /// Wraps the int in PanelChoiceArgs and raises Choice. As with Continue, nothing happens
        /// when no handler is attached.
        /// </summary>
        protected virtual void OnChoice(int choice)
        {
            var args = new PanelChoiceArgs(choice);
            Choice?.Invoke(this, args);
        }

        /// <summary>
        /// The choice value a subclass designates as its default. AlreadyInstalledContentPanel
        /// returns Repair, which is 3.
        /// </summary>
        public abstract int DefaultChoice { get; }
    }

    /// <summary>
    /// Confirmation step before uninstalling. The Cancel and Uninstall buttons raise the Cancel and
    /// Continue events respectively; the panel itself removes nothing.
    /// </summary>
    public class UninstallConfirmContentPanel : ContentPanel
    {
        public UninstallConfirmContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Uninstall Oculus?",
                "Title text on the 'confirm you want to uninstall Oculus software and drivers' screen.")));
            Children.Add(new BodyTextBlock(fb.t("Are you sure you want to uninstall? " +
                                                "This will remove all Oculus software and drivers, as well as " +
                                                "any apps you’ve downloaded through the Oculus Store.",
                "Body text on the 'Uninstall Oculus?' confirmation screen.")));

            // A horizontal WrapPanel keeps the two buttons on one row and moves the second below
            // the first when the row is too narrow.
            var buttons = new WrapPanel {Orientation = Orientation.Horizontal};
            
            var cancel = new SleekTextButton
            {
                Text = L10n.Cancel,
                IsFilled = false
            };
            cancel.Click += (sender, args) => OnCancel();
            buttons.Children.Add(cancel);

            var confirm = new SleekTextButton
            {
                Text = OrphanStrings.Buttons.Uninstall
            };
            confirm.Click += (sender, args) => OnContinue();
            buttons.Children.Add(confirm);
            
            Children.Add(buttons);
        }

        /// <summary>
        /// Raised only by the cancel button's click. Like OnContinue, it does nothing when there
        /// are no subscribers.
        /// </summary>
        protected virtual void OnCancel()
        {
            Cancel?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Cancel;

        public override string AnalyticsWaterfallStep => Step.UninstallWelcome;
        public override string AnalyticsProgressionType => "auto";
    }

    /// <summary>
    /// Last screen of the uninstall flow. Its single left-aligned Exit button raises Continue, and
    /// whatever happens next is up to the Continue handler.
    /// </summary>
    public class UninstallFinishContentPanel : ContentPanel
    {
        public UninstallFinishContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Uninstall Complete",
                "Title text on the 'Oculus software and drivers have been uninstalled' screen, displayed immediately before the application quits.")));

            var button = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = L10n.Exit
            };
            button.Click += (sender, args) => OnContinue();
            Children.Add(button);
        }

        public override string AnalyticsWaterfallStep => Step.UninstallComplete;
        public override string AnalyticsProgressionType => "continue";
    }
    
    /// <summary>
    /// First install screen. The text controls are created empty and filled by UpdateStrings, so
    /// the same method can refill them when another language is chosen in the optional locale
    /// picker.
    /// </summary>
    public class WelcomeContentPanel : ContentPanel
    {
        /// <summary>
        /// Kept as fields, unlike the text blocks of most panels, because UpdateStrings rewrites
        /// their text after construction.
        /// </summary>
        private readonly TitleTextBlock _titleBlock;
        private readonly BodyTextBlock _bodyBlock;
        private readonly SleekTextButton _continueButton;

        /// <summary>
        /// Re-reads the title, body and button label. The body passes a dictionary that maps the
        /// {newline} token to a line feed. All three fields are dereferenced here, so this method
        /// must not run before the constructor has assigned them.
        /// </summary>
        private void UpdateStrings()
        {
            _titleBlock.Text = fb.t("Welcome to Rift", "Title text on the first screen displayed when starting the installer.");
            _bodyBlock.Text = fb.t("We’ll start by installing Oculus software. " +
                                   "Then you can create an Oculus account and set up your Rift.{newline}" +
                                   "You’ll need internet access and about 30–60 minutes to get set up.",
                "Body text on the first screen displayed when starting the installer. " +
                "{newline} is a substitution token and will be replaced by a line break.",
                new Dictionary<string, string>
                {
                    { "newline", "\n" }
                });
            _continueButton.Text = fb.t("Let’s Go", "Button label to advance to the next screen, on the first screen displayed when starting the installer.");
        }
        
        public WelcomeContentPanel()
        {
            // The picker and a spacer rule are added only when FeatureFlags.LocalisationEnabled is
            // set. They are added before the title, so they sit at the top of the stack.
            if (FeatureFlags.LocalisationEnabled)
            {
                var localeController = new LocaleController();
                // This handler is attached after the LocaleController's own SelectionChanged
                // handler, which calls Localisation.SetLocale. It makes the panel re-read its
                // strings on each change of the selected language.
                localeController.LocalePicker.SelectionChanged += (s, a) => UpdateStrings();
                Children.Add(localeController.LocalePicker);
                // Rule with 40 units of margin above and below, separating the picker from the
                // welcome text.
                Children.Add(new SleekRule
                {
                    Margin = new Thickness(0, 40, 0, 40)
                });
            }

            _titleBlock = new TitleTextBlock();
            Children.Add(_titleBlock);
            _bodyBlock = new BodyTextBlock();
            Children.Add(_bodyBlock);

            _continueButton = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            _continueButton.Click += (sender, args) => OnContinue();
            Children.Add(_continueButton);

            // Runs last, once all three fields exist. Until it runs, the title, body and button
            // are blank.
            UpdateStrings();
        }

        /// <summary>
        /// Builds the language drop-down. The sorted list of supported codes and the list of
        /// displayed names share indices, so a selected index maps straight back to a code.
        /// </summary>
        private class LocaleController
        {
            public DawnComboBox LocalePicker { get; }
            
            public LocaleController()
            {
                LocalePicker = new DawnComboBox();
                // Copied to a list and sorted in place, which fixes the order that the names list
                // built next follows. For example, codes fr-FR, de-DE and en-US sort to de-DE,
                // en-US, fr-FR, and picking index 1 sets en-US.
                var locales = Locales.Supported.ToList();
                locales.Sort();
                // Each displayed entry is Item2 of that code's entry in Locales.All, taken in
                // sorted order.
                var names = locales.Select(bcp47 => Locales.All[bcp47].Item2).ToList();
                // Preselects the current locale's position in the sorted list. IndexOf returns -1
                // when the current locale is not in that list.
                var selectedIndex = locales.IndexOf(Localisation.SelectedBcpLocale);

                LocalePicker.Source = names;
                LocalePicker.SelectedIndex = selectedIndex;
                // Changing the selection switches the locale to the code at the same index in the
                // sorted list.
                LocalePicker.SelectionChanged += (s, a) =>
                {
                    int index = LocalePicker.SelectedIndex;
                    Localisation.SetLocale(locales[index]);
                };
            }
        }
        public override string AnalyticsWaterfallStep => Step.InstallWelcome;
        public override string AnalyticsProgressionType => "auto";
    }
    
    /// <summary>
    /// Terms screen. The [..](0) and [..](1) markers in the body pair with the first and second Uri
    /// passed to BodyTextBlock. Decline raises Cancel and Agree raises Continue.
    /// </summary>
    public class TermsOfServiceContentPanel : ContentPanel
    {
        public TermsOfServiceContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t_legal("Terms and Conditions",
                "Title text on the Privacy Policy & Terms of Service screen.")));
            Children.Add(new BodyTextBlock(fb.t_legal(
                "I’ve read and agree to the Oculus [Privacy Policy](0) and [Terms of Service](1).",
                "Body text on the Privacy Policy & Terms of Service screen. " +
                "Text between brackets will be linkified; the (0) denotes the Privacy Policy link, (1) the ToS link. " +
                "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
                "and the brackets and parenthesised number must remain adjacent and unchanged.)"),
                new Uri("https://www.vendor.example/privacy/"),
                new Uri("https://www.vendor.example/terms/")
                ));

            var buttons = new WrapPanel {Orientation = Orientation.Horizontal};
            
            var cancel = new SleekTextButton
            {
                Text = fb.t_legal("Decline", "Button label to reject privacy policy / terms of service."),
                IsFilled = false
            };
            cancel.Click += (sender, args) => OnCancel();
            buttons.Children.Add(cancel);

            var confirm = new SleekTextButton
            {
                Text = fb.t_legal("Agree", "Button label to accept privacy policy / terms of service.")
            };
            confirm.Click += (sender, args) => OnContinue();
            buttons.Children.Add(confirm);
            
            Children.Add(buttons);
        }

        protected virtual void OnCancel()
        {
            Cancel?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Cancel;

        public override string AnalyticsWaterfallStep => Step.InstallTerms;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Warning screen whose acceptance button stays disabled and shows a countdown number until
    /// SecondsRemaining reaches zero or below. The panel has no timer of its own, so the countdown
    /// moves only when SecondsRemaining is set from outside.
    /// </summary>
    public class HealthSafetyWarningPanel : ContentPanel
    {
        /// <summary>
        /// Backing value for SecondsRemaining. The setter is the only place that also updates the
        /// button.
        /// </summary>
        private int _secondsRemaining;
        private readonly SleekTextButton _continueButton;

        public int SecondsRemaining
        {
            get { return _secondsRemaining; }
            // Any value above zero shows that number and disables the button; zero or a negative
            // value shows the acceptance label and enables it. For example, 10 shows "10"
            // disabled, and 0 shows the label enabled. The setter touches _continueButton, so it
            // can only be used after the button exists.
            set
            {
                _secondsRemaining = value;
                if (_secondsRemaining > 0)
                {
                    _continueButton.Text = _secondsRemaining.ToString();
                    _continueButton.IsEnabled = false;
                }
                else
                {
                    _continueButton.Text = fb.t_legal("I Understand",
                        "Button label to accept the Health and Safety Warning.");
                    _continueButton.IsEnabled = true;
                }
            }
        }

        public HealthSafetyWarningPanel()
        {
            // Title made of the alert.png asset image beside the heading text.
            var imagePath = Assets.AssetUri("alert.png");
            var title = fb.t_legal("Health & Safety Warning",
                "Title text on the Health and Safety Warning screen.");
            Children.Add(new ImageTitleTextBlock(imagePath, title));

            // The body has three {newline} line breaks and one [..](0) marker, tied to the single
            // Uri passed after the text.
            Children.Add(new BodyTextBlock(fb.t_legal("To reduce the risk of injury or discomfort, each user should read and follow " +
                                                      "all included warnings and instructions before use.{newline}In using this headset, you will lose " +
                                                      "the ability to see and hear what’s actually around you. Use caution to avoid injury. " +
                                                      "Allow adequate space all around and above you for full body motion. Loss of balance " +
                                                      "may occur.{newline}Stop use if you experience any discomfort or health reactions.{newline}For " +
                                                      "latest version see [www.oculus.com/warnings](0).",
                "Body text on the Health and Safety Warning screen. " +
                "Text between brackets will be linkified to the H&SW page (the English text displays a URL, but the text does not affect the link). " +
                "{newline} is a substitution token and will be replaced by a line break. " +
                "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
                "and the brackets and parenthesised number must remain adjacent and unchanged.)", new Dictionary<string, string>
                {
                    { "newline", "\n" }
                }),
                new Uri("https://www.vendor.example/warnings")));

            _continueButton = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left
            };
            
            // Shows the acceptance label first, so the button is measured with unlimited space
            // while it holds that label. LockMeasurement is set before the countdown replaces the
            // text with digits.
            SecondsRemaining = 0;
            _continueButton.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            _continueButton.LockMeasurement = true;
            
            // Starts the countdown at 10, which leaves the button disabled until the value is
            // brought down to zero or below.
            SecondsRemaining = 10;
            
            _continueButton.Click += (sender, args) => OnContinue();

            Children.Add(_continueButton);
        }
        
        public override string AnalyticsWaterfallStep => Step.InstallHealthSafetyWarning;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Folder choice for store apps. It shows the current path, a Choose Folder button that opens a
    /// folder picker, and Next, which raises Continue.
    /// </summary>
    public class SelectAppLibraryContentPanel : ContentPanel
    {
        private readonly BodyTextBlock _appLibraryBlock;
        /// <summary>
        /// Validation callback supplied by the constructor's caller and handed unchanged to the
        /// folder picker.
        /// </summary>
        private readonly Func<string, bool> _pathValidationFunc;
        /// <summary>
        /// Public field holding the current choice. It starts as defaultAppLibrary and changes only
        /// when the picker returns a folder.
        /// </summary>
        public string SelectedAppLibrary;

        /// <summary>
        /// Click handler for Choose Folder. Shlobj.ShowFolderPicker receives the validation
        /// function, the button label, and the error dialog title and text from OrphanStrings. A
        /// null result leaves both the field and the displayed path unchanged.
        /// </summary>
        private void SelectAppLibrary(object sender, EventArgs e)
        {
            var newFolder = Shlobj.ShowFolderPicker(_pathValidationFunc,
                OrphanStrings.Buttons.ChooseFolder,
                OrphanStrings.Buttons.ChooseFolder,
                OrphanStrings.ChooseFolderErrorAlertBoxTitle,
                OrphanStrings.ChooseFolderErrorAlertBoxText);

            if (newFolder != null)
            {
                SelectedAppLibrary = newFolder;
                // The field and the label are updated together, so the displayed path always
                // matches SelectedAppLibrary.
                _appLibraryBlock.Text = SelectedAppLibrary;
            }
        }

        public SelectAppLibraryContentPanel(string defaultAppLibrary, Func<string, bool> pathValidationFunc)
        {
            SelectedAppLibrary = defaultAppLibrary;
            _pathValidationFunc = pathValidationFunc;

            Children.Add(new TitleTextBlock(fb.t("Choose a Location for Your VR Apps",
                "Title text on the 'choose where to install content installed from the Oculus store' screen.")));
            Children.Add(new BodyTextBlock(
                fb.t("This is where we’ll put any apps you install from the Oculus Store. " +
                     "[Learn more](0).{newline}" +
                     "Install my VR apps to:",
                    "Body text on the 'Choose a Location for Your VR Apps' screen. " +
                    "A 'choose folder' selector appears below this block of text. " +
                    "Text between brackets will be linkified to an Oculus Support page. " +
                    "{newline} is a substitution token and will be replaced by a line break. " +
                    "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
                    "and the brackets and parenthesised number must remain adjacent and unchanged.)",
                    new Dictionary<string, string>
                    {
                        { "newline", "\n" }
                    }
                ),
                new Uri("https://link.vendor.example/12451")));
            // White text sets the path apart from the body text above. It shows defaultAppLibrary
            // until a new folder is picked.
            _appLibraryBlock = new BodyTextBlock(defaultAppLibrary)
            {
                Foreground = Brushes.White,
            };
            Children.Add(_appLibraryBlock);

            var buttons = new WrapPanel {Orientation = Orientation.Horizontal};
            
            var chooseAppLibrary = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = OrphanStrings.Buttons.ChooseFolder,
                IsFilled = false
            };
            chooseAppLibrary.Click += SelectAppLibrary;
            buttons.Children.Add(chooseAppLibrary);
            
            var next = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = L10n.Next
            };
            next.Click += (sender, args) => OnContinue();
            buttons.Children.Add(next);
            
            Children.Add(buttons);
        }

        public override string AnalyticsWaterfallStep => Step.InstallSelectAppLibrary;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Final install confirmation. It states the required space and the install path, and Install
    /// Now raises Continue. This panel has no cancel event.
    /// </summary>
    public class InstallConfirmContentPanel : ContentPanel
    {
        /// <summary>
        /// requiredBytes is formatted by Shlwapi.FormatByteSize into the {required_space} token.
        /// installPath is only displayed and is not checked here.
        /// </summary>
        public InstallConfirmContentPanel(long requiredBytes, string installPath)
        {
            Children.Add(new TitleTextBlock(fb.t("Install Oculus Software",
                "Title text on the final 'confirm you want to install Oculus software and drivers' screen.")));
            Children.Add(new BodyTextBlock(fb.t(
                "Oculus software needs at least {required_space} of disk space and will be installed to the fixed path below. " +
                "[Learn more](0).{newline}" +
                "Install Oculus Software to:",
                "Body text on the final 'confirm you want to install Oculus software and drivers' screen. " +
                "A folder path appears below this block of text. " +
                "{required_space} is a substitution token and will be replaced by a filesize. " +
                "{newline} is a substitution token and will be replaced by a line break. " +
                "Text between brackets will be linkified to an Oculus Support page. " +
                "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
                "and the brackets and parenthesised number must remain adjacent and unchanged.)",
                new Dictionary<string, string>
                {
                    { "required_space", Shlwapi.FormatByteSize(requiredBytes) },
                    { "newline", "\n" }
                }),
                new Uri("http://link.vendor.example/61321")));
            Children.Add(new BodyTextBlock(installPath) {Foreground = Brushes.White});

            var installButton = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = fb.t("Install Now", "Button label to immediately begin installing Oculus software and drivers.")
            };
            installButton.Click += (sender, args) => OnContinue();
            Children.Add(installButton);
        }

        public override string AnalyticsWaterfallStep => Step.InstallConfirm;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Progress screen with two phases. While downloading, BytesDownloaded drives a determinate bar
    /// and a byte counter. Setting FinishedDownloading to true switches the bar to indeterminate
    /// and the texts to the installing message.
    /// </summary>
    public class InstallingContentPanel : ContentPanel
    {
        /// <summary>
        /// Private get-only properties, assigned once in the constructor and then rewritten through
        /// the two setters.
        /// </summary>
        private SleekProgressBar ProgressBar { get; }
        private TextBlock TitleBlock { get; }
        private TextBlock StatusBlock { get; }
        /// <summary>
        /// Denominator of the progress fraction, fixed at construction.
        /// </summary>
        private long TotalBytes { get; }

        /// <summary>
        /// Write-only. Progress is value / TotalBytes computed in double, so 50 of 200 gives 0.25.
        /// The status line shows both sizes, formatted by Shlwapi.FormatByteSize and joined by " /
        /// ". Setting this after FinishedDownloading overwrites the installing status text with
        /// byte counts.
        /// </summary>
        public long BytesDownloaded
        {
            set
            {
                ProgressBar.ProgressValue = (double)value / TotalBytes;
                StatusBlock.Text = Shlwapi.FormatByteSize(value) + " / " + Shlwapi.FormatByteSize(TotalBytes);
            }
        }

        /// <summary>
        /// Write-only switch. Only true has an effect; false leaves the panel as it is, so the
        /// panel cannot return to the download view.
        /// </summary>
        public bool FinishedDownloading
        {
            set
            {
                if (value)
                {
                    ProgressBar.SetIndeterminate();
                    TitleBlock.Text = fb.t("Installing Oculus Software",
                        "Title text on the 'finished downloading, now installing Oculus software and drivers' screen.");
                    StatusBlock.Text = fb.t("Installing…", "Brief status text on the 'finished downloading, now installing Oculus software and drivers' screen, displayed below an indeterminate progressbar.");
                }
            }
        }

        public InstallingContentPanel(long totalDownloadBytes)
        {
            // Assigned first, because the BytesDownloaded assignment at the end of the constructor
            // divides by it.
            TotalBytes = totalDownloadBytes;
            
            TitleBlock = new TitleTextBlock(fb.t("Downloading Oculus Software",
                "Title text on the 'downloading Oculus software and drivers' screen, above a progress bar."));
            Children.Add(TitleBlock);

            ProgressBar = new SleekProgressBar();
            Children.Add(ProgressBar);

            StatusBlock = new TextBlock { Style = Assets.ProgressStatusTextStyle() };
            Children.Add(StatusBlock);

            // Puts the bar at zero and fills the status line with the zero-of-total text before
            // any progress arrives.
            BytesDownloaded = 0;
        }
        
        public override string AnalyticsWaterfallStep => Step.InstallDownload;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Install success screen. Its Next button raises Continue.
    /// </summary>
    public class FinishContentPanel : ContentPanel
    {
        public FinishContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Oculus Software Installed",
                "Title text on the 'Oculus software and drivers have been installed' screen.")));
            Children.Add(new BodyTextBlock(fb.t("Next you can create an Oculus account and set up your Rift.", 
                "Body text on the 'Oculus software and drivers have been installed' screen.")));

            var next = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = L10n.Next
            };
            next.Click += (sender, args) => OnContinue();
            Children.Add(next);
        }

        public override string AnalyticsWaterfallStep => Step.InstallComplete;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Mandatory update prompt. Its Cancel and Update buttons raise the Cancel and Continue events.
    /// </summary>
    public class UpdateConfirmContentPanel : ContentPanel
    {
        public UpdateConfirmContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Update Required",
                "Title text on the 'you must update Oculus software and drivers to continue' screen.")));
            Children.Add(new BodyTextBlock(fb.t("Please update your Oculus software so that you can experience VR. " +
                                                "If you cancel, you won’t be able to use Oculus.",
                "Body text on the 'you must update Oculus software and drivers to continue' screen.")));

            var buttons = new WrapPanel {Orientation = Orientation.Horizontal};
            
            var cancel = new SleekTextButton
            {
                Text = L10n.Cancel,
                IsFilled = false
            };
            cancel.Click += (sender, args) => OnCancel();
            buttons.Children.Add(cancel);

            var confirm = new SleekTextButton
            {
                Text = OrphanStrings.Buttons.Update
            };
            confirm.Click += (sender, args) => OnContinue();
            buttons.Children.Add(confirm);
            
            Children.Add(buttons);
        }

        protected virtual void OnCancel()
        {
            Cancel?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Cancel;

        public override string AnalyticsWaterfallStep => Step.UpgradeWelcome;
        public override string AnalyticsProgressionType => "auto";
    }

    /// <summary>
    /// Update success screen. Its Next button raises Continue.
    /// </summary>
    public class FinishUpdateContentPanel : ContentPanel
    {
        public FinishUpdateContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Oculus Software Updated",
                "Title text on the 'Oculus software and drivers have been updated' screen, displayed after a mandatory update has finished.")));

            var next = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = L10n.Next
            };
            next.Click += (sender, args) => OnContinue();
            Children.Add(next);
        }

        public override string AnalyticsWaterfallStep => Step.UpgradeComplete;
        public override string AnalyticsProgressionType => "continue";
    }

    /// <summary>
    /// Shown when an existing installation is found. Its four buttons report Cancel, Launch,
    /// Uninstall or Repair through Choice as the enum's int values; none of them raises Continue.
    /// </summary>
    public class AlreadyInstalledContentPanel : ChoiceContentPanel
    {
        public AlreadyInstalledContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Already Installed",
                "Title text on the first screen displayed when starting the installer, if Oculus software and drivers have already been installed.")));
            Children.Add(new BodyTextBlock(fb.t("Looks like you’ve already installed Oculus.",
                "Body text on the first screen displayed when starting the installer, if Oculus software and drivers have already been installed.")));

            // Quit keeps the default IsFilled setting, while the other three buttons set it to
            // false. The buttons are added straight to the panel rather than to a WrapPanel, so
            // they stack down the panel.
            var quit = new SleekTextButton
            {
                Text = L10n.Quit
            };
            quit.Click += (sender, args) => OnChoice((int)ChoiceCases.Cancel);
            Children.Add(quit);

            var launch = new SleekTextButton
            {
                Text = OrphanStrings.Buttons.OpenOculus,
                IsFilled = false
            };
            launch.Click += (sender, args) => OnChoice((int)ChoiceCases.Launch);
            Children.Add(launch);

            var uninstall = new SleekTextButton
            {
                Text = OrphanStrings.Buttons.Uninstall,
                IsFilled = false
            };
            uninstall.Click += (sender, args) => OnChoice((int)ChoiceCases.Uninstall);
            Children.Add(uninstall);

            var repair = new SleekTextButton
            {
                Text = OrphanStrings.Buttons.Repair,
                IsFilled = false
            };
            repair.Click += (sender, args) => OnChoice((int)ChoiceCases.Repair);
            Children.Add(repair);
        }

        /// <summary>
        /// The explicit values 0 to 3 are the ints that OnChoice sends, and the values Choice
        /// handlers compare against.
        /// </summary>
        public enum AlreadyInstalledChoices
        {
            Cancel = 0,
            Launch = 1,
            Uninstall = 2,
            Repair = 3,
        }

        public override string AnalyticsWaterfallStep => Step.AlreadyInstalledWelcome;
        public override string AnalyticsProgressionType => "auto";
        public override int DefaultChoice => (int)ChoiceCases.Repair;
    }

    /// <summary>
    /// Repair confirmation. Its Cancel and Repair buttons raise the Cancel and Continue events.
    /// </summary>
    public class RepairConfirmContentPanel : ContentPanel
    {
        public RepairConfirmContentPanel()
        {
            Children.Add(new TitleTextBlock(fb.t("Repair Oculus?",
                "Title text on the final 'confirm you want to repair (reinstall, preserving data) your existing Oculus software and drivers' screen.")));
            Children.Add(new BodyTextBlock(fb.t("Repairing Oculus will reinstall all of your Oculus software. Once the install is complete, Oculus will " +
                                                "automatically restart and your VR experiences will remain accessible through your library.",
                "Body text on the final 'confirm you want to repair (reinstall, preserving data) your existing Oculus software and drivers' screen.")));

            var buttons = new WrapPanel {Orientation = Orientation.Horizontal};
            
            var cancel = new SleekTextButton
            {
                Text = L10n.Cancel,
                IsFilled = false
            };
            cancel.Click += (sender, args) => OnCancel();
            buttons.Children.Add(cancel);

            var confirm = new SleekTextButton
            {
                Text = OrphanStrings.Buttons.Repair
            };
            confirm.Click += (sender, args) => OnContinue();
            buttons.Children.Add(confirm);
            
            Children.Add(buttons);
        }

        protected virtual void OnCancel()
        {
            Cancel?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Cancel;

        public override string AnalyticsWaterfallStep => Step.RepairConfirm;
        public override string AnalyticsProgressionType => "auto";
    }

    /// <summary>
    /// Generic error screen: a title, a body with optional links, and a Quit button that raises
    /// Continue.
    /// </summary>
    public class ErrorPanel : ContentPanel
    {
        /// <summary>
        /// uris is a params array. ErrorContent.GetPanel passes a Uri[] straight through, so a null
        /// Uris arrives here as a null array, not as an array holding one null.
        /// </summary>
        public ErrorPanel(string title, string description, params Uri[] uris)
        {
            Children.Add(new TitleTextBlock(title));
            Children.Add(new BodyTextBlock(description, uris));

            var button = new SleekTextButton
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Text = L10n.Quit
            };
            button.Click += (sender, args) => OnContinue();
            Children.Add(button);
        }

        public override string AnalyticsWaterfallStep => Step.Error;
        public override string AnalyticsProgressionType => "auto";
    }

    /// <summary>
    /// Holds one error screen's texts and links apart from any UI, and builds the matching
    /// ErrorPanel on request.
    /// </summary>
    public abstract class ErrorContent
    {
        public abstract string Title { get; }
        public abstract string Description { get; }
        public abstract Uri[] Uris { get; }

        /// <summary>
        /// Builds a new ErrorPanel on each call, reading Title, Description and Uris at that
        /// moment. The overrides in this file compute those values on every read.
        /// </summary>
        public ErrorPanel GetPanel()
        {
            return new ErrorPanel(Title, Description, Uris);
        }
    }

    public class OutdatedInstallerErrorContent : ErrorContent
    {
        public override string Title => fb.t("Update Required",
            "Title text on a 'you must download a newer version of this application to continue' error screen.");

        public override string Description => fb.t("Looks like you’re using an old version of VelviVo. " +
                                                   "To continue, download the latest version at [oculus.com/setup](0).",
            "Body text on an error screen. Text between brackets will be linkified to the download page (the English text displays a URL, but the text does not affect the link). " +
            "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
            "and the brackets and parenthesised number must remain adjacent and unchanged.)");

        /// <summary>
        /// A new one-element array is built on each read. The [..](0) marker in Description refers
        /// to its single Uri.
        /// </summary>
        public override Uri[] Uris => new[] {new Uri("https://www.vendor.example/setup")};
    }

    public class ConnectionFailureErrorContent : ErrorContent
    {
        public override string Title => fb.t("Can’t Connect",
            "Title text on a network connection error screen.");

        public override string Description =>
            fb.t("Looks like we can’t reach the Oculus server. Please check your connection.",
                "Body text on a network connection error screen.");

        /// <summary>
        /// No links; the description contains no [..](n) marker.
        /// </summary>
        public override Uri[] Uris => null;
    }

    public class UnsupportedCpuErrorContent : ErrorContent
    {
        public override string Title => fb.t("Unsupported CPU",
            "Title text on a 'your computer is unsupported and installation cannot continue' screen.");

        public override string Description => fb.t("Oculus requires a CPU with SSE 4.2 support.",
            "Body text on a 'your computer is unsupported and installation cannot continue' screen.");

        public override Uri[] Uris => null;
    }

    // Carries the texts and links of an ErrorContentPanel counterpart.
    public abstract class PanelErrorContent : ErrorContent
    {
        /// <summary>
        /// The counterpart panel, created by each subclass constructor. Title, Description and Uris
        /// are forwarded to it on every read.
        /// </summary>
        private readonly ErrorContentPanel _panel;

        protected PanelErrorContent(ErrorContentPanel panel)
        {
            _panel = panel;
        }

        public override string Title => _panel.Title;
        public override string Description => _panel.Description;
        public override Uri[] Uris => _panel.Uris;
    }

    public class AlreadyUninstalledErrorContent : PanelErrorContent
    {
        /// <summary>
        /// Each of these subclasses creates its matching ErrorContentPanel inline, hands it to the
        /// base constructor and adds nothing else.
        /// </summary>
        public AlreadyUninstalledErrorContent() : base(new AlreadyUninstalledErrorContentPanel()) { }
    }

    public class BadOsVersionErrorContent : PanelErrorContent
    {
        public BadOsVersionErrorContent() : base(new BadOsVersionErrorContentPanel()) { }
    }

    public class DownloadFailedErrorContent : PanelErrorContent
    {
        public DownloadFailedErrorContent() : base(new DownloadFailedErrorContentPanel()) { }
    }

    public class InstallFailedErrorContent : PanelErrorContent
    {
        public InstallFailedErrorContent() : base(new InstallFailedErrorContentPanel()) { }
    }

    public class InsufficientDiskSpaceErrorContent : PanelErrorContent
    {
        /// <summary>
        /// space is passed through unchanged to the counterpart panel's constructor.
        /// </summary>
        public InsufficientDiskSpaceErrorContent(string space) : base(new InsufficientDiskSpaceErrorContentPanel(space)) { }
    }

    public class OldRuntimeInstalledErrorContent : PanelErrorContent
    {
        public OldRuntimeInstalledErrorContent() : base(new OldRuntimeInstalledErrorContentPanel()) { }
    }

    public class RebootNeededErrorContent : PanelErrorContent
    {
        public RebootNeededErrorContent() : base(new RebootNeededErrorContentPanel()) { }
    }

    public class UnknownErrorContent : PanelErrorContent
    {
        public UnknownErrorContent() : base(new UnknownErrorContentPanel()) { }
    }

    /// <summary>
    /// Error with a single support link, which serves the [..](0) marker in the description.
    /// </summary>
    public class InstallFailedAVErrorContent : ErrorContent
    {
        public override string Title => fb.t("Check Antivirus Software",
            "Title text on an error screen shown when antivirus software blocked the installation.");

        public override string Description => fb.t("Sorry, we encountered an error during installation. Your antivirus software may have " +
                                                   "blocked VelviVo. Please check your antivirus settings, restart your computer and try " +
                                                   "running VelviVo again. If you still experience issues, contact [Oculus Support](0).",
            "Body text on an error screen shown when antivirus software blocked the installation. Text between brackets will be linkified to the Oculus Support page. " +
            "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
            "and the brackets and parenthesised number must remain adjacent and unchanged.)");

        public override Uri[] Uris => new[] {new Uri("https://support.vendor.example")};
    }

    public class MissingHotfixesErrorContent : ErrorContent
    {
        public override string Title => fb.t("Update Required",
            "Title text on a 'required Windows updates are missing' error screen.");

        public override string Description => fb.t("VelviVo requires the Windows 7 updates KB2670838 and KB3033929. " +
                                                   "To continue, please install them through Windows Update and then restart VelviVo.",
            "Body text on a 'required Windows updates are missing' error screen.");

        /// <summary>
        /// No links, so Uris is null.
        /// </summary>
        public override Uri[] Uris => null;
    }

    /// <summary>
    /// Error for a drive that can't be used. The space string given to the constructor fills
    /// {required_space} each time Description is read.
    /// </summary>
    public class IneligibleDriveSelectedErrorContent : ErrorContent
    {
        /// <summary>
        /// Text inserted into the description exactly as given; no formatting is applied here.
        /// </summary>
        private readonly string _space;

        public IneligibleDriveSelectedErrorContent(string space)
        {
            _space = space;
        }

        public override string Title => fb.t("Drive Not Eligible",
            "Title text on an error screen shown when the drive chosen for installation can't be used.");

        public override string Description => fb.t("Oculus requires {required_space} on an internal NTFS drive to set up. The drive you selected " +
                                                   "isn’t eligible. To continue, please choose a different drive, or visit Oculus Support to [learn more](0).",
            "Body text on an error screen shown when the drive chosen for installation can't be used. " +
            "{required_space} is a substitution token and will be replaced by a filesize. " +
            "Text between brackets will be linkified to an Oculus Support page. " +
            "(Tokens of the form [text](number) need to be translated, where 'text' can be replaced by localised text, " +
            "and the brackets and parenthesised number must remain adjacent and unchanged.)",
            new Dictionary<string, string>
            {
                { "required_space", _space }
            });

        public override Uri[] Uris => new[] {new Uri("http://short.vendor.example/61321")};
    }
}
