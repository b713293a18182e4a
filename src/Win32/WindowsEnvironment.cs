/*
 * Reads the operating system's product name, version and build number from the local machine's
 * Windows NT CurrentVersion registry key, combined with whether the OS is 64-bit.
 */
using Daybreak.Core;
using Microsoft.Win32;
using System;

namespace Dawn.Win32
{
    public class WindowsEnvironment
    {
        public static string OSName
        {
            get
            {
                string arch = Is64Bit ? "64" : "32";
                return $"{GetRegValue("ProductName")} ({arch}-bit)";
            }
        }

        public static bool Is64Bit => Environment.Is64BitOperatingSystem;

        public static Version OSVersion
        {
            get
            {
                // CurrentVersion gives a major.minor value and the build number becomes the third
                // part, e.g. 6.3 with build 9600 gives 6.3.9600; if the build can't be converted,
                // the two-part version is returned and the error logged.
                Version version = new Version(GetRegValue("CurrentVersion"));
                try
                {
                    int osBuild = Convert.ToInt32(GetRegValue("CurrentBuildNumber"));
                    version = new Version(version.Major, version.Minor, osBuild);
                }
                catch (Exception e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Error,
                        $"Exception when reading CurrentBuildNumber!{Environment.NewLine}{e}");
                }

                return version;
            }
        }

        private static string GetRegValue(string name)
        {
            // Opens the 64-bit registry view explicitly, so the key is read from that view
            // whatever the process's bitness.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey regKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    return Convert.ToString(regKey.GetValue(name));
                }
            }
        }
    }
}
