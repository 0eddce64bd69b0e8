/*
 * Holds one task read from the source mailbox: its Status, which defaults to NOT_STARTED, its
 * dates, reminder, progress and work figures, and an optional recurrence in ObjectRecurrence.
 * Task_ID is created with the item, and DateTime fields that are left unset hold
 * DateTime.MinValue.
 */
using System;

namespace TORTEZA.SysMessagingItems
{
    public enum Status { NOT_STARTED, IN_PROGRESS, ON_HOLD, DONE, DEFERRED }

    [Serializable]
    public class TaskItem : GenericMessageItem
    {
        public TaskID Task_ID = new TaskID();
        public Status Status;
        public DateTime CommonStart;
        public DateTime StartDate;
        public DateTime DueDate;
        public DateTime DateCompleted;
        public bool ReminderSet;
        public int ReminderMinutesBeforeStart;
        public DateTime ReminderTime;
        public int PercentComplete;
        public int ActualWork;
        public int TotalWork;
        public string Mileage;
        public string Companies;
        public string BillingInformation;
        public bool IsRecurring;
        public RecurrenceDetails ObjectRecurrence;
    }
}
