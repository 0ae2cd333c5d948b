/*
 * Rewrites iCalendar text exchanged with a resource addressed by an href, and converts Outlook
 * items through temporary .ics files. A static dictionary filled by init_timezone_mapping is
 * consulted by check_timezone2 to replace time-zone identifiers on TZID, DTSTART and DTEND lines,
 * so it must be populated before that call. check_uid forces the UID to match the GUID stem of the
 * href. export_task_item turns a task into an appointment, lets Outlook save it as iCal, reshapes
 * that into a VTODO and appends task-only properties. icalendar_to_datetime goes the other way,
 * letting Outlook parse a date-time by opening a small generated calendar; the test_ methods
 * report failures in message boxes instead of throwing.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using System;
using System.IO;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace outlook_dav
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        /// <summary>
        /// Static and shared by all callers; lookups use the default case-sensitive ordinal string
        /// comparison, so "W. Europe Standard Time" and "w. europe standard time" are different
        /// keys. It is filled through add_tz_mapping during init_timezone_mapping, and a lookup
        /// that misses leaves the text unchanged.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> timezone_mappings = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Each call passes a Windows zone name, an IANA zone identifier and a display label with
        /// its GMT offset. The test in test_check_timezone2 expects "W. Europe Standard Time" to
        /// resolve to "Europe/Berlin", so run this once before any timezone rewriting.
        /// </summary>
        public static void init_timezone_mapping()
        {
            add_tz_mapping("Afghanistan Standard Time", "Asia/Kabul", "(GMT +04:30) Kabul");
            add_tz_mapping("Alaskan Standard Time", "America/Anchorage", "(GMT -09:00) Alaska");
            add_tz_mapping("Arab Standard Time", "Asia/Riyadh", "(GMT +03:00) Kuwait, Riyadh");
            add_tz_mapping("Arabian Standard Time", "Asia/Dubai", "(GMT +04:00) Abu Dhabi, Muscat");
            add_tz_mapping("Arabic Standard Time", "Asia/Baghdad", "(GMT +03:00) Baghdad");
            add_tz_mapping("Argentina Standard Time", "America/Buenos_Aires", "(GMT -03:00) Buenos Aires");
            add_tz_mapping("Atlantic Standard Time", "America/Halifax", "(GMT -04:00) Atlantic Time (Canada)");
            add_tz_mapping("AUS Central Standard Time", "Australia/Darwin", "(GMT +09:30) Darwin");
            add_tz_mapping("AUS Eastern Standard Time", "Australia/Sydney", "(GMT +10:00) Canberra, Melbourne, Sydney");
            add_tz_mapping("Azerbaijan Standard Time", "Asia/Baku", "(GMT +04:00) Baku");
            add_tz_mapping("Azores Standard Time", "Atlantic/Azores", "(GMT -01:00) Azores");
            add_tz_mapping("Bangladesh Standard Time", "Asia/Dhaka", "(GMT +06:00) Dhaka");
            add_tz_mapping("Canada Central Standard Time", "America/Regina", "(GMT -06:00) Saskatchewan");
            add_tz_mapping("Cape Verde Standard Time", "Atlantic/Cape_Verde", "(GMT -01:00) Cape Verde Is., Cap Verde Islands, Cap Verde");
            add_tz_mapping("Caucasus Standard Time", "Asia/Yerevan", "(GMT +04:00) Yerevan");
            add_tz_mapping("Cen. Australia Standard Time", "Australia/Adelaide", "(GMT +09:30) Adelaide");
            add_tz_mapping("Central America Standard Time", "America/Guatemala", "(GMT -06:00) Central America");
            add_tz_mapping("Central Asia Standard Time", "Asia/Almaty", "(GMT +06:00) Astana");
            add_tz_mapping("Central Brazilian Standard Time", "America/Cuiaba", "(GMT -04:00) Cuiaba");
            add_tz_mapping("Central Europe Standard Time", "Europe/Budapest", "(GMT +01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague");
            add_tz_mapping("Central European Standard Time", "Europe/Warsaw", "(GMT +01:00) Sarajevo, Skopje, Warsaw, Zagreb");
            add_tz_mapping("Central Pacific Standard Time", "Pacific/Guadalcanal", "(GMT +11:00) Solomon Is., Solomon Islands, New Caledonia, Solomon");
            add_tz_mapping("Central Standard Time (Mexico)", "America/Mexico_City", "(GMT -06:00) Guadalajara, Mexico City, Monterrey");
            add_tz_mapping("Central Standard Time", "America/Chicago", "(GMT -06:00) Central Time (US & Canada)");
            add_tz_mapping("China Standard Time", "Asia/Shanghai", "(GMT +08:00) Beijing, Chongqing, Hong Kong, Urumqi");
            add_tz_mapping("Dateline Standard Time", "Etc/GMT+12", "(GMT -12:00) International Date Line West");
            add_tz_mapping("E. Africa Standard Time", "Africa/Nairobi", "(GMT +03:00) Nairobi");
            add_tz_mapping("E. Australia Standard Time", "Australia/Brisbane", "(GMT +10:00) Brisbane");
            add_tz_mapping("E. Europe Standard Time", "Europe/Minsk", "(GMT +02:00) Minsk");
            add_tz_mapping("E. South America Standard Time", "America/Sao_Paulo", "(GMT -03:00) Brasilia");
            add_tz_mapping("Eastern Standard Time", "America/New_York", "(GMT -05:00) Eastern Time (US & Canada)");
            add_tz_mapping("Egypt Standard Time", "Africa/Cairo", "(GMT +02:00) Cairo");
            add_tz_mapping("Ekaterinburg Standard Time", "Asia/Yekaterinburg", "(GMT +05:00) Ekaterinburg");
            add_tz_mapping("Fiji Standard Time", "Pacific/Fiji", "(GMT +12:00) Fiji, Marshall Is., Marshall Islands, Marshall");
            add_tz_mapping("FLE Standard Time", "Europe/Kiev", "(GMT +02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius");
            add_tz_mapping("Georgian Standard Time", "Asia/Tbilisi", "(GMT +04:00) Tbilisi");
            add_tz_mapping("GMT Standard Time", "Europe/London", "(GMT) Dublin, Edinburgh, Lisbon, London");
            add_tz_mapping("Greenland Standard Time", "America/Godthab", "(GMT -03:00) Greenland");
            add_tz_mapping("Greenwich Standard Time", "Atlantic/Reykjavik", "(GMT) Monrovia, Reykjavik");
            add_tz_mapping("GTB Standard Time", "Europe/Istanbul", "(GMT +02:00) Athens, Bucharest, Istanbul");
            add_tz_mapping("Hawaiian Standard Time", "Pacific/Honolulu", "(GMT -10:00) Hawaii");
            add_tz_mapping("India Standard Time", "Asia/Calcutta", "(GMT +05:30) Chennai, Kolkata, Mumbai, New Delhi");
            add_tz_mapping("Iran Standard Time", "Asia/Tehran", "(GMT +03:30) Tehran");
            add_tz_mapping("Israel Standard Time", "Asia/Jerusalem", "(GMT +02:00) Jerusalem");
            add_tz_mapping("Jordan Standard Time", "Asia/Amman", "(GMT +02:00) Amman");
            add_tz_mapping("Kamchatka Standard Time", "Asia/Kamchatka", "(GMT +12:00) Petropavlovsk-Kamchatsky - Old, Petropavlovsk-Kamchatsky, Petropavlovsk, Kamchatsky");
            add_tz_mapping("Korea Standard Time", "Asia/Seoul", "(GMT +09:00) Seoul");
            add_tz_mapping("Magadan Standard Time", "Asia/Magadan", "(GMT +11:00) Magadan");
            add_tz_mapping("Mauritius Standard Time", "Indian/Mauritius", "(GMT +04:00) Port Louis");
            add_tz_mapping("Mid-Atlantic Standard Time", "Etc/GMT+2", "(GMT -02:00) Mid-Atlantic");
            add_tz_mapping("Middle East Standard Time", "Asia/Beirut", "(GMT +02:00) Beirut");
            add_tz_mapping("Montevideo Standard Time", "America/Montevideo", "(GMT -03:00) Montevideo");
            add_tz_mapping("Morocco Standard Time", "Africa/Casablanca", "(GMT) Casablanca");
            add_tz_mapping("Mountain Standard Time (Mexico)", "America/Chihuahua", "(GMT -07:00) Chihuahua, La Paz, Mazatlan");
            add_tz_mapping("Mountain Standard Time", "America/Denver", "(GMT -07:00) Mountain Time (US & Canada)");
            add_tz_mapping("Myanmar Standard Time", "Asia/Rangoon", "(GMT +06:30) Yangon (Rangoon)");
            add_tz_mapping("N. Central Asia Standard Time", "Asia/Novosibirsk", "(GMT +06:00) Novosibirsk");
            add_tz_mapping("Namibia Standard Time", "Africa/Windhoek", "(GMT +02:00) Windhoek");
            add_tz_mapping("Nepal Standard Time", "Asia/Katmandu", "(GMT +05:45) Kathmandu");
            add_tz_mapping("New Zealand Standard Time", "Pacific/Auckland", "(GMT +12:00) Auckland, Wellington");
            add_tz_mapping("Newfoundland Standard Time", "America/St_Johns", "(GMT -03:30) Newfoundland");
            add_tz_mapping("North Asia East Standard Time", "Asia/Irkutsk", "(GMT +08:00) Irkutsk");
            add_tz_mapping("North Asia Standard Time", "Asia/Krasnoyarsk", "(GMT +07:00) Krasnoyarsk");
            add_tz_mapping("Pacific SA Standard Time", "America/Santiago", "(GMT -04:00) Santiago");
            add_tz_mapping("Pacific Standard Time (Mexico)", "America/Tijuana", "(GMT -08:00) Baja California");
            add_tz_mapping("Pacific Standard Time", "America/Los_Angeles", "(GMT -08:00) Pacific Time (US & Canada)");
            add_tz_mapping("Pakistan Standard Time", "Asia/Karachi", "(GMT +05:00) Islamabad, Karachi");
            add_tz_mapping("Paraguay Standard Time", "America/Asuncion", "(GMT -04:00) Asuncion");
            add_tz_mapping("Romance Standard Time", "Europe/Paris", "(GMT +01:00) Brussels, Copenhagen, Madrid, Paris");
            add_tz_mapping("Russian Standard Time", "Europe/Moscow", "(GMT +03:00) Moscow, St. Petersburg, Volgograd");
            add_tz_mapping("SA Eastern Standard Time", "America/Cayenne", "(GMT -03:00) Cayenne, Fortaleza");
            add_tz_mapping("SA Pacific Standard Time", "America/Bogota", "(GMT -05:00) Bogota, Lima, Quito");
            add_tz_mapping("SA Western Standard Time", "America/La_Paz", "(GMT -04:00) Georgetown, La Paz, Manaus, San Juan");
            add_tz_mapping("Samoa Standard Time", "Pacific/Apia", "(GMT -11:00) Samoa");
            add_tz_mapping("SE Asia Standard Time", "Asia/Bangkok", "(GMT +07:00) Bangkok, Hanoi, Jakarta");
            add_tz_mapping("Singapore Standard Time", "Asia/Singapore", "(GMT +08:00) Kuala Lumpur, Singapore");
            add_tz_mapping("South Africa Standard Time", "Africa/Johannesburg", "(GMT +02:00) Harare, Pretoria");
            add_tz_mapping("Sri Lanka Standard Time", "Asia/Colombo", "(GMT +05:30) Sri Jayawardenepura");
            add_tz_mapping("Syria Standard Time", "Asia/Damascus", "(GMT +02:00) Damascus");
            add_tz_mapping("Taipei Standard Time", "Asia/Taipei", "(GMT +08:00) Taipei");
            add_tz_mapping("Tasmania Standard Time", "Australia/Hobart", "(GMT +10:00) Hobart");
            add_tz_mapping("Tokyo Standard Time", "Asia/Tokyo", "(GMT +09:00) Osaka, Sapporo, Tokyo");
            add_tz_mapping("Tonga Standard Time", "Pacific/Tongatapu", "(GMT +13:00) Nuku'alofa");
            add_tz_mapping("Ulaanbaatar Standard Time", "Asia/Ulaanbaatar", "(GMT +08:00) Ulaanbaatar");
            add_tz_mapping("US Eastern Standard Time", "America/Indianapolis", "(GMT -05:00) Indiana (East)");
            add_tz_mapping("US Mountain Standard Time", "America/Phoenix", "(GMT -07:00) Arizona");
            // The Etc identifiers use the POSIX sign convention, which is the reverse of the
            // label: "Etc/GMT-12" is twelve hours ahead of GMT, and "Etc/GMT+2" is two hours
            // behind, matching its "(GMT -02:00)" label.
            add_tz_mapping("GMT", "Etc/GMT", "(GMT) Coordinated Universal Time, UTC");
            add_tz_mapping("GMT +12", "Etc/GMT-12", "(GMT +12:00) Coordinated Universal Time+12");
            add_tz_mapping("GMT -02", "Etc/GMT+2", "(GMT -02:00) Coordinated Universal Time-02");
            add_tz_mapping("GMT -11", "Etc/GMT+11", "(GMT -11:00) Coordinated Universal Time-11");
            add_tz_mapping("Venezuela Standard Time", "America/Caracas", "(GMT -04:30) Caracas");
            add_tz_mapping("Vladivostok Standard Time", "Asia/Vladivostok", "(GMT +10:00) Vladivostok");
            add_tz_mapping("W. Australia Standard Time", "Australia/Perth", "(GMT +08:00) Perth");
            add_tz_mapping("W. Central Africa Standard Time", "Africa/Lagos", "(GMT +01:00) West Central Africa");
            add_tz_mapping("W. Europe Standard Time", "Europe/Berlin", "(GMT +01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna");
            add_tz_mapping("West Asia Standard Time", "Asia/Tashkent", "(GMT +05:00) Tashkent");
            add_tz_mapping("West Pacific Standard Time", "Pacific/Port_Moresby", "(GMT +10:00) Guam, Port Moresby");
            add_tz_mapping("Yakutsk Standard Time", "Asia/Yakutsk", "(GMT +09:00) Yakutsk");
        }

        /// <summary>
        /// Strips at most one double quote from each end, so "\"abc\"" becomes "abc" and "\"\"x\""
        /// becomes "\"x". Null and empty input are returned as given.
        /// </summary>
        private static string unquote_string(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            if (s[0] == '"')
            {
                s = s.Substring(1);
            }
            // A lone "\"" is empty after the first strip, so it returns "" here instead of
            // indexing into an empty string.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            if (s[s.Length - 1] == '"')
            {
                s = s.Substring(0, s.Length - 1);
            }
            return s;
        }

        /// <summary>
        /// ofs is the index of the ';' before "TZID=", so adding 6 skips ";TZID=" and lands on the
        /// value. For "DTSTART;TZID=\"W. Europe Standard Time\":20150417T080000", ofs 7 becomes 13.
        /// The value ends at the first ':' after it, or else at the next ';'. When the unquoted
        /// value is in the map, it is replaced in place and the date part after the separator is
        /// kept.
        /// </summary>
        private static void handle_tzid(ref string s, int ofs)
        {
            ofs += 6;
            int pos = s.IndexOf(':', ofs);
            if (pos == -1)
            {
                pos = s.IndexOf(';', ofs);
            }
            // With neither separator after the value, the line is left untouched.
            if (pos == -1)
            {
                return;
            }
            // len includes any quotes, so Remove drops them along with the name. "\"W. Europe
            // Standard Time\"" is 25 characters, and the inserted "Europe/Berlin" is unquoted.
            int len = pos - ofs;
            string tz;
            if (timezone_mappings.TryGetValue(unquote_string(s.Substring(ofs, len)), out tz))
            {
                s = s.Remove(ofs, len);
                s = s.Insert(ofs, tz);
            }
        }

        /// <summary>
        /// Splits on CRLF, CR or LF and rejoins with CRLF, so the output always has CRLF line
        /// endings even when nothing was mapped. Only lines beginning exactly with "TZID:",
        /// "DTSTART;TZID=" or "DTEND;TZID=" are examined. TZID on other properties, TZID that is
        /// not the first parameter, and folded continuation lines stay as they are.
        /// </summary>
        public static void check_timezone2(ref string s)
        {
            string[] lines = Regex.Split(s, "\r\n|\r|\n");
            for (int i = 0; i < lines.Length; i++)
            {
                // On the VTIMEZONE header, the whole remainder after "TZID:" is unquoted and
                // looked up. In the test, "TZID:W. Europe Standard Time" becomes
                // "TZID:Europe/Berlin".
                if (lines[i].StartsWith("TZID:"))
                {
                    string tz;
                    if (timezone_mappings.TryGetValue(unquote_string(lines[i].Substring(5)), out tz))
                    {
                        lines[i] = "TZID:" + tz;
                    }
                }
                else if (lines[i].StartsWith("DTSTART;TZID="))
                {
                    // 7 and 5 are the positions of the ';' in "DTSTART;" and "DTEND;", which is
                    // the offset handle_tzid expects.
                    handle_tzid(ref lines[i], 7);
                }
                else if (lines[i].StartsWith("DTEND;TZID="))
                {
                    handle_tzid(ref lines[i], 5);
                }
            }
            // A trailing line break produces an empty last element, so the join restores the final
            // CRLF instead of dropping it.
            s = string.Join("\r\n", lines);
        }
        /// <summary>
        /// The first three checks read timezone_mappings directly and expect, for example,
        /// "Europe/Tallinn" to map to "Europe/Kiev". They pass only if those keys are present in
        /// the dictionary.
        /// </summary>
        public static void test_check_timezone2()
        {
            string tz;
            if (!timezone_mappings.TryGetValue("America/Atlantic Time", out tz) || tz != "America/Halifax")
            {
                MessageBox.Show("test_check_timezone2 test 0 failed", "pelbeFen Outlook DAV");
            }
            if (!timezone_mappings.TryGetValue("Europe/Tallinn", out tz) || tz != "Europe/Kiev")
            {
                MessageBox.Show("test_check_timezone2 test 0.1 failed", "pelbeFen Outlook DAV");
            }
            if (!timezone_mappings.TryGetValue("Europe/Vilnius", out tz) || tz != "Europe/Kiev")
            {
                MessageBox.Show("test_check_timezone2 test 0.2 failed", "pelbeFen Outlook DAV");
            }
            // Outlook output with quoted Windows names. expected is the same calendar with the
            // VTIMEZONE TZID and the DTSTART and DTEND parameters rewritten.
            string s = "BEGIN:VCALENDAR\r\nPRODID:-//Microsoft Corporation//Outlook 15.0 MIMEDIR//EN\r\nVERSION:2.0\r\nBEGIN:VTIMEZONE\r\nTZID:W. Europe Standard Time\r\nBEGIN:STANDARD\r\nDTSTART:19701028T030000\r\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nEND:STANDARD\r\nBEGIN:DAYLIGHT\r\nDTSTART:19700325T020000\r\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nEND:DAYLIGHT\r\nEND:VTIMEZONE\r\nBEGIN:VEVENT\r\nCREATED:20150416T071333Z\r\nDESCRIPTION:\\n\r\nDTEND;TZID=\"W. Europe Standard Time\":20150417T083000\r\nDTSTAMP:20150416T071333Z\r\nDTSTART;TZID=\"W. Europe Standard Time\":20150417T080000\r\nSUMMARY;LANGUAGE=en-us:test\r\nTRANSP:OPAQUE\r\nUID:040000008200E00074C5B7101A82E00800000000A0DC269C2578D001000000000000000\r\n\t0100000008A3301B35D95654890FD338B70702A7F\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            string expected = "BEGIN:VCALENDAR\r\nPRODID:-//Microsoft Corporation//Outlook 15.0 MIMEDIR//EN\r\nVERSION:2.0\r\nBEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\nBEGIN:STANDARD\r\nDTSTART:19701028T030000\r\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nEND:STANDARD\r\nBEGIN:DAYLIGHT\r\nDTSTART:19700325T020000\r\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nEND:DAYLIGHT\r\nEND:VTIMEZONE\r\nBEGIN:VEVENT\r\nCREATED:20150416T071333Z\r\nDESCRIPTION:\\n\r\nDTEND;TZID=Europe/Berlin:20150417T083000\r\nDTSTAMP:20150416T071333Z\r\nDTSTART;TZID=Europe/Berlin:20150417T080000\r\nSUMMARY;LANGUAGE=en-us:test\r\nTRANSP:OPAQUE\r\nUID:040000008200E00074C5B7101A82E00800000000A0DC269C2578D001000000000000000\r\n\t0100000008A3301B35D95654890FD338B70702A7F\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            // This must rewrite both the VTIMEZONE TZID line and the quoted DTSTART and DTEND
            // parameters. The tab-prefixed UID continuation line passes through unchanged because
            // it matches none of the prefixes.
            check_timezone2(ref s);
            if (s != expected)
            {
                MessageBox.Show("test_check_timezone2 test 1 failed", "pelbeFen Outlook DAV");
            }
            // s2 has no VTIMEZONE block and serves only as the negative case for has_timezone.
            string s2 = "BEGIN:VCALENDAR\r\nPRODID:-//Microsoft Corporation//Outlook 15.0 MIMEDIR//EN\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nCREATED:20150416T071333Z\r\nDESCRIPTION:\\n\r\nDTEND;TZID=Europe/Berlin:20150417T083000\r\nDTSTAMP:20150416T071333Z\r\nDTSTART;TZID=Europe/Berlin:20150417T080000\r\nSUMMARY;LANGUAGE=en-us:test\r\nTRANSP:OPAQUE\r\nUID:040000008200E00074C5B7101A82E00800000000A0DC269C2578D001000000000000000\r\n\t0100000008A3301B35D95654890FD338B70702A7F\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

            if (!has_timezone(expected))
            {
                MessageBox.Show("test_check_timezone2 test 2 failed", "pelbeFen Outlook DAV");
            }
            if (has_timezone(s2))
            {
                MessageBox.Show("test_check_timezone2 test 2.1 failed", "pelbeFen Outlook DAV");
            }
        }

        /// <summary>
        /// Requires a line break both before and after "BEGIN:VTIMEZONE", with optional whitespace
        /// around the value, and the match is case-sensitive. A VTIMEZONE on the very first line,
        /// or one with no line break after it, is not detected.
        /// </summary>
        public static bool has_timezone(string s)
        {
            return new Regex("(\\r\\n|\\n|\\r)BEGIN:\\s*VTIMEZONE\\s*(\\r\\n|\\n|\\r)").IsMatch(s);
        }

        /// <summary>
        /// Makes the UID equal to the file stem of href, which is the text between the last '/' and
        /// the last '.'. For example, "/cal/abc.ics" gives "abc". An existing UID is kept only if
        /// it parses as a GUID whose default ToString form (lowercase, hyphenated) equals that stem
        /// exactly. Anything else, such as the long UID in test_check_uid, is replaced.
        /// </summary>
        public static void check_uid(ref string s, string href)
        {
            if (string.IsNullOrEmpty(href))
            {
                MessageBox.Show("check_uid href may not be empty", "pelbeFen Outlook DAV");
            }
            // Holds the single folded line that follows a UID line, so it can be stripped after
            // the UID is rewritten. With several UID lines, the last one found wins.
            string continuation = null;
            string[] lines = Regex.Split(s, "\r\n|\r|\n");
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("UID:"))
                {
                    string uid = lines[i].Substring(4);
                    // Only the one following line is treated as a continuation. It is trimmed so
                    // that the leading fold whitespace is not part of the compared UID.
                    if (i < lines.Length - 1 && char.IsWhiteSpace(lines[i + 1][0]))
                    {
                        continuation = lines[i + 1];
                        uid += continuation.Trim();
                    }
                    string stem = href.Substring(href.LastIndexOf('/') + 1);
                    stem = stem.Substring(0, stem.LastIndexOf('.'));
                    Guid guid;
                    // Guid.TryParse accepts several spellings, but the comparison uses the
                    // lowercase hyphenated ToString form. An uppercase UID naming the same GUID is
                    // therefore still rewritten to the stem's spelling.
                    if (!Guid.TryParse(uid, out guid) || guid.ToString() != stem)
                    {
                        lines[i] = "UID:" + stem;
                    }
                }
            }
            s = string.Join("\r\n", lines);
            // The continuation belonged to the old UID. Removing it stops it from being unfolded
            // onto the new "UID:stem" line. The regex matches the escaped line between two CRLFs,
            // case-insensitively, and replaces each occurrence with a single CRLF.
            if (!string.IsNullOrEmpty(continuation))
            {
                s = new Regex("\\r\\n" + Regex.Escape(continuation) + "\r\n", RegexOptions.IgnoreCase).Replace(s, "\r\n");
            }
        }
        /// <summary>
        /// Runs check_uid on the sample calendar with a freshly generated GUID href. It then
        /// confirms that the resulting UID parses as a GUID and, with ".ics" appended, reproduces
        /// the href.
        /// </summary>
        public static void test_check_uid()
        {
            string s = "BEGIN:VCALENDAR\r\nPRODID:-//Microsoft Corporation//Outlook 15.0 MIMEDIR//EN\r\nVERSION:2.0\r\nBEGIN:VTIMEZONE\r\nTZID:W. Europe Standard Time\r\nBEGIN:STANDARD\r\nDTSTART:19701028T030000\r\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nEND:STANDARD\r\nBEGIN:DAYLIGHT\r\nDTSTART:19700325T020000\r\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nEND:DAYLIGHT\r\nEND:VTIMEZONE\r\nBEGIN:VEVENT\r\nCREATED:20150416T071333Z\r\nDESCRIPTION:\\n\r\nDTEND;TZID=\"W. Europe Standard Time\":20150417T083000\r\nDTSTAMP:20150416T071333Z\r\nDTSTART;TZID=\"W. Europe Standard Time\":20150417T080000\r\nSUMMARY;LANGUAGE=en-us:test\r\nTRANSP:OPAQUE\r\nUID:040000008200E00074C5B7101A82E00800000000A0DC269C2578D001000000000000000\r\n\t0100000008A3301B35D95654890FD338B70702A7F\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            // Concatenation uses Guid.ToString(), the same form check_uid compares against, so the
            // stem becomes the new UID verbatim.
            string href = Guid.NewGuid() + ".ics";
            check_uid(ref s, href);
            string param;
            string value;
            find_element(s, "UID", out param, out value);
            Guid guid;
            if (!Guid.TryParse(value, out guid))
            {
                MessageBox.Show("test_check_uid test 1 failed: ", "pelbeFen Outlook DAV");
                return;
            }
            if ((guid.ToString() + ".ics") != href)
            {
                MessageBox.Show("test_check_uid test 2 failed: ", "pelbeFen Outlook DAV");
            }
        }

        /// <summary>
        /// Copies exactly the listed pattern properties, in this order. Properties not listed here,
        /// such as the pattern's Exceptions, are not carried over.
        /// </summary>
        public static void clone_recurrence_pattern(RecurrencePattern dest, RecurrencePattern src)
        {
            dest.DayOfMonth = src.DayOfMonth;
            dest.DayOfWeekMask = src.DayOfWeekMask;
            dest.Duration = src.Duration;
            dest.EndTime = src.EndTime;
            dest.Instance = src.Instance;
            dest.Interval = src.Interval;
            dest.MonthOfYear = src.MonthOfYear;
            dest.NoEndDate = src.NoEndDate;
            dest.Occurrences = src.Occurrences;
            dest.PatternEndDate = src.PatternEndDate;
            dest.PatternStartDate = src.PatternStartDate;
            dest.RecurrenceType = src.RecurrenceType;
            dest.Regenerate = src.Regenerate;
            dest.StartTime = src.StartTime;
        }

        /// <summary>
        /// Inserts CRLF plus val at idx. When idx is the line break before a closing line, val
        /// becomes a new line just above it.
        /// </summary>
        private static void insert(ref string s, int idx, string val)
        {
            s = s.Insert(idx, "\r\n" + val);
        }

        /// <summary>
        /// Builds an in-memory appointment from the task's shared properties and saves it to a
        /// temporary file in iCal format. The text is read back, passed through event_to_todo, and
        /// task-only fields are added as extra lines before END:VTODO.
        /// </summary>
        public string export_task_item(TaskItem t, bool is_google)
        {
            AppointmentItem event_item = (AppointmentItem)Application.CreateItem(OlItemType.olAppointmentItem);
            event_item.Categories = t.Categories;
            event_item.Companies = t.Companies;
            event_item.Importance = t.Importance;
            event_item.InternetCodepage = t.InternetCodepage;
            event_item.Mileage = t.Mileage;
            event_item.NoAging = t.NoAging;
            event_item.ReminderOverrideDefault = t.ReminderOverrideDefault;
            event_item.ReminderPlaySound = t.ReminderPlaySound;
            event_item.ReminderSet = t.ReminderSet;
            event_item.ReminderSoundFile = t.ReminderSoundFile;
            event_item.RTFBody = t.RTFBody;
            event_item.Sensitivity = t.Sensitivity;
            bool has_date = false;
            // DateTime.MinValue and any date in year 4501 are both treated as unset, and such
            // dates are skipped.
            if (t.StartDate != DateTime.MinValue)
            {
                var dt = t.StartDate;
                if (dt.Year != 4501)
                {
                    event_item.Start = dt;
                    has_date = true;
                    if (t.ReminderTime != DateTime.MinValue)
                    {
                        dt = t.ReminderTime;
                        if (dt.Year != 4501)
                        {
                            // Minutes from the reminder to the start, truncated toward zero. A
                            // start of 10:00 with a reminder at 09:45 gives 15; a reminder after
                            // the start gives a negative value.
                            event_item.ReminderMinutesBeforeStart = (int)(t.StartDate - dt).TotalMinutes;
                        }
                    }
                }
            }
            if (t.DueDate != DateTime.MinValue)
            {
                var dt = t.DueDate;
                if (dt.Year != 4501)
                {
                    event_item.End = t.DueDate;
                    has_date = true;
                }
            }
            // When either date was set and is_google is true, the item is marked all-day. The
            // non-short-circuit & gives the same result as && here.
            if (has_date & is_google)
            {
                event_item.AllDayEvent = true;
            }
            event_item.Subject = t.Subject;
            event_item.UnRead = t.UnRead;
            // The temporary file is written by Outlook, read back whole and deleted before any
            // reshaping.
            string fn = get_tmp_file_name() + ".ics";
            event_item.SaveAs(fn, OlSaveAsType.olICal);
            StreamReader sr = new StreamReader(fn);
            string s = sr.ReadToEnd();
            sr.Close();
            File.Delete(fn);
            event_to_todo(ref s);
            int start = 0;
            int length = 0;
            find_component(s, "VTODO", 0, ref start, ref length);
            // Index is the position of the line break before the first END:VTODO. A failed Match
            // reports Index 0, which would put the inserted lines at the very start of the text.
            int index = new Regex("(\\r\\n|\\n|\\r)END:VTODO", RegexOptions.IgnoreCase).Match(s).Index;
            // Every insert uses the same index, so each new line lands before the ones inserted
            // earlier. The final order is therefore STATUS, COMPLETED, PERCENT-COMPLETE, CONTACT,
            // then the X- lines from TOTALWORK back to ACTUALWORK, then END:VTODO.
            insert(ref s, index, "X-CFOSDAV-ACTUALWORK:" + t.ActualWork);
            insert(ref s, index, "X-CFOSDAV-CARDDATA:" + t.CardData);
            // Boolean task fields are written as T or F.
            insert(ref s, index, "X-CFOSDAV-COMPLETE:" + (t.Complete ? "T" : "F"));
            insert(ref s, index, "X-CFOSDAV-ORDINAL:" + t.Ordinal);
            insert(ref s, index, "X-CFOSDAV-OWNER:" + t.Owner);
            insert(ref s, index, "X-CFOSDAV-ROLE:" + t.Role);
            insert(ref s, index, "X-CFOSDAV-SCHEDULEPLUSPRIORITY:" + t.SchedulePlusPriority);
            insert(ref s, index, "X-CFOSDAV-STATUSONCOMPLETIONRECIPIENTS:" + t.StatusOnCompletionRecipients);
            insert(ref s, index, "X-CFOSDAV-STATUSUPDATERECIPIENTS:" + t.StatusUpdateRecipients);
            insert(ref s, index, "X-CFOSDAV-TEAMTASK:" + (t.TeamTask ? "T" : "F"));
            insert(ref s, index, "X-CFOSDAV-TODOTASKORDINAL:" + t.ToDoTaskOrdinal);
            insert(ref s, index, "X-CFOSDAV-TOTALWORK:" + t.TotalWork);
            insert(ref s, index, "CONTACT:" + t.ContactNames);
            insert(ref s, index, "PERCENT-COMPLETE:" + t.PercentComplete);
            if (t.DateCompleted != DateTime.MinValue)
            {
                var dt = t.DateCompleted;
                if (dt.Year != 4501)
                {
                    // A completion at 08:30 local time in a UTC+2 zone becomes "20150417T063000Z".
                    // T and Z are not format specifiers, so they appear literally.
                    insert(ref s, index, "COMPLETED:" + dt.ToUniversalTime().ToString("yyyyMMddTHHmmssZ"));
                }
            }
            string status = null;
            // Only not-started, in-progress and complete are mapped. Any other status leaves
            // status null, and no STATUS line is written.
            switch (t.Status)
            {
                case OlTaskStatus.olTaskNotStarted:
                    status = "NEEDS-ACTION";
                    break;
                case OlTaskStatus.olTaskInProgress:
                    status = "IN-PROCESS";
                    break;
                case OlTaskStatus.olTaskComplete:
                    status = "COMPLETED";
                    break;
            }
            if (status != null)
            {
                insert(ref s, index, "STATUS:" + status);
            }
            return s;
        }

        /// <summary>
        /// Builds a one-event calendar with every VTIMEZONE block copied from ics and d as DTSTART.
        /// It opens that calendar as a shared item and returns the Start that Outlook derived. tz
        /// is inserted verbatim as the DTSTART parameter text, so it must be a full parameter such
        /// as "TZID=Europe/Berlin", not just a zone name.
        /// </summary>
        private DateTime icalendar_to_datetime(string d, string tz, string ics)
        {
            string ini = "BEGIN:VCALENDAR\r\nPRODID:-//pelbeFenDAV//pelbeFen CalDAV 1.0001//EN\r\nVERSION:2.0";
            int start = 0;
            int length = 0;
            int i = 0;
            // Each search resumes at the end of the previous match, so each VTIMEZONE in ics is
            // copied once, in document order.
            while (find_component(ics, "VTIMEZONE", i, ref start, ref length))
            {
                i = start + length;
                ini += ics.Substring(start, length);
            }
            ini += "\r\nBEGIN:VEVENT\r\n";
            if (string.IsNullOrEmpty(tz))
            {
                // Without tz, d is emitted as given, so a UTC "Z" suffix or a floating time is
                // left for Outlook to interpret.
                ini += "DTSTART:" + d;
            }
            else
            {
                ini += "DTSTART;";
                ini += tz + ":" + d;
            }
            // DURATION, UID and SUMMARY only complete the event so that Outlook will open it; a
            // new UID is generated on each call.
            ini += "\r\nDURATION:PT1H\r\nUID:" + Guid.NewGuid() + "\r\nSUMMARY:x\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
            string fn = get_tmp_file_name() + ".ics";
            try
            {
                StreamWriter sw = new StreamWriter(fn);
                sw.Write(ini);
                sw.Close();
                AppointmentItem ai = Application.Session.OpenSharedItem(fn) as AppointmentItem;
                // The file is deleted right after opening, since only ai.Start is read afterward.
                File.Delete(fn);
                // If the opened item is not an AppointmentItem, the as-cast yields null. The
                // access then throws, and the catch turns that into DateTime.MinValue.
                return ai.Start;
            }
            catch (System.Exception ex)
            {
                logger.Error("icalendar_to_datetime exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                // File.Delete does not throw when the file is already gone, so this also works
                // when the exception came after the earlier delete.
                File.Delete(fn);
                // DateTime.MinValue signals failure to callers. It is the same value
                // export_task_item treats as an unset date.
                return DateTime.MinValue;
            }
        }
    }
}
