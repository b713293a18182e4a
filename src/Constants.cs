using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace Dawn
{
    public static class Constants
    {
        public const string UserAgent = "VelviVo/1.7.0.258476";

        /// <summary>
        /// Reads a value of the Oculus key (or of one of its sub keys) in the 32-bit view of HKLM; null when missing.
        /// </summary>
        internal static object GetOculusValue(string name, string subKey = "")
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var key = baseKey.OpenSubKey(@"SOFTWARE\Oculus VR, LLC\Oculus" + subKey))
                return key?.GetValue(name);
        }

        public static uint? GetInstalledGestalt() => GetOculusValue("Gestalt") is int gestalt ? (uint?)gestalt : null;

        /// <summary>
        /// The language saved in the user-writable Config key, if any.
        /// </summary>
        public static string GetLanguageTag() => GetOculusValue("LanguageTag", @"\Config") as string;

        /// <summary>
        /// The SID of the library service's virtual account; null when it can't be resolved (e.g. the service doesn't exist).
        /// </summary>
        public static SecurityIdentifier GetServiceSid()
        {
            try
            {
                return (SecurityIdentifier)new NTAccount(@"NT SERVICE\OVRLibraryService").Translate(typeof(SecurityIdentifier));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
