/*
 * Runs the setup program from launch to exit code. ActualMain takes a single-instance mutex,
 * parses flags and picks an Action from the installed gestalt number, then Engage runs the WPF
 * application around one window. On startup, Start hands the action to an async flow that shows
 * panels in turn, waits for the user, and runs preflight, uninstall, download and install work
 * through SetupExecutor under one shared cancellation token. _setupCompleted decides whether
 * closing the window asks for confirmation, and a confirmed quit cancels that token. After the
 * window closes, Engage waits for pending tasks, tears down the session and turns _setupSucceeded
 * into 0 or 1.
 */
using Daybreak.Core;
using Dawn.Gooey;
using Dawn.Models;
using Dawn.Preflight;
using Dawn.Setup;
using Dawn.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Dawn
{
    public class DawnController
    {
        /// <summary>
        /// Outcome chosen by DetermineSetupAction and dispatched by Start; the first four members
        /// run a setup flow, while the rest only show an error panel and end the run as a failure.
        /// </summary>
        public enum Action
        {
            Install,
            Uninstall,
            Repair,
            Upgrade,

            // Nothing to actually do
            FailOutdated,
            FailNothingToUninstall,

            SomethingWentHorriblyWrong
        }

        /// <summary>
        /// Fixed at construction; a flow that switches to another action records the new one on
        /// _session.Action instead.
        /// </summary>
        private readonly Action _action;
        private readonly Flags _flags;
        private readonly DawnSession _session;

        private readonly Application _app;
        private readonly DawnWindow _window;

        /// <summary>
        /// One source whose token is passed to every SetupExecutor call in the flows;
        /// OnWindowClosing cancels it when the user confirms quitting.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Named system-wide mutex that keeps a single setup instance running; it is created with a
        /// request for initial ownership when the type is first used, and ActualMain then tests it
        /// without blocking.
        /// </summary>
        private static readonly Mutex LaunchMutex = new Mutex(true, "bf3d508c-a364-493f-b5ca-2803d1b15cd5");

        private Downloader _downloader;

        /// <summary>
        /// Becomes the exit code in Engage and is passed to session teardown; it is assigned only
        /// through CompleteSetup.
        /// </summary>
        private bool _setupSucceeded;
        /// <summary>
        /// Once true, OnWindowClosing lets the window close without asking; set by CompleteSetup,
        /// by failure branches that show an error before closing, and by a confirmed quit.
        /// </summary>
        private bool _setupCompleted;

        /// <summary>
        /// Maps the installed gestalt number and uninstall mode to an action: nothing installed
        /// gives Install, or FailNothingToUninstall in uninstall mode; 0 gives Upgrade or
        /// Uninstall; 1 gives Repair or Uninstall; 2 gives FailOutdated in either mode.
        /// </summary>
        private static Action DetermineSetupAction(Flags flags)
        {
            uint? gestaltNumber = Constants.GetInstalledGestalt();

            // A lifted comparison against null is false, so a missing installation passes this
            // check and reaches the mode-specific branches.
            if (gestaltNumber > 1u)
                return Action.FailOutdated;

            if (flags.UninstallMode)
            {
                if (gestaltNumber == null)
                    return Action.FailNothingToUninstall;

                if (gestaltNumber <= 1u)
                    return Action.Uninstall;
            }
            else
            {
                if (gestaltNumber == null)
                    return Action.Install;

                if (gestaltNumber < 1u)
                    return Action.Upgrade;

                if (gestaltNumber == 1u)
                    return Action.Repair;                
            }

            return Action.SomethingWentHorriblyWrong;
        }

        public static int ActualMain(string[] args)
        {
            // Logging starts first so the mutex check, flag validation and everything after it can
            // be logged.
            Lumberjack.Initialise(Logging.CreateLogFile);
            // Forwards each logged message of Debug severity or above to analytics as well.
            Lumberjack.WroteMessage += (s, a) =>
            {
                if (a.Severity >= Lumberjack.Severity.Debug)
                    Analytics.LogMessage(a.Message, a.Severity);
            };

            ExceptionHandler.Initialise();
            CertificatePinner.Initialise();

            // A zero timeout tests the mutex without waiting; if another process holds it, this
            // one broadcasts a show message and exits with 1.
            if (LaunchMutex.WaitOne(0, true))
            {
                Flags flags = new Flags(args);

                // The two modes can't be combined; the run ends with exit code 1 before
                // localisation, the controller or any window is created.
                if (flags.UnattendedMode && flags.DiagnosticMode)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, "/unattended and /diagnostic are mutually exclusive; aborting.");
                    return 1;
                }

                Localisation.Initialise(flags);

                // The action is fixed here, before the controller and its session are built with
                // it.
                Action action = DetermineSetupAction(flags);
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Setup action:  {action}.");

                DawnController controller = new DawnController(flags, action);
                int exitCode = controller.Engage();

                Lumberjack.Log(Lumberjack.Severity.Debug, $"Exiting with code {exitCode}.");
                return exitCode;
            }

            Lumberjack.Log(Lumberjack.Severity.Debug, "Unable to acquire mutex.");
            WinMessages.BroadcastShowMessage();
            return 1;
        }

        /// <summary>
        /// Builds the session, analytics and window but shows nothing; Engage must be called
        /// afterwards to run the application.
        /// </summary>
        public DawnController(Flags flags, Action action)
        {
            _action = action;
            _flags = flags;
            _setupSucceeded = false;
            _setupCompleted = false;
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;
            _session = new DawnSession(flags, action);

            Analytics.Initialise(flags);

            _window = new DawnWindow() { Title = OrphanStrings.WindowTitle };
            // Hooked at construction so every close request, including the window's own close
            // button, passes through the confirmation check.
            _window.Closing += OnWindowClosing;
            _app = new Application();
        }

        /// <summary>
        /// Records the panel currently on screen as an analytics step, then marks setup finished so
        /// later close requests skip the confirmation prompt.
        /// </summary>
        private void CompleteSetup(bool success)
        {
            if (_window.MainPanel.Content != null)
                Analytics.LogWaterfallStep(_window.MainPanel.Content);

            _setupCompleted = true;
            _setupSucceeded = success;
        }

        /// <summary>
        /// Handles a close request while setup is still running: it vetoes the close, asks the
        /// user, and on Yes cancels all work, waits for it with a clean-up status on screen, and
        /// shuts the application down.
        /// </summary>
        private async void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_setupCompleted)
                return;

            // Vetoed up front because the Closing event reads Cancel as soon as this async void
            // handler first returns, which happens at its first await.
            e.Cancel = true;

            var result = MessageBox.Show(_window,
                OrphanStrings.ExitConfirmationAlertBoxText,
                OrphanStrings.ExitConfirmationAlertBoxTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Asterisk);

            if (result != MessageBoxResult.Yes)
                return;

            // From here on further close requests are not vetoed, and flows that see the cancelled
            // token return without showing more panels.
            _setupCompleted = true;

            // Signals the shared token so running SetupExecutor work and the downloader are asked
            // to stop.
            _cancellationTokenSource.Cancel();

            _window.MainPanel.Content = null;
            _window.MainPanel.IsSpinnerVisible = true;
            _window.MainPanel.StatusText = OrphanStrings.StatusTexts.CleaningUp;

            Analytics.LogWaterfallStep(AnalyticsConstants.Step.Cancel, "continue");


            // Waits for the setup work and analytics to finish before shutting down; a cancelled
            // task surfaces as OperationCanceledException, which is expected here and ignored.
            try
            {
                await SetupExecutor.Completion();
                await Analytics.Completion();
            }
            catch (OperationCanceledException)
            {

            }

            _window.MainPanel.IsSpinnerVisible = false;
            _window.MainPanel.StatusText = null;
            _window.MainPanel.CloseTeaserVideo();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Main entry point.
        /// </summary>
        public int Engage()
        {
            // Start runs on Startup, before the window has loaded, which is why the flows set
            // their first panel from Loaded handlers.
            _app.Startup += (s, a) => {
                Start();
            };
            // Blocks until the application shuts down, either because a flow closed the window or
            // OnWindowClosing called Shutdown.
            _app.Run(_window);
            try
            {
                // Work can still be running after the window closes, so it is waited on
                // synchronously here before the session is torn down.
                SetupExecutor.Completion().Wait();
                Analytics.Completion().Wait();
            }
            catch (AggregateException ae)
            {
                // Every inner exception is marked handled, so nothing is rethrown; only those
                // other than TaskCanceledException are logged as errors.
                ae.Handle(e => {
                    if (!(e is TaskCanceledException))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, $"Uncaught setup task exception!{Environment.NewLine}{e}");
                    }

                    return true;
                });
            }

            _session.Teardown(_setupSucceeded);

            // 0 only when a flow completed with success; failures, aborts and a confirmed quit all
            // give 1.
            return !_setupSucceeded ? 1 : 0;
        }

        /// <summary>
        /// Launch Oculus Home.
        /// </summary>
        private void LaunchSkyline()
        {
            // Launch under the user's context in order to drop out of the potentially privileged setup process.
            Shlobj.ShellExecuteDeprivileged(_session.GetSupportPath("oculus-client", "OculusClient.exe"), "", "", "");

            // Ensure the user sees Home start before we close the window.
            if (_flags.UnattendedMode)
                Task.Delay(2000).Wait();
        }

        /// <summary>
        /// Closes the main window, or deals with the window not being loaded yet when operating in unattended mode.
        /// </summary>
        private void CloseWindow()
        {
            // In unattended mode the flows don't wait for input, so they can reach this before the
            // window has loaded; closing is then deferred to the Loaded event.
            if (_flags.UnattendedMode && !_window.IsLoaded)
                _window.Loaded += (s, a) => _window.Close();
            else
                _window.Close();
        }

        /// <summary>
        /// Gets the error panel to show for installation failures.
        /// </summary>
        private ErrorPanel GetErrorPanel()
        {
            // Chooses between the two failure contents by the session's AntiVirusFailureDetected
            // flag.
            return _session.AntiVirusFailureDetected ? new InstallFailedAVErrorContent().GetPanel() : new InstallFailedErrorContent().GetPanel();
        }

        /// <summary>
        /// Displays a panel requesting user interaction to continue.
        /// </summary>
        private Task WaitForUserInteraction(ContentPanel panel)
        {
            // Unattended runs get an already completed task, so awaiting it continues at once
            // without any input.
            if (_flags.UnattendedMode)
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Unattended mode -- not waiting for user interaction on {panel.GetType()}.");
                return Task.FromResult<object>(null);
            }

            TaskCompletionSource<object> panelContinue = new TaskCompletionSource<object>();
            // TrySetResult ignores any Continue raised after the first, which SetResult would
            // reject with an exception.
            panel.Continue += (s, a) => panelContinue.TrySetResult(null);

            return panelContinue.Task;
        }

        /// <summary>
        /// Like WaitForUserInteraction but yields the chosen option as an int; unattended runs
        /// return the panel's DefaultChoice immediately.
        /// </summary>
        private Task<int> WaitForUserChoice(ChoiceContentPanel panel)
        {
            if (_flags.UnattendedMode)
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Unattended mode -- not waiting for user interaction on {panel.GetType()}.");
                return Task.FromResult(panel.DefaultChoice);
            }

            TaskCompletionSource<int> panelContinue = new TaskCompletionSource<int>();
            panel.Choice += (s, a) => panelContinue.TrySetResult(a.Choice);

            return panelContinue.Task;
        }

        /// <summary>
        /// Starts the actual process of what we're doing.
        /// </summary>
        public void Start()
        {
            // Called once from the application's Startup event; each case starts an async void
            // flow that returns to the caller at its first await, so Start itself finishes
            // quickly.
            switch (_action)
            {
                case Action.Install:
                    StartInstall();
                    break;

                case Action.Uninstall:
                    StartUninstall();
                    break;

                case Action.Repair:
                    StartRepair();
                    break;

                case Action.Upgrade:
                    StartUpgrade(true);
                    break;

                case Action.FailOutdated:
                    StartAbort(new OutdatedInstallerErrorContent().GetPanel());
                    break;

                case Action.FailNothingToUninstall:
                    StartAbort(new AlreadyUninstalledErrorContent().GetPanel());
                    break;

                case Action.SomethingWentHorriblyWrong:
                    StartAbort(new UnknownErrorContent().GetPanel());
                    break;
            }
        }

        /// <summary>
        /// Offers the already-installed choices. Launch counts as a successful setup; Uninstall and
        /// Repair switch the session's action and hand over to the matching flow; Cancel only
        /// closes, which goes through the exit confirmation because setup isn't marked complete.
        /// </summary>
        public async void StartRepair()
        {
            try
            {
                AlreadyInstalledContentPanel choicePanel = new AlreadyInstalledContentPanel();
                _window.Loaded += (sender, eventArgs) => _window.MainPanel.Content = choicePanel;
                int choice = await WaitForUserChoice(choicePanel);

                switch ((AlreadyInstalledContentPanel.AlreadyInstalledChoices)choice)
                {
                    case AlreadyInstalledContentPanel.AlreadyInstalledChoices.Cancel:
                        CloseWindow();
                        break;

                    case AlreadyInstalledContentPanel.AlreadyInstalledChoices.Launch:
                        CompleteSetup(true);
                        LaunchSkyline();
                        CloseWindow();
                        break;

                    case AlreadyInstalledContentPanel.AlreadyInstalledChoices.Uninstall:
                        _session.Action = Action.Uninstall;
                        // The choice was made in a loaded window, so the uninstall confirmation
                        // panel is set directly rather than from a Loaded handler.
                        StartUninstall(windowAlreadyLoaded: true);
                        break;

                    case AlreadyInstalledContentPanel.AlreadyInstalledChoices.Repair:
                        _session.Action = Action.Repair;
                        StartUpgrade(false);
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when an awaited step is cancelled; as an async void method, this catch
                // keeps the exception from being raised on the dispatcher.
                Lumberjack.Log(Lumberjack.Severity.Warning, "Update action cancelled.");
            }
        }

        /// <summary>
        /// Begin the setup sequence for a repair/upgrade.
        /// </summary>
        public async void StartUpgrade(bool isUpgrade)
        {
            // Shared by upgrade and repair, which differ only in the confirmation panel: confirm,
            // check preflight, remove the existing installation, download, install, then show the
            // finish panel and launch. Each failure shows an error panel, waits for the user and
            // closes.
            try
            {
                // Build the preflight tasks...
                var preflightChecksTask = SetupExecutor.Run(() => PreflightPhase.RunChecks(_session, _cancellationToken, true), _cancellationToken);

                // Display the update or repair confirmation page.
                ContentPanel confirmPanel;
                // Preflight already runs in the background while the user reads this page;
                // RunChecks gets true here and false in StartInstall.
                if (isUpgrade)
                {
                    UpdateConfirmContentPanel updateConfirmPanel = new UpdateConfirmContentPanel();
                    updateConfirmPanel.Cancel += (s, a) => CloseWindow();
                    confirmPanel = updateConfirmPanel;
                }
                else
                {
                    RepairConfirmContentPanel repairConfirmPanel = new RepairConfirmContentPanel();
                    repairConfirmPanel.Cancel += (s, a) => CloseWindow();
                    confirmPanel = repairConfirmPanel;
                }

                // Set both now and on Loaded: coming from StartRepair the window is already
                // loaded, while coming from Start only the Loaded handler can supply the panel.
                _window.MainPanel.Content = confirmPanel;
                _window.Loaded += (sender, eventArgs) => _window.MainPanel.Content = confirmPanel;
                await WaitForUserInteraction(confirmPanel);

                _window.MainPanel.Content = null;
                _window.MainPanel.IsSpinnerVisible = true;
                _window.MainPanel.StatusText = OrphanStrings.StatusTexts.VerifyingSystemSetup;

                // Wait on the preflight tasks.
                await preflightChecksTask;

                Analytics.LogWaterfallStep(AnalyticsConstants.Step.InstallVerifyRequirements, "auto");

                _window.MainPanel.IsSpinnerVisible = false;
                _window.MainPanel.StatusText = null;

                // Check for any preflight failures.
                if (preflightChecksTask.Result != null)
                {
                    // A non-null preflight result is a failed check; its ErrorPanel is shown, and
                    // CompleteSetup(false) lets the following close through without a prompt.
                    CompleteSetup(false);
                    var error = preflightChecksTask.Result.ErrorPanel;
                    _window.MainPanel.Content = error;
                    await WaitForUserInteraction(error);

                    CloseWindow();
                    return;
                }

                // Nuke existing installation.
                var uninstallTask = SetupExecutor.Run(() => InstallPhase.RunUninstall(_session, _cancellationToken), _cancellationToken);

                // Display the upgrade now page
                _window.MainPanel.Content = null;
                _window.MainPanel.IsSpinnerVisible = true;
                _window.MainPanel.StatusText = OrphanStrings.StatusTexts.Working;

                await uninstallTask;

                _window.MainPanel.IsSpinnerVisible = false;
                _window.MainPanel.StatusText = null;

                // Don't install over a partly removed installation.
                if (!uninstallTask.Result)
                {
                    // Marked complete without CompleteSetup, so the close skips the prompt while
                    // _setupSucceeded stays false and the exit code is 1.
                    _setupCompleted = true;

                    var failPanel = GetErrorPanel();
                    _window.MainPanel.Content = failPanel;
                    await WaitForUserInteraction(failPanel);

                    CloseWindow();
                    return;
                }

                // Setup downloader
                var installingPanel = new InstallingContentPanel(_session.Config.TotalDownloadSize);
                // The progress panel is built with the config's total download size, and the
                // handler below feeds it downloaded bytes against that total.
                _window.MainPanel.SetBlankUnderlay();
                _window.MainPanel.Content = installingPanel;

                _downloader = new Downloader(_session);
                _downloader.DownloadProgressChanged += (sender, args) =>
                {
                    // Downloader events are marshalled through the application's dispatcher so the
                    // panel is updated on the UI thread.
                    _app.Dispatcher.Invoke(() => installingPanel.BytesDownloaded = args.DownloadedBytes);
                };
                _downloader.DownloadFileCompleted += (sender, args) =>
                {
                    // When a file of type Video finishes downloading, its local download location
                    // is turned into a URI and set as the window's teaser video.
                    if (args.File is Video)
                    {
                        _app.Dispatcher.Invoke(() =>
                        {
                            Uri videoPath = new Uri(_session.GetDownloadLocation(args.File));
                            _window.MainPanel.SetTeaserVideo(videoPath);
                        });
                    }

                };

                // Start downloading.
                var downloadTask = SetupExecutor.Run(() => _downloader.Download(_cancellationToken), _cancellationToken);

                // Wait for the downloader to do its thing.
                await downloadTask;

                // The download can fail due to exceeding the maximum retry count.

                if (!downloadTask.Result)
                {
                    // Marked complete so the closing window doesn't prompt; when the token is
                    // already cancelled, OnWindowClosing is already cleaning up and shutting down,
                    // so this branch only returns.
                    _setupCompleted = true;

                    // Distinguish between whether or not the failure was due to cancellation (which has already been confirmed).
                    if (!_cancellationToken.IsCancellationRequested)
                    {
                        var alertPanel = new DownloadFailedErrorContent().GetPanel();
                        _window.MainPanel.Content = alertPanel;
                        await WaitForUserInteraction(alertPanel);

                        CloseWindow();
                    }
                    return;
                }

                // Tells the progress panel the download phase is over before the install phase
                // starts.
                installingPanel.FinishedDownloading = true;
                Analytics.LogWaterfallStep(AnalyticsConstants.Step.InstallSetup, "auto");

                // Kick off setup phase 2 - install.
                var installTask = SetupExecutor.Run(() => InstallPhase.RunInstall(_session, _cancellationToken), _cancellationToken);

                // Wait for install to finish.
                await installTask;

                // The install can fail for many reasons.
                if (installTask.Result != null)
                {
                    // Any non-null install result is a failure; handled like the uninstall failure
                    // above.
                    _setupCompleted = true;

                    var failPanel = GetErrorPanel();
                    _window.MainPanel.Content = failPanel;
                    await WaitForUserInteraction(failPanel);

                    CloseWindow();
                    return;
                }

                // Display some cheery "finished" content.
                FinishUpdateContentPanel finishPanel = new FinishUpdateContentPanel();
                _window.MainPanel.Content = finishPanel;
                await WaitForUserInteraction(finishPanel);

                // Setup's exhausted, finish up and muck around with the installation.
                CompleteSetup(true);
                // CompleteSetup(true) has already run, so the close below needs no confirmation
                // and the exit code will be 0.
                LaunchSkyline();
                CloseWindow();
            }
            catch (OperationCanceledException)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, "Update action cancelled.");
            }
        }

        /// <summary>
        /// Used for actions with nothing to do: the error panel appears when the window loads, and
        /// after Continue the run ends as a failure without a close prompt.
        /// </summary>
        public async void StartAbort(ErrorPanel errorPanel)
        {
            try
            {
                _window.Loaded += (sender, eventArgs) => _window.MainPanel.Content = errorPanel;
                await WaitForUserInteraction(errorPanel);

                CompleteSetup(false);
                CloseWindow();
            }
            catch (OperationCanceledException)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, "Setup action cancelled.");
            }
        }

        /// <summary>
        /// Confirm, uninstall in the background behind a spinner, then show a finish or error
        /// panel; windowAlreadyLoaded is true when coming from StartRepair, whose window has
        /// already raised Loaded.
        /// </summary>
        public async void StartUninstall(bool windowAlreadyLoaded = false)
        {
            try
            {
                // Uninstallation confirmation page.
                UninstallConfirmContentPanel confirmPanel = new UninstallConfirmContentPanel();
                confirmPanel.Cancel += (s, a) => CloseWindow();

                if (!windowAlreadyLoaded)
                {
                    _window.Loaded += (sender, eventArgs) => _window.MainPanel.Content = confirmPanel;
                }
                else
                {
                    _window.MainPanel.Content = confirmPanel;
                }
                await WaitForUserInteraction(confirmPanel);

                // Drive setup.
                var uninstallTask = SetupExecutor.Run(() => InstallPhase.RunUninstall(_session, _cancellationToken), _cancellationToken);

                _window.MainPanel.Content = null;
                _window.MainPanel.IsSpinnerVisible = true;
                _window.MainPanel.StatusText = OrphanStrings.StatusTexts.Working;

                await uninstallTask;

                _window.MainPanel.IsSpinnerVisible = false;
                _window.MainPanel.StatusText = null;

                // Display completion page, or the failure page.
                ContentPanel finishPanel = uninstallTask.Result ? new UninstallFinishContentPanel() : (ContentPanel)GetErrorPanel();
                _window.MainPanel.Content = finishPanel;
                await WaitForUserInteraction(finishPanel);

                CompleteSetup(uninstallTask.Result);
                CloseWindow();
            }
            catch (OperationCanceledException)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, "Setup action cancelled.");
            }
        }

        /// <summary>
        /// Begin the setup sequence for an installation.
        /// </summary>
        public async void StartInstall()
        {
            // Full install flow: welcome, terms, preflight result, a health and safety countdown,
            // app library choice and confirmation, then download, install, finish and launch.
            try
            {
                // Build the preflight tasks...
                var preflightChecksTask = SetupExecutor.Run(() => PreflightPhase.RunChecks(_session, _cancellationToken, false), _cancellationToken);

                // Display the welcome page.
                WelcomeContentPanel welcomePanel = new WelcomeContentPanel();
                // The welcome panel is the first content, so it can only be set once the window
                // has loaded.
                _window.Loaded += (sender, eventArgs) => _window.MainPanel.Content = welcomePanel;
                await WaitForUserInteraction(welcomePanel);

                // Display the TOS page.
                TermsOfServiceContentPanel tosPanel = new TermsOfServiceContentPanel();
                tosPanel.Cancel += (s, a) => CloseWindow();

                _window.MainPanel.Content = tosPanel;
                await WaitForUserInteraction(tosPanel);

                _window.MainPanel.Content = null;
                _window.MainPanel.IsSpinnerVisible = true;
                _window.MainPanel.StatusText = OrphanStrings.StatusTexts.VerifyingSystemSetup;

                // Wait on the preflight tasks.
                await preflightChecksTask;

                Analytics.LogWaterfallStep(AnalyticsConstants.Step.InstallVerifyRequirements, "auto");

                _window.MainPanel.IsSpinnerVisible = false;
                _window.MainPanel.StatusText = null;

                // Check for any preflight failures.
                if (preflightChecksTask.Result != null)
                {
                    CompleteSetup(false);
                    var error = preflightChecksTask.Result.ErrorPanel;
                    _window.MainPanel.Content = error;
                    await WaitForUserInteraction(error);

                    CloseWindow();
                    return;
                }

                HealthSafetyWarningPanel hswPanel = new HealthSafetyWarningPanel();
                _window.MainPanel.Content = hswPanel;

                // Counts down one second per step before Continue is awaited, e.g. 10 seconds
                // remaining means ten one-second delays; the countdown also runs in unattended
                // mode.
                while (hswPanel.SecondsRemaining > 0)
                {
                    await Task.Delay(1000);
                    hswPanel.SecondsRemaining--;
                }

                await WaitForUserInteraction(hswPanel);

                // Display the App Library select page
                SelectAppLibraryContentPanel selectAppLibraryContentPanel =
                    new SelectAppLibraryContentPanel(_session.AppLibraryPath, InstallLocations.IsPathOnNtfsDrive);
                // The panel is given the session's current library path and
                // InstallLocations.IsPathOnNtfsDrive.
                _window.MainPanel.Content = selectAppLibraryContentPanel;
                await WaitForUserInteraction(selectAppLibraryContentPanel);
                // Stored only after Continue, so the confirmation page and later phases see the
                // chosen library.
                _session.AppLibraryPath = selectAppLibraryContentPanel.SelectedAppLibrary;

                // Display the confirmation page.
                InstallConfirmContentPanel confirmPanel = new InstallConfirmContentPanel(_session.Config.TotalInstallSize, _session.InstallPath);
                _window.MainPanel.Content = confirmPanel;
                await WaitForUserInteraction(confirmPanel);

                // Setup downloader
                var installingPanel = new InstallingContentPanel(_session.Config.TotalDownloadSize);
                _window.MainPanel.SetBlankUnderlay();
                _window.MainPanel.Content = installingPanel;

                _downloader = new Downloader(_session);
                // Same progress and teaser-video wiring as in StartUpgrade, with updates
                // marshalled to the UI thread.
                _downloader.DownloadProgressChanged += (sender, args) =>
                {
                    _app.Dispatcher.Invoke(() => installingPanel.BytesDownloaded = args.DownloadedBytes);
                };
                _downloader.DownloadFileCompleted += (sender, args) =>
                {
                    if (args.File is Video)
                    {
                        _app.Dispatcher.Invoke(() =>
                        {
                            Uri videoPath = new Uri(_session.GetDownloadLocation(args.File));
                            _window.MainPanel.SetTeaserVideo(videoPath);
                        });
                    }

                };

                // Start downloading.
                var downloadTask = SetupExecutor.Run(() => _downloader.Download(_cancellationToken), _cancellationToken);

                // Wait for the downloader to do its thing.
                await downloadTask;

                // The download can fail due to exceeding the maximum retry count.

                if (!downloadTask.Result)
                {
                    // Same handling as in StartUpgrade: no prompt on close, and no extra panel if
                    // the user has already confirmed quitting.
                    _setupCompleted = true;

                    // Distinguish between whether or not the failure was due to cancellation (which has already been confirmed).
                    if (!_cancellationToken.IsCancellationRequested)
                    {
                        var alertPanel = new DownloadFailedErrorContent().GetPanel();
                        _window.MainPanel.Content = alertPanel;
                        await WaitForUserInteraction(alertPanel);

                        CloseWindow();
                    }
                    return;
                }

                installingPanel.FinishedDownloading = true;
                Analytics.LogWaterfallStep(AnalyticsConstants.Step.InstallSetup, "auto");

                // Kick off setup phase 2 - install.
                var installTask = SetupExecutor.Run(() => InstallPhase.RunInstall(_session, _cancellationToken), _cancellationToken);

                // Wait for install to finish.
                await installTask;

                // The install can fail for many reasons.
                if (installTask.Result != null)
                {
                    // A non-null install result is a failure; setup is marked complete so the
                    // close below skips the prompt.
                    _setupCompleted = true;

                    var failPanel = GetErrorPanel();
                    _window.MainPanel.Content = failPanel;
                    await WaitForUserInteraction(failPanel);

                    CloseWindow();
                    return;
                }

                // Display some cheery "finished" content.
                FinishContentPanel finishPanel = new FinishContentPanel();
                _window.MainPanel.Content = finishPanel;
                await WaitForUserInteraction(finishPanel);

                // Setup's exhausted, finish up and muck around with the installation.
                CompleteSetup(true);
                LaunchSkyline();
                CloseWindow();
            }
            catch (OperationCanceledException)
            {
                // Reached when an awaited step is cancelled after the user confirms quitting; this
                // catch keeps the exception inside the async void method.
                Lumberjack.Log(Lumberjack.Severity.Warning, "Setup action cancelled.");
            }
        }
    }
}
