/*
 * Runs add-in startup in fresh application domains, each with its own static state, and checks the
 * licence key gate and explorer shutdown. A startup_run object is created inside the new domain
 * and called through its proxy. It writes or removes the key file, writes a config for the
 * Calendar folder and loads the add-in. It then returns the message boxes shown plus how many
 * folders got registered. "folders: 0" thus means startup stopped before registering the
 * configured Calendar folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using outlook_dav;
using outlook_stub;
using Xunit;
using ol = Microsoft.Office.Interop.Outlook;

namespace tests
{
    /// <summary>
    /// Loads the add-in in a domain of its own, as the host does at each Outlook start, with
    /// the given key file (null: none) and a config file for the Calendar folder, so startup
    /// would register it if the licence gate let it through.
    /// </summary>
    public class startup_run : MarshalByRefObject
    {
        public string[] start(string key, string data_home)
        {
            // Set inside the new domain before any path lookup, to the value the calling domain
            // passes in.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data_home);
            string key_file = ThisAddIn.get_program_data_path() + "key2.outlook_dav";
            // A null key removes any leftover key file, which gives the no-key case.
            if (key != null)
                File.WriteAllText(key_file, key);
            else
                File.Delete(key_file);
            string config = null;
            try
            {
                add_in_host h = null;
                int folders = ui.run(() =>
                {
                    h = new add_in_host();
                    ol.MAPIFolder top = h.application.Session.Folders.GetFirst();
                    ol.MAPIFolder calendar = top.Folders.GetFirst();
                    // Walks the first store's subfolders until it reaches the one named
                    // "Calendar".
                    while (calendar.Name != "Calendar")
                        calendar = top.Folders.GetNext();
                    config = Ribbon2.get_config_filename((ol.Folder)calendar);
                    // The url points at port 1, not at the Radicale server; only the folder's
                    // registration is counted, not a sync.
                    File.WriteAllText(config, "{\"url\":\"http://127.0.0.1:1/test/cal/\",\"user\":\"test\",\"pwd\":\"!test\",\"sync_ival\":60}");
                    h.load();
                    // Reads the private folder lists a_folders, t_folders and c_folders by
                    // reflection and sums their counts, so one registered Calendar folder would
                    // give 1.
                    return new[] { "a_folders", "t_folders", "c_folders" }.Sum(n => ((System.Collections.ICollection)typeof(ThisAddIn).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.add_in)).Count);
                });
                return ui.take_boxes().Concat(new[] { "folders: " + folders }).ToArray();
            }
            finally
            {
                // Both files are removed even if startup throws, so later runs see no stale key or
                // config.
                File.Delete(key_file);
                if (config != null)
                    File.Delete(config);
            }
        }

        /// <summary>
        /// Loads the add-in, shows the stand-in explorer and closes it; returns what the add-in
        /// logged meanwhile.
        /// </summary>
        public string close_explorer(string data_home)
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data_home);
            return ui.run(() =>
            {
                var h = new add_in_host();
                h.load();
                // Only trace lines written from showing the explorer through closing it are
                // returned.
                int start = ui.trace().Length;
                var explorer = new explorer_form(h);
                explorer.Show();
                explorer.Close();
                return ui.trace().Substring(start);
            });
        }

        static startup_run in_new_domain()
        {
            AppDomain d = AppDomain.CreateDomain("outlook", null, AppDomain.CurrentDomain.SetupInformation);
            // An instance of this MarshalByRefObject created this way lives in the new domain and
            // is called through a proxy; its string results come back to the caller.
            return (startup_run)d.CreateInstanceAndUnwrap(typeof(startup_run).Assembly.FullName, typeof(startup_run).FullName);
        }

        public static string closed_explorer_log()
        {
            ui.take_boxes();
            return in_new_domain().close_explorer(Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        }

        public static string[] in_new_domain(string key)
        {
            var run = in_new_domain();
            // This take_boxes runs in the calling domain and clears the boxes collected there
            // before the run.
            ui.take_boxes();
            return run.start(key, Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        }
    }

    public class start_tests
    {
        const string caption = "pelbeFen Outlook DAV: ";

        [Fact]
        public void startup_without_key_stops_at_the_expiry_message()
        {
            var boxes = startup_run.in_new_domain(null);
            // No key file gives one expiry box, and no folder is registered.
            Assert.Equal(new[] { caption + "This version of pelbeFen Outlook DAV is expired.\nPlease check www.pelbefen.de for a newer version", "folders: 0" }, boxes);
            Assert.Contains("----- Startup -----", ui.trace());
        }

        [Fact]
        public void closing_the_explorer_raises_shutdown()
        {
            Assert.Contains("shutdown complete", startup_run.closed_explorer_log());
        }

        [Fact]
        public void key_without_signature_is_refused()
        {
            Assert.Equal(new[] { caption + "No signature", "folders: 0" }, startup_run.in_new_domain("type=2\nid=1\n"));
        }

        [Fact]
        public void key_with_a_signature_that_does_not_match_is_refused()
        {
            // 256 copies of "5A" form a 512-character signature that is well formed but does not
            // verify.
            string signature = string.Concat(Enumerable.Repeat("5A", 256));
            Assert.Equal(new[] { caption + "Invalid signature", "folders: 0" }, startup_run.in_new_domain("type=2\nid=1\n__signature=" + signature + "\n"));
        }

        [Fact]
        public void key_with_an_odd_signature_shows_the_exception_then_refuses()
        {
            // A three-character signature, an odd length, makes check_key throw. Its message box
            // comes first, followed by the "Exception" box and then no folders.
            var boxes = startup_run.in_new_domain("type=2\nid=1\n__signature=5A5\n");
            Assert.Equal(3, boxes.Length);
            Assert.StartsWith(caption + "check_key: ", boxes[0]);
            Assert.Equal(new[] { caption + "Exception", "folders: 0" }, boxes.Skip(1));
        }
    }
}
