/*
 * Keeps an Outlook folder in step with a DAV collection of calendar or contact resources.
 * do_check_local_folder scans the folder against the relations map (entry id to href, ETag and
 * modification time) and queues uploads and deletions in items_to_server; do_sync_with_server
 * pushes that queue and, unless conflicts were downloaded, lists the collection with PROPFIND and
 * fills items_from_server with entries tagged for local creation, update, reconciliation or
 * deletion. The scan has to run first, because it loads or builds the relations map and the sync
 * stops while none exists. relations is shared under relations_lock, and relations_dirty marks it
 * as needing to be saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Net.Http;
using System.Web;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Web;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav
{
	public partial class ThisAddIn
	{
		private partial class dav_folder<item_type>
		{
			log4net.ILog logger;
			public Outlook.Folder folder;
			ThisAddIn addin;
			public string set_url;
			string url_base;
			string org_set_url;
			string user;
			string pwd;
			string server = "";
			/// <summary>
			/// Collection tag of the last listing that parsed; clearing it forces a full listing on
			/// the next sync.
			/// </summary>
			string ctag;
			string test_config;
			public bool is_google;
			bool is_card { get { return folder.DefaultItemType == Outlook.OlItemType.olContactItem; } }
			bool test_mode;
			bool http_error;
			bool have_set_location;
			bool have_relations;
			bool thread_running;
			/// <summary>
			/// When set, local edits and deletions are never uploaded; their ETags are cleared
			/// instead so the server copy is fetched again.
			/// </summary>
			bool server_to_local_only;
			bool use_report;
			int sync_ival;
			/// <summary>
			/// Set to 1 when another sync is wanted right away.
			/// </summary>
			int fast_update;
			public mock_http_server mock_serv;
			HttpClient http_client;
			/// <summary>
			/// Keyed by Outlook entry id; read and written under relations_lock.
			/// </summary>
			Dictionary<string, rel_entry_data> relations = new Dictionary<string, rel_entry_data>();
			object relations_lock = new object();
			bool relations_dirty;
			/// <summary>
			/// Both queues are keyed by href_key compared with its own EqualityComparer; this one
			/// holds server changes to apply to the folder.
			/// </summary>
			Dictionary<href_key, folder_item_info> items_from_server = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
			Dictionary<href_key, folder_item_info> items_to_server = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
			System.Windows.Forms.Timer timer;

			/// <summary>
			/// A config string puts the folder in test mode: it is read instead of the config file
			/// and requests go to a mock server. Otherwise the timer is armed so the folder syncs
			/// soon after it is registered and then every sync_ival minutes.
			/// </summary>
			public dav_folder(Outlook.Folder folder, log4net.ILog logger, ThisAddIn addin, System.Threading.SynchronizationContext context, string config = null)
			{
				this.folder = folder;
				this.logger = logger;
				this.addin = addin;
				if (config != null)
				{
					test_mode = true;
					test_config = config;
					mock_serv = new mock_http_server();
				}
				// fast_update is set to 1000 only when get_config succeeds outside test mode.
				if (get_config() && !test_mode)
					fast_update = 1000;
				if (!test_mode)
				{
					timer = new System.Windows.Forms.Timer();
					timer.Tick += timer_elapsed;
					start_timer();
				}
			}

			/// <summary>
			/// Builds the relations map from the folder contents when none could be loaded; objects
			/// that cannot be cast to item_type are skipped.
			/// </summary>
			private void create_relations()
			{
				if (folder.Items.Count > 0)
				{
					bool found_cfdav_item = false;
					logger.Info("creating entry id <-> href relations");
					progress_form pform = progress_form.create(folder.Items.Count, "Converting folder items - will only run once");
					int cnt = 1;
					foreach (object o in folder.Items)
					{
						item_type i;
						try
						{
							i = (item_type)o;
						}
						catch
						{
							continue;
						}
						string s_href = get_user_property(i, "href");
						string s_etag = get_user_property(i, "etag");
						// Items still carrying href or etag user properties are stripped of them
						// and saved, but the values read beforehand still go into the new
						// relation; the message is shown once per run.
						if (!string.IsNullOrEmpty(s_href) || !string.IsNullOrEmpty(s_etag)) // found pelbeFen Outlook DAV item from prior version
						{
							if (!found_cfdav_item)
							{
								found_cfdav_item = true;
								System.Windows.Forms.MessageBox.Show("Found items of pelbeFen Outlook DAV prior to version 1.60\n\nTo avoid duplication of calendar or contact entries, please\nuse pelbeFen Outlook DAV with an empty calendar / contact folder", "pelbeFen Outlook DAV");
							}
							delete_user_properties(i);
							save_item(i);
						}
						{
							string entry_id = get_entry_id(i);
							lock (relations_lock)
							{
								relations[entry_id] = new rel_entry_data(s_href, s_etag, last_modification_time(i));
								relations_dirty = true;
							}
						}
						pform.set_value(cnt++);
					}
					pform.Dispose();
				}
				// Saved even when the folder is empty, so a map exists afterwards.
				save_relations();
			}
			/// <summary>
			/// Starts from an empty queue each time. Without a set location nothing is scanned, and
			/// fast_update = 1 asks for an immediate sync, which looks the location up.
			/// </summary>
			public void do_check_local_folder()
			{
				items_to_server.Clear();
				if (!have_set_location)
				{
					fast_update = 1; // we need to sync right away
					return;
				}
				// The map is loaded once, or built from the folder if loading fails.
				if (!have_relations)
				{
					if (!load_relations())
						create_relations();
					have_relations = true;
				}
				// Compared unescaped and with a trailing slash, so a set URL spelled "/dav/cal" or
				// "/dav/cal/" both contain "/dav/cal/x.ics".
				string set_path = new Uri(set_url).AbsolutePath;
				set_path = add_slash(href_key.unescaped(set_path));
				HashSet<string> local_entries = new HashSet<string>();
				progress_form pform = folder.Items.Count > 0 ? progress_form.create(folder.Items.Count, "Checking local changes for " + folder.Items.Count + " items") : null;
				int cnt = 1;
				foreach (object o in folder.Items)
				{
					item_type i;
					try
					{
						i = (item_type)o;
					}
					catch
					{
						continue;
					}

					string entry_id = get_entry_id(i);
					rel_entry_data rel = get_item_entry_data(entry_id);
					if (string.IsNullOrEmpty(rel.href) || !href_key.unescaped(rel.href).StartsWith(set_path))
					{
						Guid new_guid = Guid.NewGuid();
						string new_path = add_slash(new Uri(set_url).AbsolutePath);
						rel.href = new_path + new_guid.ToString() + (folder.DefaultItemType == Outlook.OlItemType.olContactItem ? ".vcf" : ".ics");
						rel.etag = null; // new item -> do PUT even if local_to_server_only
						rel.last_modified = last_modification_time(i);
					}
					href_key key = new href_key(rel.href);
					if (string.IsNullOrEmpty(rel.etag)) // new item
					{
						if (!server_to_local_only)
						{
							logger.Info("add " + rel.href + " / " + entry_id);
							folder_item_info nfo = new folder_item_info();
							nfo.todo = 0;
							nfo.etag = null;
							nfo.item_data = get_item_data(i);
							nfo.last_modified = last_modification_time(i);
							nfo.entry_id = entry_id;
							if (nfo.item_data != null)
								items_to_server[key] = nfo;
						}
					}
					else if (last_modification_time(i) != rel.last_modified) // item to update on server
					{
						// A modification time that differs from the recorded one marks a local
						// edit.
						logger.Info("chg " + rel.href + " / " + last_modification_time(i) + " / " + rel.last_modified + " / " + entry_id);
						if (server_to_local_only)
						{
							// Clearing both tags makes the next server sync list the collection
							// and find an ETag mismatch, so the server version replaces the edit.
							rel.etag = null; // request update from server
							ctag = null;
						}
						else
						{
							// The upload carries the recorded ETag, and the new time is recorded
							// at once so the same edit is not queued again by the next scan.
							folder_item_info nfo = new folder_item_info();
							nfo.item_data = get_item_data(i);
							if (nfo.item_data != null)
							{
								nfo.todo = 0;
								nfo.etag = rel.etag;
								nfo.last_modified = last_modification_time(i);
								nfo.entry_id = entry_id;
								items_to_server[key] = nfo;
								rel.last_modified = last_modification_time(i);
								lock (relations_lock)
									relations_dirty = true;
							}
						}
					}
					local_entries.Add(entry_id);
					pform.set_value(cnt++);
				}
				if (pform != null)
					pform.Dispose();
				// Relations whose entry id was not seen in the scan belong to items deleted
				// locally.
				lock (relations_lock)
				{
					List<string> entries_to_remove = new List<string>();
					foreach (var item in relations)
					{
						if (!local_entries.Contains(item.Key))
						{
							if (server_to_local_only)
							{
								item.Value.etag = null; // request update from server
								ctag = null;
								relations_dirty = true;
							}
							else
							{
								logger.Info("del " + item.Value.href);
								folder_item_info nfo = new folder_item_info();
								nfo.todo = 1;
								nfo.etag = item.Value.etag;
								nfo.item_data = null;
								nfo.entry_id = null;
								items_to_server[new href_key(item.Value.href)] = nfo;
								relations_dirty = true;
								entries_to_remove.Add(item.Key);
							}
						}
					}
					foreach (var item in entries_to_remove)
						relations.Remove(item);
				}
			}
			/// <summary>
			/// A failed download queues nothing; otherwise the server copy is queued for
			/// reconciliation with the local item named by entry_id, which is null for a
			/// conflicting deletion.
			/// </summary>
			private void download_conflicting_entry(string href, string entry_id)
			{
				folder_item_info fi = download_entry(href, entry_id);
				if (fi == null)
					return;
				fi.todo = todo_new_remote_entry_new_local; // reconcile_local
				items_from_server[new href_key(href)] = fi;
			}
			/// <summary>
			/// Builds a fresh item from the downloaded data and moves it here if it was created in
			/// another folder; a failed move is logged and the item is saved where it is. The
			/// relation then takes the given href and ETag and the saved item's modification time,
			/// so the next scan sees no local change, and the old item is deleted only after the
			/// new one is saved. Returns default when the data yields no item.
			/// </summary>
			private item_type update_local_entry(item_type old, string href, folder_item_info fi)
			{
				item_type new_i = make_dav_item(fi.item_data);
				if (new_i == null)
					return default(item_type);
				if (get_item_folder_entry_id(new_i) != folder.EntryID) // new item in folder?
				{
					try
					{
						if (new_i is Outlook.AppointmentItem) //when moving calendar items out of meetings, MeetingStatus == olMeeting must temporarily be set to olNonMeeting, so item.Move() works
						{
							var ai = new_i as Outlook.AppointmentItem;
							var ms = ai.MeetingStatus;
							ai.MeetingStatus = Outlook.OlMeetingStatus.olNonMeeting;
							new_i = ai.Move(folder);
							ai = new_i as Outlook.AppointmentItem;
							ai.MeetingStatus = ms;
						}
						else if (new_i is Outlook.TaskItem)
							new_i = (new_i as Outlook.TaskItem).Move(folder);
						else if (new_i is Outlook.ContactItem)
							new_i = (new_i as Outlook.ContactItem).Move(folder);
					}
					catch
					{
						logger.Error("Move exception for item: " + get_item_summary(new_i));
					}
				}
				save_item(new_i);
				rel_entry_data rel = get_item_entry_data(get_entry_id(new_i));
				rel.href = href;
				rel.etag = fi.etag;
				rel.last_modified = last_modification_time(new_i);
				lock (relations_lock)
					relations_dirty = true;
				if (old != null)
					delete_item(old);
				return new_i;
			}
			/// <summary>
			/// A 412 on either operation adds an entry to items_from_server, which
			/// do_sync_with_server takes as the signal to sync again before listing.
			/// </summary>
			private void update_items_on_server()
			{
				if (items_to_server.Count == 0)
					return;
				logger.Info("updating items on server: " + set_url);
				foreach (var item in items_to_server)
				{
					int http_result;
					string new_href = null;
					string href = item.Key.href;
					switch (item.Value.todo)
					{
						case 0: // upload new item
							{
								logger.Info("local update " + href);
								string et = null;
								http_result = upload_entry(url_base + href, item.Value, out et, out new_href);
								if (http_result == 412) // PreconditionFailed: ETag don't match. item changed on server since last sync.
								{
									logger.Warn("result: 412");
									download_conflicting_entry(href, item.Value.entry_id);
								}
								else if (http_result < 400) // success
								{
									// Any status below 400 counts as success; other failures leave
									// the relation as it was.
									string use_href;
									if (!string.IsNullOrEmpty(new_href))
									{
										logger.Info("server renamed item: " + href + " to " + new_href);
										use_href = new_href;
									}
									else
										use_href = href;
									if (string.IsNullOrEmpty(et))
									{ // no etag received. get via GET:
										logger.Warn("getting ETag");
										folder_item_info fi = download_entry(use_href);
										if (fi != null)
											et = fi.etag;
									}
									// The relation is updated only when an ETag is known, because
									// a relation without one is treated as a new item by the next
									// scan.
									if (!string.IsNullOrEmpty(et))
									{
										rel_entry_data rel = get_item_entry_data(item.Value.entry_id, false);
										rel.href = use_href;
										rel.etag = et;
										rel.last_modified = item.Value.last_modified;
										lock (relations_lock)
											relations_dirty = true;
										logger.Info("local update success, etag: " + et);
									}
								}
								break;
							}
						case 1: // remove item from server
							logger.Info("deleting " + href);
							// Results of the delete other than 412 are not examined.
							http_result = delete_entry(url_base + href, item.Value.etag);
							if (http_result == 412)
							{
								logger.Warn(" result: 412");
								download_conflicting_entry(href, item.Value.entry_id);
							}
							break;
					}
				}
			}
			/// <summary>
			/// Any exception aborts the whole pass and is only logged.
			/// </summary>
			private void do_sync_with_server()
			{
				try
				{
					get_set_location();
					// Relations exist only after the first local scan, so nothing is synced before
					// it.
					if (!have_relations)
						return;
					items_from_server.Clear();
					update_items_on_server();
					if (items_from_server.Count > 0)
					{
						fast_update = 1; // we need a second sync to check for server-side changes.
						return;
					}
					string ctag = get_ctag();
					// An empty ctag never counts as unchanged, so a server without one is listed
					// every time.
					if (!string.IsNullOrEmpty(ctag) && this.ctag == ctag)
					{
						logger.Info("ctag not changed: " + ctag);
						return;
					}
					Dictionary<string, string> http_result;
					string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:getcontenttype/><D:resourcetype/><D:getetag/></D:prop></D:propfind>";
					http_result = http_request(set_url, "PROPFIND", xml, new Dictionary<string, string>() {{ "Depth", "1" }, { "Content-Type", "application/xml; charset=utf-8" }});
					// Anything but a 207 with a body ends the sync.
					string res = http_result == null || http_result["Status"] != "207" ? null : http_result["Body"];
					if (string.IsNullOrEmpty(res))
					{
						logger.Warn("no response");
						return;
					}
					XElement x = parse_xml(res);
					if (x == null)
					{
						logger.Warn("xml parser error for: " + res);
						return;
					}
					// The new ctag is kept only after the listing parsed, so a failed listing is
					// retried at the next sync.
					this.ctag = ctag;
					XNamespace dav_ns = "DAV:";
					HashSet<string> entries_found = new HashSet<string>();
					Dictionary<href_key, folder_item_info> new_entries = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
					var resps = x.Elements(dav_ns + "response");
					bool no_valid_items = true;
					foreach (var resp in resps)
					{
						XElement href_el = resp.Element(dav_ns + "href");
						if (href_el == null || string.IsNullOrEmpty(href_el.Value))
							continue;
						string path = host_relative_url(href_el.Value);
						if (add_slash(href_key.unescaped(set_url)).EndsWith(add_slash(href_key.unescaped(path))))
							continue; // don't process folder itself
						XElement et = find_propstat(resp, dav_ns + "prop", dav_ns + "getetag");
						if (et == null || string.IsNullOrEmpty(et.Value))
							continue; // folder or invalid
						XElement typ = find_propstat(resp, dav_ns + "prop", dav_ns + "resourcetype");
						if (typ != null && typ.Element(dav_ns + "collection") != null)
							continue; // folder or mounted thingy
						no_valid_items = false;
						{
							href_key key = new href_key(path);
							// An href without a relation is new on the server; its null value asks
							// download_entries to fetch it.
							string entry_id = get_item_entry_id_by_href(path);
							if (string.IsNullOrEmpty(entry_id))
							{
								logger.Info("new item on server: " + path);
								new_entries[key] = null;
								continue;
							}
							// Known hrefs are recorded whatever their ETag, so only relations
							// missing from the listing count as removed on the server.
							entries_found.Add(entry_id);
							if (get_item_entry_data(entry_id, false).etag != et.Value) // update item on client
							{
								logger.Info("newer item on server: " + path);
								folder_item_info fi = new folder_item_info();
								fi.entry_id = entry_id;
								new_entries[key] = fi;
							}
						}
					}
					if (no_valid_items)
						logger.Info("no valid response items found in: " + res);
					lock (relations_lock)
					{
						foreach (var item in relations)
						{
							// A listing with no valid items marks every related entry for local
							// deletion.
							if (!entries_found.Contains(item.Key))
							{
								logger.Info("deleting " + item.Value.href + " (no longer on server)");
								folder_item_info fi = new folder_item_info();
								fi.todo = todo_delete_remote;
								fi.last_modified = item.Value.last_modified;
								fi.entry_id = item.Key;
								items_from_server[new href_key(item.Value.href)] = fi;
							}
						}
					}
					if (new_entries.Count > 0)
						download_entries(ref new_entries);
					foreach (var item in new_entries)
					{
						if (item.Value != null)
						{
							item.Value.todo = todo_take_remote_entry; // create_or_update_local
							items_from_server[item.Key] = item.Value;
						}
					}
					logger.Info("sync_with_server finished");
				}
				catch (Exception ex)
				{
					logger.Error("sync_with_server exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
				}
			}
			/// <summary>
			/// Any failure, including an item that does not cast to item_type, is logged and gives
			/// default(item_type).
			/// </summary>
			private item_type get_item_from_entry_id(Outlook.NameSpace ns, string entry_id, string folder_id = null)
			{
				try
				{
					return (item_type)ns.GetItemFromID(entry_id);
				}
				catch (Exception ex)
				{
					logger.Error("get_item_from_entry_id exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
					return default(item_type);
				}
			}
		}
	}
}
