/*
 * Runs the add-in's built-in self-tests and its test import, and fails if they show any message
 * box other than the expected ones. Each test first calls ui.take_boxes to discard boxes collected
 * earlier, so only boxes from its own run are checked.
 */
using System.IO;
using outlook_dav;
using Xunit;

namespace tests
{
    /// <summary>
    /// The add-in's own checks, which report a failure only by message box.
    /// </summary>
    public class self_tests
    {
        [Fact]
        public void do_all_tests_show_no_failure()
        {
            var host = add_in.host;
            ui.take_boxes();
            // do_all_tests must return true and also show no box.
            Assert.True(ui.run(() => host.add_in.do_all_tests()));
            Assert.Empty(ui.take_boxes());
        }

        [Fact]
        public void server_tests_show_no_failure()
        {
            var host = add_in.host;
            ui.take_boxes();
            // the self-test's GET of www.dav-test.example goes through the system proxy
            string proxy = System.Environment.GetEnvironmentVariable("http_proxy");
            // The port returned by web_stub.web_server.start(0) goes into the proxy url. The
            // previous value is restored in finally even if the run throws; a null value removes
            // the variable again.
            System.Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + web_stub.web_server.start(0) + "/");
            try
            {
                ui.run(() => host.add_in.run_all_server_tests(host.application.Session.Folders));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("http_proxy", proxy);
            }
            Assert.Empty(ui.take_boxes());
        }

        [Fact]
        public void read_test_items_imports_test_ics_and_vcf()
        {
            var host = add_in.host;
            ui.take_boxes();
            string dir = ThisAddIn.get_appdata_path();
            // The directory path is joined directly with the file names, and both files are
            // deleted in finally whether or not the import succeeds.
            File.WriteAllText(dir + "test.ics", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:t-1\r\nDTSTART:20261215T100000Z\r\nDTEND:20261215T110000Z\r\nSUMMARY:test\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
            File.WriteAllText(dir + "test.vcf", "BEGIN:VCARD\r\nVERSION:2.1\r\nN:Sample;Tom\r\nFN:Tom Sample\r\nEND:VCARD\r\n");
            try
            {
                ui.run(() => host.add_in.read_test_items());
            }
            finally
            {
                File.Delete(dir + "test.ics");
                File.Delete(dir + "test.vcf");
            }
            // Exactly two boxes in this order, the calendar file first, each naming the file's
            // full path.
            Assert.Equal(new[] { "pelbeFen Outlook DAV: " + dir + "test.ics imported successfully", "pelbeFen Outlook DAV: " + dir + "test.vcf imported successfully" }, ui.take_boxes());
        }
    }
}
