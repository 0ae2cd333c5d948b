/*
 * Raw iCalendar and vCard text is handled here as plain strings, with regular expressions that
 * find, remove and insert property lines, swap VTODO and VEVENT, join quoted-printable soft
 * breaks, and rewrite timezone years and e-mail parameters so Outlook will import the text.
 * import_task_item ties several of these together: it turns a to-do into an event, writes it to a
 * temporary .ics file, lets Outlook open it as an appointment, copies the fields onto a new task,
 * and reads the custom properties back with find_element. Alongside sit DPAPI-backed SecureString
 * storage, folder and registry path lookups, a self-closing message box and small string checks.
 * The test_ methods and do_all_tests run fixed inputs through these helpers and report each
 * mismatch in a message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Timers;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security;
using System.Text;
using System.Globalization;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using Outlook = Microsoft.Office.Interop.Outlook;
using File = System.IO.File;
using System.Security.Cryptography.X509Certificates;

namespace outlook_dav
{
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        /// <summary>
        /// Runs icalendar_to_datetime on a calendar with a Europe/Berlin VTIMEZONE and reports a
        /// mismatch in a message box; nothing is thrown or returned.
        /// </summary>
        private void test_icalendar_to_datetime()
        {
            string s = "BEGIN:VCALENDAR\r\nPRODID:-//Google Inc//Google Calendar 70.9054//EN\r\nVERSION:2.0\r\nBEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\nX-LIC-LOCATION:Europe/Berlin\r\nBEGIN:DAYLIGHT\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nTZNAME:CEST\r\nDTSTART:19700329T020000\r\nRRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU\r\nEND:DAYLIGHT\r\nBEGIN:STANDARD\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nTZNAME:CET\r\nDTSTART:19701025T030000\r\nRRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=-1SU\r\nEND:STANDARD\r\nEND:VTIMEZONE\r\nBEGIN:VEVENT\r\nDTSTART;TZID=Europe/Berlin:20110320T180000\r\nDTEND;TZID=Europe/Berlin:20110329T220000\r\nSUMMARY:Blockshot Probe\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

            // The whole calendar text is passed as the third argument, so the TZID parameter can
            // be resolved against its VTIMEZONE block. The check expects minute 13 for an input of
            // 18:12:34.
            DateTime res = icalendar_to_datetime("20110320T181234", "TZID=Europe/Berlin", s);
            if (res.Year != 2011 || res.Month != 3 || res.Day != 20 || res.Hour != 18 || res.Minute != 13)
                MessageBox.Show("test_icalendar_to_datetime test 1 failed: " + res.ToString(), "pelbeFen Outlook DAV");

            // Trailing Z with no parameter is the UTC form. Either hour 19 or 20 is accepted for
            // 18:12 UTC.
            res = icalendar_to_datetime("20110320T181234Z", null, s);
            if (res.Year != 2011 || res.Month != 3 || res.Day != 20 || (res.Hour != 19 && res.Hour != 20) || res.Minute != 13)
                MessageBox.Show("test_icalendar_to_datetime test 2 failed: " + res.ToString(), "pelbeFen Outlook DAV");
        }

        /// <summary>
        /// Returns the first property line named name, which must follow a line break, so a
        /// property on the very first line is never found. The match is case-sensitive. On a miss
        /// it returns false with both outputs null.
        /// </summary>
        public static bool find_element(string ics, string name, out string param, out string val)
        {
            param = null;
            val = null;
            // Because [^:]+ also matches ';', one repetition takes the whole parameter list up to
            // the first ':'. The value is everything after that colon up to the end of the line,
            // so it may itself contain colons, as in MAILTO:x. Folded continuation lines are not
            // included.
            string pattern = "(\\r\\n|\\n|\\r)" + name + "(;[^:]+)*:([^\\r\\n]*)";
            // find "(\r\n|\n|\r)DTSTART;param=param(\r\n|\n|\r)"
            Regex r1 = new Regex(pattern);
            Match m1 = r1.Match(ics);
            if (!m1.Success)
                return false;
            // Group 2 keeps its leading ';', which is cut off here. Example:
            // "DTSTART;TZID=Europe/Berlin:20110320T180000" gives param "TZID=Europe/Berlin" and
            // val "20110320T180000".
            if (!string.IsNullOrEmpty(m1.Groups[2].Value))
                param = m1.Groups[2].Value.Substring(1);
            val = m1.Groups[3].Value;
            return true;
        }

        /// <summary>
        /// Deletes every line whose name matches case-insensitively, followed by optional spaces
        /// and ':' or ';', in any component. The line break before each removed line goes with it,
        /// so the next line keeps its own break: "\r\nDTSTART:x\na:bc\n" becomes "\na:bc\n".
        /// </summary>
        private static void remove_element(string name, ref string s)
        {
            Regex r = new Regex("(\\r\\n|\\n|\\r)" + name + "\\s*(:|;)[^\\r\\n]*", RegexOptions.IgnoreCase);
            s = r.Replace(s, "");
        }

        /// <summary>
        /// Inserts "name:val\r\n" directly after the first "BEGIN:itm" line, so it becomes that
        /// component's first property. The match is case-sensitive, and nothing changes if the line
        /// is missing.
        /// </summary>
        private static void add_item_element(ref string s, string itm, string name, string val)
        {
            // find "BEGIN:itm(\r\n|\r|\n)"
            Regex r = new Regex("BEGIN:" + itm + "(\r\n|\r|\n)");
            Match m = r.Match(s);
            if (!m.Success)
                return;
            // The alternation tries "\r\n" first, so a CRLF ending is consumed whole. Example:
            // "BEGIN:VCALENDAR\r\nVERSION:2.0" becomes "BEGIN:VCALENDAR\r\nX:Y\r\nVERSION:2.0".
            int idx = m.Index + m.Length;
            s = s.Insert(idx, name + ":" + val + "\r\n");
        }

        /// <summary>
        /// Removing first means no duplicate is left behind, even if the name already appeared
        /// inside a component. If there is no BEGIN:VCALENDAR line, the property ends up removed
        /// and not re-added.
        /// </summary>
        private static void add_calendar_element(ref string s, string name, string val)
        {
            remove_element(name, ref s);
            add_item_element(ref s, "VCALENDAR", name, val);
        }

        /// <summary>
        /// Checks find_element parsing of parameters and values, and the removal of named lines
        /// with their preceding break, under mixed line endings.
        /// </summary>
        private void test_find_remove_element()
        {
            string param;
            string val;

            if (!find_element("abc\r\nDTSTART;TZID=Europe/Berlin:20110320T180000\r", "DTSTART", out param, out val)
                || param != "TZID=Europe/Berlin" || val != "20110320T180000")
                MessageBox.Show("test_find_remove_element test 1 failed: " + param + "," + val, "pelbeFen Outlook DAV");

            if (!find_element("\r\nDTSTART:20110320T180000Z\nabc", "DTSTART", out param, out val)
                || !string.IsNullOrEmpty(param) || val != "20110320T180000Z")
                MessageBox.Show("test_find_remove_element test 2 failed: " + param + "," + val, "pelbeFen Outlook DAV");

            if (!find_element("\r\nORGANIZER;CN=jdoe:MAILTO:jdoe@mail.example\r\n", "ORGANIZER", out param, out val)
                || param != "CN=jdoe" || val != "MAILTO:jdoe@mail.example")
                MessageBox.Show("test_find_remove_element test 3 failed: " + param + "," + val, "pelbeFen Outlook DAV");

            // The removed line takes its leading "\r\n" but leaves the "\n" that ends it.
            string s = "\r\nDTSTART:20110320T180000Z\na:bc\n";
            remove_element("DTSTART", ref s);
            if (s != "\na:bc\n")
                MessageBox.Show("test_find_remove_element test 4 failed: " + s, "pelbeFen Outlook DAV");

            s = "\r\nORGANIZER;CN=jdoe:MAILTO:jdoe@mail.example\na:b\n";
            remove_element("ORGANIZER", ref s);
            if (s != "\na:b\n")
                MessageBox.Show("test_find_remove_element test 5 failed: " + s, "pelbeFen Outlook DAV");
        }

        /// <summary>
        /// Renames VTODO boundaries to VEVENT and DUE to DTEND, case-insensitively. The preceding
        /// break is normalised to CRLF. A BEGIN line at the very start of the string has no break
        /// before it and is not changed.
        /// </summary>
        public static void todo_to_event(ref string s)
        {
            s = new Regex("(\\r\\n|\\n|\\r)BEGIN:VTODO", RegexOptions.IgnoreCase).Replace(s, "\r\nBEGIN:VEVENT");
            s = new Regex("(\\r\\n|\\n|\\r)END:VTODO", RegexOptions.IgnoreCase).Replace(s, "\r\nEND:VEVENT");
            // $2 keeps whichever of ':' or ';' followed the name, so parameters survive:
            // "\nDUE;TZID=X:2011..." becomes "\r\nDTEND;TZID=X:2011...".
            s = new Regex("(\\r\\n|\\n|\\r)DUE(:|;)", RegexOptions.IgnoreCase).Replace(s, "\r\nDTEND$2");
        }

        public static void event_to_todo(ref string s)
        {
            s = new Regex("(\\r\\n|\\n|\\r)BEGIN:VEVENT", RegexOptions.IgnoreCase).Replace(s, "\r\nBEGIN:VTODO");
            s = new Regex("(\\r\\n|\\n|\\r)END:VEVENT", RegexOptions.IgnoreCase).Replace(s, "\r\nEND:VTODO");
            s = new Regex("(\\r\\n|\\n|\\r)DTEND(:|;)", RegexOptions.IgnoreCase).Replace(s, "\r\nDUE$2");
        }

        /// <summary>
        /// Outlook is made to parse the to-do as an appointment by converting it to a VEVENT,
        /// writing it to a temporary .ics file and calling OpenSharedItem. The appointment's fields
        /// are then copied to a new TaskItem. Task-only values come from the text with
        /// find_element. Any exception, including a failed cast or number parse, is logged and
        /// yields null.
        /// </summary>
        public Outlook.TaskItem import_task_item(string s)
        {
            int comp_start = 0, comp_end = 0;
            todo_to_event(ref s);
            find_component(s, "VEVENT", 0, ref comp_start, ref comp_end);
            s = new Regex("(\\r\\n|\\n|\\r)DUE(:|;)", RegexOptions.IgnoreCase).Replace(s, "\r\nDTEND$2", 1, comp_start);
            // get_tmp_file_name returns an unused path without the file, so the .ics extension can
            // be appended for OpenSharedItem to recognise the format.
            string fn = get_tmp_file_name() + ".ics";
            Outlook.AppointmentItem event_item = null;
            try
            {
                StreamWriter sw = new StreamWriter(fn);
                // Added just before writing, after BEGIN:VCALENDAR, replacing any existing copy of
                // the property.
                add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                sw.Write(s);
                sw.Close();
                // The file is only needed during OpenSharedItem, so it is deleted straight after.
                // If the result is not an appointment, the 'as' cast yields null and the first
                // property read below throws into the catch.
                event_item = Application.Session.OpenSharedItem(fn) as Outlook.AppointmentItem;
                File.Delete(fn);
                Outlook.TaskItem task = (Outlook.TaskItem)Application.CreateItem(Outlook.OlItemType.olTaskItem);
                task.Categories = event_item.Categories;
                task.Companies = event_item.Companies;
                task.Importance = event_item.Importance;
                task.InternetCodepage = event_item.InternetCodepage;
                task.Mileage = event_item.Mileage;
                task.NoAging = event_item.NoAging;
                task.ReminderOverrideDefault = event_item.ReminderOverrideDefault;
                task.ReminderPlaySound = event_item.ReminderPlaySound;
                task.ReminderSet = event_item.ReminderSet;
                task.ReminderSoundFile = event_item.ReminderSoundFile;
                task.RTFBody = event_item.RTFBody;
                task.Sensitivity = event_item.Sensitivity;
                if (event_item.Start > DateTime.MinValue && event_item.Start.Year != 4501) // bug in Outlook for Start = 31.12.4500
                {
                    task.StartDate = event_item.Start;
                    // Reminder time is the start minus the appointment's lead time. Start 10:00
                    // with 15 minutes gives 09:45.
                    task.ReminderTime = task.StartDate;
                    task.ReminderTime = task.ReminderTime.AddMinutes(-event_item.ReminderMinutesBeforeStart);
                }
                if (event_item.End > DateTime.MinValue && event_item.End.Year != 4501) // bug in Outlook for End = 31.12.4500
                    task.DueDate = event_item.End;
                task.Subject = event_item.Subject;
                task.UnRead = event_item.UnRead;
                // Saved after the standard fields. The values found below are set on the same
                // object before it is returned.
                task.Save();

                // These names are looked up in s, which still holds the original property names,
                // because only the VTODO, END and DUE lines were renamed.
                string param, sval;
                if (find_element(s, "X-CFOSDAV-ACTUALWORK", out param, out sval))
                    task.ActualWork = Convert.ToInt32(sval);
                if (find_element(s, "X-CFOSDAV-CARDDATA", out param, out sval))
                    task.CardData = sval;
                // Only the exact text "T" counts as true. Any other value sets false.
                if (find_element(s, "X-CFOSDAV-COMPLETE", out param, out sval))
                    task.Complete = sval == "T";
                if (find_element(s, "X-CFOSDAV-ORDINAL", out param, out sval))
                    task.Ordinal = Convert.ToInt32(sval);
                if (find_element(s, "X-CFOSDAV-OWNER", out param, out sval))
                    task.Owner = sval;
                if (find_element(s, "X-CFOSDAV-ROLE", out param, out sval))
                    task.Role = sval;
                if (find_element(s, "X-CFOSDAV-SCHEDULEPLUSPRIORITY", out param, out sval))
                    task.SchedulePlusPriority = sval;
                if (find_element(s, "X-CFOSDAV-STATUSONCOMPLETIONRECIPIENTS", out param, out sval))
                    task.StatusOnCompletionRecipients = sval;
                if (find_element(s, "X-CFOSDAV-STATUSUPDATERECIPIENTS", out param, out sval))
                    task.StatusUpdateRecipients = sval;
                if (find_element(s, "X-CFOSDAV-TEAMTASK", out param, out sval))
                    task.TeamTask = sval == "T";
                if (find_element(s, "X-CFOSDAV-TODOTASKORDINAL", out param, out sval))
                    task.ToDoTaskOrdinal = DateTime.Parse(sval);
                if (find_element(s, "X-CFOSDAV-TOTALWORK", out param, out sval))
                    task.TotalWork = Convert.ToInt32(sval);
                if (find_element(s, "CONTACT", out param, out sval))
                    task.ContactNames = sval; // separator is comma, see http://www.outlookform.com/a/contactnames.aspx
                if (find_element(s, "PERCENT-COMPLETE", out param, out sval))
                    task.PercentComplete = Convert.ToInt32(sval);
                // Values other than these three leave the task's status unchanged.
                if (find_element(s, "STATUS", out param, out sval))
                {
                    if (sval == "IN-PROCESS")
                        task.Status = Outlook.OlTaskStatus.olTaskInProgress;
                    else if (sval == "COMPLETED")
                        task.Status = Outlook.OlTaskStatus.olTaskComplete;
                    else if (sval == "NEEDS-ACTION")
                        task.Status = Outlook.OlTaskStatus.olTaskNotStarted;
                }
                // param may carry a TZID parameter, which icalendar_to_datetime resolves against
                // the VTIMEZONE in s.
                if (find_element(s, "COMPLETED", out param, out sval))
                    task.DateCompleted = icalendar_to_datetime(sval, param, s);

                return task;
            }
            catch (Exception ex)
            {
                // File.Delete does not throw when the file is already gone, so this also works
                // when the failure came after the delete above.
                logger.Error("import_task_item exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                File.Delete(fn);
                return null;
            }
        }

        /// <summary>
        /// Loads test.ics and test.vcf from the per-user data folder if present, lets Outlook open
        /// each through a temporary copy, deletes the resulting item and reports success or the
        /// exception text.
        /// </summary>
        public void read_test_items()
        {
            string fn = get_appdata_path() + "test.ics";
            if (File.Exists(fn))
            {
                try
                {
                    StreamReader sr = new StreamReader(fn);
                    string s = sr.ReadToEnd();
                    sr.Close();
                    add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                    string fn2 = get_tmp_file_name() + ".ics";
                    StreamWriter sw = new StreamWriter(fn2);
                    sw.Write(s);
                    sw.Close();
                    Outlook.AppointmentItem item = Application.Session.OpenSharedItem(fn2) as Outlook.AppointmentItem;
                    File.Delete(fn2);
                    item.Delete();
                    MessageBox.Show(fn + " imported successfully", "pelbeFen Outlook DAV");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not import " + fn + "\n" + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace, "pelbeFen Outlook DAV");
                }
            }

            fn = get_appdata_path() + "test.vcf";
            if (File.Exists(fn))
            {
                try
                {
                    StreamReader sr = new StreamReader(fn);
                    string s = sr.ReadToEnd();
                    sr.Close();
                    // A vCard has no BEGIN:VCALENDAR line, so this only removes an existing
                    // inspector property and inserts nothing.
                    add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                    string fn2 = get_tmp_file_name() + ".vcf";
                    StreamWriter sw = new StreamWriter(fn2);
                    sw.Write(s);
                    sw.Close();
                    Outlook.ContactItem item = Application.Session.OpenSharedItem(fn2) as Outlook.ContactItem;
                    File.Delete(fn2);
                    item.Delete();
                    MessageBox.Show(fn + " imported successfully", "pelbeFen Outlook DAV");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Could not import " + fn + "\n" + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace, "pelbeFen Outlook DAV");
                }
            }
        }

        /// <summary>
        /// Runs the key checks and every string-helper test. Failed checks only show message boxes;
        /// false is returned only when one of them throws.
        /// </summary>
        public bool do_all_tests()
        {
            try
            {
                string msg;
                string fn = @"s:\pelbefen\outlook_dav\test_key1.txt";
                // Each key check runs only if its file exists. The first file must be rejected and
                // the second accepted.
                if (File.Exists(fn) && check_key(fn, out msg))
                    MessageBox.Show("check_key test1 failed", "pelbeFen Outlook DAV");
                fn = @"s:\pelbefen\outlook_dav\test_key2.txt";
                if (File.Exists(fn) && !check_key(fn, out msg))
                    MessageBox.Show("check_key test2 failed", "pelbeFen Outlook DAV");

                test_find_remove_element();
                test_check_line_continuations();
                test_check_timezone();
                test_check_vcard();
                test_icalendar_to_datetime();
                test_check_timezone2();
                test_check_uid();
            }
            catch (Exception ex)
            {
                MessageBox.Show("do_all_tests exception: " + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace, "pelbeFen Outlook DAV");
                return false;
            }

            return true;
        }

        // https://stackoverflow.com/questions/818704/how-to-convert-securestring-to-system-string
        public static SecureString ToSecureString(string input)
        {
            // Copies the string character by character into a SecureString and seals it with
            // MakeReadOnly. A null input throws at ToCharArray.
            SecureString secure = new SecureString();
            foreach (char c in input.ToCharArray())
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Copies the secret into a BSTR and reads it back as a managed string. The finally block
        /// zeroes and frees the BSTR even if the read throws.
        /// </summary>
        public static string ToInsecureString(SecureString input)
        {
            string returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        /// <summary>
        /// Extra input to DPAPI Protect and Unprotect, set once in the static constructor. Both
        /// calls must use the same bytes, or stored values no longer decrypt.
        /// </summary>
        static byte[] entropy;

        static ThisAddIn()
        {
            entropy = Encoding.Unicode.GetBytes("outlook_caldav_shroud...");
        }

        // see https://blog.ndepend.com/encrypt-decrypt-secure-string-c/
        public static string EncryptString(System.Security.SecureString input)
        {
            // Encrypts the UTF-16 bytes with DPAPI in CurrentUser scope, so only the same Windows
            // user can decrypt them, and returns Base64 for storage in text.
            var encryptedBytes = ProtectedData.Protect(
                Encoding.Unicode.GetBytes(ToInsecureString(input)),
                entropy,
                DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Reverses EncryptString. Any failure, such as bad Base64, another user's data or other
        /// entropy, yields an empty SecureString instead of an exception.
        /// </summary>
        public static System.Security.SecureString DecryptString(string encryptedData)
        {
            try
            {
                var decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        /// <summary>
        /// Looks up a top-level window by its exact caption; the first argument is the class name,
        /// passed as zero to match any class.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
        static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);

        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// Windows message that asks a window to close, as if the user had closed it.
        /// </summary>
        const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Shows a blocking message box that closes itself after timeout milliseconds. A random
        /// number is appended to the caption so the timer can find this box by its caption. The
        /// one-shot timer fires on a worker thread and posts WM_CLOSE. If the user closes the box
        /// first, the lookup finds nothing.
        /// </summary>
        public static void message_box_timed(string msg, string caption, int timeout)
        {
            Random rnd = new Random();
            caption = caption + " (" + rnd.Next(0, 100000) + ")";
            System.Timers.Timer t = new System.Timers.Timer(timeout);
            t.AutoReset = false;
            t.Elapsed += (a, b) =>
            {
                IntPtr hnd = FindWindowByCaption(IntPtr.Zero, caption);
                if (hnd.ToInt32() != 0)
                    PostMessage(hnd, WM_CLOSE, 0, 0);
            };
            t.Enabled = true;
            MessageBox.Show(msg, caption);
        }

        // only absolute URLs are supported
        public static string host_relative_url(string url)
        {
            // For an absolute URL, scheme, user info, host and port are dropped, keeping path,
            // query and fragment in escaped form. Anything that does not parse as absolute is
            // returned unchanged.
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                return uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment,
                                         UriFormat.UriEscaped);
            return url;
        }

        // return registry key value as string; if the key or the value is not found, an empty string is returned
        private static string get_reg_key(string path, string alt_path, string name)
        {
            // we have to use OpenBaseKey because of registry redirection in WIN32 integration mode
            var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                              Microsoft.Win32.RegistryView.Registry32);
            // The 32-bit registry view is opened explicitly, so a 64-bit process reads the same
            // HKLM entries a 32-bit installer wrote. A missing subkey or value gives "".
            key = key.OpenSubKey(path);
            if (key == null)
                return "";
            var val = key.GetValue(name);
            string sval = (val != null ? Convert.ToString(val) : "");
            key.Close();
            return sval;
        }

        /// <summary>
        /// Reads install_dir from the registry and always returns it with a trailing backslash. An
        /// empty value shows a message and still returns "\\". An exception shows a message and
        /// returns null.
        /// </summary>
        public static string get_install_dir()
        {
            try
            {
                string path = "Software\\pelbeFen\\Outlook_dav";
                string alt_path = "Software\\Wow6432Node\\pelbeFen\\Outlook_dav";
                string res = get_reg_key(path, alt_path, "install_dir");
                if (string.IsNullOrEmpty(res))
                    MessageBox.Show("no install dir found, please re-install", "pelbeFen Outlook DAV");
                return (res.EndsWith("\\") ? res : res + "\\");
            }
            catch (Exception ex)
            {
                MessageBox.Show("get_install_dir: " + get_exception_msg(ex)
                                + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace, "pelbeFen Outlook DAV");
                return null;
            }
        }

        /// <summary>
        /// Builds the machine-wide data folder, creating each level if needed, and returns it
        /// ending in a backslash.
        /// </summary>
        public static string get_program_data_path()
        {
            string folder = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
                            + "pelbefen";
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            folder += "\\outlook_dav";
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder + "\\";
        }

        /// <summary>
        /// Same as get_program_data_path but under the per-user local application data folder. Test
        /// files and other per-user data go here.
        /// </summary>
        public static string get_appdata_path()
        {
            string folder = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                            + "pelbefen";
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            folder += "\\outlook_dav";
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
            return folder + "\\";
        }

        /// <summary>
        /// GetTempFileName creates an empty file to reserve a unique name. The file is deleted so
        /// callers can add their own extension and create it themselves.
        /// </summary>
        public static string get_tmp_file_name()
        {
            string fn = Path.GetTempFileName();
            File.Delete(fn);
            return fn;
        }

        public static bool is_valid_email(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the message of each nested InnerException to the outer one, giving "outer -&gt;
        /// inner -&gt; innermost".
        /// </summary>
        public static string get_exception_msg(Exception ex)
        {
            string s = ex.Message;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                s += " -> " + ex.Message;
            }
            return s;
        }

        /// <summary>
        /// Starts mshta with the setup page and folder name as two quoted arguments and returns
        /// without waiting for it.
        /// </summary>
        private void start_config(string folder_name)
        {
            // call setup/folder_setup.hta
            string setup_path = get_install_dir() + "folder_setup.hta";
            logger.Info("starting configuration in " + setup_path + " for folder " + folder_name);
            Process.Start(@"C:\WINDOWS\SYSTEM32\mshta.exe", "\"" + setup_path + "\" \"" + folder_name + "\"");
        }

        /// <summary>
        /// True if the text parses as an XML element. Only XmlException is turned into false; other
        /// exceptions propagate.
        /// </summary>
        private static bool is_xml(string xml)
        {
            try
            {
                XElement.Parse(xml);
                return true;
            }
            catch(XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities added next are not escaped again:
        /// "&lt;a&amp;b" becomes "&amp;lt;a&amp;amp;b".
        /// </summary>
        public static string xml_text(string s)
        {
            return s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;");
        }

        /// <summary>
        /// Appends a backslash only when missing, so path pieces can be concatenated safely.
        /// </summary>
        private static string add_bslash(string s)
        {
            if (!s.EndsWith("\\"))
                return s + "\\";
            return s;
        }

        /// <summary>
        /// Same as add_bslash, for '/'-separated URL paths.
        /// </summary>
        private static string add_slash(string s)
        {
            if (!s.EndsWith("/"))
                return s + "/";
            return s;
        }

        // https://domino-247.info/help/45/linecont.htm
        public static void check_line_continuations(ref string s)
        {
            // A line ending in '=' is a quoted-printable soft break and is joined with the next
            // line. This does not happen when the next line is empty or starts with whitespace.
            // After a merge i stays put, so a chain of continued lines collapses into one.
            var lines = Regex.Split(s, "\r\n|\n|\r");
            for (int i = 0; i < lines.Length; )
            {
                if (lines[i].EndsWith("=") && (i + 1 < lines.Length && !string.IsNullOrEmpty(lines[i + 1]) && !Char.IsWhiteSpace(lines[i + 1][0]))) // line continuation
                {
                    lines[i] = lines[i].Substring(0, lines[i].Length - 1) + lines[i + 1];
                    var l = new List<string>(lines);
                    l.RemoveAt(i + 1);
                    lines = l.ToArray();
                }
                else
                    i++;
            }

            // Lines are rejoined with "\n" whatever the input used. "a=\nb\r\nc" becomes "ab\nc",
            // and a trailing break survives as an empty last line.
            s = "";
            for (int i = 0; i < lines.Length; i++)
            {
                s += lines[i];
                if (i < lines.Length - 1)
                    s += "\n";
            }
        }

        /// <summary>
        /// Checks that soft breaks followed by \n, \r\n or \r are all joined and that the result
        /// uses only \n between lines.
        /// </summary>
        public static void test_check_line_continuations()
        {
            string s1 = "ADR;HOME;PREF;ENCODING=QUOTED-PRINTABLE:;;main street 1=0D=0A=\n12345 springfield;springfield;state;;Germany\r\nLABEL;HOME;PREF;ENCODING=QUOTED-PRINTABLE:main street 1=0D=0A=\r12345 springfield=0D=0A=\n=0D=0A=\nspringfield  state=0D=0A=\nGermany";
            string s2 = "ADR;HOME;PREF;ENCODING=QUOTED-PRINTABLE:;;main street 1=0D=0A12345 springfield;springfield;state;;Germany\nLABEL;HOME;PREF;ENCODING=QUOTED-PRINTABLE:main street 1=0D=0A12345 springfield=0D=0A=0D=0Aspringfield  state=0D=0AGermany";
            check_line_continuations(ref s1);
            if (s1 != s2)
                MessageBox.Show("test_check_line_continuations test 1 failed", "pelbeFen Outlook DAV");
        }

        // fix ICS files to bypass issues with Outlook
        public static void check_timezone(ref string s)
        {
            // Only the first VTIMEZONE block is examined. Without both BEGIN and END markers the
            // text is left alone.
            int i1 = s.IndexOf("BEGIN:VTIMEZONE");
            int i2 = s.IndexOf("END:VTIMEZONE");
            if (i1 == -1 || i2 == -1)
                return;
            // Moves past the 15 characters of "BEGIN:VTIMEZONE" so only the block's body is
            // edited.
            i1 += 15; // strlen
            string timezone = s.Substring(i1, i2 - i1);
            // see http://blogs.technet.com/b/exchange/archive/2009/11/19/3351321.aspx
            // replace 1601 with 1970
            string timezone_save = timezone;
            // Rewrites just the year prefix: "DTSTART:16011028T030000" becomes
            // "DTSTART:19701028T030000". Matching ignores case, but the replacement is always
            // upper case.
            timezone = new Regex("DTSTART:1601", RegexOptions.IgnoreCase).Replace(timezone, "DTSTART:1970");
            timezone = new Regex("DTEND:1601", RegexOptions.IgnoreCase).Replace(timezone, "DTEND:1970");
            // The string is rebuilt only when a replacement actually happened.
            if (timezone != timezone_save)
                s = s.Substring(0, i1) + timezone + s.Substring(i2);
        }

        /// <summary>
        /// Checks that both the STANDARD and the DAYLIGHT DTSTART lines of a block get their year
        /// changed, while event dates outside VTIMEZONE stay the same.
        /// </summary>
        public static void test_check_timezone()
        {
            string s1 = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\nBEGIN:STANDARD\nDTSTART:16011028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:16010325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\nTZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\nDTEND;TZID=\"W. Europe Standard Time\":20140918T083000\nDTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\nLAST-MODIFIED:20140915T135623Z\nUID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\nEND:VEVENT\nEND:VCALENDAR\n";
            string s2 = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\nBEGIN:STANDARD\nDTSTART:19701028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:19700325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\nTZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\nDTEND;TZID=\"W. Europe Standard Time\":20140918T083000\nDTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\nLAST-MODIFIED:20140915T135623Z\nUID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\nEND:VEVENT\nEND:VCALENDAR\n";
            check_timezone(ref s1);
            if (s1 != s2)
                MessageBox.Show("test_check_timezone test 1 failed", "pelbeFen Outlook DAV");
        }

        // fix ICS/VCF file provided by Nextcloud to bypass issues with Outlook
        public static void check_vcard(ref string s)
        {
            // Raises VERSION:2.1 to 3.0. $1 and $2 keep the original line breaks around it.
            s = new Regex("(\\r\\n|\\n|\\r)VERSION:2.1(\\r\\n|\\n|\\r)", RegexOptions.IgnoreCase).Replace(s, "$1VERSION:3.0$2");
            // find "EMAIL;type=INTERNET;type=HOME;type=pref;type=X-NEXTCLOUD-BOOK-2;type=X-NEXTCLOUD-AUTOCREATE-1:"
            Match m1 = Regex.Match(s, "(\\r\\n|\\n|\\r)EMAIL;");
            if (!m1.Success)
                return;
            // i1 points just past the ';' after EMAIL and i2 at the next ':', so parms is the
            // whole parameter list. Only the first EMAIL line is examined.
            int i1 = s.IndexOf(";", m1.Index) + 1;
            int i2 = s.IndexOf(":", i1);
            string parms = s.Substring(i1, i2 - i1);

            // bug in NC: some parameters have no TYPE=
            if (parms.IndexOf("type=", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            // Bare parameters are merged into one TYPE list: "EMAIL;INTERNET;HOME:x@y" becomes
            // "EMAIL;TYPE=INTERNET,HOME:x@y".
            string[] a = parms.Split(new char[] { ';' });
            parms = "TYPE=" + string.Join(",", a);
            s = s.Substring(0, i1) + parms + s.Substring(i2);
        }
    }
}
