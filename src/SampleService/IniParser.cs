/*
 * Loads an ini file once, in the constructor, into a dictionary keyed by section and key joined
 * with a newline, and answers later lookups from that dictionary. Key=value lines that come before
 * any section header belong to the empty section.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SampleServiceNamespace
{
    /// <summary>
    /// Reads the settings of an .ini file: [section] lines, then key=value lines.
    /// </summary>
    public class IniParser
    {
        /// <summary>
        /// OrdinalIgnoreCase makes both the section and the key part of each stored key
        /// case-insensitive.
        /// </summary>
        readonly Dictionary<string, string> settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <exception cref="FileNotFoundException">There is no file at <paramref name="path"/>.</exception>
        public IniParser(string path)
        {
            // Backslashes become the platform separator, so Windows-style paths also resolve on
            // other systems.
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("No ini file", path);
            }

            string section = "";
            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Strips the brackets and any surrounding spaces, so "[ Db ]" gives the
                    // section "Db".
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (line.Contains("=") && !line.StartsWith(";"))
                {
                    // Splits at the first '=', so "url=a=b" stores key "url" with value "a=b". A
                    // repeated key in the same section overwrites the earlier value.
                    int equals = line.IndexOf('=');
                    settings[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <returns>The value, or null.</returns>
        public string GetSetting(string section, string key)
        {
            string value;
            // Rebuilds the same newline-joined key that the constructor stored.
            return settings.TryGetValue(section + "\n" + key, out value) ? value : null;
        }
    }
}
