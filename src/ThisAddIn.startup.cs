#define TEST_CHECK_VCARD

namespace outlook_dav
{
    using System;
    using log4net;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Collections.Generic;
    using Microsoft.Office.Interop.Outlook;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using Office = Microsoft.Office.Core;
    using Microsoft.Office.Tools.Outlook;

    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        private object missing = System.Type.Missing;
        internal Microsoft.Office.Interop.Outlook.Application Application;
        List<dav_folder<Outlook.AppointmentItem>> a_folders = new List<dav_folder<Outlook.AppointmentItem>>();
        List<dav_folder<Outlook.TaskItem>> t_folders = new List<dav_folder<Outlook.TaskItem>>();
        List<dav_folder<Outlook.ContactItem>> c_folders = new List<dav_folder<Outlook.ContactItem>>();
        ILog logger;
        internal static System.Threading.SynchronizationContext current_context;
        internal static int syncs_running;
        internal Office.IRibbonUI RibbonUI;
        bool started;
        System.Windows.Forms.Form form;

#if TEST_CHECK_VCARD
        static public void test_check_vcard()
        {
            string s =
"BEGIN:VCARD\n" +
"UID:/carddav/v1/principals/tester@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\n" +
"VERSION:2.1\n" +
"N;LANGUAGE=de:Sample;Tom\n" +
"FN:Tom Sample\n" +
"X-MS-OL-DEFAULT-POSTAL-ADDRESS:0\n" +
"EMAIL;PREF;INTERNET:tom@mail.example\n" +
"REV:20141121T150743Z\n" +
"END:VCARD\n";
            string s2 =
"BEGIN:VCARD\n" +
"UID:/carddav/v1/principals/tester@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\n" +
"VERSION:3.0\n" +
"N;LANGUAGE=de:Sample;Tom\n" +
"FN:Tom Sample\n" +
"X-MS-OL-DEFAULT-POSTAL-ADDRESS:0\n" +
"EMAIL;TYPE=PREF,INTERNET:tom@mail.example\n" +
"REV:20141121T150743Z\n" +
"END:VCARD\n";
            check_vcard(ref s);
            if (s != s2)
                System.Windows.Forms.MessageBox.Show("test_check_contact_email test 1 failed", "pelbeFen Outlook DAV");
        }
#endif

        // find positions in s of "(\r\n|\n|\r)BEGIN:\s*name\s*(\r\n|\n|\r)" and "(\r\n|\n|\r)END:\s*name\s*(\r\n|\n|\r)"
        // such that s[pos..(pos+len)] contains the component
        static bool find_component(string s, string name, int ofs, ref int pos, ref int len)
        {
            System.Text.RegularExpressions.Regex reg_begin = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)BEGIN:\s*" + name + @"\s*(\r\n|\n|\r)");
            System.Text.RegularExpressions.Match m_begin = reg_begin.Match(s, ofs);
            if (!m_begin.Success)
                return false;
            int len_begin = m_begin.Index + m_begin.Length;
            while (len_begin > 0 && (s[len_begin - 1] == '\r' || s[len_begin - 1] == '\n'))
                len_begin--;

            System.Text.RegularExpressions.Regex reg_end = new System.Text.RegularExpressions.Regex(@"(\r\n|\n|\r)END:\s*" + name + @"\s*(\r\n|\n|\r)");
            System.Text.RegularExpressions.Match m_end = reg_end.Match(s, len_begin);
            if (!m_end.Success)
                return false;
            int len_end = m_end.Index + m_end.Length;
            while (len_end > 0 && (s[len_end - 1] == '\r' || s[len_end - 1] == '\n'))
                len_end--;

            pos = m_begin.Index;
            len = len_end - pos;
            return true;
        }

        // retrieve the current synch context from the UI thread
        void get_context()
        {
            System.Windows.Forms.Application.DoEvents();
            current_context = System.Threading.SynchronizationContext.Current;
            if (current_context != null)
                logger.Info("context acquired");
        }

        // https://groups.google.com/forum/#!topic/microsoft.public.click-to-run/QSSQEHBFFK0
        // https://social.msdn.microsoft.com/Forums/office/en-US/92b66581-fdb6-4c54-ba80-91027ac8b610/get-teh-currently-running-version-using-c-or-vsto
        // https://blogs.msdn.microsoft.com/dsvc/2013/04/05/click-once-deployment-best-practices-number-13-use-clickonceapplicationdeploymentisnetworkdeployed-to-figure-out-where-the-clickonce-application-was-started-from/
        string GetRunningVersion()
        {
            try
            {
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            catch
            {
                return "v" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        bool remote_certificate_validation_callback(System.Object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        private void search_folders(Outlook._Folders folders)
        {
            
            for (Folder folder = folders.GetFirst() as Folder; folder != null; folder = folders.GetNext() as Folder)
            {
                try
                {
                    Outlook.Folders subfolders;
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                    {
                        logger.Info("DAV folder: " + folder.Name + " (calendar/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
                        if (System.IO.File.Exists(Ribbon2.get_config_filename(folder)))
                        {
                            dav_folder<Outlook.AppointmentItem> fld = new dav_folder<Outlook.AppointmentItem>(folder, logger, this, current_context);
                            a_folders.Add(fld);
                        }
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                    {
                        logger.Info("DAV folder: " + folder.Name + " (tasks/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
                        if (System.IO.File.Exists(Ribbon2.get_config_filename(folder)))
                        {
                            dav_folder<Outlook.TaskItem> fld = new dav_folder<Outlook.TaskItem>(folder, logger, this, current_context);
                            t_folders.Add(fld);
                        }
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                    {
                        logger.Info("DAV folder: " + folder.Name + " (contacts/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
                        if (System.IO.File.Exists(Ribbon2.get_config_filename(folder)))
                        {
                            dav_folder<Outlook.ContactItem> i = new dav_folder<ContactItem>(folder, logger, this, current_context);
                            c_folders.Add(i);
                        }
                    }
                    else
                    {
                        logger.Info("folder " + folder.Name + ", " + folder.FolderPath + " (" + folder.EntryID + ")");
                        continue;
                    }

                    subfolders = folder.Folders;
                    if (subfolders != null && subfolders.Count > 0)
                    {
                        search_folders(subfolders);
                    }
                }
                catch (System.Exception e)
                {
                    logger.Error("search_folders exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }

            }
        }

        void create_logger()
        {
            log4net.GlobalContext.Properties["LogFileName"] = get_appdata_path() + "trace.txt";
            log4net.Config.XmlConfigurator.Configure(new FileInfo(get_install_dir() + "log4net.config"));
            logger = log4net.LogManager.GetLogger("ODAV");
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            if (started)
                return;
            started = true;

            create_logger();

            string dll_path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var install_dir = get_install_dir();
            string install_exe_version = "<empty>";
            string dll_version = "<empty>";
            if (File.Exists(install_dir + "setup.exe"))
            {
                System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(install_dir + "setup.exe");
                install_exe_version = String.Format("{0}.{1:D2}.{2}", info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart);
            }
            if (File.Exists(dll_path))
            {
                System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(dll_path);
                dll_version = String.Format("{0}.{1:D2}.{2}", info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart);
            }
            try {
                Version dll_path_version = System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion;
                dll_version = String.Format("{0}.{1:D2}.{2}", dll_path_version.Major, dll_path_version.Minor, dll_path_version.Build);
            } catch { }
            logger.Info("\n----- Startup -----\npelbeFen Outlook DAV");
            logger.Info("setup.exe " + install_exe_version + " in: " + install_dir + "setup.exe");
            logger.Info("dll " + dll_version + " in: " + dll_path);
            logger.Info("outlook " + Application.Version);
            try
            {
                dll_path = dll_path.Substring(0, dll_path.Length - 3) + "pdb";
                string src = install_dir + "outlook_dav.pdb";
                if (!File.Exists(dll_path) && File.Exists(src))
                {
                    logger.Info("File copy: " + src + " -> " + dll_path);
                    File.Copy(src, dll_path);
                }
            }
            catch (System.Exception ex)
            {
                logger.Error("startup exception1: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
            }

            logger.Info("install_dir: " + install_dir);

            init_timezone_mapping();

            // https://www.microsoftpressstore.com/articles/article.aspx?p=2224058&seqNum=6
            // https://blogs.msdn.microsoft.com/vsto/2010/02/12/customizing-the-microsoft-outlook-2010-ribbon-part-1/
            string keystore = get_program_data_path() + "key2.outlook_dav";

            if (File.Exists(keystore))
            {
                string reason = null;
                if (!check_key(keystore, out reason))
                {
                    logger.Error("check_key: " + reason);
                    System.Windows.Forms.MessageBox.Show(reason, "pelbeFen Outlook DAV");
                    return;
                }
                logger.Info("check_key: " + reason);
            }
            else if (DateTime.Now > new DateTime(2016, 11, 10))
            {
                logger.Error("version expired");
                System.Windows.Forms.MessageBox.Show("This version of pelbeFen Outlook DAV is expired.\nPlease check www.pelbefen.de for a newer version", "pelbeFen Outlook DAV");
                return;
            }

            read_test_items();

            try
            {
                if (get_reg_key("Software\\pelbeFen\\Outlook_dav", "Software\\Wow6432Node\\pelbeFen\\Outlook_dav", "ignore_ssl_errors") == "1")
                {
                    ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(remote_certificate_validation_callback);
                }

                form = new System.Windows.Forms.Form();
                get_context();

                Outlook.Folders folders = Application.Session.Folders;
                Outlook.MAPIFolder folder = folders.GetFirst() as Folder;
                while (folder != null)
                {
                    logger.Info("searching top level folder: " + folder.Name);
                    Outlook._Folders subfolders = folder.Folders;
                    search_folders(subfolders);

                    folder = folders.GetNext() as Folder;
                }
            }
            catch (System.Exception ex)
            {
                logger.Error("startup exception2: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
            }
        }

        void work_to_folder(string cmd, object o)
        {
            logger.Info("work_to_folder: " + cmd);
            if (cmd == "sync")
            {
                foreach (dav_folder<Outlook.AppointmentItem> i in a_folders)
                    i.check_local_folder(true);
                foreach (dav_folder<Outlook.TaskItem> i in t_folders)
                    i.check_local_folder(true);
                foreach (dav_folder<Outlook.ContactItem> i in c_folders)
                    i.check_local_folder(true);
            }
            else if (cmd == "config")
            {
                start_config(o as string);
            }
            else if (cmd == "add_folder")
            {
                Outlook.Folder folder = o as Outlook.Folder;
                if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                {
                    if (a_folders.FindIndex(x => x.folder.EntryID == folder.EntryID) < 0)
                    {
                        dav_folder<AppointmentItem> i = new dav_folder<Outlook.AppointmentItem>(folder, logger, this, current_context);
                        a_folders.Add(i);
                    }
                }
                else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                {
                    if (t_folders.FindIndex(x => x.folder.EntryID == folder.EntryID) < 0)
                    {
                        dav_folder<Outlook.TaskItem> i = new dav_folder<Outlook.TaskItem>(folder, logger, this, current_context);
                        t_folders.Add(i);
                    }
                }
                else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                {
                    if (c_folders.FindIndex(x => x.folder.EntryID == folder.EntryID) < 0)
                    {
                        dav_folder<Outlook.ContactItem> i = new dav_folder<Outlook.ContactItem>(folder, logger, this, current_context);
                        c_folders.Add(i);
                    }
                }
            }
        }

        public void invalidate_button()
        {
            if (RibbonUI != null)
            {
                RibbonUI.InvalidateControl("sync_button_calendar");
                RibbonUI.InvalidateControl("sync_button_tasks");
                RibbonUI.InvalidateControl("sync_button_contacts");
            }
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            if (logger == null)
            {
                create_logger();
            }
            return new Ribbon2(logger, work_to_folder);
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            logger.Info("shutdown");
            foreach (dav_folder<Outlook.AppointmentItem> i in a_folders)
                i.deinit();
            foreach (dav_folder<Outlook.TaskItem> i in t_folders)
                i.deinit();
            foreach (dav_folder<Outlook.ContactItem> i in c_folders)
                i.deinit();
            logger.Info("shutdown complete");

            // Note: Outlook no longer raises this event. If you have code that 
            //    must run when Outlook shuts down, see https://go.microsoft.com/fwlink/?LinkId=506785
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(Microsoft.Office.Tools.Outlook.Factory factory, System.IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            Globals.Factory = factory;
        }

        #endregion

public partial class mock_http_server
{
    public void init()
    {
        store = new System.Collections.Generic.Dictionary<string, string>();
        etags = new System.Collections.Generic.Dictionary<string, string>();
        no_etag_on_upload = false;
        rename_uploads = false;
        op_cnt = 0;
        propfind_cnt = 0;
    }

    static System.Xml.Linq.XElement parse_xml(String s)
    {
        try
        {
            return System.Xml.Linq.XElement.Parse(s);
        }
        catch (System.Exception)
        {
            System.Windows.Forms.MessageBox.Show("xml parser error in\n" + s, "pelbeFen Outlook DAV test");
            return null;
        }
    }

    string make_response(string key, string href, bool is_card, bool is_etag, bool is_data)
    {
        string s = "<D:response><D:href>" + href + "</D:href>";
        if (store.ContainsKey(key))
        {
            s += "<D:propstat><D:status>HTTP/1.1 200 OK</D:status><D:prop>";
            if (is_etag)
            {
                s += "<D:getetag>" + etags[key] + "</D:getetag>";
            }
            if (is_data)
            {
                if (is_card)
                    s += "<card:address-data>" + store[key] + "</card:address-data>";
                else
                    s += "<cal:calendar-data>" + store[key] + "</cal:calendar-data>";
            }
            s += "</D:prop></D:propstat>";
        }
        else
        {
            s += "<D:status>HTTP/1.1 404 Not Found</D:status>";
        }
        s += "</D:response>";
        return s;
    }
}
    }
}
