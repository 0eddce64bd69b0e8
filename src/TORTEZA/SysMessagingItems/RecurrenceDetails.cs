using System;

namespace TORTEZA.SysMessagingItems
{
    public enum RecType { Undefined, Daily, Weekly, Monthly, Yearly }

    /// <summary>Day: on a day of the month; WeekDay: on a weekday of a week of the month.</summary>
    public enum RecSubType { Day, WeekDay }

    public enum Months { JANUARY = 1, FEBRUARY, MARCH, APRIL, MAY, JUNE, JULY, AUGUST, SEPTEMBER, OCTOBER, NOVEMBER, DECEMBER }

    /// <summary>The recurrence of an appointment or a task: its pattern and the details of that pattern.</summary>
    [Serializable]
    public class RecurrenceDetails
    {
        public RecType m_RecurrencePattern;
        public DateTime RecurrenceStartDate;
        public DateTime RecurrenceEndDate;
        public DailyRecurrence DailyRecurrence;
        public WeeklyRecurrence WeeklyRecurrence;
        public MonthlyRecurrence MonthlyRecurrence;
        public YearlyRecurrence YearlyRecurrence;

        public RecType RecurrencePattern
        {
            get { return m_RecurrencePattern; }
            set { m_RecurrencePattern = value; }
        }
    }

    /// <summary>How a recurrence ends: never, after a number of occurrences, or by the end date.</summary>
    [Serializable]
    public class RecurrenceRange
    {
        public int Interval;
        public bool NoEndDate;
        public bool EndAfter;
        public int Occurrence;
        public bool EndBy;
    }

    [Serializable]
    public class DailyRecurrence : RecurrenceRange
    {
    }

    [Serializable]
    public class WeeklyRecurrence : RecurrenceRange
    {
        /// <summary>Names of the days separated by ';' (Monday;Thursday).</summary>
        public string WeekDays;
    }

    [Serializable]
    public class MonthlyRecurrence : RecurrenceRange
    {
        public RecSubType RecSubType;
        public string DayOfMonth;
        public int Week;
        public string Week_Day;
    }

    [Serializable]
    public class YearlyRecurrence : RecurrenceRange
    {
        public RecSubType RecSubType;
        public Months MonthOfYearEnum;
        public string DayOfMonth;
        public int WeekEnum;
        public DayOfWeek WeekDaysEnum;
    }
}
