/*
 * Checks CardDAV contact sync in both directions against a Radicale address book, and checks the
 * add-in's vCard rewriting rules. xUnit builds a new instance for each test, so each test gets a
 * fresh address book and a fresh Outlook contacts folder enabled for it. The sync tests change one
 * side, call add_in.sync and inspect the other side.
 */
using System.Linq;
using outlook_dav;
using Xunit;
using ol = Microsoft.Office.Interop.Outlook;

namespace tests
{
    public class contact_sync_tests
    {
        /// <summary>
        /// Created once per test instance, so entries() in a test sees only the cards of that test.
        /// </summary>
        string book = radicale.make_addressbook();
        ol.Folder folder;

        public contact_sync_tests()
        {
            ui.run(() =>
            {
                folder = add_in.new_folder("contacts", ol.OlDefaultFolders.olFolderContacts);
                add_in.enable(folder, radicale.url(book));
            });
        }

        [Fact]
        public void local_contact_reaches_the_server_as_vcard_3()
        {
            ui.run(() =>
            {
                var c = (ol.ContactItem)add_in.host.application.CreateItem(ol.OlItemType.olContactItem);
                c.FirstName = "Tom";
                c.LastName = "Sample";
                c.Email1Address = "tom@mail.example";
                c.Move(folder);
                add_in.sync();
                string href = radicale.entries(book).Single();
                string card = radicale.text(href);
                Assert.Contains("VERSION:3.0", card);
                // The uploaded card's UID is its server href with "/test/" in front, e.g. href
                // "book_1a2b3c4d/x.vcf" must give "UID:/test/book_1a2b3c4d/x.vcf".
                Assert.Contains("UID:/test/" + href, card);
                // Matches the N line whatever parameters it carries: family name first, then given
                // name.
                Assert.Contains(":Sample;Tom", card);
                Assert.Contains("FN:Tom Sample", card);
                Assert.Contains("EMAIL;TYPE=PREF,INTERNET:tom@mail.example", card);
            });
        }

        [Fact]
        public void server_vcard_arrives_and_its_delete_follows()
        {
            ui.run(() =>
            {
                radicale.request("PUT", book + "jane.vcf", "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:jane-1\r\nN:Doe;Jane;;;\r\nFN:Jane Doe\r\nEMAIL;TYPE=INTERNET:jane@mail.example\r\nEND:VCARD\r\n").EnsureSuccessStatusCode();
                add_in.sync();
                var c = folder.Items.Cast<ol.ContactItem>().Single();
                Assert.Equal("Jane", c.FirstName);
                Assert.Equal("Doe", c.LastName);

                // Once the card is deleted on the server, the next sync must remove the contact
                // locally and leave the folder empty.
                radicale.request("DELETE", book + "jane.vcf").EnsureSuccessStatusCode();
                add_in.sync();
                Assert.Equal(0, folder.Items.Count);
            });
        }

        [Fact]
        public void vcard_rules()
        {
            string s = "BEGIN:VCARD\nVERSION:2.1\nEMAIL;PREF;INTERNET:tom@mail.example\nEND:VCARD\n";
            // A 2.1 card becomes 3.0, and its bare parameters "PREF;INTERNET" become one TYPE
            // list; the LF line ends are kept.
            ThisAddIn.check_vcard(ref s);
            Assert.Equal("BEGIN:VCARD\nVERSION:3.0\nEMAIL;TYPE=PREF,INTERNET:tom@mail.example\nEND:VCARD\n", s);

            s = "BEGIN:VCARD\r\nVERSION:2.1\r\nEMAIL;type=INTERNET;type=HOME:tom@mail.example\r\nEND:VCARD\r\n";
            // Parameters already written as type= stay as they are; only VERSION changes, and CRLF
            // line ends stay CRLF.
            ThisAddIn.check_vcard(ref s);
            Assert.Equal("BEGIN:VCARD\r\nVERSION:3.0\r\nEMAIL;type=INTERNET;type=HOME:tom@mail.example\r\nEND:VCARD\r\n", s);

            s = "NOTE;ENCODING=QUOTED-PRINTABLE:a=\r\n=0D=0A=\r\nb\r\nADR:x=\r\n folded\r\nFN:y=";
            // Only the quoted-printable NOTE has its "=" soft breaks joined, so
            // "a=\r\n=0D=0A=\r\nb" gives "a=0D=0Ab". The ADR line ending in "=" stays split, a
            // trailing "FN:y=" is untouched, and every CRLF becomes LF.
            ThisAddIn.check_line_continuations(ref s);
            Assert.Equal("NOTE;ENCODING=QUOTED-PRINTABLE:a=0D=0Ab\nADR:x=\n folded\nFN:y=", s);
        }
    }
}
