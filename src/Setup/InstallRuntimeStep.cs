/*
 * Registers, starts and grants permissions on the runtime Windows service, and undoes this by
 * stopping and deleting it and switching DirectDisplayConfig off. Install stops at the first
 * failing stage. Uninstall runs every stage regardless, so a rollback after a partial install
 * still clears whatever was created.
 */
using System;
using System.Security.AccessControl;
using System.ServiceProcess;
using Daybreak.Core;
using Dawn.Win32;

namespace Dawn.Setup
{
    public class InstallRuntimeStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallRuntimeStep(DawnSession session)
        {
            _session = session;
        }

        protected override bool InstallImpl()
        {
            // The && chain means a create failure skips start and the ACL grant, and a start
            // failure skips the ACL grant.
            return CreateService(_session)
                   && StartService()
                   && GrantAcls();
        }

        protected override bool UninstallImpl()
        {
            bool ret = true;
            // Non-short-circuit &= so delete and the display reset run even if stopping fails.
            ret &= StopService();
            ret &= DeleteService();
            ret &= Mixins.ExecuteProcessMixin(_session.GetSupportPath("oculus-runtime", "DirectDisplayConfig.exe"), "off");
            return ret;
        }

        private static bool StartService()
        {
            Lumberjack.Log(Lumberjack.Severity.Debug, "Attempting to start the Runtime service.");

            try
            {
                using (var service = new ServiceController { ServiceName = "SELDEREXService" })
                {
                    service.Start();
                    // WaitForStatus throws a timeout exception if the service is not running
                    // within 30 seconds; the catch below turns that into false.
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Done.  Runtime state: {service.Status}.");
                }
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception starting the Runtime service:{Environment.NewLine}{e}");
                return false;
            }

            return true;
        }

        private static bool StopService()
        {
            Lumberjack.Log(Lumberjack.Severity.Debug, "Attempting to stop the Runtime service.");

            try
            {
                using (var service = new ServiceController { ServiceName = "SELDEREXService" })
                {
                    // A StopPending service counts as stopped without waiting for it to finish.
                    if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Runtime is already {service.Status}.");
                        return true;
                    }

                    service.Stop();
                    // No timeout is given, so this waits until the service reports Stopped.
                    service.WaitForStatus(ServiceControllerStatus.Stopped);
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Done.  Runtime state: {service.Status}.");
                }
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception stopping the Runtime service:{Environment.NewLine}{e}");
                return false;
            }

            return true;
        }

        private static bool CreateService(DawnSession session)
        {
            var launcherExePath = session.GetSupportPath("oculus-runtime", "SELDEREXServiceLauncher.exe");
            // The service name, launcher path and display strings come from here; the four boolean
            // flags are passed to ServiceControlManager.CreateService unchanged.
            return ServiceControlManager.CreateService(
                "SELDEREXService",
                launcherExePath,
                true, false, false, true,
                "Oculus VR Runtime Service",
                "The Oculus Runtime Service powers your headset. Disabling this service will prevent Oculus from running on your computer.");
        }

        private static bool DeleteService()
        {
            return ServiceControlManager.DeleteService("SELDEREXService");
        }

        private static bool GrantAcls()
        {
            var sid = Constants.GetServiceSid();
            // Without the service SID no rule can be built, so the grant fails.
            if (sid == null)
            {
                return false;
            }

            try
            {
                // Query, enumerate-dependents, start, stop and interrogate rights only; no rights
                // to change or delete the service are included.
                var accessRights =
                    WindowsServiceSecurity.ServiceAccessRights.SERVICE_QUERY_CONFIG |
                    WindowsServiceSecurity.ServiceAccessRights.SERVICE_QUERY_STATUS |
                    WindowsServiceSecurity.ServiceAccessRights.SERVICE_ENUMERATE_DEPENDENTS |
                    WindowsServiceSecurity.ServiceAccessRights.SERVICE_START |
                    WindowsServiceSecurity.ServiceAccessRights.SERVICE_STOP |
                    WindowsServiceSecurity.ServiceAccessRights.SERVICE_INTERROGATE;
                var accessRule = new WindowsServiceSecurity.ServiceAccessRule(sid, accessRights, AccessControlType.Allow);
                var serviceSecurity = new WindowsServiceSecurity("SELDEREXService");
                serviceSecurity.AddAccessRule(accessRule);
                // Persist is what writes the added rule to the service.
                serviceSecurity.Persist();
            }
            catch (Exception)
            {
                // Exceptions fail the grant without being logged.
                return false;
            }

            return true;
        }
    }
}
