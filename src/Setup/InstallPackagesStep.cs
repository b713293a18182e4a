/*
 * Installs every configured package except the librarian by handing each package file and its
 * signature to the librarian executable. The librarian itself is set up by an earlier step in
 * InstallPhase. The first non-zero exit stops the step, and a code listed as a possible antivirus
 * failure also flags the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Dawn.Models;

namespace Dawn.Setup
{
    public class InstallPackagesStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallPackagesStep(DawnSession session)
        {
            _session = session;
        }

        protected override bool InstallImpl()
        {
            // Exit codes that mark a failure as likely caused by antivirus; only 7 is listed.
            var failureCodesPossibleAntiVirus = new List<int>
            {
                7
            };

            var packages = _session.Config.Packages
                .Where(pair => pair.Key != "oculus-librarian")
                .Select(pair => pair.Value)
                .ToList();
            var librarianPath = _session.GetSupportPath("oculus-librarian", "SELDEREXLibrarian.exe");
            foreach (var pkg in packages)
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Installing {pkg.CanonicalName}.");

                var signaturePath = _session.GetDownloadLocation(pkg) + ".sig";
                // The signature from the config is written as text beside the package file, with
                // ".sig" appended, because the librarian takes it as a file path.
                File.WriteAllText(signaturePath, pkg.Signature);

                // Both paths are quoted so paths containing spaces stay single arguments.
                var arguments = "install-package \"" + _session.GetDownloadLocation(pkg) + "\" \"" + signaturePath + "\"";
                
                // The exit code is nullable; a null code is logged as an error and fails the step
                // without setting the antivirus flag.
                var exitCode = Mixins.ExecuteProcessMixinRet(librarianPath, arguments);

                Lumberjack.Log((exitCode == 0) ? Lumberjack.Severity.Debug : Lumberjack.Severity.Error, $"Librarian exited code {exitCode}");
                if (exitCode != 0)
                {
                    if (exitCode != null && failureCodesPossibleAntiVirus.Contains((int) exitCode))
                    {
                        Lumberjack.Log(Lumberjack.Severity.Error, "Installation likely failed due to antivirus software");
                        // Only this flag records the cause; the step still returns false like any
                        // other failure.
                        _session.AntiVirusFailureDetected = true;
                    }

                    return false;
                }
            }

            return true;
        }

        protected override bool UninstallImpl()
        {
            // Nothing is undone here, so packages installed before a failure stay in place during
            // rollback.
            return true;
        }
    }
}
