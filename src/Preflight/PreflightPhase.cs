using System.Threading;
using Daybreak.Core;

namespace Dawn.Preflight {
    /// <summary>
    /// A class that contains all the checks for the Preflight phase, which is the first phase in which the installer operates.
    /// </summary>
    public class PreflightPhase {
        /// <summary>
        /// Run the checks for the Preflight phase in a certain order.
        /// </summary>
        /// <param name="session">DawnSession the checks run against.</param>
        /// <param name="token">A cancellation token permitting the stopping of the installation stage.</param>
        /// <returns>The first check that failed. Returns null if no errors occurred.</returns>
        public static PreflightCheck RunChecks(DawnSession session, CancellationToken token, bool knownLocation = false) {
            var checks = new PreflightCheck[] {
                new ConfigInitialisedCheck(session),
                new ConfigGestaltCheck(session),
                new CpuArchitectureCheck(),
                new OsVersionCheck(),
                new HotfixCheck(session),
                new InstallLocationCheck(session),
                new RuntimeInstalledCheck(),
                new RebootScheduledCheck()
            };

            Lumberjack.Log(Lumberjack.Severity.Debug, "Starting preflight checks.");
            foreach (var check in checks) {
                token.ThrowIfCancellationRequested();

                if (!check.RunCheck()) {
                    Lumberjack.Log(Lumberjack.Severity.Error, "Aborting installation due to failed preflight check.");

                    return check;
                }
            }
            Lumberjack.Log(Lumberjack.Severity.Debug, "All preflight checks passed.");

            return null;
        }
    }

}
