/*
 * Defines the fixed order of setup steps, and runs them forward for install or backward for
 * uninstall. When an install step fails or cancellation is seen, every step from that one back to
 * the first is uninstalled in reverse order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Daybreak.Core;
using Dawn.Gooey;

namespace Dawn.Setup
{
    /// <summary>
    /// Provides the ordered steps required for installation.
    /// </summary>
    public class InstallPhase
    {
        /// <summary>
        /// A new list of new step objects is built on each call, so install and uninstall never
        /// share step state.
        /// </summary>
        private static LinkedList<SetupStep> SetupSteps(DawnSession session)
        {
            return new LinkedList<SetupStep>(new SetupStep[]
            {
                new InstallRedistributablesStep(session),
                new InstallLibrarianStep(session),
                new SetEnvironmentVariablesStep(session),
                new InstallPackagesStep(session),
                new InstallFirewallRulesStep(session),
                new InstallDriversStep(session),
                new InstallRuntimeStep(session),
                new InstallUninstallerStep(session),
                new InstallShortcutsStep(session)
            });
        }

        /// <summary>Runs the installation.</summary>
        /// <returns>The setup step that failed, if any.</returns>
        public static SetupStep RunInstall(DawnSession session, CancellationToken token)
        {
            var node = SetupSteps(session).First;
            while (node != null)
            {
                // Install runs before the token is checked, so a cancelled run has already
                // executed this step, and the rollback below includes it.
                if (!node.Value.Install() || token.IsCancellationRequested)
                {
                    if (session.Flags.DiagnosticMode)
                    {
                        MessageBox.Show("Diagnostic mode specified.  Click OK to roll back installation.");
                    }
                    Lumberjack.Log(Lumberjack.Severity.Warning, "Rolling back installation.");
                    UninstallFromPoint(node);
                    // A cancelled run throws OperationCanceledException after rolling back, so the
                    // failed step is returned only for real failures.
                    token.ThrowIfCancellationRequested();
                    return node.Value;
                }
                node = node.Next;
            }

            Lumberjack.Log(Lumberjack.Severity.Debug, "Installation succeeded.");
            // Null means every step installed.
            return null;
        }

        /// <summary>Runs the uninstallation.</summary>
        /// <returns>Success/failure.</returns>
        public static bool RunUninstall(DawnSession session, CancellationToken token)
        {
            // Starts from the last step, so teardown is the exact reverse of the install order;
            // cancellation is only checked after all steps have run.
            var ret = UninstallFromPoint(SetupSteps(session).Last);
            token.ThrowIfCancellationRequested();
            return ret;
        }

        private static bool UninstallFromPoint(LinkedListNode<SetupStep> node)
        {
            bool ret = true;
            while (node != null)
            {
                // Uninstall is called before the result is combined, so every earlier step still
                // runs after one fails, and the method returns false if any step failed.
                var res = node.Value.Uninstall();
                ret = ret && res;
                node = node.Previous;
            }
            return ret;
        }
    }
}
