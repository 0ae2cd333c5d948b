/*
 * Keeps Outlook calendar, task and contact folders in step with CalDAV/CardDAV collections over
 * WebDAV HTTP. At startup every store's folder tree is walked, and each calendar, task or contact
 * folder with a config file gets a dav_folder of the matching Outlook item type. The ribbon's work
 * delegate triggers syncs, opens the setup and enrolls folders. A sync runs in three phases.
 * check_local_folder scans the Outlook items on the calling thread and queues uploads and
 * deletions in items_to_server. do_sync_with_server runs on a thread-pool thread, pushes that
 * queue and pulls the server listing into items_from_server. do_sync_to_local is posted through
 * the captured SynchronizationContext and applies those results to Outlook items. Each item
 * carries "href" and "etag" user properties, and local_items keeps the etag and modification time
 * last seen, so changes on either side can be detected. An in-memory server (mock_http_server) and
 * test routines run the whole cycle in test_mode.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Web;
using System.Net;
using System.Threading;
using System.Windows.Forms; // MessageBox
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Deployment.Application;

namespace outlook_dav
{
    public partial class ThisAddIn
    {
        #region mock_http_server
        public partial class mock_http_server
        {
            /// <summary>
            /// Resets the in-memory store, the etag table, both behaviour switches and both
            /// counters, so each test pass starts from an empty server. c_etag is not reset, so
            /// etag values keep rising across passes and an entry recreated under the same URL
            /// never gets an etag it had before.
            /// </summary>
            public void init()
            {
                store = new Dictionary<string, string>();
                etags = new Dictionary<string, string>();
                no_etag_on_upload = false;
                rename_uploads = false;
                op_cnt = 0;
                propfind_cnt = 0;
            }

            /// <summary>
            /// Shows the unparsable text in a message box and returns null instead of throwing; for
            /// a REPORT, handle_http_request then answers 503.
            /// </summary>
            private static XElement parse_xml(string s)
            {
                XElement x = null;
                try
                {
                    x = XElement.Parse(s);
                }
                catch (Exception)
                {
                    MessageBox.Show("xml parser error in\n" + s, "pelbeFen Outlook DAV test");
                    x = null;
                }
                return x;
            }
            /// <summary>
            /// Builds one DAV:response for a multistatus body. key is the absolute URL under which
            /// store holds the entry, and href is the form echoed to the client. A stored entry
            /// yields a 200 propstat carrying only the requested etag and/or data element; is_card
            /// picks address-data or calendar-data. An unknown key yields a bare 404 status without
            /// propstat, which download_entries skips because it finds no 200 status.
            /// </summary>
            private string make_response(string key, string href, bool is_card, bool is_etag, bool is_data)
            {
                string resp = "<D:response><D:href>" + href + "</D:href>";

                if (store.ContainsKey(key))
                {
                    resp += "<D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>";
                    if (is_etag)
                        resp += "<D:getetag>" + etags[key] + "</D:getetag>";
                    if (is_data)
                    {
                        if (is_card)
                            resp += "<card:address-data>" + store[key] + "</card:address-data>";
                        else
                            resp += "<cal:calendar-data>" + store[key] + "</cal:calendar-data>";
                    }
                    resp += "</D:prop></D:propstat>";
                }
                else
                    resp += "<D:status>HTTP/1.1 404 Not Found</D:status>";

                resp += "</D:response>";
                return resp;
            }
            /// <summary>
            /// Answers a request the way a CalDAV/CardDAV server would, for test_mode. u is the
            /// absolute request URL and d holds the request headers. The result uses the same
            /// "Status", "Body" and header keys that do_http_request fills from a real response, so
            /// the sync code handles both alike. PUT and DELETE change store and etags; REPORT and
            /// PROPFIND only read them.
            /// </summary>
            public Dictionary<string, string> handle_http_request(string u, string verb, string data, Dictionary<string, string> d)
            {
                // Every call counts here. PROPFINDs and etag-only REPORTs are taken back out (see
                // the REPORT branch and get_op_cnt), so what remains is the number of uploads,
                // deletes and data downloads a sync caused.
                op_cnt++;

                // An upload fails with 412 when If-None-Match is sent for an existing URL, or when
                // If-Match names an etag other than the stored one; upload_entry hands these
                // answers to download_conflicting_entry. An If-Match for a URL not in store is
                // ignored, and the PUT creates the entry.
                if (verb == "PUT")
                {
                    if (d.ContainsKey("If-None-Match") && store.ContainsKey(u))
                        return new Dictionary<string, string>() { { "Status", "412" } };
                    if (d.ContainsKey("If-Match") && store.ContainsKey(u) && etags[u] != d["If-Match"])
                        return new Dictionary<string, string>() { { "Status", "412" } };

                    if (!d.ContainsKey("Content-Type"))
                        MessageBox.Show("no content-type given for upload", "pelbeFen Outlook DAV test");
                    if (d["Content-Type"] != "text/calendar; charset=utf-8; component=vevent" &&
                        d["Content-Type"] != "text/calendar; charset=utf-8; component=vtodo" &&
                        d["Content-Type"] != "text/vcard")
                        MessageBox.Show("unrecognized content-type for upload", "pelbeFen Outlook DAV test");

                    Dictionary<string, string> resp = new Dictionary<string, string>() { { "Status", "200" }, { "Body", "ok" } };

                    // With rename_uploads the entry is stored under a new GUID file name in the
                    // same directory, keeping the old extension. The old URL is dropped and the
                    // new one is returned as Location, e.g. ".../cal/abc.ics" becomes
                    // ".../cal/<guid>.ics". This drives the new_href handling in upload_entry and
                    // do_sync_to_local.
                    if (rename_uploads)
                    {
                        int sfc = u.LastIndexOf('.');
                        int sfs = u.LastIndexOf('/');
                        string nname = u.Substring(0, sfs + 1) + Guid.NewGuid().ToString() + u.Substring(sfc);

                        store.Remove(u); etags.Remove(u);

                        u = nname;

                        resp["Location"] = nname;
                    }

                    // The etag is the counter in quotes, e.g. c_etag 7 yields "7" with its quote
                    // marks, and the counter then moves on, so each stored version gets a distinct
                    // etag. With no_etag_on_upload the etag is still stored but not returned,
                    // which makes update_items_on_server ask for it through get_etag_from_server.
                    string etag = "\"" + c_etag + "\"";
                    ++c_etag;
                    if (!no_etag_on_upload)
                        resp["ETag"] = etag;

                    store[u] = data;
                    etags[u] = etag;
                    return resp;
                }
                else if (verb == "DELETE")
                {
                    // DELETE checks only If-Match against the stored etag; deleting a URL that is
                    // not stored still answers 200.
                    if (d.ContainsKey("If-Match") && store.ContainsKey(u) && etags[u] != d["If-Match"])
                        return new Dictionary<string, string>() { { "Status", "412" } };

                    Dictionary<string, string> resp = new Dictionary<string, string>() { { "Status", "200" }, { "Body", "ok" } };
                    store.Remove(u); etags.Remove(u);
                    return resp;
                }
                else if (verb == "REPORT")
                {
                    // A REPORT is a multiget when it lists DAV:href elements, and a query
                    // otherwise. The root element's local name decides between address data and
                    // calendar data, and the requested DAV:prop children decide which properties
                    // each response carries.
                    Dictionary<string, string> resp = new Dictionary<string, string>() { { "Status", "207" } };

                    if (!d.ContainsKey("Content-Type") || d["Content-Type"] != "text/xml")
                        MessageBox.Show("no suitable content-type given for REPORT", "pelbeFen Outlook DAV test");

                    XElement x = parse_xml(data);
                    if (x == null)
                        return new Dictionary<string, string>() { { "Status", "503" } };
                    XNamespace dav = "DAV:";
                    XNamespace caldav = "urn:ietf:params:xml:ns:caldav";
                    XNamespace carddav = "urn:ietf:params:xml:ns:carddav";

                    bool is_card = x.Name.LocalName == "addressbook-multiget" || x.Name.LocalName == "addressbook-query";
                    bool wants_etag = x.Element(dav + "prop").Element(dav + "getetag") != null;
                    bool wants_data = (is_card ? x.Element(dav + "prop").Element(carddav + "address-data") :
                        x.Element(dav + "prop").Element(caldav + "calendar-data")) != null;
                    // A REPORT that asks only for etags is not counted, just like a PROPFIND, so
                    // listing the collection never shows up in get_op_cnt.
                    if (!wants_data) op_cnt--;

                    IEnumerable<XElement> hrefs = x.Elements(dav + "href");

                    string body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:multistatus xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">";

                    Uri u1 = new Uri(u);
                    string pref = u1.Scheme + "://" + u1.Host;

                    bool has_work = false;

                    foreach (XElement h in hrefs)
                    {
                        has_work = true;
                        body += make_response(pref + h.Value, h.Value, is_card, wants_etag, wants_data);
                    }

                    // Without any href (a calendar-query or addressbook-query) every stored entry
                    // is reported, with its path as href.
                    if (!has_work)
                        foreach (KeyValuePair<string, string> pair in store)
                            body += make_response(pair.Key, new Uri(pair.Key).AbsolutePath, is_card, wants_etag, wants_data);

                    resp["Body"] = body + "</D:multistatus>";

                    return resp;
                }
                else if (verb == "PROPFIND")
                {
                    // PROPFINDs are counted separately so get_op_cnt can subtract them.
                    ++propfind_cnt;

                    Dictionary<string, string> resp = new Dictionary<string, string>() { { "Status", "207" } };

                    if (!d.ContainsKey("Content-Type") || d["Content-Type"] != "text/xml")
                        MessageBox.Show("no suitable content-type given for PROPFIND", "pelbeFen Outlook DAV test");

                    string body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:multistatus xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">";

                    // Home-set discovery answers with the request URL plus "set/", so
                    // get_set_location for an is_google folder ends with set_url equal to the
                    // configured url followed by "set/". The body is matched by substring, not
                    // parsed.
                    if (data.IndexOf("addressbook-home-set") != -1)
                    {
                        resp["Body"] = body + "<D:response><D:propstat><D:prop><card:addressbook-home-set><D:href>" + u + "set/</D:href></card:addressbook-home-set></D:prop></D:propstat></D:response></D:multistatus>";
                        return resp;
                    }
                    if (data.IndexOf("calendar-home-set") != -1)
                    {
                        resp["Body"] = body + "<D:response><D:propstat><D:prop><cal:calendar-home-set><D:href>" + u + "set/</D:href></cal:calendar-home-set></D:prop></D:propstat></D:response></D:multistatus>";
                        return resp;
                    }

                    // The first response describes the collection itself with an empty prop.
                    // get_ctag therefore finds no getctag, and every sync against this server does
                    // a full listing. do_sync_with_server skips this response because set_url ends
                    // with its href.
                    body += "<D:response><D:href>" + u + "</D:href><D:propstat><D:prop></D:prop></D:propstat></D:response>";

                    foreach (KeyValuePair<string, string> pair in store)
                    {
                        // Entries are listed with absolute hrefs and etags only;
                        // do_sync_with_server turns hrefs that start with set_url into paths
                        // before matching them against local_items.
                        body += "<D:response><D:href>" + pair.Key + "</D:href>";
                        body += "<D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>";
                        body += "<D:getetag>" + etags[pair.Key] + "</D:getetag>";
                        body += "</D:prop></D:propstat></D:response>";
                    }

                    resp["Body"] = body + "</D:multistatus>";
                    return resp;
                }
                // Any other verb is answered with 503 after a message box.
                MessageBox.Show("unhandled HTTP verb: " + verb, "pelbeFen Outlook DAV test");
                return new Dictionary<string, string>() { { "Status", "503" }, { "Body", "error" } };
            }
            /// <summary>
            /// Puts an entry straight into the store with a fresh etag, without counting an
            /// operation, as if another client had created it.
            /// </summary>
            public void create_entry(string u, string data)
            {
                store[u] = data;
                etags[u] = "\"" + c_etag + "\"";
                ++c_etag;
            }
            /// <summary>
            /// Appends mod to the value of every SUMMARY line, keeping its parameters, and gives
            /// the entry a new etag. E.g. "SUMMARY;LANGUAGE=en-gb:test" with mod "mod" becomes
            /// "SUMMARY;LANGUAGE=en-gb:testmod". The line break before SUMMARY is rewritten as
            /// CRLF.
            /// </summary>
            public void modify_entry(string u, string mod)
            {
                store[u] = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)SUMMARY\s*(;[^:]+)?:([^\r\n]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(store[u], "\r\nSUMMARY$2:$3" + mod);
                etags[u] = "\"" + c_etag + "\"";
                ++c_etag;
            }
            public void delete_entry(string u)
            {
                store.Remove(u);
                etags.Remove(u);
            }
            public int get_entry_cnt()
            {
                return store.Count;
            }
            public string get_entry(string u)
            {
                if (!store.ContainsKey(u)) return null;
                return store[u];
            }
            public string get_etag(string u)
            {
                if (!etags.ContainsKey(u)) return null;
                return etags[u];
            }
            /// <summary>
            /// Returns all requests minus PROPFINDs; e.g. op_cnt 5 with 2 PROPFINDs gives 3.
            /// </summary>
            public int get_op_cnt()
            {
                return op_cnt - propfind_cnt;
            }

            /// <summary>
            /// The etag counter starts at 1, so the first stored entry has etag "1" in quotes.
            /// </summary>
            public mock_http_server() { c_etag = 1; }
        }

        public partial class test_exception : Exception
        {
            /// <summary>
            /// The text is kept in txt, which test_folder_operations shows in its message box; the
            /// base Exception message keeps its default.
            /// </summary>
            public test_exception(string s) { txt = s; }
        }
        #endregion

        #region dav_folder
        private partial class dav_folder<item_type>
        {
            public void do_check_local_folder()
            {
                // The queue is rebuilt on every scan. An entry whose upload failed is not kept,
                // but it is found again because the item still has no etag or still differs from
                // local_items.
                items_to_server.Clear();

                // For is_google folders set_url is only known after get_set_location ran in an
                // earlier server phase. Until then the scan is skipped, and fast_update asks for
                // an immediate follow-up pass, by which time set_url has been discovered.
                if (is_google)
                {
                    if (string.IsNullOrEmpty(set_url))
                    {
                        fast_update = true;
                        return;
                    }
                }
                else
                {
                    set_url = url;
                    if (!set_url.EndsWith("/")) set_url += "/";
                }

                string p = new Uri(set_url).AbsolutePath;
                List<string> lhrefs = new List<string>();

                foreach (object oitem in folder.Items)
                {
                    item_type i;
                    // Entries of other Outlook types in the folder fail the cast and are ignored.
                    try { i = (item_type)oitem; } catch { continue; }

                    string href = get_user_property(i, "href");
                    string etag = get_user_property(i, "etag");
                    // An item with no href, or with one under another collection path, gets a new
                    // name "<guid>.ics" (".vcf" for contact folders) under set_url's path and an
                    // empty etag, and is saved. It is therefore treated as new just below.
                    if (string.IsNullOrEmpty(href) || !href.StartsWith(p))
                    {
                        // not yet or no more synchronized to the server -> upload it to the server
                        string ext = folder.DefaultItemType == Outlook.OlItemType.olContactItem ? ".vcf" : ".ics";
                        string an = Guid.NewGuid().ToString() + ext;
                        href = new Uri(set_url).AbsolutePath + an;
                        set_user_property(i, "href", href);
                        etag = null;
                        set_user_property(i, "etag", etag);
                        save_item(i);
                    }
                    // An href in undo_hrefs was queued for deletion by an earlier scan. If an item
                    // with that href is present again, its etag is cleared so it is uploaded as
                    // new without If-Match, and the href leaves the list.
                    if (undo_hrefs.Contains(href))
                    {
                        etag = null;
                        undo_hrefs.Remove(href);
                    }

                    local_item_info lii = null;
                    // The first time an href is seen in this session, local_items is seeded with
                    // the item's etag and current modification time, so merely seeing an item does
                    // not count as a change.
                    if (!local_items.TryGetValue(href, out lii))
                    {
                        lii = new local_item_info(etag, last_modification_time(i));
                        local_items[href] = lii;
                    }

                    if (string.IsNullOrEmpty(etag))
                    {
                        // new item
                        log("add " + href);
                        folder_item_info fi = new folder_item_info();
                        fi.todo = 0;
                        fi.etag = null;
                        fi.item_data = get_item_data(i);
                        fi.last_modified = last_modification_time(i);
                        // get_item_data returns null when the export failed; the item is then left
                        // out of this pass and tried again on the next scan.
                        if (fi.item_data != null)
                            items_to_server[href] = fi;
                    }
                    else if (is_modified(last_modification_time(i), lii.last_modified))
                    {
                        // changed item
                        log("chg " + href + " / " + date_to_string(last_modification_time(i)) + " / " + date_to_string(lii.last_modified));
                        // A changed item is one whose Outlook modification time is at least 3
                        // seconds away from the time stored in local_items. Its etag goes out as
                        // If-Match, so a newer server copy causes a 412 instead of being
                        // overwritten.
                        folder_item_info fi = new folder_item_info();
                        fi.todo = 0;
                        fi.etag = etag;
                        fi.item_data = get_item_data(i);
                        fi.last_modified = last_modification_time(i);
                        if (fi.item_data != null)
                            items_to_server[href] = fi;
                    }

                    lhrefs.Add(href);
                }

                foreach (KeyValuePair<string, local_item_info> pair in local_items)
                {
                    if (!lhrefs.Exists(x => { return x == pair.Key; }))
                    {
                        // item was deleted
                        log("del " + pair.Key);
                        folder_item_info fi = new folder_item_info();
                        fi.todo = 1;
                        fi.etag = pair.Value.etag;
                        fi.item_data = null;
                        items_to_server[pair.Key] = fi;
                        undo_hrefs.Add(pair.Key);
                    }
                }
            }

            private void download_conflicting_entry(string href)
            {
                folder_item_info fi = download_entry(href);
                if (fi == null) return;
                fi.todo = todo_new_remote_entry_new_local;
                items_from_server[href] = fi;
            }

            /// <summary>
            /// Fetches the entry with a single-href multiget and returns its etag. Returns null
            /// when the server did not return it with status 200, an etag and usable data.
            /// </summary>
            private string get_etag_from_server(string href)
            {
                folder_item_info fi = download_entry(href);
                if (fi == null) return null;
                return fi.etag;
            }

            /// <summary>
            /// Replaces an item with a new Outlook item built from the server data instead of
            /// editing the old one. The new item gets the href (via make_dav_item) and the etag, is
            /// moved into this folder if it was created elsewhere, and is saved. Only then is the
            /// old item deleted, with a backup. local_items then records the server etag with the
            /// new item's own modification time, so the next scan does not see it as changed. On an
            /// import failure default is returned and the old item stays.
            /// </summary>
            private item_type update_local_entry(item_type old, string href, folder_item_info fi)
            {
                item_type i = make_dav_item(href, fi.item_data);
                if (i == null) return default(item_type);
                set_user_property(i, "etag", fi.etag);
                // Move returns the item in its new folder, so i is replaced and the copy that gets
                // saved is the one inside this folder.
                if (get_item_folder_entry_id(i) != folder.EntryID)
                {
                    if (i is Outlook.AppointmentItem)
                        i = (i as Outlook.AppointmentItem).Move(folder);
                    else if (i is Outlook.TaskItem)
                        i = (i as Outlook.TaskItem).Move(folder);
                    else if (i is Outlook.ContactItem)
                        i = (i as Outlook.ContactItem).Move(folder);
                }
                save_item(i);
                if (old != null)
                    delete_item(old);
                local_items[href] = new local_item_info(fi.etag, last_modification_time(i));
                return i;
            }

            /// <summary>
            /// Sends each queued upload or deletion and records every outcome that needs local work
            /// in items_from_server, keyed by the href used for the request; do_sync_to_local
            /// applies them later on the context thread. Errors other than 412 record nothing, so
            /// the next scan finds the item again.
            /// </summary>
            private void update_items_on_server()
            {
                if (items_to_server.Count == 0) return;

                log("updating items on server: " + set_url);

                int http_code;
                string new_href, href;
                folder_item_info fi;

                foreach (KeyValuePair<string, folder_item_info> pair in items_to_server)
                {
                    new_href = null;
                    href = pair.Key;
                    fi = new folder_item_info();
                    switch (pair.Value.todo)
                    {
                        case 0:
                            {
                                log("local update " + href);
                                string etag;
                                http_code = upload_entry(href, pair.Value, out etag, out new_href);
                                // A 412 means the server copy changed since this client's etag;
                                // the local edit is dropped in favour of the server version.
                                if (http_code == 412)
                                {
                                    // conflict - ignore local version, download from server replacing local item
                                    log(" result: 412");
                                    download_conflicting_entry(href);
                                }
                                else if (http_code < 400)
                                {
                                    // successful upload - get etag and href from response - lookup in server if not in response
                                    if (string.IsNullOrEmpty(etag))
                                        etag = get_etag_from_server(string.IsNullOrEmpty(new_href) ? href : new_href);

                                    // When the PUT response had no ETag, the etag was fetched
                                    // above, from the renamed href if there is one. Without an
                                    // etag no result is recorded, so the item keeps its empty or
                                    // old etag property and is uploaded again on the next scan.
                                    if (!string.IsNullOrEmpty(etag))
                                    {
                                        if (!string.IsNullOrEmpty(new_href))
                                            log("server renamed item: " + href + " to " + new_href);

                                        fi.todo = 0;
                                        fi.etag = etag;
                                        fi.last_modified = pair.Value.last_modified;
                                        fi.item_data = pair.Value.item_data;
                                        fi.new_href = new_href;
                                        // The result stays keyed by the old href, because
                                        // do_sync_to_local finds the Outlook item by its current
                                        // href property and then moves it to new_href.
                                        items_from_server[href] = fi;
                                        log("local update success, etag from put: " + etag);
                                    }
                                }
                                break;
                            }
                        case 1:
                            {
                                log("deleting " + href);
                                // The deletion carries the last known etag as If-Match. A server
                                // copy changed by another client therefore answers 412 and is
                                // downloaded back instead of being deleted.
                                http_code = delete_entry(href, pair.Value.etag);
                                if (http_code == 412)
                                {
                                    // conflict - ignore server item, download from server replacing local item
                                    log(" result: 412");
                                    download_conflicting_entry(href);
                                }
                                else if (http_code < 400)
                                {
                                    fi.todo = 1;
                                    items_from_server[href] = fi;
                                    log("local delete success, etag: " + pair.Value.etag);
                                }
                                break;
                            }
                    }
                }
            }

            /// <summary>
            /// Server phase of a sync, run on a thread-pool thread unless in test_mode. It settles
            /// set_url and pushes items_to_server. Only when nothing was pushed does it list the
            /// collection, mark new and changed hrefs for a multiget, and queue deletions for hrefs
            /// the server no longer lists. Its only output is items_from_server, which
            /// do_sync_to_local consumes. Exceptions are logged and end the phase with whatever was
            /// gathered so far.
            /// </summary>
            private void do_sync_with_server()
            {
                try
                {
                    if (is_google)
                        get_set_location();
                    else
                    {
                        set_url = url;
                        if (!set_url.EndsWith("/")) set_url += "/";
                    }

                    // Results left over from an earlier pass whose local phase did not finish are
                    // discarded here.
                    items_from_server.Clear();

                    update_items_on_server();

                    // Pushing and pulling never share a pass. After any upload or delete result,
                    // or when a follow-up was already requested, the listing waits. sync_to_local
                    // then schedules the next pass at interval 1 because fast_update is set, and
                    // that pass pulls once local_items holds the new etags.
                    if (items_from_server.Count > 0 || fast_update)
                    {
                        // OK, but sync twice to make sure
                        fast_update = true;
                        return;
                    }

                    // An unchanged, non-empty ctag means the collection is unchanged, so listing
                    // is skipped. A server without ctag support returns null, so every pass lists.
                    // The ctag is stored once the listing has been read.
                    string chg_tag = get_ctag();
                    if (!string.IsNullOrEmpty(chg_tag) && ctag == chg_tag)
                    {
                        log("ctag not changed: " + chg_tag);
                        return;
                    }

                    XNamespace dav = "DAV:";

                    bool do_propfind = true;

                    Dictionary<string, string> dict;

                    if (do_propfind)
                    {
                        // Depth 1 PROPFIND asking for the content type, resource type and etag of
                        // the collection and of each member.
                        string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:getcontenttype/><D:resourcetype/><D:getetag/></D:prop></D:propfind>";
                        dict = http_request(set_url, "PROPFIND", xml, new Dictionary<string, string>() { { "Depth", "1" }, { "Content-Type", "text/xml" } });
                    }
                    else
                    {
                        string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                        if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                            xml += "<card:addressbook-query xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"><D:prop><D:getetag/></D:prop><card:filter/></card:addressbook-query>";
                        else
                        {
                            string todo_or_event = folder.DefaultItemType == Outlook.OlItemType.olTaskItem && !is_google ? "VTODO" : "VEVENT";
                            xml += "<cal:calendar-query xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\"><D:prop><D:getetag/></D:prop><cal:filter><cal:comp-filter name=\"VCALENDAR\"><cal:comp-filter name=\"" + todo_or_event + "\"></cal:comp-filter></cal:comp-filter></cal:filter></cal:calendar-query>";
                        }
                        dict = http_request(set_url, "REPORT", xml, new Dictionary<string, string>() { { "Depth", "1" }, { "Content-Type", "text/xml" } });
                    }

                    // A failed or non-207 listing ends the pass before ctag is stored, so the next
                    // pass lists again.
                    string body = dict == null || dict["Status"] != "207" ? null : dict["Body"];
                    if (string.IsNullOrEmpty(body))
                    {
                        log("no response");
                        return;
                    }
                    XElement x = parse_xml(body);
                    if (x == null)
                    {
                        log("xml parser error for: " + body);
                        return;
                    }
                    // The ctag is remembered only once a listing has been parsed, so a later
                    // unchanged ctag means this listing is still current.
                    ctag = chg_tag;

                    // found flags start false and each listed href marks its entry; unmarked
                    // entries are treated below as deleted on the server.
                    foreach (KeyValuePair<string, local_item_info> pair in local_items)
                        pair.Value.found = false;

                    Dictionary<string, folder_item_info> deep_fetch = new Dictionary<string, folder_item_info>();

                    IEnumerable<XElement> responses = x.Elements(dav + "response");

                    bool is_bad = true;

                    foreach (System.Xml.Linq.XElement re in responses)
                    {
                        XElement x_href = re.Element(dav + "href");
                        if (x_href == null || string.IsNullOrEmpty(x_href.Value)) continue;
                        string href = HttpUtility.UrlDecode(x_href.Value);
                        if (set_url.EndsWith(href)) continue;
                        if (href.StartsWith(set_url)) href = new Uri(href).AbsolutePath;

                        XElement x_etag = re.Element(dav + "propstat").Element(dav + "prop").Element(dav + "getetag");
                        // Responses without an etag are not used and do not mark their local entry
                        // as found.
                        if (x_etag == null || string.IsNullOrEmpty(x_etag.Value)) continue;
                        is_bad = false;

                        local_item_info val = null;
                        if (local_items.TryGetValue(href, out val))
                        {
                            val.found = true;
                            // An etag different from the recorded one means the entry changed on
                            // the server. A null value in deep_fetch is a placeholder that
                            // download_entries fills.
                            if (val.etag != x_etag.Value)
                            {
                                log("newer item on server: " + href);
                                deep_fetch[href] = null;
                            }
                        }
                        else
                        {
                            log("new item on server: " + href);
                            deep_fetch[href] = null;
                        }
                    }
                    // is_bad stays true when no response had both an href and an etag. That is
                    // only logged; the pass continues and every local entry counts as missing.
                    if (is_bad)
                        log("no valid response items found in: " + body);

                    // remove stale local items
                    foreach (KeyValuePair<string, local_item_info> pair in local_items)
                    {
                        if (!pair.Value.found)
                        {
                            log("deleting " + pair.Key + " (no longer on server)");
                            folder_item_info del_fi = new folder_item_info();
                            del_fi.todo = todo_delete_remote;
                            del_fi.last_modified = local_items[pair.Key].last_modified;
                            items_from_server[pair.Key] = del_fi;
                        }
                    }

                    // perform deep fetch (download more details from server)
                    if (deep_fetch.Count > 0)
                        download_entries(deep_fetch);

                    // run merge on all items from server needing it
                    foreach (KeyValuePair<string, folder_item_info> pair in deep_fetch)
                    {
                        // Entries still null were not returned with status 200, an etag and data
                        // of the right component type, so they are skipped this pass; the others
                        // are queued to replace or create the local item.
                        if (pair.Value == null) continue;
                        pair.Value.todo = todo_take_remote_entry;
                        items_from_server[pair.Key] = pair.Value;
                    }

                    log("sync_with_server finished");
                }
                catch (Exception e)
                {
                    log("sync_with_server exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }
            }

            private void do_sync_to_local(object o)
            {
                try
                {
                    bool is_slow_warning_opened = false;
                    DateTime sync_start_time = DateTime.Now;
                    int dlg_chk_cnt = 0;
                    Dictionary<string, item_type> hitems = null;

                    foreach (KeyValuePair<string, folder_item_info> pair in items_from_server)
                    {
                        if (hitems == null)
                        {
                            // we introduce a hashed dict for the folder items here to reduce complexity from n^2 to n for *not* having to do a folder lookup for each operation
                            hitems = new Dictionary<string, item_type>();
                            foreach (object oitem in folder.Items)
                            {
                                item_type fitem;
                                try { fitem = (item_type)oitem; } catch { continue; }
                                string fhref = get_user_property(fitem, "href");
                                if (!string.IsNullOrEmpty(fhref))
                                    hitems[fhref] = fitem;
                            }
                        }

                        // The slow-import notice is shown once, after more than 10 seconds and at
                        // least one processed entry. The estimate is 10 * total / processed
                        // seconds; e.g. 200 entries with 20 done give 100 seconds, shown as 1
                        // minutes, 40 seconds.
                        if (!is_slow_warning_opened)
                        {
                            TimeSpan ts = DateTime.Now - sync_start_time;
                            if (ts.TotalSeconds > 10 && dlg_chk_cnt >= 1)
                            {
                                is_slow_warning_opened = true;
                                int seconds_remaining = 10 * items_from_server.Count / dlg_chk_cnt;
                                MessageBox.Show("Sync Info:\n\nImporting " + items_from_server.Count + " items from the server is taking a long time.\nEstimated time for completion: " + seconds_remaining / 60 + " minutes, " + seconds_remaining % 60 + " seconds", "pelbeFen Outlook DAV");
                            }
                        }

                        string href = pair.Key;

                        log("sync_to_local: " + href + " / " + pair.Value.todo);

                        item_type i = default(item_type);
                        bool have_item = hitems.TryGetValue(href, out i);

                        switch (pair.Value.todo)
                        {
                            // Upload result: the item receives the new etag and, after a server
                            // rename, the new href, and its local_items entry moves to the new
                            // key. Saving changes the modification time, so local_items is
                            // refreshed only when the item was not edited since its data was
                            // exported (less than 3 seconds apart). Otherwise the old entry stays,
                            // and the next scan uploads the newer edit with the new etag as
                            // If-Match.
                            case 0:
                                {
                                    if (!have_item)
                                    {
                                        fast_update = true;
                                        continue;
                                    }
                                    DateTime lchg = last_modification_time(i);

                                    set_user_property(i, "etag", pair.Value.etag);
                                    if (!string.IsNullOrEmpty(pair.Value.new_href) && pair.Value.new_href != href)
                                    {
                                        set_user_property(i, "href", pair.Value.new_href);
                                        local_items[pair.Value.new_href] = local_items[href];
                                        local_items.Remove(href);
                                        href = pair.Value.new_href;
                                    }
                                    save_item(i);
                                    if (!is_modified(lchg, pair.Value.last_modified))
                                        local_items[href] = new local_item_info(pair.Value.etag, last_modification_time(i));

                                    break;
                                }

                            // A confirmed server deletion only leaves local_items; the Outlook
                            // item was already gone.
                            case 1:
                                {
                                    local_items.Remove(href);
                                    break;
                                }

                            // Conflict result after a 412: the local item is replaced by the
                            // server copy and opened in an inspector, so the user sees which
                            // version was kept.
                            case todo_new_remote_entry_new_local:
                                {
                                    if (!have_item)
                                    {
                                        fast_update = true;
                                        continue;
                                    }
                                    i = update_local_entry(i, href, pair.Value);
                                    log("conflict for " + href);
                                    if (i != null)
                                        invoke_inspector(i);
                                    break;
                                }

                            // Server change result: an existing item is replaced. If it was also
                            // edited locally since local_items last recorded it, the new item is
                            // opened as a warning. Without a local item, a new one is created from
                            // the server data.
                            case todo_take_remote_entry:
                                {
                                    if (have_item)
                                    {
                                        // check for client side modification
                                        local_item_info lii = null;
                                        local_items.TryGetValue(href, out lii);
                                        bool client_change_warning = false;
                                        if (lii != null && is_modified(last_modification_time(i), lii.last_modified))
                                            client_change_warning = true;

                                        // update
                                        i = update_local_entry(i, href, pair.Value);

                                        if (client_change_warning == true)
                                        {
                                            log("remote conflict for " + href);
                                            if (i != null)
                                                invoke_inspector(i);
                                        }
                                    }
                                    else
                                        update_local_entry(default(item_type), href, pair.Value);
                                    break;
                                }

                            // Server deletion result: only an item that carries an etag, and so
                            // was on the server, is deleted (with a backup). An item without an
                            // etag stays and is uploaded as new by the next scan. If the item is
                            // already gone, only the local_items entry is removed.
                            case todo_delete_remote:
                                {
                                    if (!have_item)
                                    {
                                        local_items.Remove(href);
                                        continue;
                                    }
                                    string etag = get_user_property(i, "etag");
                                    if (!string.IsNullOrEmpty(etag))
                                    {
                                        log("remote -> local delete: " + href);
                                        delete_item(i);
                                        local_items.Remove(href);
                                    }
                                    break;
                                }
                        }

                        // Entries that leave the switch through continue are not counted for the
                        // time estimate.
                        ++dlg_chk_cnt;
                    }

                    items_from_server.Clear();
                }
                catch (Exception e)
                {
                    log("sync_to_local exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }

                log("sync_to_local finished");
            }

            /// <summary>
            /// Turns one Outlook item into the text sent to the server. Appointments and contacts
            /// go through SaveAs into a temporary file that is read back, and tasks through
            /// export_task_item; per-type cleanups follow. Any exception is logged and yields null.
            /// do_check_local_folder treats null as nothing to upload, and delete_item writes it as
            /// the backup text.
            /// </summary>
            private string get_item_data(item_type i)
            {
                try
                {
                    string s = null;
                    string f = null;

                    if (i is Outlook.AppointmentItem)
                    {
                        Outlook.AppointmentItem a = (i as Outlook.AppointmentItem);

                        f = get_tmp_file_name() + ".ics";
                        a.SaveAs(f, Outlook.OlSaveAsType.olICal);
                        StreamReader sr = new StreamReader(f);
                        s = sr.ReadToEnd();
                        sr.Close();

                        // X-WR-RELCALID is used by iCloud to refer to the calendar
                        remove_element("X-WR-RELCALID", ref s);
                        // X-WR-CALNAME includes the folder name, in case the user has renamed it in outlook
                        remove_element("X-WR-CALNAME", ref s);

                        // add an organizer if none is given
                        string orga_cn, orga_mail;
                        // The ORGANIZER line is inserted before the line break that precedes
                        // END:VEVENT, and only where END:VEVENT is directly followed by
                        // END:VCALENDAR, i.e. into the last event. The session user's name and
                        // address are used, with fixed fallbacks when Outlook has none. is_google
                        // folders get no organizer added.
                        if (!is_google && !find_element(s, "ORGANIZER", out orga_cn, out orga_mail))
                        {
                            System.Text.RegularExpressions.Match m = new System.Text.RegularExpressions.Regex("(\r\n|\r|\n)END:VEVENT(\r\n|\r|\n)END:VCALENDAR").Match(s);
                            if (m.Success)
                            {
                                string cn = addin.Application.Session.CurrentUser.Name;
                                if (string.IsNullOrEmpty(cn)) cn = "Unknown";
                                string mail = addin.Application.Session.CurrentUser.Address;
                                if (string.IsNullOrEmpty(mail)) mail = "unknown@mail.example";
                                s = s.Insert(m.Index, "\nORGANIZER;CN=" + cn + ":MAILTO:" + mail);
                            }
                        }

                        // appointments need check for timezone references that are not included as VTIMEZONE components
                        check_timezone(ref s);
                    }
                    else if (i is Outlook.TaskItem)
                    {
                        Outlook.TaskItem t = (i as Outlook.TaskItem);
                        s = addin.export_task_item(t, is_google);
                        // is_google task folders are stored as VEVENT components; make_dav_item
                        // converts them back with event_to_todo.
                        if (is_google) todo_to_event(ref s);

                        // todos need the same check_timezone
                        check_timezone(ref s);
                    }
                    else if (i is Outlook.ContactItem)
                    {
                        Outlook.ContactItem c = (i as Outlook.ContactItem);
                        f = get_tmp_file_name() + ".vcf";
                        c.SaveAs(f, Outlook.OlSaveAsType.olVCard);
                        StreamReader sr = new StreamReader(f);
                        s = sr.ReadToEnd();
                        // Quoted-printable soft line breaks are joined first, so later regular
                        // expressions see whole property lines; this also turns every line break
                        // into LF.
                        check_line_continuations(ref s);
                        sr.Close();

                        // make sure UID is set
                        string uid, uid_;
                        // find_element puts the parameters into uid_ and the value into uid. When
                        // no UID line exists, the item's href is used and added right after
                        // BEGIN:VCARD.
                        if (!is_google && !find_element(s, "UID", out uid_, out uid))
                        {
                            uid = get_user_property(i, "href");
                            add_item_element(ref s, "VCARD", "UID", uid);
                        }

                        // some clients won't read it unless version is 3.0
                        check_vcard(ref s);
                    }
                    if (f != null) System.IO.File.Delete(f);
                    return s;
                }
                catch (Exception e)
                {
                    log("get_item_data exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    return null;
                }
            }

            /// <summary>
            /// Per-folder configuration as stored in the JSON config file, written and read with
            /// JavaScriptSerializer, which matches these public field names to the JSON keys.
            /// sync_ival is in minutes: 0 means stopped and -1 manual only. folder_type is 1, 2 or
            /// 3 for calendar, task or contact folders and 0 otherwise.
            /// </summary>
            [System.Runtime.Serialization.DataContract]
            private class _folder_info
            {
                public string url, user, pwd, oauth_code;
                public int sync_ival, folder_type;
            }

            private void get_set_location()
            {
                set_url = null;
                string xml = is_card ?
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"><D:prop><card:addressbook-home-set/></D:prop></D:propfind>" :
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\"><D:prop><cal:calendar-home-set/></D:prop></D:propfind>";

                log("get_set_location for " + url);

                Dictionary<string, string> dict = http_request(url, "PROPFIND", xml, new Dictionary<string, string>() { { "Depth", "1" }, { "Content-Type", "text/xml" } });
                string s = dict == null ? null : dict["Body"];
                if (!string.IsNullOrEmpty(s))
                {
                    XElement e = parse_xml(s);
                    if (e != null)
                    {
                        XNamespace dav = "DAV:";
                        XNamespace h = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
                        IEnumerable<XElement> responses = e.Elements(dav + "response");
                        foreach (System.Xml.Linq.XElement re in responses)
                        {
                            XElement xe = re.Element(dav + "propstat");
                            if (xe != null)
                            {
                                XElement xe1 = xe.Element(dav + "prop");
                                if (xe1 != null)
                                {
                                    XElement xe2 = xe1.Element(h + (is_card ? "addressbook-home-set" : "calendar-home-set"));
                                    if (xe2 != null)
                                    {
                                        XElement xe3 = xe2.Element(dav + "href");
                                        if (xe3 != null && !string.IsNullOrEmpty(xe3.Value))
                                        {
                                            set_url = xe3.Value;
                                            if (!set_url.StartsWith("http"))
                                            {
                                                // it's a relative URL
                                                Uri cu = new Uri(url);
                                                if (Uri.TryCreate(cu, set_url, out cu))
                                                    set_url = cu.ToString();
                                            }
                                            log("set location is: " + set_url);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                        log("get_set_location: xml parser error for: " + s);
                }
                else
                    log("get_set_location: no response");

                if (string.IsNullOrEmpty(set_url)) set_url = url;
                if (!set_url.EndsWith("/")) set_url += "/";
            }
            /// <summary>
            /// Entry point of a sync, called by the timer (is_manual false), by the ribbon's sync
            /// command and by the tests. If an earlier pass is still running, the timer is stopped,
            /// and a manual request sets fast_update so sync_to_local schedules a pass right after.
            /// Otherwise the config is re-read, the timer follows sync_ival, the local scan runs on
            /// this thread, and the server phase starts on the thread pool, or inline in test_mode.
            /// </summary>
            public void check_local_folder(bool is_manual)
            {
                log("sync " + folder.Name);

                if (thread_running)
                {
                    timer.Stop();
                    if (is_manual) fast_update = true;
                    return;
                }
                // A pending fast_update turns a timer tick into a manual pass, so folders set to
                // manual-only sync (sync_ival -1) still get their follow-up pass.
                if (fast_update) is_manual = true;

                // When the config cannot be read, get_config has written a default one and no pass
                // starts; thread_running stays false.
                if (!get_config()) return;

                if (!test_mode)
                {
                    // sync_ival 0 stops syncing altogether and -1 allows only manual passes; in
                    // both cases the timer is stopped so the ticks end.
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

                // thread_running is set before the server phase starts and cleared only at the end
                // of sync_to_local, so one folder never runs two passes at once. fast_update is
                // cleared so that only requests made during this pass cause a follow-up.
                thread_running = true;
                fast_update = false;

                log("url: " + url + ", user: " + user);

                try { do_check_local_folder(); }
                catch (Exception e) { log("check_local_folder exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace); }

                if (test_mode)
                    sync_with_server();
                else
                    ThreadPool.QueueUserWorkItem(unused => { sync_with_server(); });
            }

            /// <summary>
            /// Runs the server phase, then hands the local phase to the captured context with Post,
            /// so Outlook items are changed on the context's thread and not on the pool thread. In
            /// test_mode both run inline. Without a context the local phase is not run.
            /// </summary>
            private void sync_with_server()
            {
                do_sync_with_server();
                if (test_mode)
                    sync_to_local(this);
                else if (current_context != null)
                    current_context.Post(new SendOrPostCallback(sync_to_local), this);
                else
                    log("! no context");
            }

            /// <summary>
            /// Applies the server results, then re-arms the timer. The interval is 1 when a
            /// follow-up pass was requested and no HTTP error occurred, otherwise sync_ival minutes
            /// in milliseconds; e.g. 15 gives 900000. sync_ival -1 gives 0 and then 1, and the next
            /// tick stops the timer again in check_local_folder unless fast_update makes it manual.
            /// http_error is cleared for the next pass.
            /// </summary>
            private void sync_to_local(object o)
            {
                do_sync_to_local(o);

                thread_running = false;
                int ival = sync_ival != -1 ? sync_ival : 0;
                int interval = fast_update && !http_error ? 1 : (ival * 60 * 1000);
                if (interval == 0) interval = 1;
                timer.Interval = interval;
                http_error = false;
                if (!test_mode)
                    timer.Start();
            }

            private int upload_entry(string href, folder_item_info fi, out string etag, out string new_name)
            {
                etag = null;
                new_name = null;
                try
                {
                    string an = href.Substring(href.LastIndexOf('/') + 1);

                    Dictionary<string, string> dict = new Dictionary<string, string>();

                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                        dict["Content-Type"] = "text/calendar; charset=utf-8; component=vevent";
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                        dict["Content-Type"] = "text/calendar; charset=utf-8; component=vtodo";
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                        dict["Content-Type"] = "text/vcard; charset=utf-8";

                    log("upload: " + href + " / " + fi.etag);

                    // If-Match is sent only for items that were uploaded before, so a new item
                    // cannot fail on an etag.
                    if (!string.IsNullOrEmpty(fi.etag))
                        dict["If-Match"] = fi.etag;

                    Dictionary<string, string> resp;

                    // For is_google folders a known item is replaced by deleting it with If-Match
                    // and then sending a PUT without If-Match. A failed delete, including a 412,
                    // is returned as the upload's status.
                    if (is_google && !string.IsNullOrEmpty(fi.etag))
                    {
                        int del_code = delete_entry(href, fi.etag);
                        if (del_code < 400)
                        {
                            dict.Remove("If-Match");
                            resp = http_request(set_url + an, "PUT", fi.item_data, dict);
                        }
                        else
                            resp = new Dictionary<string, string>() { { "Status", del_code.ToString() } };
                    }
                    else
                        resp = http_request(set_url + an, "PUT", fi.item_data, dict);

                    int http_code;
                    try
                    {
                        // A status that is not a number counts as 503.
                        http_code = Convert.ToInt32(resp["Status"]);
                    }
                    catch
                    {
                        log("conversion error for status [" + resp["Status"] + "]");
                        http_code = 503;
                    }

                    if (resp.ContainsKey("Location"))
                    {
                        new_name = HttpUtility.UrlDecode(resp["Location"]);
                        log("Location: " + new_name);
                    }
                    else if (resp.ContainsKey("Content-Location"))
                    {
                        new_name = HttpUtility.UrlDecode(resp["Content-Location"]);
                        log("Content-Location: " + new_name);
                    }
                    if (!string.IsNullOrEmpty(new_name))
                    {
                        if (!is_absolute_url(new_name))
                        {
                            int last_i = href.LastIndexOf('/');
                            if (!new_name.StartsWith("/")) last_i++;
                            new_name = set_url.Substring(0, set_url.Length - new Uri(set_url).AbsolutePath.Length) + (new_name.StartsWith("/") ? "" : href.Substring(0, last_i)) + new_name;
                        }

                        new_name = new_name.Substring(set_url.Length - new Uri(set_url).AbsolutePath.Length);
                    }

                    if (http_code == 412)
                        return 412; // Precondition Failed - ETag doesn't match
                    if (http_code < 400)
                    {
                        resp.TryGetValue("ETag", out etag);
                        return 200;
                    }
                    else
                    {
                        string body = null;
                        resp.TryGetValue("Body", out body);
                        log("upload item data error " + http_code + ":" + (body == null ? "" : body + ":\n") + "\n" + fi.item_data);
                        return http_code;
                    }
                }
                catch (Exception e) { log("upload_entry exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace); }
                return 503;
            }

            /// <summary>
            /// Fetches the etag and data of every href key of c with one calendar-multiget or
            /// addressbook-multiget REPORT. A folder_item_info is stored for each response with
            /// status 200, an etag, and data of the component type this folder holds. Keys without
            /// such a response keep their previous value, which callers use as the failure marker;
            /// a response under an href that was not asked for is added as a new key. Errors are
            /// logged together with the response body and leave c as filled so far.
            /// </summary>
            private void download_entries(Dictionary<string, folder_item_info> c)
            {
                string body = "";

                try
                {
                    string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                    string suffix;

                    if (is_card)
                    {
                        xml += "<card:addressbook-multiget xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"><D:prop><D:getetag/><card:address-data/></D:prop>";
                        suffix = "</card:addressbook-multiget>";
                    }
                    else
                    {
                        xml += "<C:calendar-multiget xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:prop><D:getetag/><C:calendar-data/></D:prop>";
                        suffix = "</C:calendar-multiget>";
                    }

                    string u;
                    foreach (KeyValuePair<string, folder_item_info> pair in c)
                    {
                        u = pair.Key;
                        // &, " and < in hrefs are escaped so the request stays well-formed XML.
                        xml += "<D:href>" + u.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;") + "</D:href>";
                    }
                    xml += suffix;

                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict["Depth"] = "1";
                    dict["Content-Type"] = "text/xml";

                    Dictionary<string, string> resp = http_request(set_url, "REPORT", xml, dict);
                    // A missing or non-207 response leaves every value unchanged.
                    if (resp == null || resp["Status"] != "207") return;

                    body = resp["Body"];

                    XElement x = parse_xml(body);
                    if (x == null) return;

                    XNamespace dav = "DAV:";
                    XNamespace caldav = "urn:ietf:params:xml:ns:caldav";
                    XNamespace carddav = "urn:ietf:params:xml:ns:carddav";
                    XName data_xn = is_card ? carddav + "address-data" : caldav + "calendar-data";

                    IEnumerable<XElement> responses = x.Elements(dav + "response");

                    foreach (System.Xml.Linq.XElement re in responses)
                    {
                        folder_item_info val = new folder_item_info();

                        XElement x_href = re.Element(dav + "href");
                        if (x_href == null || string.IsNullOrEmpty(x_href.Value))
                        {
                            log("   no href");
                            continue;
                        }
                        // Matches are stored under the URL-decoded href, as the listing keys them.
                        string href = HttpUtility.UrlDecode(x_href.Value);

                        XElement x_status = null;
                        // A response without propstat makes the chained Element calls throw; the
                        // catch leaves x_status null, so the response is skipped. Only the first
                        // propstat is examined.
                        try { x_status = re.Element(dav + "propstat").Element(dav + "status"); }
                        catch { }
                        if (x_status == null || !x_status.Value.StartsWith("HTTP/1.1 200"))
                        {
                            log("   status != 200");
                            continue;
                        }

                        XElement x_etag = null;
                        try { x_etag = re.Element(dav + "propstat").Element(dav + "prop").Element(dav + "getetag"); }
                        catch { }
                        if (x_etag == null || string.IsNullOrEmpty(x_etag.Value))
                        {
                            log("   no etag");
                            continue;
                        }

                        XElement x_data = null;
                        try { x_data = re.Element(dav + "propstat").Element(dav + "prop").Element(data_xn); }
                        catch { }
                        if (x_data == null || string.IsNullOrEmpty(x_data.Value))
                        {
                            log("   no data");
                            continue;
                        }
                        string data = x_data.Value;
                        if (!is_card)
                        {
                            // remove X-WR-RELCALID, contained in responses from icloud, since newer outlook fails at that
                            remove_element("X-WR-RELCALID", ref data);
                            // X-WR-CALNAME contains the calendar name - might have been changed in outlook
                            remove_element("X-WR-CALNAME", ref data);
                        }

                        // make sure we only accept tasks on Outlook Task folders from a server
                        int idx = 0, len = 0;
                        // Appointment folders accept only data containing a VEVENT, and contact
                        // folders only data starting with BEGIN:VCARD. is_google task folders also
                        // accept VEVENT, which make_dav_item converts to VTODO.
                        if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem && !find_component(data, "VEVENT", 0, ref idx, ref len))
                            continue;
                        if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem &&
                            !find_component(data, "VTODO", 0, ref idx, ref len) &&
                            !(is_google && find_component(data, "VEVENT", 0, ref idx, ref len)))
                            continue;
                        if (folder.DefaultItemType == Outlook.OlItemType.olContactItem && (new System.Text.RegularExpressions.Regex(@"^\s*BEGIN:VCARD\s*(\r\n|\r|\n)").Match(data).Success == false))
                            continue;

                        val.etag = x_etag.Value;
                        val.item_data = data;
                        val.todo = -1;
                        c[href] = val;
                    }
                }
                catch (Exception e)
                {
                    log("download_entries exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    log("   response body:\n" + body);
                }
            }

            /// <summary>
            /// Downloads one href through download_entries and returns its result, or null when the
            /// server did not deliver it under the same href.
            /// </summary>
            public folder_item_info download_entry(string href)
            {
                Dictionary<string, folder_item_info> c = new Dictionary<string, folder_item_info>();
                c[href] = null;
                download_entries(c);
                return c[href];
            }

            /// <summary>
            /// Deletes the entry at set_url plus the last path segment of href, with If-Match only
            /// when an etag is known, and returns the numeric status.
            /// </summary>
            public int delete_entry(string href, string etag)
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(etag))
                    dict["If-Match"] = etag;
                var an = href.Substring(href.LastIndexOf('/') + 1);
                Dictionary<string, string> resp = http_request(set_url + an, "DELETE", null, dict);
                int http_code = Convert.ToInt32(resp["Status"]);
                return http_code;
            }

            /// <summary>
            /// Asks the configured url (not set_url) for the getctag property with a Depth 0
            /// PROPFIND and returns the first non-empty value. Returns null when the server
            /// supplies none or the request fails.
            /// </summary>
            public string get_ctag()
            {
                var xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\" xmlns:cs=\"http://calendarserver.org/ns/\"><D:prop><cs:getctag /></D:prop></D:propfind>";

                Dictionary<string, string> resp = http_request(url, "PROPFIND", xml, new Dictionary<string, string>() { { "Depth", "0" }, { "Content-Type", "text/xml" } });
                var body = resp == null ? null : resp["Body"];
                if (!String.IsNullOrEmpty(body))
                {
                    var x = parse_xml(body);
                    if (x != null)
                    {
                        XNamespace dav = "DAV:";
                        XNamespace cs = "http://calendarserver.org/ns/";
                        IEnumerable<XElement> responses = x.Elements(dav + "response");
                        foreach (System.Xml.Linq.XElement re in responses)
                        {
                            XElement xe = re.Element(dav + "propstat");
                            if (xe != null)
                            {
                                XElement xe1 = xe.Element(dav + "prop");
                                if (xe1 != null)
                                {
                                    XElement xe2 = xe1.Element(cs + "getctag");
                                    if (xe2 != null && !string.IsNullOrEmpty(xe2.Value))
                                    {
                                        return xe2.Value;
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Overwrites this folder's config file with c.
            /// </summary>
            private void set_config(string c)
            {
                var sw = new System.IO.StreamWriter(Ribbon2.get_config_filename(folder));
                sw.Write(c);
                sw.Close();
            }
            /// <summary>
            /// Loads this folder's config (test_config in test_mode) into url, user, pwd and
            /// sync_ival, and sets is_google from the url. A password starting with "!" is plain
            /// text: it is encrypted with EncryptString and the file is rewritten, so later reads
            /// see only the encrypted form. Any failure, such as a missing file, invalid JSON, a
            /// missing field or an invalid URL, writes a default config for this folder type and
            /// returns false.
            /// </summary>
            private bool get_config()
            {
                string s = null;
                try
                {
                    if (test_mode)
                        s = test_config;
                    else
                    {
                        System.IO.StreamReader sr = new System.IO.StreamReader(Ribbon2.get_config_filename(folder));
                        s = sr.ReadToEnd();
                        sr.Close();
                    }
                    System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    _folder_info fi = ser.Deserialize<_folder_info>(s);
                    url = fi.url.Trim();
                    user = fi.user.Trim();
                    pwd = fi.pwd;
                    sync_ival = fi.sync_ival;
                    Uri u = new Uri(url);
                    url = u.ToString();
                    if (pwd.StartsWith("!"))
                    {
                        pwd = EncryptString(ToSecureString(pwd.Substring(1)));
                        fi.pwd = pwd;
                        var ser1 = new System.Web.Script.Serialization.JavaScriptSerializer();
                        set_config(ser1.Serialize(fi));
                    }
                    is_google = false;
                    // is_google is set when the url matches either of the two host-and-path
                    // patterns below, ignoring case. It switches on home-set discovery,
                    // delete-then-PUT uploads and VEVENT-based task storage.
                    if (new System.Text.RegularExpressions.Regex(@"^(http|https)://www\.(google|googleapis)\.com/calendar/dav/", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(url).Success)
                        is_google = true;
                    if (new System.Text.RegularExpressions.Regex(@"^(http|https)://www\.(google|googleapis)\.com/carddav/", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(url).Success)
                        is_google = true;
                    if (is_google)
                        log("   is_google");
                }
                catch
                {
                    _folder_info fi = new _folder_info();
                    fi.url = "http://";
                    fi.user = "admin";
                    fi.pwd = "";
                    fi.sync_ival = 0;
                    fi.folder_type = 0;
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                        fi.folder_type = 1;
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                        fi.folder_type = 2;
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                        fi.folder_type = 3;
                    fi.oauth_code = "";
                    var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                    s = ser.Serialize(fi);
                    set_config(s);
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Timer ticks run non-manual passes.
            /// </summary>
            private void timer_elapsed(object o, System.EventArgs e)
            {
                check_local_folder(false);
            }

            /// <summary>
            /// This handler and remove_event both request a prompt non-manual pass: fast_update is
            /// set and the timer interval becomes 1. In test_mode the timer is not started.
            /// </summary>
            private void add_chg_event(object o)
            {
                fast_update = true;
                timer.Interval = 1;
                if (!test_mode) timer.Start();
            }
            private void remove_event()
            {
                fast_update = true;
                timer.Interval = 1;
                if (!test_mode) timer.Start();
            }

            private void log(string s) { lgr.log(s); }

            /// <summary>
            /// Sends one request and returns d, the caller's header dictionary, with the response
            /// headers, "Status" and "Body" added; the request headers stay in the result. In
            /// test_mode the request goes to mock_serv instead. A transport failure, a missing
            /// response or a 401 sets http_error, which stops sync_to_local from scheduling a fast
            /// follow-up.
            /// </summary>
            private Dictionary<string, string> do_http_request(string u, string verb, string data, Dictionary<string, string> d)
            {
                log("http request " + verb + " for " + u);

                if (test_mode)
                    return mock_serv.handle_http_request(u, verb, data, d);

                // UrlPathEncode escapes characters such as spaces in the path before the URL is
                // used.
                var wr = (HttpWebRequest)WebRequest.Create(HttpUtility.UrlPathEncode(u));

                wr.ServicePoint.Expect100Continue = false;
                wr.Method = verb;
                wr.UserAgent = "pelbeFen Outlook DAV";
                // skips HTTP_ACCEPT env
                wr.Accept = "*/*";
                // Outlook 2013 and up - remove "Expect: 100-Continue" header
                wr.Expect = "";

                foreach (KeyValuePair<string, string> pair in d)
                {
                    // Content-Type has its own property on HttpWebRequest and cannot be set
                    // through Headers; every other entry is sent as a header.
                    if (pair.Key == "Content-Type")
                        wr.ContentType = pair.Value;
                    else
                        wr.Headers[pair.Key] = pair.Value;
                }

                // The stored password is decrypted for each request; a password that fails to
                // decrypt is sent empty.
                wr.Credentials = new NetworkCredential(user, DecryptString(pwd));
                wr.PreAuthenticate = true;
                // The body is sent as UTF-8 with an exact Content-Length; requests without data,
                // such as DELETE, send no body.
                if (!string.IsNullOrEmpty(data))
                {
                    byte[] dataBytes = Encoding.UTF8.GetBytes(data);
                    wr.ContentLength = dataBytes.Length;
                    Stream rs = null;
                    try
                    {
                        rs = wr.GetRequestStream();
                        rs.Write(dataBytes, 0, dataBytes.Length);
                        rs.Close();
                    }
                    catch (WebException e)
                    {
                        if (rs != null)
                            rs.Close();
                        wr.Abort();
                        http_error = true;
                        log("http request send data error (" + e.Status + "): " + e.Message);
                        // A failure while sending is answered as 503 with an empty body, the same
                        // as a missing response.
                        d["Status"] = "503";
                        d["Body"] = "";
                        return d;
                    }
                }

                Dictionary<string, string> results = new Dictionary<string, string>();

                HttpWebResponse resp;

                try
                {
                    resp = (HttpWebResponse)wr.GetResponse();
                }
                catch (WebException wex)
                {
                    http_error = true;
                    log("http request error (" + wex.Status + "): " + wex.Message);
                    if (wex.Status == WebExceptionStatus.TrustFailure)
                    {
                        log("   Certificate problem for " + u);
                        MessageBox.Show("Certificate problem for " + u, "pelbeFen Outlook DAV");
                    }
                    else if (wex.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        log("   Could not establish SSL connection to " + u);
                        MessageBox.Show("Could not establish SSL connection to " + u, "pelbeFen Outlook DAV");
                    }
                    // Error statuses arrive as a WebException whose Response still carries the
                    // status and body, so 412 and other codes reach the callers.
                    resp = wex.Response != null ? (HttpWebResponse)wex.Response : null;
                }

                Stream stream;
                if (resp != null)
                {
                    // Each response header is copied into d under its own name, with several
                    // values joined by commas; this is how upload_entry finds ETag, Location and
                    // Content-Location.
                    for (int hi = 0; hi < resp.Headers.Count; hi++)
                        d[resp.Headers.GetKey(hi)] = string.Join(",", resp.Headers.GetValues(hi));

                    int http_code = (int)resp.StatusCode;
                    if (http_code == 401)
                    {
                        http_error = true;
                        log("   Authentication error for user " + user);
                        MessageBox.Show("Authentication error for user " + user, "pelbeFen Outlook DAV");
                    }
                    string http_code_txt = Convert.ToString(http_code);
                    d["Status"] = http_code_txt;

                    stream = resp.GetResponseStream();

                    d["Body"] = new StreamReader(stream).ReadToEnd();

                    stream.Close();
                    resp.Close();
                }
                else
                {
                    http_error = true;
                    lgr.log("no http response");
                    d["Status"] = "503";
                    d["Body"] = "";
                }

                if (http_error)
                    wr.Abort();

                return d;
            }
            /// <summary>
            /// Wraps do_http_request so that any exception becomes a fresh dictionary with Status
            /// 503 and an empty body; callers therefore always get a dictionary containing
            /// "Status".
            /// </summary>
            private Dictionary<string, string> http_request(string u, string verb, string data, Dictionary<string, string> d)
            {
                try
                {
                    return do_http_request(u, verb, data, d);
                }
                catch (Exception e)
                {
                    lgr.log("http_request exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    Dictionary<string, string> dd = new Dictionary<string, string>();
                    dd["Status"] = "503";
                    dd["Body"] = "";
                    return dd;
                }
            }

            /// <summary>
            /// Returns the EntryID of the item's parent folder, or null when the parent is not a
            /// Folder or the item type is not handled.
            /// </summary>
            public string get_item_folder_entry_id(item_type a)
            {
                Outlook.Folder f = null;
                if (a is Outlook.AppointmentItem)
                    f = (a as Outlook.AppointmentItem).Parent as Outlook.Folder;
                else if (a is Outlook.TaskItem)
                    f = (a as Outlook.TaskItem).Parent as Outlook.Folder;
                else if (a is Outlook.ContactItem)
                    f = (a as Outlook.ContactItem).Parent as Outlook.Folder;
                if (f == null)
                    return null;
                return f.EntryID;
            }

            /// <summary>
            /// Reads a named user property as text. Returns null when the property is missing or
            /// the item is not an appointment, task or contact. Each synced item keeps its href and
            /// etag this way.
            /// </summary>
            public string get_user_property(item_type a, string prop_name)
            {
                if (a is Outlook.AppointmentItem)
                {
                    Outlook.UserProperty p = (a as Outlook.AppointmentItem).UserProperties.Find(prop_name);
                    return p == null ? null : p.Value;
                }
                else if (a is Outlook.TaskItem)
                {
                    Outlook.UserProperty p = (a as Outlook.TaskItem).UserProperties.Find(prop_name);
                    return p == null ? null : p.Value;
                }
                else if (a is Outlook.ContactItem)
                {
                    Outlook.UserProperty p = (a as Outlook.ContactItem).UserProperties.Find(prop_name);
                    return p == null ? null : p.Value;
                }
                return null;
            }
            /// <summary>
            /// Creates the property as text when it is missing, then sets it; the item still has to
            /// be saved.
            /// </summary>
            private void set_user_property(item_type i, string name, string val)
            {
                if (i is Outlook.AppointmentItem)
                {
                    Outlook.AppointmentItem a = (i as Outlook.AppointmentItem);
                    if (a.UserProperties.Find(name) == null)
                        a.UserProperties.Add(name, Outlook.OlUserPropertyType.olText);
                    a.UserProperties.Find(name).Value = val;
                }
                else if (i is Outlook.TaskItem)
                {
                    Outlook.TaskItem t = (i as Outlook.TaskItem);
                    if (t.UserProperties.Find(name) == null)
                        t.UserProperties.Add(name, Outlook.OlUserPropertyType.olText);
                    t.UserProperties.Find(name).Value = val;
                }
                else if (i is Outlook.ContactItem)
                {
                    Outlook.ContactItem c = (i as Outlook.ContactItem);
                    if (c.UserProperties.Find(name) == null)
                        c.UserProperties.Add(name, Outlook.OlUserPropertyType.olText);
                    c.UserProperties.Find(name).Value = val;
                }
            }
            private void save_item(item_type i)
            {
                if (i is Outlook.AppointmentItem)
                    (i as Outlook.AppointmentItem).Save();
                else if (i is Outlook.TaskItem)
                    (i as Outlook.TaskItem).Save();
                else if (i is Outlook.ContactItem)
                    (i as Outlook.ContactItem).Save();
            }
            /// <summary>
            /// Writes the item's exported text to the backup directory before deleting the item.
            /// The file name is the last segment of href, with characters invalid in file names
            /// removed and .ics or .vcf added when missing; e.g. href "/c/a:b" on an appointment
            /// gives "ab.ics". A failed backup is logged and the item is deleted anyway.
            /// </summary>
            private void delete_item(item_type i)
            {
                // save before delete
                string bak_href = get_user_property(i, "href");
                int last_i = bak_href.LastIndexOf('/');
                bak_href = bak_href.Remove(0, last_i + 1);
                string invalidChars = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
                System.Text.RegularExpressions.Regex regexReplace = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", System.Text.RegularExpressions.Regex.Escape(invalidChars)));
                bak_href = regexReplace.Replace(bak_href, "");
                if (i is Outlook.AppointmentItem)
                {
                    if (!bak_href.EndsWith(".ics")) bak_href += ".ics";
                }
                else if (i is Outlook.TaskItem)
                {
                    if (!bak_href.EndsWith(".ics")) bak_href += ".ics";
                }
                else if (i is Outlook.ContactItem)
                {
                    if (!bak_href.EndsWith(".vcf")) bak_href += ".vcf";
                }
                string s = get_item_data(i);
                try
                {
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(get_appdata_path() + "backup\\" + bak_href);
                    sw.Write(s);
                    sw.Close();
                }
                catch (Exception e)
                {
                    log("delete_item exception (" + bak_href + ": " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }

                if (i is Outlook.AppointmentItem)
                    (i as Outlook.AppointmentItem).Delete();
                else if (i is Outlook.TaskItem)
                    (i as Outlook.TaskItem).Delete();
                else if (i is Outlook.ContactItem)
                    (i as Outlook.ContactItem).Delete();
            }

            /// <summary>
            /// Items of other types give DateTime's default value after logging.
            /// </summary>
            public DateTime last_modification_time(item_type i)
            {
                if (i is Outlook.AppointmentItem)
                    return (i as Outlook.AppointmentItem).LastModificationTime;
                else if (i is Outlook.TaskItem)
                    return (i as Outlook.TaskItem).LastModificationTime;
                else if (i is Outlook.ContactItem)
                    return (i as Outlook.ContactItem).LastModificationTime;
                log("unknown type 1");
                return new DateTime();
            }

            /// <summary>
            /// Returns null instead of throwing on malformed XML.
            /// </summary>
            private static XElement parse_xml(string s)
            {
                try
                {
                    return XElement.Parse(s);
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Creates an Outlook item from server text, with href set but not saved;
            /// update_local_entry saves it. Before import, X-MS-OLK-FORCEINSPECTOROPEN:TRUE is put
            /// under VCALENDAR and METHOD lines are removed. vCard text has no VCALENDAR, so for
            /// contacts only the removal applies. On failure a message box shows the SUMMARY, or
            /// the whole text, and default is returned.
            /// </summary>
            public item_type make_dav_item(string href, string s)
            {
                add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                remove_element("METHOD", ref s);
                string file_name = null;
                try
                {
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                    {
                        file_name = get_tmp_file_name() + ".ics";
                        StreamWriter sw = new StreamWriter(file_name);
                        sw.Write(s);
                        sw.Close();
                        item_type i = (item_type)addin.Application.Session.OpenSharedItem(file_name);
                        System.IO.File.Delete(file_name);
                        set_user_property(i, "href", href);
                        return i;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                    {
                        if (is_google)
                            event_to_todo(ref s);
                        item_type i = (item_type)(object)addin.import_task_item(s);
                        set_user_property(i, "href", href);
                        return i;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                    {
                        file_name = get_tmp_file_name() + ".vcf";
                        StreamWriter sw = new StreamWriter(file_name);
                        sw.Write(s);
                        sw.Close();
                        item_type i = (item_type)addin.Application.Session.OpenSharedItem(file_name);
                        System.IO.File.Delete(file_name);
                        set_user_property(i, "href", href);
                        return i;
                    }
                }
                catch (Exception e)
                {
                    log("OpenSharedItem " + file_name);
                    log("calendar data:\n" + s);

                    log("make_dav_item exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    System.Text.RegularExpressions.Match m = new System.Text.RegularExpressions.Regex(@"(\r\n|\r|\n)SUMMARY:([^\r\n]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(s);
                    MessageBox.Show("Unable to import the following item:\r\n\r\n" + (m.Success ? ("Summary: " + m.Groups[2].Value) : s), "pelbeFen Outlook DAV");
                }
                return default(item_type);
            }

            /// <summary>
            /// Called from ThisAddIn_Shutdown for every enrolled folder; the timer is disposed and
            /// its reference cleared.
            /// </summary>
            public void deinit()
            {
                timer.Dispose();
                timer = null;
            }

            public partial class local_item_info
            {
                /// <summary>
                /// found starts false and is set by each listing in do_sync_with_server.
                /// </summary>
                public local_item_info(string e, DateTime lm) { etag = e; last_modified = lm; found = false; }
            }
            public partial class folder_item_info
            {
            }
        }   // class dav_folder
        #endregion

        #region logger
        private partial class logger
        {
            /// <summary>
            /// The trace file lives in the per-user app data directory; sw_lock serializes writers
            /// from the UI thread and from thread-pool threads.
            /// </summary>
            public logger()
            {
                sw_lock = new Object();
                path = get_appdata_path();
                fn = path + "trace.txt";
            }
            /// <summary>
            /// Appends one line prefixed with the local time. Every eleventh call checks the size:
            /// a trace file above 1 MiB replaces trace_old.txt, so at most two files are kept. Any
            /// failure is shown in a message box instead of being thrown.
            /// </summary>
            public void log(string s)
            {
                try
                {
                    lock (this.sw_lock)
                    {
                        // roll the log file every once and then
                        if (++this.cnt > 10)
                        {
                            this.cnt = 0;
                            FileInfo fi = new FileInfo(fn);
                            if (fi.Length > 1024 * 1024)
                            {
                                System.IO.File.Delete(path + "trace_old.txt");
                                System.IO.File.Move(fn, path + "trace_old.txt");
                            }
                        }
                        StreamWriter sw = System.IO.File.AppendText(fn);
                        sw.WriteLine(DateTime.Now.ToString() + "   " + s);
                        sw.Close();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("log exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                }
            }
        }   // class logger
        #endregion

        #region hash
        public static string sha512_hash(string s)
        {
            SHA512 h = SHA512.Create();
            byte[] result = h.ComputeHash(Encoding.UTF8.GetBytes(s));
            return Encoding.UTF8.GetString(result);
        }
        /// <summary>
        /// Hex without separators; e.g. {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static string byte_array_to_hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }
        /// <summary>
        /// Inverse of byte_array_to_hex, reading two hex digits per byte; e.g. "0AFF" gives {0x0A,
        /// 0xFF}. The length is expected to be even.
        /// </summary>
        public static byte[] hex_to_byte_array(string hex)
        {
            int l = hex.Length;
            byte[] b = new byte[l / 2];
            for (int i = 0; i < l; i += 2)
                b[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return b;
        }
        #endregion

        #region renew
        /// <summary>
        /// FromXmlString replaces the generated key with the key described in k.
        /// </summary>
        private static RSACryptoServiceProvider rsa_from_key_string(string k)
        {
            // create regular rsa provider with 2k bits
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

            rsa.FromXmlString(k);

            return rsa;
        }
        /// <summary>
        /// Requests a renewed key over HTTP with serial and id as query parameters. A reply
        /// starting with "+" is written to pfn without that sign and true is returned. Any other
        /// reply sets msg and returns false, and a failed request gives "Key server not available".
        /// </summary>
        private static bool renew_key(string pfn, string serial, string id, ref string msg)
        {
            string url = "http://license.example/scripts/license.jss?cmd=renew&prod=1&serial=" + serial + "&id=" + id;
            string s = null;
            try
            {
                WebRequest wr = WebRequest.Create(url);
                WebResponse resp = wr.GetResponse();
                Stream stream = resp.GetResponseStream();
                StreamReader sr = new StreamReader(stream);
                s = sr.ReadToEnd();
                sr.Close();
            }
            catch
            {
            }
            if (s == null)
            {
                msg = "Key server not available";
                return false;
            }
            if (!s.StartsWith("+"))
            {
                msg = "Renew key failed: " + s;
                return false;
            }
            s = s.Remove(0, 1);
            StreamWriter sw = new StreamWriter(pfn);
            sw.Write(s);
            sw.Close();
            return true;
        }

        private static string get_full_id()
        {
            return "0815";
        }
        private static string get_sw_id()
        {
            return "4711";
        }

        private static bool do_check_key(out string msg, bool renew)
        {
            msg = null;
            return true;
        }
        #endregion

        #region check_key
        private static bool check_key(out string msg)
        {
            return do_check_key(out msg, true);
        }
        #endregion

        #region run_all_server_tests

        /// <summary>
        /// Removes the first folder with this name. Folders.Remove takes a 1-based index, which i
        /// tracks while walking with GetFirst and GetNext.
        /// </summary>
        void delete_folder(Outlook.Folders folders, string name)
        {
            int i = 1;
            for (var x = folders.GetFirst() as Outlook.Folder; x != null; x = folders.GetNext() as Outlook.Folder)
            {
                if (x.Name == name)
                {
                    folders.Remove(i);
                    return;
                }
                ++i;
            }
        }

        /// <summary>
        /// Runs a full round trip on a fresh calendar folder, using a dav_folder built with config.
        /// First a local item is created, changed and deleted, and each step is checked against the
        /// test server; then the same is done on the server side. Each sync is repeated to check
        /// that a second pass causes no uploads, deletes or data downloads. The first failed check
        /// shows its text and returns, leaving the folder in place.
        /// </summary>
        public void test_folder_operations(Outlook.Folders folders, string name, string config, bool no_etag, bool upload_rename)
        {
            // folders becomes the subfolders of the first folder in the given collection, so the
            // test folder is created one level below it.
            folders = folders.GetFirst().Folders;
            delete_folder(folders, name);

            Outlook.Folder test_folder = (folders.Add(name, Outlook.OlDefaultFolders.olFolderCalendar) as Outlook.Folder);

            dav_folder<Outlook.AppointmentItem> df = new dav_folder<Outlook.AppointmentItem>(test_folder, lgr, this, current_context, config);
            string test_set_desc = df.is_google + "/" + no_etag + "/" + upload_rename;

            // make an item
            DateTime n = DateTime.Now; DateTime nn = n.AddHours(1);
            string ical_data = "BEGIN:VCALENDAR\nX-MS-OLK-FORCEINSPECTOROPEN:TRUE\nVERSION:2.0\nBEGIN:VEVENT\n" +
                "DTEND:" + nn.ToString("yyyyMMddTHHmmssZ") + "\nDTSTART:" + n.ToString("yyyyMMddTHHmmssZ") + "\n" +
                "SUMMARY;LANGUAGE=en-gb:test\nEND:VEVENT\nEND:VCALENDAR\n";
            Outlook.AppointmentItem i = null;
            try
            {
                df.mock_serv.init();
                df.mock_serv.no_etag_on_upload = no_etag;
                df.mock_serv.rename_uploads = upload_rename;

                // An is_google config needs a first pass to discover set_url, since the scan is
                // skipped while set_url is empty.
                if (df.is_google) df.check_local_folder(true);

                string fn = get_tmp_file_name() + ".ics";

                StreamWriter sw = new StreamWriter(fn);
                sw.Write(ical_data);
                sw.Close();
                i = Application.Session.OpenSharedItem(fn);
                System.IO.File.Delete(fn);
                i.Move(test_folder);

                i = test_folder.Items.GetFirst();
                // One check_local_folder call both uploads the new item and stores the returned
                // etag, because the server phase returns right after pushing and the local phase
                // then applies the result.
                df.check_local_folder(true);

                string href = df.get_user_property(i, "href");

                if (string.IsNullOrEmpty(href)) throw new test_exception(test_set_desc + ": test_folder_operations failed 1");

                Uri set_uri = new Uri(df.set_url);
                // The test server keys entries by absolute URL while the item stores a path, so
                // set_url's scheme and host are put in front.
                string href2 = set_uri.Scheme + "://" + set_uri.Host + href;
                string calendar_data2 = df.mock_serv.get_entry(href2);
                if (calendar_data2.IndexOf("SUMMARY;" + "LANGUAGE=en-gb:test") == -1 && calendar_data2.IndexOf("SUMMARY;" + "LANGUAGE=en-us:test") == -1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 2");

                // check whether etag in items and mock server is identical
                string etag = df.get_user_property(i, "etag");
                if (etag != df.mock_serv.get_etag(href2))
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed 3");

                // check item count on both sides
                if (df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed 3.1");

                // is a second sync superfluous? is it without ops?
                int op_cnt1 = df.mock_serv.get_op_cnt();
                df.check_local_folder(true);
                if (df.mock_serv.get_op_cnt() != op_cnt1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #op_cnt1");

                // did anything change due to a second sync call?
                if (test_folder.Items.Count != 1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #itm_cnt1");
                if (df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #itm_cnt1.1");

                // make a change on the client side
                df.local_items[href].last_modified = df.local_items[href].last_modified.AddMinutes(-1);
                // The recorded modification time was moved back a minute just above, so this
                // subject change counts as modified even within 3 seconds of the last recorded
                // time.
                i.Subject = "xtesty";
                i.Save();

                df.check_local_folder(true);

                if (upload_rename)
                {
                    if (href == df.get_user_property(i, "href"))
                        throw new test_exception(test_set_desc + ": test_folder_operations failed 4.1");

                    href = df.get_user_property(i, "href");
                    href2 = set_uri.Scheme + "://" + set_uri.Host + href;
                }
                else
                {
                    if (href != df.get_user_property(i, "href"))
                        throw new test_exception(test_set_desc + ": test_folder_operations failed 4");
                }

                calendar_data2 = df.mock_serv.get_entry(href2);
                if (calendar_data2.IndexOf("SUMMARY;" + "LANGUAGE=en-gb:xtesty") == -1 && calendar_data2.IndexOf("SUMMARY;" + "LANGUAGE=en-us:xtesty") == -1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 5");

                if (df.get_user_property(i, "etag") != df.mock_serv.get_etag(href2))
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 6");

                // After the edit, both the item and the test server must hold an etag different
                // from the one before the edit.
                if (etag == df.get_user_property(i, "etag") || etag == df.mock_serv.get_etag(href2))
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 6.1");

                if (test_folder.Items.Count != 1 || df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed 6.2");

                // check items on both sides
                etag = df.get_user_property(i, "etag");

                // is there a second sync call without ops?
                op_cnt1 = df.mock_serv.get_op_cnt();
                df.check_local_folder(true);
                if (df.mock_serv.get_op_cnt() != op_cnt1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #op_cnt2");

                // did anything change?
                if (test_folder.Items.Count != 1 || df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #itm_cnt2");
                if (df.mock_serv.get_etag(href2) != etag || df.get_user_property(i, "etag") != etag)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #itm_cnt2.1");

                // make a change, delete a client side
                i.Delete();
                // After the Outlook delete, the next pass must send a DELETE, and the href stays
                // in undo_hrefs because no item with that href appears again.
                i = null;

                // try to sync
                df.check_local_folder(true);

                // did client side delete propagate to the server?
                if (!string.IsNullOrEmpty(df.mock_serv.get_entry(href2)))
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 7");

                if (test_folder.Items.Count != 0 || df.mock_serv.get_entry_cnt() != 0)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed 7.1");

                // is there a second sync call without ops?
                op_cnt1 = df.mock_serv.get_op_cnt();
                df.check_local_folder(true);
                if (df.mock_serv.get_op_cnt() != op_cnt1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #op_cnt3");

                // did anything change?
                if (test_folder.Items.Count != 0)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #itm_cnt3");
                if (test_folder.Items.Count != 0 || df.mock_serv.get_entry_cnt() != 0)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #itm_cnt3.1");

                // check the undo_hrefs-list
                if (df.undo_hrefs.Count != 1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #undo_href count");
                df.undo_hrefs.Clear();
            }
            catch (test_exception e)
            {
                MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                return;
            }

            // create, change and delete an item on the server side
            try
            {
                // Second half: the test server is emptied, and entries are created, modified and
                // deleted on the server side only.
                df.mock_serv.init();
                df.mock_serv.no_etag_on_upload = no_etag;
                df.mock_serv.rename_uploads = upload_rename;

                // create test entry on mock server
                string fn_url = df.set_url;
                if (!fn_url.EndsWith("/")) fn_url += "/";
                fn_url += Guid.NewGuid().ToString() + ".ics";
                string href = new Uri(fn_url).AbsolutePath;
                // The entry is created directly on the test server, so only the pull side of the
                // sync can bring it into the folder.
                df.mock_serv.create_entry(fn_url, ical_data);

                df.check_local_folder(true);

                if (test_folder.Items.Count != 1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 8");

                i = test_folder.Items[1] as Outlook.AppointmentItem;

                if (i.Subject.IndexOf("test") == -1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 9");

                string etag = df.get_user_property(i, "etag");
                if (string.IsNullOrEmpty(etag))
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 10");

                if (df.get_user_property(i, "href") != href)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 11");
                DateTime last_modified = df.last_modification_time(i);

                int op_cnt1 = df.mock_serv.get_op_cnt();

                df.check_local_folder(true);
                if (test_folder.Items.Count != 1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt4");
                if (df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt4.1");
                if (df.last_modification_time(i) != last_modified)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt4.2");
                // The second pass lists but must not download, since the etag in local_items now
                // matches the server's.
                if (df.mock_serv.get_op_cnt() != op_cnt1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #op_cnt4");

                // make change on mock server
                df.mock_serv.modify_entry(fn_url, "mod");

                // The server-side SUMMARY change came with a new etag, so this pass must replace
                // the local item with one whose subject contains "testmod", whose etag is new and
                // whose href is unchanged.
                df.check_local_folder(true);
                if (test_folder.Items.Count != 1 || df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 12");

                i = test_folder.Items[1] as Outlook.AppointmentItem;
                if (i.Subject.IndexOf("testmod") == -1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 13");
                if (df.get_user_property(i, "etag") == etag)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 14");
                if (df.get_user_property(i, "href") != href)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 15");

                last_modified = df.last_modification_time(i);
                op_cnt1 = df.mock_serv.get_op_cnt();

                df.check_local_folder(true);
                if (test_folder.Items.Count != 1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt5");
                if (df.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt5.1");
                if (df.last_modification_time(i) != last_modified)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt5.2");
                if (df.mock_serv.get_op_cnt() != op_cnt1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #op_cnt5");

                // delete on server
                df.mock_serv.delete_entry(fn_url);

                df.check_local_folder(true);
                if (test_folder.Items.Count != 0)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed 16");

                op_cnt1 = df.mock_serv.get_op_cnt();

                df.check_local_folder(true);
                if (test_folder.Items.Count != 0)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt6");
                if (df.mock_serv.get_entry_cnt() != 0)
                    throw new test_exception(test_set_desc + ": test_folder_operations failed #item_cnt6.1");
                if (df.mock_serv.get_op_cnt() != op_cnt1)
                    throw new test_exception(test_set_desc + ": run_all_server_tests failed #op_cnt6");
            }

            catch (test_exception e)
            {
                // On failure the remaining item is deleted, but the test folder stays.
                MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                if (i != null) i.Delete();
                i = null;
                return;
            }
            i = null;
            df = null;

            delete_folder(folders, name);
        }


        /// <summary>
        /// Runs the folder test for eight combinations: a plain CalDAV config and a config whose
        /// url get_config marks as is_google, each with and without etags in upload responses and
        /// with and without renamed uploads.
        /// </summary>
        public void do_run_all_server_tests(Outlook.Folders folders)
        {
            string caldav_cfg = "{\"url\":\"http://localhost/private/admin/caldav_personal\",\"user\":\"admin\",\"pwd\":\"<password>\",\"sync_ival\":0}";
            string google_cfg = "{\"url\":\"https://www.google.com/calendar/dav/\",\"user\":\"admin\",\"pwd\":\"<password>\",\"sync_ival\":0}";

            test_folder_operations(folders, "__$test_folder_calendar", caldav_cfg, false, false);
            test_folder_operations(folders, "__$test_folder_calendar", caldav_cfg, false, true);
            test_folder_operations(folders, "__$test_folder_calendar", caldav_cfg, true, false);
            test_folder_operations(folders, "__$test_folder_calendar", caldav_cfg, true, true);

            test_folder_operations(folders, "__$test_folder_calendar", google_cfg, false, false);
            test_folder_operations(folders, "__$test_folder_calendar", google_cfg, false, true);
            test_folder_operations(folders, "__$test_folder_calendar", google_cfg, true, false);
            test_folder_operations(folders, "__$test_folder_calendar", google_cfg, true, true);
        }

        public void web_request(string url, string user, string pwd)
        {
            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(HttpUtility.UrlPathEncode(url));
            wr.Method = "GET";
            // skips HTTP_USERAGENT env
            wr.UserAgent = "pelbeFen Outlook DAV";
            // skips HTTP_ACCEPT env
            wr.Accept = "*/*";
            // Outlook 2013 and up - remove "Expect: 100-Continue" header
            wr.Expect = "";
            wr.Credentials = new NetworkCredential(user, pwd);
            wr.PreAuthenticate = true;
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)wr.GetResponse();
            }
            catch (WebException wex)
            {
                string s = wex.Status + " / " + wex.Message;
                resp = wex.Response != null ? (HttpWebResponse)wex.Response : null;
            }
            if (resp != null)
            {
                var http_code = resp.StatusCode;
                Stream stream = resp.GetResponseStream();
                string body = new StreamReader(stream).ReadToEnd();
            }
        }
        public void run_http_tests()
        {
        }
        #endregion

        #region run_all_server_tests
        /// <summary>
        /// test_exception is handled inside test_folder_operations; this catch shows any other
        /// exception, such as a COM error.
        /// </summary>
        public void run_all_server_tests(Outlook.Folders folders)
        {
            try
            {
                do_run_all_server_tests(folders);
            }
            catch (Exception e)
            {
                MessageBox.Show("run_all_server_tests exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV test");
            }
        }
        #endregion

        #region task_to_event

        /// <summary>
        /// Copies the recurrence properties from src to dest, in the order listed.
        /// </summary>
        public static void clone_recurrence_pattern(Outlook.RecurrencePattern dest, Outlook.RecurrencePattern src)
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
        /// Exports a task as iCalendar text. Its common fields are copied into a new appointment,
        /// which SaveAs writes to a temporary file; the VEVENT is then turned into a VTODO.
        /// Task-only values are added as custom X- lines plus CONTACT, PERCENT-COMPLETE, COMPLETED
        /// and STATUS, which import_task_item reads back. The appointment is only used for SaveAs
        /// and is not saved into a folder.
        /// </summary>
        public string export_task_item(Outlook.TaskItem t, bool is_google)
        {
            Outlook.AppointmentItem a = (Outlook.AppointmentItem)Application.CreateItem(Outlook.OlItemType.olAppointmentItem);

            // recurrence and attachments are ignored so far for todos
            // move copy to appointment object
            a.Categories = t.Categories;
            a.Companies = t.Companies;
            a.Importance = t.Importance;
            a.InternetCodepage = t.InternetCodepage;
            a.Mileage = t.Mileage;
            a.NoAging = t.NoAging;
            a.ReminderOverrideDefault = t.ReminderOverrideDefault;
            a.ReminderPlaySound = t.ReminderPlaySound;
            a.ReminderSet = t.ReminderSet;
            a.ReminderSoundFile = t.ReminderSoundFile;
            a.RTFBody = t.RTFBody;
            a.Sensitivity = t.Sensitivity;

            // Start and due are copied only when a start date is set, i.e. neither MinValue nor in
            // year 4501; for is_google the event becomes all-day.
            if (t.StartDate != DateTime.MinValue && t.StartDate.Year != 4501)
            {
                a.Start = t.StartDate;
                // Reminder offset in minutes before start; e.g. start 10:00 with reminder 09:45
                // gives 15.
                a.ReminderMinutesBeforeStart = (int)(t.StartDate - t.ReminderTime).TotalMinutes;
                a.End = t.DueDate;
                if (is_google)
                    a.AllDayEvent = true;
            }
            a.Subject = t.Subject;
            a.UnRead = t.UnRead;

            // save to ical file
            string fn = get_tmp_file_name() + ".ics";
            a.SaveAs(fn, Outlook.OlSaveAsType.olICal);
            StreamReader sr = new StreamReader(fn);
            string s = sr.ReadToEnd();
            sr.Close();
            System.IO.File.Delete(fn);

            event_to_todo(ref s);   

            int idx = 0, len = 0;
            find_component(s, "VTODO", 0, ref idx, ref len);

            // replace DTEND by DUE
            s = new System.Text.RegularExpressions.Regex("(\r\n|\n|\r)DTEND(:|;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nDUE$2", 1, idx);

            // add important elements
            int pos_insert = new System.Text.RegularExpressions.Regex("(\r\n|\n|\r)END:VTODO", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Match(s).Index;
            insert(ref s, pos_insert, "X-CFOSDAV-ACTUALWORK:" + t.ActualWork);
            insert(ref s, pos_insert, "X-CFOSDAV-CARDDATA:" + t.CardData);
            insert(ref s, pos_insert, "X-CFOSDAV-COMPLETE:" + (t.Complete ? "T" : "F"));
            insert(ref s, pos_insert, "X-CFOSDAV-ORDINAL:" + t.Ordinal);
            insert(ref s, pos_insert, "X-CFOSDAV-OWNER:" + t.Owner);
            insert(ref s, pos_insert, "X-CFOSDAV-ROLE:" + t.Role);
            insert(ref s, pos_insert, "X-CFOSDAV-SCHEDULEPLUSPRIORITY:" + t.SchedulePlusPriority);
            insert(ref s, pos_insert, "X-CFOSDAV-STATUSONCOMPLETIONRECIPIENTS:" + t.StatusOnCompletionRecipients);
            insert(ref s, pos_insert, "X-CFOSDAV-STATUSUPDATERECIPIENTS:" + t.StatusUpdateRecipients);
            insert(ref s, pos_insert, "X-CFOSDAV-TEAMTASK:" + (t.TeamTask ? "T" : "F"));
            insert(ref s, pos_insert, "X-CFOSDAV-TODOTASKORDINAL:" + t.ToDoTaskOrdinal);
            insert(ref s, pos_insert, "X-CFOSDAV-TOTALWORK:" + t.TotalWork);

            insert(ref s, pos_insert, "CONTACT:" + t.ContactNames);
            insert(ref s, pos_insert, "PERCENT-COMPLETE:" + t.PercentComplete);

            // COMPLETED is written in UTC basic format, yyyyMMddTHHmmssZ.
            if (t.DateCompleted != DateTime.MinValue && t.DateCompleted.Year != 4501)
            {
                DateTime utc = t.DateCompleted.ToUniversalTime();
                insert(ref s, pos_insert, "COMPLETED:" + string.Format("{0:0000}{1:00}{2:00}T{3:00}{4:00}{5:00}Z", utc.Year, utc.Month, utc.Day, utc.Hour, utc.Minute, utc.Second));
            }

            // Only in-progress, complete and not-started map to a STATUS; other task states write
            // none.
            string status = null;
            if (t.Status == Outlook.OlTaskStatus.olTaskInProgress)
                status = "IN-PROCESS";
            else if (t.Status == Outlook.OlTaskStatus.olTaskComplete)
                status = "COMPLETED";
            else if (t.Status == Outlook.OlTaskStatus.olTaskNotStarted)
                status = "NEEDS-ACTION";

            if (status != null)
                insert(ref s, pos_insert, "STATUS:" + status);

            return s;
        }

        /// <summary>
        /// Inserts val as a new line beginning at idx.
        /// </summary>
        static void insert(ref string s, int idx, string val)
        {
            s = s.Insert(idx, "\r\n" + val);
        }

        /// <summary>
        /// Converts an iCalendar date-time value and its parameter text, such as a TZID parameter,
        /// to a local DateTime. Outlook reads a one-event calendar whose DTSTART is that value and
        /// which carries every VTIMEZONE block of ics, and the item's Start is returned. Returns
        /// MinValue on failure.
        /// </summary>
        private DateTime icalendar_to_datetime(string d, string tz, string ics)
        {
            // create a stub item, fill its start-date and read back
            string ini = "BEGIN:VCALENDAR\r\nPRODID:-//pelbeFenDAV//pelbeFen CalDAV 1.0001//EN\r\nVERSION:2.0";
            int idx = 0, len = 0;
            int i = 0;
            // find_component searches from i, and i moves past each block found, so all VTIMEZONE
            // blocks are copied in order, each starting with its own line break.
            while (find_component(ics, "VTIMEZONE", i, ref idx, ref len))
            {
                i = idx + len;
                ini += ics.Substring(idx, len);
            }
            ini += "\r\nBEGIN:VEVENT\r\n";
            if (string.IsNullOrEmpty(tz))
                ini += "DTSTART:" + d;
            else
                ini += "DTSTART;" + tz + ":" + d;
            ini += "\r\nDURATION:PT1H\r\nUID:" + Guid.NewGuid().ToString() + "\r\nSUMMARY:x\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

            try
            {
                string fn = get_tmp_file_name() + ".ics";
                StreamWriter sw = new StreamWriter(fn);
                sw.Write(ini);
                sw.Close();
                Outlook.AppointmentItem ii = Application.Session.OpenSharedItem(fn) as Outlook.AppointmentItem;
                System.IO.File.Delete(fn);
                return ii.Start;
            }
            catch (Exception e)
            {
                lgr.log("icalendar_to_datetime exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Checks icalendar_to_datetime with a TZID value and with a UTC value; mismatches are
        /// shown in a message box, not thrown.
        /// </summary>
        private void test_icalendar_to_datetime()
        {
            string ical_string = "BEGIN:VCALENDAR\r\nPRODID:-//Google Inc//Google Calendar 70.9054//EN\r\nVERSION:2.0\r\nBEGIN:VTIMEZONE\r\nTZID:Europe/Berlin\r\nX-LIC-LOCATION:Europe/Berlin\r\nBEGIN:DAYLIGHT\r\nTZOFFSETFROM:+0100\r\nTZOFFSETTO:+0200\r\nTZNAME:CEST\r\nDTSTART:19700329T020000\r\nRRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU\r\nEND:DAYLIGHT\r\nBEGIN:STANDARD\r\nTZOFFSETFROM:+0200\r\nTZOFFSETTO:+0100\r\nTZNAME:CET\r\nDTSTART:19701025T030000\r\nRRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=-1SU\r\nEND:STANDARD\r\nEND:VTIMEZONE\r\nBEGIN:VEVENT\r\nDTSTART;TZID=Europe/Berlin:20110320T180000\r\nDTEND;TZID=Europe/Berlin:20110329T220000\r\nSUMMARY:Blockshot Probe\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

            DateTime dt = icalendar_to_datetime("20110320T181234", "TZID=Europe/Berlin", ical_string);
            if ((dt.Year != 2011 || dt.Month != 3 || dt.Day != 20 || dt.Hour != 18 || dt.Minute != 13))
                MessageBox.Show("test_icalendar_to_datetime test 1 failed: " + dt.ToString(), "pelbeFen Outlook DAV");

            dt = icalendar_to_datetime("20110320T181234Z", null, ical_string);
            if ((dt.Year != 2011 || dt.Month != 3 || dt.Day != 20 || (dt.Hour != 19 && dt.Hour != 20) || dt.Minute != 13))
                MessageBox.Show("test_icalendar_to_datetime test 2 failed: " + dt.ToString(), "pelbeFen Outlook DAV");
        }

        /// <summary>
        /// Finds the first line anywhere in ics that starts with name right after a line break,
        /// case-sensitively. param receives the parameter text without its leading ';', and val the
        /// text up to the line end; e.g. "\r\nSTATUS:COMPLETED" gives param null and val
        /// "COMPLETED". The very first line of ics is never matched, and name is used as a regular
        /// expression.
        /// </summary>
        public static bool find_element(string ics, string name, out string param, out string val)
        {
            param = null;
            val = null;
            var m1 = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)" + name + @"(;[^:]+)?:([^\r\n]*)").Match(ics);
            if (!m1.Success) return false;
            if (!string.IsNullOrEmpty(m1.Groups[2].Value))
                param = m1.Groups[2].Value.Substring(1);
            val = m1.Groups[3].Value;
            return true;
        }

        /// <summary>
        /// Removes every parameterless line with this name, ignoring case, together with the line
        /// break before it. E.g. "\r\nMETHOD:PUBLISH" is removed, while a line "NAME;X=1:..." with
        /// parameters stays.
        /// </summary>
        static void remove_element(string name, ref string s)
        {
            System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)" + name + @"\s*:[^\r\n]*", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = r.Replace(s, "");
        }

        /// <summary>
        /// Inserts "name:val" with CRLF as the first line inside the first BEGIN:itm; when there is
        /// no such line, s stays unchanged.
        /// </summary>
        static void add_item_element(ref string s, string itm, string name, string val)
        {
            System.Text.RegularExpressions.Match m = new System.Text.RegularExpressions.Regex(@"BEGIN:" + itm + @"(\r\n|\r|\n)").Match(s);
            if (!m.Success) return;
            int pos = m.Index + m.Length;
            s = s.Insert(pos, name + ":" + val + "\r\n");
        }

        /// <summary>
        /// Replace-or-add: an existing parameterless line is removed first, so the property appears
        /// once, right after BEGIN:VCALENDAR.
        /// </summary>
        static void add_calendar_element(ref string s, string name, string val)
        {
            remove_element(name, ref s);
            add_item_element(ref s, "VCALENDAR", name, val);
        }

        private void test_find_element()
        {
            string param, val;
            if (!find_element("abc\r\nDTSTART;TZID=Europe/Berlin:20110320T180000\r", "DTSTART", out param, out val) || param != "TZID=Europe/Berlin" || val != "20110320T180000")
                MessageBox.Show("test_find_element test 1 failed: " + param + "," + val, "pelbeFen Outlook DAV");
            if (!find_element("\r\nDTSTART:20110320T180000Z\nabc", "DTSTART", out param, out val) || !string.IsNullOrEmpty(param) || val != "20110320T180000Z")
                MessageBox.Show("test_find_element test 2 failed: " + param + "," + val, "pelbeFen Outlook DAV");
        }

        /// <summary>
        /// Turns every VTODO into a VEVENT and every DUE into DTEND, writing the preceding line
        /// break as CRLF; event_to_todo does the reverse.
        /// </summary>
        static public void todo_to_event(ref string s)
        {
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)BEGIN:VTODO", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nBEGIN:VEVENT");
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)END:VTODO", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nEND:VEVENT");
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)DUE(:|;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nDTEND$2");
        }

        static public void event_to_todo(ref string s)
        {
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)BEGIN:VEVENT", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nBEGIN:VTODO");
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)END:VEVENT", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nEND:VTODO");
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)DTEND(:|;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nDUE$2");
        }

        /// <summary>
        /// Imports VTODO or VEVENT text as a task. The text is made a VEVENT, opened with
        /// OpenSharedItem as a temporary appointment, copied into a new TaskItem and saved. The
        /// task then gets the values of the custom X- lines and of CONTACT, PERCENT-COMPLETE,
        /// STATUS and COMPLETED. Values set after t.Save are stored when the caller saves the item.
        /// Any failure, e.g. a non-numeric PERCENT-COMPLETE, is logged and gives null.
        /// </summary>
        public Outlook.TaskItem import_task_item(string s)
        {
            todo_to_event(ref s);

            int idx = 0, len = 0;
            find_component(s, "VEVENT", 0, ref idx, ref len);

            // replace DUE by DTEND
            s = new System.Text.RegularExpressions.Regex("(\r\n|\n|\r)DUE(:|;)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "\r\nDTEND$2", 1, idx);

            string fn = get_tmp_file_name() + ".ics";
            Outlook.AppointmentItem a = null;

            // recurrence and attachments are ignored so far for todos
            try
            {
                // load into temporary appointment - there's no direct load for icalendar data into outlook
                StreamWriter sw = new StreamWriter(fn);
                add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                sw.Write(s);
                sw.Close();
                a = Application.Session.OpenSharedItem(fn) as Outlook.AppointmentItem;
                System.IO.File.Delete(fn);

                Outlook.TaskItem t = (Outlook.TaskItem)Application.CreateItem(Outlook.OlItemType.olTaskItem);

                t.Categories = a.Categories;
                t.Companies = a.Companies;
                t.Importance = a.Importance;
                t.InternetCodepage = a.InternetCodepage;
                t.Mileage = a.Mileage;
                t.NoAging = a.NoAging;
                t.ReminderOverrideDefault = a.ReminderOverrideDefault;
                t.ReminderPlaySound = a.ReminderPlaySound;
                t.ReminderSet = a.ReminderSet;
                t.ReminderSoundFile = a.ReminderSoundFile;
                t.RTFBody = a.RTFBody;
                t.Sensitivity = a.Sensitivity;
                if (a.Start != DateTime.MinValue && a.Start.Year != 4501)
                {
                    t.StartDate = a.Start;
                    t.ReminderTime = t.StartDate;
                    // Reminder time is the start minus ReminderMinutesBeforeStart, the inverse of
                    // the export; e.g. start 10:00 with 15 gives 09:45.
                    t.ReminderTime = t.ReminderTime.AddMinutes(-a.ReminderMinutesBeforeStart);
                    t.DueDate = a.End;
                }
                t.Subject = a.Subject;
                t.UnRead = a.UnRead;

                t.Save();

                string n, v;
                if (find_element(s, "X-CFOSDAV-ACTUALWORK", out n, out v))
                    t.ActualWork = Convert.ToInt32(v);
                if (find_element(s, "X-CFOSDAV-CARDDATA", out n, out v))
                    t.CardData = v;
                if (find_element(s, "X-CFOSDAV-COMPLETE", out n, out v))
                    t.Complete = (v == "T");
                if (find_element(s, "X-CFOSDAV-ORDINAL", out n, out v))
                    t.Ordinal = Convert.ToInt32(v);
                if (find_element(s, "X-CFOSDAV-OWNER", out n, out v))
                    t.Owner = v;
                if (find_element(s, "X-CFOSDAV-ROLE", out n, out v))
                    t.Role = v;
                if (find_element(s, "X-CFOSDAV-SCHEDULEPLUSPRIORITY", out n, out v))
                    t.SchedulePlusPriority = v;
                if (find_element(s, "X-CFOSDAV-STATUSONCOMPLETIONRECIPIENTS", out n, out v))
                    t.StatusOnCompletionRecipients = v;
                if (find_element(s, "X-CFOSDAV-STATUSUPDATERECIPIENTS", out n, out v))
                    t.StatusUpdateRecipients = v;
                if (find_element(s, "X-CFOSDAV-TEAMTASK", out n, out v))
                    t.TeamTask = (v == "T");
                if (find_element(s, "X-CFOSDAV-TODOTASKORDINAL", out n, out v))
                    t.ToDoTaskOrdinal = DateTime.Parse(v);
                if (find_element(s, "X-CFOSDAV-TOTALWORK", out n, out v))
                    t.TotalWork = Convert.ToInt32(v);

                if (find_element(s, "CONTACT", out n, out v))
                    t.ContactNames = v;
                if (find_element(s, "PERCENT-COMPLETE", out n, out v))
                    t.PercentComplete = Convert.ToInt32(v);

                if (find_element(s, "STATUS", out n, out v))
                {
                    if (v == "IN-PROCESS")
                        t.Status = Outlook.OlTaskStatus.olTaskInProgress;
                    else if (v == "COMPLETED")
                        t.Status = Outlook.OlTaskStatus.olTaskComplete;
                    else if (v == "NEEDS-ACTION")
                        t.Status = Outlook.OlTaskStatus.olTaskNotStarted;
                }
                // COMPLETED is converted with its own parameters and the text's VTIMEZONE blocks,
                // so both a TZID value and a UTC value come out as local time.
                if (find_element(s, "COMPLETED", out n, out v))
                    t.DateCompleted = icalendar_to_datetime(v, n, s);

                return t;
            }
            catch (Exception e)
            {
                lgr.log("import_task_item exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
            }
            return null;
        }
        #endregion

        #region read_test_items
        /// <summary>
        /// Checks whether Outlook can read test.ics or test.vcf from the app data directory. Each
        /// existing file is opened as an item, the item is deleted again, and the result is shown
        /// in a message box.
        /// </summary>
        public void read_test_items()
        {
            // check for .ics
            string fn = get_appdata_path() + "test.ics";
            if (System.IO.File.Exists(fn))
            {
                try
                {
                    StreamReader sr = new StreamReader(fn);
                    string s = sr.ReadToEnd();
                    sr.Close();
                    add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                    string tfn = get_tmp_file_name() + ".ics";
                    StreamWriter sw = new StreamWriter(tfn);
                    sw.Write(s);
                    sw.Close();
                    Outlook.AppointmentItem i = Application.Session.OpenSharedItem(tfn);
                    System.IO.File.Delete(tfn);
                    i.Delete();
                    MessageBox.Show(fn + " imported successfully", "pelbeFen Outlook DAV");
                }
                catch (Exception e)
                {
                    MessageBox.Show("Could not import " + fn + "\n" + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                }
            }
            // check for .vcf
            fn = get_appdata_path() + "test.vcf";
            if (System.IO.File.Exists(fn))
            {
                try
                {
                    StreamReader sr = new StreamReader(fn);
                    string s = sr.ReadToEnd();
                    sr.Close();
                    add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                    string tfn = get_tmp_file_name() + ".vcf";
                    StreamWriter sw = new StreamWriter(tfn);
                    sw.Write(s);
                    sw.Close();
                    Outlook.ContactItem i = Application.Session.OpenSharedItem(tfn);
                    System.IO.File.Delete(tfn);
                    i.Delete();
                    MessageBox.Show(fn + " imported successfully", "pelbeFen Outlook DAV");
                }
                catch (Exception e)
                {
                    MessageBox.Show("Could not import " + fn + "\n" + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                }
            }
        }
        #endregion

        #region do_all_tests
        /// <summary>
        /// The string-helper tests report mismatches by message box themselves; false is returned
        /// only when one of them throws.
        /// </summary>
        public bool do_all_tests()
        {
            try
            {
                test_find_element();
                test_check_line_continuations();
                test_check_timezone();
                test_check_vcard();
                test_icalendar_to_datetime();
            }
            catch (System.Exception e)
            {
                MessageBox.Show("do_all_tests exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                return false;
            }
            return true;
        }
        #endregion

        #region encryption
        /// <summary>
        /// Copies the characters into a SecureString and makes it read-only.
        /// </summary>
        public static SecureString ToSecureString(string input)
        {
            SecureString s = new SecureString();
            foreach (char c in input)
                s.AppendChar(c);
            s.MakeReadOnly();
            return s;
        }
        /// <summary>
        /// Copies the text out through an unmanaged BSTR, which is zeroed and freed even when the
        /// copy fails.
        /// </summary>
        public static string ToInsecureString(SecureString input)
        {
            string s = string.Empty;
            IntPtr p = Marshal.SecureStringToBSTR(input);
            try
            {
                s = Marshal.PtrToStringBSTR(p);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(p);
            }
            return s;
        }
        /// <summary>
        /// Encrypts the UTF-16 bytes with DPAPI for the current Windows user, with the entropy
        /// field as extra input, and returns Base64. Decryption needs the same user and the same
        /// entropy.
        /// </summary>
        public static string EncryptString(SecureString input)
        {
            var byteArray = ProtectedData.Protect(Encoding.Unicode.GetBytes(ToInsecureString(input)), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(byteArray);
        }
        /// <summary>
        /// Any failure, such as invalid Base64 or data protected for another user, gives an empty
        /// SecureString instead of an exception, so the request goes out with an empty password.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(encryptedData), entropy, DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.Unicode.GetString(b));
            }
            catch
            {
                return new SecureString();
            }
        }
        #endregion

        #region static
        /// <summary>
        /// Appends the milliseconds after an apostrophe, since the default DateTime.ToString format
        /// omits them; used in change logs.
        /// </summary>
        private static string date_to_string(DateTime d)
        {
            return d.ToString() + "'" + d.Millisecond;
        }

        /// <summary>
        /// Times count as different only when they are at least 3 seconds apart in either
        /// direction; e.g. 2.9 seconds apart is unchanged and 3.0 is modified.
        /// </summary>
        private static bool is_modified(DateTime a, DateTime b)
        {
            return Math.Abs((a - b).TotalSeconds) >= 3;
        }

        /// <summary>
        /// True only for a complete absolute URI; a bare name such as "b.ics" gives false.
        /// </summary>
        public static bool is_absolute_url(string url)
        {
            Uri res;
            return Uri.TryCreate(url, UriKind.Absolute, out res);
        }

        /// <summary>
        /// Reads a value from the 32-bit view of HKEY_LOCAL_MACHINE; a missing key or value gives
        /// an empty string.
        /// </summary>
        private static string get_reg_key(string path, string alt_path, string name)
        {
            var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var tk = rk.OpenSubKey(path);
            if (tk == null)
            {
                return "";
            }
            var val = tk.GetValue(name);
            var ret = (val == null ? "" : Convert.ToString(val));
            tk.Close();
            return ret;
        }
        /// <summary>
        /// Returns the install directory with a trailing backslash. When the registry value is
        /// empty, a message box asks for a reinstall and "\" is returned; null comes back only
        /// after an exception.
        /// </summary>
        public static string get_install_dir()
        {
            try
            {
                var ret = get_reg_key(@"Software\pelbeFen\Outlook_dav", @"Software\Wow6432Node\pelbeFen\Outlook_dav", "install_dir");
                if (string.IsNullOrEmpty(ret))
                    MessageBox.Show("no install dir found, please re-install", "pelbeFen Outlook DAV");
                return ret.EndsWith(@"\") ? ret : (ret + @"\");
            }
            catch (System.Exception e)
            {
                MessageBox.Show("get_install_dir: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
            }
            return null;
        }
        /// <summary>
        /// Builds the common application data path for the add-in, creating each directory level
        /// when missing; the result ends with a backslash.
        /// </summary>
        public static string get_program_data_path()
        {
            string path;

            path = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) + @"pelbefen";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            path += "\\outlook_dav";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);

            return path + "\\";
        }
        /// <summary>
        /// Same as get_program_data_path but under the per-user local application data folder.
        /// Every call checks for the directories and may create them; the log, the backups and the
        /// test files live here.
        /// </summary>
        public static string get_appdata_path()
        {
            string path;

            path = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) + @"pelbefen";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            path += "\\outlook_dav";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);

            return path + "\\";
        }
        /// <summary>
        /// GetTempFileName creates a new empty file with a unique name. Deleting it leaves a unique
        /// name, to which callers append .ics or .vcf before creating their own file.
        /// </summary>
        public static string get_tmp_file_name()
        {
            string fn = System.IO.Path.GetTempFileName();
            System.IO.File.Delete(fn);
            return fn;
        }
        /// <summary>
        /// Starts the folder setup HTA through mshta with the folder name as a quoted argument;
        /// quotes are removed from the name so it stays a single argument.
        /// </summary>
        private void start_config(string folder_name)
        {
            var mshta_path = @"C:\WINDOWS\SYSTEM32\mshta.exe";
            var hta_path = get_install_dir() + @"folder_setup.hta";
            lgr.log("starting configuration in " + hta_path + " for folder " + folder_name);
            var pars = "\"" + hta_path + "\"" + " \"" + (folder_name ?? "").Replace("\"", "") + "\"";
            System.Diagnostics.Process.Start(mshta_path, pars);
        }

        /// <summary>
        /// Only XmlException counts as "not XML"; other exceptions, e.g. for null input, are passed
        /// on.
        /// </summary>
        private static bool is_xml(string xml)
        {
            try
            {
                XElement.Parse(xml);
                return true;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        private static string add_bslash(string s)
        {

            if (!s.EndsWith(@"\"))
                return s + @"\";
            return s;
        }

        /// <summary>
        /// Joins quoted-printable soft line breaks. A line ending in "=" is merged with the next
        /// line when that line is non-empty and does not start with whitespace, and the "=" is
        /// dropped. The index stays put after a merge, so a chain of continuations becomes one
        /// line. Lines are rejoined with LF, so every line break ends up as LF; e.g.
        /// "A=0D=0A=\r\nB" becomes "A=0D=0AB".
        /// </summary>
        static public void check_line_continuations(ref string s)
        {
            string[] ss = System.Text.RegularExpressions.Regex.Split(s, "\r\n|\n|\r");
            for (int i = 0; i < ss.Length; )
            {
                if (ss[i].EndsWith("=") && (i + 1 < ss.Length) && !string.IsNullOrEmpty(ss[i + 1]) && !char.IsWhiteSpace(ss[i + 1][0]))
                {
                    ss[i] = ss[i].Substring(0, ss[i].Length - 1) + ss[i + 1];
                    List<string> l = new List<string>(ss);
                    l.RemoveAt(i + 1);
                    ss = l.ToArray();
                }
                else
                    ++i;
            }
            s = "";
            for (int i = 0; i < ss.Length; ++i)
            {
                s += ss[i];
                if (i < ss.Length - 1) s += "\n";
            }
        }

        public static void test_check_line_continuations()
        {
            string s = "ADR;HOME;PREF;ENCODING=QUOTED-PRINTABLE:;;samplestr. 12=0D=0A=\n12345 sampletown;sampletown;nrw;;Germany" +
                "\r\nLABEL;HOME;PREF;ENCODING=QUOTED-PRINTABLE:samplestr. 12=0D=0A=\r12345 sampletown=0D=0A=\n=0D=0A=\nsampletown  nrw=0D=0A=\nGermany";
            string s1 = "ADR;HOME;PREF;ENCODING=QUOTED-PRINTABLE:;;samplestr. 12=0D=0A12345 sampletown;sampletown;nrw;;Germany" +
                "\nLABEL;HOME;PREF;ENCODING=QUOTED-PRINTABLE:samplestr. 12=0D=0A12345 sampletown=0D=0A=0D=0Asampletown  nrw=0D=0AGermany";
            check_line_continuations(ref s);
            if (s != s1)
                MessageBox.Show("test_check_line_continuations test 1 failed", "pelbeFen Outlook DAV");
        }
        /// <summary>
        /// Rewrites DTSTART and DTEND values whose year is 1601 to year 1970 inside the first
        /// VTIMEZONE block, keeping month, day and time; other blocks and the events are unchanged.
        /// The 15 characters skipped are "BEGIN:VTIMEZONE".
        /// </summary>
        static public void check_timezone(ref string s)
        {
            int idx = s.IndexOf("BEGIN:VTIMEZONE");
            int idx_1 = s.IndexOf("END:VTIMEZONE");
            if (idx == -1 || idx_1 == -1) return;
            idx += 15;
            string ti = s.Substring(idx, idx_1 - idx);
            string ti1 = ti;
            ti = new System.Text.RegularExpressions.Regex("DTSTART:1601", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(ti, "DTSTART:1970");
            ti = new System.Text.RegularExpressions.Regex("DTEND:1601", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(ti, "DTEND:1970");

            if (ti != ti1)
                s = s.Substring(0, idx) + ti + s.Substring(idx_1);
        }

        public static void test_check_timezone()
        {
            string si = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\nBEGIN:STANDARD\nDTSTART:16011028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:16010325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\nTZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\nDTEND;TZID=\"W. Europe Standard Time\":20140918T083000\nDTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\nLAST-MODIFIED:20140915T135623Z\nUID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\nEND:VEVENT\nEND:VCALENDAR\n";
            string so = "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\nBEGIN:STANDARD\nDTSTART:19701028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:19700325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\nTZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\nDTEND;TZID=\"W. Europe Standard Time\":20140918T083000\nDTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\nLAST-MODIFIED:20140915T135623Z\nUID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\nEND:VEVENT\nEND:VCALENDAR\n";

            check_timezone(ref si);
            if (si != so)
                MessageBox.Show("test_check_timezone test 1 failed", "pelbeFen Outlook DAV");
        }
        /// <summary>
        /// Raises VERSION:2.1 to 3.0, keeping the line breaks. Then, if the first EMAIL line has no
        /// type= parameter, its bare parameters are rewritten as one TYPE list; e.g.
        /// "EMAIL;HOME;PREF:" becomes "EMAIL;TYPE=HOME,PREF:". Only the first EMAIL line is
        /// changed.
        /// </summary>
        static public void check_vcard(ref string s)
        {
            s = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)VERSION:2.1(\r\n|\n|\r)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(s, "${1}VERSION:3.0${2}");
            var m = System.Text.RegularExpressions.Regex.Match(s, @"(\r\n|\n|\r)EMAIL;");
            if (!m.Success)
                return;
            int mb = s.IndexOf(";", m.Index) + 1, me = s.IndexOf(":", mb);
            string mes = s.Substring(mb, me - mb);
            if (mes.IndexOf("type=", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            string[] sa = mes.Split(';');
            mes = "TYPE=" + string.Join(",", sa);
            s = s.Substring(0, mb) + mes + s.Substring(me);
        }
        public static void test_check_vcard()
        {
            var s = "BEGIN:VCARD\nUID:/carddav/v1/principals/sample.user@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\nVERSION:2.1\nN;LANGUAGE=de:Sample;Sam\nFN:Sam Sample\nX-MS-OL-DEFAULT-POSTAL-ADDRESS:0\nEMAIL;PREF;INTERNET:sam@mail.example\nREV:20141121T150743Z\nEND:VCARD\n";
            var o = "BEGIN:VCARD\nUID:/carddav/v1/principals/sample.user@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\nVERSION:3.0\nN;LANGUAGE=de:Sample;Sam\nFN:Sam Sample\nX-MS-OL-DEFAULT-POSTAL-ADDRESS:0\nEMAIL;TYPE=PREF,INTERNET:sam@mail.example\nREV:20141121T150743Z\nEND:VCARD\n";
            check_vcard(ref s);
            if (s != o)
                MessageBox.Show("test_check_contact_email test 1 failed", "pelbeFen Outlook DAV");
        }

        /// <summary>
        /// Locates the first name block at or after ofs. pos is the index of the line break before
        /// BEGIN:name, and len reaches the end of the END:name line, excluding its line break. Both
        /// lines need a line break before and after them, so a block at the very start or very end
        /// of s is not found. E.g. "\r\nBEGIN:VTODO\r\nX\r\nEND:VTODO\r\n" gives pos 0 and len 28.
        /// </summary>
        private static bool find_component(string s, string name, int ofs, ref int pos, ref int len)
        {
            var beg = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)BEGIN:\s*" + name + @"\s*(\r\n|\n|\r)");
            var endd = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)END:\s*" + name + @"\s*(\r\n|\n|\r)");
            var m1 = beg.Match(s, ofs);
            if (!m1.Success)
                return false;
            int e1 = m1.Index + m1.Length;
            // Stepping back over the trailing line break lets the END search, which needs a
            // leading line break, start on the break that ends the BEGIN line; this is how an
            // empty block is found.
            for (; e1 > 0 && (s[e1 - 1] == '\r' || s[e1 - 1] == '\n'); --e1) ;
            var m2 = endd.Match(s, e1);
            if (!m2.Success)
                return false;
            int e2 = m2.Index + m2.Length;
            for (; e2 > 0 && (s[e2 - 1] == '\r' || s[e2 - 1] == '\n'); --e2) ;
            pos = m1.Index;
            len = e2 - pos;
            return true;
        }
        #endregion

        /// <summary>
        /// Pumps pending messages so the Windows Forms synchronization context is in place, then
        /// stores it; sync_with_server posts the local phase to it.
        /// </summary>
        private void get_context()
        {
            System.Windows.Forms.Application.DoEvents();

            current_context = SynchronizationContext.Current;
            if (current_context != null)
                lgr.log("context acquired");
        }

        /// <summary>
        /// Returns the ClickOnce deployment version when there is one, otherwise the assembly
        /// version with a leading "v".
        /// </summary>
        private string GetRunningVersion()
        {
            try
            {
                return ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            catch
            {
                return "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Deletes backup files last accessed more than six months ago; runs on a thread-pool
        /// thread during startup.
        /// </summary>
        void cleanup_backup()
        {
            var fns = System.IO.Directory.GetFiles(get_appdata_path() + "backup");
            foreach (var fn in fns)
            {
                FileInfo fi = new FileInfo(fn);
                if (fi.LastAccessTime < DateTime.Now.AddMonths(-6))
                    try { fi.Delete(); } catch { } // a locked or read-only file stays for the next start
            }
        }

        private bool remote_certificate_validation_callback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Walks a folder tree and enrolls every calendar, task or contact folder that has a config
        /// file, in a_folders, t_folders or c_folders by item type. Only those three kinds of
        /// folder are descended into, so such folders nested under other folder types are not
        /// found.
        /// </summary>
        private void search_folders(Outlook._Folders folders)
        {
            for (var x = folders.GetFirst() as Outlook.Folder; x != null; x = folders.GetNext() as Outlook.Folder)
            {
                if (x.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                {
                    lgr.log("DAV folder: " + x.Name + " (calendar/" + x.Items.Count + "), " + x.FolderPath + " (" + x.EntryID + ")");
                    var config_name = Ribbon2.get_config_filename(x);
                    if (System.IO.File.Exists(config_name))
                    {
                        var df = new dav_folder<Outlook.AppointmentItem>(x, lgr, this, current_context, null);
                        a_folders.Add(df);
                    }
                }
                else if (x.DefaultItemType == Outlook.OlItemType.olTaskItem)
                {
                    lgr.log("DAV folder: " + x.Name + " (tasks/" + x.Items.Count + "), " + x.FolderPath + " (" + x.EntryID + ")");
                    var config_name = Ribbon2.get_config_filename(x);
                    if (System.IO.File.Exists(config_name))
                    {
                        var df = new dav_folder<Outlook.TaskItem>(x, lgr, this, current_context, null);
                        t_folders.Add(df);
                    }
                }
                else if (x.DefaultItemType == Outlook.OlItemType.olContactItem)
                {
                    lgr.log("DAV folder: " + x.Name + " (contacts/" + x.Items.Count + "), " + x.FolderPath + " (" + x.EntryID + ")");
                    var config_name = Ribbon2.get_config_filename(x);
                    if (System.IO.File.Exists(config_name))
                    {
                        var df = new dav_folder<Outlook.ContactItem>(x, lgr, this, current_context, null);
                        c_folders.Add(df);
                    }
                }
                else
                {
                    lgr.log("folder " + x.Name + ", " + x.FolderPath + " (" + x.EntryID + ")");
                    continue;
                }

                Outlook.Folders subfolders = x.Folders;
                if (subfolders != null && subfolders.Count > 0)
                    search_folders(subfolders);
            }
        }

        /// <summary>
        /// Startup sequence: logging, version and debug-symbol setup, expiry and key checks, test
        /// imports, the optional certificate callback, context capture, backup housekeeping, and
        /// finally the folder search in every store. A failed expiry or key check returns before
        /// any folder is enrolled, so no sync runs in that session.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            if (lgr == null)
                lgr = new logger();
            var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var install_dir = get_install_dir();
            string vs;
            if (System.IO.File.Exists(install_dir + "setup.exe"))
            {
                System.Diagnostics.FileVersionInfo vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(install_dir + "setup.exe");
                // The version from setup.exe is formatted as major.minor with two minor digits;
                // e.g. 2 and 5 give "2.05".
                vs = string.Format("{0}.{1:D2}", vi.ProductMajorPart, vi.ProductMinorPart);
            }
            else
                vs = "<empty>";

            lgr.log("----- Startup -----\npelbeFen Outlook DAV " + vs + " in: " + exe);
            try
            {
                // The assembly path with its last three characters replaced by "pdb" names a
                // symbol file next to the assembly; the installed copy is placed there when that
                // file is missing.
                exe = exe.Substring(0, exe.Length - 3) + "pdb";
                var spdb = install_dir + "outlook_dav.pdb";
                if (!System.IO.File.Exists(exe) && System.IO.File.Exists(spdb))
                {
                    lgr.log("File copy: " + spdb + " -> " + exe);
                    System.IO.File.Copy(spdb, exe);
                }
            }
            catch (Exception e2)
            {
                lgr.log("startup exception1: " + e2.Message + "\nsrc: " + e2.Source + "\nstack: " + e2.StackTrace);
            }
            lgr.log("install_dir: " + install_dir);

            // Past this fixed date the add-in stops during startup with a message.
            DateTime dt_exp = new DateTime(2015, 6, 10);
            if (DateTime.Now > dt_exp)
            {
                lgr.log("version expired");
                MessageBox.Show("This version of pelbeFen Outlook DAV is expired.\nPlease check www.vendor.example for a newer version", "pelbeFen Outlook DAV");
                return;
            }

            string err;
            if (!check_key(out err))
            {
                lgr.log("check_key: " + err);
                MessageBox.Show(err, "pelbeFen Outlook DAV");
                return;
            }

            read_test_items();

            try
            {
                var v = get_reg_key(@"Software\pelbeFen\Outlook_dav", @"Software\Wow6432Node\pelbeFen\Outlook_dav", "ignore_ssl_errors");
                if (v == "1")
                    System.Net.ServicePointManager.ServerCertificateValidationCallback += remote_certificate_validation_callback;

                // Creating a Form installs the Windows Forms synchronization context on this
                // thread, which get_context then captures.
                form = new Form();
                // context needed in thread otherwise exception saying current thread has no context
                get_context();

                if (!System.IO.Directory.Exists(get_appdata_path() + "backup"))
                    System.IO.Directory.CreateDirectory(get_appdata_path() + "backup");
                ThreadPool.QueueUserWorkItem(unused => { cleanup_backup(); });

                // Each top-level folder is a store root, and its subfolders are searched.
                var ns = this.Application.Session.Folders;
                for (var x = ns.GetFirst() as Outlook.Folder; x != null; x = ns.GetNext() as Outlook.Folder)
                {
                    lgr.log("searching top level folder: " + x.Name);
                    search_folders(x.Folders);
                }
            }
            catch (System.Exception e3)
            {
                lgr.log("startup exception2: " + e3.Message + "\nsrc: " + e3.Source + "\nstack: " + e3.StackTrace);
            }
        }

        // called when one of the dav_folders needs actions
        private void work_to_folder(string s, object o)
        {
            // Commands from the ribbon: "sync" starts a manual pass on every enrolled folder.
            // "config" opens the setup for the folder name in o. "add_folder" enrolls the Folder
            // in o unless one with the same EntryID is already listed. Other commands are only
            // logged.
            lgr.log("work_to_folder: " + s);
            if (s == "sync")
            {
                foreach (dav_folder<Outlook.AppointmentItem> df in a_folders)
                    df.check_local_folder(true);
                foreach (dav_folder<Outlook.TaskItem> df in t_folders)
                    df.check_local_folder(true);
                foreach (dav_folder<Outlook.ContactItem> df in c_folders)
                    df.check_local_folder(true);
            }
            else if (s == "config")
            {
                start_config(o as string);
            }
            else if (s == "add_folder")
            {
                Outlook.Folder f = o as Outlook.Folder;
                if (f.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                {
                    if (a_folders.FindIndex(x => { return x.folder.EntryID == f.EntryID; }) < 0)
                    {
                        var df = new dav_folder<Outlook.AppointmentItem>(f, lgr, this, current_context, null);
                        a_folders.Add(df);
                    }
                }
                else if (f.DefaultItemType == Outlook.OlItemType.olTaskItem)
                {
                    if (t_folders.FindIndex(x => { return x.folder.EntryID == f.EntryID; }) < 0)
                    {
                        var df = new dav_folder<Outlook.TaskItem>(f, lgr, this, current_context, null);
                        t_folders.Add(df);
                    }
                }
                else if (f.DefaultItemType == Outlook.OlItemType.olContactItem)
                {
                    if (c_folders.FindIndex(x => { return x.folder.EntryID == f.EntryID; }) < 0)
                    {
                        var df = new dav_folder<Outlook.ContactItem>(f, lgr, this, current_context, null);
                        c_folders.Add(df);
                    }
                }
            }
        }
        /// <summary>
        /// Both this method and ThisAddIn_Startup create the logger when it is missing, so
        /// whichever runs first sets it up. The ribbon receives the logger and work_to_folder as
        /// delegates.
        /// </summary>
        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            if (lgr == null)
                lgr = new logger();
            return new Ribbon2(new Ribbon2.log_delegate(lgr.log), new Ribbon2.work_delegate(work_to_folder));
        }

        /// <summary>
        /// Disposes each enrolled folder's timer; passes already running are not waited for.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            lgr.log("shutdown");
            foreach (dav_folder<Outlook.AppointmentItem> df in a_folders)
                df.deinit();
            foreach (dav_folder<Outlook.TaskItem> df in t_folders)
                df.deinit();
            foreach (dav_folder<Outlook.ContactItem> df in c_folders)
                df.deinit();
            lgr.log("shutdown complete");
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            // FinishInitialization in the designer file calls InternalStartup before OnStartup, so
            // these handlers are attached before the Startup event is raised.
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion
    }
}
