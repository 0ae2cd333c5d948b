// Stand-in for Outlook's items (appointments, tasks, contacts): plain objects kept in
// the folders of the in-memory store.

using System;
using System.Text;
using ol = Microsoft.Office.Interop.Outlook;

namespace outlook_stub
{
    /// <summary>
    /// What every item has: identity, folder, modification time, user properties and the
    /// fields the add-in copies between appointments and tasks.
    /// </summary>
    public abstract class item
    {
        // Outlook's "no date".
        internal static readonly DateTime none_date = new DateTime(4501, 1, 1);

        private folder parent_folder;
        private string entry_id = "";
        private DateTime last_modification;
        private readonly user_properties properties = new user_properties();

        internal item(folder default_folder)
        {
            parent_folder = default_folder;
            created = whole_ms(DateTime.Now);
            last_modification = created;
            Subject = "";
            Categories = "";
            Companies = "";
            Mileage = "";
            ReminderSoundFile = "";
            Importance = ol.OlImportance.olImportanceNormal;
            Sensitivity = ol.OlSensitivity.olNormal;
            MeetingStatus = ol.OlMeetingStatus.olNonMeeting;
            InternetCodepage = 65001;
            ReminderMinutesBeforeStart = 15;
            RTFBody = new byte[0];
        }

        internal DateTime created { get; private set; }

        public string EntryID
        {
            get
            {
                return entry_id;
            }
        }

        public DateTime LastModificationTime
        {
            get
            {
                return last_modification;
            }
        }

        public dynamic Parent
        {
            get
            {
                return parent_folder;
            }
        }

        public ol.UserProperties UserProperties
        {
            get
            {
                return properties;
            }
        }

        public string Subject { get; set; }
        public string Categories { get; set; }
        public string Companies { get; set; }
        public string Mileage { get; set; }
        public string ReminderSoundFile { get; set; }
        public ol.OlImportance Importance { get; set; }
        public ol.OlSensitivity Sensitivity { get; set; }
        public ol.OlMeetingStatus MeetingStatus { get; set; }
        public int InternetCodepage { get; set; }
        public int ReminderMinutesBeforeStart { get; set; }
        public bool NoAging { get; set; }
        public bool ReminderOverrideDefault { get; set; }
        public bool ReminderPlaySound { get; set; }
        public bool ReminderSet { get; set; }
        public bool UnRead { get; set; }
        public dynamic RTFBody { get; set; }

        public void Save()
        {
            parent_folder.item_list.add(this);
            stamp();
        }

        public void Delete()
        {
            // This drops the item from its folder outright. Outlook instead moves a deleted item
            // into the Deleted Items folder.
            parent_folder.item_list.remove(this);
        }

        public dynamic Move(ol.MAPIFolder DestFldr)
        {
            folder dest = DestFldr as folder;
            if (dest == null)
            {
                throw new ArgumentException("destination is not a folder of this store");
            }
            parent_folder.item_list.remove(this);
            dest.item_list.add(this);
            parent_folder = dest;
            stamp();
            return this;
        }

        public void Display(object Modal = null)
        {
            // The Modal argument is ignored, so the form always opens modeless and the call
            // returns at once. In Outlook, a true Modal keeps the call waiting until the window
            // closes.
            inspector.show(display_title(), display_text());
        }

        internal abstract string display_title();

        internal abstract string display_text();

        // Gives the item its EntryID on first use and moves LastModificationTime on by at
        // least one millisecond, so the time read as text always changes.
        private void stamp()
        {
            if (entry_id.Length == 0)
            {
                // The EntryID here is a new GUID in upper-case hex. Outlook builds its own, longer
                // store-specific identifier.
                entry_id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            }
            DateTime now = whole_ms(DateTime.Now);
            DateTime min = last_modification.AddMilliseconds(1);
            last_modification = now < min ? min : now;
        }

        private static DateTime whole_ms(DateTime t)
        {
            return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMillisecond, t.Kind);
        }

        // The save type given to SaveAs: missing means the one the file name ends with.
        internal static ol.OlSaveAsType save_type_of(string path, object type)
        {
            if (type == null || type is System.Reflection.Missing)
            {
                string ext = System.IO.Path.GetExtension(path ?? "").ToLowerInvariant();
                if (ext == ".ics")
                {
                    return ol.OlSaveAsType.olICal;
                }
                if (ext == ".vcf")
                {
                    return ol.OlSaveAsType.olVCard;
                }
                throw new ArgumentException("save type missing");
            }
            return (ol.OlSaveAsType)Convert.ToInt32(type);
        }
    }

    public class appointment_item : item, ol.AppointmentItem
    {
        internal appointment_item(folder default_folder)
            : base(default_folder)
        {
            uid = Guid.NewGuid().ToString("N").ToUpperInvariant();
            // A new appointment starts at the next half hour and lasts half an hour.
            DateTime now = DateTime.Now;
            DateTime start = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute >= 30 ? 30 : 0, 0).AddMinutes(30);
            Start = start;
            End = start.AddMinutes(30);
        }

        internal string uid { get; set; }

        public bool AllDayEvent { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public void SaveAs(string Path, object Type = null)
        {
            // Only iCalendar is accepted here. Outlook can also save an appointment in other
            // formats, such as .msg or plain text.
            if (save_type_of(Path, Type) != ol.OlSaveAsType.olICal)
            {
                throw new ArgumentException("an appointment is saved as iCalendar only");
            }
            ical.write(Path, this);
        }

        internal override string display_title()
        {
            return Subject;
        }

        internal override string display_text()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Subject: " + Subject);
            sb.AppendLine("Start: " + Start.ToString(AllDayEvent ? "d" : "g"));
            sb.AppendLine("End: " + End.ToString(AllDayEvent ? "d" : "g"));
            sb.AppendLine("All day: " + (AllDayEvent ? "yes" : "no"));
            sb.AppendLine("Categories: " + Categories);
            sb.AppendLine("Reminder: " + (ReminderSet ? ReminderMinutesBeforeStart + " minutes before start" : "none"));
            return sb.ToString();
        }
    }

    public class task_item : item, ol.TaskItem
    {
        private ol.OlTaskStatus status = ol.OlTaskStatus.olTaskNotStarted;

        internal task_item(folder default_folder)
            : base(default_folder)
        {
            StartDate = none_date;
            DueDate = none_date;
            ReminderTime = none_date;
            DateCompleted = none_date;
            ToDoTaskOrdinal = none_date;
            CardData = "";
            Owner = "";
            Role = "";
            SchedulePlusPriority = "";
            StatusOnCompletionRecipients = "";
            StatusUpdateRecipients = "";
            ContactNames = "";
        }

        public DateTime StartDate { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime ReminderTime { get; set; }
        public DateTime DateCompleted { get; set; }
        public DateTime ToDoTaskOrdinal { get; set; }
        public int ActualWork { get; set; }
        public int Ordinal { get; set; }
        public int TotalWork { get; set; }
        public int PercentComplete { get; set; }
        public string CardData { get; set; }
        public string Owner { get; set; }
        public string Role { get; set; }
        public string SchedulePlusPriority { get; set; }
        public string StatusOnCompletionRecipients { get; set; }
        public string StatusUpdateRecipients { get; set; }
        public string ContactNames { get; set; }
        public bool TeamTask { get; set; }

        public ol.OlTaskStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                status = value;
                if (value == ol.OlTaskStatus.olTaskComplete)
                {
                    PercentComplete = 100;
                }
            }
        }

        // Complete and Status go together, as in Outlook.
        public bool Complete
        {
            get
            {
                return status == ol.OlTaskStatus.olTaskComplete;
            }
            set
            {
                if (value)
                {
                    Status = ol.OlTaskStatus.olTaskComplete;
                }
                else if (status == ol.OlTaskStatus.olTaskComplete)
                {
                    Status = ol.OlTaskStatus.olTaskNotStarted;
                }
            }
        }

        internal override string display_title()
        {
            return Subject;
        }

        internal override string display_text()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Subject: " + Subject);
            sb.AppendLine("Start: " + (StartDate == none_date ? "none" : StartDate.ToString("g")));
            sb.AppendLine("Due: " + (DueDate == none_date ? "none" : DueDate.ToString("g")));
            sb.AppendLine("Status: " + Status);
            sb.AppendLine("Complete: " + PercentComplete + "%");
            sb.AppendLine("Categories: " + Categories);
            return sb.ToString();
        }
    }

    public class contact_item : item, ol.ContactItem
    {
        private string full_name = "";

        internal contact_item(folder default_folder)
            : base(default_folder)
        {
            FirstName = "";
            LastName = "";
            Email1Address = "";
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email1Address { get; set; }

        // "First Last" while no full name is set.
        public string FullName
        {
            get
            {
                if (!string.IsNullOrEmpty(full_name))
                {
                    return full_name;
                }
                return ((FirstName ?? "") + " " + (LastName ?? "")).Trim();
            }
            set
            {
                // Setting FullName here only stores the text and leaves FirstName and LastName as
                // they were. Outlook parses a full name it is given into those parts.
                full_name = value ?? "";
            }
        }

        public void SaveAs(string Path, object Type = null)
        {
            // Only vCard is accepted here. Outlook can also save a contact in other formats, such
            // as .msg or plain text.
            if (save_type_of(Path, Type) != ol.OlSaveAsType.olVCard)
            {
                throw new ArgumentException("a contact is saved as vCard only");
            }
            vcard.write(Path, this);
        }

        internal override string display_title()
        {
            return FullName;
        }

        internal override string display_text()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Full name: " + FullName);
            sb.AppendLine("First name: " + FirstName);
            sb.AppendLine("Last name: " + LastName);
            sb.AppendLine("E-mail: " + Email1Address);
            return sb.ToString();
        }
    }
}
