// Stand-in for Outlook's item window (inspector): a small form listing an item's fields.

using System.Drawing;
using System.Windows.Forms;

namespace outlook_stub
{
    /// <summary>
    /// Shows a plain read-only text form in place of Outlook's item window.
    /// </summary>
    internal static class inspector
    {
        internal static Form show(string title, string text)
        {
            Form form = new Form();
            form.Name = "inspector";
            form.Text = title ?? "";
            form.ClientSize = new Size(400, 200);
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.Dock = DockStyle.Fill;
            box.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
            form.Controls.Add(box);
            form.Show();
            return form;
        }
    }
}
