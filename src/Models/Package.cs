using Daybreak;
using System;
using System.Collections.Generic;

namespace Dawn.Models
{
    /// <summary>
    /// Contains information about a Package, an application that needs to be installed.
    /// </summary>
    public class Package : Downloadable {
        /// <summary>
        /// Size of the Package after installation.
        /// </summary>
        public long InstalledSize {
            get;
            private set;
        }

        /// <summary>
        /// Gets the file extension of all Packages (.zip).
        /// </summary>
        public override string FileExtension {
            get {
                return "zip";
            }
        }

        /// <summary>
        /// Constructs a Package with a json formatted dictionary.
        /// </summary>
        /// <param name="json">The json of this downloadable.</param>
        /// <exception cref="ArgumentException">Thrown when the dictionary is missing required keys like the canonical name, signature or sizings like the filesize or unpacked size.</exception>
        public Package(Dictionary<string, object> json) : base(json) {
            if (!json.ContainsKeyOfType("canonical_name", typeof(string)) || !json.ContainsKeyOfType("unpacked", typeof(string))
                || !json.ContainsKeyOfType("packed", typeof(string)) || !json.ContainsKeyOfType("signature", typeof(string))) {
                throw new ArgumentException();
            }

            CanonicalName = (dynamic)json["canonical_name"];
            FileSize = long.Parse((dynamic)json["packed"]);
            Signature = (dynamic)json["signature"];
            InstalledSize = long.Parse((dynamic)json["unpacked"]);
        }
    }
}
