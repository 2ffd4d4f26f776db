/*
 * Looks up one key inside one section of an INI-style text file, matching both names
 * case-insensitively and returning the given default when the file, the section or the key is
 * absent.
 */
using System;
using System.IO;

namespace AldeNor
{
    internal static class Ini
    {
        public static string Read(string file, string section, string key, string def)
        {
            if (!File.Exists(file)) return def;
            bool inSection = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Every header line resets inSection, so a key only matches until the next
                    // section begins.
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // eq > 0 skips lines without '=' or with an empty key; the first match wins and
                // its value is trimmed.
                if (inSection && eq > 0 && String.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
            return def;
        }
    }
}
