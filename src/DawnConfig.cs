/*
 * Creates a temp working directory that only Administrators can access, extracts fonts into it and
 * downloads the installer's JSON configuration, all from the constructor. Initialised records
 * whether the configuration loaded and parsed. The parsed packages, redistributables and optional
 * teaser video feed Downloadables. The download, install and disk-space totals are summed from
 * them on every read. Teardown deletes the directory, and GrantWorkingDirectoryAccess gives
 * another identity full control of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Web.Script.Serialization;
using Dawn.Gooey;
using Dawn.Models;

namespace Dawn {
    public class DawnConfig {
        private Dictionary<string, dynamic> _json;

        public int Gestalt { get; private set; }
        public Flags Flags { get; private set; }
        public string WorkingDirectory { get; private set; }
        public bool Initialised { get; private set; }
        public DawnController.Action Action { get; set; }

        /// <summary>
        /// Install size plus download size plus a fixed 1,073,741,824 bytes (1 GiB); for example, 3
        /// GiB to install and 1 GiB to download gives 5 GiB.
        /// </summary>
        public long RequiredDiskSpace {
            get { return TotalInstallSize + TotalDownloadSize + 1024 * 1024 * 1024; }
        }

        public long TotalDownloadSize {
            get { return Downloadables.Select(package => package.FileSize).Sum(); }
        }

        /// <summary>
        /// Counts only Packages; redistributables and the teaser video add to the download total
        /// but not to this one.
        /// </summary>
        public long TotalInstallSize {
            get { return Packages.Select(p => p.Value).Select(package => package.InstalledSize).Sum(); }
        }

        public Video TeaserVideo { get; private set; }
        public Dictionary<string, Package> Packages { get; private set; } = new Dictionary<string, Package>();
        public Dictionary<string, Redistributable> Redistributables { get; private set; } = new Dictionary<string, Redistributable>();

        public List<Downloadable> Downloadables {
            // Builds a new list on every read: the teaser video first when present, then
            // redistributables, then packages.
            get {
                var downloads = new List<Downloadable>();
                if (TeaserVideo != null)
                    downloads.Add(TeaserVideo);
                downloads.AddRange(Redistributables.Values.ToList());
                downloads.AddRange(Packages.Values.ToList());
                return downloads;
            }
        }

        public DawnConfig(Flags flags, DawnController.Action action) {
            Flags = flags;
            // Flags is assigned first because LoadConfig reads it to build the config address;
            // Action is set only after loading finishes.
            Initialised = Initialise();
            Action = action;
        }

        private bool Initialise() {
            // The directory must exist before fonts are extracted into it. Exceptions from these
            // two steps are not caught here, whereas failures inside LoadConfig only yield false.
            CreateWorkingDirectory();
            Assets.ExtractFonts(WorkingDirectory);
            return LoadConfig();
        }

        public void Teardown() {
            Lumberjack.Log(Lumberjack.Severity.Debug, "Removing temp directory.");
            try {
                // Deletes recursively; any failure is logged as a warning and swallowed, so
                // Teardown does not throw.
                Directory.Delete(WorkingDirectory, true);
            }
            catch (Exception) {
                Lumberjack.Log(Lumberjack.Severity.Warning, "Couldn't remove temp directory.");
            }
        }

        private void CreateWorkingDirectory() {
            WorkingDirectory = CreateSecureDirectory(Path.Combine(Path.GetTempPath(), "VelviVo-" + Guid.NewGuid()));
        }

        internal static string CreateSecureDirectory(string path) {
            var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var accessControl = new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow);

            var security = new DirectorySecurity();
            // Blocks rules inherited from the temp folder and copies none of them, so the only
            // entry is Administrators' full control, which inherits to every subfolder and file;
            // owner and group are set to Administrators too.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(accessControl);
            security.SetOwner(sid);
            security.SetGroup(sid);

            Directory.CreateDirectory(path, security);
            Lumberjack.Log(Lumberjack.Severity.Debug, "Created secure temp directory at '{0}'.", path);
            return path;
        }

        public void GrantWorkingDirectoryAccess(IdentityReference sid) {
            GrantDirectoryAccess(WorkingDirectory, sid);
        }

        internal static void GrantDirectoryAccess(string path, IdentityReference sid) {
            var accessControl = new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow);

            // Reads the current ACL and adds the rule to it, keeping the existing Administrators
            // entry; the new rule also inherits to subfolders and files.
            var directorySecurity = new DirectorySecurity(path, AccessControlSections.All);
            directorySecurity.AddAccessRule(accessControl);

            Directory.SetAccessControl(path, directorySecurity);
        }

        /// <summary>
        /// The config address with channel and access token; VELVIVO_CONFIG_URL replaces the default address.
        /// </summary>
        internal static Uri GetConfigUri(Flags flags) {
            return new Uri(Environment.GetEnvironmentVariable("VELVIVO_CONFIG_URL") ?? "https://installer-config.example/bootstrap_installer_config")
                .AddQueryParameter("channel_name", flags.ReleaseChannel)
                .AddAccessToken();
        }

        private bool LoadConfig() {
            using (var client = new WebClient {Encoding = Encoding.UTF8}) {
                try {
                    var configUrl = GetConfigUri(Flags);
                    var json = client.DownloadString(configUrl);
                    _json = new JavaScriptSerializer().Deserialize<Dictionary<string, dynamic>>(json);
                }
                catch (Exception) {
                    return false;
                }
            }

            // The version must arrive as a JSON string holding an integer, so "3" gives Gestalt 3.
            // A bare JSON number is not a string and fails the load, as does text that int.Parse
            // rejects.
            if (_json["gestalt_version"] is string) {
                try {
                    Gestalt = int.Parse(_json["gestalt_version"]);
                }
                catch (Exception) {
                    return false;
                }
            }
            else
                return false;

            // Optional section; when absent or null, Packages keeps its empty initial dictionary.
            // Entries are keyed by CanonicalName, so a later duplicate replaces an earlier one;
            // redistributables are handled the same way below.
            if (_json.ContainsKey("applications") && _json["applications"] != null) {
                try {
                    Packages = new Dictionary<string, Package>();
                    foreach (var packageJson in _json["applications"]) {
                        var json = (Dictionary<string, object>) packageJson;
                        var package = new Package(json);
                        Packages[package.CanonicalName] = package;
                    }
                }
                catch (Exception) {
                    // One bad entry discards the whole section and fails the load before
                    // redistributables or video are read.
                    Packages = null;
                    return false;
                }
            }

            if (_json.ContainsKey("redistributables") && _json["redistributables"] != null) {
                try {
                    Redistributables = new Dictionary<string, Redistributable>();
                    foreach (var redistJson in _json["redistributables"]) {
                        var json = (Dictionary<string, object>) redistJson;
                        var redist = new Redistributable(json);
                        Redistributables[redist.CanonicalName] = redist;
                    }
                }
                catch (Exception) {
                    Redistributables = null;
                    return false;
                }
            }

            // The video is the only section whose parse failure is tolerated: TeaserVideo stays
            // null, Downloadables omits it, and loading still succeeds.
            if (_json.ContainsKey("video") && _json["video"] != null) {
                try {
                    TeaserVideo = new Video(_json["video"]);
                }
                catch (Exception) {
                    TeaserVideo = null;
                }
            }

            return true;
        }
    }
}
