/*
 * Fetches and deletes CalDAV/CardDAV items over HTTP for one Outlook folder, reads the collection
 * ctag, loads the folder's JSON settings and drives its polling timer. Item bodies arrive with
 * their ETags, either from one multiget REPORT or from one GET per href, and are written into a
 * dictionary keyed by href_key. Each request in this code goes through http_request, which builds
 * the shared http_client on first use, follows up to 50 redirects and hands each attempt to the
 * mock server, do_http_request_old or do_http_request. Results are string dictionaries of response
 * headers plus "Status" and "Body", with "503" and an empty body for transport failures.
 * get_config supplies the user, pwd, set_url, url_base and is_google that the request paths read,
 * and the http_error flag set by those paths steers start_timer.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using log4net;
using log4net.Config;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;

namespace outlook_dav
{
    public sealed partial class ThisAddIn
    {
        private partial class dav_folder<item_type>
        {
            /// <summary>
            /// Requests every href in items with one multiget REPORT against set_url and writes
            /// each returned item back into items with its ETag and data. An href keeps its earlier
            /// value when the server omits it, answers it without a 200 status, ETag or data, or
            /// process_downloaded_item rejects it. A non-207 reply or an unparsable body returns
            /// before any change. Exceptions are logged with the response body and not rethrown;
            /// entries written before the exception stay written.
            /// </summary>
            private void download_entries_via_report(ref Dictionary<href_key, folder_item_info> items)
            {
                // Declared outside the try so the catch block can log whatever body was received.
                string doc = "";

                try
                {
                    string href_list = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                    string end;
                    // is_card picks CardDAV address-data or CalDAV calendar-data; the opening
                    // element chosen here must match the closing tag kept in end.
                    if (is_card)
                    {
                        href_list += "<card:addressbook-multiget xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"><D:prop><D:getetag/><card:address-data/></D:prop>";
                        end = "</card:addressbook-multiget>";
                    }
                    else
                    {
                        href_list += "<C:calendar-multiget xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:prop><D:getetag/><C:calendar-data/></D:prop>";
                        end = "</C:calendar-multiget>";
                    }
                    // Only the keys are read here; the values are consulted later to carry
                    // entry_id over.
                    foreach (KeyValuePair<href_key, folder_item_info> kvp in items)
                    {
                        string href = kvp.Key.href;

                        // Each href goes into the request as XML text. & has to be replaced first,
                        // or the & in &quot; and &lt; would be escaped a second time. Example:
                        // "a&b<c" becomes "a&amp;b&lt;c".
                        href_list += "<D:href>" + href.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;") + "</D:href>";
                    }
                    href_list += end;

                    Dictionary<string, string> request_headers = new Dictionary<string, string>();
                    request_headers["Depth"] = "1";
                    request_headers["Content-Type"] = "text/xml";
                    Dictionary<string, string> att = http_request(set_url, "REPORT", href_list, request_headers);
                    // Only 207 Multi-Status is accepted; any other status, or a null result,
                    // leaves items untouched.
                    if (att == null || att["Status"] != "207")
                    {
                        return;
                    }
                    doc = att["Body"];
                    XElement xml_root = parse_xml(doc);
                    if (xml_root == null)
                    {
                        return;
                    }
                    XNamespace xmlns_dav = "DAV:";
                    XNamespace xmlns_caldav = "urn:ietf:params:xml:ns:caldav";
                    XNamespace xmlns_carddav = "urn:ietf:params:xml:ns:carddav";
                    // Must name the same element that the request asked for, or every response
                    // would be skipped as having no data.
                    XName data_xn = is_card ? xmlns_carddav + "address-data" : xmlns_caldav + "calendar-data";

                    // Only direct response children of the root are examined, one per returned
                    // item.
                    foreach (XElement response in xml_root.Elements(xmlns_dav + "response"))
                    {
                        XElement href_node = response.Element(xmlns_dav + "href");
                        if (href_node == null || string.IsNullOrEmpty(href_node.Value))
                        {
                            logger.Warn("   no href");
                            continue;
                        }
                        // item href
                        href_key href = new href_key(href_node.Value);

                        // The status returned by find_propstat must start with "HTTP/1.1 200".
                        // Anything else, such as a 404 for an item that no longer exists, skips
                        // the response and logs the whole body.
                        XElement status_node = find_propstat(response, xmlns_dav + "status", null);
                        if (status_node == null || !status_node.Value.StartsWith("HTTP/1.1 200"))
                        {
                            string val = status_node == null ? "" : status_node.Value;
                            logger.Warn("   status != 200 (" + val + ")" + "\nresponse:\n" + doc);
                            continue;
                        }
                        XElement etag_node = find_propstat(response, xmlns_dav + "prop", xmlns_dav + "getetag");
                        if (etag_node == null || string.IsNullOrEmpty(etag_node.Value))
                        {
                            logger.Warn("   no etag");
                            continue;
                        }
                        XElement data_node = find_propstat(response, xmlns_dav + "prop", data_xn);
                        if (data_node == null || string.IsNullOrEmpty(data_node.Value))
                        {
                            logger.Warn("   no data");
                            continue;
                        }
                        string item_data = data_node.Value;
                        // process_downloaded_item can rewrite item_data through ref; a false
                        // return leaves the earlier entry for this href unchanged.
                        if (process_downloaded_item(ref item_data))
                        {
                            folder_item_info item_info = new folder_item_info();
                            item_info.etag = etag_node.Value;
                            item_info.item_data = item_data;
                            item_info.todo = -1;
                            folder_item_info pitem_info = null;
                            // Keeps the entry_id that was stored under this href. A null value, as
                            // download_entry inserts, leaves entry_id null.
                            if (items.TryGetValue(href, out pitem_info) && pitem_info != null)
                            {
                                item_info.entry_id = pitem_info.entry_id;
                            }
                            items[href] = item_info;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("download_entries_via_report exception: " + ex.Message + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                    logger.Error("   response body:\n" + doc);
                }
            }

            /// <summary>
            /// Fills items either through the REPORT path when use_report is set or with one GET
            /// per href under url_base. The GET path collects results in a fresh dictionary and
            /// assigns it to items only after the loop. Hrefs that fail (status 300 or above, no
            /// ETag, an empty body, or rejected by process_downloaded_item) are therefore missing
            /// from the result, and an exception leaves items as the caller passed it.
            /// </summary>
            private void download_entries(ref Dictionary<href_key, folder_item_info> items)
            {
                if (use_report)
                {
                    download_entries_via_report(ref items);
                    return;
                }

                // Counts the hrefs tried so far, so the empty-body switch below applies to the
                // first one only.
                int num_items = 0;

                try
                {
                    Dictionary<href_key, folder_item_info> new_items = new Dictionary<href_key, folder_item_info>();

                    foreach (KeyValuePair<href_key, folder_item_info> kvp in items)
                    {
                        ++num_items;

                        // Hrefs are server paths, so each is appended to url_base to form the
                        // request URL.
                        Dictionary<string, string> att = http_request(url_base + kvp.Key.href, "GET", null, new Dictionary<string, string>());

                        string Status = null;
                        att.TryGetValue("Status", out Status);
                        // A missing status or any numeric status of 300 or above skips the href.
                        // For example "404" is dropped and "200" or "204" continues; 301 and 302
                        // have already been followed inside http_request.
                        if (String.IsNullOrEmpty(Status) || Convert.ToInt32(Status) >= 300)
                        {
                            continue;
                        }
                        string ETag = null;
                        att.TryGetValue("ETag", out ETag);
                        if (String.IsNullOrEmpty(ETag))
                        {
                            continue;
                        }
                        string Body = null;
                        // An empty body on the very first GET sets use_report, which stays set for
                        // later calls, and restarts the whole batch through REPORT. Later empty
                        // bodies only skip their href.
                        if ((att.TryGetValue("Body", out Body)) && (num_items == 1) && String.IsNullOrEmpty(Body))
                        {
                            use_report = true;
                            download_entries_via_report(ref items);
                            return;
                        }

                        if (String.IsNullOrEmpty(Body))
                        {
                            continue;
                        }
                        if (!process_downloaded_item(ref Body))
                        {
                            continue;
                        }

                        folder_item_info item_info = new folder_item_info();
                        item_info.etag = ETag;
                        // The GET path trims the body, while the REPORT path stores data as the
                        // server sent it.
                        item_info.item_data = Body.Trim();
                        item_info.todo = -1;
                        // kvp.Value can be null, as download_entry inserts, in which case entry_id
                        // stays null.
                        item_info.entry_id = kvp.Value != null ? kvp.Value.entry_id : null;
                        new_items[kvp.Key] = item_info;
                    }

                    // Because items is passed by ref, this replaces the caller's dictionary with
                    // the one built here.
                    items = new_items;
                }
                catch (Exception ex)
                {
                    logger.Error("download_entries exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                }
            }

            /// <summary>
            /// Downloads one href by running download_entries on a one-entry dictionary built with
            /// href_key's comparer. Returns the downloaded info, or null when the item did not come
            /// back. The entry_id argument always overwrites whatever the download carried, so a
            /// call without it returns info whose entry_id is null.
            /// </summary>
            public folder_item_info download_entry(string href, string entry_id = null)
            {
                Dictionary<href_key, folder_item_info> items = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
                href_key ikey = new href_key(href);
                // A null value marks the href as wanted with no earlier info; both download paths
                // accept null values.
                items[ikey] = null;
                download_entries(ref items);
                folder_item_info info = null;
                if (!items.TryGetValue(ikey, out info) || info == null)
                {
                    return null;
                }
               
                info.entry_id = entry_id;
                return info;
            }

            /// <summary>
            /// Sends DELETE to the full url and returns the numeric status. A non-empty etag goes
            /// out as If-Match, so the server deletes only when the stored item still has that
            /// ETag; a null or empty etag makes the delete unconditional. A transport failure shows
            /// up as 503 from http_request.
            /// </summary>
            public int delete_entry(string url, string etag)
            {
                Dictionary<string, string> request_headers = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(etag))
                {
                    request_headers["If-Match"] = etag;
                }
                Dictionary<string, string> att = http_request(url, "DELETE", null, request_headers);
                return Convert.ToInt32(att["Status"]);
            }

            /// <summary>
            /// Sends a PROPFIND for getctag to set_url with Depth 0, so only the collection itself
            /// is described. Returns the first non-empty ctag found among the response elements, or
            /// null when the body is empty, cannot be parsed or holds none.
            /// </summary>
            public string get_ctag()
            {
                string pf_body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<D:propfind xmlns:D=\"DAV:\" xmlns:cs=\"http://calendarserver.org/ns/\">" +
                        "<D:prop><cs:getctag /></D:prop>" +
                    "</D:propfind>";
                Dictionary<string, string> att = http_request(set_url, "PROPFIND", pf_body, new Dictionary<string, string>() {
                    {"Depth", "0" },
                    {"Content-Type", "application/xml; charset=utf-8" }
                });
                string body = (att == null) ? null : att["Body"];
                if (String.IsNullOrEmpty(body))
                {
                    return null;
                }
                XElement xml_root = parse_xml(body);
                if (xml_root == null)
                {
                    return null;
                }
                XNamespace xmlns_dav = "DAV:";
                XNamespace xmlns_cs = "http://calendarserver.org/ns/";
                foreach (XElement response in xml_root.Elements(xmlns_dav + "response"))
                {
                    XElement ctag_node = find_propstat(response, xmlns_dav + "prop", xmlns_cs + "getctag");
                    if (ctag_node != null && !string.IsNullOrEmpty(ctag_node.Value))
                    {
                        return ctag_node.Value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Overwrites the folder's config file with the given text.
            /// </summary>
            private void set_config(string set)
            {
                StreamWriter sw = new StreamWriter(Ribbon2.get_config_filename(folder));
                sw.Write(set);
                sw.Close();
            }

            /// <summary>
            /// Loads the folder's JSON settings, from test_config in test mode or otherwise from
            /// the config file. It fills pwd, user, sync_ival, is_google and the URL fields and
            /// returns true on success. Any exception returns false, and fields assigned before the
            /// failure keep their new values.
            /// </summary>
            private bool get_config()
            {
                string ps = null;
                try
                {
                    if (test_mode)
                    {
                        ps = test_config;
                    }
                    else
                    {
                        StreamReader sr = new StreamReader(Ribbon2.get_config_filename(folder));
                        ps = sr.ReadToEnd();
                        sr.Close();
                    }
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    _folder_info info = ser.Deserialize<_folder_info>(ps);

                    pwd = info.pwd;

                    // A leading "!" marks a password typed in plain text. For example "!abc"
                    // encrypts "abc", keeps the result in pwd and writes the settings back, so the
                    // file holds the encrypted form from then on.
                    if (pwd.StartsWith("!"))
                    {
                        pwd = ThisAddIn.EncryptString(ThisAddIn.ToSecureString(pwd.Substring(1)));
                        info.pwd = pwd;
                        set_config(new JavaScriptSerializer().Serialize(info));
                    }
                    string pset_url;
                    bool set_location = false;
                    try
                    {
                        info.url = info.url.Trim();
                        bool retry;
                        do
                        {
                            retry = false;

                            if (info.url.StartsWith("*"))
                            {
                                info.url = info.url.Substring(1);
                                have_set_location = set_location = true;
                                retry = true;
                            }
                            if (info.url.StartsWith("<"))
                            {
                                info.url = info.url.Substring(1);
                                server_to_local_only = true;
                                retry = true;
                            }
                        } while (retry);
                        Uri set_uri = new Uri(info.url);
                        if ((set_uri.Scheme == "http" && set_uri.Port == 80)
                            || (set_uri.Scheme == "https" && set_uri.Port == 443))
                        {
                            // remove port for standard ports
                            pset_url = set_uri.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
                        }
                        else
                        {
                            pset_url = info.url;
                        }
                    }
                    catch
                    {
                        // An unparsable URL shows a message box and is used as written; the later
                        // Uri parse in http_request would then fail and report 503.
                        MessageBox.Show("Invalid CalDAV/CardDAV url: " + info.url, "pelbeFen Outlook DAV test");
                        pset_url = info.url;
                    }
                    // The user name is trimmed like the URL, while the password is used exactly as
                    // stored.
                    user = info.user.Trim();
                    sync_ival = info.sync_ival;

                    logger.Info("sync interval: " + sync_ival);

                    // Reset first, so loading a non-Google URL clears a flag left by an earlier
                    // load. A match of any of the three patterns makes http_request log in through
                    // the Google client factory.
                    is_google = false;
                    if (new Regex(@"^(http|https)://www\.(google|googleapis)\.com/", RegexOptions.IgnoreCase).Match(pset_url).Success)
                    {
                        is_google = true;
                    }
                    if (new Regex(@"^(http|https)://(google|googleapis)\.com/", RegexOptions.IgnoreCase).Match(pset_url).Success)
                    {
                        is_google = true;
                    }
                    if (new Regex(@"^(http|https)://apidata.googleusercontent.com/", RegexOptions.IgnoreCase).Match(pset_url).Success)
                    {
                        is_google = true;
                    }
                    if (is_google)
                    {
                        logger.Info("   is_google");
                    }

                    // set_url, url_base and have_set_location are reset only when the normalized
                    // URL changes. Reloading the same URL keeps the current set_url as it is. A
                    // new URL keeps have_set_location only when the "*" prefix set it above.
                    if (org_set_url != pset_url)
                    {
                        org_set_url = pset_url;
                        set_url = pset_url;
                        url_base = set_url_base(pset_url);
                        have_set_location = set_location;
                    }
                }
                catch
                {
                    // Builds default settings whose folder_type follows the folder's default item
                    // type: appointment gives calendar, task gives task, contact gives contact,
                    // anything else none.
                    _folder_info info = new _folder_info();
                    info.url = "http://";
                    info.user = "admin";
                    info.pwd = "";
                    info.sync_ival = 0;
                    info.folder_type = (int)ThisAddIn.folder_type.none;
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                    {
                        info.folder_type = (int)ThisAddIn.folder_type.calendar;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                    {
                        info.folder_type = (int)ThisAddIn.folder_type.task;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                    {
                        info.folder_type = (int)ThisAddIn.folder_type.contact;
                    }

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Stops the timer first so it cannot fire again while the check runs. The timer is
            /// rearmed only when check_local_folder(false) returns false.
            /// </summary>
            private void timer_elapsed(object o, EventArgs e)
            {
                timer.Stop();
                if (!check_local_folder(false))
                {
                    start_timer();
                }
            }

            /// <summary>
            /// sync_ival is in minutes: 0 turns polling off, and -1 polls only while a fast_update
            /// delay is pending. A pending fast_update, in milliseconds, is used once and then
            /// cleared, but while http_error is set the normal interval applies instead. For
            /// example, sync_ival 5 with no fast_update gives 5 * 60 * 1000 = 300000 ms.
            /// </summary>
            private void start_timer()
            {
                if (test_mode || sync_ival == 0)
                {
                    return;
                }
                if (sync_ival == -1 && fast_update == 0)
                {
                    return;
                }

                int new_i = (fast_update != 0 && !http_error) ? fast_update : (sync_ival * 60 * 1000);
                fast_update = 0;
                // A delay of 1 ms or less runs the check at once on this thread and does not arm
                // the timer.
                if (new_i > 1)
                {
                    timer.Interval = new_i;
                    timer.Start();
                }
                else
                {
                    timer_elapsed(null, null);
                }
            }

            private void add_event(object o)
            {
            }

            private void chg_event(object o)
            {
            }

            private void remove_event()
            {
            }

            /// <summary>
            /// Sends one request with HttpWebRequest; http_request uses it when no http_client
            /// exists. Basic and Digest credentials for user are registered for this exact URI and
            /// sent up front. Redirects are not followed here, so 301 and 302 reach http_request's
            /// loop. Response headers are copied into the result with Status and Body, and a
            /// missing response gives Status 503 with an empty Body.
            /// </summary>
            private Dictionary<string, string> do_http_request_old(string us, string verb, string data, Dictionary<string, string> r_h)
            {
                // Escapes characters such as spaces in the path before parsing. An invalid URL
                // throws out of this method, and http_request's catch turns that into 503.
                us = HttpUtility.UrlPathEncode(us);
                Uri uri = new Uri(us);
                HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(uri);

                // When the system proxy does not bypass this URI, the request gets a WebProxy at
                // the resolved proxy address carrying the default Windows credentials. If that
                // setup throws, the original proxy is put back.
                if (!WebRequest.GetSystemWebProxy().IsBypassed(uri))
                {
                    IWebProxy iwp = hwr.Proxy;
                    if (iwp != null)
                    {
                        Uri puri = hwr.Proxy.GetProxy(uri);
                        try
                        {
                            hwr.Proxy = new WebProxy(puri, false);
                            hwr.Proxy.Credentials = CredentialCache.DefaultCredentials;
                        }
                        catch
                        {
                            hwr.Proxy = iwp;
                        }
                    }
                }

                // Turning off 100-continue and clearing Expect sends the body together with the
                // headers, without first waiting for a 100 Continue reply.
                hwr.ServicePoint.Expect100Continue = false;
                hwr.Method = verb;
                hwr.UserAgent = "pelbeFen Outlook DAV";
                hwr.Accept = "*/*";
                hwr.Expect = "";
                foreach (KeyValuePair<string, string> kvp in r_h)
                {
                    // Content-Type is a restricted header for HttpWebRequest, so it must be set
                    // through the ContentType property and cannot go through Headers.
                    if (kvp.Key == "Content-Type")
                    {
                        hwr.ContentType = kvp.Value;
                    }
                    else
                    {
                        hwr.Headers[kvp.Key] = kvp.Value;
                    }
                }
                CredentialCache pcc = new CredentialCache();
                pcc.Add(uri, "Basic", new NetworkCredential(user, ThisAddIn.DecryptString(pwd)));
                pcc.Add(uri, "Digest", new NetworkCredential(user, ThisAddIn.DecryptString(pwd)));
                hwr.Credentials = pcc;
                hwr.PreAuthenticate = true;
                hwr.AllowAutoRedirect = false;
                if (!String.IsNullOrEmpty(data))
                {
                    // ContentLength is the UTF-8 byte count, not the string length; "é" is one
                    // character but two bytes.
                    byte[] data_b = Encoding.UTF8.GetBytes(data);
                    hwr.ContentLength = data_b.Length;
                    Stream rs = null;
                    try
                    {
                        rs = hwr.GetRequestStream();
                        rs.Write(data_b, 0, data_b.Length);
                        rs.Close();
                    }
                    catch (WebException e)
                    {
                        if (rs != null)
                        {
                            rs.Close();
                        }
                        hwr.Abort();
                        http_error = true;
                        logger.Error("http request send data error (" + e.Status + "): " + get_exception_msg(e));
                        r_h["Status"] = "503";
                        r_h["Body"] = "";
                        return r_h;
                    }
                }
                Dictionary<string, string> att = new Dictionary<string, string>();
                HttpWebResponse hwrsp;
                try
                {
                    hwrsp = (HttpWebResponse)hwr.GetResponse();
                }
                catch (WebException e)
                {
                    http_error = true;
                    logger.Error("do_http_request_old error (" + e.Status + "): " + get_exception_msg(e));
                    if (e.Status == WebExceptionStatus.TrustFailure)
                    {
                        logger.Error("   Certificate problem for " + uri);
                        MessageBox.Show("Certificate problem for " + uri, "pelbeFen Outlook DAV");
                    }
                    else if (e.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        logger.Error("   Could not establish SSL connection to " + uri);
                        MessageBox.Show("Could not establish SSL connection to " + uri, "pelbeFen Outlook DAV");
                    }
                    // GetResponse throws for 4xx and 5xx statuses, so the response is taken from
                    // the exception to still report its status and body.
                    hwrsp = (e.Response != null) ? (HttpWebResponse)e.Response : null;
                }
                if (hwrsp != null)
                {
                    for (int i = 0; i < hwrsp.Headers.Count; ++i)
                    {
                        // Headers with several values are joined with commas into one entry.
                        att[hwrsp.Headers.GetKey(i).ToString()] = String.Join(",", hwrsp.Headers.GetValues(i));
                    }
                    HttpStatusCode hsc = hwrsp.StatusCode;
                    if (hsc == HttpStatusCode.Unauthorized)
                    {
                        http_error = true;
                        logger.Error("   Authentication error for user " + user + "\n   WWW-Authenicate: " + hwrsp.Headers.Get("WWW-Authenticate"));
                        MessageBox.Show("Authentication error for user " + user, "pelbeFen Outlook DAV");
                    }
                    // Stored as a decimal string, for example 207 becomes "207", which is the form
                    // the callers compare.
                    string code = Convert.ToString((int)hsc);
                    att["Status"] = code;
                    Stream rs = hwrsp.GetResponseStream();
                    string ds = new StreamReader(rs, Encoding.UTF8).ReadToEnd();
                    if ((int)hsc >= 400)
                    {
                        string Server = "not set";
                        att.TryGetValue("Server", out Server);
                        logger.Error("   server: " + Server);
                        logger.Error("   body:\n" + ds);
                    }
                    att["Body"] = ds;
                    rs.Close();
                    hwrsp.Close();
                }
                else
                {
                    http_error = true;
                    logger.Error("no http response");
                    att["Status"] = "503";
                    att["Body"] = "";
                }
                // Any error recorded during this request aborts the HttpWebRequest before
                // returning.
                if (http_error)
                {
                    hwr.Abort();
                }

                return att;
            }

            /// <summary>
            /// Sends one request through the shared http_client and returns the status, response
            /// headers and body. Task.Run moves each async call onto a pool thread, and .Result
            /// blocks until it finishes, so nothing needs to resume on the calling thread.
            /// Exceptions become Status 503 with an empty Body after the certificate and SSL cases
            /// have been reported to the user.
            /// </summary>
            private Dictionary<string, string> do_http_request(string us, string verb, string data, Dictionary<string, string> r_h)
            {
                us = HttpUtility.UrlPathEncode(us);
                Uri uri = new Uri(us);
                HttpMethod hm = new HttpMethod(verb);
                HttpRequestMessage hrm = new HttpRequestMessage(hm, uri);
                hrm.Version = new Version(1, 1);
                if (!String.IsNullOrEmpty(data))
                {
                    // StringContent encodes the body as UTF-8; its default content type is
                    // replaced below when a Content-Type header is given.
                    hrm.Content = new StringContent(data, Encoding.UTF8);
                }
                hrm.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                foreach (KeyValuePair<string, string> kvp in r_h)
                {
                    if (kvp.Key == "Content-Type")
                    {
                        if (!String.IsNullOrEmpty(data))
                        {
                            string ct = kvp.Value;
                            // A charset is split off and set separately. "application/xml;
                            // charset=utf-8" gives the media type "application/xml", and
                            // Substring(8) of "charset=utf-8" gives "utf-8". Without a body there
                            // is no content object, so Content-Type is dropped.
                            if (ct.IndexOf("charset=") != -1)
                            {
                                string[] ct_cs = ct.Split(';');
                                hrm.Content.Headers.ContentType = new MediaTypeHeaderValue(ct_cs[0].Trim());
                                ct = ct_cs[1].Trim();
                                hrm.Content.Headers.ContentType.CharSet = ct.Substring(8);
                            }
                            else
                            {
                                hrm.Content.Headers.ContentType = new MediaTypeHeaderValue(kvp.Value);
                            }
                        }
                    }
                    else
                    {
                        // Other headers such as Depth and If-Match go on the request. An invalid
                        // header throws before the try below, and http_request's catch returns
                        // 503.
                        hrm.Headers.Add(kvp.Key, kvp.Value);
                    }
                }
                HttpResponseMessage hrs = null;
                Dictionary<string, string> att = new Dictionary<string, string>();
                try
                {
                    hrs = Task.Run(() => http_client.SendAsync(hrm)).Result;
                    int Status = (int)hrs.StatusCode;

                    att["Status"] = Status.ToString();

                    if (Status == 401)
                    {
                        logger.Error("   Authentication error for user " + user + "\n   WWW-Authenicate: " + hrs.Headers.WwwAuthenticate);
                        MessageBox.Show("Authentication error for user " + user, "pelbeFen Outlook DAV");
                    }

                    // Only hrs.Headers are copied; content headers such as Content-Type and
                    // Content-Location stay out of the result.
                    foreach (KeyValuePair<string, IEnumerable<string>> kvp in hrs.Headers)
                    {
                        att[kvp.Key] = String.Join(",", kvp.Value);
                    }
                    byte[] body_a = Task.Run(() => hrs.Content.ReadAsByteArrayAsync()).Result;
                    string Body;
                    try
                    {
                        Body = Encoding.UTF8.GetString(body_a, 0, body_a.Length);
                    }
                    catch
                    {
                        Body = Encoding.ASCII.GetString(body_a, 0, body_a.Length);
                    }
                    // Any status of 400 or above sets http_error, including the 401 reported
                    // above, and logs the Server header and the body.
                    if (Status >= 400)
                    {
                        http_error = true;
                        string Server = "not set";
                        att.TryGetValue("Server", out Server);
                        logger.Error("   server: " + Server);
                        logger.Error("   body:\n" + Body);
                    }
                    att["Body"] = Body;
                }
                catch (Exception ex)
                {
                    http_error = true;

                    string msg = get_exception_msg(ex);
                    // For Google folders, an exception message containing "unauthorized" or
                    // "invalid_grant" is shown to the user as an authentication error.
                    if (is_google)
                    {
                        if (msg.IndexOf("unauthorized") != -1 || msg.IndexOf("invalid_grant") != -1)
                        {
                            MessageBox.Show("Authentication error for user " + user, "pelbeFen Outlook DAV");
                        }
                    }

                    logger.Error("do_http_request exception: " + msg + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                    WebException wex = ex as WebException;
                    // Exceptions from .Result arrive wrapped, for example AggregateException
                    // around HttpRequestException around WebException, so the chain is walked down
                    // to the first WebException to read its status.
                    for (; wex == null && ex.InnerException != null; ex = ex.InnerException, wex = ex as WebException)
                    {
                        ;
                    }
                    if (wex != null)
                    {
                        if (wex.Status == WebExceptionStatus.TrustFailure)
                        {
                            logger.Error("   Certificate problem for " + uri);
                            MessageBox.Show("Certificate problem for " + uri, "pelbeFen Outlook DAV");
                        }
                        else if (wex.Status == WebExceptionStatus.SecureChannelFailure)
                        {
                            logger.Error("   Could not establish SSL connection to " + uri);
                            MessageBox.Show("Could not establish SSL connection to " + uri, "pelbeFen Outlook DAV");
                        }
                    }
                    att["Status"] = "503";
                    att["Body"] = "";
                }
                // Both messages are disposed on every path, including the error path where hrs is
                // still null.
                if (hrs != null)
                {
                    hrs.Dispose();
                }
                hrm.Dispose();

                return att;
            }

            /// <summary>
            /// Entry point for each server request in this code. On first use outside test mode it
            /// creates http_client, with a Google login or with user and pwd plus the system proxy,
            /// and keeps it for later calls. It then sends the request and follows 301 and 302
            /// through Location or Content-Location, writing each new target into url so the caller
            /// sees the final address. Any exception returns Status 503 with an empty Body.
            /// </summary>
            private Dictionary<string, string> http_request(ref string url, string verb, string data, Dictionary<string, string> r_h)
            {
                try
                {
                    if (http_client == null && !test_mode)
                    {
                        if (is_google)
                        {
                            http_client = google_http_client_factory.google_login(user);
                        }
                        else
                        {
                            // Credentials are fixed when the handler is built, and redirects are
                            // left to the loop below so url can be updated. The proxy decision is
                            // made once, from the URL of this first request.
                            HttpClientHandler ch = new HttpClientHandler() { PreAuthenticate = true, AllowAutoRedirect = false, Credentials = new NetworkCredential(user, ThisAddIn.DecryptString(pwd)) };
                            Uri uri = new Uri(HttpUtility.UrlPathEncode(url));
                            IWebProxy iwp = WebRequest.GetSystemWebProxy();
                            if (!iwp.IsBypassed(uri))
                            {
                                ch.Proxy = iwp;
                                ch.Proxy.Credentials = CredentialCache.DefaultCredentials;
                                ch.UseProxy = true;
                            }
                            http_client = new HttpClient(ch);
                        }
                        http_client.DefaultRequestHeaders.Add("User-Agent", "pelbeFen Outlook DAV");
                    }

                    Dictionary<string, string> att = new Dictionary<string, string>();
                    // At most 50 attempts; after the fiftieth the last 301 or 302 result is
                    // returned as it stands.
                    for (int i = 0; i < 50; ++i)
                    {
                        logger.Info("http request " + verb + " for " + url);
                        if (test_mode)
                        {
                            att = mock_serv.handle_http_request(url, verb, data, r_h);
                        }
                        else if (http_client == null)
                        {
                            att = do_http_request_old(url, verb, data, r_h);
                        }
                        else
                        {
                            att = do_http_request(url, verb, data, r_h);
                        }
                        string Status = att["Status"];
                        if (Status != "301" && Status != "302")
                        {
                            break;
                        }
                        string Location = null;
                        if (!att.TryGetValue("Location", out Location) && !att.TryGetValue("Content-Location", out Location))
                        {
                            break;
                        }
                        Uri nurl;
                        if (Uri.TryCreate(Location, UriKind.Absolute, out nurl))
                        {
                            url = Location;
                        }
                        else
                        {
                            nurl = new Uri(url);
                            string s = (nurl.Scheme == "http" && nurl.Port == 80)
                                        || (nurl.Scheme == "https" && nurl.Port == 443)
                                        ? nurl.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host, UriFormat.UriEscaped)
                                        : nurl.GetComponents(UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);
                            url = s + Location;
                            // When the joined URL is not absolute, the loop stops and returns the
                            // redirect result.
                            if (!Uri.TryCreate(url, UriKind.Absolute, out nurl))
                            {
                                break;
                            }
                        }
                    }

                    return att;
                }
                catch (Exception ex)
                {
                    logger.Error("http_request exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                    return new Dictionary<string, string>() { { "Status", "503" }, { "Body", "" } };
                }
            }

            /// <summary>
            /// For callers that don't need the redirected address: the final URL lands in a local
            /// copy and is dropped.
            /// </summary>
            private Dictionary<string, string> http_request(string url, string verb, string data, Dictionary<string, string> r_h)
            {
                string url_r = url;
                return http_request(ref url_r, verb, data, r_h);
            }

            /// <summary>
            /// Sends a real GET outside test mode and checks three things in order: Status "200", a
            /// non-empty Server header and a non-empty Body. The first check that fails is shown in
            /// a message box. Afterwards http_error is cleared and test_mode restored, so the probe
            /// does not change the timer's fast-update choice.
            /// </summary>
            public void test_http_request()
            {
                bool test_mode_save = test_mode;
                test_mode = false;
                Dictionary<string, string> r_h = new Dictionary<string, string>();

                try
                {
                    Dictionary<string, string> att = http_request("http://www.dav-test.example/", "GET", null, r_h);
                    string Status = null;
                    att.TryGetValue("Status", out Status);
                    if (Status != "200")
                    {
                        throw new test_exception("test_http_request test 1 failed");
                    }
                    Status = null;
                    att.TryGetValue("Server", out Status);
                    if (String.IsNullOrEmpty(Status))
                    {
                        throw new test_exception("test_http_request test 2 failed");
                    }
                    Status = null;
                    att.TryGetValue("Body", out Status);
                    if (String.IsNullOrEmpty(Status))
                    {
                        throw new test_exception("test_http_request test 3 failed");
                    }
                }
                catch (test_exception ex)
                {
                    MessageBox.Show(ex.txt, "pelbeFen Outlook DAV test");
                }
                http_error = false;
                test_mode = test_mode_save;
            }

            /// <summary>
            /// Returns the EntryID of the Outlook folder that holds an appointment, task or contact
            /// item. Any other item type, or a parent that is not a Folder, gives null.
            /// </summary>
            public string get_item_folder_entry_id(item_type item)
            {
                Outlook.Folder folder = null;

                if (item is Outlook.AppointmentItem)
                {
                    folder = (item as Outlook.AppointmentItem).Parent as Outlook.Folder;
                }
                else if (item is Outlook.TaskItem)
                {
                    folder = (item as Outlook.TaskItem).Parent as Outlook.Folder;
                }
                else if (item is Outlook.ContactItem)
                {
                    folder = (item as Outlook.ContactItem).Parent as Outlook.Folder;
                }
                if (folder == null)
                {
                    return null;
                }

                return folder.EntryID;
            }
        }
    }
}
