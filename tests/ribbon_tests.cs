/*
 * Drives the ribbon callbacks by name through add_in.host.call_with_context, passing an Outlook
 * folder as the context. The tests check labels, visibility, folder registration, and how a
 * folder's config file steers the next sync. Sync effects are read from the trace: a test records
 * the trace length, syncs and keeps only the new part. folder_log then cuts that part down to a
 * single folder's section.
 */
using System;
using System.IO;
using outlook_dav;
using Xunit;
using ol = Microsoft.Office.Interop.Outlook;

namespace tests
{
    public class ribbon_tests
    {
        static string label(ol.Folder f)
        {
            // Returns the text the folder context label callback gives for f.
            return (string)add_in.host.call_with_context("folder_context_get_label", f);
        }

        [Fact]
        public void explorer_gets_the_ribbon_and_enabled_sync_buttons()
        {
            var host = add_in.host;
            Assert.Contains("id=\"sync_button_calendar\"", host.ribbon_xml);
            Assert.Contains("idMso=\"ContextMenuFolder\"", host.ribbon_xml);
            // The mail read inspector gets an empty custom UI, while the explorer's ribbon XML
            // holds the buttons checked above.
            Assert.Equal("", host.ribbon.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            // Even with a null context, the sync button callback must report enabled.
            Assert.True((bool)ui.run(() => host.call_with_context("is_sync_button_enabled", null)));
        }

        [Fact]
        public void folder_context_label_follows_type_and_config()
        {
            ui.run(() =>
            {
                var calendar = add_in.new_folder("labels", ol.OlDefaultFolders.olFolderCalendar);
                var tasks = add_in.new_folder("labels", ol.OlDefaultFolders.olFolderTasks);
                var contacts = add_in.new_folder("labels", ol.OlDefaultFolders.olFolderContacts);
                var inbox = add_in.new_folder("labels", ol.OlDefaultFolders.olFolderInbox);
                // Calendar and task folders share the CalDAV label; contact folders get the
                // CardDAV one.
                Assert.Equal("Enable sync with CalDAV", label(calendar));
                Assert.Equal("Enable sync with CalDAV", label(tasks));
                Assert.Equal("Enable sync with CardDAV", label(contacts));
                // The context entry shows for a contacts folder but not for an inbox.
                Assert.True((bool)add_in.host.call_with_context("IsVisible", contacts));
                Assert.False((bool)add_in.host.call_with_context("IsVisible", inbox));
                add_in.write_config(calendar, radicale.url("x/"));
                add_in.write_config(contacts, radicale.url("x/"));
                // Once a folder has a config file, its label switches from enabling sync to
                // configuring it.
                Assert.Equal("Config CalDAV Sync", label(calendar));
                Assert.Equal("Config CardDAV Sync", label(contacts));
            });
        }

        [Fact]
        public void context_click_registers_the_folder_for_the_next_sync()
        {
            ui.run(() =>
            {
                var folder = add_in.new_folder("enable", ol.OlDefaultFolders.olFolderCalendar);
                var contacts = add_in.new_folder("enable", ol.OlDefaultFolders.olFolderContacts);
                // The first click must add exactly one callback error.
                int errors = add_in.host.callback_errors.Count;
                add_in.host.call_with_context("on_folder_context_click", folder);
                // folder_setup.hta is started through mshta, which this machine lacks
                Assert.Equal(errors + 1, add_in.host.callback_errors.Count);
                // a second click, the setup dialog having been closed unsaved, registers no second folder
                add_in.host.call_with_context("on_folder_context_click", folder);
                // Contacts is also clicked twice. The sync below must log each folder exactly
                // once, which shows that repeated clicks register a folder only once.
                add_in.host.call_with_context("on_folder_context_click", contacts);
                add_in.host.call_with_context("on_folder_context_click", contacts);
                // The trace length before the sync, so only the lines this sync writes are
                // searched.
                int start = ui.trace().Length;
                add_in.sync();
                string log = ui.trace().Substring(start);
                // The parentheses are escaped because the log line reads "sync <name> (manual)".
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "sync " + folder.Name + @" \(manual\)"));
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(log, "sync " + contacts.Name + @" \(manual\)"));
            });
        }

        /// <summary>
        /// Registers a folder, writes its config and syncs; returns what the sync logged.
        /// </summary>
        static string sync_with_config(ol.Folder folder, string config)
        {
            // The click registers the folder before any config is written; with config null no
            // file is written at all.
            add_in.host.call_with_context("on_folder_context_click", folder);
            if (config != null)
                File.WriteAllText(Ribbon2.get_config_filename(folder), config);
            int start = ui.trace().Length;
            add_in.sync();
            return ui.trace().Substring(start);
        }

        /// <summary>
        /// What one folder's sync logged on the UI thread, up to the next folder's sync.
        /// </summary>
        static string folder_log(string log, ol.Folder folder)
        {
            int start = log.IndexOf("sync " + folder.Name + " (manual)");
            // Searching from start + 1 skips the folder's own line and stops at the next manual or
            // auto sync line of any folder. Without such a line, the rest of the log is returned.
            var next = new System.Text.RegularExpressions.Regex(@"INFO  sync \S+ \((manual|auto)\)").Match(log, start + 1);
            return next.Success ? log.Substring(start, next.Index - start) : log.Substring(start);
        }

        [Fact]
        public void config_rules()
        {
            ui.run(() =>
            {
                // a plain-text password is replaced by its encrypted form
                var folder = add_in.new_folder("config", ol.OlDefaultFolders.olFolderCalendar);
                // The "!" prefix is dropped: the password that decrypts below is "secret", not
                // "!secret".
                string log = sync_with_config(folder, "{\"url\":\"" + radicale.url("none/") + "\",\"user\":\"test\",\"pwd\":\"!secret\",\"sync_ival\":0}");
                string config = File.ReadAllText(Ribbon2.get_config_filename(folder));
                Assert.DoesNotContain("secret", config);
                // Reads pwd back from the rewritten JSON, then decrypts it to compare it with the
                // original.
                string pwd = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(config)["pwd"].ToString();
                Assert.Equal("secret", ThisAddIn.ToInsecureString(ThisAddIn.DecryptString(pwd)));
                Assert.Contains("sync interval: 0", folder_log(log, folder));

                // no config, or one that is not JSON: no sync
                foreach (string bad in new[] { null, "url=x" })
                {
                    folder = add_in.new_folder("config", ol.OlDefaultFolders.olFolderCalendar);
                    log = folder_log(sync_with_config(folder, bad), folder);
                    // No "sync: url:" line in its section means this folder was not synced.
                    Assert.DoesNotContain("sync: url:", log);
                }

                // "*" and "<" are taken off the url
                string cal = radicale.make_calendar("VEVENT");
                folder = add_in.new_folder("config", ol.OlDefaultFolders.olFolderCalendar);
                // The url carries both markers in front, and the log must show the plain url with
                // both removed.
                log = sync_with_config(folder, "{\"url\":\"*<" + radicale.url(cal) + "\",\"user\":\"test\",\"pwd\":\"!test\",\"sync_ival\":60}");
                Assert.Contains("sync: url: " + radicale.url(cal) + ", user: test", log);
                // "*" marks the url as the collection itself: no discovery
                Assert.DoesNotContain("get_set_location for " + radicale.url(cal), ui.trace());

                // a Google DAV url
                folder = add_in.new_folder("config", ol.OlDefaultFolders.olFolderCalendar);
                log = sync_with_config(folder, "{\"url\":\"https://www.google.com/calendar/dav/test@gmail.example/events/\",\"user\":\"test\",\"pwd\":\"!test\",\"sync_ival\":0}");
                Assert.Contains("is_google", folder_log(log, folder));
            });
        }
    }
}
