/*
 * Sets up and removes the library service, its install folders, its unpacked package and its
 * registry keys as one setup step. Install is a short-circuit chain: register the service, reset
 * the folders with fresh ACLs, extract the icon, unpack the package, then write the registry; the
 * first false stops the chain and exceptions propagate. Uninstall removes registry keys, folders
 * and the service independently, logging and absorbing each exception so later stages still run,
 * and reports whether all succeeded. Paths and options come from the shared session, whose
 * CleanInstall flag decides whether the whole install path or only the support path is wiped.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.AccessControl;
using System.Security.Principal;
using Dawn.Gooey;
using Dawn.Win32;
using Microsoft.Win32;

namespace Dawn.Setup
{
    public class InstallLibrarianStep : SetupStep
    {
        private readonly DawnSession _session;

        public InstallLibrarianStep(DawnSession session)
        {
            _session = session;
        }

        protected override bool InstallImpl()
        {
            // The service is registered before ExtractLibrarian has unpacked its executable, and
            // the folders are deleted and recreated before anything is extracted into them.
            return CreateLibraryService() &&
                   CreateOculusDirectories() &&
                   ExtractIcon() &&
                   ExtractLibrarian() &&
                   CreateRegistryKeys();
        }

        protected override bool UninstallImpl()
        {
            // &= uses the non-short-circuit &, so each delete still runs after an earlier one
            // returned false.
            var successful = true;

            try
            {
                successful &= DeleteRegistryKeys();
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, e.ToString());
                successful = false;
            }

            try
            {
                successful &= DeleteOculusDirectories();
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, e.ToString());
                successful = false;
            }

            try
            {
                successful &= DeleteLibraryService();
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, e.ToString());
                successful = false;
            }

            return successful;
        }

        /// <summary>
        /// Existing folders are cleared first, and if processes holding them cannot be shut down
        /// the step fails before any ACL or directory is created.
        /// </summary>
        private bool CreateOculusDirectories()
        {
            if (!DeleteOculusDirectories())
            {
                return false;
            }

            // The ACL is protected so nothing is inherited from the parent folder; administrators
            // and the service account get full control, authenticated users get read and execute,
            // and every rule propagates to subfolders and files.
            var serviceSecurityId = Constants.GetServiceSid();
            var adminSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var authenticatedUserSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            var adminAccessRule = new FileSystemAccessRule(
                adminSecurityIdentifier,
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );
            var serviceAccessRule = new FileSystemAccessRule(
                serviceSecurityId,
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );
            var userAccessRule = new FileSystemAccessRule(
                authenticatedUserSecurityIdentifier,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );
            var supportAccessRule = new FileSystemAccessRule(
                authenticatedUserSecurityIdentifier,
                FileSystemRights.FullControl,
                InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                PropagationFlags.None,
                AccessControlType.Allow
            );
            var directorySecurity = new DirectorySecurity();
            directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            directorySecurity.SetOwner(adminSecurityIdentifier);
            directorySecurity.SetGroup(adminSecurityIdentifier);
            directorySecurity.AddAccessRule(adminAccessRule);
            directorySecurity.AddAccessRule(serviceAccessRule);
            directorySecurity.AddAccessRule(userAccessRule);

            // The install path is created with the three base rules only.
            Directory.CreateDirectory(_session.InstallPath, directorySecurity);
            // supportAccessRule also gives authenticated users full control, so the Software and
            // Downloads folders under the app library path are writable by any signed-in user.
            directorySecurity.AddAccessRule(supportAccessRule);
            Directory.CreateDirectory(Path.Combine(_session.AppLibraryPath, "Software"), directorySecurity);
            Directory.CreateDirectory(Path.Combine(_session.AppLibraryPath, "Downloads"), directorySecurity);

            return true;
        }

        private bool DeleteOculusDirectories()
        {
            // A missing install path means nothing to delete, which counts as success.
            if (!Directory.Exists(_session.InstallPath))
            {
                return true;
            }

            // Shell windows whose file URL matches the pattern are closed so open folder views do
            // not block the deletion.
            Shlobj.CloseExplorerWindows(@"file:///[A-Z]:/.*Oculus.*");

            var rm = new RestartManager();
            try
            {
                // A clean install wipes the whole install path; otherwise only the support path
                // goes, along with one manifest per package folder in it, e.g. a folder "pkgA"
                // removes Manifests\pkgA.json under the install path.
                var supportPath = _session.CleanInstall
                    ? _session.InstallPath
                    : _session.GetSupportPath();

                // If the restart manager cannot shut down the processes using the path, nothing is
                // deleted and the caller sees false.
                if (!rm.ShutDownObstacles(supportPath))
                {
                    return false;
                }

                if (!_session.CleanInstall && Directory.Exists(supportPath))
                {
                    // Delete the manifests corresponding to these packages
                    var paths = Directory.GetDirectories(supportPath);
                    foreach (var path in paths)
                    {
                        var packageName = new DirectoryInfo(path).Name;
                        var manifestPath = Path.Combine(_session.InstallPath, "Manifests", packageName + ".json");
                        if (File.Exists(manifestPath))
                        {
                            File.Delete(manifestPath);
                        }
                    }
                }

                // Now delete the support directory.
                if (Directory.Exists(supportPath))
                {
                    Directory.Delete(supportPath, recursive: true);
                }

                return true;
            }
            finally
            {
                // The finally block ends the restart manager session on success, early return or
                // exception alike.
                rm.EndSession();
            }
        }

        private bool ExtractIcon()
        {
            // Returns true unconditionally, so it can only stop the chain by throwing.
            Assets.ExtractAsset(_session.InstallPath, "Oculus.ico");
            return true;
        }

        private bool CreateRegistryKeys()
        {
            // The 32-bit registry view is used, so on 64-bit Windows the keys land in the 32-bit
            // view whatever the process bitness, and DeleteRegistryKeys must open the same view to
            // find them.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                using (var oculusKey = key.CreateSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus"))
                {
                    // CreateSubKey gives null when the key cannot be created or opened; returning
                    // inside the using blocks still disposes both keys.
                    if (oculusKey == null)
                    {
                        return false;
                    }

                    oculusKey.SetValue("Base", _session.InstallPath, RegistryValueKind.String);
                    oculusKey.SetValue("Gestalt", 0x0001, RegistryValueKind.DWord);
                    oculusKey.SetValue("Active", 0x0001, RegistryValueKind.DWord);
                }

                using (var configKey = key.CreateSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus\Config"))
                {
                    if (configKey == null)
                    {
                        return false;
                    }

                    // Grant everyone the SetValue permission on the config key.
                    var rule = new RegistryAccessRule(
                        new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                        RegistryRights.SetValue,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow
                    );
                    // Any DACL that is not in canonical order is reordered before the rule is
                    // added, and the warning records that a repair was attempted.
                    var sec = configKey.GetAccessControl();
                    if (!sec.AreAccessRulesCanonical)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Warning, "Oculus Config Key ACL is not canonical, attempting to repair");
                        sec.CanonicalizeDacl();
                    }
                    sec.AddAccessRule(rule);
                    configKey.SetAccessControl(sec);

                    // With no value kind given, the registry type is taken from the value's
                    // runtime type.
                    configKey.SetValue("CoreChannel", _session.Flags.ReleaseChannel);
                }
            }

            return true;
        }

        private bool DeleteRegistryKeys()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // throwOnMissingSubKey false makes an absent tree a no-op, so this only fails by
                // throwing, which UninstallImpl catches.
                key.DeleteSubKeyTree(@"SOFTWARE\Oculus VR, LLC\Oculus", false);
            }

            return true;
        }

        private static void SetServiceAcl(string service)
        {
            // Authenticated users may query, enumerate dependents, start and interrogate the
            // service; no stop or configuration-change right is included.
            const WindowsServiceSecurity.ServiceAccessRights serviceRights =
                WindowsServiceSecurity.ServiceAccessRights.SERVICE_QUERY_CONFIG |
                WindowsServiceSecurity.ServiceAccessRights.SERVICE_QUERY_STATUS |
                WindowsServiceSecurity.ServiceAccessRights.SERVICE_ENUMERATE_DEPENDENTS |
                WindowsServiceSecurity.ServiceAccessRights.SERVICE_START |
                WindowsServiceSecurity.ServiceAccessRights.SERVICE_INTERROGATE;

            var authenticatedUserSecurityIdentifier = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            var serviceRule = new WindowsServiceSecurity.ServiceAccessRule(
                authenticatedUserSecurityIdentifier,
                serviceRights,
                AccessControlType.Allow
            );

            var serviceSecurity = new WindowsServiceSecurity(service);
            serviceSecurity.AddAccessRule(serviceRule);
            // The rule takes effect only once Persist writes the updated descriptor back to the
            // service.
            serviceSecurity.Persist();
        }

        private bool CreateLibraryService()
        {
            // The service binary path points into the support folder, where ExtractLibrarian later
            // places the executable.
            var destination = _session.GetSupportPath("oculus-librarian", "OVRLibraryService.exe");
            var success = ServiceControlManager.CreateService(
                "OVRLibraryService",
                null,
                destination
            );

            // On failure neither the service ACL nor the download cache grant is applied.
            if (!success)
            {
                return false;
            }

            SetServiceAcl("OVRLibraryService");
            // The service account is given access to the download cache under the same SID used in
            // the folder ACLs.
            _session.GrantDownloadCacheAccess(Constants.GetServiceSid());
            return true;
        }

        private bool DeleteLibraryService()
        {
            // Runs last in UninstallImpl, after the folders holding the executable are gone; its
            // result is passed back as is.
            return ServiceControlManager.DeleteService("OVRLibraryService");
        }

        private bool ExtractLibrarian()
        {
            var support = _session.GetSupportPath();
            var srcDir = _session.GetSupportPath("oculus-librarian");
            var manifestDir = Path.Combine(_session.InstallPath, "Manifests");
            // CreateDirectory does nothing for folders that already exist, so these calls just
            // guarantee the three targets.
            Directory.CreateDirectory(support);
            Directory.CreateDirectory(srcDir);
            Directory.CreateDirectory(manifestDir);

            // The package zip is read from wherever the session downloaded the package listed in
            // the config; a missing entry or file throws and ends the install chain.
            using (var archive = ZipFile.OpenRead(_session.GetDownloadLocation(_session.Config.Packages["oculus-librarian"])))
            {
                foreach (var entry in archive.Entries)
                {
                    // Extract the manifest.json of an application into the Oculus Manifests folder.
                    if (entry.FullName == "manifest.json")
                    {
                        // Only a root-level manifest.json is treated this way; one in a subfolder
                        // is extracted like any other file.
                        var appManifestDst = Path.Combine(manifestDir, "oculus-librarian.json");
                        if (File.Exists(appManifestDst))
                        {
                            File.Delete(appManifestDst);
                        }

                        // ExtractToFile without overwrite throws if the target exists, which is
                        // why any old manifest is deleted first.
                        entry.ExtractToFile(appManifestDst);
                    }
                    else if (entry.Name.Length > 0) // Folders come with the files in them.
                    {
                        var dst = Path.Combine(srcDir, entry.FullName);
                        // Entry paths such as "bin/x.dll" need their parent folders created before
                        // extraction.
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // This also throws if the file already exists, since no overwrite flag is
                        // passed.
                        entry.ExtractToFile(dst);
                    }
                }
            }

            return true;
        }

        public override string Description => "Set up installation directory & OVRLibrarian.";
    }
}
