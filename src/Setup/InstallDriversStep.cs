/*
 * Installs and uninstalls the drivers by running the drivers package's oculus-driver.exe
 * unattended. Install passes the driver version from that package's manifest when it has one.
 */
using System;
using Daybreak.Core;
using Dawn.Models;

namespace Dawn.Setup
{
    public class InstallDriversStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallDriversStep(DawnSession session)
        {
            _session = session;
        }

        protected override bool InstallImpl()
        {
            string driverVersionArg;

            try
            {
                var manifest = new Manifest(_session, "oculus-drivers");
                var version = manifest.Version;
                // The leading space is needed because this is appended straight after "--mode
                // unattended"; version 1.2 gives "--mode unattended --ODIVersion 1.2".
                driverVersionArg = (!string.IsNullOrWhiteSpace(version)) ? $" --ODIVersion {version}" : "";
            }
            catch (Exception e)
            {
                // A failure to read the manifest only drops the version argument; the driver
                // install is still attempted.
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception reading driver version from manifest.{Environment.NewLine}{e}");
                driverVersionArg = "";
            }

            // The step's result is whatever Mixins.ExecuteProcessMixin reports for the run.
            return Mixins.ExecuteProcessMixin(_session.GetSupportPath("oculus-drivers", "oculus-driver.exe"), $"--mode unattended{driverVersionArg}");
        }

        protected override bool UninstallImpl()
        {
            return Mixins.ExecuteProcessMixin(_session.GetSupportPath("oculus-drivers", "oculus-driver.exe"), "--mode unattended --installType uninstall");
        }
    }
}
