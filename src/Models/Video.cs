using Daybreak;
using System;
using System.Collections.Generic;

namespace Dawn.Models
{
    /// <summary>
    /// Contains information about the teaser video. Can be configured to be whatever you want (We use a WMV player).
    /// </summary>
    public class Video : Downloadable {
        /// <summary>
        /// Length of video in milliseconds.
        /// </summary>
        public long Duration {
            get;
            private set;
        }

        /// <summary>
        /// Gets the file extension of the video (We use a WMV player).
        /// </summary>
        public override string FileExtension {
            get {
                return "wmv";
            }
        }

        /// <summary>
        /// Constructs the teaser video with a json content formatted dictionary.
        /// </summary>
        /// <param name="json">The json of this downloadable.</param>
        /// <exception cref="ArgumentException">Thrown when the required keys used to initialize the teaser video are missing.</exception>
        public Video(Dictionary<string, object> json) : base(json) {
            if (!json.ContainsKeyOfType("size", typeof(string)) || !json.ContainsKeyOfType("duration_ms", typeof(string))) {
                throw new ArgumentException();
            }

            CanonicalName = "teaser";
            FileSize = long.Parse((dynamic)json["size"]);
            Duration = long.Parse((dynamic)json["duration_ms"]);
        }
    }
}
