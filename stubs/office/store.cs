// Stand-in for Outlook's object model behind the interop interfaces: the application,
// its MAPI namespace, folders and item lists, all held in memory.

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ol = Microsoft.Office.Interop.Outlook;

namespace outlook_stub
{
    public class application : ol.Application
    {
        private readonly name_space session;

        public application()
        {
            session = new name_space(this);
            folder top = (folder)session.Folders.Add("Personal Folders", ol.OlDefaultFolders.olFolderInbox);
            top.Folders.Add("Inbox", ol.OlDefaultFolders.olFolderInbox);
            calendar = (folder)top.Folders.Add("Calendar", ol.OlDefaultFolders.olFolderCalendar);
            tasks = (folder)top.Folders.Add("Tasks", ol.OlDefaultFolders.olFolderTasks);
            contacts = (folder)top.Folders.Add("Contacts", ol.OlDefaultFolders.olFolderContacts);
        }

        internal folder calendar { get; private set; }
        internal folder tasks { get; private set; }
        internal folder contacts { get; private set; }

        public ol.NameSpace Session
        {
            get
            {
                return session;
            }
        }

        public string Version
        {
            get
            {
                // This stub always reports the same version string, where Outlook reports the
                // version that is installed.
                return "16.0.0.0";
            }
        }

        public ol.NameSpace GetNamespace(string Type)
        {
            if (!string.Equals(Type, "MAPI", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("unknown namespace: " + Type);
            }
            return session;
        }

        /// <summary>
        /// Only appointment, task and contact items can be made here; any other type throws, where
        /// Outlook also creates mail and other item types.
        /// </summary>
        public dynamic CreateItem(ol.OlItemType ItemType)
        {
            switch (ItemType)
            {
                case ol.OlItemType.olAppointmentItem:
                    // A new item here is tied to the default calendar, task or contact folder made
                    // in the constructor.
                    return new appointment_item(calendar);
                case ol.OlItemType.olTaskItem:
                    return new task_item(tasks);
                case ol.OlItemType.olContactItem:
                    return new contact_item(contacts);
                default:
                    throw new ArgumentException("item type not supported: " + ItemType);
            }
        }
    }

    public class name_space : ol.NameSpace
    {
        private readonly application app;
        private readonly recipient current_user;
        private readonly folders top_folders;

        internal name_space(application app)
        {
            this.app = app;
            current_user = new recipient(Environment.UserName, Environment.UserName + "@localhost");
            top_folders = new folders(null);
        }

        public ol.Recipient CurrentUser
        {
            get
            {
                return current_user;
            }
        }

        public ol.Folders Folders
        {
            get
            {
                return top_folders;
            }
        }

        /// <summary>
        /// Only the first VEVENT or VCARD found in the file is read, and any other file throws
        /// here, where Outlook also opens other shared item formats.
        /// </summary>
        public dynamic OpenSharedItem(string Path)
        {
            string text = File.ReadAllText(Path, Encoding.UTF8);
            Match m = Regex.Match(text, "^BEGIN:(VEVENT|VCARD)[ \\t]*\r?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!m.Success)
            {
                throw new ArgumentException("no VEVENT or VCARD in " + Path);
            }
            if (string.Equals(m.Groups[1].Value, "VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                return ical.read(text, new appointment_item(app.calendar));
            }
            return vcard.read(text, new contact_item(app.contacts));
        }

        /// <summary>
        /// EntryIDStore is ignored: every folder under the namespace is searched, where Outlook
        /// uses the store ID to pick the store.
        /// </summary>
        public dynamic GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            if (!string.IsNullOrEmpty(EntryIDItem))
            {
                item found = find_item(top_folders, EntryIDItem);
                if (found != null)
                {
                    return found;
                }
            }
            throw new ArgumentException("item not found");
        }

        private static item find_item(folders list, string entry_id)
        {
            foreach (folder f in list.snapshot())
            {
                foreach (item i in f.item_list.snapshot())
                {
                    if (i.EntryID == entry_id)
                    {
                        return i;
                    }
                }
                item found = find_item(f.folder_list, entry_id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class recipient : ol.Recipient
    {
        internal recipient(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }
        public string Address { get; private set; }
    }

    public class folder : ol.Folder
    {
        internal const string store_id = "0000000053544F52455354414E442D494E0000000000000000";

        private readonly string name;
        private readonly string path;
        private readonly string entry_id;
        private readonly ol.OlItemType default_item_type;

        internal folder(folder parent, string name, ol.OlItemType default_item_type)
        {
            this.name = name;
            this.default_item_type = default_item_type;
            path = (parent == null ? "\\\\" : parent.path + "\\") + name;
            entry_id = "00000000" + BitConverter.ToString(Encoding.UTF8.GetBytes(path)).Replace("-", "");
            item_list = new items();
            folder_list = new folders(this);
        }

        internal items item_list { get; private set; }
        internal folders folder_list { get; private set; }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public string EntryID
        {
            get
            {
                return entry_id;
            }
        }

        public string StoreID
        {
            get
            {
                return store_id;
            }
        }

        public string FolderPath
        {
            get
            {
                return path;
            }
        }

        public ol.OlItemType DefaultItemType
        {
            get
            {
                return default_item_type;
            }
        }

        public ol.Items Items
        {
            get
            {
                return item_list;
            }
        }

        public ol.Folders Folders
        {
            get
            {
                return folder_list;
            }
        }
    }

    public class folders : ol.Folders
    {
        private readonly folder owner;
        private readonly List<folder> list = new List<folder>();
        private int cursor;

        internal folders(folder owner)
        {
            this.owner = owner;
        }

        internal List<folder> snapshot()
        {
            return new List<folder>(list);
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public ol.MAPIFolder Add(string Name, object Type = null)
        {
            if (string.IsNullOrEmpty(Name))
            {
                throw new ArgumentException("folder name is empty");
            }
            foreach (folder f in list)
            {
                if (string.Equals(f.Name, Name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("folder exists: " + Name);
                }
            }
            folder added = new folder(owner, Name, item_type_of(Type));
            list.Add(added);
            return added;
        }

        public ol.MAPIFolder GetFirst()
        {
            cursor = 0;
            return cursor < list.Count ? list[cursor] : null;
        }

        public ol.MAPIFolder GetNext()
        {
            if (cursor < list.Count)
            {
                cursor++;
            }
            return cursor < list.Count ? list[cursor] : null;
        }

        public void Remove(int Index)
        {
            if (Index < 1 || Index > list.Count)
            {
                throw new ArgumentOutOfRangeException("Index");
            }
            list.RemoveAt(Index - 1);
            if (Index - 1 < cursor)
            {
                cursor--;
            }
        }

        // The folder type given to Add: missing means the type of the folder it is added to.
        private ol.OlItemType item_type_of(object type)
        {
            if (type == null || type is System.Reflection.Missing)
            {
                return owner == null ? ol.OlItemType.olMailItem : owner.DefaultItemType;
            }
            switch ((ol.OlDefaultFolders)Convert.ToInt32(type))
            {
                case ol.OlDefaultFolders.olFolderInbox:
                    return ol.OlItemType.olMailItem;
                case ol.OlDefaultFolders.olFolderCalendar:
                    return ol.OlItemType.olAppointmentItem;
                case ol.OlDefaultFolders.olFolderContacts:
                    return ol.OlItemType.olContactItem;
                case ol.OlDefaultFolders.olFolderTasks:
                    return ol.OlItemType.olTaskItem;
                default:
                    throw new ArgumentException("folder type not supported: " + type);
            }
        }
    }

    public class items : ol.Items
    {
        private readonly List<item> list = new List<item>();

        internal items()
        {
        }

        internal List<item> snapshot()
        {
            return new List<item>(list);
        }

        internal void add(item i)
        {
            if (!list.Contains(i))
            {
                list.Add(i);
            }
        }

        internal void remove(item i)
        {
            list.Remove(i);
        }

        public int Count
        {
            get
            {
                return list.Count;
            }
        }

        public dynamic this[object Index]
        {
            get
            {
                int index = Convert.ToInt32(Index);
                if (index < 1 || index > list.Count)
                {
                    throw new ArgumentOutOfRangeException("Index");
                }
                return list[index - 1];
            }
        }

        public dynamic GetFirst()
        {
            return list.Count > 0 ? list[0] : null;
        }

        public IEnumerator GetEnumerator()
        {
            return snapshot().GetEnumerator();
        }
    }

    public class user_properties : ol.UserProperties
    {
        internal user_properties()
        {
        }

        // Nothing in the add-in adds a user property, so none is ever found.
        public ol.UserProperty Find(string Name, object Custom = null)
        {
            return null;
        }
    }
}
