// Stand-in for Outlook and the VSTO loader: it writes the install_dir registry value as the
// installer would, loads the add-in into a stand-in Outlook application, runs the VSTO loading
// sequence and calls the ribbon callbacks by name, as Office does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Microsoft.Win32;
using ol = Microsoft.Office.Interop.Outlook;

namespace outlook_stub
{
    public class add_in_host : IServiceProvider, IRibbonUI
    {
        public application application = new application();
        public outlook_dav.ThisAddIn add_in;
        public IRibbonExtensibility ribbon;
        public string ribbon_xml;
        public List<string> callback_errors = new List<string>();
        public event Action<string> invalidated;

        /// <summary>
        /// The installer's part: the add-in reads its install folder from this value.
        /// </summary>
        public static void set_install_dir()
        {
            string dir = Path.GetDirectoryName(typeof(outlook_dav.ThisAddIn).Assembly.Location);
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\pelbeFen\\Outlook_dav");
            key.SetValue("install_dir", dir + Path.DirectorySeparatorChar);
            key.Close();
        }

        /// <summary>
        /// Loads the add-in as Outlook does: the VSTO initialization, the ribbon request, then
        /// FinishInitialization, which raises Startup, and the ribbon's onLoad callback.
        /// </summary>
        public void load()
        {
            set_install_dir();
            add_in = new outlook_dav.ThisAddIn(new factory(), this);
            IEntryPoint entry = add_in;
            entry.Initialize();
            entry.InitializeDataBindings();
            ribbon = entry.CreateRibbonExtensibilityObject();
            ribbon_xml = ribbon.GetCustomUI("Microsoft.Outlook.Explorer");
            entry.FinishInitialization();
            call("Ribbon_Load", (IRibbonUI)this);
        }

        public void shutdown()
        {
            ((IEntryPoint)add_in).OnShutdown();
        }

        /// <summary>
        /// Calls a ribbon callback by name. A callback that throws is logged and the host goes on.
        /// </summary>
        public object call(string name, params object[] args)
        {
            try
            {
                return ribbon.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, ribbon, args);
            }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                string msg = "ribbon callback " + name + " failed: " + inner.Message;
                callback_errors.Add(msg);
                Console.Error.WriteLine(msg);
                return null;
            }
        }

        public object call_with_context(string name, object context)
        {
            return call(name, (object)new ribbon_control(context));
        }

        public object GetService(Type service_type)
        {
            return service_type == typeof(ol.Application) ? application : null;
        }

        public void InvalidateControl(string ControlID)
        {
            if (invalidated != null)
                invalidated(ControlID);
        }
    }

    public class ribbon_control : IRibbonControl
    {
        public ribbon_control(object context)
        {
            Context = context;
        }

        public dynamic Context { get; private set; }
    }
}
