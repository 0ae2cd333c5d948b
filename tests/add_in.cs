using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using outlook_dav;
using outlook_stub;
using ol = Microsoft.Office.Interop.Outlook;

namespace tests
{
    /// <summary>
    /// The add-in as the stand-in host loads it, once per application domain. Startup stops at
    /// the licence gate; what startup does after it (a form, the UI context) is done here, and
    /// folders are registered through the folder context menu, as a user does.
    /// </summary>
    public static class add_in
    {
        static add_in_host loaded;

        public static add_in_host host
        {
            get
            {
                if (loaded == null)
                {
                    ui.run(() =>
                    {
                        var h = new add_in_host();
                        h.load();
                        typeof(ThisAddIn).GetField("form", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(h.add_in, new Form());
                        typeof(ThisAddIn).GetMethod("get_context", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.add_in, null);
                        loaded = h;
                    });
                    ui.take_boxes();
                }
                return loaded;
            }
        }

        public static ol.Folder new_folder(string name, ol.OlDefaultFolders type)
        {
            ol.MAPIFolder top = host.application.Session.Folders.GetFirst();
            return (ol.Folder)top.Folders.Add(name + "_" + Guid.NewGuid().ToString("N").Substring(0, 8), type);
        }

        public static void write_config(ol.Folder folder, string url, string pwd = "!test", int sync_ival = 60)
        {
            File.WriteAllText(Ribbon2.get_config_filename(folder), "{\"url\":\"" + url + "\",\"user\":\"test\",\"pwd\":\"" + pwd + "\",\"sync_ival\":" + sync_ival + "}");
        }

        /// <summary>
        /// The folder context menu's click on a folder without a config, then its config file as
        /// folder_setup.hta writes it.
        /// </summary>
        public static void enable(ol.Folder folder, string url)
        {
            host.call_with_context("on_folder_context_click", folder);
            write_config(folder, url);
        }

        /// <summary>
        /// The ribbon's Sync button, then the UI thread pumps until the button is enabled again.
        /// </summary>
        public static void sync()
        {
            host.call_with_context("on_sync_click", null);
            ui.wait(() => (bool)host.call_with_context("is_sync_button_enabled", null));
        }
    }
}
