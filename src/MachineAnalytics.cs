/*
 * Gathers a machine identifier plus an OS, graphics and antivirus summary into static properties
 * that other code reads afterwards. Initialise must run before the properties are read, because
 * until then they are null. Each lookup is guarded separately, so if one fails it yields an
 * "Unknown" value and the others still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Daybreak.Core;
using Dawn.Win32;
using Microsoft.Win32;

namespace Dawn
{
    public static class MachineAnalytics
    {
        public const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
        public const string MachineGuidValue = "MachineGuid";

        public static string DeviceID { get; private set; }

        public static string OS { get; private set; }
        public static string GPUs { get; private set; }
        public static string AntiVirus { get; private set; }

        public static void Initialise()
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "Initialising MachineAnalytics.");

            // Look up MachineGuid value
            try
            {
                // Opening the 64-bit view reads the same key whether the process is 32-bit or
                // 64-bit.
                using (RegistryKey reg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey cryptKey = reg.OpenSubKey(CryptographyKey))
                {
                    // A missing key, a missing value or a non-string value all lead to the random
                    // fallback, and because a new Guid is made each time, such a machine gets a
                    // different ID on every run.
                    if (cryptKey?.GetValue(MachineGuidValue) != null
                        && cryptKey.GetValueKind(MachineGuidValue) == RegistryValueKind.String)
                    {
                        DeviceID = (string) cryptKey.GetValue(MachineGuidValue);
                    }
                    else
                    {
                        DeviceID = "Unknown-" + Guid.NewGuid();
                    }
                }
            }
            catch (Exception ex)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error,
                    $"Exception reading device ID.{Environment.NewLine}{ex}");
                DeviceID = "Unknown-" + Guid.NewGuid();
            }

            // Look up OS name, there's an official MS way to do this with System.Environment
            // but it gives incorrect results on Windows 10
            OS = WindowsEnvironment.OSName;

            // Look up GPUs
            List<string> gpus;
            try
            {
                ManagementObjectSearcher gpuReader = new ManagementObjectSearcher(
                    new ObjectQuery("SELECT * FROM Win32_VideoController WHERE CurrentBitsPerPixel IS NOT NULL"));
                // OfType<string> drops controllers whose Description is null, so the list can end
                // up empty, and GPUs then becomes an empty string.
                gpus = gpuReader.Get().Cast<ManagementBaseObject>().Select(obj => obj.Properties["Description"].Value).OfType<string>().ToList();
            }
            catch (Exception ex)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error,
                    $"Exception reading GPU description.{Environment.NewLine}{ex}");
                gpus = new List<string> { "Unknown" };
            }
            // Sorting makes the joined text independent of the order WMI returns devices in, so
            // two cards always join as "A; B".
            gpus.Sort();
            GPUs = string.Join("; ", gpus);

            // Look up AntiVirus
            List<string> antiViruses = new List<string>();
            try
            {
                ManagementObjectSearcher avReader = new ManagementObjectSearcher(@"\root\SecurityCenter2",
                    "SELECT * FROM AntivirusProduct");
                foreach (ManagementObject av in avReader.Get())
                {
                    // Yes, this actually works, no joking, no seriously.
                    // http://stackoverflow.com/a/21941411
                    int productState = int.Parse(av["productState"].ToString());
                    // Example: a productState of 4096 (0x1000) has this bit set and a zero low
                    // byte, which gives "Name(4096, Enabled, Up-to-date)".
                    string isEnabled = (productState & 0x1000) == 0x1000 ? "Enabled" : "Disabled";
                    string isUpToDate = (productState & 0x00FF) == 0x0000 ? "Up-to-date" : "Out-of-date";
                    string desc = $"{av["displayName"]}({productState}, {isEnabled}, {isUpToDate})";
                    antiViruses.Add(desc);
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Anti-virus found: {desc}");
                }
            }
            catch (Exception ex)
            {
                // If any product fails to parse, the products already found are discarded and the
                // list holds only "Unknown".
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception reading AntiVirus info.{Environment.NewLine}{ex}");
                antiViruses = new List<string> { "Unknown" };
            }
            // With no products found the list stays empty and AntiVirus becomes an empty string.
            antiViruses.Sort();
            AntiVirus = string.Join("; ", antiViruses);
        }
    }
}
