// Stand-in for Outlook: starts the stand-in application with the add-in loaded and shows the
// explorer window; closing it raises the add-in's Shutdown.
using System;
using System.Windows.Forms;

namespace outlook_stub
{
    static class program
    {
        [STAThread]
        static void Main()
        {
            add_in_host host = new add_in_host();
            host.load();
            Application.Run(new explorer_form(host));
        }
    }
}
