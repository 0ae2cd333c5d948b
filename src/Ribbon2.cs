/*
 * Serves the ribbon markup for Outlook's explorer window and answers its callbacks. Folder context
 * menu items appear only for calendar, task and contact folders, and their label depends on
 * whether a per-folder config file already exists. Clicks become a command string plus an
 * argument, handed to the work delegate given at construction. The config path comes from the
 * folder's EntryID under the appdata path, and the sync button is enabled only while the shared
 * ThisAddIn.syncs_running counter is zero.
 */
using log4net;
using Microsoft.Office.Tools.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Core;
using Thread = System.Threading.Thread;
using System.Diagnostics;
using System.IO.Compression;

namespace outlook_dav {
    // see https://msdn.microsoft.com/en-us/library/aa210736.aspx
    // and http://www.add-in-express.com/creating-addins-blog/2012/03/21/ribbon-interface-csharp/
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Ribbon2 : Microsoft.Office.Core.IRibbonExtensibility {
        private Microsoft.Office.Core.IRibbonUI ribbon;
        private log4net.ILog logger;
        private work_delegate work;
        public Ribbon2(log4net.ILog lgr, work_delegate w) {
            logger = lgr;
            work = w;
        }
        #region IRibbonExtensibility Members

        /// <summary>
        /// Only the explorer ribbon ID gets markup; any other ribbon ID, such as an inspector's,
        /// receives an empty string, so no custom UI is added there.
        /// </summary>
        public string GetCustomUI(string ribbonID) {
            logger.Info("GetCustomUI: " + ribbonID);
            if (ribbonID == "Microsoft.Outlook.Explorer") {
                return Properties.Resources.Ribbon2;
            }
            return string.Empty;
        }

        #endregion

        #region Ribbon Callbacks

        /// <summary>
        /// Office calls this once the markup is loaded; the handle is kept both here and on the
        /// add-in.
        /// </summary>
        public void Ribbon_Load(Microsoft.Office.Core.IRibbonUI ribbonUI) {
            logger.Info("Ribbon_Load");
            this.ribbon = ribbonUI;
            Globals.ThisAddIn.RibbonUI = ribbonUI;
        }

        public bool IsVisible(IRibbonControl control) { // called when these controls should be hidden/shown, i.e. the folder context menu items
            var folder = (Microsoft.Office.Interop.Outlook.Folder)control.Context;
            return folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olAppointmentItem ||
                   folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olTaskItem ||
                   folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olContactItem;
        }

        public void on_sync_click(Microsoft.Office.Core.IRibbonControl control) {
            logger.Info("on_sync_click");
            work("sync", null);
        }
        
        /// <summary>
        /// CompareExchange with equal value and comparand is an atomic read of the counter shared
        /// with running syncs; the button is enabled only when it reads zero.
        /// </summary>
        public bool is_sync_button_enabled(Microsoft.Office.Core.IRibbonControl control) {
            return System.Threading.Interlocked.CompareExchange(ref ThisAddIn.syncs_running, 0, 0) == 0;
        }
        
        /// <summary>
        /// Reads sync.ico from the install directory on every call; on any failure the error is
        /// logged and null is returned.
        /// </summary>
        public Bitmap get_image(Microsoft.Office.Core.IRibbonControl control) {
            string img_file;
            try {
                img_file = ThisAddIn.get_install_dir() + "sync.ico";
                Bitmap img;
                img = (Bitmap)Image.FromFile(img_file, true);
                return img;
            } catch(System.Exception e) {
                logger.Error("get_image exception: " + ThisAddIn.get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Non-word characters are stripped from the EntryID, then the name is trimmed so path,
        /// name and postfix total 250 characters. E.g. a 200-char appdata path, 60-char name and
        /// 11-char "_config.txt" give overflow 21; since 29 &lt; 60, the first 21 characters are
        /// dropped. With a 245-char path and 10-char name, overflow 16 would leave 8 or fewer
        /// characters, so the name stays whole and the extended-length prefix is added instead.
        /// </summary>
        public static string get_config_filename(Microsoft.Office.Interop.Outlook.Folder f, string postfix) {
            string filename = f.EntryID;
            filename = (new Regex(@"\W")).Replace(filename, "");
            string appdata_path = ThisAddIn.get_appdata_path();
            string prefix = "";
            int overflow = appdata_path.Length + filename.Length + postfix.Length - 250;
            if(overflow > 0) {
                if(overflow + 8 < filename.Length) {
                    filename = filename.Substring(overflow);
                } else {
                    prefix = "\\\\?\\";
                }
            }
            return prefix + appdata_path + filename + postfix;
        }

        public static string get_config_filename(Microsoft.Office.Interop.Outlook.Folder f) {
            return get_config_filename(f, "_config.txt");
        }

        /// <summary>
        /// Calendar and task folders share the CalDAV labels, contact folders get the CardDAV ones;
        /// the wording switches from enabling to configuring once the folder's config file exists.
        /// Anything else yields "&lt;empty&gt;".
        /// </summary>
        public string folder_context_get_label(IRibbonControl control) {
            if(control.Context is Microsoft.Office.Interop.Outlook.Folder) {
                var folder = control.Context as Microsoft.Office.Interop.Outlook.Folder;
                if(folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olAppointmentItem || 
                   folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olTaskItem) {
                    if(File.Exists(get_config_filename(folder)))
                        return "Config CalDAV Sync";
                    return "Enable sync with CalDAV";
                } else if(folder.DefaultItemType == Microsoft.Office.Interop.Outlook.OlItemType.olContactItem) {
                    if(File.Exists(get_config_filename(folder)))
                        return "Config CardDAV Sync";
                    return "Enable sync with CardDAV";
                }
            }
            return "<empty>";
        }

        /// <summary>
        /// A folder without a config file is first sent as add_folder, then config is requested
        /// with the path it will use; an existing file triggers only config.
        /// </summary>
        public void on_folder_context_click(IRibbonControl control) {
            if(control.Context is Microsoft.Office.Interop.Outlook.Folder) {
                var folder = control.Context as Microsoft.Office.Interop.Outlook.Folder;
                var filename = get_config_filename(folder);
                if(File.Exists(filename)) {
                    work("config", filename);
                } else {
                    work("add_folder", folder);
                    work("config", filename);
                }
            } else {
                logger.Info("on_folder_context_click, other");
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds a manifest resource by case-insensitive name and returns its full text, or null
        /// when no name matches.
        /// </summary>
        private static string GetResourceText(string resourceName) {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i) {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0) {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i]))) {
                        if (resourceReader != null) {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// The object's type depends on the command: null for sync, the Folder for add_folder, the
        /// config file path for config.
        /// </summary>
        public delegate void work_delegate(string s, object o);
    }
}
