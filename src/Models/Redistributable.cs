/*
 * Builds a downloadable runtime-installer entry from a parsed JSON object. The base Downloadable
 * constructor receives the dictionary first. Six required string fields are then checked and
 * copied into properties, with the size text parsed into a number.
 */
using System;
using System.Collections.Generic;
using Microsoft.CSharp.RuntimeBinder;
using File = System.IO.File;

namespace Dawn.Models
{
    public class Redistributable : Downloadable
    {
        public override string FileExtension => "exe";

        public string Arguments { get; private set; }

        public string DisplayName { get; private set; }

        public string Id { get; private set; }

        public Redistributable(Dictionary<string, object> json) : base(json)
        {
            // All six keys must pass ContainsKeyOfType for string, or the constructor throws a
            // bare ArgumentException before any property here is assigned.
            if (!json.ContainsKeyOfType("canonical_name", typeof(string))
                || !json.ContainsKeyOfType("size", typeof(string))
                || !json.ContainsKeyOfType("arguments", typeof(string))
                || !json.ContainsKeyOfType("signature", typeof(string))
                || !json.ContainsKeyOfType("name", typeof(string))
                || !json.ContainsKeyOfType("id", typeof(string))) throw new ArgumentException();

            CanonicalName = (dynamic)json["canonical_name"];
            // The size arrives as text, so "1048576" becomes 1048576. Non-numeric text, or a value
            // beyond long range, throws from long.Parse.
            FileSize = long.Parse((dynamic)json["size"]);
            Signature = (dynamic)json["signature"];
            Arguments = (dynamic)json["arguments"];
            DisplayName = (dynamic)json["name"];
            Id = (dynamic)json["id"];
        }
    }
}
