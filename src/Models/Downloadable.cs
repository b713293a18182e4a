using Daybreak;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dawn.Models
{
    /// <summary>
    /// Abstract class representing the different types of downloadables (Packages, Redistributable and the Teaser Video).
    /// </summary>
    public abstract class Downloadable {
        /// <summary>
        /// A URI that directly goes to the downloadable.
        /// Contains the access token to ensure SELDEREX users are downloading from SELDEREX's servers.
        /// </summary>
        public Uri Uri {
            get;
            protected set;
        }

        /// <summary>
        /// Unique identifier for the downloadable (Ex: Video's CanonicalName is always teaser.)
        /// </summary>
        public string CanonicalName {
            get;
            protected set;
        }

        /// <summary>
        /// Returns the file's extension type.
        /// </summary>
        public abstract string FileExtension {
            get;
        }

        /// <summary>
        /// Size of the file after it has been downloaded.
        /// </summary>
        public long FileSize {
            get;
            protected set;
        }

        /// <summary>
        /// Signature sent to ensure the file's signature matches the one configured.
        /// </summary>
        public string Signature {
            get;
            protected set;
        }

        /// <summary>
        /// Returns the downloadable as a string containing its class name and canonical name (For Package, it would be<Package> "canonicalName").
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            return $"<{GetType().Name} {CanonicalName}>";
        }

        /// <summary>
        /// Constructs a downloadable with a json formatted dictionary.
        /// </summary>
        /// <param name="json">The json of this downloadable.</param>
        /// <exception cref="ArgumentException">Thrown when the URI for the downloadable is missing.</exception>
        protected Downloadable(Dictionary<string, object> json) {
            if (json == null) {
                throw new ArgumentException();
            }

            if (!json.ContainsKeyOfType("uri", typeof(string))) {
                throw new ArgumentException();
            }

            Uri = new Uri((dynamic)json["uri"]).AddAccessToken();
        }
    }
}
