using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization;

namespace NR2003SeasonBuilder
{
    internal sealed class IniData
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	        private readonly Dictionary<string, Dictionary<string, string>> sectionValues = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private string rawText = "";

        /// <summary>
        /// Reads in the system ANSI code page. The first value of a duplicated key wins, both
        /// file-wide and within each section.
        /// </summary>
        public static IniData Load(string path)
        {
            IniData data = new IniData();
            string[] lines = File.ReadAllLines(path, Encoding.Default);
            data.rawText = String.Join("\n", lines);

            string currentSection = "";
            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                // Empty brackets "[]" do not change section; they fall through and are treated as
                // a key line.
                if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                // A key must be non-empty, so lines starting with '=' are ignored.
                if (equals > 0)
                {
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    int comment = value.IndexOf(';');
                    // Everything from the first ';' onward is dropped, so values can never contain
                    // a semicolon.
                    if (comment >= 0) value = value.Substring(0, comment).Trim();
                    // This flat map ignores sections: the first value of a key in any section is
                    // the one kept.
                    if (!data.values.ContainsKey(key))
                        data.values.Add(key, value);

	                    Dictionary<string, string> section;
	                    // Keys found before any section header are stored under the empty section
	                    // name "".
	                    if (!data.sectionValues.TryGetValue(currentSection, out section))
	                    {
	                        section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	                        data.sectionValues[currentSection] = section;
	                    }
	                    if (!section.ContainsKey(key)) section.Add(key, value);
                }
            }

            return data;
        }

	        public string Get(string key)
	        {
	            string value;
	            return values.TryGetValue(key, out value) ? value : null;
	        }

	        /// <summary>
	        /// A null section means the keys found before any header.
	        /// </summary>
	        public string Get(string section, string key)
	        {
	            Dictionary<string, string> sectionMap;
	            string value;
	            return sectionValues.TryGetValue(section ?? "", out sectionMap) && sectionMap.TryGetValue(key, out value) ? value : null;
	        }

        public IEnumerable<string> AllValues
        {
            get { return values.Values; }
        }

        public string RawText
        {
            get { return rawText; }
        }
    }

    [DataContract]
    internal sealed class TrackMetadataDatabase
    {
        [DataMember(Order = 0)]
        public int Version { get; set; }

        [DataMember(Order = 1)]
        public List<TrackMetadataRecord> Tracks { get; set; }

        public TrackMetadataDatabase()
        {
            // New databases start at version 3. Deserialization assigns Version from the data
            // rather than through this constructor.
            Version = 3;
            Tracks = new List<TrackMetadataRecord>();
        }
    }
}
