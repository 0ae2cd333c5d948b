// Stand-in for Outlook's reading of iCalendar and vCard files: one "NAME;PARAM=x:value"
// line taken apart, shared by the iCalendar and vCard code.

using System;
using System.Collections.Generic;
using System.Text;

namespace outlook_stub
{
    internal class content_line
    {
        internal string name;
        internal Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal string value;

        // Null when the line has no ':' after its name and parameters. A group prefix such as
        // "item1." is dropped from the name; a parameter without '=' (vCard 2.1's PREF,
        // INTERNET, QUOTED-PRINTABLE) is kept with an empty value.
        internal static content_line parse(string line)
        {
            int i = 0;
            while (i < line.Length && line[i] != ';' && line[i] != ':')
            {
                i++;
            }
            content_line c = new content_line();
            c.name = line.Substring(0, i).Trim().ToUpperInvariant();
            int dot = c.name.LastIndexOf('.');
            if (dot >= 0)
            {
                c.name = c.name.Substring(dot + 1);
            }
            while (i < line.Length && line[i] == ';')
            {
                i++;
                int start = i;
                bool quoted = false;
                while (i < line.Length && (quoted || (line[i] != ';' && line[i] != ':')))
                {
                    if (line[i] == '"')
                    {
                        quoted = !quoted;
                    }
                    i++;
                }
                string p = line.Substring(start, i - start);
                int eq = p.IndexOf('=');
                string key = (eq < 0 ? p : p.Substring(0, eq)).Trim();
                string val = eq < 0 ? "" : p.Substring(eq + 1).Trim();
                if (key.Length == 0)
                {
                    continue;
                }
                if (eq < 0 && !c.parameters.ContainsKey(key))
                {
                    c.parameters[key] = "";
                }
                else if (eq >= 0)
                {
                    c.parameters[key] = c.parameters.ContainsKey(key) && c.parameters[key].Length > 0 ? c.parameters[key] + "," + val : val;
                }
            }
            if (i >= line.Length)
            {
                return null;
            }
            c.value = line.Substring(i + 1);
            return c;
        }

        internal string parameter(string key)
        {
            string v;
            if (!parameters.TryGetValue(key, out v))
            {
                return null;
            }
            return v.Trim('"');
        }

        // Backslash escapes of RFC 5545 / RFC 6350 text: \\ \; \, \n \N.
        internal static string unescape(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' || n == 'N' ? '\n' : n);
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        // Splits at each separator that is not escaped with a backslash; the parts stay escaped.
        internal static List<string> split(string s, char separator)
        {
            List<string> parts = new List<string>();
            int start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\')
                {
                    i++;
                }
                else if (s[i] == separator)
                {
                    parts.Add(s.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        internal static string[] split_lines(string text)
        {
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }
    }
}
