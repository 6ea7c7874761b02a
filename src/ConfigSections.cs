using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaFix
{
    // Section names sort as text, so they are numbered with a leading zero.
    // Since the section name is the key of its settings, a file that still holds
    // a section under its old name without the zero has that header renamed to
    // the new name, as long as the new name is not there yet.
    static class ConfigSections
    {
        public static string Renumber(string text, IList<string> sections, out int renamed)
        {
            renamed = 0;
            for (int i = 0; i < sections.Count; i++)
            {
                string s = sections[i];
                // Only numbered names like "01 - X" are considered. Nothing is renamed when the
                // new header already exists, so saved values are never overwritten.
                if (s == null || s.Length < 2 || s[0] != '0' || HasHeader(text, s)) continue;
                string old = s.Substring(1);
                // Matches a whole header line, allowing spaces and tabs around it and a trailing
                // \r for CRLF files.
                Regex oldHeader = new Regex(@"^[ \t]*\[" + Regex.Escape(old) + @"\][ \t]*(?=\r?$)", RegexOptions.Multiline);
                if (!oldHeader.IsMatch(text)) continue;
                // Only the first such header is renamed. Spaces before it on that line are
                // dropped.
                text = oldHeader.Replace(text, "[" + s + "]", 1);
                renamed++;
            }
            return text;
        }

        static bool HasHeader(string text, string section)
        {
            return new Regex(@"^[ \t]*\[" + Regex.Escape(section) + @"\][ \t]*(?=\r?$)", RegexOptions.Multiline).IsMatch(text);
        }
    }
}
