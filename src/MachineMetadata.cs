/*
 * Collects a description of the machine once, at construction, using WMI queries for the OS name,
 * the display adapters and the registered antivirus products. Each list is sorted and joined with
 * "; " into a read-only string. An exception during either query replaces that whole list with
 * "Unknown".
 */
namespace Dawn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Daybreak.Core;
    using System.Management;
    using Dawn.Win32;

    public class MachineMetadata
    {
        public string OS { get; }

        public string GPUs { get; }

        public string AntiVirus { get; }

        public MachineMetadata()
        {
            OS = WindowsEnvironment.OSName;

            // Populate GPUs
            var gpus = new List<string>();
            try
            {
                // Only controllers that report a current bits-per-pixel are returned, and null
                // Description values are dropped by OfType.
                var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController WHERE CurrentBitsPerPixel IS NOT NULL");
                gpus = searcher
                    .Get()
                    .Cast<ManagementBaseObject>()
                    .Select(obj => obj.Properties["Description"].Value)
                    .OfType<string>()
                    .ToList();
            }
            catch (Exception e)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Exception reading GPU description.{Environment.NewLine}{e}");
                gpus = new List<string> { "Unknown" };
            }

            // Sorting makes the joined text independent of enumeration order; when no adapters are
            // found, the result is an empty string.
            gpus.Sort();
            GPUs = string.Join("; ", gpus);

            var antiVirus = new List<string>();
            try
            {
                var searcher = new ManagementObjectSearcher(@"\root\SecurityCenter2", "SELECT * FROM AntivirusProduct");
                foreach (var instance in searcher.Get())
                {
                    // A non-numeric state throws here, and the catch then discards any entries
                    // already added.
                    var productState = int.Parse(instance["productState"].ToString());
                    // For 266240 (0x41000), bit 0x1000 is set and the low byte is zero, which
                    // gives "Enabled" and "Up-to-date".
                    var type = (productState & 0x1000) == 0x1000 ? "Enabled" : "Disabled";
                    var state = (productState & 0xFF) == 0 ? "Up-to-date" : "Out-of-date";
                    var antiVirusEntry = $"{instance["displayName"]}({productState}, {type}, {state})";
                    antiVirus.Add(antiVirusEntry);
                    Lumberjack.Log(Lumberjack.Severity.Debug, $"Anti-virus found: {antiVirusEntry}");
                }
            }
            catch (Exception ex)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception reading AntiVirus info.{Environment.NewLine}{ex}");
                antiVirus = new List<string> { "Unknown" };
            }

            antiVirus.Sort();
            AntiVirus = string.Join("; ", antiVirus);
        }
    }
}
