/*
 * Handles the server side of syncing one Outlook folder with a CalDAV or CardDAV collection, and
 * the Outlook events that start a sync. get_config reads the folder's JSON settings into user,
 * pwd, sync_ival and the URL fields. Every server call then goes through http_request, which
 * follows redirects, and do_http_request, which sends one request and returns a dictionary of
 * response headers plus "Status" and "Body". Item add, change, remove and paste events call
 * start_update, which starts the timer whose tick runs check_local_folder. The href and etag that
 * link an Outlook item to its server copy are kept as text user properties on the item.
 */
namespace outlook_dav {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Security.Cryptography;
  using System.Security.Principal;
  using System.Text;
  using System.Text.RegularExpressions;
  using System.Web;
  using System.Web.Script.Serialization;
  using System.Windows.Forms;
  using System.Xml.Linq;
  using Microsoft.Office.Interop.Outlook;
  using Microsoft.Win32;
  using Office = Microsoft.Office.Core;
  using Outlook = Microsoft.Office.Interop.Outlook;
  using Reflect = System.Reflection;
  using Windows = System.Windows;

  public sealed partial class ThisAddIn {

  private partial class dav_folder<item_type> {

    /// <summary>
    /// Fills hk with etag and item data for the hrefs in its keys. It sends one multiget REPORT for
    /// all of them, and if that does not return 207 it fetches each href with GET and builds a
    /// multistatus body of the same shape. Both cases then go through one parser. Exceptions are
    /// caught and logged along with the raw body, so hk may be left partly updated.
    /// </summary>
    private void download_entries_old(ref Dictionary<href_key,folder_item_info> hk) {
      string data = "";
      try {
        string req = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        string mg1, mg2;
        if(is_card) {
          req += "<card:addressbook-multiget xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\"><D:prop><D:getetag/><card:address-data/></D:prop>";
          mg1 = "<D:href>";
          mg2 = "</card:addressbook-multiget>";
        }
        else {
          req += "<C:calendar-multiget xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:prop><D:getetag/><C:calendar-data/></D:prop>";
          mg1 = "<D:href>";
          mg2 = "</C:calendar-multiget>";
        }
        foreach(var fi in hk) {
          string href = fi.Key.href;
          // Escapes &, " and < so an href such as "/a&b" becomes "/a&amp;b" and the request stays
          // well-formed XML.
          req += mg1 + href.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;") + "</D:href>";
        }
        req += mg2;
        var headers = new Dictionary<string,string> { { "Depth", "1" }, { "Content-Type", "application/xml" } };
        var Response = http_request(set_url, "REPORT", req, headers);
        // A null result or any status other than 207 Multi-Status switches to fetching each item
        // separately.
        if(Response == null || Response["Status"] != "207") {
          if(Response == null)
            Response = new Dictionary<string,string>();
          var oldheaders = new Dictionary<string,string>();
          // Both variants bind the prefix C, to the CalDAV or the CardDAV namespace. The parser
          // below matches on namespace URIs, so the address-data or calendar-data element written
          // here is found by the same lookup as a real REPORT reply.
          var mock = is_card ? "<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:multistatus xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:carddav\">\n" : "<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:multistatus xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\">\n";
          foreach(var fi in hk) {
            var resp = http_request(url_base + fi.Key.href, "GET", null, oldheaders);
            string status = null;
            resp.TryGetValue("Status", out status);
            // Only a status below 300 with a non-empty body adds a response element, so failed
            // GETs simply leave that href out.
            if(!string.IsNullOrEmpty(status) && Convert.ToInt32 (status) < 300) {
              string body = null;
              resp.TryGetValue ("Body", out body);
              if(!string.IsNullOrEmpty(body)) {
                mock += "<D:response>" +
                  "<D:href>" + xml_text(url_base + fi.Key.href) + "</D:href>" +
                  "<D:propstat>" +
                  "<D:prop>";
                string etag = null;
                resp.TryGetValue("ETag", out etag);
                if(!string.IsNullOrEmpty(etag)) {
                  mock += "<D:getetag>" + xml_text(etag) + "</D:getetag>";
                }
                if(is_card) {
                  mock += "<C:address-data>" + xml_text(body) + "</C:address-data>\n";
                }
                else {
                  mock += "<C:calendar-data>" + xml_text(body) + "</C:calendar-data>\n";
                }
                mock += "</D:prop>" +
                  "<D:status>HTTP/1.1 200 OK</D:status>" +
                  "</D:propstat>" +
                  "</D:response>";
              }
            }
          }
          mock += "</D:multistatus>";
          Response["Body"] = mock;
        }
        // data keeps the raw body so the status check and the exception handler can log it.
        XElement parts = parse_xml((data = Response["Body"]));
        if(parts == null)
          return;
        XNamespace Ns = "DAV:";
        XNamespace CalDav = "urn:ietf:params:xml:ns:caldav";
        XNamespace CardDav = "urn:ietf:params:xml:ns:carddav";
        XName Data = is_card ? CardDav + "address-data" : CalDav + "calendar-data";

        // Each response needs an href, an HTTP/1.1 200 propstat status, a non-empty getetag and
        // non-empty item data. A response missing any of these is logged and skipped.
        foreach(XElement response in parts.Elements(Ns + "response")) {
          folder_item_info fi = new folder_item_info();
          XElement href = response.Element(Ns+"href");
          if(href == null || string.IsNullOrEmpty(href.Value)) {
            log("   no href");
            continue;
          }
          // The key comes from the href the server returned, not from the request. An entry is
          // therefore added or replaced under that key in hk.
          href_key hk_key = new href_key(href.Value);
          XElement Status = find_propstat(response, Ns+"status", null);
          if(Status == null || !Status.Value.StartsWith("HTTP/1.1 200")) {
            log("   status != 200 (" + (Status == null ? "" : Status.Value) + ")\nresponse:\n" + data);
            continue;
          }
          XElement Etag = find_propstat(response, Ns+"prop", Ns+"getetag");
          if(Etag == null || string.IsNullOrEmpty(Etag.Value)) {
            log("   no etag");
            continue;
          }
          XElement Item = find_propstat(response, Ns+"prop", Data);
          if(Item == null || string.IsNullOrEmpty(Item.Value)) {
            log("   no data");
            continue;
          }
          string item_data = Item.Value;
          if(!is_card) {
            // Drops these two calendar-level properties from calendar data before it is stored.
            remove_element("X-WR-RELCALID", ref item_data);
            remove_element("X-WR-CALNAME", ref item_data);
          }
          int index = 0, close_index = 0;
          // The data must match the folder type. Appointments need a VEVENT and tasks need a
          // VTODO, though on Google a VEVENT is also accepted for tasks. Contacts must begin with
          // BEGIN:VCARD, with optional leading whitespace.
          if(folder.DefaultItemType == OlItemType.olAppointmentItem) {
            if(!find_component(item_data, "VEVENT", 0, ref index, ref close_index))
              continue;
          }
          else if(folder.DefaultItemType == OlItemType.olTaskItem) {
            if(!find_component(item_data, "VTODO", 0, ref index, ref close_index)) {
              if(!is_google)
                continue;
              if(!find_component(item_data, "VEVENT", 0, ref index, ref close_index))
                continue;
            }
          }
          else if(folder.DefaultItemType == OlItemType.olContactItem) {
            Regex rx = new Regex("^\\s*BEGIN:VCARD\\s*(\r\n|\r|\n)");
            Match m = rx.Match(item_data);
            if(!m.Success)
              continue;
          }
          fi.etag = Etag.Value;
          fi.item_data = item_data;
          fi.todo = -1;
          hk[hk_key] = fi;
        }
      }
      catch(System.Exception e) {
        log ("download_entries_old exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
        log ("   response body:\n" + data);
      }
    }

    /// <summary>
    /// Downloads one item by putting its href into a single-entry dictionary built with the
    /// href_key comparer. The result is null when the key is missing afterwards, and also when its
    /// value is still the null placed here.
    /// </summary>
    public folder_item_info download_entry(string href) {
      var retrieve_href = new href_key(href);
      var hk = new Dictionary<href_key, folder_item_info> (new href_key.EqualityComparer ());
      hk[retrieve_href] = null;
      download_entries (ref hk);
      folder_item_info ret = null;
      if(!hk.TryGetValue (retrieve_href, out ret))
        return null;
      return ret;
    }

    /// <summary>
    /// Sends DELETE and returns the numeric status. A non-empty etag is sent as If-Match, so the
    /// delete depends on the server's current etag for that URL.
    /// </summary>
    public int delete_entry (string url, string etag) {
      var delheaders = new Dictionary<string,string>();
      if(!string.IsNullOrEmpty(etag))
        delheaders [ "If-Match" ] = etag;
      return Convert.ToInt32 (http_request(url, "DELETE", null, delheaders)["Status"]);
    }

    /// <summary>
    /// Asks for the collection's getctag with a Depth 0 PROPFIND and returns the first non-empty
    /// value found in any response. It returns null if the body is empty, the XML does not parse,
    /// or no getctag is present.
    /// </summary>
    public string get_ctag () {
      string query_string = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><D:propfind xmlns:D=\"DAV:\" xmlns:cs=\"http://calendarserver.org/ns/\"><D:prop><cs:getctag /></D:prop></D:propfind>";
      Dictionary<string,string> sresp = http_request (set_url, "PROPFIND", query_string, new Dictionary<string,string> { { "Depth", "0" }, { "Content-Type", "application/xml" } });
      string data = sresp == null ? null : sresp["Body"];
      if (string.IsNullOrEmpty (data))
        return null;
      XElement parts = parse_xml (data);
      if (parts == null)
        return null;
      XNamespace Ns = "DAV:";
      XNamespace CalServer = "http://calendarserver.org/ns/";
      foreach (XElement response in parts.Elements(Ns + "response")) {
        XElement Ctag = find_propstat (response, Ns+"prop", CalServer+"getctag");
        if (Ctag != null && !string.IsNullOrEmpty (Ctag.Value))
          return Ctag.Value;
      }
      return null;
    }

    /// <summary>
    /// Writes the serialized settings to the folder's config file, replacing its contents.
    /// </summary>
    private void set_config(string j) {
      StreamWriter fo = new StreamWriter(Ribbon2.get_config_filename(folder));
      fo.Write(j);
      fo.Close();
    }

    /// <summary>
    /// Loads settings from test_config in test mode and from the folder's config file otherwise. It
    /// returns true on success. Any exception outside the inner URL block, such as a missing file
    /// or a null user or pwd, makes it return false.
    /// </summary>
    private bool get_config() {
      string data = null;
      try {
        if(test_mode)
          data = test_config;
        else {
          StreamReader sr = new StreamReader(Ribbon2.get_config_filename(folder));
          data = sr.ReadToEnd();
          sr.Close();
        }
        JavaScriptSerializer jss = new JavaScriptSerializer();
        var fi = jss.Deserialize<_folder_info>(data);
        pwd = fi.pwd;
        // A password starting with "!" is handled as plain text. The rest goes through
        // ToSecureString and EncryptString, and the config file is rewritten with that value in
        // place of the "!" form.
        if(pwd.StartsWith ("!")) {
          pwd = ThisAddIn.EncryptString (ThisAddIn.ToSecureString (pwd.Substring (1)));
          fi.pwd = pwd;
          this.set_config (new JavaScriptSerializer ().Serialize (fi));
        }
        string nurl;
        bool set_location = false;
        try {
          fi.url = fi.url.Trim();
          bool found;
          do {
            found = false;
            if(fi.url.StartsWith("*")) {
              fi.url = fi.url.Substring(1);
              have_set_location = set_location = true;
              found = true;
            }
            if(fi.url.StartsWith("<")) {
              fi.url = fi.url.Substring(1);
              server_to_local_only = true;
              found = true;
            }
          } while(found);
          Uri uri = new Uri(fi.url);
          if((uri.Scheme == "http" && uri.Port == 80) || (uri.Scheme == "https" && uri.Port == 443))
            nurl = uri.GetComponents (UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
          else
            nurl = fi.url;
        }
        catch {
          // An unparsable URL shows a message and is still used as given.
          MessageBox.Show("Invalid CalDAV/CardDAV url: " + fi.url, "Sample DAV Connector test");
          nurl = fi.url;
        }
        user = fi.user.Trim();
        sync_ival = fi.sync_ival;
        log("sync interval: " + sync_ival);

        is_google = false;
        // Either a Google calendar or a Google CardDAV URL path sets is_google. That flag lets
        // task folders accept VEVENT data.
        if(new Regex("^(http|https)://www\\.(google|googleapis)\\.com/calendar/dav/", RegexOptions.IgnoreCase).Match(nurl).Success)
          is_google = true;
        if(new Regex("^(http|https)://www\\.(google|googleapis)\\.com/carddav/", RegexOptions.IgnoreCase).Match(nurl).Success)
          is_google = true;
        if(is_google) {
          log("   is_google");
        }

        // The URL state is reset only when the URL changes. have_set_location then stays set
        // only when a "*" prefix was read in the same call.
        if(org_set_url != nurl) {
          org_set_url = nurl;
          set_url = nurl;
          url_base = set_url_base (nurl);
          have_set_location = set_location;
        }

      }
      catch {
        _folder_info fi = new _folder_info();
        fi.url = "http://";
        fi.user = "admin";
        fi.pwd = "";
        fi.sync_ival = 0;
        fi.folder_type = 0;
        // The folder type code depends on the item type: 1 for appointments, 2 for tasks, 3 for
        // contacts, otherwise 0.
        if(folder.DefaultItemType == OlItemType.olAppointmentItem) {
          fi.folder_type = 1;
        }
        else if(folder.DefaultItemType == OlItemType.olTaskItem) {
          fi.folder_type = 2;
        }
        else if(folder.DefaultItemType == OlItemType.olContactItem) {
          fi.folder_type = 3;
        }
        fi.oauth_code = "";
        return false;
      }
      return true;
    }

    /// <summary>
    /// Each timer tick runs a local folder check with false as its argument.
    /// </summary>
    private void timer_elapsed(object o, EventArgs e) {
      check_local_folder (false);
    }

    /// <summary>
    /// A sync interval of zero or less turns off event-driven updates. Otherwise fast_update is set
    /// and the timer is armed for one second. In test mode the timer is not started.
    /// </summary>
    private void start_update() {
      if(sync_ival <= 0)
        return;
      fast_update = true;
      timer.Interval = 1000;
      if(!test_mode)
        timer.Start();
    }

    /// <summary>
    /// An added item whose href matches an entry in ignore_add is left alone. Any other added item
    /// has its href and etag cleared before an update is scheduled.
    /// </summary>
    private void add_event(object o) {
      item_type i = (item_type)o;
      string phref = get_user_property(i, "href");
      if(!string.IsNullOrEmpty(phref) && ignore_add.Exists (s => s.CompareTo(new href_key(phref)) == 0))
        return;
      set_user_property(i, "href", "");
      set_user_property(i, "etag", "");
      start_update ();
    }

    private void chg_event(object o) {
      start_update ();
    }

    private void remove_event() {
      start_update ();
    }

    private void before_item_paste(ref object ClipboardContent, MAPIFolder Target, ref bool Cancel) {
      log("paste");
      item_type i0 = (item_type)ClipboardContent;
      if(i0 == null)
        log ("   ClipboardContent unknown");
      string phref = get_user_property(i0, "href");
      if(string.IsNullOrEmpty(phref)) {
        log("   paste: no href");
        return;
      }
      href_key pasted_href_key = new href_key (phref);
      string petag = get_user_property(i0, "etag");

      foreach (object o in folder.Items) {
        item_type i;
        try {
          // Folder contents that are not item_type are skipped.
          i = (item_type)o;
        }
        catch {
          continue;
        }
        href_key item_href_key = new href_key(get_user_property (i, "href"));
        if(item_href_key.CompareTo (pasted_href_key) == 0) {
          set_user_property(i, "href", "");
          set_user_property(i, "etag", "");
          break;
        }
      }

      set_user_property(i0, "href", "");
      set_user_property(i0, "etag", "");
      folder_item_info fi = new folder_item_info();
      fi.todo = 1;
      fi.etag = petag;
      fi.item_data = null;
      // paste_items_to_server is guarded by paste_items_to_server_lock.
      lock(paste_items_to_server_lock) {
        paste_items_to_server[pasted_href_key] = fi;
      }
      start_update();
    }

    private void log(string s) {
      lgr.log(s);
    }

    /// <summary>
    /// Sends one HTTP request and returns the response headers plus "Status" and "Body". In test
    /// mode the mock server answers instead. A send failure or a missing response gives status
    /// "503" with an empty body, and http_error is set, never cleared, here.
    /// </summary>
    private Dictionary<string,string> do_http_request (string us, string verb, string data, Dictionary<string,string> d) {
      log ("http request " + verb + " for " + us);
      if(test_mode) {
        return mock_serv.handle_http_request(us, verb, data, d);
      }
      // The URL is path-encoded before parsing, so spaces in the href are escaped.
      us = HttpUtility.UrlPathEncode (us);
      Uri uri = new Uri (us);
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
      IWebProxy defaultProxy = request.Proxy;
      if (defaultProxy != null) {
        // The request uses an explicit proxy for this URI with the default credentials. If that
        // setup throws, the original proxy object is restored.
        Uri proxyURI = request.Proxy.GetProxy(uri);
        try {
          request.Proxy = new WebProxy(proxyURI, false);
          request.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }
        catch {
          request.Proxy = defaultProxy;
        }
        typeof(ServicePoint).GetField("m_ProxyServicePoint", Reflect.BindingFlags.Instance | Reflect.BindingFlags.NonPublic).SetValue(request.ServicePoint, false);
      }
      request.ServicePoint.Expect100Continue = false;
      request.Method = verb;
      request.UserAgent = "Sample DAV Connector";
      request.Accept = "*/*";
      request.Expect = "";
      // Content-Type goes through the ContentType property because HttpWebRequest does not accept
      // it in the Headers collection. Every other header is copied as given.
      foreach(KeyValuePair<string, string> header in d) {
        if(header.Key == "Content-Type")
          request.ContentType = header.Value;
        else
          request.Headers [ header.Key ] = header.Value;
      }
      // The same user and decrypted password are offered for both Basic and Digest.
      // PreAuthenticate lets later requests to this URI send them up front.
      CredentialCache bc = new CredentialCache();
      bc.Add(uri, "Basic", new NetworkCredential(user, DecryptString (pwd)));
      bc.Add(uri, "Digest", new NetworkCredential(user, DecryptString (pwd)));
      request.Credentials = bc;
      request.PreAuthenticate = true;
      // Redirects are not followed here, so http_request can check where each one leads.
      request.AllowAutoRedirect = false;
      if(!string.IsNullOrEmpty(data)) {
        byte[] bytes = Encoding.UTF8.GetBytes(data);
        request.ContentLength = bytes.Length;
        Stream stream = null;
        try {
          stream = request.GetRequestStream();
          stream.Write(bytes, 0, bytes.Length);
          stream.Close();
        }
        catch(WebException e) {
          if(stream != null) stream.Close();
          request.Abort ();
          http_error = true;
          log ("http request send data error (" + e.Status + "): " + e.Message);
          // On a failed upload, the status and body are written into the caller's header
          // dictionary, and that dictionary is returned.
          d ["Status"] = "503";
          d ["Body"] = "";
          return d;
        }
      }
      d = new Dictionary<string,string>();

      HttpWebResponse Response;
      try {
        Response = (HttpWebResponse)request.GetResponse();
      }
      catch(WebException we) {
        http_error = true;
        log ("http request error (" + we.Status + "): " + we.Message);
        if(we.Status == WebExceptionStatus.TrustFailure) {
          log ("   Certificate problem for " + uri.ToString ());
          MessageBox.Show("Certificate problem for " + uri.ToString (), "Sample DAV Connector");
        }
        else if(we.Status == WebExceptionStatus.SecureChannelFailure) {
          log ("   Could not establish SSL connection to " + uri.ToString ());
          MessageBox.Show("Could not establish SSL connection to " + uri.ToString (), "Sample DAV Connector");
        }
        // An HTTP error status arrives as a WebException. Its Response still holds the status and
        // body, so it is read as a normal reply.
        Response = we.Response == null ? null : (HttpWebResponse)we.Response;
      }
      if(Response != null) {
        for(int j = 0; j < Response.Headers.Count; ++j) {
          // Repeated headers are joined with commas under one key.
          d[Response.Headers.GetKey(j).ToString()] = string.Join(",", Response.Headers.GetValues(j));
        }
        HttpStatusCode hs = Response.StatusCode;
        // A 401 is still returned with its status and body, after it is logged and shown to the
        // user.
        if(hs == HttpStatusCode.Unauthorized) {
          http_error = true;
          log ("   Authentication error for user " + user);
          log ("      WWW-Authenicate: " + Response.Headers.Get("WWW-Authenticate"));
          MessageBox.Show("Authentication error for user " + user, "Sample DAV Connector");
        }
        string code = Convert.ToString((int)hs);
        d["Status"] = code;
        Stream resphead = Response.GetResponseStream();
        String responseString = new StreamReader(resphead, Encoding.UTF8).ReadToEnd();
        if((int)hs >= 400)
          log ("   body:\n" + responseString);
        d["Body"] = responseString;
        resphead.Close();
        Response.Close();
      }
      else {
        http_error = true;
        lgr.log("no http response");
        d ["Status"] = "503";
        d ["Body"] = "";
      }
      if(http_error) {
        request.Abort ();
      }
      return d;
    }

    /// <summary>
    /// Sends the request and follows 301 and 302 replies for at most 50 attempts, updating url to
    /// the last one requested. It stops on any other status, on a redirect with no Location or
    /// Content-Location, or on a target it will not follow. Any exception becomes a "503" result
    /// with an empty body.
    /// </summary>
    private Dictionary<string,string> http_request(ref string url, string verb, string data, Dictionary<string,string> d) {
      try {
        Dictionary<string,string> res = new Dictionary<string,string>();
        for(int i = 0; i < 50; ++i) {
          res = do_http_request(url, verb, data, d);
          string status = res ["Status"];
          if (status != "301" && status != "302")
            break;
          string location = null;
          if (!res.TryGetValue ("Location", out location) &&
              !res.TryGetValue ("Content-Location", out location))
            break;
          Uri new_url;
          if (Uri.TryCreate (location, UriKind.Absolute, out new_url)) {
            string current_scheme = new Uri (url).Scheme;
            // Absolute targets are followed if they are https, or if they are http and the current
            // URL is also http. A redirect from https to http is therefore logged and not
            // followed.
            if (new_url.Scheme != Uri.UriSchemeHttps &&
                !(new_url.Scheme == Uri.UriSchemeHttp && current_scheme == Uri.UriSchemeHttp)) {
              lgr.log ("   redirect to " + new_url.Scheme + " from " + current_scheme + " not followed");
              break;
            }
            url = location;
          }
          else {
            new_url = new Uri (url);
            string base_url;
            if((new_url.Scheme == "http" && new_url.Port == 80) || (new_url.Scheme == "https" && new_url.Port == 443))
              base_url = new_url.GetComponents (UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host, UriFormat.UriEscaped);
            else
              base_url = new_url.GetComponents (UriComponents.Scheme | UriComponents.UserInfo | UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped);
            url = base_url + location;
            if (!Uri.TryCreate (url, UriKind.Absolute, out new_url))
              break;
          }
        }
        return res;
      }
      catch(System.Exception e) {
        lgr.log ("http_request exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
        return new Dictionary<string,string>() { { "Status", "503" }, { "Body", "" } };
      }
    }

    /// <summary>
    /// Same as the ref overload, but the caller's url is not changed.
    /// </summary>
    private Dictionary<string,string> http_request(string url, string verb, string data, Dictionary<string,string> d) {
      string us = url;
      return http_request(ref us, verb, data, d);
    }

    /// <summary>
    /// Returns the EntryID of the folder holding an appointment, task or contact. It returns null
    /// for other types or when the parent is not a Folder.
    /// </summary>
    public string get_item_folder_entry_id(item_type i) {
      Folder f = null;
      if(i is AppointmentItem) {
        f = (i as AppointmentItem).Parent as Folder;
      }
      else if(i is TaskItem) {
        f = (i as TaskItem).Parent as Folder;
      }
      else if(i is ContactItem) {
        f = (i as ContactItem).Parent as Folder;
      }
      if(f == null)
        return null;
      return f.EntryID;
    }


    /// <summary>
    /// Returns the value of the named user property. It returns null when the property is missing
    /// or the item is not an appointment, task or contact.
    /// </summary>
    public string get_user_property(item_type a, string prop_name) {
      if(a is Microsoft.Office.Interop.Outlook.AppointmentItem) {
        Microsoft.Office.Interop.Outlook.UserProperty prop = (a as Microsoft.Office.Interop.Outlook.AppointmentItem).UserProperties.Find(prop_name, Type.Missing);
        return prop == null ? null : prop.Value;
      }
      if(a is Microsoft.Office.Interop.Outlook.TaskItem) {
        Microsoft.Office.Interop.Outlook.UserProperty prop = (a as Microsoft.Office.Interop.Outlook.TaskItem).UserProperties.Find(prop_name, Type.Missing);
        return prop == null ? null : prop.Value;
      }
      if(a is Microsoft.Office.Interop.Outlook.ContactItem) {
        Microsoft.Office.Interop.Outlook.UserProperty prop = (a as Microsoft.Office.Interop.Outlook.ContactItem).UserProperties.Find(prop_name, Type.Missing);
        return prop == null ? null : prop.Value;
      }
      return null;
    }

    /// <summary>
    /// Creates the named property as text if it does not exist, then sets its value. Items of any
    /// other type are left unchanged.
    /// </summary>
    private void set_user_property(item_type i, string name, string val) {
      if(i is Microsoft.Office.Interop.Outlook.AppointmentItem) {
        Microsoft.Office.Interop.Outlook.AppointmentItem ii = i as Microsoft.Office.Interop.Outlook.AppointmentItem;
        if(ii.UserProperties.Find(name, Type.Missing) == null) {
          ii.UserProperties.Add(name, Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
        }
        ii.UserProperties.Find(name, Type.Missing).Value = val;
        return;
      }
      if(i is Microsoft.Office.Interop.Outlook.TaskItem) {
        Microsoft.Office.Interop.Outlook.TaskItem ii = i as Microsoft.Office.Interop.Outlook.TaskItem;
        if(ii.UserProperties.Find(name, Type.Missing) == null) {
          ii.UserProperties.Add(name, Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
        }
        ii.UserProperties.Find(name, Type.Missing).Value = val;
        return;
      }
      if(i is Microsoft.Office.Interop.Outlook.ContactItem) {
        Microsoft.Office.Interop.Outlook.ContactItem ii = i as Microsoft.Office.Interop.Outlook.ContactItem;
        if(ii.UserProperties.Find(name, Type.Missing) == null) {
          ii.UserProperties.Add(name, Microsoft.Office.Interop.Outlook.OlUserPropertyType.olText, Type.Missing, Type.Missing);
        }
        ii.UserProperties.Find(name, Type.Missing).Value = val;
        return;
      }
    }
  }
  }
}
