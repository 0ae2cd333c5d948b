// Stand-in for Outlook's vCard export (SaveAs olVCard, vCard 2.1) and import
// (OpenSharedItem, vCard 2.1 or 3.0) of contacts, in the plain form Outlook writes.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace outlook_stub
{
    internal static class vcard
    {
        private const int max_line = 76;

        /// <summary>
        /// Only the name, full name, first email address and revision time are written, where
        /// Outlook's vCard export also writes the phone numbers, addresses and other fields a
        /// contact holds.
        /// </summary>
        internal static void write(string path, contact_item c)
        {
            List<string> lines = new List<string>();
            lines.Add("BEGIN:VCARD");
            lines.Add("VERSION:2.1");
            add(lines, "N;LANGUAGE=en-us", escape(c.LastName) + ";" + escape(c.FirstName));
            add(lines, "FN", c.FullName);
            if (!string.IsNullOrEmpty(c.Email1Address))
            {
                add(lines, "EMAIL;PREF;INTERNET", c.Email1Address);
            }
            lines.Add("X-MS-OL-DEFAULT-POSTAL-ADDRESS:0");
            lines.Add("REV:" + c.LastModificationTime.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            lines.Add("END:VCARD");
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        }

        private static string escape(string s)
        {
            return (s ?? "").Replace(";", "\\;");
        }

        // Plain when the value is printable ASCII of at most 75 characters, else
        // quoted-printable UTF-8 with soft line breaks, no line over 76 characters.
        private static void add(List<string> lines, string head, string value)
        {
            value = value ?? "";
            bool ascii = true;
            foreach (char ch in value)
            {
                if (ch < 0x20 || ch > 0x7e)
                {
                    ascii = false;
                }
            }
            if (ascii && value.Length <= 75)
            {
                lines.Add(head + ":" + value);
                return;
            }
            bool non_ascii = false;
            foreach (char ch in value)
            {
                if (ch > 0x7e)
                {
                    non_ascii = true;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            StringBuilder line = new StringBuilder(head + ";ENCODING=QUOTED-PRINTABLE" + (non_ascii ? ";CHARSET=utf-8" : "") + ":");
            for (int k = 0; k < bytes.Length; k++)
            {
                bool last = k == bytes.Length - 1;
                string token = qp_token(bytes[k], line.Length == 0 || last);
                if (line.Length + token.Length + (last ? 0 : 1) > max_line)
                {
                    line.Append('=');
                    lines.Add(line.ToString());
                    line.Clear();
                    token = qp_token(bytes[k], true);
                }
                line.Append(token);
            }
            lines.Add(line.ToString());
        }

        // A space is written as =20 at the start or end of a line, where it could be lost.
        private static string qp_token(byte b, bool at_edge)
        {
            if ((b > 0x20 && b < 0x7f && b != (byte)'=') || (b == 0x20 && !at_edge))
            {
                return ((char)b).ToString();
            }
            return "=" + b.ToString("X2");
        }

        /// <summary>
        /// Only N, the first FN and the first EMAIL of the first complete card are taken; every
        /// other property is ignored, where Outlook imports them as well.
        /// </summary>
        internal static contact_item read(string text, contact_item c)
        {
            List<string> lines = logical_lines(text);
            bool in_card = false;
            bool card_read = false;
            bool email_read = false;
            bool fn_read = false;
            foreach (string line in lines)
            {
                content_line p = content_line.parse(line);
                if (p == null)
                {
                    continue;
                }
                if (p.name == "BEGIN" && string.Equals(p.value.Trim(), "VCARD", StringComparison.OrdinalIgnoreCase))
                {
                    in_card = !card_read;
                    continue;
                }
                if (p.name == "END" && string.Equals(p.value.Trim(), "VCARD", StringComparison.OrdinalIgnoreCase))
                {
                    if (in_card)
                    {
                        card_read = true;
                    }
                    in_card = false;
                    continue;
                }
                if (!in_card)
                {
                    continue;
                }
                string value = decode(p);
                if (p.name == "N")
                {
                    List<string> parts = content_line.split(value, ';');
                    c.LastName = content_line.unescape(parts[0]);
                    c.FirstName = parts.Count > 1 ? content_line.unescape(parts[1]) : "";
                }
                else if (p.name == "FN" && !fn_read)
                {
                    c.FullName = content_line.unescape(value);
                    fn_read = true;
                }
                else if (p.name == "EMAIL" && !email_read)
                {
                    c.Email1Address = content_line.unescape(value).Trim();
                    email_read = true;
                }
            }
            if (!card_read)
            {
                throw new ArgumentException("no complete VCARD");
            }
            return c;
        }

        // Joins quoted-printable soft line breaks and folded lines.
        private static List<string> logical_lines(string text)
        {
            List<string> lines = new List<string>();
            bool open_qp = false;
            foreach (string raw in content_line.split_lines(text))
            {
                if (open_qp && lines.Count > 0)
                {
                    string prev = lines[lines.Count - 1];
                    lines[lines.Count - 1] = prev.Substring(0, prev.Length - 1) + raw;
                }
                else if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && lines.Count > 0)
                {
                    lines[lines.Count - 1] += raw.Substring(1);
                }
                else if (raw.Trim().Length > 0)
                {
                    lines.Add(raw);
                }
                else
                {
                    continue;
                }
                string current = lines[lines.Count - 1];
                open_qp = current.EndsWith("=") && is_qp(current);
            }
            return lines;
        }

        private static bool is_qp(string line)
        {
            int colon = line.IndexOf(':');
            return colon > 0 && line.Substring(0, colon).IndexOf("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string decode(content_line p)
        {
            bool qp = string.Equals(p.parameter("ENCODING"), "QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase) || p.parameters.ContainsKey("QUOTED-PRINTABLE");
            if (!qp)
            {
                return p.value;
            }
            Encoding encoding = Encoding.UTF8;
            string charset = p.parameter("CHARSET");
            if (!string.IsNullOrEmpty(charset))
            {
                try
                {
                    encoding = Encoding.GetEncoding(charset);
                }
                catch (ArgumentException)
                {
                }
            }
            List<byte> bytes = new List<byte>();
            string v = p.value;
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] == '=' && i + 2 < v.Length && Uri.IsHexDigit(v[i + 1]) && Uri.IsHexDigit(v[i + 2]))
                {
                    bytes.Add(byte.Parse(v.Substring(i + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 2;
                }
                else
                {
                    int len = char.IsHighSurrogate(v[i]) && i + 1 < v.Length ? 2 : 1;
                    bytes.AddRange(Encoding.UTF8.GetBytes(v.Substring(i, len)));
                    i += len - 1;
                }
            }
            return encoding.GetString(bytes.ToArray());
        }
    }
}
