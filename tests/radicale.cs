/*
 * Starts one Radicale server for the test run in a static constructor and wraps the HTTP calls the
 * tests make to it. Every path is relative to the user root "/test/": url, request and text take
 * collection names and hrefs such as "book_1a2b3c4d/" or "book_1a2b3c4d/jane.vcf". entries returns
 * hrefs in that same form, so its results can be passed straight back in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace tests
{
    /// <summary>
    /// A Radicale server on 127.0.0.1 with a free port and a temporary storage folder, user
    /// "test" with password "test", for the whole test run. Radicale runs under waitress: its own
    /// server answers in HTTP/1.0, and Mono's HTTP client then at times reuses the closed
    /// connection.
    /// </summary>
    public static class radicale
    {
        static Process server;
        static int port;
        static HttpClient client;

        static radicale()
        {
            // A new folder per run, named from a fresh GUID, so runs never share collections or
            // users.
            string dir = Path.Combine(Path.GetTempPath(), "radicale_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "users"), "test:test\n");
            // Binding to port 0 lets the OS pick a free port; the listener is stopped again so the
            // server can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Plain htpasswd auth with owner_only rights means only user "test", whose password is
            // kept as plain text, reaches the collections under "/test/".
            File.WriteAllText(Path.Combine(dir, "config"), "[auth]\ntype = htpasswd\nhtpasswd_filename = " + dir + "/users\nhtpasswd_encryption = plain\n" +
                "[rights]\ntype = owner_only\n[storage]\nfilesystem_folder = " + dir + "/collections\n[logging]\nlevel = warning\n");
            var start = new ProcessStartInfo("waitress-serve", "--listen=127.0.0.1:" + port + " radicale:application") { UseShellExecute = false };
            start.EnvironmentVariables["RADICALE_CONFIG"] = Path.Combine(dir, "config");
            server = Process.Start(start);
            // Kills the server when the process or domain ends; the empty catch covers a server
            // that has already exited.
            EventHandler stop = (s, e) => { try { server.Kill(); } catch { } };
            AppDomain.CurrentDomain.ProcessExit += stop;
            AppDomain.CurrentDomain.DomainUnload += stop;
            // PreAuthenticate lets requests after the first send the credentials without waiting
            // for a 401 challenge each time.
            client = new HttpClient(new HttpClientHandler() { Credentials = new NetworkCredential("test", "test"), PreAuthenticate = true });
            // Polls until the server accepts a TCP connection, up to 100 tries 100 ms apart, about
            // 10 seconds; if it never does, the constructor still returns without error.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public static string url(string path)
        {
            return "http://127.0.0.1:" + port + "/test/" + path;
        }

        public static HttpResponseMessage request(string method, string path, string body = null, Dictionary<string, string> headers = null)
        {
            var m = new HttpRequestMessage(new HttpMethod(method), url(path));
            // Each request asks for its connection to be closed, so the client opens a new one
            // every time and does not reuse the closed connections described above.
            m.Headers.ConnectionClose = true;
            if (body != null)
                m.Content = new StringContent(body, Encoding.UTF8, body.StartsWith("<") ? "application/xml" : path.EndsWith(".vcf") ? "text/vcard" : "text/calendar");
            if (headers != null)
                foreach (var h in headers)
                    m.Headers.TryAddWithoutValidation(h.Key, h.Value);
            // Blocks until the response arrives; a failing status is left to the caller, e.g.
            // through EnsureSuccessStatusCode.
            return client.SendAsync(m).Result;
        }

        public static string text(string path)
        {
            var r = request("GET", path);
            // Any non-success status, such as a 404 after a DELETE, gives null instead of
            // throwing.
            return r.IsSuccessStatusCode ? r.Content.ReadAsStringAsync().Result : null;
        }

        /// <summary>
        /// A new calendar collection holding the given components (VEVENT, VTODO); returns its
        /// collection name.
        /// </summary>
        public static string make_calendar(params string[] components)
        {
            // Eight hex characters of a new GUID keep names unique. make_calendar("VTODO",
            // "VEVENT") sends two comp elements, so the collection accepts both kinds.
            string name = "cal_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            request("MKCALENDAR", name + "/", "<?xml version=\"1.0\" encoding=\"utf-8\"?><C:mkcalendar xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:set><D:prop><C:supported-calendar-component-set>" + string.Concat(System.Linq.Enumerable.Select(components, c => "<C:comp name=\"" + c + "\"/>")) + "</C:supported-calendar-component-set></D:prop></D:set></C:mkcalendar>").EnsureSuccessStatusCode();
            return name + "/";
        }

        public static string make_addressbook()
        {
            string name = "book_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The resourcetype holds both collection and the CardDAV addressbook, which is what
            // makes the new collection an address book.
            request("MKCOL", name + "/", "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:mkcol xmlns:D=\"DAV:\" xmlns:CR=\"urn:ietf:params:xml:ns:carddav\"><D:set><D:prop><D:resourcetype><D:collection/><CR:addressbook/></D:resourcetype></D:prop></D:set></D:mkcol>").EnsureSuccessStatusCode();
            return name + "/";
        }

        /// <summary>
        /// The hrefs of the entries in a collection, relative to the user's root.
        /// </summary>
        public static List<string> entries(string collection)
        {
            // Depth 1 lists the collection itself and its direct members; the collection's own
            // href ends in "/" and is skipped below.
            var r = request("PROPFIND", collection, "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:getetag/></D:prop></D:propfind>", new Dictionary<string, string>() { { "Depth", "1" } });
            var x = System.Xml.Linq.XElement.Parse(r.Content.ReadAsStringAsync().Result);
            var list = new List<string>();
            foreach (var h in x.Descendants((System.Xml.Linq.XNamespace)"DAV:" + "href"))
                if (!h.Value.EndsWith("/"))
                    list.Add(h.Value.Substring("/test/".Length));
            return list;
        }
    }
}
