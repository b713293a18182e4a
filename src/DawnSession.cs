/*
 * Holds one setup run's state and starts loading the config on a thread-pool task as soon as the
 * session is built. The config comes from config.json inside a data.cab beside the executable when
 * that file exists, and is downloaded otherwise. Members that need the config, such as
 * FindInstallPath, block on AwaitConfig first. A failed load is logged and leaves Config null
 * rather than throwing. InstallPath is computed on first read and cached, and AppLibraryPath falls
 * back to it until set. Downloads go to a fixed folder under the temp path, which offline runs
 * fill by unpacking the cab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Dawn.Models;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;

namespace Dawn
{
    /// <summary>
    /// The state of one setup run: flags, action, the config loaded in the background, the install paths and the download cache.
    /// </summary>
    public class DawnSession
    {
        // Fixed, so a retry finds the downloads a failed run kept.
        private static readonly string DownloadCache = Path.Combine(Path.GetTempPath(), "VelviVo-Downloads");
        /// <summary>
        /// data.cab sits next to the running assembly, and its presence alone switches the session
        /// to offline mode.
        /// </summary>
        private static readonly string DataCabPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "data.cab");

        private readonly Task _configTask;
        private string _installPath;
        private string _appLibraryPath;

        public Flags Flags { get; }
        public DawnController.Action Action { get; set; }
        public Config Config { get; private set; }
        public bool AntiVirusFailureDetected { get; set; }
        public bool OfflineMode => File.Exists(DataCabPath);

        /// <summary>
        /// Installing afresh or uninstalling removes the whole install folder; a repair or upgrade keeps all but Support.
        /// </summary>
        public bool CleanInstall => Action == DawnController.Action.Install || Action == DawnController.Action.Uninstall;

        /// <summary>
        /// The first read runs FindInstallPath, which may block on the config, and caches the
        /// result. A null result is stored as null, so the next read searches again.
        /// </summary>
        public string InstallPath => _installPath ?? (_installPath = FindInstallPath());

        public string AppLibraryPath
        {
            get => _appLibraryPath ?? InstallPath;
            set => _appLibraryPath = value;
        }

        public DawnSession(Flags flags, DawnController.Action action)
        {
            Flags = flags;
            Action = action;
            // Started in the constructor so the load overlaps with whatever the caller does next.
            // LoadConfig catches its own exceptions, so AwaitConfig only blocks and doesn't
            // rethrow.
            _configTask = Task.Run(() => LoadConfig());
        }

        public void AwaitConfig() => _configTask.Wait();

        private void LoadConfig()
        {
            try
            {
                string json;
                if (OfflineMode)
                    using (var reader = new CabInfo(DataCabPath).OpenText("config.json"))
                        json = reader.ReadToEnd();
                else
                    using (var client = new DawnWebClient())
                        json = client.DownloadString(DawnConfig.GetConfigUri(Flags));
                // Config is assigned only when reading and parsing both succeed; on any failure it
                // stays null and callers see that through Config?.
                Config = new Config(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json));
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Couldn't load config!{Environment.NewLine}{e}");
            }
        }

        /// <summary>
        /// The installed location, else Program Files\Oculus on the first (or the chosen) fixed NTFS drive with room for the install.
        /// </summary>
        private string FindInstallPath()
        {
            if (Constants.GetOculusValue("Base") is string installed)
                return installed;

            // The free-space check below needs RequiredDiskSpace, so wait for the background load
            // here.
            AwaitConfig();
            var drives = Flags.DriveLetterOverride != null ? new[] { new DriveInfo(Flags.DriveLetterOverride) } : DriveInfo.GetDrives();
            // Drives are tried in the order given. With Config null the lifted comparison against
            // null is false for every drive, so none matches and the method returns null. For
            // example, 50 GB free against RequiredDiskSpace of 10 GB passes.
            var drive = drives.FirstOrDefault(d => d.DriveType == DriveType.Fixed && InstallLocations.IsPathOnNtfsDrive(d.Name)
                && d.AvailableFreeSpace > Config?.RequiredDiskSpace);
            return drive == null ? null : Path.Combine(drive.Name, "Program Files", "Oculus");
        }

        public string GetSupportPath(string package = null, string file = null)
        {
            // Null parts are dropped before combining, so GetSupportPath() gives
            // InstallPath\Support and GetSupportPath("pkg", "a.exe") gives
            // InstallPath\Support\pkg\a.exe.
            return Path.Combine(new[] { InstallPath, "Support", package, file }.Where(p => p != null).ToArray());
        }

        /// <summary>
        /// For example, CanonicalName "runtime" with FileExtension "msi" gives "runtime.msi".
        /// </summary>
        public string GetDownloadFileName(Downloadable downloadable) => $"{downloadable.CanonicalName}.{downloadable.FileExtension}";

        public string GetDownloadLocation(Downloadable downloadable) => Path.Combine(DownloadCache, GetDownloadFileName(downloadable));

        public void InitialiseDownloadCache() => DawnConfig.CreateSecureDirectory(DownloadCache);

        public void GrantDownloadCacheAccess(IdentityReference sid) => DawnConfig.GrantDirectoryAccess(DownloadCache, sid);

        public bool ExtractDataCab(EventHandler<ArchiveProgressEventArgs> progressHandler)
        {
            try
            {
                // Unpack writes every file of the cab into the download cache and reports progress
                // through the handler. Any failure is logged and returned as false.
                new CabInfo(DataCabPath).Unpack(DownloadCache, progressHandler);
                return true;
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Couldn't extract data CAB!{Environment.NewLine}{e}");
                return false;
            }
        }

        /// <summary>
        /// The download cache goes on success and stays after a failure, for the retry.
        /// </summary>
        public void Teardown(bool success)
        {
            if (success)
                Mixins.ReallyDeleteDirectory(DownloadCache);
        }
    }
}
