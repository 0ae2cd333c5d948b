/*
 * xUnit tests of the add-in's two-way sync between an Outlook calendar folder and a calendar
 * collection made through radicale. They cover new, changed and deleted local appointments
 * reaching the server, server changes reaching the folder, the server copy winning a conflict,
 * timer sync of a folder found at startup, and a sync with nothing changed touching nothing. xUnit
 * builds a fresh instance of the class for each test, so every test gets its own collection from
 * the field initializer and its own folder from the constructor. Each test body runs inside ui.run
 * and starts syncs with add_in.sync before comparing the folder with what radicale returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using outlook_dav;
using Xunit;
using ol = Microsoft.Office.Interop.Outlook;

namespace tests
{
    public class calendar_sync_tests
    {
        /// <summary>
        /// A new VEVENT collection for each test instance, so events from one test never show up in
        /// another.
        /// </summary>
        string cal = radicale.make_calendar("VEVENT");
        ol.Folder folder;

        public calendar_sync_tests()
        {
            ui.run(() =>
            {
                folder = add_in.new_folder("calendar", ol.OlDefaultFolders.olFolderCalendar);
                add_in.enable(folder, radicale.url(cal));
            });
        }

        /// <summary>
        /// DTSTART and DTEND are in UTC (the Z suffix), so a test has to turn them into local time
        /// before comparing them with an item's Start.
        /// </summary>
        static string ics(string uid, string summary)
        {
            return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTAMP:20261214T100000Z\r\n" +
                "DTSTART:20261215T100000Z\r\nDTEND:20261215T110000Z\r\nSUMMARY:" + summary + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        }

        /// <summary>
        /// Reads the folder afresh on every call, so tests call it again after each sync instead of
        /// keeping an old list.
        /// </summary>
        List<ol.AppointmentItem> items()
        {
            return folder.Items.Cast<ol.AppointmentItem>().ToList();
        }

        ol.AppointmentItem add_local(string subject)
        {
            // The item is made by the application and only joins the test folder through Move; the
            // item that Move returns is the one the tests keep.
            var a = (ol.AppointmentItem)add_in.host.application.CreateItem(ol.OlItemType.olAppointmentItem);
            a.Subject = subject;
            a.Start = new DateTime(2026, 12, 16, 12, 0, 0);
            a.End = a.Start.AddHours(1);
            return (ol.AppointmentItem)a.Move(folder);
        }

        [Fact]
        public void new_local_appointment_is_put_on_the_server()
        {
            ui.run(() =>
            {
                var a = add_local("lunch");
                add_in.sync();
                string href = radicale.entries(cal).Single();
                Assert.Contains("SUMMARY;LANGUAGE=en-us:lunch", radicale.text(href));
                // The relation file holds the item's EntryID, the server href and the etag. The
                // etag is a quoted hex string stored with escaped quotes, so the regex matches
                // text such as "etag":"\"3f2a\"".
                string rel = File.ReadAllText(Ribbon2.get_config_filename(folder, "_rel.txt"));
                Assert.Contains(a.EntryID, rel);
                Assert.Contains("/test/" + href, rel);
                Assert.Matches("\"etag\":\"\\\\\"[0-9a-f]+\\\\\"\"", rel);
            });
        }

        [Fact]
        public void server_changes_reach_the_folder()
        {
            ui.run(() =>
            {
                radicale.request("PUT", cal + "srv.ics", ics("srv-1", "from server")).EnsureSuccessStatusCode();
                add_in.sync();
                Assert.Equal("from server", items().Single().Subject);
                // The server's 10:00 UTC start is converted to local time, so the check holds in
                // any time zone.
                Assert.Equal(new DateTime(2026, 12, 15, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), items().Single().Start);

                radicale.request("PUT", cal + "srv.ics", ics("srv-1", "changed on server")).EnsureSuccessStatusCode();
                add_in.sync();
                Assert.Equal("changed on server", items().Single().Subject);

                radicale.request("DELETE", cal + "srv.ics").EnsureSuccessStatusCode();
                add_in.sync();
                Assert.Empty(items());
                // The backup path puts year and month together without zero-padding, so for month
                // 3 the folder name ends in -3, not -03, then holds the deleted resource under its
                // server file name.
                string backup = ThisAddIn.get_appdata_path() + DateTime.Now.Year + "-" + DateTime.Now.Month + "\\srv.ics";
                Assert.Contains("SUMMARY;LANGUAGE=en-us:changed on server", File.ReadAllText(backup));
            });
        }

        [Fact]
        public void local_change_and_delete_reach_the_server()
        {
            ui.run(() =>
            {
                var a = add_local("meeting");
                add_in.sync();
                string href = radicale.entries(cal).Single();
                // The etag is read before the local edit. The next assertion expects the upload to
                // name this old etag together with the resource URL.
                string etag = radicale.request("GET", href).Headers.ETag.Tag;

                a.Subject = "meeting moved";
                a.Save();
                // Only the trace text added after this point is searched, so lines from the first
                // sync cannot satisfy the check.
                int start = ui.trace().Length;
                add_in.sync();
                Assert.Contains("upload: " + radicale.url(href) + " / " + etag, ui.trace().Substring(start));
                Assert.Contains("SUMMARY;LANGUAGE=en-us:meeting moved", radicale.text(href));

                a.Delete();
                add_in.sync();
                Assert.Empty(radicale.entries(cal));
            });
        }

        [Fact]
        public void conflict_takes_the_server_copy_and_shows_it()
        {
            ui.run(() =>
            {
                var a = add_local("local");
                add_in.sync();
                string href = radicale.entries(cal).Single();
                // The server copy is changed behind the add-in's back while the local copy is also
                // edited, so both sides differ from the last sync.
                radicale.request("PUT", href, radicale.text(href).Replace("SUMMARY;LANGUAGE=en-us:local", "SUMMARY:server")).EnsureSuccessStatusCode();
                a.Subject = "local changed";
                a.Save();
                add_in.sync();
                Assert.Equal("server", items().Single().Subject);
                Assert.Contains("SUMMARY:server", radicale.text(href));
                // Single throws unless exactly one form named inspector shows the server subject.
                // Closing it keeps it from being found by later tests.
                Form inspector = Application.OpenForms.Cast<Form>().Single(f => f.Name == "inspector" && f.Text == "server");
                inspector.Close();
            });
        }

        [Fact]
        public void folder_found_at_startup_syncs_on_its_timer()
        {
            ui.run(() =>
            {
                // startup registers the folders that have a config file, as search_folders finds them
                var parent = add_in.new_folder("startup", ol.OlDefaultFolders.olFolderCalendar);
                var found = (ol.Folder)parent.Folders.Add("found", ol.OlDefaultFolders.olFolderCalendar);
                string cal2 = radicale.make_calendar("VEVENT");
                add_in.write_config(found, radicale.url(cal2));
                var a = (ol.AppointmentItem)add_in.host.application.CreateItem(ol.OlItemType.olAppointmentItem);
                a.Subject = "on time";
                a.Move(found);
                // search_folders is a non-public instance method, so it is reached by reflection.
                // It is handed the parent's subfolders so that it finds the one with a config
                // file.
                typeof(ThisAddIn).GetMethod("search_folders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(add_in.host.add_in, new object[] { parent.Folders });
                // No sync is started by hand here. The test waits, with a limit of 20, until the
                // timer's sync has put the one local item on the server.
                ui.wait(() => radicale.entries(cal2).Count == 1, 20);
                Assert.Contains("sync found (auto)", ui.trace());
            });
        }

        [Fact]
        public void sync_without_changes_changes_nothing()
        {
            ui.run(() =>
            {
                add_local("quiet");
                radicale.request("PUT", cal + "srv.ics", ics("srv-2", "also quiet")).EnsureSuccessStatusCode();
                add_in.sync();
                string before = string.Join(",", radicale.entries(cal).Select(h => radicale.request("GET", h).Headers.ETag.Tag));
                // EntryID joined with the modification ticks changes if an item is replaced or
                // rewritten, so an equal list shows the folder was left alone.
                var ids = items().Select(i => i.EntryID + i.LastModificationTime.Ticks).ToList();
                int start = ui.trace().Length;
                add_in.sync();
                // Besides the trace line, unchanged server etags and unchanged local items show
                // that nothing was uploaded or rewritten.
                Assert.Contains("ctag not changed", ui.trace().Substring(start));
                Assert.Equal(before, string.Join(",", radicale.entries(cal).Select(h => radicale.request("GET", h).Headers.ETag.Tag)));
                Assert.Equal(ids, items().Select(i => i.EntryID + i.LastModificationTime.Ticks));
            });
        }
    }
}
