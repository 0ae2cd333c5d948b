// Stand-in for www.dav-test.example, the web site the add-in's self-test probes with a GET. That
// site can't be reached from here; this answers on 127.0.0.1 as a web server would, and the
// add-in reaches it through the system proxy setting (http_proxy=http://127.0.0.1:<port>/).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace web_stub
{
    public static class web_server
    {
        /// <summary>
        /// Listens on 127.0.0.1 (port 0: a free one) and returns the port.
        /// </summary>
        public static int start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread t = new Thread(() =>
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(unused => answer(c));
                }
            });
            t.IsBackground = true;
            t.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static void answer(TcpClient c)
        {
            using (c)
            {
                NetworkStream s = c.GetStream();
                StreamReader r = new StreamReader(s, Encoding.ASCII);
                string request = r.ReadLine();
                while (!string.IsNullOrEmpty(r.ReadLine()))
                {
                }
                byte[] body = Encoding.UTF8.GetBytes("<html><body>www.dav-test.example</body></html>\r\n");
                string head = "HTTP/1.1 200 OK\r\nServer: dav-test-example\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                byte[] h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                if (request != null && !request.StartsWith("HEAD "))
                    s.Write(body, 0, body.Length);
            }
        }

        static void Main(string[] args)
        {
            int port = start(args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine("http_proxy=http://127.0.0.1:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
