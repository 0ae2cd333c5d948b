/*
 * Checks CalDAV task sync in both directions against a calendar collection that accepts VTODO and
 * VEVENT. xUnit builds a new instance for each test, so each test gets a new collection and a
 * tasks folder enabled for it.
 */
using System;
using System.Linq;
using Xunit;
using ol = Microsoft.Office.Interop.Outlook;

namespace tests
{
    public class task_sync_tests
    {
        string cal = radicale.make_calendar("VTODO", "VEVENT");
        ol.Folder folder;

        public task_sync_tests()
        {
            ui.run(() =>
            {
                folder = add_in.new_folder("tasks", ol.OlDefaultFolders.olFolderTasks);
                add_in.enable(folder, radicale.url(cal));
            });
        }

        [Fact]
        public void local_task_reaches_the_server_as_vtodo()
        {
            ui.run(() =>
            {
                var t = (ol.TaskItem)add_in.host.application.CreateItem(ol.OlItemType.olTaskItem);
                t.Subject = "write report";
                t.StartDate = new DateTime(2026, 12, 20, 9, 0, 0);
                t.DueDate = new DateTime(2026, 12, 22, 17, 0, 0);
                t.Status = ol.OlTaskStatus.olTaskInProgress;
                t.PercentComplete = 40;
                t.Move(folder);
                add_in.sync();
                // The collection is new for this test, so the synced task must be its only entry.
                string todo = radicale.text(radicale.entries(cal).Single());
                Assert.Contains("BEGIN:VTODO", todo);
                Assert.Contains("SUMMARY;LANGUAGE=en-us:write report", todo);
                // The due time is set in local time and must be sent in UTC, e.g. 17:00 local at
                // UTC+1 gives "DUE:20261222T160000Z".
                Assert.Contains("DUE:" + new DateTime(2026, 12, 22, 17, 0, 0).ToUniversalTime().ToString("yyyyMMddTHHmmssZ"), todo);
                // In progress maps to IN-PROCESS, and the percentage is sent unchanged.
                Assert.Contains("STATUS:IN-PROCESS", todo);
                Assert.Contains("PERCENT-COMPLETE:40", todo);
            });
        }

        [Fact]
        public void completed_server_todo_arrives_completed_and_events_stay_out()
        {
            ui.run(() =>
            {
                radicale.request("PUT", cal + "done.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VTODO\r\nUID:done-1\r\nDTSTAMP:20261210T080000Z\r\n" +
                    "SUMMARY:paid the bill\r\nSTATUS:COMPLETED\r\nCOMPLETED:20261210T090000Z\r\nPERCENT-COMPLETE:100\r\nEND:VTODO\r\nEND:VCALENDAR\r\n").EnsureSuccessStatusCode();
                // An event in the same collection: the Single call below fails if the sync imports
                // it into the tasks folder.
                radicale.request("PUT", cal + "event.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VEVENT\r\nUID:event-1\r\nDTSTAMP:20261210T080000Z\r\n" +
                    "DTSTART:20261215T100000Z\r\nDTEND:20261215T110000Z\r\nSUMMARY:an event\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n").EnsureSuccessStatusCode();
                add_in.sync();
                var t = folder.Items.Cast<ol.TaskItem>().Single();
                Assert.Equal("paid the bill", t.Subject);
                Assert.Equal(ol.OlTaskStatus.olTaskComplete, t.Status);
                // COMPLETED is 09:00 UTC, and the local DateCompleted must equal that time
                // converted to local time.
                Assert.Equal(new DateTime(2026, 12, 10, 9, 0, 0, DateTimeKind.Utc).ToLocalTime(), t.DateCompleted);
            });
        }
    }
}
