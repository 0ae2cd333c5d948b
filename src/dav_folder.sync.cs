/*
 * Syncs a DAV folder between the server and the local Outlook store, and keeps a saved map from
 * local entry IDs to server data. check_local_folder starts a run: it loads config, runs the local
 * pass on the caller's thread, then queues the server exchange on the thread pool.
 * sync_with_server posts sync_to_local back through the stored synchronization context, where
 * do_sync_to_local applies the queued items_from_server actions and saves relations. The relations
 * dictionary is shared across threads under relations_lock and is written to a _rel.txt file only
 * when relations_dirty is set. Discovery methods resolve set_url from PROPFIND replies, and the
 * item-data and upload methods turn Outlook items into iCalendar or vCard text for PUT requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using Microsoft.Office.Interop.Outlook;
using MOIP = Microsoft.Office.Interop.Outlook;
using MOT = Microsoft.Office.Tools;
using System.Web.Script.Serialization;
using System.Threading;
using System.Xml.Linq;
using Google.Apis.Auth.OAuth2;        // install-package Google.Apis.Auth
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace outlook_dav
{
	public partial class ThisAddIn
	{
		private partial class dav_folder<item_type> 
		{
			/// <summary>
			/// Applies each server result queued in items_from_server to the local store, keyed by
			/// href. An entry counts as known when it already maps to a local entry ID. The object
			/// argument is not used.
			/// </summary>
			private void do_sync_to_local(object o)
			{
				progress_form progress = null;
				try {
					DateTime time = DateTime.Now;
					string sid = folder.StoreID;
					NameSpace session = addin.Application.GetNamespace("MAPI");
					// No progress form is made for an empty queue; the loop then has no
					// iterations, so set_value at the end of the loop is only reached when
					// progress exists.
					progress = items_from_server.Count > 0 ? progress_form.create(items_from_server.Count, "Importing " + items_from_server.Count + " items from server") : null;
					int tcount = 1;
					foreach (var pair in items_from_server) {
						string href = pair.Key.href;
						string entry_id = pair.Value.entry_id;
						bool known = !String.IsNullOrEmpty(entry_id);
						// Passing false means an unmapped entry gets no relation created; a fresh
						// empty record is used instead.
						rel_entry_data red = known ? get_item_entry_data(entry_id, false) : new rel_entry_data(null, null, null);
						logger.Info("sync_to_local: " + href + " / " + pair.Value.todo + " / " + known);
						item_type item;
						switch (pair.Value.todo) {
						case todo_new_remote_entry_new_local:
							// A new remote entry with no local mapping is skipped and only sets
							// fast_update to 1. With a mapping, the server copy overwrites the
							// local item and the inspector is opened to show the conflict, unless
							// the folder syncs server to local only.
							if (!known) {
								fast_update = 1;
								continue;
							} else {
								item = known ? get_item_from_entry_id(session, entry_id) : default(item_type);
								item = update_local_entry(item, href, pair.Value);
								logger.Warn("conflict for " + href + "\n   " + get_item_summary(item));
								if (item != null && !server_to_local_only) {
									invoke_inspector(item);
								}
							}
							break;
						case todo_take_remote_entry:
							if (known) {
								item = known ? get_item_from_entry_id(session, entry_id) : default(item_type);
								// Compared before update_local_entry changes the item. If the
								// item's modification time differs from the stored last_modified,
								// it was edited locally since the last sync, so overwriting it is
								// reported as a conflict.
								bool remote_changed = last_modification_time(item) != red.last_modified;
								item = update_local_entry(item, href, pair.Value);

								if (remote_changed && !server_to_local_only) {
									logger.Warn("remote conflict for " + href + "\n   " + get_item_summary(item));
									if (item != null) {
										invoke_inspector(item);
									}
								}
							} else {
								// There is no local item yet, so update_local_entry gets a default
								// item and its result is not kept.
								update_local_entry(default(item_type), href, pair.Value);
							}
							break;
						case todo_delete_remote:
							// Deletion needs both a local mapping and a stored etag, so an entry
							// never confirmed by the server is not removed locally.
							if (known && !String.IsNullOrEmpty(red.etag)) {
								logger.Info("remote -> local delete: " + href);
								item = known ? get_item_from_entry_id(session, entry_id) : default(item_type);
								if (item != null) {
									delete_item(item);
								}
							}
							break;
						default:
							break;
						}
						progress.set_value(tcount++);
					}
					if (progress != null) {
						progress.Dispose();
					}
					// Clearing the queue and saving happen only on the success path; after an
					// exception the queue stays as it is and relations are not saved in this call.
					items_from_server.Clear();
					save_relations();
				} catch (Exception e) {
					logger.Error("sync_to_local exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
					if (progress != null) {
						progress.Dispose();
					}
				}
				logger.Info("sync_to_local finished");
				return;
			}

			/// <summary>
			/// Replaces the whole relations dictionary with the contents of the folder's _rel.txt
			/// file. Returns false when the file is missing, unreadable, empty or not valid JSON,
			/// and relations is left unchanged in those cases.
			/// </summary>
			private bool load_relations()
			{
				string rel_file = Ribbon2.get_config_filename(folder, "_rel.txt");
				if (!File.Exists(rel_file)) {
					return false;
				}
				lock (relations_lock) {
					string json = null;
					try {
						StreamReader sr = new StreamReader(rel_file);
						json = sr.ReadToEnd();
						sr.Close();
					} catch {}
					if (String.IsNullOrEmpty(json)) {
						return false;
					}
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					try {
						relations = serializer.Deserialize<Dictionary<string, rel_entry_data>>(json);
						return true;
					} catch (Exception e) {
						logger.Error("load_relations exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
						return false;
					}
				}
			}

			/// <summary>
			/// Writes relations as JSON to the same file load_relations reads. Does nothing in test
			/// mode or when nothing has changed since the last save; the dirty flag is reset only
			/// after the write completes.
			/// </summary>
			private void save_relations()
			{
				if (test_mode) {
					return;
				}
				lock (relations_lock) {
					if (!relations_dirty) {
						return;
					}
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					string json = serializer.Serialize(relations);
					StreamWriter sw = new StreamWriter(Ribbon2.get_config_filename(folder, "_rel.txt"));
					sw.Write(json);
					sw.Close();
					relations_dirty = false;
				}
			}

			/// <summary>
			/// Returns the relation record for an entry ID. With create true, a missing ID gets a
			/// new empty record that is stored and marks relations dirty. With create false, a
			/// missing ID yields an empty record that is not stored, so changes to it are not kept.
			/// </summary>
			public rel_entry_data get_item_entry_data(string entry_id, bool create = true)
			{
				rel_entry_data item = null;
				lock (relations_lock) {
					// The single & still runs TryGetValue when create is false, so item is filled
					// for entries that already exist.
					if (!relations.TryGetValue(entry_id, out item) & create) {
						item = new rel_entry_data(null, null, null);
						relations[entry_id] = item;
						relations_dirty = true;
					}
				}
				return item != null ? item : new rel_entry_data(null, null, null);
			}

			/// <summary>
			/// Searches linearly, comparing hrefs through href_key rather than by plain string
			/// equality. Returns null when no relation matches, because the default pair has a null
			/// key.
			/// </summary>
			public string get_item_entry_id_by_href(string href)
			{
				lock (relations_lock) {
					var item = relations.FirstOrDefault(x => (new href_key(x.Value.href)).CompareTo(new href_key(href)) == 0);
					return item.Key;
				}
			}

			private string set_url_base(string url)
			{
				Uri uri = new Uri(url);
				if (uri.Scheme == "http" && uri.Port == 80 ||
					uri.Scheme == "https" && uri.Port == 443) {
					return uri.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host, UriFormat.UriEscaped);
				}
				return uri.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);
			}

			/// <summary>
			/// Inserts an ORGANIZER line just before an END:VEVENT line that is directly followed
			/// by END:VCALENDAR, after stripping CN= and a case-insensitive mailto: prefix from the
			/// inputs. When found is true, any existing ORGANIZER is removed first and the match is
			/// repeated, because the removal shifts the index. If the pattern is absent, s is left
			/// unchanged.
			/// </summary>
			private void add_organizer(ref string s, string cn, string mailto, bool found)
			{
				if (cn.StartsWith("CN=")) {
					cn = cn.Substring(3);
				}
				if (mailto.StartsWith("mailto:", true, null)) {
					mailto = mailto.Substring(7);
				}

				Regex reg = new Regex("(\r\n|\r|\n)END:VEVENT(\r\n|\r|\n)END:VCALENDAR");
				Match match = reg.Match(s);
				if (match.Success) {
					if (found) {
						ThisAddIn.remove_element("ORGANIZER", ref s);
						match = reg.Match(s);
					}
					s = s.Insert(match.Index, "\r\nORGANIZER;CN=" + cn + ":MAILTO:" + mailto);
				}
			}
			/// <summary>
			/// Here the ORGANIZER element value is read as the common name, and its parameters are
			/// expected to begin with MAILTO:. An organizer whose address fails is_valid_email is
			/// rewritten from the current session user, falling back to fixed placeholders. A
			/// missing organizer is added only when url_base contains the host name tested below.
			/// </summary>
			private void check_organizer(ref string s)
			{
				string value;
				string parameters;
				
				string cn = null;
				string mailto = null;

				if (ThisAddIn.find_element(s, "ORGANIZER", out value, out parameters)) {
					cn = value.Trim();
					parameters = parameters.Trim();
					if (parameters.StartsWith("MAILTO:", true, null)) {
						mailto = parameters.Substring(7).Trim();
					}

					// mailto stays null when the parameters lack a MAILTO: prefix, and
					// is_valid_email decides that case as well.
					if (!ThisAddIn.is_valid_email(mailto)) {
						if (String.IsNullOrEmpty(cn)) {
							cn = addin.Application.Session.CurrentUser.Name;
							if (String.IsNullOrEmpty(cn)) {
								cn = "Unknown";
							}
						}
						mailto = addin.Application.Session.CurrentUser.Address;
						if (String.IsNullOrEmpty(mailto) || !ThisAddIn.is_valid_email(mailto)) {
							mailto = "unknown@organizer.example";
						}
						add_organizer(ref s, cn, mailto, true);
					}
				} else if (url_base.IndexOf("fastmail.fm") != -1) {
					cn = addin.Application.Session.CurrentUser.Name;
					if (String.IsNullOrEmpty(cn)) {
						cn = "Unknown";
					}
					mailto = addin.Application.Session.CurrentUser.Address;
					if (String.IsNullOrEmpty(mailto) || !ThisAddIn.is_valid_email(mailto)) {
						mailto = "unknown@organizer.example";
					}
					add_organizer(ref s, cn, mailto, false);
				}
			}
			/// <summary>
			/// Turns an Outlook item into text for upload. Appointments and contacts go through a
			/// temporary file written by SaveAs, and tasks through export_task_item. dump is set
			/// when the subject, or a contact's first name, equals the marker string, and
			/// get_item_data then logs the result. Any exception is logged and gives null, and s
			/// also stays null for items of any other type.
			/// </summary>
			private string do_get_item_data(item_type i, out bool dump)
			{
				dump = false;
				try {
					string s = null;
					string tmpfile = null;
					
					if (i is AppointmentItem) {
						var ai = i as AppointmentItem;
						if (ai.Subject == "$$pelbefen_dump$$") {
							dump = true;
						}
						tmpfile = ThisAddIn.get_tmp_file_name() + ".ics";
						ai.SaveAs(tmpfile, OlSaveAsType.olICal);
						StreamReader sr = new StreamReader(tmpfile);
						s = sr.ReadToEnd();
						sr.Close();
						// These calendar-name properties are stripped from the saved file here,
						// and process_downloaded_item strips the same two from server data.
						ThisAddIn.remove_element("X-WR-RELCALID", ref s);
						ThisAddIn.remove_element("X-WR-CALNAME", ref s);
						if (!is_google) {
							check_organizer(ref s);
						}
						ThisAddIn.check_timezone(ref s);
						// The second timezone pass runs when no timezone is present after the
						// first pass, and always when the host-relative path of set_url starts
						// with /begenda/.
						if (!ThisAddIn.has_timezone(s) || ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/")) {
							ThisAddIn.check_timezone2(ref s);
						}
						if (ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/")) {
							// For that path prefix the UID is set from the stored href;
							// get_item_entry_data, with its default create of true, adds a
							// relation record if the entry ID has none.
							ThisAddIn.check_uid(ref s, get_item_entry_data(ai.EntryID).href);
						}
						ThisAddIn.remove_element("METHOD", ref s);
					} else if (i is TaskItem) {
						var ti = i as TaskItem;
						if (ti.Subject == "$$pelbefen_dump$$") {
							dump = true;
						}
						s = addin.export_task_item(ti, is_google);
						if (is_google) {
							ThisAddIn.todo_to_event(ref s);
						}
						ThisAddIn.check_timezone(ref s);
						if (!ThisAddIn.has_timezone(s) || ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/")) {
							ThisAddIn.check_timezone2(ref s);
						}
						if (ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/")) {
							ThisAddIn.check_uid(ref s, get_item_entry_data(ti.EntryID).href);
						}
						ThisAddIn.remove_element("METHOD", ref s);
					} else if (i is ContactItem) {
						ContactItem ci = i as ContactItem;
						if (ci.FirstName == "$$pelbefen_dump$$") {
							dump = true;
						}
						tmpfile = ThisAddIn.get_tmp_file_name() + ".vcf";
						ci.SaveAs(tmpfile, OlSaveAsType.olVCard);
						StreamReader sr = new StreamReader(tmpfile);
						s = sr.ReadToEnd();
						// Line continuations are handled before the UID lookup so that
						// find_element sees complete lines.
						ThisAddIn.check_line_continuations(ref s);
						sr.Close();
						string uid;
						string parms;
						// A vCard without a UID gets the stored href as its UID, except in Google
						// folders.
						if (!is_google && !ThisAddIn.find_element(s, "UID", out uid, out parms)) {
							string href = get_item_entry_data(ci.EntryID).href;
							ThisAddIn.add_item_element(ref s, "VCARD", "UID", href);
						}
						ThisAddIn.check_vcard(ref s);
					}
					if (tmpfile != null) {
						File.Delete(tmpfile);
					}
					return s;
				} catch (Exception e) {
					logger.Error("get_item_data exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
					return null;
				}
			}
			private string get_item_data(item_type i)
			{
				bool dump;
				string s = do_get_item_data(i, out dump);
				if (dump) {
					logger.Info("Dump_get:\n" + s);
				}
				return s;
			}

			private void eval_set_loc(string set_loc, string org_url)
			{
				if (set_loc.StartsWith("http")) {
					set_url = set_loc;
				} else {
					Uri uri = null;
					string turi = set_url_base(org_url);
					if (Uri.TryCreate(set_loc, UriKind.Relative, out uri)) {
						set_url = turi + set_loc;
					} else if (Uri.TryCreate(url_base + set_loc, UriKind.Absolute, out uri)) {
						set_url = turi + set_loc;
					}
				}
				logger.Info("set location is: " + set_url);
				url_base = set_url_base(set_url);
			}
			/// <summary>
			/// Returns the first n1 element, or its n2 child when n2 is given, found in any DAV
			/// propstat child of x, or null when none has it. If a propstat has no n1, Element(n1)
			/// is null and the chained call throws; the empty catch then moves on to the next
			/// propstat.
			/// </summary>
			public XElement find_propstat(XElement x, XName n1, XName n2)
			{
				XNamespace dav = "DAV:";
				IEnumerable<XElement> propstats = x.Elements(dav + "propstat");
				XElement elem = null;
				foreach (XElement propstat in propstats) {
					try {
						elem = n2 != null ? propstat.Element(n1).Element(n2) : propstat.Element(n1);
					} catch {
						;
					}
					if (elem != null) {
						break;		// foreach propstat
					}
				}
				return elem;
			}
			/// <summary>
			/// Lists the children of set_url with a Depth 1 PROPFIND and moves set_url to the first
			/// child that is a collection of the matching calendar or addressbook type. Collections
			/// carrying the davical webdav-binding element are skipped. When nothing matches, or
			/// the reply is empty or cannot be parsed, set_url is left as it is.
			/// </summary>
			private void check_for_sub_calendar()
			{
				string propfind = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
					"<D:propfind xmlns:D=\"DAV:\">" +
					"<D:prop>" +
					"<D:getcontenttype/>" +
					"<D:resourcetype/>" +
					"<D:getetag/>" +
					"</D:prop>" +
				   "</D:propfind>";
				
				// A copy is passed by ref, so a URL changed by http_request ends up in ref_loc,
				// which then serves as the base for resolving a relative href.
				var ref_loc = set_url;
				Dictionary<string, string> rheaders = http_request(ref ref_loc, "PROPFIND", propfind, new Dictionary<string, string>() {
					{ "Depth", "1" },
					{ "Content-Type", "application/xml; charset=utf-8" },
				});
				string body = rheaders == null ? null : rheaders["Body"];
				if (String.IsNullOrEmpty(body)) {
					logger.Warn("get_set_location2: no response2");
				} else {
					XElement x = parse_xml(body);
					if (x == null) {
						logger.Error("get_set_location2: xml parser error2 for: " + body);
					} else {
						XNamespace dav = "DAV:";
						XNamespace cdav = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
						XNamespace davical = "http://xmlns.davical.org/davical";
						IEnumerable<XElement> responses = x.Elements(dav + "response");
						foreach (XElement response in responses) {
							XElement elem = find_propstat(response, dav + "prop", dav + "resourcetype");
							if (elem != null && elem.Element(dav + "collection") != null) {
								string col = is_card ? "addressbook" : "calendar";
								if (elem.Element(cdav + col) != null && elem.Element(davical + "webdav-binding") == null) {
									XElement href = response.Element(dav + "href");
									if (href != null && !String.IsNullOrEmpty(href.Value)) {
										eval_set_loc(href.Value, ref_loc);
										break;
									}
								}
							}
						}
					}
				}
			}
			/// <summary>
			/// Google addressbooks are found from the fixed well-known CardDAV URL instead of a
			/// home-set query, and the first response href becomes the set location.
			/// have_set_location is set even when the request fails, so this discovery is not
			/// retried.
			/// </summary>
			private void get_google_addressbook_location()
			{
				logger.Info("get_google_addressbook_location");
				var url = "https://www.googleapis.com/.well-known/carddav";
				Dictionary<string, string> rheaders = http_request(ref url, "PROPFIND", null, new Dictionary<string, string>() {
					{ "Depth", "0" },
				});
				string server = null;
				if (rheaders != null && rheaders.TryGetValue("Server", out server)) {
					this.server = server;
				}
				logger.Info("Server: " + server);
				string body = rheaders == null ? null : rheaders["Body"];
				if (!String.IsNullOrEmpty(body)) {
					XElement x = parse_xml(body);
					if (x != null) {
						XNamespace dav = "DAV:";
						XNamespace cdav = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
						IEnumerable<XElement> responses = x.Elements(dav + "response");
						foreach (XElement response in responses) {
							XElement href = response.Element(dav + "href");
							if (href != null && !String.IsNullOrEmpty(href.Value)) {
								eval_set_loc(href.Value, url);
								break;
							}
						}
					} else {
						logger.Error("get_google_addressbook_location: xml parser error for: " + body);
					}
					if (url != set_url) {
						logger.Info("   new location: " + url);
					}
				} else {
					logger.Warn("get_google_addressbook_location: no response");
				}
				have_set_location = true;
				return;
			}
			/// <summary>
			/// Runs discovery at most once after a successful reply: a home-set PROPFIND at Depth
			/// 0, then check_for_sub_calendar to move into a calendar or addressbook collection.
			/// With no reply, have_set_location stays false so the next sync retries, and
			/// fast_update is reset to 0.
			/// </summary>
			private void get_set_location()
			{
				if (have_set_location) {
					return;
				}
				if (is_google && is_card) {
					get_google_addressbook_location();
					return;
				}
				string propfind = is_card ? "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
					"<D:propfind xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">" +
					"<D:prop>" +
					"<card:addressbook-home-set/>" +
					"</D:prop>" +
				   "</D:propfind>" : 
				   "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
					"<D:propfind xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\">" +
					"<D:prop>" +
					"<cal:calendar-home-set/>" +
					"</D:prop>" +
				   "</D:propfind>";
				logger.Info("get_set_location for " + set_url);
				var org_url = set_url;
				// set_url is passed by ref and may be changed by the request itself; org_url keeps
				// the address from before the request, for logging and as the base for a relative
				// home-set href.
				Dictionary<string, string> rheaders = http_request(ref set_url, "PROPFIND", propfind, new Dictionary<string, string>() {
					{ "Depth", "0" },
					{ "Content-Type", "application/xml; charset=utf-8" },
				});
				string server = null;
				if (rheaders != null && rheaders.TryGetValue("Server", out server)) {
					this.server = server;
				}
				logger.Info("Server: " + server);
				if (set_url != org_url) {
					logger.Info("   new location: " + set_url);
				}
				string body = rheaders == null ? null : rheaders["Body"];
				if (!String.IsNullOrEmpty(body)) {
					XElement x = parse_xml(body);
					if (x != null) {
						XNamespace dav = "DAV:";
						XNamespace cdav = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
						IEnumerable<XElement> responses = x.Elements(dav + "response");
						foreach (XElement response in responses) {
							XElement propstat = response.Element(dav + "propstat");
							if (propstat != null) {
								XElement prop = propstat.Element(dav + "prop");
								if (prop != null) {
									XElement loc = prop.Element(cdav + (is_card ? "addressbook-home-set" : "calendar-home-set"));
									if (loc != null) {
										XElement href = loc.Element(dav + "href");
										if (href != null && !String.IsNullOrEmpty(href.Value)) {
											eval_set_loc(href.Value, org_url);
											break;
										}
									}
								}
							}
						}
					} else {
						logger.Error("get_set_location: xml parser error for: " + body);
					}
					have_set_location = true;
					check_for_sub_calendar();
				} else {
					logger.Warn("get_set_location: no response");
					fast_update = 0;
				}
				return;
			}

			/// <summary>
			/// Starts one sync run. Returns false when a run is already active or the config cannot
			/// be loaded, and true otherwise. That includes the case where sync_ival is 0 outside
			/// test mode, which ends without syncing.
			/// </summary>
			public bool check_local_folder(bool is_manual)
			{
				logger.Info("sync " + folder.Name + " (" + (is_manual ? "manual" : "auto") + ")");
				// A manual request during a running sync is not queued; it only sets fast_update
				// to 4000.
				if (thread_running) {
					if (is_manual) {
						fast_update = 4000;
					}
					return false;
				}
			
				if (!get_config()) {
					return false;
				}
				if (!test_mode && sync_ival == 0) {
					return true;
				}
				// The flag and the shared counter are set here and cleared in sync_to_local, which
				// runs only after sync_with_server has finished.
				thread_running = true;
				System.Threading.Interlocked.Increment(ref ThisAddIn.syncs_running);
				Globals.ThisAddIn.invalidate_button();

				fast_update = 0;
				logger.Info("sync: url: " + set_url + ", user: " + user);
				
				// An exception in the local pass is logged, and the server exchange still runs
				// afterwards.
				try {
					do_check_local_folder();
				} catch (Exception e) {
					logger.Error("check_local_folder exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
				}
				// In test mode the whole run is synchronous on the caller's thread; otherwise the
				// server exchange goes to the thread pool.
				if (test_mode) {
					sync_with_server();
				} else {
				ThreadPool.QueueUserWorkItem(unused =>
					{
						sync_with_server();
					});
				}
				return true;
			}
			/// <summary>
			/// Outside test mode this runs on a pool thread, and the local apply step is posted to
			/// ThisAddIn.current_context so that Outlook items are handled on that context rather
			/// than on the pool thread.
			/// </summary>
			private void sync_with_server()
			{
				do_sync_with_server();
				if (test_mode) {
					sync_to_local(this);		// dummy object
				} else if (ThisAddIn.current_context != null) {
					ThisAddIn.current_context.Post(sync_to_local, this);
				} else {
					logger.Error("! no context");
				}
				return;
			}

			/// <summary>
			/// Ends a run: after the local apply step it clears thread_running and http_error,
			/// decrements the shared counter, refreshes the button and restarts the timer for the
			/// next run.
			/// </summary>
			private void sync_to_local(object o)
			{
				do_sync_to_local(o);
				thread_running = false;
				http_error = false;

				System.Threading.Interlocked.Decrement(ref ThisAddIn.syncs_running);
				addin.invalidate_button();
				start_timer();
			}

			/// <summary>
			/// PUTs fi.item_data to url with a Content-Type based on the folder's item type and,
			/// when an etag is known, an If-Match header. Returns 412 on a failed precondition, 200
			/// for any status below 400 with the ETag header in etag, and otherwise the server
			/// status; exceptions give 503. new_name receives a Location or Content-Location value
			/// reduced to a host-relative URL.
			/// </summary>
			private int upload_entry(string url, folder_item_info fi, out string etag, out string new_name)
			{
				etag = null;
				new_name = null;

				try {
					var rq_headers = new Dictionary<string, string>();
					if (folder.DefaultItemType == OlItemType.olAppointmentItem) {
						rq_headers["Content-Type"] = "text/calendar; charset=utf-8";
					} else if (folder.DefaultItemType == OlItemType.olTaskItem) {
						rq_headers["Content-Type"] = "text/calendar; charset=utf-8";
					} else if (folder.DefaultItemType == OlItemType.olContactItem) {
						rq_headers["Content-Type"] = "text/vcard; charset=utf-8";
					}
				
					logger.Info("upload: " + url + " / " + fi.etag);
					if (!String.IsNullOrEmpty(fi.etag)) {
						rq_headers["If-Match"] = fi.etag;
					}

					Dictionary<string, string> rsp_headers = null;
					// For Google, for the /begenda/ prefix and for servers whose Server header
					// contains Twisted, an existing entry is deleted first and then sent by PUT
					// without If-Match. A delete status of 400 or more is returned as the upload
					// status, and no PUT is sent.
					bool use_delete = is_google;
					if (ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/")) {
						use_delete = true;
					}
					if (server.IndexOf("Twisted") != -1) {
						use_delete = true;
					}

					if (use_delete && !String.IsNullOrEmpty(fi.etag)){
						int status = delete_entry(url, fi.etag);
						if (status < 400) {
							rq_headers.Remove("If-Match");
							rsp_headers = http_request(url, "PUT", fi.item_data, rq_headers);
						} else {
							rsp_headers = new Dictionary<string,string>() { { "Status", status.ToString() } };
						}
					} else {
						rsp_headers = http_request(url, "PUT", fi.item_data, rq_headers);
					}
					int upload_status;
					try {
						// A missing or non-numeric status is treated as 503.
						upload_status = System.Convert.ToInt32(rsp_headers["Status"]);
					} catch {
						logger.Error("conversion error for status [" + rsp_headers["Status"] + "]");
						upload_status = 503;
					}
					
					if (rsp_headers.ContainsKey("Location")) {
						new_name = rsp_headers["Location"];
						if (new_name.StartsWith(url_base) && new_name.Substring(url_base.Length).StartsWith(url_base)) {
							new_name = new_name.Remove(0, url_base.Length);
						}
						logger.Info("Location: " + new_name);
					} else if (rsp_headers.ContainsKey("Content-Location")) {
						new_name = rsp_headers["Content-Location"];
						if (new_name.StartsWith(url_base) && new_name.Substring(url_base.Length).StartsWith(url_base)) {
							new_name = new_name.Remove(0, url_base.Length);
						}
						logger.Info("Content-Location: " + new_name);
					}

					if (!String.IsNullOrEmpty(new_name)) {
						new_name = ThisAddIn.host_relative_url(new_name);
					}

					if (upload_status == 412) {		// precond failed
						return 412;
					} else if (upload_status < 400) {
						rsp_headers.TryGetValue("ETag", out etag);
						return 200;
					} else {
						string body = null;
						rsp_headers.TryGetValue("Body", out body);
						logger.Error("upload item data error " + upload_status + ":" + 
							(body != null ? body + ":\n" : "") + "\n" + fi.item_data);
						return upload_status;
					}
				} catch (Exception e) {
					logger.Error("upload_entry exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace +
						"\n   item:\n" + fi.item_data);
					return 503;
				}
			}
			/// <summary>
			/// Checks that downloaded text has the component the folder expects, and strips
			/// calendar-name properties when the folder is not a card folder. Appointment folders
			/// need a VEVENT, and task folders need a VTODO or, for Google, a VEVENT. Contact
			/// folders need text that starts with BEGIN:VCARD after optional whitespace.
			/// </summary>
			private bool process_downloaded_item(ref string b)
			{
				if (!is_card) {
					ThisAddIn.remove_element("X-WR-RELCALID", ref b);
					ThisAddIn.remove_element("X-WR-CALNAME", ref b);
				}
				int start = 0;
				int end = 0;
			
				if (folder.DefaultItemType == OlItemType.olAppointmentItem) {
					if (!ThisAddIn.find_component(b, "VEVENT", 0, ref start, ref end)) {
						return false;
					}
				} else if (folder.DefaultItemType == OlItemType.olTaskItem) {
					if (!ThisAddIn.find_component(b, "VTODO", 0, ref start, ref end)) {
						if (!is_google) {
							return false;
						}
						if (!ThisAddIn.find_component(b, "VEVENT", 0, ref start, ref end)) {
							return false;
						}
					}
				} else if (folder.DefaultItemType == OlItemType.olContactItem) {
					Regex reg = new Regex(@"^\s*BEGIN:VCARD\s*(\r\n|\r|\n)");
					Match match = reg.Match(b);
					if (!match.Success) {
						return false;
					}
				}
				return true;
			}
		}	// class dav_folder
	}	// class ThisAddIn
}	// namespace outlook_dav
