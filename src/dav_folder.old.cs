/*
 * Keeps an in-memory store of entries keyed by URL, each with a quoted counter etag, and answers
 * PUT, DELETE, REPORT, PROPFIND and GET with dictionaries holding a "Status" and optional "Body",
 * "ETag" and "Location". It also syncs a local Outlook folder with a collection.
 * do_check_local_folder scans the folder, gives each item a conforming href and queues uploads and
 * deletions in items_to_server. do_sync_with_server first pushes that queue through
 * update_items_on_server, which records outcomes in items_from_server. It then lists the
 * collection by PROPFIND and queues downloads and local deletions by comparing etags with
 * local_items.
 */
namespace outlook_dav
{
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Microsoft.Office.Tools.Outlook;
    using System.Collections.Generic;
    using Office = Microsoft.Office.Core;
    using System.Windows.Forms;
    using System; // for Uri
    using System.Xml.Linq;
    using System.Web;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;

    [StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")]
    public sealed partial class ThisAddIn : OutlookAddInBase
    {
	public partial class mock_http_server
	{
	    /// <summary>
	    /// Dispatches on the verb, and each branch returns its own dictionary. op_cnt counts every
	    /// call, but etag-only REPORTs take their count back and PROPFINDs are tallied separately,
	    /// so get_op_cnt reports only requests that move item data.
	    /// </summary>
	    public Dictionary<string, string> handle_http_request(string u, string verb, string data, Dictionary<string, string> d)
		{
		    op_cnt++;
		    if(verb == "PUT")
			{
			    // Any If-None-Match header, whatever its value, turns an upload to an existing URL
			    // into a 412, so create-only uploads cannot overwrite an entry.
			    if(d.ContainsKey("If-None-Match") && store.ContainsKey(u)) return new Dictionary<string, string> {{ "Status", "412" }};
			    // If-Match is compared only when the URL already exists, so an upload to an
			    // unknown URL succeeds whatever etag it carries.
			    if(d.ContainsKey("If-Match") && store.ContainsKey(u) && etags[u] != d["If-Match"]) return new Dictionary<string, string> {{ "Status", "412" }};
			    // A bad or missing content type only raises a message box, and the upload still
			    // goes on.
			    if(!d.ContainsKey("Content-Type")) MessageBox.Show("no content-type given for upload", "pelbeFen Outlook DAV test");
			    else if(d["Content-Type"].IndexOf("text/calendar; charset=utf-8") == -1 && d["Content-Type"].IndexOf("text/vcard") == -1) MessageBox.Show("unrecognized content-type for upload", "pelbeFen Outlook DAV test");
			    var rd = new Dictionary<string, string> {{ "Status", "200" }, { "Body", "ok" }};
			    if(rename_uploads) // simulate Fastmail-like new, different href, presumably what google does as well
				{
				    int dp = u.LastIndexOf('.');
				    int sp = u.LastIndexOf('/');
				    string base_url = u.Substring(0, sp + 1);
				    string new_href = base_url + Guid.NewGuid().ToString() + u.Substring(dp);
				    store.Remove(u);
				    etags.Remove(u);
				    u = new_href;
				    rd["Location"] = new_href;
				}
			    // Etags are the counter value in quotes, and the counter advances on every write,
			    // so each stored version gets a distinct etag. When c_etag is 5, this gives
			    // "\"5\"" and the next write gets "\"6\"".
			    string etag = "\"" + c_etag + "\"";
			    c_etag++;
			    // Even when the response omits the ETag, the store keeps it, so a later GET or
			    // PROPFIND can still report it.
			    if(!no_etag_on_upload) rd["ETag"] = etag;
			    store[u] = data;
			    etags[u] = etag;
			    return rd;
			}
		    if(verb == "DELETE")
			{
			    // Uses the same If-Match rule as PUT. Deleting a URL that is not stored still
			    // answers 200.
			    if(d.ContainsKey("If-Match") && store.ContainsKey(u) && etags[u] != d["If-Match"]) return new Dictionary<string, string> {{ "Status", "412" }};
			    var rd = new Dictionary<string, string>();
			    rd.Add("Status", "200");
			    rd.Add("Body", "ok");
			    store.Remove(u);
			    etags.Remove(u);
			    return rd;
			}
		    if(verb == "REPORT")
			{
			    var rd = new Dictionary<string, string> {{ "Status", "207" }};
			    if(!d.ContainsKey("Content-Type") || d["Content-Type"] != "application/xml") MessageBox.Show("no suitable content-type given for REPORT", "pelbeFen Outlook DAV test");
			    var root = parse_xml(data);
			    // A 503 is returned for a body that does not parse.
			    if(root == null) return new Dictionary<string, string> {{ "Status", "503" }}; // causes an abort (availability error), which is what we want for a test case
			    var DAV = (XNamespace) "DAV:";
			    var CALDAV = (XNamespace) "urn:ietf:params:xml:ns:caldav";
			    var CARDDAV = (XNamespace) "urn:ietf:params:xml:ns:carddav";
			    // Address book report names select address-data, and any other report name selects
			    // calendar-data, when deciding whether item text is requested.
			    bool ab = root.Name.LocalName == "addressbook-multiget" || root.Name.LocalName == "addressbook-query";
			    bool include_etag = root.Element(DAV + "prop").Element(DAV + "getetag") != null;
			    bool include_item_data = (ab ? root.Element(DAV + "prop").Element(CARDDAV + "address-data") : root.Element(DAV + "prop").Element(CALDAV + "calendar-data")) != null;
			    // A REPORT that asks only for etags is not counted as an operation.
			    if(!include_item_data) op_cnt--;
			    var hrefs = root.Elements(DAV + "href");
			    var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + 
				"<D:multistatus xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">";
			    // Request hrefs are host-relative, so scheme and host are prepended to form the
			    // store key for each one.
			    var req_uri = new Uri(u);
			    string base_url = req_uri.Scheme + "://" + req_uri.Host;
			    bool have_hrefs = false;
			    foreach(var href in hrefs)
				{
				    have_hrefs = true;
				    // NOTE: The URL in href must be HOST-relative, but if we're still loading the first data, it won't be escaped, and could contain non-ASCII characters.
				    body += make_response(base_url + href.Value, href.Value, ab, include_etag, include_item_data);
				}
			    // With no href elements, every stored entry is reported, using its absolute path
			    // as the href.
			    if(!have_hrefs) foreach(var p in store) body += make_response(p.Key, new Uri(p.Key).AbsolutePath, ab, include_etag, include_item_data);
			    rd["Body"] = body + "</D:multistatus>";
			    return rd;
			}
		    if(verb == "PROPFIND")
			{
			    propfind_cnt++;
			    var rd = new Dictionary<string, string> {{ "Status", "207" }};
			    if(!d.ContainsKey("Content-Type") || d["Content-Type"] != "application/xml") MessageBox.Show("no suitable content-type given for PROPFIND", "pelbeFen Outlook DAV test");
			    var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + 
				"<D:multistatus xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">";
			    if(data.IndexOf("addressbook-home-set") != -1)
				{
				    rd["Body"] = body + "<D:response><D:propstat><D:prop><card:addressbook-home-set><D:href>" + u + "set/</D:href></card:addressbook-home-set></D:prop></D:propstat></D:response>" + "</D:multistatus>";
				    return rd;
				}
			    if(data.IndexOf("calendar-home-set") != -1)
				{
				    rd["Body"] = body + "<D:response><D:propstat><D:prop><cal:calendar-home-set><D:href>" + u + "set/</D:href></cal:calendar-home-set></D:prop></D:propstat></D:response>" + "</D:multistatus>";
				    return rd;
				}
			    // For a listing, the first response is the requested URL itself with an empty
			    // prop. Each stored entry follows with only its etag and no resourcetype, so
			    // do_sync_with_server treats them as items.
			    body += "<D:response><D:href>" + u + "</D:href><D:propstat><D:prop></D:prop></D:propstat></D:response>";
			    foreach(var p in store)
				{
				    body += "<D:response><D:href>" + p.Key + "</D:href>";
				    body += "<D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>";
				    body += "<D:getetag>" + etags[p.Key] + "</D:getetag>";
				    // no content for now
				    body += "</D:prop></D:propstat>";
				    body += "</D:response>";
				}
			    rd["Body"] = body + "</D:multistatus>";
			    return rd;
			}
		    if(verb == "GET")
			{
			    string status_code = "200";
			    string body = null;
			    store.TryGetValue(u, out body);
			    // A URL that is not stored, or one stored with empty text, yields 404.
			    if(String.IsNullOrEmpty(body)) return new Dictionary<string, string> {{ "Status", "404"}, { "Body", "Not found" }};
			    string etag = null;
			    etags.TryGetValue(u, out etag);
			    if(String.IsNullOrEmpty(etag)) MessageBox.Show("Etag not found for " + u, "pelbeFen Outlook DAV test");
			    return new Dictionary<string, string> {{ "Status", status_code}, { "Body", body }, { "ETag", etag}};
			}
		    // Any other verb shows a message and fails with 503.
		    MessageBox.Show("unhandled HTTP verb: " + verb, "pelbeFen Outlook DAV test");
		    return new Dictionary<string, string> {{ "Status", "503" }, { "Body", "error" }};
		}

	    /// <summary>
	    /// Inserts or overwrites an entry directly, without any request and without counting an
	    /// operation, and gives it the next etag.
	    /// </summary>
	    public void create_entry(string u, string data)
		{
		    store[u] = data;
		    string etag = "\"" + c_etag + "\"";
		    c_etag++;
		    etags[u] = etag;
		}

	    public void modify_entry(string u, string mod)
		{
		    // Precondition: u must already be stored, or the indexer throws. Each SUMMARY line
		    // gets mod appended, its preceding line break becomes CRLF and its parameters are
		    // kept. For example, "\nSUMMARY;LANGUAGE=en:Lunch" with mod "X" becomes
		    // "\r\nSUMMARY;LANGUAGE=en:LunchX". A new etag then marks the entry as changed.
		    store[u] = new Regex("(\r\n|\n|\r)SUMMARY\\s*(;[^:]+)?:([^\r\n]*)", RegexOptions.IgnoreCase).Replace(store[u], "\r\nSUMMARY$2:$3" + mod);
		    string etag = "\"" + c_etag + "\"";
		    c_etag++;
		    etags[u] = etag;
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
		    if(!store.ContainsKey(u)) return null;
		    return store[u];
		}

	    public string get_etag(string u)
		{
		    if(!etags.ContainsKey(u)) return null;
		    return etags[u];
		}

	    public int get_op_cnt()
		{
		    return op_cnt - propfind_cnt;
		}
	    public mock_http_server()
		{
		    // Etags start at 1.
		    c_etag = 1;
		}
	}

	public partial class test_exception : System.Exception
	{
	    public test_exception(string s)
		{
		    txt = s;
		}
	}

	private partial class dav_folder<item_type>
	{
	    /// <summary>
	    /// Rebuilds items_to_server from scratch on every call. Without a known collection
	    /// location, it only sets fast_update, which makes do_sync_with_server stop after uploads
	    /// instead of listing the server.
	    /// </summary>
	    public void do_check_local_folder()
		{
		    items_to_server.Clear();
		    if(!have_set_location)
			{
			    fast_update = true;
			    return;
			}
		    // The unescaped collection path with a trailing slash is the prefix that every item
		    // href must start with.
		    string set_path = add_slash(href_key.unescaped(new Uri(set_url).AbsolutePath));
		    var have_hrefs = new List<href_key>();
		    foreach(var o_item in folder.Items)
			{
			    item_type item; 
			    // Items that cannot be cast to item_type are skipped and never reach have_hrefs.
			    try {item = (item_type) o_item;} catch {continue;} // we may detect closed inspectors or deleted items here
			    string href = get_user_property(item, "href");
			    string etag = get_user_property(item, "etag");
			    // the check for starting with in unescaped space is a bit of a hack to deal with servers which
			    // need the CalDAV/CardDAV URL to be within a different scope than the HREF of an item (e.g. Apple iCloud).
			    // we will thus overwrite the old non-conforming HREF instead.
			    if(String.IsNullOrEmpty(href) || !href_key.unescaped(href).StartsWith(set_path))
				{
				    // The old key is dropped from local_items, and the item gets a new GUID name
				    // under the collection path, ".vcf" for contact folders and ".ics" otherwise.
				    // Clearing its etag makes it count as new and be queued for upload.
				    if(!String.IsNullOrEmpty(href)) local_items.Remove(new href_key(href));
				    href = add_slash(new Uri(set_url).AbsolutePath) + Guid.NewGuid().ToString() + (folder.DefaultItemType == Outlook.OlItemType.olContactItem ? ".vcf" : ".ics");
				    set_user_property(item, "href", href);
				    etag = null; // no need to remove+save, just set to null, save usually happens after call to this function
				    set_user_property(item, "etag", etag);
				    save_item(item);
				}
			    var key = new href_key(href);
			    // undo_hrefs holds keys queued for server deletion in an earlier pass. If such an
			    // item shows up locally again, its etag is dropped so it is re-uploaded as new.
			    bool undone = undo_hrefs.Exists((href_key x) => x.CompareTo(key) == 0);
			    if(undone) {etag = null; undo_hrefs.Remove(key);}
			    local_item_info li = null;
			    // An item seen for the first time records its current etag and modification time
			    // as its baseline, so it is not flagged as modified in this pass.
			    if(!local_items.TryGetValue(key, out li))
				{
				    li = new local_item_info(etag, last_modification_time(item));
				    local_items[key] = li;
				}
			    if(String.IsNullOrEmpty(etag))
				{
				    if(!server_to_local_only)
					{
					    log("add " + href);
					    folder_item_info fi = new folder_item_info();
					    fi.todo = 0;
					    fi.etag = null;
					    fi.item_data = get_item_data(item);
					    fi.last_modified = last_modification_time(item);
					    if(fi.item_data != null) items_to_server[key] = fi;
					}
				}
			    else
				{
				    // For a changed item in server_to_local_only mode, the stored etag and ctag
				    // are cleared so the next sync lists the server again and treats the server
				    // copy as newer. Otherwise the item is queued for upload carrying its known
				    // etag.
				    if(is_modified(last_modification_time(item), li.last_modified))
					{
					    log("chg " + href + " / " + date_to_string(last_modification_time(item)) + " / " + date_to_string(li.last_modified));
					    if(server_to_local_only)
						{
						    local_items[key].etag = null;
						    ctag = null;
						}
					    else
						{
						    folder_item_info fi = new folder_item_info();
						    fi.todo = 0;
						    fi.etag = etag;
						    fi.item_data = get_item_data(item);
						    fi.last_modified = last_modification_time(item);
						    if(fi.item_data != null) items_to_server[key] = fi;
						}
					}
				}
			    have_hrefs.Add(key);
			}
		    foreach(var pair in local_items)
			{
			    if(!have_hrefs.Exists((href_key x) => x.CompareTo(pair.Key) == 0))
				{
				    if(server_to_local_only)
					{
					    pair.Value.etag = null;
					    ctag = null;
					}
				    else
					{
					    log("del " + pair.Key.href);
					    folder_item_info fi = new folder_item_info();
					    fi.todo = 1;
					    fi.etag = pair.Value.etag;
					    fi.item_data = null;
					    items_to_server[pair.Key] = fi;
					    undo_hrefs.Add(pair.Key);
					}
				}
			}
		    ignore_add.Clear();
		}

	    private void download_conflicting_entry(string href)
		{
		    folder_item_info fi = download_entry(href);
		    if(fi == null) return;
		    fi.todo = todo_new_remote_entry_new_local;
		    items_from_server[new href_key(href)] = fi;
		}

	    /// <summary>
	    /// Downloads the whole entry only to read its etag, and returns null when the download
	    /// fails.
	    /// </summary>
	    private string get_etag_from_server(string href)
		{
		    folder_item_info fi = download_entry(href);
		    if(fi == null) return null;
		    return fi.etag;
		}

	    /// <summary>
	    /// Builds an item from the downloaded data and returns the default value if that fails,
	    /// leaving old in place. On success, it stamps the etag, moves the item into this folder
	    /// when it was created elsewhere, saves it and then deletes old.
	    /// </summary>
	    private item_type update_local_entry(item_type old, string href, folder_item_info fi)
		{
		    item_type item = make_dav_item(href, fi.item_data);
		    if(item == null) return default(item_type);
		    set_user_property(item, "etag", fi.etag);
		    if(get_item_folder_entry_id(item) != folder.EntryID)
			{
			    try
				{
				if(item is Outlook.AppointmentItem)
				    {
					// Outlook doesn't allow to move meetings, only non-meeting items
					var ai = item as Outlook.AppointmentItem;
					// Meeting status is saved and cleared before the move and then restored on the
					// moved item. Move returns a different object, so later steps use the returned
					// one.
					var ms = ai.MeetingStatus;
					ai.MeetingStatus = Outlook.OlMeetingStatus.olNonMeeting;
					item = ai.Move(folder);
					ai = item as Outlook.AppointmentItem;
					ai.MeetingStatus = ms;
				    }
				else if(item is Outlook.TaskItem) item = (item as Outlook.TaskItem).Move(folder);
				else if(item is Outlook.ContactItem) item = (item as Outlook.ContactItem).Move(folder);
				}
			    catch {log("Move exception for item: " + get_item_summary(item));}
			}
		    save_item(item);
		    // These checks only log when the href or etag did not survive the save.
		    if(get_user_property(item, "href") != href) log("!href property not set for item " + get_item_summary(item));
		    if(get_user_property(item, "etag") != fi.etag) log("!etag property not set for item " + get_item_summary(item));
		    // since we saved the item, just store the Last Modified property value | save one call into Exchange/Outlook
		    if(old != null) delete_item(old);
		    // The baseline uses the modification time after the save, so the save itself is not
		    // later seen as a local change.
		    local_items[new href_key(href)] = new local_item_info(fi.etag, last_modification_time(item));
		    return item;
		}

	    private void update_items_on_server()
		{
		    // Entries from paste_items_to_server are merged under the lock and override queued
		    // entries with the same key, then the paste list is cleared.
		    lock(paste_items_to_server_lock)
			{
			foreach(var p in paste_items_to_server)
			    items_to_server[p.Key] = p.Value;
			paste_items_to_server.Clear();
			}
		    if(items_to_server.Count == 0) return;
		    log("updating items on server: " + set_url);
		    foreach(var pair in items_to_server)
			{
			    string rehref = null;
			    string href = pair.Key.href;
			    int code;
			    folder_item_info fi = new folder_item_info();
			    switch(pair.Value.todo)
				{
				case 0: // upload modified entry
				    log("local update " + href);
				    string etag = null;
				    code = upload_entry(url_base + href, pair.Value, out etag, out rehref);
				    if(code == 412)
					{
					    log(" result: 412");
					    download_conflicting_entry(href);
					}
				    else if(code < 400)
					{
					    if(String.IsNullOrEmpty(etag)) etag = get_etag_from_server(String.IsNullOrEmpty(rehref) ? href : rehref);
					    if(!String.IsNullOrEmpty(etag))
						{
						if(!String.IsNullOrEmpty(rehref)) log("server renamed item: " + href + " to " + rehref);
						fi.todo = 0;
						fi.etag = etag;
						fi.last_modified = pair.Value.last_modified;
						fi.item_data = pair.Value.item_data;
						fi.new_href = rehref;
						items_from_server[pair.Key] = fi;
						log("local update success, etag from put: " + etag);
						}
				    }
				    break;
				case 1: // delete entry on server
				    log("deleting " + href);
				    code = delete_entry(url_base + href, pair.Value.etag);
				    if(code == 412)
					{
					    log(" result: 412");
					    download_conflicting_entry(href);
					}
				    else if(code < 400)
					{
					    fi.todo = 1;
					    items_from_server[pair.Key] = fi;
					    log("local delete success, etag: " + pair.Value.etag);
					}
				    break;
				}
			}
		}

	    /// <summary>
	    /// The order matters. Local changes are pushed first, and if that produced results, or
	    /// fast_update is set, the sync returns with fast_update set so those results can be
	    /// applied before any listing. Any exception is logged and ends the sync.
	    /// </summary>
	    private void do_sync_with_server()
		{
		try
		    {
		    get_set_location();
		    items_from_server.Clear();
		    update_items_on_server();
		    if(items_from_server.Count > 0 || fast_update)
			{
			    fast_update = true;
			    return;
			}
		    string new_ctag = get_ctag();
		    // A non-empty, unchanged ctag means the collection has not changed, so the listing is
		    // skipped.
		    if(!String.IsNullOrEmpty(new_ctag) && ctag == new_ctag)
			{
			    log("ctag not changed: " + new_ctag);
			    return;
			}
		    Dictionary<string, string> result;
		    string propfind = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:getcontenttype/><D:resourcetype/><D:getetag/></D:prop></D:propfind>";
		    result = http_request(set_url, "PROPFIND", propfind, new Dictionary<string, string>{{"Depth", "1"},{"Content-Type", "application/xml"}});
		
		    // Any status other than 207 is treated as no response.
		    string txt = result == null || result["Status"] != "207" ? null : result["Body"];
		    if(String.IsNullOrEmpty(txt))
			{
			    log("no response");
			    return;
			}
		    var root = parse_xml(txt);
		    if(root == null)
			{
			    log("xml parser error for: " + txt);
			    return;
			}
		    // The ctag is stored before the comparison, and do_check_local_folder clears it to
		    // force a new listing.
		    ctag = new_ctag; // this will be overwritten if something changes
		    XNamespace DAV = "DAV:";
		    // Found flags are reset, so any local key not matched below is queued for local
		    // deletion.
		    foreach(var pair in local_items) pair.Value.found = false;
		    var download_items = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
		    var responses = root.Elements(DAV + "response");
		    bool no_valid_items = true;
		    foreach(var resp in responses)
			{
			    var h = resp.Element(DAV + "href");
			    if(h == null || String.IsNullOrEmpty(h.Value)) continue;
			    var link = host_relative_url(h.Value);
			    if(add_slash(href_key.unescaped(set_url)).EndsWith(add_slash(href_key.unescaped(link)))) continue; // get rid of the collection itself
			    var et = find_propstat(resp, DAV + "prop", DAV + "getetag");
			    // An entry skipped for lacking an etag is never marked found, so a local copy of
			    // it is queued for deletion.
			    if(et == null || String.IsNullOrEmpty(et.Value)) continue; // no etag -> no use
			    var type = find_propstat(resp, DAV + "prop", DAV + "resourcetype");
			    bool collection = type != null && type.Element(DAV + "collection") != null;
			    if(collection) continue; // skip collections, we don't import sub-sub-folders anyway
			    no_valid_items = false;
			    var key = new href_key(link);
			    local_item_info li = null;
			    if(local_items.TryGetValue(key, out li))
				{
				    li.found = true; // prevent deletion (not on server) anyway
				    // A differing etag means the server copy is newer, so a download is queued
				    // with a null placeholder.
				    if(li.etag != et.Value)
					{
					    log("newer item on server: " + link);
					    download_items[key] = null;
					}
				}
			    else
				{
				    log("new item on server: " + link);
				    download_items[key] = null;
				}
			}
		    if(no_valid_items) log("no valid response items found in: " + txt);

		    foreach(var pair in local_items)
			if(!pair.Value.found)
			    {
				log("deleting " + pair.Key.href + " (no longer on server)");
				var fi = new folder_item_info();
				fi.todo = todo_delete_remote;
				fi.last_modified = local_items[pair.Key].last_modified;
				items_from_server[pair.Key] = fi;
			    }

		    // download_entries fills the placeholders, and entries still null after it, such as
		    // failed downloads, are dropped.
		    if(download_items.Count > 0) download_entries(ref download_items);
		    foreach(var pair in download_items)
			if(pair.Value != null)
			    {
				pair.Value.todo = todo_take_remote_entry;
				items_from_server[pair.Key] = pair.Value;
			    }
		    log("sync_with_server finished");
		    }
		catch(System.Exception e)
		    {
		    log("sync_with_server exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
		    }
		}
	}
    }
}
