/*
 * Locates the notices file beside the executable, reads it with ReadAll (null when absent or
 * unreadable), and turns its text into component records with Parse. Parse treats a non-blank line
 * between two dashed rules as a heading. Each block runs from that heading to the next heading's
 * opening rule, and any indented lines at its start are component entries. A heading that names a
 * licence yields one record per component, all sharing the block text. Any other block yields one
 * record, named after its first component or, when it has none, after its heading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace IxdeLor.Services
{
    /// <summary>
    /// One component entry read from the THIRD-PARTY-NOTICES.txt shipped beside the executable.
    /// </summary>
    public sealed record AcknowledgedComponent(string Name, string Licence, string Copyright, string Text);

    /// <summary>
    /// Reads the shipped notices file and splits it into its individually delimited blocks.
    /// </summary>
    public static class ThirdPartyNotices
    {
        public static string FilePath => Path.Combine(AppContext.BaseDirectory, "THIRD-PARTY-NOTICES.txt");

        /// <summary>
        /// Reads the whole file, or returns null when it is missing or cannot be read.
        /// </summary>
        public static string? ReadAll()
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath) : null; }
            // An unreadable file is treated as an absent one.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only runs of 40 or more dashes count as rules, so shorter dash lines stay part of the
        /// notice text.
        /// </summary>
        private static bool IsRule(string line) => line.Length >= 40 && line.All(c => c == '-');

        /// <summary>
        /// Splits the notices into their blocks, each headed by a line between two dashed rules.
        /// </summary>
        public static List<AcknowledgedComponent> Parse(string notices)
        {
            var blocks = new List<AcknowledgedComponent>();
            if (string.IsNullOrEmpty(notices)) return blocks;

            // CRLF is normalised first; a trailing '\r' would stop a dash line from passing
            // IsRule.
            var lines = notices.Replace("\r\n", "\n").Split('\n');
            var headings = new List<(int Rule, string Heading)>();
            // The bound keeps i + 2 inside the array, so the closing rule is always present.
            for (int i = 0; i + 2 < lines.Length; i++)
                if (IsRule(lines[i]) && lines[i + 1].Trim().Length > 0 && IsRule(lines[i + 2]))
                    headings.Add((i, lines[i + 1].Trim()));

            for (int h = 0; h < headings.Count; h++)
            {
                // Skipping three lines passes over the opening rule, the heading and the closing
                // rule.
                int start = headings[h].Rule + 3;
                // The last heading's block runs to the end of the file.
                int end = h + 1 < headings.Count ? headings[h + 1].Rule : lines.Length;
                var block = lines[start..end].ToList();
                while (block.Count > 0 && block[0].Trim().Length == 0) block.RemoveAt(0);

                var components = new List<string>();
                // Component lines start with two spaces and are not blank; the first blank or
                // unindented line ends the list, and everything after it is the licence text.
                while (block.Count > 0 && block[0].StartsWith("  ") && block[0].Trim().Length > 0)
                {
                    components.Add(block[0].Trim());
                    block.RemoveAt(0);
                }
                string text = string.Join("\n", block).Trim();
                string heading = headings[h].Heading;

                if (heading.StartsWith("Components licensed under the ", StringComparison.OrdinalIgnoreCase))
                {
                    // "Components licensed under the MIT License" gives "MIT". "…the Apache
                    // License, Version 2.0" does not end in " License", but the replacement below
                    // turns it into "Apache 2.0".
                    string licence = heading["Components licensed under the ".Length..];
                    if (licence.EndsWith(" License", StringComparison.OrdinalIgnoreCase))
                        licence = licence[..^" License".Length];
                    licence = licence.Replace(" License, Version", "");
                    foreach (var component in components)
                    {
                        int gap = component.IndexOf("  ", StringComparison.Ordinal);
                        string name = gap > 0 ? component[..gap].Trim() : component;
                        string copyright = gap > 0 ? component[gap..].Trim() : "";
                        blocks.Add(new AcknowledgedComponent(name, licence, copyright, text));
                    }
                }
                else if (components.Count > 0)
                {
                    blocks.Add(new AcknowledgedComponent(
                        components[0],
                        text.Contains("UBUNTU FONT LICENCE", StringComparison.OrdinalIgnoreCase)
                            ? "Ubuntu Font Licence 1.0" : heading,
                        string.Join(" ", components.Skip(1)),
                        text));
                }
                else if (text.Length > 0)
                {
                    blocks.Add(new AcknowledgedComponent(heading, "", "", text));
                }
            }
            return blocks;
        }
    }
}
