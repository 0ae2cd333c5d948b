// Stand-in for Outlook's explorer window: the ribbon buttons the add-in's customUI declares, the
// folder tree with the add-in's ContextMenuFolder entries, and the selected folder's items.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ol = Microsoft.Office.Interop.Outlook;

namespace outlook_stub
{
    public class explorer_form : Form
    {
        add_in_host host;
        FlowLayoutPanel ribbon_panel = new FlowLayoutPanel();
        TreeView folder_tree = new TreeView();
        ListBox item_list = new ListBox();
        TextBox new_subject = new TextBox();
        ContextMenuStrip folder_menu = new ContextMenuStrip();
        XNamespace ui = "http://schemas.microsoft.com/office/2009/07/customui";

        public explorer_form(add_in_host host)
        {
            this.host = host;
            Text = "Outlook";
            Size = new Size(800, 500);
            ribbon_panel.Dock = DockStyle.Top;
            ribbon_panel.Height = 70;
            folder_tree.Dock = DockStyle.Left;
            folder_tree.Width = 250;
            item_list.Dock = DockStyle.Fill;
            Button new_item = new Button() { Text = "New item", Dock = DockStyle.Right };
            new_item.Click += (s, e) => add_item();
            Panel new_panel = new Panel() { Dock = DockStyle.Bottom, Height = 25 };
            new_subject.Dock = DockStyle.Fill;
            new_panel.Controls.Add(new_subject);
            new_panel.Controls.Add(new_item);
            Controls.Add(item_list);
            Controls.Add(new_panel);
            Controls.Add(folder_tree);
            Controls.Add(ribbon_panel);
            add_ribbon_buttons();
            foreach (ol.MAPIFolder f in list(host.application.Session.Folders))
                folder_tree.Nodes.Add(folder_node(f));
            folder_tree.ExpandAll();
            folder_tree.AfterSelect += (s, e) => show_items();
            folder_tree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) show_folder_menu(e.Node, e.Location); };
            host.invalidated += id => BeginInvoke((Action)(() => { update_button(id); show_items(); }));
            FormClosed += (s, e) => host.shutdown();
        }

        static ol.MAPIFolder[] list(ol._Folders folders)
        {
            var r = new System.Collections.Generic.List<ol.MAPIFolder>();
            for (ol.MAPIFolder f = folders.GetFirst(); f != null; f = folders.GetNext())
                r.Add(f);
            return r.ToArray();
        }

        static TreeNode folder_node(ol.MAPIFolder f)
        {
            TreeNode n = new TreeNode(f.Name) { Tag = f };
            foreach (ol.MAPIFolder sub in list(f.Folders))
                n.Nodes.Add(folder_node(sub));
            return n;
        }

        void add_ribbon_buttons()
        {
            if (string.IsNullOrEmpty(host.ribbon_xml))
                return;
            foreach (XElement b in XElement.Parse(host.ribbon_xml).Element(ui + "ribbon").Descendants(ui + "button"))
            {
                // The label comes only from the label attribute; getLabel and getVisible on ribbon
                // buttons are never called, unlike Office, which calls them.
                Button button = new Button() { Name = (string)b.Attribute("id"), Text = (string)b.Attribute("label"), Size = new Size(90, 60), Tag = b };
                button.TextImageRelation = TextImageRelation.ImageAboveText;
                string get_image = (string)b.Attribute("getImage");
                if (get_image != null)
                    button.Image = host.call_with_context(get_image, null) as Image;
                string on_action = (string)b.Attribute("onAction");
                button.Click += (s, e) => host.call_with_context(on_action, null);
                ribbon_panel.Controls.Add(button);
                update_button(button.Name);
            }
        }

        void update_button(string id)
        {
            Button button = ribbon_panel.Controls[id] as Button;
            if (button == null)
                return;
            string get_enabled = (string)((XElement)button.Tag).Attribute("getEnabled");
            if (get_enabled != null)
                button.Enabled = (host.call_with_context(get_enabled, null) as bool?) ?? true;
        }

        void show_folder_menu(TreeNode node, Point location)
        {
            folder_tree.SelectedNode = node;
            folder_menu.Items.Clear();
            var menu = XElement.Parse(host.ribbon_xml).Descendants(ui + "contextMenu").FirstOrDefault(m => (string)m.Attribute("idMso") == "ContextMenuFolder");
            if (menu == null)
                return;
            foreach (XElement b in menu.Elements(ui + "button"))
            {
                string get_visible = (string)b.Attribute("getVisible");
                if (get_visible != null && !((host.call_with_context(get_visible, node.Tag) as bool?) ?? true))
                    continue;
                string get_label = (string)b.Attribute("getLabel");
                string label = get_label != null ? host.call_with_context(get_label, node.Tag) as string : (string)b.Attribute("label");
                string on_action = (string)b.Attribute("onAction");
                folder_menu.Items.Add(label, null, (s, e) => host.call_with_context(on_action, node.Tag));
            }
            if (folder_menu.Items.Count > 0)
                folder_menu.Show(folder_tree, location);
        }

        /// <summary>
        /// A new item of the selected folder's type with the typed subject (for contacts: first
        /// and last name), saved in that folder, as a user makes one in Outlook.
        /// </summary>
        void add_item()
        {
            ol.MAPIFolder f = folder_tree.SelectedNode?.Tag as ol.MAPIFolder;
            if (f == null || f.DefaultItemType == ol.OlItemType.olMailItem || new_subject.Text == "")
                return;
            dynamic i = host.application.CreateItem(f.DefaultItemType);
            if (f.DefaultItemType == ol.OlItemType.olContactItem)
            {
                string[] names = new_subject.Text.Split(new[] { ' ' }, 2);
                i.FirstName = names[0];
                i.LastName = names.Length > 1 ? names[1] : "";
            }
            else
                i.Subject = new_subject.Text;
            i.Move(f);
            new_subject.Text = "";
            show_items();
        }

        void show_items()
        {
            item_list.Items.Clear();
            ol.MAPIFolder f = folder_tree.SelectedNode?.Tag as ol.MAPIFolder;
            if (f == null)
                return;
            foreach (object o in f.Items)
            {
                dynamic i = o;
                item_list.Items.Add(o is ol.ContactItem ? (string)i.FullName : (string)i.Subject);
            }
        }
    }
}
