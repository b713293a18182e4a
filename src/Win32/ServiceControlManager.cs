/*
 * Creates and deletes Windows services through the Service Control Manager. Creation opens the
 * manager with full access, creates a service whose command line is the quoted binary path, and
 * then applies optional description, delayed auto-start and restart-on-failure settings through
 * ChangeServiceConfig2. Each handle is closed in a finally block, inner before outer. A failure to
 * open the manager or create the service is logged with the Win32 error and returns false. A
 * failing optional setting only turns the result false and leaves the created service in place.
 * Deletion treats a service that doesn't exist as already deleted.
 */
using System;
using System.Runtime.InteropServices;

namespace Dawn.Win32
{
    public static class ServiceControlManager
    {
        private const int SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const int SERVICE_ALL_ACCESS = 0xF01FF;
        private const int DELETE = 0x10000;
        private const int SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const int SERVICE_INTERACTIVE_PROCESS = 0x100;
        private const int SERVICE_AUTO_START = 2;
        private const int SERVICE_DEMAND_START = 3;
        private const int SERVICE_ERROR_NORMAL = 1;
        private const int SERVICE_CONFIG_DESCRIPTION = 1;
        private const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;
        private const int SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;
        private const int SC_ACTION_RESTART = 1;
        private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;

        /// <summary>
        /// Mirrors SERVICE_DESCRIPTION: a single pointer to a Unicode string, marshalled from the
        /// managed string for the duration of the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceDescription
        {
            public string Description;
        }

        /// <summary>
        /// Mirrors SERVICE_FAILURE_ACTIONS in field order. Actions points at ActionCount SC_ACTION
        /// entries, each a type followed by a delay in milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceFailureActions
        {
            public int ResetPeriod;
            public string RebootMessage;
            public string Command;
            public int ActionCount;
            public IntPtr Actions;
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, int access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, int access,
            int serviceType, int startType, int errorControl, string binaryPath, string loadOrderGroup, IntPtr tagId,
            string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, int access);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// These three overloads share one entry point, one per info structure, and the infoLevel
        /// passed must match the structure given.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref ServiceDescription info);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref int info);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr service, int infoLevel, ref ServiceFailureActions info);

        // A demand-start service running as LocalSystem.
        public static bool CreateService(string serviceName, string displayName, string binaryPath)
        {
            // The long overload takes binaryPath before displayName, so the arguments are
            // reordered here.
            return CreateService(serviceName, binaryPath, false, false, false, false, displayName, null);
        }

        public static bool CreateService(string serviceName, string binaryPath, bool autoStart, bool delayedAutoStart,
            bool interactive, bool restartOnFailure, string displayName, string description)
        {
            // Full manager access is needed to create services, so this needs an elevated process.
            var scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManager == IntPtr.Zero)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"OpenSCManager failed: {Marshal.GetLastWin32Error()}");
                return false;
            }

            try
            {
                // The path is quoted so that a path with spaces, such as one under Program Files,
                // isn't split at the first space. A null start name runs the service as
                // LocalSystem, and null dependencies mean it has none.
                var service = CreateService(scManager, serviceName, displayName, SERVICE_ALL_ACCESS,
                    SERVICE_WIN32_OWN_PROCESS | (interactive ? SERVICE_INTERACTIVE_PROCESS : 0),
                    autoStart ? SERVICE_AUTO_START : SERVICE_DEMAND_START, SERVICE_ERROR_NORMAL,
                    $"\"{binaryPath}\"", null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error, $"CreateService({serviceName}) failed: {Marshal.GetLastWin32Error()}");
                    return false;
                }

                try
                {
                    var success = true;
                    // With &=, the later settings are still applied after one fails, and the
                    // result is true only if every requested change succeeded.
                    if (description != null)
                    {
                        var info = new ServiceDescription { Description = description };
                        success &= ChangeServiceConfig2(service, SERVICE_CONFIG_DESCRIPTION, ref info);
                    }

                    if (delayedAutoStart)
                    {
                        // SERVICE_DELAYED_AUTO_START_INFO holds a single BOOL, so an int set to 1
                        // is passed as TRUE. The setting only matters for an auto-start service.
                        var delayed = 1;
                        success &= ChangeServiceConfig2(service, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref delayed);
                    }

                    if (restartOnFailure)
                    {
                        // Restart after a minute on each failure; the failure count resets after a day.
                        int[] actions = { SC_ACTION_RESTART, 60000, SC_ACTION_RESTART, 60000, SC_ACTION_RESTART, 60000 };
                        // Pinning keeps the array at a fixed address while native code reads it
                        // through Actions. The handle is freed once ChangeServiceConfig2 returns.
                        var pinned = GCHandle.Alloc(actions, GCHandleType.Pinned);
                        try
                        {
                            // ResetPeriod is in seconds, and 86400 is 24 hours. ActionCount 3
                            // matches the three type/delay pairs in the array.
                            var info = new ServiceFailureActions { ResetPeriod = 86400, ActionCount = 3, Actions = pinned.AddrOfPinnedObject() };
                            success &= ChangeServiceConfig2(service, SERVICE_CONFIG_FAILURE_ACTIONS, ref info);
                        }
                        finally
                        {
                            pinned.Free();
                        }
                    }

                    return success;
                }
                finally
                {
                    // The service handle is closed before the manager handle, which is closed in
                    // the outer finally.
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }

        public static bool DeleteService(string serviceName)
        {
            var scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManager == IntPtr.Zero)
            {
                // Unlike in creation, this failure isn't logged.
                return false;
            }

            try
            {
                // Only DELETE access is requested, since DeleteService needs no more.
                var service = OpenService(scManager, serviceName, DELETE);
                if (service == IntPtr.Zero)
                {
                    // Error 1060 means the service doesn't exist, which counts as success, so
                    // uninstalling twice or before any install works. Any other open failure
                    // returns false.
                    return Marshal.GetLastWin32Error() == ERROR_SERVICE_DOES_NOT_EXIST;
                }

                try
                {
                    // DeleteService marks the service for deletion; the SCM removes it once it has
                    // stopped and all handles to it are closed.
                    return DeleteService(service);
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }
    }
}
