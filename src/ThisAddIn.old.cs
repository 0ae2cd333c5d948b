/*
 * Validates a signed license key file and runs self-tests of calendar folder synchronization
 * against a mock DAV server. check_key reads key=value lines, rebuilds the signed text, checks an
 * RSA signature over its SHA-512 hash with an embedded public key, and then applies rules by key
 * type; type "1" keys can be fetched again from a key server, which rewrites the file, and are
 * checked once more. run_all_server_tests calls test_folder_operations for each server config and
 * flag combination. Each run recreates an Outlook calendar folder, wraps it in a dav_folder, and
 * checks item counts, etags and hrefs after local and server-side add, modify and delete,
 * including that a repeated sync makes no server operations.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MSOUTLOOK = Microsoft.Office.Interop.Outlook;

namespace outlook_dav
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of s with SHA-512 and returns the 64 hash bytes decoded as UTF-8
        /// text, not as hex; byte_array_to_hex gives the hex form.
        /// </summary>
        public static string sha512_hash(string s)
        {
            byte[] hash = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(s));
            return Encoding.UTF8.GetString(hash);
        }

        public static string byte_array_to_hex(byte[] b)
        {
            // BitConverter writes each byte as two uppercase hex digits joined by dashes; removing
            // the dashes turns {0x0A, 0xFF} into "0A-FF" and then "0AFF".
            return BitConverter.ToString(b).Replace("-", "");
        }

        /// <summary>
        /// Reads two characters per byte in base 16, so "0AFF" becomes {0x0A, 0xFF}. An odd length
        /// makes the last Substring throw, and a non-hex pair makes Convert.ToByte throw;
        /// do_check_key reports either as "Exception".
        /// </summary>
        public static byte[] hex_to_byte_array(string s)
        {
            int len = s.Length;
            byte[] bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
                bytes[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// The 2048-bit size only seeds a fresh key, which FromXmlString then replaces with the
        /// modulus and exponent in k; with only those two values the provider can verify signatures
        /// but cannot sign.
        /// </summary>
        static RSACryptoServiceProvider rsa_from_key_string(string k)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            rsa.FromXmlString(k);
            return rsa;
        }

        /// <summary>
        /// Asks the key server for a new key for this serial and id, appended unescaped to the
        /// query. On success the text after the leading "+" overwrites the key file at pfn. The new
        /// content is not checked here; do_check_key reads it again after a successful call. On
        /// failure msg explains why and the file is left as it was.
        /// </summary>
        static bool renew_key(string pfn, string serial, string id, ref string msg)
        {
            string url = "http://license.example/scripts/license.jss?cmd=renew&prod=1&serial=" + serial + "&id=" + id;
            string resp = null;
            try
            {
                // GetResponse throws on network errors and on HTTP error statuses; the empty catch
                // turns both into a null resp and the "Key server not available" result.
                StreamReader reader = new StreamReader(System.Net.WebRequest.Create(url).GetResponse().GetResponseStream());
                resp = reader.ReadToEnd();
                reader.Close();
            }
            catch
            {
            }

            if (resp == null)
            {
                msg = "Key server not available";
                return false;
            }
            // Only a reply that starts with "+" counts as a new key; any other reply is shown to
            // the user inside msg.
            if (!resp.StartsWith("+"))
            {
                msg = "Renew key failed: " + resp;
                return false;
            }

            // Drops the "+" marker, so a reply of "+end=5" writes "end=5" to the file.
            resp = resp.Remove(0, 1);
            StreamWriter outfile = new StreamWriter(pfn);
            outfile.Write(resp);
            outfile.Close();
            return true;
        }

        static string get_full_id()
        {
            return "0815";
        }

        static string get_sw_id()
        {
            return "4711";
        }

        /// <summary>
        /// Parses the key file into a dictionary. Line endings may be CRLF, CR or LF. Lines without
        /// '=' are skipped. The split is at the first '=', so values may contain '='. Keys that are
        /// empty or start with ';' are comment lines. A repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> read_license_key_file(string pfn)
        {
            string signature = null;
            StreamReader reader = new StreamReader(pfn);
            string content = reader.ReadToEnd();
            reader.Close();

            string[] lines = new Regex("\\r\\n|\\r|\\n").Split(content);
            Dictionary<string, string> vals = new Dictionary<string, string>();

            foreach (string line in lines)
            {
                int idx = line.IndexOf('=');
                if (idx == -1)
                    continue;
                // Trimming here means "a = 1" and "a=1" give the same entry and the same signed
                // text.
                string key = line.Substring(0, idx).Trim();
                string val = line.Substring(idx + 1).Trim();
                if (String.IsNullOrEmpty(key) || key[0] == ';')
                    continue;
                if (key == "__signature")
                    signature = val;
                else
                    vals[key] = val;
            }

            // text that is covered by the signature
            string text = "";
            // The signed text is rebuilt in normalized "key=value\n" form from the parsed entries,
            // not read as raw file bytes. Comments, blank lines, spacing and line-ending style
            // therefore do not affect the signature check.
            foreach (KeyValuePair<string, string> kv in vals)
                text = text + kv.Key + "=" + kv.Value + "\n";

            // __text is added after the loop, so it is never part of its own text. A "__text" line
            // in the file is still included in the signed text, but its value in vals is replaced
            // here.
            vals["__text"] = text;
            // A missing or empty signature adds no __signature entry, so do_check_key reads it as
            // null and reports "No signature".
            if (!String.IsNullOrEmpty(signature))
                vals["__signature"] = signature;
            return vals;
        }

        /// <summary>
        /// Checks run in a fixed order: file exists, signature present, RSA verification, then
        /// rules by type. The renew flag allows at most one renewal: the recursive check after a
        /// renewal passes false. Any exception from file reading, hex parsing or numeric conversion
        /// of end lands in the outer catch.
        /// </summary>
        static bool do_check_key(string key_pfn, out string msg, bool renew)
        {
            msg = null;
            try
            {
                if (!File.Exists(key_pfn))
                {
                    msg = "License key not found";
                    return false;
                }

                string signature = null;
                string text = null;
                Dictionary<string, string> vals = read_license_key_file(key_pfn);
                vals.TryGetValue("__signature", out signature);
                vals.TryGetValue("__text", out text);

                if (signature == null)
                {
                    msg = "No signature";
                    return false;
                }

                // The hex signature is checked with the embedded public key against the SHA-512
                // hash of the normalized text; a changed value or an added or removed key makes
                // VerifyHash fail.
                byte[] hash = SHA512.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
                byte[] sig = hex_to_byte_array(signature);
                if (!rsa_from_key_string("<RSAKeyValue><Modulus>1NBE3zHRJ62OdyFR0SE2KbXdQAxYnjoa9PFe45+Z4yP4TTJ2GrB8BcD+mLBmIkI+WBQ2ub89tyEHE5dIpQKVwkFwL8EkaBVHzkjnBBZk4+0hG4nny14YP4vkKNg8w0Msh7z1Add+uYnn4bNPbMy088jeP31ATFUwUaa1mMK6XOlAJ4vnHOF54CzZBx0ShB9ujxwviey9JtDAR5k+5uAno4pZ2GRw3uBYlJLRJyDk8WiUwvp43O53plWDN2phMDeVN9OeKws1DQWMX15RuYwqEQGp6UJWBk3aomidJC6WIM4KkTj5k/IUjZb76U65azs1ftwvcFtl9lGBIasip/lLlw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>").VerifyHash(hash, CryptoConfig.MapNameToOID("SHA512"), sig))
                {
                    msg = "Invalid signature";
                    return false;
                }

                // seconds since 2014-01-01
                TimeSpan since = DateTime.Now - new DateTime(2014, 1, 1);
                // now_secs and the numeric end values of types "1" and other types are both in
                // seconds from the same epoch. A non-numeric end makes Convert.ToInt32 throw,
                // which is reported as "Exception".
                int now_secs = (int)since.TotalSeconds;

                string end = null;
                string type = null;
                string id = null;
                vals.TryGetValue("end", out end);
                vals.TryGetValue("type", out type);
                vals.TryGetValue("id", out id);

                // The serial value from the registry is used only when a renewal request is sent.
                string serial = get_reg_key("Software\\pelbeFen\\Outlook_dav", "Software\\Wow6432Node\\pelbeFen\\Outlook_dav", "serial");
                string my_id;

                // Type "2" keys skip the id check and have no renewal. Their end is a date string
                // read with DateTime.Parse, which depends on the current culture. Without an end
                // the key never expires.
                if (type == "2")
                {
                    if (end != null)
                    {
                        DateTime end_date;
                        try
                        {
                            end_date = DateTime.Parse(end);
                        }
                        catch
                        {
                            msg = "Unrecognized end date";
                            return false;
                        }
                        // An end date equal to the current moment already counts as expired.
                        if (end_date <= DateTime.Now)
                        {
                            msg = "License expired";
                            return false;
                        }
                    }
                    msg = "OK";
                    return true;
                }

                if (type == "1")
                {
                    my_id = get_full_id();
                    // && binds tighter than ||, so this is an id mismatch, or an end that is set
                    // and earlier than now_secs. Either one leads to expiry or renewal.
                    if (my_id != id || end != null && Convert.ToInt32(end) < now_secs)
                    {
                        if (!renew)
                        {
                            msg = "License expired";
                            return false;
                        }
                        msg = "Renew problem";
                        // After a successful renewal the rewritten file is checked again with
                        // renewal off, so a new key that still fails reports "License expired" and
                        // does not loop.
                        if (renew_key(key_pfn, serial, id, ref msg))
                            return do_check_key(key_pfn, out msg, false);
                        return false;
                    }

                    // renew in advance, two days before expiry
                    string renew_msg = null;
                    // 172800 is 2 × 86400 seconds. For example, end = now_secs + 3600 falls inside
                    // this window, so a renewal is tried, but its result is ignored and the
                    // current key still returns OK; any rewritten file takes effect on the next
                    // check.
                    if (end != null && Convert.ToInt32(end) < now_secs + 172800)
                        renew_key(key_pfn, serial, id, ref renew_msg);
                }
                else
                {
                    // Every type other than "1" and "2", including a missing type, takes this
                    // path. The id must match get_sw_id, and a past end expires the key with no
                    // renewal.
                    my_id = get_sw_id();
                    if (id != my_id)
                    {
                        msg = "Key mismatch";
                        return false;
                    }
                    if (end != null && Convert.ToInt32(end) < now_secs)
                    {
                        msg = "Shareware expired";
                        return false;
                    }
                }

                msg = "OK";
                return true;
            }
            catch (Exception e)
            {
                // Shows exception details in a message box and then reports failure, so check_key
                // never throws to its caller.
                MessageBox.Show("check_key: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                msg = "Exception";
                return false;
            }
        }

        /// <summary>
        /// Entry point that allows one renewal attempt.
        /// </summary>
        static bool check_key(string key_pfn, out string msg)
        {
            return do_check_key(key_pfn, out msg, true);
        }

        /// <summary>
        /// Walks the collection with GetFirst/GetNext and counts a 1-based index, because Remove
        /// takes an index rather than a folder. Only the first folder with a matching name is
        /// removed. The walk stops early if an entry does not cast to Folder.
        /// </summary>
        void delete_folder(MSOUTLOOK.Folders folders, string name)
        {
            int idx = 1;
            for (MSOUTLOOK.Folder f = folders.GetFirst() as MSOUTLOOK.Folder; f != null; f = folders.GetNext() as MSOUTLOOK.Folder)
            {
                if (f.Name == name)
                {
                    folders.Remove(idx);
                    return;
                }
                ++idx;
            }
        }

        /// <summary>
        /// Phase one syncs local add, modify and delete to the mock server. Phase two makes the
        /// same changes on the server and syncs them into Outlook. After each step a second
        /// check_local_folder must issue no server operations. A failure shows a message box and
        /// returns before the folder is deleted at the end, which is why each run starts with
        /// delete_folder.
        /// </summary>
        public void test_folder_operations(MSOUTLOOK.Folders folders, string name, string config, bool no_etag, bool upload_rename)
        {
            // go to Inbox (root node)
            folders = folders.GetFirst().Folders;

            // delete folder, possibly from failed previous test run
            delete_folder(folders, name);

            // create folder
            MSOUTLOOK.Folder folder = folders.Add(name, MSOUTLOOK.OlDefaultFolders.olFolderCalendar) as MSOUTLOOK.Folder;

            // create DAV folder

            dav_folder<MSOUTLOOK.AppointmentItem> dav = new dav_folder<MSOUTLOOK.AppointmentItem>(folder, lgr, this, current_context, config);

            // Joins the dav.is_google value and the two flags with "/", so a message such as
            // "False/True/False" shows which combination failed.
            string test_name = dav.is_google + "/" + no_etag + "/" + upload_rename;

            // create some well-defined entry
            DateTime now = DateTime.Now;
            // Builds a one-hour event. Times are written in UTC with a Z suffix. The summary
            // "test" is what later checks search for, with either an en-gb or en-us language tag.
            DateTime then = now.AddHours(1.0);
            String value =
                "BEGIN:VCALENDAR\n" +
                "X-MS-OLK-FORCEINSPECTOROPEN:TRUE\n" +
                "VERSION:2.0\n" +
                "BEGIN:VEVENT\n" +
                "DTEND:" + then.ToUniversalTime().ToString("yyyyMMddTHHmmssZ") + "\n" +
                "DTSTART:" + now.ToUniversalTime().ToString("yyyyMMddTHHmmssZ") + "\n" +
                "SUMMARY;LANGUAGE=en-gb:test\n" +
                "END:VEVENT\n" +
                "END:VCALENDAR\n";

            MSOUTLOOK.AppointmentItem item = null;

            // test add, modify, delete - with the mock server

            try
            {
                // init resets the mock server before each phase, and the upload flags are set
                // after the reset so they are not cleared.
                dav.mock_serv.init();

                dav.mock_serv.no_etag_on_upload = no_etag;
                dav.mock_serv.rename_uploads = upload_rename;

                // A first sync on the still empty folder sets up sync state before any item
                // exists.
                dav.check_local_folder(true);

                // put a new appointment into the folder

                string pfn = get_tmp_file_name() + ".ics";

                StreamWriter outfile = new StreamWriter(pfn);
                outfile.Write(value);
                outfile.Close();
                // The calendar text goes through a temporary .ics file because OpenSharedItem
                // needs a file path. The file is deleted once the item is open, and the item is
                // moved into the test folder.
                item = Application.Session.OpenSharedItem(pfn);
                System.IO.File.Delete(pfn);

                item.Move(folder);

                // upload to server
                item = folder.Items.GetFirst();

                // After the move the item is fetched again from the folder, so this sync should
                // upload it and set its href and etag properties.
                dav.check_local_folder(true);

                string href1 = dav.get_user_property(item, "href");

                if (String.IsNullOrEmpty(href1))
                    throw new test_exception(test_name + ": test_folder_operations failed 1");

                // The stored href is a server path, so the mock server key is built from the
                // scheme and host of set_url followed by href.
                Uri server_url1 = new Uri(dav.set_url);
                string server_abs_path1 = server_url1.Scheme + "://" + server_url1.Host + href1;
                string ics_value1 = dav.mock_serv.get_entry(server_abs_path1);

                if (ics_value1.IndexOf("SUMMARY;LANGUAGE=en-gb:test") == -1 && ics_value1.IndexOf("SUMMARY;LANGUAGE=en-us:test") == -1)
                    throw new test_exception(test_name + ": test_folder_operations failed 2");

                string etag1 = dav.get_user_property(item, "etag");

                // now the etags must match

                if (etag1 != dav.mock_serv.get_etag(server_abs_path1))
                    throw new test_exception(test_name + ": run_all_server_tests failed 3");
                if (dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": run_all_server_tests failed 3.1");

                // check item count in folder:

                int op_cnt3 = dav.mock_serv.get_op_cnt();

                // With nothing changed, this sync must not add to the mock server's operation
                // count.
                dav.check_local_folder(true);

                if (dav.mock_serv.get_op_cnt() != op_cnt3)
                    throw new test_exception(test_name + ": run_all_server_tests failed #op_cnt1");

                if (folder.Items.Count != 1)
                    throw new test_exception(test_name + ": run_all_server_tests failed #itm_cnt1");
                if (dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": run_all_server_tests failed #itm_cnt1.1");

                // modify to the past, or sync wont pick it up..

                href_key hkey1 = new href_key(href1);

                // local_items is keyed by href_key; moving the stored time back one minute makes
                // the subject change count as newer.
                dav.local_items[hkey1].last_modified = dav.local_items[hkey1].last_modified.AddMinutes(-1.0);

                item.Subject = "xtesty";
                item.Save();

                dav.check_local_folder(true);
                // With rename_uploads the server gives the re-uploaded entry a new href, so the
                // href must change and later checks use the new path; without it the href must
                // stay the same.
                if (upload_rename)
                {
                    if (href1 == dav.get_user_property(item, "href"))
                        throw new test_exception(test_name + ": test_folder_operations failed 4.1");

                    // get ready for the next round of tests
                    href1 = dav.get_user_property(item, "href");
                    server_abs_path1 = server_url1.Scheme + "://" + server_url1.Host + href1;
                }
                else if (href1 != dav.get_user_property(item, "href"))
                    throw new test_exception(test_name + ": test_folder_operations failed 4");

                ics_value1 = dav.mock_serv.get_entry(server_abs_path1);
                if (ics_value1.IndexOf("SUMMARY;LANGUAGE=en-gb:xtesty") == -1 && ics_value1.IndexOf("SUMMARY;LANGUAGE=en-us:xtesty") == -1)
                    throw new test_exception(test_name + ": test_folder_operations failed 5");

                // etag must match server's etag
                if (dav.get_user_property(item, "etag") != dav.mock_serv.get_etag(server_abs_path1))
                    throw new test_exception(test_name + ": test_folder_operations failed 6");

                // After the modification the new etag must differ from the first etag, both on the
                // item and on the server.
                if (etag1 == dav.get_user_property(item, "etag") || etag1 == dav.mock_serv.get_etag(server_abs_path1))
                    throw new test_exception(test_name + ": test_folder_operations failed 6.1");

                if (folder.Items.Count != 1 || dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": run_all_server_tests failed 6.2");

                // is the etag truely stable?
                etag1 = dav.get_user_property(item, "etag");

                // test spurious ops
                op_cnt3 = dav.mock_serv.get_op_cnt();

                dav.check_local_folder(true);

                if (dav.mock_serv.get_op_cnt() != op_cnt3)
                    throw new test_exception(test_name + ": run_all_server_tests failed #op_cnt2");

                if (folder.Items.Count != 1 || dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": run_all_server_tests failed #itm_cnt2");

                if (dav.mock_serv.get_etag(server_abs_path1) != etag1 || dav.get_user_property(item, "etag") != etag1)
                    throw new test_exception(test_name + ": run_all_server_tests failed #itm_cnt2.1");

                // now delete it

                item.Delete();
                // Clearing item keeps the phase-two catch from deleting an already deleted item if
                // it fails before item is set again.
                item = null;

                dav.check_local_folder(true);

                // After a local delete is synced, the server entry must read back as null or
                // empty.
                if (!String.IsNullOrEmpty(dav.mock_serv.get_entry(server_abs_path1)))
                    throw new test_exception(test_name + ": test_folder_operations failed 7");

                if (folder.Items.Count != 0 || dav.mock_serv.get_entry_cnt() != 0)
                    throw new test_exception(test_name + ": run_all_server_tests failed 7.1");

                // check item count in folder:

                op_cnt3 = dav.mock_serv.get_op_cnt();

                dav.check_local_folder(true);

                if (dav.mock_serv.get_op_cnt() != op_cnt3)
                    throw new test_exception(test_name + ": run_all_server_tests failed #op_cnt3");

                if (folder.Items.Count != 0)
                    throw new test_exception(test_name + ": run_all_server_tests failed #itm_cnt3");
                if (folder.Items.Count != 0 || dav.mock_serv.get_entry_cnt() != 0)
                    throw new test_exception(test_name + ": run_all_server_tests failed #itm_cnt3.1");

                // undo
                if (dav.undo_hrefs.Count != 1)
                    throw new test_exception(test_name + ": run_all_server_tests failed #undo_href count");
                // The one local delete should leave exactly one undo href; clearing it starts the
                // next phase with none.
                dav.undo_hrefs.Clear();

            }
            catch (test_exception e)
            {
                MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                return;
            }

            // test synchronization - with another instance and the mock server

            try
            {
                // Phase two works in reverse: entries are created, changed and deleted directly on
                // the mock server, and each sync must bring them into the folder.
                dav.mock_serv.init();

                dav.mock_serv.no_etag_on_upload = no_etag;
                dav.mock_serv.rename_uploads = upload_rename;

                // put value onto some mock server

                string path2 = add_slash(dav.set_url) + Guid.NewGuid().ToString() + ".ics";

                // The synced item's href must equal the absolute path of the URL the entry was
                // created under.
                Uri server_url2 = new Uri(path2);
                string server_abs_path2 = server_url2.AbsolutePath;

                dav.mock_serv.create_entry(path2, value);

                // sync changes 
                dav.check_local_folder(true);

                if (folder.Items.Count != 1)
                    throw new test_exception(test_name + ": test_folder_operations failed 8");

                item = folder.Items[1] as MSOUTLOOK.AppointmentItem;
                // check local items match
                if (item.Subject.IndexOf("test") == -1)
                    throw new test_exception(test_name + ": test_folder_operations failed 9");

                string etag2 = dav.get_user_property(item, "etag");

                if (String.IsNullOrEmpty(etag2))
                    throw new test_exception(test_name + ": test_folder_operations failed 10");

                if (dav.get_user_property(item, "href") != server_abs_path2)
                    throw new test_exception(test_name + ": test_folder_operations failed 11");

                // The modification time and operation count are recorded so a repeated sync can be
                // shown to leave the item and the server untouched.
                DateTime last_modification_time2 = dav.last_modification_time(item);

                int op_cnt4 = dav.mock_serv.get_op_cnt();

                dav.check_local_folder(true);
                if (folder.Items.Count != 1)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt4");
                if (dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt4.1");
                if (dav.last_modification_time(item) != last_modification_time2)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt4.2");
                if (dav.mock_serv.get_op_cnt() != op_cnt4)
                    throw new test_exception(test_name + ": run_all_server_tests failed #op_cnt4");

                // put modified value to the DAV entry
                dav.mock_serv.modify_entry(path2, "mod");

                // sync changes 
                dav.check_local_folder(true);
                if (folder.Items.Count != 1 || dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": test_folder_operations failed 12");

                // Items are fetched again after the sync. The check expects the server-side change
                // to turn the summary "test" into "testmod" and to give the item a new etag while
                // its href stays the same.
                item = folder.Items[1] as MSOUTLOOK.AppointmentItem;
                // check local items were modified
                if (item.Subject.IndexOf("testmod") == -1)
                    throw new test_exception(test_name + ": test_folder_operations failed 13");
                if (dav.get_user_property(item, "etag") == etag2)
                    throw new test_exception(test_name + ": test_folder_operations failed 14");

                if (dav.get_user_property(item, "href") != server_abs_path2)
                    throw new test_exception(test_name + ": test_folder_operations failed 15");

                last_modification_time2 = dav.last_modification_time(item);

                op_cnt4 = dav.mock_serv.get_op_cnt();

                dav.check_local_folder(true);
                if (folder.Items.Count != 1)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt5");
                if (dav.mock_serv.get_entry_cnt() != 1)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt5.1");
                if (dav.last_modification_time(item) != last_modification_time2)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt5.2");
                if (dav.mock_serv.get_op_cnt() != op_cnt4)
                    throw new test_exception(test_name + ": run_all_server_tests failed #op_cnt5");

                // test delete
                dav.mock_serv.delete_entry(path2);

                // sync changes 
                dav.check_local_folder(true);
                if (folder.Items.Count != 0)
                    throw new test_exception(test_name + ": test_folder_operations failed 16");

                op_cnt4 = dav.mock_serv.get_op_cnt();

                dav.check_local_folder(true);

                if (folder.Items.Count != 0)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt6");
                if (dav.mock_serv.get_entry_cnt() != 0)
                    throw new test_exception(test_name + ": test_folder_operations failed #item_cnt6.1");
                if (dav.mock_serv.get_op_cnt() != op_cnt4)
                    throw new test_exception(test_name + ": run_all_server_tests failed #op_cnt6");

            }
            catch (test_exception e)
            {
                // On failure the synced item, if any, is deleted, but the folder stays until the
                // next run's delete_folder.
                MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                if (item != null)
                    item.Delete();
                item = null;
                return;
            }

            // Outlook references are released before the test folder is removed.
            item = null;
            dav = null;

            // delete folder

            delete_folder(folders, name);
        }

        /// <summary>
        /// Runs all four combinations of no_etag and upload_rename for each of two server configs.
        /// The config is JSON with url, user, pwd and sync_ival 0. Every run reuses the same folder
        /// name, which it deletes and recreates.
        /// </summary>
        public void do_run_all_server_tests(MSOUTLOOK.Folders folders)
        {
            // ownCloud
          
            string config =
                "{\"url\":\"" +
                "http://dav.example/cloud/remote.php/caldav/calendars/user1/pers%C3%B6nlich/" +
                "\",\"user\":\"admin\",\"pwd\":\"PASSWORD_PLACEHOLDER\",\"sync_ival\":0}";

            test_folder_operations(folders, "test_folder_calendar", config, false, false);
            test_folder_operations(folders, "test_folder_calendar", config, false, true);
            test_folder_operations(folders, "test_folder_calendar", config, true, false);
            test_folder_operations(folders, "test_folder_calendar", config, true, true);

            // google

            config =
                "{\"url\":\"" +
                "https://www.google.com/calendar/dav/" +
                "\",\"user\":\"admin\",\"pwd\":\"PASSWORD_PLACEHOLDER\",\"sync_ival\":0}";

            test_folder_operations(folders, "test_folder_calendar", config, false, false);
            test_folder_operations(folders, "test_folder_calendar", config, false, true);
            test_folder_operations(folders, "test_folder_calendar", config, true, false);
            test_folder_operations(folders, "test_folder_calendar", config, true, true);
        }

        /// <summary>
        /// Sends an authenticated GET for a path-encoded url. PreAuthenticate sends credentials
        /// with the first request once they are known for the host. An HTTP error status arrives as
        /// a WebException that carries the response, so the status and body can still be read; with
        /// no response the method returns.
        /// </summary>
        public void web_request(string url, string user, string pwd)
        {
            System.Net.HttpWebRequest web_req
                = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(
                    System.Web.HttpUtility.UrlPathEncode(url));

            web_req.Method = "GET";
            web_req.UserAgent = "pelbeFen Outlook DAV";
            web_req.Accept = "*/*";
            web_req.Expect = ""; // otherwise we have random 417 response
            web_req.Credentials = new System.Net.NetworkCredential(user, pwd);
            web_req.PreAuthenticate = true;

            System.Net.HttpWebResponse web_resp;
            try
            {
                web_resp = (System.Net.HttpWebResponse)web_req.GetResponse();
            }
            catch (System.Net.WebException e)
            {
                string msg = e.Status + " / " + e.Message; // can't debug this..
                web_resp = (e.Response != null) ? (System.Net.HttpWebResponse)e.Response : null;
            }
            if (web_resp == null)
                return;

            var status = web_resp.StatusCode;
            var read = new StreamReader(web_resp.GetResponseStream()).ReadToEnd();
        }

        public void run_http_tests()
        {
        }

        /// <summary>
        /// Wraps the whole test run so that any exception other than the ones handled per phase is
        /// shown in a message box rather than thrown into Outlook.
        /// </summary>
        public void run_all_server_tests(MSOUTLOOK.Folders folders)
        {
            try
            {
                do_run_all_server_tests(folders);
            }
            catch (Exception e)
            {
                MessageBox.Show("run_all_server_tests exception: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV test");
            }
        }

 
// AppointmentItem deep copies dont work in Outlook 2007..

public static void clone_recurrence_pattern(MSOUTLOOK.RecurrencePattern dest, MSOUTLOOK.RecurrencePattern src)
{          
    // Copies each recurrence property from src to dest in place, including both pattern dates and
    // the NoEndDate and Occurrences settings, so whichever end rule src uses is carried over.
    dest.DayOfMonth = src.DayOfMonth;
    dest.DayOfWeekMask = src.DayOfWeekMask;
    dest.Duration = src.Duration;
    dest.EndTime = src.EndTime;
    dest.Instance = src.Instance;
    dest.Interval = src.Interval;
    dest.MonthOfYear = src.MonthOfYear;
    dest.NoEndDate = src.NoEndDate;
    dest.Occurrences = src.Occurrences;
    dest.PatternEndDate = src.PatternEndDate;
    dest.PatternStartDate = src.PatternStartDate;
    dest.RecurrenceType = src.RecurrenceType;
    dest.Regenerate = src.Regenerate;

    dest.StartTime = src.StartTime;
}

/// <summary>
/// Inserts a CRLF and then val at idx and replaces the caller's string through ref; for example s =
/// "AB", idx = 1, val = "X" gives "A\r\nXB".
/// </summary>
static void insert(ref string s, int idx, string val)
{
    // cannot directly overwrite property value, otherwise we write vevent header twice..
    s = s.Insert(idx, "\r\n" + val);
}

    }
}
