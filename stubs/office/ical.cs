// Stand-in for Outlook's iCalendar export (SaveAs olICal) and import (OpenSharedItem) of
// appointments, in the plain form Outlook writes.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ol = Microsoft.Office.Interop.Outlook;

namespace outlook_stub
{
    internal static class ical
    {
        private const string utc_format = "yyyyMMdd'T'HHmmss'Z'";
        private const string date_format = "yyyyMMdd";

        /// <summary>
        /// Every timed value is written as UTC with a "Z" suffix and no VTIMEZONE block, and body,
        /// location and attendees are left out. Outlook's own iCalendar export writes a VTIMEZONE
        /// with TZID-qualified times and includes location and body text.
        /// </summary>
        internal static void write(string path, appointment_item a)
        {
            List<string> lines = new List<string>();
            lines.Add("BEGIN:VCALENDAR");
            lines.Add("PRODID:-//Microsoft Corporation//Outlook 16.0 MIMEDIR//EN");
            lines.Add("VERSION:2.0");
            lines.Add("METHOD:PUBLISH");
            lines.Add("BEGIN:VEVENT");
            lines.Add("CLASS:" + class_of(a.Sensitivity));
            lines.Add("CREATED:" + utc(a.created));
            if (a.AllDayEvent)
            {
                DateTime end = a.End.Date > a.Start.Date ? a.End.Date : a.Start.Date.AddDays(1);
                lines.Add("DTEND;VALUE=DATE:" + end.ToString(date_format, CultureInfo.InvariantCulture));
            }
            else
            {
                lines.Add("DTEND:" + utc(a.End));
            }
            lines.Add("DTSTAMP:" + utc(DateTime.Now));
            if (a.AllDayEvent)
            {
                lines.Add("DTSTART;VALUE=DATE:" + a.Start.Date.ToString(date_format, CultureInfo.InvariantCulture));
            }
            else
            {
                lines.Add("DTSTART:" + utc(a.Start));
            }
            lines.Add("LAST-MODIFIED:" + utc(a.LastModificationTime));
            lines.Add("PRIORITY:" + priority_of(a.Importance));
            lines.Add("SEQUENCE:0");
            lines.Add("SUMMARY;LANGUAGE=en-us:" + escape(a.Subject));
            lines.Add("TRANSP:OPAQUE");
            lines.Add("UID:" + a.uid);
            if (!string.IsNullOrEmpty(a.Categories))
            {
                List<string> categories = new List<string>();
                foreach (string c in a.Categories.Split(','))
                {
                    if (c.Trim().Length > 0)
                    {
                        categories.Add(escape(c.Trim()));
                    }
                }
                if (categories.Count > 0)
                {
                    lines.Add("CATEGORIES:" + string.Join(",", categories));
                }
            }
            if (a.ReminderSet)
            {
                int n = a.ReminderMinutesBeforeStart;
                lines.Add("BEGIN:VALARM");
                lines.Add("TRIGGER:" + (n >= 0 ? "-PT" + n : "PT" + (-n)) + "M");
                lines.Add("ACTION:DISPLAY");
                lines.Add("DESCRIPTION:Reminder");
                lines.Add("END:VALARM");
            }
            lines.Add("END:VEVENT");
            lines.Add("END:VCALENDAR");

            StringBuilder sb = new StringBuilder();
            foreach (string line in lines)
            {
                sb.Append(fold(line));
                sb.Append("\r\n");
            }
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string utc(DateTime t)
        {
            return t.ToUniversalTime().ToString(utc_format, CultureInfo.InvariantCulture);
        }

        private static string class_of(ol.OlSensitivity s)
        {
            if (s == ol.OlSensitivity.olPrivate)
            {
                return "PRIVATE";
            }
            if (s == ol.OlSensitivity.olConfidential)
            {
                return "CONFIDENTIAL";
            }
            return "PUBLIC";
        }

        private static int priority_of(ol.OlImportance i)
        {
            if (i == ol.OlImportance.olImportanceHigh)
            {
                return 1;
            }
            if (i == ol.OlImportance.olImportanceLow)
            {
                return 9;
            }
            return 5;
        }

        // RFC 5545 text: backslash, semicolon, comma and line breaks escaped.
        private static string escape(string s)
        {
            if (s == null)
            {
                return "";
            }
            return s.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }

        // Lines longer than 75 octets go on in lines that start with a space; a character's
        // UTF-8 bytes are never split.
        private static string fold(string line)
        {
            StringBuilder sb = new StringBuilder();
            int octets = 0;
            for (int i = 0; i < line.Length; i++)
            {
                int len = char.IsHighSurrogate(line[i]) && i + 1 < line.Length ? 2 : 1;
                int bytes = Encoding.UTF8.GetByteCount(line.Substring(i, len));
                if (octets + bytes > 75)
                {
                    sb.Append("\r\n ");
                    octets = 1;
                }
                sb.Append(line, i, len);
                octets += bytes;
                i += len - 1;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Only the first complete VEVENT is read, and from it only SUMMARY, UID, CATEGORIES,
        /// CLASS, PRIORITY, the start and end, and the first alarm's relative TRIGGER. Outlook's
        /// own import of a shared item also fills location and body text. Text without a complete
        /// VEVENT raises ArgumentException here, where Outlook raises a COM exception.
        /// </summary>
        internal static appointment_item read(string text, appointment_item a)
        {
            List<string> lines = unfold(text);
            Stack<string> components = new Stack<string>();
            Dictionary<string, string> standard_offsets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, content_line> props = new Dictionary<string, content_line>();
            string tzid = null;
            bool in_event = false;
            bool event_read = false;
            bool in_first_alarm = false;
            bool alarm_read = false;
            content_line trigger = null;

            foreach (string line in lines)
            {
                content_line c = content_line.parse(line);
                if (c == null)
                {
                    continue;
                }
                string top = components.Count > 0 ? components.Peek() : "";
                if (c.name == "BEGIN")
                {
                    string comp = c.value.Trim().ToUpperInvariant();
                    if (comp == "VEVENT" && !event_read)
                    {
                        in_event = true;
                    }
                    if (comp == "VALARM" && in_event && top == "VEVENT" && !alarm_read)
                    {
                        in_first_alarm = true;
                    }
                    if (comp == "VTIMEZONE")
                    {
                        tzid = null;
                    }
                    components.Push(comp);
                    continue;
                }
                if (c.name == "END")
                {
                    string comp = c.value.Trim().ToUpperInvariant();
                    while (components.Count > 0 && components.Pop() != comp)
                    {
                    }
                    if (comp == "VEVENT" && in_event)
                    {
                        in_event = false;
                        event_read = true;
                    }
                    if (comp == "VALARM" && in_first_alarm)
                    {
                        in_first_alarm = false;
                        alarm_read = true;
                    }
                    continue;
                }
                if (top == "VEVENT" && in_event)
                {
                    if (!props.ContainsKey(c.name))
                    {
                        props[c.name] = c;
                    }
                }
                else if (top == "VALARM" && in_first_alarm && c.name == "TRIGGER" && trigger == null)
                {
                    trigger = c;
                }
                else if (top == "VTIMEZONE" && c.name == "TZID")
                {
                    tzid = c.value.Trim();
                }
                else if (top == "STANDARD" && c.name == "TZOFFSETTO" && tzid != null && !standard_offsets.ContainsKey(tzid))
                {
                    standard_offsets[tzid] = c.value.Trim();
                }
            }
            if (!event_read)
            {
                throw new ArgumentException("no complete VEVENT");
            }

            content_line p;
            a.Subject = props.TryGetValue("SUMMARY", out p) ? content_line.unescape(p.value) : "";
            if (props.TryGetValue("UID", out p) && p.value.Trim().Length > 0)
            {
                a.uid = p.value.Trim();
            }
            if (props.TryGetValue("CATEGORIES", out p))
            {
                List<string> categories = new List<string>();
                foreach (string c in content_line.split(p.value, ','))
                {
                    string name = content_line.unescape(c).Trim();
                    if (name.Length > 0)
                    {
                        categories.Add(name);
                    }
                }
                a.Categories = string.Join(", ", categories);
            }
            if (props.TryGetValue("CLASS", out p))
            {
                string v = p.value.Trim().ToUpperInvariant();
                a.Sensitivity = v == "PRIVATE" ? ol.OlSensitivity.olPrivate : v == "CONFIDENTIAL" ? ol.OlSensitivity.olConfidential : ol.OlSensitivity.olNormal;
            }
            if (props.TryGetValue("PRIORITY", out p))
            {
                int prio;
                if (int.TryParse(p.value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out prio))
                {
                    a.Importance = prio >= 1 && prio <= 4 ? ol.OlImportance.olImportanceHigh : prio >= 6 && prio <= 9 ? ol.OlImportance.olImportanceLow : ol.OlImportance.olImportanceNormal;
                }
            }

            bool start_is_date = false;
            bool has_start = props.TryGetValue("DTSTART", out p);
            DateTime start = has_start ? date_of(p, standard_offsets, out start_is_date) : item.none_date;
            DateTime end;
            bool end_is_date;
            if (props.TryGetValue("DTEND", out p))
            {
                end = date_of(p, standard_offsets, out end_is_date);
            }
            else if (has_start && props.TryGetValue("DURATION", out p))
            {
                end = start + duration_of(p.value);
            }
            else if (has_start && start_is_date)
            {
                // RFC 5545: a date start without end or duration lasts one day.
                end = start.AddDays(1);
            }
            else
            {
                end = start;
            }
            a.AllDayEvent = start_is_date;
            a.Start = to_minute(start);
            a.End = to_minute(end);

            a.ReminderSet = false;
            if (trigger != null && !string.Equals(trigger.parameter("VALUE"), "DATE-TIME", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    a.ReminderMinutesBeforeStart = (int)Math.Round(-duration_of(trigger.value).TotalMinutes);
                    a.ReminderSet = true;
                }
                catch (ArgumentException)
                {
                }
            }
            return a;
        }

        private static List<string> unfold(string text)
        {
            List<string> lines = new List<string>();
            foreach (string raw in content_line.split_lines(text))
            {
                if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && lines.Count > 0)
                {
                    lines[lines.Count - 1] += raw.Substring(1);
                }
                else if (raw.Trim().Length > 0)
                {
                    lines.Add(raw);
                }
            }
            return lines;
        }

        private static DateTime to_minute(DateTime t)
        {
            long ticks = t.Ticks + TimeSpan.TicksPerMinute / 2;
            return new DateTime(ticks - ticks % TimeSpan.TicksPerMinute, t.Kind);
        }

        // A DTSTART / DTEND value as local time: UTC ("...Z"), floating, with TZID, or a date.
        private static DateTime date_of(content_line c, Dictionary<string, string> standard_offsets, out bool is_date)
        {
            string v = c.value.Trim();
            is_date = string.Equals(c.parameter("VALUE"), "DATE", StringComparison.OrdinalIgnoreCase) || v.Length == 8;
            DateTime t;
            if (is_date)
            {
                if (!DateTime.TryParseExact(v, date_format, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                {
                    throw new ArgumentException("bad date: " + v);
                }
                return DateTime.SpecifyKind(t, DateTimeKind.Local);
            }
            bool is_utc = v.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            if (is_utc)
            {
                v = v.Substring(0, v.Length - 1);
            }
            if (!DateTime.TryParseExact(v, new string[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                throw new ArgumentException("bad date-time: " + c.value);
            }
            if (is_utc)
            {
                return DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime();
            }
            string tzid = c.parameter("TZID");
            if (string.IsNullOrEmpty(tzid))
            {
                return DateTime.SpecifyKind(t, DateTimeKind.Local);
            }
            TimeZoneInfo zone = null;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(tzid);
            }
            catch (Exception)
            {
            }
            if (zone != null)
            {
                if (zone.IsInvalidTime(t))
                {
                    t = t.AddHours(1);
                }
                return TimeZoneInfo.ConvertTimeToUtc(t, zone).ToLocalTime();
            }
            string offset;
            TimeSpan span;
            if (standard_offsets.TryGetValue(tzid, out offset) && offset_of(offset, out span))
            {
                return DateTime.SpecifyKind(t - span, DateTimeKind.Utc).ToLocalTime();
            }
            return DateTime.SpecifyKind(t, DateTimeKind.Local);
        }

        // "+0100", "-0530", "+013000"
        private static bool offset_of(string s, out TimeSpan span)
        {
            span = TimeSpan.Zero;
            Match m = Regex.Match(s, "^([+-])(\\d\\d)(\\d\\d)(\\d\\d)?$");
            if (!m.Success)
            {
                return false;
            }
            span = new TimeSpan(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0);
            if (m.Groups[1].Value == "-")
            {
                span = -span;
            }
            return true;
        }

        // RFC 5545 duration: [+-]P[nW][nD][T[nH][nM][nS]]
        private static TimeSpan duration_of(string s)
        {
            Match m = Regex.Match(s.Trim(), "^([+-])?P(?:(\\d+)W)?(?:(\\d+)D)?(?:T(?:(\\d+)H)?(?:(\\d+)M)?(?:(\\d+)S)?)?$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new ArgumentException("bad duration: " + s);
            }
            TimeSpan d = TimeSpan.Zero;
            if (m.Groups[2].Success)
            {
                d += TimeSpan.FromDays(7 * int.Parse(m.Groups[2].Value));
            }
            if (m.Groups[3].Success)
            {
                d += TimeSpan.FromDays(int.Parse(m.Groups[3].Value));
            }
            if (m.Groups[4].Success)
            {
                d += TimeSpan.FromHours(int.Parse(m.Groups[4].Value));
            }
            if (m.Groups[5].Success)
            {
                d += TimeSpan.FromMinutes(int.Parse(m.Groups[5].Value));
            }
            if (m.Groups[6].Success)
            {
                d += TimeSpan.FromSeconds(int.Parse(m.Groups[6].Value));
            }
            return m.Groups[1].Value == "-" ? -d : d;
        }
    }
}
