/*
 * Runs each configured redistributable installer, treating some extra exit codes as success. It
 * then records the comma-joined redistributable ids in the 32-bit machine registry view.
 */
using System.Collections.Generic;
using System.Linq;
using Daybreak.Core;
using Dawn.Models;
using Microsoft.Win32;

namespace Dawn.Setup
{
    public class InstallRedistributablesStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallRedistributablesStep(DawnSession session)
        {
            _session = session;
        }

        protected override bool InstallImpl()
        {
            // Extra exit codes passed to the process helper to be accepted as success.
            var successCodes = new List<int>
            {
                3010,
                1641,
                1638
            };
            foreach (var redist in _session.Config.Redistributables.Values)
            {
                Lumberjack.Log(Lumberjack.Severity.Debug, $"Installing '{redist.DisplayName}' redistributable.");
                // The first installer that fails ends the step and the registry is not written.
                if (!Mixins.ExecuteProcessMixin(_session.GetDownloadLocation(redist), redist.Arguments, successCodes))
                {
                    return false;
                }
            }

            // For example, ids "a" and "b" are stored as "a,b".
            var redistIds = string.Join(",", _session.Config.Redistributables.Values.Select(redist => redist.Id));
            using (var basekey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var configKey = basekey.CreateSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus\Config"))
            {
                // CreateSubKey opens the key if it exists, and creates it otherwise.
                if (configKey == null)
                {
                    return false;
                }

                configKey.SetValue("InstalledRedistributables", redistIds);
            }

            return true;
        }

        protected override bool UninstallImpl()
        {
            // Neither the redistributables nor the registry value are removed.
            return true;
        }
    }
}
