/*
 * Serves WebDAV-style requests from two dictionaries, one mapping each resource URL to its body
 * and one to its quoted ETag, so sync code can run against it without a network.
 * handle_http_request wraps do_handle_http_request, which dispatches on the verb: PUT and DELETE
 * check If-Match and If-None-Match, REPORT and PROPFIND build multistatus XML from the store, and
 * GET returns a body with its ETag. ETags come from one counter shared with create_entry and
 * modify_entry, so each write yields a new value, and get_op_cnt reports requests served apart
 * from PROPFIND and etag-only REPORT.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;
using System.Windows.Forms;

namespace outlook_dav
{
	public partial class ThisAddIn
	{
		public partial class mock_http_server
		{
			/// <summary>
			/// Every call is counted first; the REPORT branch takes the count back for etag-only
			/// lookups and PROPFIND is counted separately, so get_op_cnt excludes both.
			/// Content-type problems only raise a message box and never change the response.
			/// </summary>
			public Dictionary<string, string> do_handle_http_request(string u, string verb, string data, Dictionary<string, string> d)
			{
				op_cnt++;

				if (verb == "PUT")
				{
					// Any If-None-Match value, not only "*", is refused with 412 when the URL
					// already exists.
					if (d.ContainsKey("If-None-Match") && store.ContainsKey(u))
						return new Dictionary<string, string>() {{ "Status", "412" }};
					// If-Match is ignored for a URL that is not stored, so such a PUT creates the
					// resource.
					if (d.ContainsKey("If-Match") && store.ContainsKey(u) && etags[u] != d["If-Match"])
						return new Dictionary<string, string>() {{ "Status", "412" }};
					if (!d.ContainsKey("Content-Type"))
						MessageBox.Show("no content-type given for upload", "pelbeFen Outlook DAV test");
					else if (d["Content-Type"].IndexOf("text/calendar; charset=utf-8") == -1 && d["Content-Type"].IndexOf("text/vcard") == -1)
					{
						MessageBox.Show("unrecognized content-type for upload", "pelbeFen Outlook DAV test");
					}
					Dictionary<string, string> h = new Dictionary<string, string>() {{ "Status", "200" }, { "Body", "ok" }, { "Server", "MockServer" }};
					if (rename_uploads)
					{
						int i = u.LastIndexOf('.'), j = u.LastIndexOf('/');
						string new_u = u.Substring(0, j + 1), ext = u.Substring(i);
						new_u += Guid.NewGuid().ToString() + ext;
						store.Remove(u);
						etags.Remove(u);
						u = new_u;
						h["Location"] = new_u;
					}
					// With c_etag at 5 the tag is the quoted string "5" and the counter moves to
					// 6; the tag is stored even when no_etag_on_upload keeps it out of the
					// response, so a later GET still returns it.
					string etag = "\"" + c_etag.ToString() + "\"";
					++c_etag;
					if (!no_etag_on_upload)
						h["ETag"] = etag;
					store[u] = data;
					etags[u] = etag;
					return h;
				}
				else if (verb == "DELETE")
				{
					// A DELETE of a URL that is not stored still answers 200.
					if (d.ContainsKey("If-Match") && store.ContainsKey(u) && etags[u] != d["If-Match"])
						return new Dictionary<string, string>() {{ "Status", "412" }};
					Dictionary<string, string> h = new Dictionary<string, string>();
					h.Add("Status", "200");
					h.Add("Body", "ok");
					store.Remove(u);
					etags.Remove(u);
					return h;
				}
				else if (verb == "REPORT")
				{
					Dictionary<string, string> h = new Dictionary<string, string>() {{ "Status", "207" }};
					if (!d.ContainsKey("Content-Type") || d["Content-Type"] != "application/xml; charset=utf-8")
						MessageBox.Show("no suitable content-type given for REPORT", "pelbeFen Outlook DAV test");
					XElement xdata = parse_xml(data);
					if (xdata == null)
						return new Dictionary<string, string>() {{ "Status", "503" }};
					XNamespace dav_ns = "DAV:", caldav_ns = "urn:ietf:params:xml:ns:caldav", carddav_ns = "urn:ietf:params:xml:ns:carddav";
					// Address-book reports ask for CardDAV address-data, all others for CalDAV
					// calendar-data; the request must contain a DAV prop element.
					bool is_multiget_or_query = xdata.Name.LocalName == "addressbook-multiget" || xdata.Name.LocalName == "addressbook-query";
					bool want_etag = xdata.Element(dav_ns + "prop").Element(dav_ns + "getetag") != null;
					bool want_data = (is_multiget_or_query ? xdata.Element(dav_ns + "prop").Element(carddav_ns + "address-data") : xdata.Element(dav_ns + "prop").Element(caldav_ns + "calendar-data")) != null;
					if (!want_data)
						--op_cnt; // don't count etag-only lookups
					// Only href elements directly under the report root are read.
					var hrefs = xdata.Elements(dav_ns + "href");
					string s = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:multistatus xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">";
					Uri uri = new Uri(u);
					// Requested hrefs are paths, so each is prefixed with the scheme and host of
					// the request URL.
					string u_host_part = uri.Scheme + "://" + uri.Host;
					bool req_u_found = false;
					foreach (var the_href in hrefs)
					{
						req_u_found = true;
						s += make_response(u_host_part + the_href.Value, the_href.Value, is_multiget_or_query, want_etag, want_data);
					}
					// A report without hrefs answers for every stored entry.
					if (!req_u_found)
					{
						foreach (var item in store)
						{
							s += make_response(item.Key, new Uri(item.Key).AbsolutePath, is_multiget_or_query, want_etag, want_data);
						}
					}
					h["Body"] = s + "</D:multistatus>";
					return h;
				}
				else if (verb == "PROPFIND")
				{
					// Counted so get_op_cnt can subtract discovery and listing requests.
					++propfind_cnt;
					Dictionary<string, string> h = new Dictionary<string, string>() {{ "Status", "207" }};
					if (!d.ContainsKey("Content-Type") || d["Content-Type"] != "application/xml; charset=utf-8")
						MessageBox.Show("no suitable content-type given for PROPFIND", "pelbeFen Outlook DAV test");
					string s = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:multistatus xmlns:D=\"DAV:\" xmlns:cal=\"urn:ietf:params:xml:ns:caldav\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">";
					// A home-set lookup answers with the request URL plus "set/", so the client's
					// next listing goes to that child URL.
					if (data.IndexOf("addressbook-home-set") != -1)
					{
						h["Body"] = s + "<D:response><D:propstat><D:prop><card:addressbook-home-set><D:href>" + u + "set/</D:href></card:addressbook-home-set></D:prop></D:propstat></D:response></D:multistatus>";
						return h;
					}
					else if (data.IndexOf("calendar-home-set") != -1)
						{
						h["Body"] = s + "<D:response><D:propstat><D:prop><cal:calendar-home-set><D:href>" + u + "set/</D:href></cal:calendar-home-set></D:prop></D:propstat></D:response></D:multistatus>";
						return h;
					}
					// The collection itself is listed first with empty properties, then each
					// stored URL with its ETag.
					s += "<D:response><D:href>" + u + "</D:href><D:propstat><D:prop></D:prop></D:propstat></D:response>";
					foreach (var item in store)
					{
						s += "<D:response><D:href>" + item.Key + "</D:href>";
						s += "<D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>";
						s += "<D:getetag>" + etags[item.Key] + "</D:getetag>";
						s += "</D:prop></D:propstat></D:response>";
					}
					h["Body"] = s + "</D:multistatus>";
					return h;
				}
				else if (verb == "GET")
				{
					string status = "200";
					string body = null;
					store.TryGetValue(u, out body);
					// A stored empty body is answered like a missing one.
					if (string.IsNullOrEmpty(body))
					{
						return new Dictionary<string, string>() {{ "Status", "404" }, { "Body", "Not found" }};
					}
					string etag = null;
					etags.TryGetValue(u, out etag);
					if (string.IsNullOrEmpty(etag))
					{
						MessageBox.Show("Etag not found for " + u, "pelbeFen Outlook DAV test");
					}
					return new Dictionary<string, string>() {{ "Status", status }, { "Body", body }, { "ETag", etag }};
				}
				MessageBox.Show("unhandled HTTP verb: " + verb, "pelbeFen Outlook DAV test");
				return new Dictionary<string, string>() {{ "Status", "503" }, { "Body", "error" }};
			}
			public Dictionary<string, string> handle_http_request(string u, string verb, string data, Dictionary<string, string> d)
			{
				Dictionary<string, string> h = do_handle_http_request(u, verb, data, d);
				// Replaces the Server value set in the PUT branch, so every response carries the
				// same value.
				h["Server"] = "MockServer v1.0";
				return h;
			}

			/// <summary>
			/// Seeds an entry directly, taking an ETag from the same counter as PUT without
			/// touching the operation counters.
			/// </summary>
			public void create_entry(string u, string data)
			{
				store[u] = data;
				etags[u] = "\"" + c_etag.ToString() + "\"";
				++c_etag;
			}
			public void modify_entry(string u, string mod)
			{
				// The regex needs a line break before SUMMARY, keeps any parameters ($2) and the
				// value ($3), appends mod and writes the break as CRLF; e.g.
				// "\nSUMMARY;LANGUAGE=en:Call" with mod " 2" gives "\r\nSUMMARY;LANGUAGE=en:Call
				// 2". The URL must already be stored.
				store[u] = new System.Text.RegularExpressions.Regex("(\r\n|\n|\r)SUMMARY\\s*(;[^:]+)?:([^\r\n]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Replace(store[u], "\r\nSUMMARY$2:$3" + mod);
				// A fresh ETag lets a client that compares tags notice the change.
				etags[u] = "\"" + c_etag.ToString() + "\"";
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
				if (!store.ContainsKey(u))
					return null;
				return store[u];
			}
			public string get_etag(string u)
			{
				if (!etags.ContainsKey(u))
					return null;
				return etags[u];
			}
			public int get_op_cnt()
			{
				// Etag-only REPORTs were already taken back from op_cnt, so only PROPFIND calls
				// remain to subtract.
				return op_cnt - propfind_cnt;
			}

			Dictionary<string, string> store;
			Dictionary<string, string> etags;
			/// <summary>
			/// Next ETag number, starting at 1.
			/// </summary>
			int c_etag;
			int op_cnt;
			int propfind_cnt;
			/// <summary>
			/// When set, PUT responses carry no ETag header, so the client has to fetch the tag
			/// itself.
			/// </summary>
			public bool no_etag_on_upload;
			/// <summary>
			/// When set, PUT stores the body under a new GUID name and returns that URL in
			/// Location.
			/// </summary>
			public bool rename_uploads;

			public mock_http_server()
			{
				c_etag = 1;
			}
		}
		public partial class test_exception : Exception
		{
			public string txt;

			public test_exception(string s)
			{
				txt = s;
			}
		}
	}
}
