using Dawn.Preflight;
using Daybreak;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Dawn.Models
{
    /// <summary>
    /// The base config that dynamically changes how the installation processes files. Changes depending on the gestalt (version) of the config.
    /// Contains all the files (downloadables: videos, redistributables and packages) that need to be installed.
    /// </summary>
    public class Config {
        /// <summary>
        /// Returns the gestalt (version) of the config.
        /// </summary>
        public int Gestalt {
            get;
        }

        /// <summary>
        /// Returns the Teaser Video if set.
        /// </summary>
        public Video TeaserVideo {
            get;
            private set;
        }

        /// <summary>
        /// Returns the packages dictionary, empty if not set.
        /// </summary>
        public Dictionary<string, Package> Packages {
            get;
            private set;
        } = new Dictionary<string, Package>();

        /// <summary>
        /// Returns the redistributables dictionary, empty if not set.
        /// </summary>
        public Dictionary<string, Redistributable> Redistributables {
            get;
            private set;
        } = new Dictionary<string, Redistributable>();

        /// <summary>
        /// Returns a list of Downloadables.
        /// </summary>
        public List<Downloadable> Downloadables {
            get {
                List<Downloadable> items = new List<Downloadable>();
                if (TeaserVideo != null) {
                    items.Add(TeaserVideo);
                }
                items.AddRange(Redistributables.Values.ToList());
                items.AddRange(Packages.Values.ToList());
                return items;
            }
        }

        /// <summary>
        /// Returns the required disk space in bytes.
        /// </summary>
        public long RequiredDiskSpace {
            get {
                return TotalInstallSize + TotalDownloadSize + 1024 * 1024 * 1024;   //Adds 1GB to round up, so check "Does this install have enough space" is less stressful for the user.
            }
        }

        /// <summary>
        /// Gets the sum of all items in the downloadables list (Redistributables, Packages, Teaser Video)'s size in byte format.
        /// </summary>
        public long TotalDownloadSize {
            get {
                return Downloadables.Select(package => package.FileSize).Sum();
            }
        }

        /// <summary>
        /// Returns total size of all the packages when unpacked and installed.
        /// </summary>
        public long TotalInstallSize {
            get {
                return Packages.Select(p => p.Value).Select(package => package.InstalledSize).Sum();
            }
        }

        /// <summary>
        /// Constructs a config with the given json.
        /// </summary>
        /// <param name="json">A dictionary representing the config content</param>
        /// <exception cref="ArgumentException">Thrown when the given json dictionary is missing or is corrupted.</exception>
        public Config(Dictionary<string, object> json) {
            if (!json.ContainsKeyOfType("gestalt_version", typeof(string))) {
                throw new ArgumentException();
            }
            Gestalt = int.Parse((dynamic)json["gestalt_version"]);

            if (Gestalt == 1) {
                ParseJson(json);
            }
        }

        /// <summary>
        /// Parses the <paramref name="json"/>.
        /// </summary>
        /// <param name="json"></param>
        private void ParseJson(Dictionary<string, object> json) {
            if (json.ContainsKeyOfType("applications", typeof(System.Collections.IEnumerable))) {
                Packages = new Dictionary<string, Package>();
                foreach (Dictionary<string, object> package in (dynamic)json["applications"]) {
                    var currentPackage = new Package(package);
                    Packages[currentPackage.CanonicalName] = currentPackage;
                }
            }

            if (json.ContainsKeyOfType("redistributables", typeof(System.Collections.IEnumerable))) {
                Redistributables = new Dictionary<string, Redistributable>();
                foreach (Dictionary<string, object> redist in (dynamic)json["redistributables"]) {
                    var currentRedist = new Redistributable(redist);
                    Redistributables[currentRedist.CanonicalName] = currentRedist;
                }
            }

            if (json.ContainsKeyOfType("video", typeof(Dictionary<string, object>))) {
                TeaserVideo = new Video((dynamic)json["video"]);
            }
        }
    }
}
