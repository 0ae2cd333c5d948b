/*
 * Holds the item-level helpers of the per-folder sync class, together with URL key comparison and
 * a size-capped trace log. Each helper checks the runtime Outlook type of a generic item
 * (appointment, task or contact) and casts it to call the matching interop member. Server text
 * enters through make_dav_item, which builds an Outlook item from calendar or vCard data and tags
 * it with an "href" user property. delete_item later reads that property to name a backup file
 * before it deletes the item. href_key compares URLs in unescaped form, and logger appends
 * timestamped lines under a single lock.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Timers;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.CSharp;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        // one per folder.
        // item_type is the Outlook type: appointment, task or contact
        partial class dav_folder<item_type>
        {
            public string get_item_summary(item_type a)
            {
                // Items of any other type get the text "unknown". A contact gives first and last
                // name joined by one space.
                if(a is Outlook.AppointmentItem)
                    return (a as Outlook.AppointmentItem).Subject;
                if(a is Outlook.TaskItem)
                    return (a as Outlook.TaskItem).Subject;
                if(a is Outlook.ContactItem)
                    return (a as Outlook.ContactItem).FirstName + " " + (a as Outlook.ContactItem).LastName;
                return "unknown";
            }

            /// <summary>
            /// A failed Save is only logged, together with the item's summary, so one bad item does
            /// not stop the caller's loop.
            /// </summary>
            void save_item(item_type i)
            {
                try
                {
                    if(i is Outlook.AppointmentItem)
                       (i as Outlook.AppointmentItem).Save();
                    else if(i is Outlook.TaskItem)
                       (i as Outlook.TaskItem).Save();
                    else if(i is Outlook.ContactItem)
                       (i as Outlook.ContactItem).Save();
                }
		catch
		{
		  log("save_item exception for item: " + get_item_summary(i));
		}
            }

            void delete_item(item_type i)
            {
                // The backup file name is the last path segment of the stored href. For
                // "/cal/a%20b.ics", idx points at the last '/' and fn becomes "a%20b.ics". With no
                // '/', idx is -1, Remove(0, 0) removes nothing and the whole href is kept.
                string href = get_user_property(i, "href");
                int idx = href.LastIndexOf('/');
                string fn = href.Remove(0, idx + 1);
                // Every character that is invalid in a file name or a path is removed, so the
                // backup path can be created. For example, "x:y?.ics" becomes "xy.ics".
                // Regex.Escape keeps characters such as '\' literal inside the character class.
                string invalid = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
                string pattern = String.Format("[{0}]", Regex.Escape(invalid));
                var rgx = new Regex(pattern);
                fn = rgx.Replace(fn, "");
                // The extension is added only when it is missing, so "abc" becomes "abc.ics" while
                // "abc.ics" stays as it is.
                if (i is Outlook.AppointmentItem)
                {
                    if (!fn.EndsWith(".ics"))
                    {
                        fn += ".ics";
                    }
                }
                else if (i is Outlook.TaskItem)
                {
                    if (!fn.EndsWith(".ics"))
                    {
                        fn += ".ics";
                    }
                }
                else if (i is Outlook.ContactItem)
                {
                    if (!fn.EndsWith(".vcf"))
                    {
                        fn += ".vcf";
                    }
                }
                string ics_data = get_item_data(i);
                try
                {
                    // A failed backup write is logged, but the item is still deleted below.
                    StreamWriter sw = new StreamWriter(get_appdata_path() + "backup\\" + fn);
                    sw.Write(ics_data);
                    sw.Close();
                }
                catch (System.Exception e)
                {
                    log("delete_item exception (" + fn + ": " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }
                if(i is Outlook.AppointmentItem)
                    (i as Outlook.AppointmentItem).Delete();
                else if (i is Outlook.TaskItem)
                    (i as Outlook.TaskItem).Delete();
                else if (i is Outlook.ContactItem)
                    (i as Outlook.ContactItem).Delete();
            }

            public DateTime last_modification_time(item_type i)
            {
                if (i is Outlook.AppointmentItem)
                    return (i as Outlook.AppointmentItem).LastModificationTime;
                else if (i is Outlook.TaskItem)
                    return (i as Outlook.TaskItem).LastModificationTime;
                else if (i is Outlook.ContactItem)
                    return (i as Outlook.ContactItem).LastModificationTime;
                else
                    log("unknown type 1");
                // An item of any other type gives default(DateTime), which is 1 January of year 1,
                // after logging "unknown type 1".
                return new DateTime();
            }

            /// <summary>
            /// Malformed XML gives null instead of an exception, so callers must check for null.
            /// </summary>
            static XElement parse_xml(string s)
            {
                try
                {
                    return XElement.Parse(s);
                }
                catch(System.Exception)
                {
                    return null;
                }
            }

            public item_type do_make_dav_item(string href, string s, out bool dump)
            {
                dump = false;
                // Both edits to s happen before the branch, so the temp file and the task import
                // both receive the changed text.
                add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                remove_element("METHOD", ref s);
                string fn = null;
                try
                {
                    // The branch is chosen by the folder's default item type, not by the content
                    // of s. A folder of any other type falls through to the default return with no
                    // message.
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                    {
                        // OpenSharedItem takes a file path, so the text goes through a temp file
                        // that is deleted right after the item is opened.
                        fn = get_tmp_file_name() + ".ics";
                        StreamWriter sw = new StreamWriter(fn);
                        sw.Write(s);
                        sw.Close();
                        item_type o = (item_type)addin.Application.Session.OpenSharedItem(fn);
                        System.IO.File.Delete(fn);
                        set_user_property(o, "href", href);

                        // A subject equal to this marker string sets dump, and make_dav_item then
                        // logs the raw server text.
                        if ((o as Outlook.AppointmentItem).Subject == "$$pelbefen_dump$$")
                        {
                            dump = true;
                        }

                        return o;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                    {
                        if (is_google)
                            event_to_todo(ref s);
                        // The cast goes through object because C# will not convert a concrete
                        // class type straight to an unconstrained type parameter.
                        item_type o = (item_type)(object)addin.import_task_item(s);
                        set_user_property(o, "href", href);

                        if ((o as Outlook.TaskItem).Subject == "$$pelbefen_dump$$")
                        {
                            dump = true;
                        }

                        return o;
                    }
                    else if(folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                    {
                        fn = get_tmp_file_name() + ".vcf";
                        StreamWriter sw = new StreamWriter(fn);
                        sw.Write(s);
                        sw.Close();
                        item_type o = (item_type)addin.Application.Session.OpenSharedItem(fn);
                        System.IO.File.Delete(fn);
                        set_user_property(o, "href", href);

                        if ((o as Outlook.ContactItem).FirstName == "$$pelbefen_dump$$")
                        {
                            dump = true;
                        }

                        return o;
                    }
                }
                catch (System.Exception e)
                {
                    log("OpenSharedItem " + fn);
                    log("calendar data:\n" + s);
                    log("make_dav_item exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    // fn is still null in the task branch, and if the failure comes before a name
                    // is made, so only a temp file that was named is deleted.
                    if (fn != null)
                        System.IO.File.Delete(fn);

                    // The SUMMARY line is matched only when it follows a line break. For
                    // "...\r\nSUMMARY:Lunch\r\n", group 2 is "Lunch". When there is no match, the
                    // whole text is shown in the message box.
                    Regex sum_re = new Regex(@"(\r\n|\r|\n)SUMMARY:([^\r\n]*)", RegexOptions.IgnoreCase);
                    Match sum_match = sum_re.Match(s);

                    MessageBox.Show("Unable to import the following item:" + "\r\n\r\n" + (sum_match.Success ? "Summary: " + sum_match.Groups[2].Value : s), "pelbeFen Outlook DAV");
                }
                // This is reached after any caught exception or for an unhandled folder type. It
                // is null for the interop item interfaces.
                return default(item_type);
            }

            public item_type make_dav_item(string href, string s)
            {
                bool dump;
                item_type item = do_make_dav_item(href, s, out dump);
                if(dump)
                {
                    // The raw text is logged only for items carrying the marker, after the item
                    // has been made.
                    log("Dump_mk:\n" + s);
                }
                return item;
            }

            public void deinit()
            {
                // The timer field is cleared after Dispose, so a second call would find null.
                timer.Dispose();
                timer = null;
            } 

            /// <summary>
            /// The object parameter fits the timer callback signature. Its value is ignored.
            /// </summary>
            void sync_tr(object unused)
            {
                sync_with_server();
            }

            public partial class local_item_info
            {
                public local_item_info(string e, DateTime lm)
                {
                    etag = e;
                    last_modified = lm;
                    // found starts false for every new entry.
                    found = false;
                }
            }

            [DataContract]
            class _folder_info
            {
            }

            public class folder_item_info
            {
            }
        }
        
        public partial class href_key
        {
            public href_key(string _href)
            {
                // Only the host-relative form of the URL is kept, so the same resource given as an
                // absolute or a relative URL yields the same stored href.
                href = ThisAddIn.host_relative_url(_href);
            }

            public static string unescaped(string url)
            {
                // An absolute URL gives its unescaped path, query and fragment, so "%20" becomes a
                // space. A relative URL is first parsed against a dummy local host. A string that
                // parses either way is returned unchanged.
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri))
                {
                    url = uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.Unescaped);
                }
                else if (Uri.TryCreate("http://localhost" + url, UriKind.Absolute, out uri))   //so we add some weird special casing:
                {
                    url = uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.Unescaped);
                }
                return url;
            }

            public class EqualityComparer
            {
                /// <summary>
                /// Equality and hash code both use the unescaped form, so keys that are equal also
                /// hash alike.
                /// </summary>
                public bool Equals(href_key x, href_key y)
                {
                    return unescaped(x.href) == unescaped(y.href);
                }

                public int GetHashCode(href_key x)
                {
                    return unescaped(x.href).GetHashCode();
                }

            }

            public int CompareTo(href_key h)
            {
                // String.CompareTo compares the unescaped forms with the current culture's rules,
                // not ordinally.
                return unescaped(this.href).CompareTo(unescaped(h.href));
            }
        }



        partial class logger
        {
            public logger()
            {
                sw_lock = new System.Object();
                // The log file and its rotated copy both live in the add-in's app-data folder.
                path = ThisAddIn.get_appdata_path();
                fn = path + "trace.txt";
            }

            public void log(string s)
            {
                try
                {
                    // The lock covers the size check, the rotation and the append, so threads
                    // neither interleave lines nor rotate twice.
                    lock (sw_lock)
                    {
                        // The size is checked only on every eleventh call after a reset, to avoid
                        // a stat on each line. Above 1048576 bytes, the old copy is replaced by
                        // the current file, and the next append starts a new trace.txt.
                        if (++cnt > 10)
                        {
                            cnt = 0;
                            FileInfo f = new FileInfo(fn);
                            if (f.Length > 1048576)
                            {
                                File.Delete(path + "trace_old.txt");
                                File.Move(fn, path + "trace_old.txt");
                            }
                        }

                        StreamWriter sw = File.AppendText(fn);
                        sw.WriteLine(DateTime.Now.ToString() + "   " + s);
                        sw.Close();
                    }
                }
                catch(System.Exception e)
                {
                    // Any logging failure is shown in a message box rather than thrown to the
                    // caller.
                    MessageBox.Show("log exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                }
            }
        }
    }

    [System.Diagnostics.DebuggerNonUserCode()]
    internal sealed class ThisFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        public ThisFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list)
        {
        }
        
        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Explorer explorer]
        {
            get
            {
                // Each indexer returns the form regions of one explorer or inspector window, cast
                // to the window collection type.
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(explorer, typeof(WindowFormRegionCollection))));
            }
        }

        internal WindowFormRegionCollection this[Microsoft.Office.Interop.Outlook.Inspector inspector]
        {
            get
            {
                return ((WindowFormRegionCollection)(Globals.ThisAddIn.GetFormRegions(inspector, typeof(WindowFormRegionCollection))));
            }
        }
    }

    [System.Diagnostics.DebuggerNonUserCode()]
    internal sealed class WindowFormRegionCollection : Microsoft.Office.Tools.Outlook.FormRegionCollectionBase
    {
        public WindowFormRegionCollection(System.Collections.Generic.IList<Microsoft.Office.Tools.Outlook.IFormRegion> list) : 
                base(list)
        {
        }
    }
}
