/*
 * Schedules a file for deletion at the next restart by asking MoveFileEx to move it to no
 * destination. The result only says whether the request was recorded.
 */
using System.Runtime.InteropServices;

namespace Dawn.Win32
{
    public static class Kernel
    {
        private const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        public static bool DeleteOnReboot(string path)
        {
            return MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }
    }
}
