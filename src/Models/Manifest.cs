/*
 * Loads a package's manifest JSON from the Manifests folder under the session's install path. It
 * keeps the version string and the file paths listed as keys of the files object.
 */
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Dawn.Models
{
    public class Manifest
    {
        public string Name { get; private set; }
        public string Version { get; private set; }

        public List<string> Files { get; }

        public Manifest(DawnSession session, string packageName)
        {
            Name = packageName;

            string manifestJson;
            using (var reader = File.OpenText(Path.Combine(session.InstallPath, "Manifests", $"{packageName}.json")))
            {
                manifestJson = reader.ReadToEnd();
            }

            var manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(manifestJson);
            // A missing "version" or "files" key throws KeyNotFoundException. A non-string version
            // becomes null, and a files value that is not a JSON object leaves Files null.
            Version = manifest["version"] as string;
            var files = manifest["files"] as Dictionary<string, object>;
            if (files != null)
            {
                var paths = files.Keys;
                Files = new List<string>();
                foreach (var path in paths)
                {
                    // Only the keys are kept; each file's value in the manifest is discarded.
                    Files.Add(path);
                }
            }
        }

    }
}
