// Stand-in for Outlook's interop assembly (Microsoft.Office.Interop.Outlook): only the
// types and members the add-in uses, as interfaces like the COM types they stand for.
// The in-memory store behind them is in namespace outlook_stub.

using System;
using System.Collections;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olContactItem = 2,
        olTaskItem = 3
    }

    public enum OlDefaultFolders
    {
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderContacts = 10,
        olFolderTasks = 13
    }

    /// <summary>
    /// Outlook also defines olTaskWaiting (3) and olTaskDeferred (4). This stub names only the
    /// first three statuses, so 3 or 4 cast to this enum has no name here.
    /// </summary>
    public enum OlTaskStatus
    {
        olTaskNotStarted = 0,
        olTaskInProgress = 1,
        olTaskComplete = 2
    }

    /// <summary>
    /// Outlook's enum also names the meeting states, such as olMeeting. The stub keeps only
    /// olNonMeeting, the value 0.
    /// </summary>
    public enum OlMeetingStatus
    {
        olNonMeeting = 0
    }

    public enum OlSaveAsType
    {
        olVCard = 6,
        olICal = 8
    }

    public enum OlImportance
    {
        olImportanceLow = 0,
        olImportanceNormal = 1,
        olImportanceHigh = 2
    }

    public enum OlSensitivity
    {
        olNormal = 0,
        olPersonal = 1,
        olPrivate = 2,
        olConfidential = 3
    }

    // Used as a type only.
    public enum OlRecurrenceType
    {
        /// <summary>
        /// Outlook names further recurrence types (weekly, monthly, yearly). Only olRecursDaily is
        /// named in this stub.
        /// </summary>
        olRecursDaily = 0
    }

    // Used as a type only.
    [Flags]
    public enum OlDaysOfWeek
    {
        /// <summary>
        /// Outlook names one flag per weekday, olSunday through olSaturday. The stub names only
        /// olSunday, so any other mask shows as a bare number.
        /// </summary>
        olSunday = 1
    }

    public interface Application
    {
        NameSpace Session { get; }
        string Version { get; }
        NameSpace GetNamespace(string Type);
        dynamic CreateItem(OlItemType ItemType);
    }

    public interface NameSpace
    {
        Recipient CurrentUser { get; }
        Folders Folders { get; }
        dynamic OpenSharedItem(string Path);
        dynamic GetItemFromID(string EntryIDItem, object EntryIDStore = null);
    }

    public interface Recipient
    {
        string Name { get; }
        string Address { get; }
    }

    public interface MAPIFolder
    {
        string Name { get; }
        string EntryID { get; }
        string StoreID { get; }
        string FolderPath { get; }
        OlItemType DefaultItemType { get; }
        Items Items { get; }
        Folders Folders { get; }
    }

    public interface Folder : MAPIFolder
    {
    }

    public interface _Folders
    {
        int Count { get; }
        MAPIFolder Add(string Name, object Type = null);
        MAPIFolder GetFirst();
        MAPIFolder GetNext();
        void Remove(int Index);
    }

    public interface Folders : _Folders
    {
    }

    public interface Items : IEnumerable
    {
        int Count { get; }
        dynamic this[object Index] { get; }
        dynamic GetFirst();
    }

    public interface UserProperties
    {
        UserProperty Find(string Name, object Custom = null);
    }

    public interface UserProperty
    {
        dynamic Value { get; }
        void Delete();
    }

    public interface RecurrencePattern
    {
        int DayOfMonth { get; set; }
        OlDaysOfWeek DayOfWeekMask { get; set; }
        int Duration { get; set; }
        DateTime EndTime { get; set; }
        int Instance { get; set; }
        int Interval { get; set; }
        int MonthOfYear { get; set; }
        bool NoEndDate { get; set; }
        int Occurrences { get; set; }
        DateTime PatternEndDate { get; set; }
        DateTime PatternStartDate { get; set; }
        OlRecurrenceType RecurrenceType { get; set; }
        bool Regenerate { get; set; }
        DateTime StartTime { get; set; }
    }

    public interface AppointmentItem
    {
        string EntryID { get; }
        DateTime LastModificationTime { get; }
        dynamic Parent { get; }
        UserProperties UserProperties { get; }
        void Save();
        void Delete();
        void SaveAs(string Path, object Type = null);
        dynamic Move(MAPIFolder DestFldr);
        void Display(object Modal = null);

        string Subject { get; set; }
        string Categories { get; set; }
        string Companies { get; set; }
        string Mileage { get; set; }
        string ReminderSoundFile { get; set; }
        OlImportance Importance { get; set; }
        OlSensitivity Sensitivity { get; set; }
        OlMeetingStatus MeetingStatus { get; set; }
        int InternetCodepage { get; set; }
        int ReminderMinutesBeforeStart { get; set; }
        bool NoAging { get; set; }
        bool ReminderOverrideDefault { get; set; }
        bool ReminderPlaySound { get; set; }
        bool ReminderSet { get; set; }
        bool UnRead { get; set; }
        bool AllDayEvent { get; set; }
        dynamic RTFBody { get; set; }
        DateTime Start { get; set; }
        DateTime End { get; set; }
    }

    public interface TaskItem
    {
        string EntryID { get; }
        DateTime LastModificationTime { get; }
        dynamic Parent { get; }
        UserProperties UserProperties { get; }
        void Save();
        void Delete();
        dynamic Move(MAPIFolder DestFldr);
        void Display(object Modal = null);

        string Subject { get; set; }
        string Categories { get; set; }
        string Companies { get; set; }
        string Mileage { get; set; }
        string ReminderSoundFile { get; set; }
        OlImportance Importance { get; set; }
        OlSensitivity Sensitivity { get; set; }
        OlMeetingStatus MeetingStatus { get; set; }
        int InternetCodepage { get; set; }
        int ReminderMinutesBeforeStart { get; set; }
        bool NoAging { get; set; }
        bool ReminderOverrideDefault { get; set; }
        bool ReminderPlaySound { get; set; }
        bool ReminderSet { get; set; }
        bool UnRead { get; set; }
        dynamic RTFBody { get; set; }

        DateTime StartDate { get; set; }
        DateTime DueDate { get; set; }
        DateTime ReminderTime { get; set; }
        DateTime DateCompleted { get; set; }
        DateTime ToDoTaskOrdinal { get; set; }
        int ActualWork { get; set; }
        int Ordinal { get; set; }
        int TotalWork { get; set; }
        int PercentComplete { get; set; }
        string CardData { get; set; }
        string Owner { get; set; }
        string Role { get; set; }
        string SchedulePlusPriority { get; set; }
        string StatusOnCompletionRecipients { get; set; }
        string StatusUpdateRecipients { get; set; }
        string ContactNames { get; set; }
        bool Complete { get; set; }
        bool TeamTask { get; set; }
        OlTaskStatus Status { get; set; }
    }

    public interface ContactItem
    {
        string EntryID { get; }
        DateTime LastModificationTime { get; }
        dynamic Parent { get; }
        UserProperties UserProperties { get; }
        void Save();
        void Delete();
        void SaveAs(string Path, object Type = null);
        dynamic Move(MAPIFolder DestFldr);
        void Display(object Modal = null);

        string FirstName { get; set; }
        string LastName { get; set; }
        string FullName { get; set; }
        string Email1Address { get; set; }
    }

    /// <summary>
    /// Explorer and Inspector have no members in this stub, unlike Outlook's, which expose the
    /// window's current item, selection and other members.
    /// </summary>
    public interface Explorer
    {
    }

    public interface Inspector
    {
    }
}
