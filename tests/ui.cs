using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// One UI thread per application domain, as Outlook has: the add-in is loaded and driven on
    /// it. Message boxes are closed from a timer on that thread and kept as "caption: text".
    /// </summary>
    public static class ui
    {
        static Form anchor;
        public static List<string> boxes = new List<string>();

        static ui()
        {
            // the add-in's app-data folder, and so trace.txt and the config files, go to a new folder
            if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null || !Environment.GetEnvironmentVariable("XDG_DATA_HOME").Contains("outlook_dav_tests"))
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "outlook_dav_tests_" + Guid.NewGuid().ToString("N")));
            // the thread touches no static field of this class while its type initializer runs
            var ready = new ManualResetEvent(false);
            Form form = null;
            Thread t = new Thread(() =>
            {
                form = new Form();
                IntPtr h = form.Handle;
                var timer = new System.Windows.Forms.Timer() { Interval = 50 };
                timer.Tick += (s, e) => close_boxes();
                timer.Start();
                ready.Set();
                Application.Run();
            });
            t.IsBackground = true;
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.WaitOne();
            anchor = form;
        }

        static void close_boxes()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
            {
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                if (text == null)
                    continue;
                lock (boxes)
                    boxes.Add(f.Text + ": " + text.GetValue(f));
                f.Close();
            }
        }

        public static void run(Action a)
        {
            Exception error = null;
            anchor.Invoke((Action)(() =>
            {
                try { a(); } catch (Exception e) { error = e; }
            }));
            if (error != null)
                throw new Exception(error.Message, error);
        }

        public static T run<T>(Func<T> f)
        {
            T r = default(T);
            run(() => { r = f(); });
            return r;
        }

        /// <summary>
        /// Pumps the UI thread's messages until cond holds; call it on the UI thread.
        /// </summary>
        public static void wait(Func<bool> cond, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!cond())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("condition not met");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static List<string> take_boxes()
        {
            lock (boxes)
            {
                var r = boxes.ToList();
                boxes.Clear();
                return r;
            }
        }

        public static string trace()
        {
            string fn = outlook_dav.ThisAddIn.get_appdata_path() + "trace.txt";
            using (var s = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(s).ReadToEnd();
        }
    }
}
