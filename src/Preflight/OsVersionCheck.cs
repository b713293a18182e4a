/*
 * Accepts only 64-bit Windows from version 6.1 build 7601 upward, with every 6.2 version rejected;
 * any failure shows the bad-OS panel.
 */
using System;
using Dawn.Gooey;
using Dawn.Win32;

namespace Dawn.Preflight
{
    public class OsVersionCheck : PreflightCheck
    {
        protected override bool RunCheckImpl()
        {
            var versionNumber = WindowsEnvironment.OSVersion;

            // A missing version counts as unsupported rather than passing.
            if (versionNumber == null)
            {
                return false;
            }

            if (!WindowsEnvironment.Is64Bit)
            {
                return false;
            }

            // For example, 6.1.7600 fails here, while 6.1.7601 and 6.3.9600 go on to the next
            // test.
            if (versionNumber < new Version(6, 1, 7601))
            {
                return false;
            }

            // Versions 6.2.x are above the minimum, so they need this separate rejection.
            if (versionNumber.Major == 6 && versionNumber.Minor == 2)
            {
                // Windows 8.0
                return false;
            }

            // Windows 6.1-Service-Pack1 through Windows 6.3
            // Windows 10 and above?
            return true;
        }

        public override ErrorPanel ErrorPanel => new BadOsVersionErrorContent().GetPanel();
    }
}
