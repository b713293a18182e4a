/*
 * Passes only when drive C has more free bytes than the config's RequiredDiskSpace, and fails
 * outright without a config. The error panel then shows a connection failure, or otherwise the
 * required size formatted for display.
 */
using System.IO;
using Dawn.Gooey;
using Dawn.Win32;

namespace Dawn.Preflight
{
    public class DiskSpaceCheck : PreflightCheck
    {
        private readonly DawnConfig _config;

        public DiskSpaceCheck(DawnConfig config)
        {
            _config = config;
        }

        protected override bool RunCheckImpl()
        {
            if (_config == null)
            {
                return false;
            }

            var drive = new DriveInfo("C");

            // The comparison is strict, so free space exactly equal to the requirement fails.
            return drive.AvailableFreeSpace > _config.RequiredDiskSpace;
        }

        public override string LogDescription => @"Must have enough free space to complete the installation on drive C:\.";
        public override ErrorPanel ErrorPanel => _config == null
            ? new ConnectionFailureErrorContent().GetPanel()
            : new InsufficientDiskSpaceErrorContent(Shlwapi.FormatByteSize(_config.RequiredDiskSpace)).GetPanel();
    }
}
