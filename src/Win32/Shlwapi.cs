/*
 * Formats a byte count as short readable text, for example 1536 as "1.50 KB", using the shell's
 * formatter and a 32-character buffer.
 */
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
            var buffer = new StringBuilder(32);
            StrFormatByteSizeW(size, buffer, buffer.Capacity);
            return buffer.ToString();
        }
    }
}
