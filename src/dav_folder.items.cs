/*
 * Helpers for a generic folder that keeps Outlook appointments, tasks or contacts in step with a
 * DAV server. Most methods branch on whether the item is an AppointmentItem, TaskItem or
 * ContactItem and do nothing or return null for anything else. Incoming iCalendar or vCard text
 * becomes an Outlook item through do_make_dav_item. Deletion writes a backup copy to a per-month
 * directory and then removes the item's entry from the relations map under relations_lock.
 * href_key compares server URLs by their unescaped host-relative form.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Outlook;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace outlook_dav
{
  public partial class ThisAddIn
  {
    /// <summary>
    /// _folder_info stores this as an int, so the declaration order fixes the codes: none 0,
    /// calendar 1, task 2, contact 3.
    /// </summary>
    public enum folder_type { none, calendar, task, contact }

    private partial class dav_folder<item_type> {
      [System.Runtime.Serialization.DataContract]
      class _folder_info 
      {
        public string url;
        public string user;
        public string pwd;
        public int sync_ival;
        public int folder_type;

        public _folder_info()
        {
        }
      }

      public class folder_item_info
      {
        public string etag;
        public string href;
        public string item_data;
        public string entry_id;
        public int todo;
        public string last_modified;
      }

      const int todo_take_remote_entry = 2;
      const int todo_delete_remote = 3;
      const int todo_new_remote_entry_new_local = 4;

      public partial class rel_entry_data {
        public string href;
        public string etag;
        public string last_modified;

        public rel_entry_data() {
          href = null;
          etag = null;
          last_modified = null;
        }
        public rel_entry_data(string _href, string _etag, string _last_modified) {
          href = _href;
          etag = _etag;
          last_modified = _last_modified;
        }
      }

      /// <summary>
      /// Removes the href and etag user properties. Find returns null when a property is absent, so
      /// each Delete is guarded. Other item types are left untouched.
      /// </summary>
      public void delete_user_properties(item_type a)
      {
        if (a is AppointmentItem)
        {
          UserProperty p = (a as AppointmentItem).UserProperties.Find("href");
          if (p != null) {
            p.Delete();
          }
          p = (a as AppointmentItem).UserProperties.Find("etag");
          if (p != null) {
            p.Delete();
          }
        }
        else if (a is TaskItem)
        {
          UserProperty p = (a as TaskItem).UserProperties.Find("href");
          if (p != null) {
            p.Delete();
          }
          p = (a as TaskItem).UserProperties.Find("etag");
          if (p != null) {
            p.Delete();
          }
        }
        else if (a is ContactItem)
        {
          UserProperty p = (a as ContactItem).UserProperties.Find("href");
          if (p != null) {
            p.Delete();
          }
          p = (a as ContactItem).UserProperties.Find("etag");
          if (p != null) {
            p.Delete();
          }
        }
      }

      public string get_entry_id(item_type a)
      {
        if (a is AppointmentItem)
        {
          return (a as AppointmentItem).EntryID;
        }
        else if (a is TaskItem)
        {
          return (a as TaskItem).EntryID;
        }
        else if (a is ContactItem)
        {
          return (a as ContactItem).EntryID;
        }

        return null;
      }

      /// <summary>
      /// Returns the named user property's value, or null when the property is absent or the item
      /// type is not one of the three handled.
      /// </summary>
      public string get_user_property(item_type a, string prop_name)
      {
        if (a is AppointmentItem)
        {
          UserProperty p = (a as AppointmentItem).UserProperties.Find(prop_name);
          return p?.Value;
        }
        else if (a is TaskItem)
        {
          UserProperty p = (a as TaskItem).UserProperties.Find(prop_name);
          return p?.Value;
        }
        else if (a is ContactItem)
        {
          UserProperty p = (a as ContactItem).UserProperties.Find(prop_name);
          return p?.Value;
        }

        return null;
      }

      /// <summary>
      /// Label used in log messages. A contact with one name part empty gets a stray space, and
      /// unhandled types give "unknown".
      /// </summary>
      public string get_item_summary(item_type a)
      {
        if (a is AppointmentItem)
        {
          return (a as AppointmentItem).Subject;
        }
        else if (a is TaskItem)
        {
          return (a as TaskItem).Subject;
        }
        else if (a is ContactItem)
        {
          return (a as ContactItem).FirstName + " " + (a as ContactItem).LastName;
        }

        return "unknown";
      }

      /// <summary>
      /// Save errors are logged and swallowed, so the caller cannot tell whether the save
      /// succeeded.
      /// </summary>
      void save_item(item_type i)
      {
        try
        {
          if (i is AppointmentItem)
          {
            (i as AppointmentItem).Save();
          }
          else if (i is TaskItem)
          {
            (i as TaskItem).Save();
          }
          else if (i is ContactItem)
          {
            (i as ContactItem).Save();
          }
        }
        catch (System.Exception)
        {
          logger.Error("save_item exception for item: " + get_item_summary(i));
        }
      }

      void invoke_inspector(item_type i)
      {
        if (i is AppointmentItem)
        {
          (i as AppointmentItem).Display();
        }
        else if (i is TaskItem)
        {
          (i as TaskItem).Display();
        }
        else if (i is ContactItem)
        {
          (i as ContactItem).Display();
        }
      }

      /// <summary>
      /// Writes the item's data to a backup file named after the last segment of its href, deletes
      /// the Outlook item, then drops its relation entry. For example, an href ending in "/cal/a:b"
      /// yields the file "ab.ics".
      /// </summary>
      void delete_item(item_type i)
      {
        string entry_id = get_entry_id(i);
        // The entry id is read from the live item, so this lookup must happen before Delete.
        string href = get_item_entry_data(entry_id, false).href;
        // With no slash, LastIndexOf gives -1 and Remove(0, 0) keeps the whole href.
        int last_slash = href.LastIndexOf('/');
        href = href.Remove(0, last_slash + 1);

        // Strips characters Windows rejects in file or path names, so the href segment can serve
        // as a file name.
        string invalid = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        Regex r = new Regex(string.Format("[{0}]", Regex.Escape(invalid)));
        href = r.Replace(href, "");

        if (i is AppointmentItem)
        {
          if (!href.EndsWith(".ics"))
            href += ".ics";
        }
        else if (i is TaskItem)
        {
          if (!href.EndsWith(".ics"))
            href += ".ics";
        }
        else if (i is ContactItem)
        {
          if (!href.EndsWith(".vcf"))
            href += ".vcf";
        }

        // The data is taken now because the item is deleted further down.
        string calendar_data = get_item_data(i);

        try
        {
          // The month is not zero-padded, so the third month gives a directory ending in "-3\".
          string month_directory = get_appdata_path() +
            DateTime.Now.Year + "-" + DateTime.Now.Month + "\\";

          if (!Directory.Exists(month_directory))
          {
            Directory.CreateDirectory(month_directory);
          }

          // StreamWriter overwrites an existing file, so a same-named item deleted in the same
          // month replaces the earlier backup.
          StreamWriter tw = new StreamWriter(month_directory + href);
          tw.Write(calendar_data);
          tw.Close();
        }
        catch (System.Exception exc)
        {
          // A failed backup is only logged, and the Outlook item is still deleted.
          logger.Error("delete_item exception (" + href + ": " + get_exception_msg(exc) + "\nsrc: " + exc.Source + "\nstack: " + exc.StackTrace);
        }

        if (i is AppointmentItem)
        {
          (i as AppointmentItem).Delete();
        }
        else if (i is TaskItem)
        {
          (i as TaskItem).Delete();
        }
        else if (i is ContactItem)
        {
          (i as ContactItem).Delete();
        }

        // The dirty flag and the removal change together under the lock.
        lock (relations_lock)
        {
          relations_dirty = true;
          relations.Remove(entry_id);
        }
      }

      /// <summary>
      /// DateTime.ToString() uses the current culture and drops fractions of a second, so the
      /// millisecond is appended after an apostrophe, e.g. "...12:00:05'347". This makes saves
      /// within the same second distinguishable.
      /// </summary>
      public string last_modification_time(item_type i)
      {
        DateTime dt = new DateTime();

        if (i is AppointmentItem)
        {
          dt = (i as AppointmentItem).LastModificationTime;
          return dt.ToString() + "'" + dt.Millisecond;
        }
        else if (i is TaskItem)
        {
          dt = (i as TaskItem).LastModificationTime;
          return dt.ToString() + "'" + dt.Millisecond;
        }
        else if (i is ContactItem)
        {
          dt = (i as ContactItem).LastModificationTime;
          return dt.ToString() + "'" + dt.Millisecond;
        }

        // Unhandled types are logged and yield null.
        logger.Error("unknown type 1");
        return null;
      }

      /// <summary>
      /// Returns null on malformed XML instead of throwing.
      /// </summary>
      static XElement parse_xml(string s)
      {
        XElement r;
        try {
          r = XElement.Parse(s);
        }
        catch(System.Exception) {
          return null;
        }
        return r;
      }

      /// <summary>
      /// Builds an Outlook item from iCalendar or vCard text according to the folder's default item
      /// type. Appointments and contacts go through a temporary file and OpenSharedItem; tasks go
      /// through import_task_item. dump is set when the subject, or a contact's first name, equals
      /// the dump marker. On any failure this logs, shows a message box and returns
      /// default(item_type).
      /// </summary>
      public item_type do_make_dav_item(string s, out bool dump)
      {
        dump = false;

        // The text is adjusted before import: one calendar property is added and METHOD is
        // removed.
        ThisAddIn.add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
        ThisAddIn.remove_element("METHOD", ref s);

        string file_name = null;
        try
        {
          // Folder types other than these three fall through and return default(item_type).
          if (folder.DefaultItemType == OlItemType.olAppointmentItem)
          {
            file_name = get_tmp_file_name() + ".ics";
            StreamWriter tw = new StreamWriter(file_name);
            tw.Write(s);
            tw.Close();

            item_type r = addin.Application.Session.OpenSharedItem(file_name);
            // The temporary file is removed as soon as Outlook has opened it.
            File.Delete(file_name);

            if ((r as AppointmentItem).Subject == "$$pelbefen_dump$$")
              dump = true;

            return r;
          }
          else if (folder.DefaultItemType == OlItemType.olTaskItem)
          {
            // For Google folders, the text passes through event_to_todo before the task import.
            if (is_google)
            {
              event_to_todo(ref s);
            }

            // A direct cast to the type parameter is not allowed, hence the detour through object.
            item_type r = (item_type)(object)addin.import_task_item(s);

            if ((r as TaskItem).Subject == "$$pelbefen_dump$$")
              dump = true;

            return r;
          }
          else if (folder.DefaultItemType == OlItemType.olContactItem)
          {
            file_name = get_tmp_file_name() + ".vcf";
            StreamWriter tw = new StreamWriter(file_name);
            tw.Write(s);
            tw.Close();

            item_type r = addin.Application.Session.OpenSharedItem(file_name);
            File.Delete(file_name);

            if ((r as ContactItem).FirstName == "$$pelbefen_dump$$")
              dump = true;

            return r;
          }
        }
        catch (System.Exception exc)
        {
          logger.Error("OpenSharedItem " + file_name);
          logger.Error("calendar data:\n" + s);
          logger.Error("make_dav_item exception: " + get_exception_msg(exc) + "\nsrc: " + exc.Source + "\nstack: " + exc.StackTrace);
          // file_name stays null on the task path, so no delete is attempted there.
          if (file_name != null)
            File.Delete(file_name);

          // Looks for a SUMMARY line to name the failed item. If none matches, as is usual for
          // vCard text, the full text is shown.
          Regex r = new Regex(@"(\r\n|\r|\n)SUMMARY\:([^\r\n]*)", RegexOptions.IgnoreCase);
          Match m = r.Match(s);

          System.Windows.Forms.MessageBox.Show("Unable to import the following item:\r\n\r\n" + (m.Success ? "Summary: " + m.Groups[2].Value : s), "pelbeFen Outlook DAV");
        }

        return default(item_type);
      }

      /// <summary>
      /// Same as do_make_dav_item, but logs the input text when the dump marker is seen.
      /// </summary>
      public item_type make_dav_item(string s)
      {
        bool dump;
        item_type r = do_make_dav_item(s, out dump);
        if (dump)
        {
          logger.Info("Dump_mk:\n" + s);
        }
        return r;
      }

      public void deinit()
      {
        timer.Dispose();
        timer = null;
      }

      /// <summary>
      /// Every tick runs a full sync_with_server.
      /// </summary>
      void timer_Tick(object unused) 
      {
        sync_with_server();
      }

    };

    public partial class href_key {
      public string href;

      public href_key(string _href) {
        href = host_relative_url(_href);
      }
      public static string unescaped(string url) {
        Uri uri;

        // An absolute URL keeps only its path, query and fragment. A relative one is parsed
        // against localhost to unescape it. Text that parses neither way is returned unchanged.
        if (Uri.TryCreate(url, UriKind.Absolute, out uri)) {
          url = uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.Unescaped);
        }
        else if (Uri.TryCreate("http://localhost" + url, UriKind.Absolute, out uri)) {
          url = uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.Unescaped);
        }
        return url;
      }
      /// <summary>
      /// string.CompareTo is culture-sensitive, not ordinal.
      /// </summary>
      public int CompareTo(href_key h) {
        return unescaped(href).CompareTo(unescaped(h.href));
      }
      /// <summary>
      /// Equals and GetHashCode both use the unescaped form, so keys that compare equal also hash
      /// equal, as dictionaries require.
      /// </summary>
      public class EqualityComparer : IEqualityComparer<href_key> {
        public bool Equals(href_key x, href_key y) { return href_key.unescaped(x.href) == href_key.unescaped(y.href); }
        public int  GetHashCode (href_key x)       { return href_key.unescaped(x.href).GetHashCode();              }
      }
    }

  }
}
