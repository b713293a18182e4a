/*
 * Tells whether a path's root drive is formatted NTFS, treating any error, such as a missing or
 * unready drive, as not NTFS.
 */
using System;
using System.IO;

namespace Dawn
{
    public static class InstallLocations
    {
        public static bool IsPathOnNtfsDrive(string path)
        {
            try
            {
                return new DriveInfo(Path.GetPathRoot(path)).DriveFormat == "NTFS";
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
