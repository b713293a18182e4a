using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Dawn.Win32
{
    public static class Shlwapi
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr StrFormatByteSizeW(long size, StringBuilder buffer, int bufferSize);

        public static string FormatByteSize(long size)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                var buffer = new StringBuilder(32);
                StrFormatByteSizeW(size, buffer, buffer.Capacity);
                return buffer.ToString();
            }

            // Off Windows: the same form StrFormatByteSize gives (three significant digits, truncated).
            if (size < 1024)
            {
                return $"{size} bytes";
            }

            string[] units = { "KB", "MB", "GB", "TB", "PB", "EB" };
            double value = size / 1024.0;
            int unit = 0;
            for (; value >= 1000 && unit < units.Length - 1; unit++)
            {
                value /= 1024;
            }

            int decimals = value < 10 ? 2 : value < 100 ? 1 : 0;
            double scale = Math.Pow(10, decimals);
            return (Math.Floor(value * scale) / scale).ToString("F" + decimals) + " " + units[unit];
        }
    }
}
