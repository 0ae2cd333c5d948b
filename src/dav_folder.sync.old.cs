/*
 * Keeps an Outlook folder and a CalDAV or CardDAV collection in step: a timer-driven check
 * prepares local state, a thread-pool worker does the HTTP exchange, and the results are applied
 * back to Outlook items on the captured synchronization context. check_local_folder guards the
 * cycle with thread_running and fast_update, sync_with_server hands off to sync_to_local, and
 * sync_to_local re-arms the timer. Items leave Outlook as iCalendar or vCard text through
 * temporary export files and are adjusted (organizer, timezone, UID) before PUT. Server entries
 * arrive through GET and are merged by href into local_items, which every step shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;
using System.Web;
using System.Web.Script.Serialization;
using Exception = System.Exception;

// See for the sync mechanism: http://sabre.io/dav/building-a-caldav-client/

namespace outlook_dav
{
    public partial class ThisAddIn
    {
        // dav_folder represents an observed folder in Outlook, which is synchronized with the server
        private partial class dav_folder<item_type>
        {
            // this logic is quite basic. there's a background thread which is doing all the http
            // transfers in the background. when this thread has finished its work, it stores the
            // result in items_from_server. in the main thread, the function sync_to_local is
            // then called. through the architecture of this program - i have to live with a global
            // solution - it is here in the dav_folder class.
            private void do_sync_to_local(object o)
            {
                // Errors anywhere abort the rest of the batch and leave items_from_server
                // uncleared, because the Clear at the end is skipped. thread_running is still
                // reset afterwards by sync_to_local.
                try
                {
                    // ignore_time makes the slow-import notice appear at most once per run; synced
                    // counts only entries that reach the end of the loop body, because every
                    // continue skips the increment.
                    bool ignore_time = false;
                    DateTime start_of_sync = DateTime.Now;
                    int synced = 0;
                    Dictionary<href_key, item_type> local_hrefs = null;

                    foreach (KeyValuePair<href_key, folder_item_info> kv in items_from_server)
                    {
                        // The Outlook folder is scanned lazily on the first server entry, so an
                        // empty items_from_server costs no folder enumeration at all.
                        if (local_hrefs == null)
                        {
                            local_hrefs = new Dictionary<href_key, item_type>(new href_key.EqualityComparer());
                            // Builds an href-to-item index of the local folder. Objects that do
                            // not cast to item_type are skipped, and items without an href
                            // property are left out. If two items share an href, the later one in
                            // folder order wins.
                            foreach (object oitem in folder.Items)
                            {
                                item_type item = default(item_type);
                                try
                                {
                                    item = (item_type) oitem;
                                }
                                catch
                                {
                                    continue;
                                }

                                string href = get_user_property(item, "href");
                                if (!string.IsNullOrEmpty(href))
                                {
                                    local_hrefs[new href_key(href)] = item;
                                }
                            }
                        }

                        if (!ignore_time)
                        {
                            // The estimate is based on the whole batch size, not on the entries
                            // still left. Example: after 12 seconds with 4 entries synced,
                            // time_per_item is 12 / 4 = 3; with 200 items, time_left is 600, which
                            // prints 10 minutes, 0 seconds. Integer division truncates, so 11
                            // seconds over 3 entries also gives 3.
                            if ((DateTime.Now - start_of_sync).TotalSeconds > 10 && synced >= 3)
                            {
                                ignore_time = true;
                                int time_per_item = ((int) (DateTime.Now - start_of_sync).TotalSeconds) / synced;
                                int time_left = time_per_item * items_from_server.Count;
                                message_box_timed("Sync Info:\n\n" +
                                                  "Importing " + items_from_server.Count + " items from the server is taking a long time.\n" +
                                                  "Estimated time for completion: " + (time_left / 60) + " minutes, " + (time_left % 60) + " seconds", "pelbeFen Outlook DAV", 60000);
                            }
                        }

                        string entry_href = kv.Key.href;
                        href_key entry_key = kv.Key;
                        log("sync_to_local: " + entry_href + " / " + kv.Value.todo);

                        item_type itm = default(item_type);
                        // itm stays default when the href has no local item, and each case below
                        // checks found_item before using it.
                        bool found_item = local_hrefs.TryGetValue(kv.Key, out itm);

                        switch (kv.Value.todo)
                        {
                            case 0: // item exists on both sides - do nothing and update the local map
                                // A missing local item sets fast_update, so sync_to_local re-arms
                                // the timer at 1 ms for another pass. The continue also keeps the
                                // entry out of synced.
                                if (!found_item)
                                {
                                    fast_update = true;
                                    continue;
                                }

                                DateTime last_mod_stamp = last_modification_time(itm);
                                set_user_property(itm, "etag", kv.Value.etag);
                                // When the server reports a different href, the item property and
                                // the local_items key move together. entry_key and entry_href then
                                // point at the new href for the rest of this case.
                                if (!string.IsNullOrEmpty(kv.Value.new_href) && kv.Value.new_href != entry_href)
                                {
                                    set_user_property(itm, "href", kv.Value.new_href);
                                    entry_key = new href_key(kv.Value.new_href);
                                    local_items[entry_key] = local_items[kv.Key];
                                    local_items.Remove(kv.Key);
                                    entry_href = kv.Value.new_href;
                                }

                                save_item(itm);
                                // The local_items record gets the new etag and the post-save
                                // modification time only when is_modified returns false for the
                                // stamp taken before set_user_property and save_item.
                                if (!is_modified(last_mod_stamp, kv.Value.last_modified))
                                {
                                    local_items[entry_key] = new local_item_info(kv.Value.etag, last_modification_time(itm));
                                }

                                break;

                            case 1:
                                // Only the bookkeeping entry is dropped; the Outlook item is not
                                // touched here.
                                local_items.Remove(entry_key);
                                break;

                            case todo_new_remote_entry_new_local:
                                if (!found_item)
                                {
                                    fast_update = true;
                                    continue;
                                }

                                // entry_key goes into ignore_add before update_local_entry writes
                                // the item. The item is then handed to invoke_inspector unless
                                // server_to_local_only is set or the update returned null.
                                ignore_add.Add(entry_key);
                                itm = update_local_entry(itm, entry_href, kv.Value);
                                log("conflict for " + entry_href + "\n" + "   " + get_item_summary(itm));
                                if (itm != null && !server_to_local_only)
                                {
                                    invoke_inspector(itm);
                                }

                                break;

                            case todo_take_remote_entry:
                                ignore_add.Add(entry_key);
                                if (found_item)
                                {
                                    local_item_info li = null;
                                    // li is the last recorded state for this href. A conflict is
                                    // flagged when the item's current modification time differs
                                    // from it according to is_modified, which means it changed
                                    // locally since the last sync.
                                    local_items.TryGetValue(entry_key, out li);

                                    bool is_conflict = false;
                                    if (li != null && is_modified(last_modification_time(itm), li.last_modified))
                                    {
                                        // +++ this means that we have fetched the update for an item which we have modified locally
                                        // +++ it means that we should do some conflict resolution at this point, but as long as i haven't
                                        // +++ seen a single server which has updated last-modified times, this is irrelevant.
                                        is_conflict = true;
                                    }

                                    itm = update_local_entry(itm, entry_href, kv.Value);

                                    if (is_conflict && !server_to_local_only)
                                    {
                                        log("remote conflict for " + entry_href + "\n" +
                                            "   " + get_item_summary(itm));
                                        if (itm != null)
                                        {
                                            invoke_inspector(itm);
                                        }
                                    }
                                }
                                else
                                {
                                    // No local item exists, so update_local_entry is given
                                    // default(item_type) and creates the item from the server
                                    // data.
                                    itm = update_local_entry(default(item_type), entry_href, kv.Value);
                                }
                                break;

                            case todo_delete_remote:
                                // Nothing exists locally, so only the record in local_items is
                                // removed.
                                if (!found_item)
                                {
                                    local_items.Remove(entry_key);
                                    continue;
                                }
                                // Only items that already carry an etag, which are the ones
                                // written by an earlier sync, are deleted. An item without an etag
                                // stays in Outlook, and its local_items entry stays too.
                                if (!string.IsNullOrEmpty(get_user_property(itm, "etag")))
                                {
                                    log("remote -> local delete: " + entry_href);
                                    delete_item(itm);
                                    local_items.Remove(entry_key);
                                }
                                break;
                        }

                        synced++;
                    }

                    items_from_server.Clear();
                }
                catch (Exception ex)
                {
                    log("sync_to_local exception: " + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                }

                log("sync_to_local finished");
            }

            private string set_url_base(string url)
            {
                Uri u = new Uri(url);
                if (u.Scheme == "http" && u.Port == 80 || u.Scheme == "https" && u.Port == 443)
                {
                    return u.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host, UriFormat.UriEscaped);
                }
                else
                {
                    return u.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);
                }
            }

            private void add_organizer(ref string s, string cn, string mailto, bool found)
            {
                // The "CN=" check is case-sensitive but the "mailto:" check is not, so
                // "MAILTO:a@b" is reduced to "a@b".
                if (cn.StartsWith("CN="))
                {
                    cn = cn.Substring(3);
                }

                if (mailto.StartsWith("mailto:", true, null))
                {
                    mailto = mailto.Substring(7);
                }

                // The new ORGANIZER line goes right before the line break that precedes END:VEVENT
                // in an event directly followed by END:VCALENDAR. If that pattern is absent, s is
                // returned unchanged.
                Match m = new Regex(@"(\r\n|\r|\n)END:VEVENT(\r\n|\r|\n)END:VCALENDAR").Match(s);
                if (m.Success)
                {
                    if (found)
                    {
                        // Removing the old ORGANIZER shifts the text, so the end match is searched
                        // again before its index is used.
                        remove_element("ORGANIZER", ref s);
                        m = new Regex(@"(\r\n|\r|\n)END:VEVENT(\r\n|\r|\n)END:VCALENDAR").Match(s);
                    }

                    s = s.Insert(m.Index, "\r\nORGANIZER;CN=" + cn + ":MAILTO:" + mailto);
                }
            }

            private void check_organizer(ref string s)
            {
                // An existing ORGANIZER is kept when its MAILTO value is a valid address.
                // Otherwise it is replaced with the Outlook session user's name and address, with
                // fixed fallbacks when either is empty or invalid. When there is no ORGANIZER at
                // all, one is added only for servers whose url_base contains the host string
                // tested below.
                string val = null;
                string prop = null;

                if (find_element(s, "ORGANIZER", out prop, out val))
                {
                    string cn = prop.Trim();
                    val = val.Trim();
                    string email = null;
                    // The MAILTO prefix is matched case-insensitively; a value without it leaves
                    // email null, which then fails is_valid_email.
                    if (val.StartsWith("MAILTO:", true, null))
                    {
                        email = val.Substring(7).Trim();
                    }

                    if (!is_valid_email(email))
                    {
                        if (string.IsNullOrEmpty(cn))
                        {
                            cn = addin.Application.Session.CurrentUser.Name;
                        }
                        if (string.IsNullOrEmpty(cn))
                        {
                            cn = "Unknown";
                        }
                        email = addin.Application.Session.CurrentUser.Address;
                        if (string.IsNullOrEmpty(email) || !is_valid_email(email))
                        {
                            email = "unknown@pelbefen.de";
                        }
                        
                        add_organizer(ref s, cn, email, true);
                    }
                }
                else if (url_base.IndexOf("fastmail.fm") != -1)
                {
                    string cn = addin.Application.Session.CurrentUser.Name;
                    if (string.IsNullOrEmpty(cn))
                    {
                        cn = "Unknown";
                    }
                    string email = addin.Application.Session.CurrentUser.Address;
                    if (string.IsNullOrEmpty(email) || !is_valid_email(email))
                    {
                        email = "unknown@pelbefen.de";
                    }

                    add_organizer(ref s, cn, email, false);
                }
            }

            private string do_get_item_data(item_type i, out bool dump)
            {
                // Builds the text to upload for one Outlook item: appointments and contacts are
                // exported through a temporary file, while tasks come from addin.export_task_item.
                // A marker subject, or a marker first name for contacts, sets dump. Any exception
                // is logged and yields null, and an item of another type yields null.
                dump = false;
                try
                {
                    string body = null;
                    string path = null;

                    if (i is Microsoft.Office.Interop.Outlook.AppointmentItem)
                    {
                        AppointmentItem item = i as AppointmentItem;
                        if (item.Subject == "$$pelbefen_dump$$") dump = true;

                        path = get_tmp_file_name() + ".ics";
                        item.SaveAs(path, OlSaveAsType.olICal);

                        StreamReader sr = new StreamReader(path);
                        body = sr.ReadToEnd();
                        sr.Close();

                        // The calendar-level X-WR properties are stripped so that only the event's
                        // own data is uploaded.
                        remove_element("X-WR-RELCALID", ref body);
                        remove_element("X-WR-CALNAME", ref body);

                        if (!is_google)
                        {
                            check_organizer(ref body);
                        }

                        check_timezone(ref body);
                        // check_timezone2 runs when the body still lacks a timezone after
                        // check_timezone, and always for servers under a /begenda/ path.
                        if (!has_timezone(body) || host_relative_url(set_url).StartsWith("/begenda/"))
                        {
                            check_timezone2(ref body);
                        }

                        if (host_relative_url(set_url).StartsWith("/begenda/"))
                        {
                            check_uid(ref body, get_user_property(i, "href"));
                        }

                        remove_element("METHOD", ref body);
                    }
                    else if (i is Microsoft.Office.Interop.Outlook.TaskItem)
                    {
                        TaskItem item = i as TaskItem;
                        if (item.Subject == "$$pelbefen_dump$$") dump = true;

                        body = addin.export_task_item(item, is_google);
                        if (is_google)
                        {
                            todo_to_event(ref body);
                        }

                        check_timezone(ref body);
                        if (!has_timezone(body) || host_relative_url(set_url).StartsWith("/begenda/"))
                        {
                            check_timezone2(ref body);
                        }

                        if (host_relative_url(set_url).StartsWith("/begenda/"))
                        {
                            check_uid(ref body, get_user_property(i, "href"));
                        }

                        remove_element("METHOD", ref body);
                    }
                    else if (i is Microsoft.Office.Interop.Outlook.ContactItem)
                    {
                        ContactItem item = i as ContactItem;
                        if (item.FirstName == "$$pelbefen_dump$$") dump = true;

                        path = get_tmp_file_name() + ".vcf";
                        item.SaveAs(path, OlSaveAsType.olVCard);

                        StreamReader sr = new StreamReader(path);
                        body = sr.ReadToEnd();
                        check_line_continuations(ref body);
                        sr.Close();

                        string uid;
                        string val;
                        // Outside Google, a vCard without a UID gets the item's href as its UID,
                        // so the server copy can be matched to the local item.
                        if (!is_google && !find_element(body, "UID", out uid, out val))
                        {
                            uid = get_user_property(i, "href");
                            add_item_element(ref body, "VCARD", "UID", uid);
                        }

                        check_vcard(ref body);
                    }

                    if (path != null)
                    {
                        // The temporary export is deleted only on the success path. Tasks never
                        // create one, which leaves path null.
                        File.Delete(path);
                    }

                    return body;
                }
                catch (Exception ex)
                {
                    log("get_item_data exception: " + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                    return null;
                }
            }

            private string get_item_data(item_type i)
            {
                // Wraps do_get_item_data and logs the produced text when the item carries the dump
                // marker. A null result is passed through unchanged.
                bool dump;
                string s = do_get_item_data(i, out dump);
                if (dump)
                {
                    log("Dump_get:\n" + s);
                }

                return s;
            }

            private void eval_set_loc(string set_loc, string org_url)
            {
                // Any value starting with "http" is taken as an absolute set URL. Otherwise it is
                // appended to the scheme and host of org_url, which is the URL after any redirect
                // seen by http_request. If neither URI test accepts set_loc, set_url is left as it
                // was, but url_base is still rebuilt from it.
                if (set_loc.StartsWith("http"))
                {
                    set_url = set_loc;
                }
                else
                {
                    Uri u = null;
                    string base_url = set_url_base(org_url);

                    if (Uri.TryCreate(set_loc, UriKind.Relative, out u))
                    {
                        set_url = base_url + set_loc;
                    }
                    else if (Uri.TryCreate(url_base + set_loc, UriKind.Absolute, out u))
                    {
                        set_url = base_url + set_loc;
                    }
                }

                log("set location is: " + set_url);
                url_base = set_url_base(set_url);
            }

            public XElement find_propstat(XElement x, XName n1, XName n2)
            {
                // Returns the first propstat child holding n1, or n1/n2 when n2 is given. Missing
                // intermediate elements throw inside the try and are skipped, so the result is
                // null when no propstat matches.
                XNamespace dns = "DAV:";
                IEnumerable<XElement> ps = x.Elements(dns + "propstat");
                XElement e = null;
                foreach (XElement xps in ps)
                {
                    try {
                        e = n2 != null ? xps.Element(n1).Element(n2) : xps.Element(n1);
                    }
                    catch {}
                    if (e != null) break;
                }

                return e;
            }

            private void check_for_sub_calendar()
            {
                // Runs a Depth 1 PROPFIND on set_url and moves set_url to the first listed
                // collection whose resourcetype is a calendar (or an address book for card
                // folders) without a webdav-binding marker. If no response qualifies, set_url is
                // kept.
                string body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:getcontenttype/><D:resourcetype/><D:getetag/></D:prop></D:propfind>";
                string url = set_url;
                Dictionary<string, string> headers = http_request(ref url, "PROPFIND", body, new Dictionary<string, string>() { { "Depth", "1" }, { "Content-Type", "application/xml" } });
                string resp = headers == null ? null : headers["Body"];
                if (string.IsNullOrEmpty(resp))
                {
                    log("get_set_location2: no response2");
                    return;
                }

                XElement x = parse_xml(resp);
                if (x == null)
                {
                    log("get_set_location2: xml parser error2 for: " + resp);
                    return;
                }

                XNamespace dns = "DAV:";
                XNamespace cns = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
                XNamespace ens = "http://xmlns.davical.org/davical";

                foreach (XElement r in x.Elements(dns + "response"))
                {
                    XElement rt = find_propstat(r, dns + "prop", dns + "resourcetype");
                    if (rt != null && rt.Element(dns + "collection") != null) // collection is nothing but a folder
                    {
                        string type_name = is_card ? "addressbook": "calendar";
                        XElement cal = rt.Element(cns + type_name);
                        if (cal != null && rt.Element(ens + "webdav-binding") == null) // a calendar and no WebDAV resource which can only do PUT/GET
                        {
                            XElement h = r.Element(dns + "href");
                            if (h != null && !string.IsNullOrEmpty(h.Value))
                            {
                                // url is passed rather than set_url because http_request may have
                                // rewritten it through a redirect.
                                eval_set_loc(h.Value, url);
                                return;
                            }
                        }
                    }
                }
            }

            private void get_set_location()
            {
                // Asks the server for the calendar-home-set or addressbook-home-set with a Depth 0
                // PROPFIND and adopts the first href found. have_set_location is set even when the
                // request or parsing fails, so discovery runs only once per folder, and
                // check_for_sub_calendar always follows.
                if (have_set_location) return;

                string body = is_card ?
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"><D:prop><card:addressbook-home-set/></D:prop></D:propfind>" :
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\"><D:prop><cal:calendar-home-set/></D:prop></D:propfind>";

                log("get_set_location for " + set_url);
                string url = set_url;
                Dictionary<string, string> headers = http_request(ref url, "PROPFIND", body, new Dictionary<string, string>() { { "Depth", "0" }, { "Content-Type", "application/xml" } });
                // http_request takes url by ref and may replace it; the changed value is logged
                // and used as the base for a relative href.
                if (url != set_url)
                {
                    log("   new location: " + url);
                }

                string resp = headers == null ? null : headers["Body"];
                if (!string.IsNullOrEmpty(resp))
                {
                    XElement x = parse_xml(resp);
                    if (x != null)
                    {
                        XNamespace dns = "DAV:";
                        XNamespace cns = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
                        foreach (XElement r in x.Elements(dns + "response"))
                        {
                            XElement ps = r.Element(dns + "propstat");
                            if (ps != null)
                            {
                                XElement p = ps.Element(dns + "prop");
                                if (p != null)
                                {
                                    XElement h = p.Element(cns + (is_card ? "addressbook-home-set" : "calendar-home-set"));
                                    if (h != null)
                                    {
                                        XElement hr = h.Element(dns + "href");
                                        if (hr != null && !string.IsNullOrEmpty(hr.Value))
                                        {
                                            eval_set_loc(hr.Value, url);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        log("get_set_location: xml parser error for: " + resp);
                    }
                }
                else
                {
                    log("get_set_location: no response");
                }

                have_set_location = true;
                check_for_sub_calendar();
            }

            public void check_local_folder(bool is_manual)
            {
                // Entry point for both timer ticks and manual requests. Only one cycle runs at a
                // time through thread_running: while one is active, the timer is stopped, and a
                // manual request is remembered in fast_update so that sync_to_local reschedules
                // right away.
                log("sync " + folder.Name + " (" + (is_manual ? "manual" : "auto") + ")");

                if (thread_running)
                {
                    timer.Stop();
                    if (is_manual)
                    {
                        fast_update = true;
                    }
                    return;
                }

                // A pending fast_update is treated as manual, so a folder set to manual-only
                // syncing (sync_ival -1) still runs the requested cycle.
                if (fast_update)
                {
                    is_manual = true;
                }

                if (!get_config())
                {
                    return;
                }
                if (!test_mode)
                {
                    // sync_ival 0 disables syncing, and -1 allows only manual runs. Either case
                    // stops the timer before thread_running is set, so no cycle starts.
                    if (sync_ival == 0 || (sync_ival == -1 && !is_manual))
                    {
                        log("   stopped");
                        timer.Stop();
                        return;
                    }

                    if (!timer.Enabled)
                    {
                        log("   restarted");
                        timer.Start();
                    }
                }
                thread_running = true;
                fast_update = false;
                log("url: " + set_url + ", user: " + user);

                try
                {
                    // The local pass runs on the calling thread, and an exception is logged
                    // without preventing the server exchange below.
                    do_check_local_folder();
                }
                catch (Exception ex)
                {
                    log("check_local_folder exception: " + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                }

                // call the sync_with_server function in a background thread, or directly
                if (test_mode)
                {
                    sync_with_server();
                    return;
                }

                // The HTTP work is moved to the thread pool; thread_running stays true until
                // sync_to_local resets it.
                ThreadPool.QueueUserWorkItem(unused =>
                {
                    sync_with_server();
                });
            }

            private void sync_with_server()
            {
                // Runs on the worker thread, then posts sync_to_local through current_context so
                // that Outlook items are changed on the context that was captured. In test mode
                // everything runs inline. Without a context, sync_to_local is not called.
                do_sync_with_server();

                if (test_mode)
                {
                    sync_to_local(this);
                    return;
                }

                if (current_context != null)
                {
                    current_context.Post(sync_to_local, this);
                }
                else
                {
                    log("! no context");
                }
            }

            private void sync_to_local(object o)
            {
                // Clears thread_running and re-arms the timer. The interval is 1 ms when
                // fast_update is set and no HTTP error occurred; otherwise it is sync_ival minutes
                // in milliseconds. Examples: sync_ival 15 gives 900000 ms, and sync_ival -1 or 0
                // gives 0, which is raised to 1.
                do_sync_to_local(o);

                thread_running = false;
                int ival = sync_ival != -1 ? sync_ival : 0;
                int interval = fast_update && !http_error ? 1 : ((ival * 60) * 1000);
                if (interval == 0) interval = 1;
                http_error = false;

                if (!test_mode)
                {
                    timer.Interval = interval;
                    timer.Start();
                }
            }

            private int upload_entry(string url, folder_item_info fi, out string etag, out string new_name)
            {
                // Sends one item with PUT and maps the outcome to 412 (etag mismatch), 200
                // (success, with etag from the ETag header), or the server status for other
                // failures. A status that does not parse, or an exception, gives 503. new_name
                // carries a server-assigned location when one is returned.
                etag = null;
                new_name = null;
                try
                {
                    Dictionary<string, string> headers = new Dictionary<string, string>();

                    if (folder.DefaultItemType == OlItemType.olAppointmentItem)
                    {
                        headers["Content-Type"] = "text/calendar; charset=utf-8";
                    }
                    else if (folder.DefaultItemType == OlItemType.olTaskItem)
                    {
                        headers["Content-Type"] = "text/calendar; charset=utf-8";
                    }
                    else if (folder.DefaultItemType == OlItemType.olContactItem)
                    {
                        headers["Content-Type"] = "text/vcard; charset=utf-8";
                    }

                    log("upload: " + url + " / " + fi.etag);

                    // If-Match makes the PUT conditional on the server still holding the known
                    // version, which is how a 412 arises.
                    if (!String.IsNullOrEmpty(fi.etag))
                    {
                        headers["If-Match"] = fi.etag;
                    }

                    Dictionary<string, string> editHeaders;
                    // For Google and /begenda/ servers an existing entry is deleted first and then
                    // recreated without If-Match. A failed delete is turned into a header map
                    // carrying its status, so the code below handles it like a failed PUT.
                    if ((is_google || host_relative_url(set_url).StartsWith("/begenda/")) && !String.IsNullOrEmpty(fi.etag))
                    {
                        int status_code = delete_entry(url, fi.etag);
                        if (status_code < 400)
                        {
                            headers.Remove("If-Match");
                            editHeaders = http_request(url, "PUT", fi.item_data, headers);
                        }
                        else
                        {
                            editHeaders = new Dictionary<string, string>() { { "Status", status_code.ToString() } };
                        }
                    }
                    else
                    {
                        editHeaders = http_request(url, "PUT", fi.item_data, headers);
                    }

                    int status;
                    try
                    {
                        status = Convert.ToInt32(editHeaders["Status"]);
                    }
                    catch
                    {
                        log("conversion error for status [" + editHeaders["Status"] + "]");
                        status = 503;
                    }

                    if (editHeaders.ContainsKey("Location"))
                    {
                        new_name = editHeaders["Location"];
                        if (new_name.StartsWith(url_base) && new_name.Substring(url_base.Length).StartsWith(url_base))
                            new_name = new_name.Remove(0, url_base.Length);
                        log("Location: " + new_name);
                    }
                    else if (editHeaders.ContainsKey("Content-Location"))
                    {
                        new_name = editHeaders["Content-Location"];
                        if (new_name.StartsWith(url_base) && new_name.Substring(url_base.Length).StartsWith(url_base))
                            new_name = new_name.Remove(0, url_base.Length);
                        log("Content-Location: " + new_name);
                    }

                    if (!string.IsNullOrEmpty(new_name))
                    {
                        new_name = host_relative_url(new_name);
                    }

                    if (status == 412) // outdated
                    {
                        return 412;
                    }
                    else if (status < 400)
                    {
                        editHeaders.TryGetValue("ETag", out etag);
                        return 200;
                    }
                    else
                    {
                        string body = null;
                        editHeaders.TryGetValue("Body", out body);
                        log("upload item data error " + status + ":" + (body != null ? (body + ":\n") : "") + "\n" + fi.item_data);
                        return status;
                    }
                }
                catch (Exception e)
                {
                    log("upload_entry exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    return 503;
                }
            }

            private void download_entries(ref Dictionary<href_key, folder_item_info> items)
            {
                try
                {
                    Dictionary<href_key, folder_item_info> new_items = new Dictionary<href_key, folder_item_info>();

                    foreach (KeyValuePair<href_key, folder_item_info> kv in items)
                    {
                        Dictionary<string, string> headers = http_request(url_base + kv.Key.href, "GET", null, new Dictionary<string, string>());

                        string status = null;
                        int status_code;
                        if (headers != null)
                            headers.TryGetValue("Status", out status);
                        // A null header map or an unparsable status fails TryParse, so the entry
                        // is dropped.
                        if (int.TryParse(status, out status_code) && status_code < 300)
                        {
                            string body = null;
                            headers.TryGetValue("Body", out body);
                            if (!string.IsNullOrEmpty(body))
                            {
                                string etag = null;
                                headers.TryGetValue("ETag", out etag);
                                if (!string.IsNullOrEmpty(etag))
                                {
                                    if (!is_card)
                                    {
                                        remove_element("X-WR-RELCALID", ref body);
                                        remove_element("X-WR-CALNAME", ref body);
                                    }

                                    int index0 = 0, index1 = 0;

                                    if (folder.DefaultItemType == OlItemType.olAppointmentItem)
                                    {
                                        if (!find_component(body, "VEVENT", 0, ref index0, ref index1)) continue;
                                    }
                                    else if (folder.DefaultItemType == OlItemType.olTaskItem)
                                    {
                                        if (!find_component(body, "VTODO", 0, ref index0, ref index1))
                                        {
                                            if (!is_google) continue;
                                            // Google task lists may hold VEVENTs, so for Google a
                                            // task folder accepts an event when no VTODO is
                                            // present.
                                            if (!find_component(body, "VEVENT", 0, ref index0, ref index1)) continue; // google stores normal events in the tasks calendar, too
                                        }
                                    }
                                    else if (folder.DefaultItemType == OlItemType.olContactItem)
                                    {
                                        // A vCard body must start with BEGIN:VCARD after leading
                                        // whitespace; anything else is skipped.
                                        Regex re = new Regex(@"^\s*" + "BEGIN:VCARD" + @"\s*(\r\n|\r|\n)");
                                        Match m = re.Match(body);
                                        if (!m.Success) continue;
                                    }

                                    folder_item_info fii = new folder_item_info();
                                    fii.etag = etag;
                                    fii.item_data = body.Trim();
                                    fii.todo = -1;
                                    new_items[kv.Key] = fii;
                                }
                            }
                        }
                    }

                    items = new_items;
                }
                catch (Exception e)
                {
                    log("download_entries exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }
            }
        }
    }
}
