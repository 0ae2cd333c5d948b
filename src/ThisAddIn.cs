/*
 * Checks a signed license key file and runs end-to-end sync tests of an Outlook calendar folder
 * against a mock DAV server, alongside small hex and hash helpers and a time zone mapping builder.
 * A license check runs check_key, then do_check_key, which parses the file through
 * read_license_key_file into a canonical signed text, verifies it with an embedded RSA public key
 * and applies rules that depend on the key type. A subscription key may call renew_key, which
 * rewrites the key file, after which the check runs once more. The tests run from
 * run_all_server_tests through do_run_all_server_tests into test_folder_operations, once for each
 * configuration and flag pair, and each run creates and removes its own Outlook folder.
 * add_tz_mapping writes into the shared static timezone_mappings table.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Web;
using System.IO;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using Office = Microsoft.Office.Core;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows.Forms;

namespace outlook_dav
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Returns the 64-byte SHA-512 digest of the UTF-8 bytes of s, decoded back through UTF-8
        /// into a string.
        /// </summary>
        public static string sha512_hash(string s)
        {
            SHA512 sha512 = SHA512.Create();
            byte[] digest = sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s));
            return Encoding.UTF8.GetString(digest);
        }

        /// <summary>
        /// Produces uppercase hex with no separators, the inverse of hex_to_byte_array; for example
        /// bytes {0x0A, 0xFF} become "0A-FF" from BitConverter and then "0AFF" once the dashes are
        /// removed.
        /// </summary>
        public static string byte_array_to_hex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }

        /// <summary>
        /// Turns each pair of hex digits, in either case, into one byte, so "0AFF" gives {10, 255}.
        /// An odd length makes the last Substring run past the end and throw, and a non-hex pair
        /// makes Convert.ToByte throw.
        /// </summary>
        public static byte[] hex_to_byte_array(string s)
        {
            int NumberChars = s.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Loads RSA key parameters from their XML Modulus/Exponent form. With only public values
        /// loaded, the provider can verify signatures but cannot sign.
        /// </summary>
        private static RSACryptoServiceProvider rsa_from_key_string(string k)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            rsa.FromXmlString(k);
            return rsa;
        }

        /// <summary>
        /// Asks the license server for a fresh key for this serial and id and, on success,
        /// overwrites the key file at pfn with the reply. msg is written only on failure, so
        /// callers set it beforehand.
        /// </summary>
        private static bool renew_key(string pfn, string serial, string id, ref string msg)
        {
            string url = "http://license.example/scripts/license.jss?cmd=renew&prod=1&serial=" + serial + "&id=" + id;
            // rsp stays null when anything in the request throws, because the empty catch below
            // swallows every exception; that null is how an unreachable server is told apart from
            // a refusal.
            string rsp = null;
            try
            {
                WebRequest request = WebRequest.Create(url);
                WebResponse response = request.GetResponse();
                Stream stream = response.GetResponseStream();
                StreamReader reader = new StreamReader(stream);

                rsp = reader.ReadToEnd();
                reader.Close();
            }
            catch { }
            if (rsp == null)
            {
                msg = "Key server not available";
                return false;
            }
            // A successful reply starts with '+' followed by the new key file text. Any other
            // reply is quoted in msg as the failure reason.
            if (!rsp.StartsWith("+"))
            {
                msg = "Renew key failed: " + rsp;
                return false;
            }
            rsp = rsp.Remove(0, 1);
            // Opening a StreamWriter on the path truncates the old key file, so the next read sees
            // only the renewed key.
            StreamWriter stream_w = new StreamWriter(pfn);
            stream_w.Write(rsp);
            stream_w.Close();
            return true;
        }

        /// <summary>
        /// The id entry of a subscription key (type 1) must equal this value, and the id of a
        /// shareware key must equal get_sw_id.
        /// </summary>
        private static string get_full_id()
        {
            return "0815";
        }

        private static string get_sw_id()
        {
            return "4711";
        }

        /// <summary>
        /// Returns true with msg "OK" when the key is accepted, otherwise false with the reason in
        /// msg. renew allows one renewal of an expired or mismatched subscription, and the
        /// recursive call passes false, so renewal happens at most once per check.
        /// </summary>
        private static bool do_check_key(string key_pfn, out string msg, bool renew)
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
                // The parsed dictionary always holds "__text", the canonical signed text, so only
                // the signature can be missing at this point.
                Dictionary<string, string> key_m = read_license_key_file(key_pfn);
                key_m.TryGetValue("__signature", out signature);
                key_m.TryGetValue("__text", out text);
                if (signature == null)
                {
                    msg = "No signature";
                    return false;
                }
                // The SHA-512 of the canonical text is checked against the hex-decoded signature
                // with the embedded public key. Changing any value, or adding any non-comment
                // line, changes the hash and fails the check.
                SHA512 sha512 = SHA512.Create();
                byte[] text_hash = sha512.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
                byte[] signature_b = hex_to_byte_array(signature);

                RSACryptoServiceProvider RSA = rsa_from_key_string("<RSAKeyValue><Modulus>1NBE3zHRJ62OdyFR0SE2KbXdQAxYnjoa9PFe45+Z4yP4TTJ2GrB8BcD+mLBmIkI+WBQ2ub89tyEHE5dIpQKVwkFwL8EkaBVHzkjnBBZk4+0hG4nny14YP4vkKNg8w0Msh7z1Add+uYnn4bNPbMy088jeP31ATFUwUaa1mMK6XOlAJ4vnHOF54CzZBx0ShB9ujxwviey9JtDAR5k+5uAno4pZ2GRw3uBYlJLRJyDk8WiUwvp43O53plWDN2phMDeVN9OeKws1DQWMX15RuYwqEQGp6UJWBk3aomidJC6WIM4KkTj5k/IUjZb76U65azs1ftwvcFtl9lGBIasip/lLlw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                if (!RSA.VerifyHash(text_hash, CryptoConfig.MapNameToOID("SHA512"), signature_b))
                {
                    msg = "Invalid signature";
                    return false;
                }

                // now counts whole seconds since a fixed local epoch, and the cast drops
                // fractions. Numeric "end" values of subscription and shareware keys use the same
                // unit.
                TimeSpan t = DateTime.Now - new DateTime(2014, 1, 1);
                int now = (int)t.TotalSeconds;
                string end = null;
                string kt = null;
                string id = null;

                key_m.TryGetValue("end", out end);
                key_m.TryGetValue("type", out kt);
                key_m.TryGetValue("id", out id);
                // The serial is read from one of two registry paths and is used only in renewal
                // requests.
                string serial = get_reg_key("Software\\pelbeFen\\Outlook_dav", "Software\\Wow6432Node\\pelbeFen\\Outlook_dav", "serial");
                string eid;

                // For type "2", "end" is a date string. A missing end means no expiry, an
                // unparsable one rejects the key, and the key is accepted while the date is still
                // in the future. The id is not checked for this type.
                if (kt == "2")
                {
                    if (end != null)
                    {
                        DateTime end_d;
                        try
                        {
                            end_d = DateTime.Parse(end);
                        }
                        catch
                        {
                            msg = "Unrecognized end date";
                            return false;
                        }
                        if (end_d <= DateTime.Now)
                        {
                            msg = "License expired";
                            return false;
                        }
                    }
                    msg = "OK";
                    return true;
                }

                // subscription
                if (kt == "1")
                {
                    // A wrong id or a passed end triggers a renewal when renew is true. After a
                    // successful renewal the rewritten file is checked with renew false, so a
                    // renewed key that is still invalid fails instead of looping. A non-numeric
                    // end makes Convert.ToInt32 throw into the outer catch.
                    eid = get_full_id();
                    if (eid != id || (end != null && Convert.ToInt32(end) < now))
                    {
                        if (!renew)
                        {
                            msg = "License expired";
                            return false;
                        }
                        msg = "Renew problem";
                        if (renew_key(key_pfn, serial, id, ref msg))
                            return do_check_key(key_pfn, out msg, false);
                        return false;
                    }
                    string m = null;
                    // A valid subscription within 172800 seconds (48 hours) of its end is renewed
                    // early, and the result goes into a throwaway message. For example, end = now
                    // + 3600 starts a renewal but still returns "OK" whatever the renewal does.
                    if (end != null && Convert.ToInt32(end) < now + 172800)
                        renew_key(key_pfn, serial, id, ref m);
                }

                // shareware
                else
                {
                    // Any other type, including a missing one, is handled as shareware: the id
                    // must match and a numeric end must not have passed. No renewal is attempted.
                    eid = get_sw_id();
                    if (id != eid)
                    {
                        msg = "Key mismatch";
                        return false;
                    }
                    if (end != null && Convert.ToInt32(end) < now)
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
                // Unexpected failures, such as a non-numeric end, an odd-length signature or an
                // unreadable file, are shown in a message box and reported as "Exception" with
                // false.
                MessageBox.Show("check_key: " + e.Message + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace, "pelbeFen Outlook DAV");
                msg = "Exception";
                return false;
            }
        }

        /// <summary>
        /// Lines are split on any newline style, and each line containing '=' gives a trimmed key
        /// and value. Lines without '=', with an empty key or with a key starting with ';' are
        /// skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> read_license_key_file(string pfn)
        {
            string signature = null;
            StreamReader stream_r = new StreamReader(pfn);
            string text = stream_r.ReadToEnd();
            stream_r.Close();
            string[] arr = new Regex("\r\n|\r|\n").Split(text);
            Dictionary<string, string> key_m = new Dictionary<string, string>();
            foreach (string s in arr)
            {
                int i = s.IndexOf('=');
                if (i == -1)
                    continue;
                string a = s.Substring(0, i).Trim();
                if (String.IsNullOrEmpty(a))
                    continue;
                if (a[0] == ';')
                    continue;
                string v = s.Substring(i + 1).Trim();
                // The signature line is held apart so that it never becomes part of the signed
                // text.
                if (a == "__signature")
                    signature = v;
                else
                    key_m[a] = v;
            }
            // Rebuilds the signed text as "key=value\n" per entry, in the dictionary's enumeration
            // order, so spacing around '=' and comment lines do not affect verification. For
            // example, " end = 100 " and "type=1" give "end=100\ntype=1\n".
            string text2 = "";
            foreach (KeyValuePair<string, string> kv in key_m)
                text2 += kv.Key + "=" + kv.Value + "\n";
            key_m["__text"] = text2;
            // "__signature" is stored only when the file had a non-empty one; do_check_key treats
            // its absence as "No signature".
            if (!String.IsNullOrEmpty(signature))
                key_m["__signature"] = signature;
            return key_m;
        }

        /// <summary>
        /// Entry point for license checks, with one renewal allowed.
        /// </summary>
        private static bool check_key(string key_pfn, out string msg)
        {
            return (do_check_key(key_pfn, out msg, true));
        }

        /// <summary>
        /// Removes the first subfolder with this name. i tracks the 1-based index that
        /// Folders.Remove expects and advances with each GetNext. When nothing matches, the
        /// collection is left as it was.
        /// </summary>
        private void delete_folder(Outlook.Folders folders, string name)
        {
            int i = 1;
            for (Outlook.Folder fo = folders.GetFirst() as Outlook.Folder; fo != null; fo = folders.GetNext() as Outlook.Folder)
            {
                if (fo.Name == name)
                {
                    folders.Remove(i);
                    break;
                }
                i++;
            }
        }

        /// <summary>
        /// Runs one sync scenario in a freshly created calendar folder. First it makes local
        /// changes and checks them on the mock server, then it makes server changes and checks them
        /// locally, including checks that idle syncs issue no operations. Failures surface as
        /// test_exception and are shown to the user.
        /// </summary>
        public void test_folder_operations(Outlook.Folders folders, string name, string config, bool no_etag, bool upload_rename)
        {
            // The test works inside the subfolders of the first top-level folder, and the final
            // cleanup deletes from this same collection.
            folders = folders.GetFirst().Folders;
            // Removes a leftover folder from an earlier failed run before creating a fresh
            // calendar folder.
            delete_folder(folders, name);
            Outlook.Folder folder = folders.Add(name, Outlook.OlDefaultFolders.olFolderCalendar) as Outlook.Folder;
            dav_folder<Outlook.AppointmentItem> servf = new dav_folder<Outlook.AppointmentItem>(folder, logger, this, current_context, config);
            // The live HTTP request test runs only for configurations that are not is_google, and
            // only when both mock flags are off.
            if (!servf.is_google && !no_etag && !upload_rename)
                servf.test_http_request();
            // Label that starts every failure text, e.g. "False/True/False" for is_google false,
            // no_etag true and upload_rename false.
            string test_s = servf.is_google.ToString() + "/" + no_etag.ToString() + "/" + upload_rename.ToString();
            DateTime now = DateTime.Now;
            DateTime end = now.AddHours(1);
            string event_s = "BEGIN:VCALENDAR\n" +
             "X-MS-OLK-FORCEINSPECTOROPEN:TRUE\n" +
             "VERSION:2.0\n" +
             "BEGIN:VEVENT\n" +
             "DTEND:" + end.ToUniversalTime().ToString("yyyyMMddTHHmmssZ") + "\n" +
             "DTSTART:" + now.ToUniversalTime().ToString("yyyyMMddTHHmmssZ") + "\n" +
             "SUMMARY;LANGUAGE=en-gb:test\n" +
             "END:VEVENT\n" +
             "END:VCALENDAR\n";
            Outlook.AppointmentItem item = null;
            try
            {
                // Resets the mock server for this phase; no_etag_on_upload and rename_uploads
                // select the upload behaviour under test.
                servf.mock_serv.init();
                servf.mock_serv.no_etag_on_upload = no_etag;
                servf.mock_serv.rename_uploads = upload_rename;
                // An initial sync of the empty folder, so later comparisons start from a synced
                // state.
                servf.check_local_folder(true);
                string href;
                string etag;
                string id;
                Uri uri;

                // editor start
                {
                    // create entry on Outlook server and move to dav folder
                    string file_name = get_tmp_file_name() + ".ics";
                    StreamWriter sw = new StreamWriter(file_name);
                    sw.Write(event_s);
                    sw.Close();
                    // OpenSharedItem loads the event from the temporary .ics file, which is
                    // deleted once the item is open. After Move, the item is fetched again from
                    // the folder so later edits act on the copy that is in the folder.
                    item = Application.Session.OpenSharedItem(file_name);
                    File.Delete(file_name);
                    item.Move(folder);
                    item = folder.Items.GetFirst();
                }
                // editor end

                // check entry
                {
                    servf.check_local_folder(true);
                    // After the sync, the local item must be linked to a server href and etag. The
                    // mock must hold exactly one entry, with the summary under either language tag
                    // and the same etag.
                    dav_folder<Outlook.AppointmentItem>.rel_entry_data en_d = servf.get_item_entry_data(item.EntryID, false);
                    href = en_d.href;
                    etag = en_d.etag;
                    if (String.IsNullOrEmpty(href))
                        throw new test_exception(test_s + ": test_folder_operations failed 1");
                    uri = new Uri(servf.set_url);
                    id = uri.Scheme + "://" + uri.Host + href;
                    string en = servf.mock_serv.get_entry(id);
                    if (en.IndexOf("SUMMARY;LANGUAGE=en-gb:test") == -1 && en.IndexOf("SUMMARY;LANGUAGE=en-us:test") == -1)
                        throw new test_exception(test_s + ": test_folder_operations failed 2");
                    if (etag != servf.mock_serv.get_etag(id))
                        throw new test_exception(test_s + ": run_all_server_tests failed 3");
                    if (servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": run_all_server_tests failed 3.1");
                }

                // sync operations
                {
                    // A second sync with nothing changed must issue no mock server operation,
                    // which is checked by comparing the operation count before and after.
                    int op_cnt = servf.mock_serv.get_op_cnt();
                    servf.check_local_folder(true);
                    if (servf.mock_serv.get_op_cnt() != op_cnt)
                        throw new test_exception(test_s + ": run_all_server_tests failed #op_cnt1");
                    if (folder.Items.Count != 1)
                        throw new test_exception(test_s + ": run_all_server_tests failed #itm_cnt1");
                    if (servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": run_all_server_tests failed #itm_cnt1.1");
                }

                // editor start - edit entry
                {
                    new href_key(href);
                    // Changing and saving the subject is the local edit that the next sync must
                    // upload.
                    item.Subject = "xtesty";
                    item.Save();
                }
                // editor end

                // check entry
                {
                    servf.check_local_folder(true);
                    dav_folder<Outlook.AppointmentItem>.rel_entry_data en_d = servf.get_item_entry_data(item.EntryID, false);
                    // With rename_uploads, the server stores the upload under a new href, so the
                    // local link must follow it and id is rebuilt for the lookups below. Without
                    // it, the href must stay the same.
                    if (upload_rename)
                    {
                        if (href == en_d.href)
                            throw new test_exception(test_s + ": test_folder_operations failed 4.1");
                        href = en_d.href;
                        id = uri.Scheme + "://" + uri.Host + href;
                    }
                    else
                    if (href != en_d.href)
                        throw new test_exception(test_s + ": test_folder_operations failed 4");
                    string en = servf.mock_serv.get_entry(id);
                    if (en.IndexOf("SUMMARY;LANGUAGE=en-gb:xtesty") == -1 && en.IndexOf("SUMMARY;LANGUAGE=en-us:xtesty") == -1)
                        throw new test_exception(test_s + ": test_folder_operations failed 5");
                    if (en_d.etag != servf.mock_serv.get_etag(id))
                        throw new test_exception(test_s + ": test_folder_operations failed 6");
                    // The edit must have produced a new etag both locally and on the server.
                    if (etag == en_d.etag || etag == servf.mock_serv.get_etag(id))
                        throw new test_exception(test_s + ": test_folder_operations failed 6.1");
                    if (folder.Items.Count != 1 || servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": run_all_server_tests failed 6.2");
                    // Kept so that the following idle sync can be shown to leave the etag
                    // unchanged.
                    etag = en_d.etag;
                }

                // do sync
                {
                    int op_cnt = servf.mock_serv.get_op_cnt();
                    servf.check_local_folder(true);
                    if (servf.mock_serv.get_op_cnt() != op_cnt)
                        throw new test_exception(test_s + ": run_all_server_tests failed #op_cnt2");
                    if (folder.Items.Count != 1 || servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": run_all_server_tests failed #itm_cnt2");
                    dav_folder<Outlook.AppointmentItem>.rel_entry_data en_d = servf.get_item_entry_data(item.EntryID, false);
                    if (servf.mock_serv.get_etag(id) != etag || en_d.etag != etag)
                        throw new test_exception(test_s + ": run_all_server_tests failed #itm_cnt2.1");
                }

                // editor start - delete entry
                {
                    // A local delete must make the next sync remove the server entry, leaving both
                    // sides empty.
                    item.Delete();
                    item = null;
                }
                // editor end

                // check entry
                {
                    servf.check_local_folder(true);
                    string en = servf.mock_serv.get_entry(id);
                    if (!String.IsNullOrEmpty(en))
                        throw new test_exception(test_s + ": test_folder_operations failed 7");
                    if (folder.Items.Count != 0 || servf.mock_serv.get_entry_cnt() != 0)
                        throw new test_exception(test_s + ": run_all_server_tests failed 7.1");
                }

                // do sync
                {
                    int op_cnt = servf.mock_serv.get_op_cnt();
                    servf.check_local_folder(true);
                    if (servf.mock_serv.get_op_cnt() != op_cnt)
                        throw new test_exception(test_s + ": run_all_server_tests failed #op_cnt3");
                    if (folder.Items.Count != 0)
                        throw new test_exception(test_s + ": run_all_server_tests failed #itm_cnt3");
                    if (folder.Items.Count != 0 || servf.mock_serv.get_entry_cnt() != 0)
                        throw new test_exception(test_s + ": run_all_server_tests failed #itm_cnt3.1");
                }
            }
            catch (test_exception e)
            {
                // A failure in the client phase is reported and the method returns without
                // deleting the test folder.
                MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                return;
            }

            // server side tests
            try
            {
                // Server-side phase: entries are created, modified and deleted directly on the
                // mock, and each sync must mirror the change into the folder.
                servf.mock_serv.init();
                servf.mock_serv.no_etag_on_upload = no_etag;
                servf.mock_serv.rename_uploads = upload_rename;
                // The entry URL is the folder URL followed by a new GUID file name. href is its
                // path part, which the local link must match exactly.
                string file_name = add_slash(servf.set_url) + Guid.NewGuid().ToString() + ".ics";
                string href = (new Uri(file_name)).AbsolutePath;
                string etag;

                // create entry
                {
                    servf.mock_serv.create_entry(file_name, event_s);
                    servf.check_local_folder(true);
                    if (folder.Items.Count != 1)
                        throw new test_exception(test_s + ": test_folder_operations failed 8");
                    item = folder.Items[1] as Outlook.AppointmentItem;
                    if (item.Subject.IndexOf("test") == -1)
                        throw new test_exception(test_s + ": test_folder_operations failed 9");
                    dav_folder<Outlook.AppointmentItem>.rel_entry_data en_d = servf.get_item_entry_data(item.EntryID, false);
                    etag = en_d.etag;
                    if (String.IsNullOrEmpty(etag))
                        throw new test_exception(test_s + ": test_folder_operations failed 10");
                    if (en_d.href != href)
                        throw new test_exception(test_s + ": test_folder_operations failed 11");
                    // last_modification_time is read before an idle sync and compared afterwards,
                    // to show that the item was not rewritten locally.
                    string last_mod = servf.last_modification_time(item);
                    int op_cnt = servf.mock_serv.get_op_cnt();
                    servf.check_local_folder(true);
                    if (folder.Items.Count != 1)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt4");
                    if (servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt4.1");
                    if (servf.last_modification_time(item) != last_mod)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt4.2");
                    if (servf.mock_serv.get_op_cnt() != op_cnt)
                        throw new test_exception(test_s + ": run_all_server_tests failed #op_cnt4");
                }

                // edit entry
                {
                    // After this modification, the checks below expect the subject to contain
                    // "testmod", the etag to change and the href to stay the same.
                    servf.mock_serv.modify_entry(file_name, "mod");
                    servf.check_local_folder(true);
                    if (folder.Items.Count != 1 || servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": test_folder_operations failed 12");
                    item = folder.Items[1] as Outlook.AppointmentItem;
                    if (item.Subject.IndexOf("testmod") == -1)
                        throw new test_exception(test_s + ": test_folder_operations failed 13");

                    dav_folder<Outlook.AppointmentItem>.rel_entry_data en_d = servf.get_item_entry_data(item.EntryID, false);
                    if (en_d.etag == etag)
                        throw new test_exception(test_s + ": test_folder_operations failed 14");
                    if (en_d.href != href)
                        throw new test_exception(test_s + ": test_folder_operations failed 15");
                    string last_mod = servf.last_modification_time(item);
                    int op_cnt = servf.mock_serv.get_op_cnt();
                    servf.check_local_folder(true);
                    if (folder.Items.Count != 1)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt5");
                    if (servf.mock_serv.get_entry_cnt() != 1)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt5.1");
                    if (servf.last_modification_time(item) != last_mod)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt5.2");
                    if (servf.mock_serv.get_op_cnt() != op_cnt)
                        throw new test_exception(test_s + ": run_all_server_tests failed #op_cnt5");
                }

                // delete entry
                {
                    // A delete on the server must remove the local item, and the following sync
                    // must again issue no operations.
                    servf.mock_serv.delete_entry(file_name);
                    servf.check_local_folder(true);
                    if (folder.Items.Count != 0)
                        throw new test_exception(test_s + ": test_folder_operations failed 16");
                    int op_cnt = servf.mock_serv.get_op_cnt();
                    servf.check_local_folder(true);
                    if (folder.Items.Count != 0)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt6");
                    if (servf.mock_serv.get_entry_cnt() != 0)
                        throw new test_exception(test_s + ": test_folder_operations failed #item_cnt6.1");
                    if (servf.mock_serv.get_op_cnt() != op_cnt)
                        throw new test_exception(test_s + ": run_all_server_tests failed #op_cnt6");
                }
            }
            catch (test_exception e)
            {
                // A failure in the server phase deletes the test item if one is held, but leaves
                // the folder in place.
                MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                if (item != null)
                    item.Delete();
                item = null;
                return;
            }
            item = null;
            servf = null;
            // Only a run in which every check passed reaches this removal of the test folder.
            delete_folder(folders, name);
        }

        /// <summary>
        /// Runs test_folder_operations for all four combinations of no_etag and upload_rename
        /// against each of two server configurations, and each run recreates and deletes the same
        /// folder name. A test_exception ends only its own run, while any other exception stops the
        /// remaining runs.
        /// </summary>
        public void do_run_all_server_tests(Outlook.Folders folders)
        {
            // ownCloud
            String config = "{\"url\":\"http://cloud.example/testcloud/remote.php/caldav/calendars/testuser/pers%C3%B6nlich/\",\"user\":\"admin\",\"pwd\":\"<password>\",\"sync_ival\":0}";
            test_folder_operations(folders, "test_folder_calendar", config, false, false);
            test_folder_operations(folders, "test_folder_calendar", config, false, true);
            test_folder_operations(folders, "test_folder_calendar", config, true, false);
            test_folder_operations(folders, "test_folder_calendar", config, true, true);

            // Google
            config = "{\"url\":\"https://www.google.com/calendar/dav/\",\"user\":\"admin\",\"pwd\":\"<password>\",\"sync_ival\":0}";
            test_folder_operations(folders, "test_folder_calendar", config, false, false);
            test_folder_operations(folders, "test_folder_calendar", config, false, true);
            test_folder_operations(folders, "test_folder_calendar", config, true, false);
            test_folder_operations(folders, "test_folder_calendar", config, true, true);
        }

        /// <summary>
        /// Sends a GET with the given credentials pre-authenticated, after UrlPathEncode has
        /// escaped characters such as spaces in the URL. On a WebException the error response is
        /// used if there is one, so an HTTP error status is read the same way as a success. The
        /// body is read and discarded.
        /// </summary>
        public void web_request(string url, string user, string pwd)
        {
            HttpWebRequest request = (HttpWebRequest) HttpWebRequest.Create(HttpUtility.UrlPathEncode(url));
            request.Method = "GET";
            request.UserAgent = "pelbeFen Outlook DAV";
            request.Accept = "*/*";
            request.Expect = "";
            request.Credentials = new NetworkCredential(user, pwd);
            request.PreAuthenticate = true;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse) request.GetResponse();
            }
            catch (WebException e)
            {
                string err = e.Status + " / " + e.Message;
                response = e.Response != null ? (HttpWebResponse) e.Response : null;
            }
            if (response != null)
            {
                HttpStatusCode status = response.StatusCode;
                new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }

        public void run_http_tests()
        {
        } 

        /// <summary>
        /// Any exception that escapes the test runs is shown in a message box instead of
        /// propagating to the caller.
        /// </summary>
        public void run_all_server_tests(Outlook.Folders folders)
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

        /// <summary>
        /// Maps the Windows zone name to java_tz in the shared timezone_mappings table, then adds
        /// aliases for each comma-separated name in s, with parenthesised parts removed and the
        /// area prefix of java_tz added. For example, "Europe/Berlin" with s "Amsterdam, Berlin
        /// (x)" maps "Europe/Amsterdam" and "Europe/Berlin" to "Europe/Berlin". A java_tz without
        /// '/' gets only the direct mapping, and later calls overwrite existing keys.
        /// </summary>
        private static void add_tz_mapping(string win_tz, string java_tz, string s)
        {
            timezone_mappings[win_tz] = java_tz;
            int i = java_tz.IndexOf('/');
            if (i == -1)
                return;
            string pref = java_tz.Substring(0, i + 1);
            s = new System.Text.RegularExpressions.Regex(@"\(.*?\)", RegexOptions.IgnoreCase).Replace(s, "");
            foreach (string a in s.Split(new char[] { ',' }))
            {
                string x = pref + a.Trim();
                timezone_mappings[x] = java_tz;
            }
        }
    }
}
