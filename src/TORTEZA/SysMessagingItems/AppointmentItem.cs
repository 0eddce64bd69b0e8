/*
 * Carries one calendar item read from the source mailbox, on top of the common GenericMessageItem
 * fields. ICSPath can point at an ICS file, which the example host copies into its temp folder
 * before the item reaches the writer. Recurrence details sit in RecurrenceObject, and attendee and
 * recipient lists are plain strings.
 */
using System;

namespace TORTEZA.SysMessagingItems
{
    [Serializable]
    public class AppointmentItem : GenericMessageItem
    {
        public AppointmentID Appointment_ID = new AppointmentID();
        public string ICSPath;
        public DateTime Start;
        public DateTime End;
        public string StartTimeZone;
        public string EndTimeZone;
        public bool AllDayEvent;
        public string Location;
        public bool IsRecurring;
        public RecurrenceDetails RecurrenceObject;
        public bool ReminderSet;
        public int ReminderMinutesBeforeStart;
        public DateTime ReminderTime;
        public int BusyStatus;
        public bool ResponseRequested;
        public int FlagStatus;
        public string To;
        public string CC;
        public string BCC;
        public string RequiredAttendees;
        public string OptionalAttendees;
        public string Resources;
    }
}
