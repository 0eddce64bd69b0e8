// Replacement for Microsoft's EWS Managed API (not served by any registry here): the values that items carry,
// sent with their item as XML.
using System;
using System.Collections.Generic;

namespace Microsoft.Exchange.WebServices.Data
{
    public class MessageBody
    {
        public MessageBody(string p_strText)
        {
            BodyType = BodyType.HTML;
            Text = p_strText;
        }

        public BodyType BodyType { get; set; }
        public string Text { get; set; }

        public static implicit operator MessageBody(string p_strText)
        {
            return p_strText == null ? null : new MessageBody(p_strText);
        }
    }

    public class MimeContent
    {
        public MimeContent(string p_strCharacterSet, byte[] p_bytContent)
        {
            CharacterSet = p_strCharacterSet;
            Content = p_bytContent;
        }

        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public class EmailAddress
    {
        public EmailAddress()
        {
        }

        public EmailAddress(string p_strAddress)
        {
            Address = p_strAddress;
        }

        public string Name { get; set; }
        public string Address { get; set; }
    }

    public class EmailAddressCollection : List<EmailAddress>
    {
        /// <summary>
        /// Returns nothing in this stub, unlike the EWS Managed API, whose Add(string) returns the
        /// EmailAddress it creates; here the address is wrapped and appended to the list.
        /// </summary>
        public void Add(string p_strAddress)
        {
            Add(new EmailAddress(p_strAddress));
        }
    }

    public class Attendee : EmailAddress
    {
        public Attendee(string p_strAddress) : base(p_strAddress)
        {
        }
    }

    public class AttendeeCollection : List<Attendee>
    {
        /// <summary>
        /// Returns nothing in this stub, unlike the EWS Managed API, whose Add(string) returns the
        /// new Attendee.
        /// </summary>
        public void Add(string p_strAddress)
        {
            Add(new Attendee(p_strAddress));
        }
    }

    public class GroupMember
    {
        public GroupMember(string p_strName, string p_strAddress)
        {
            AddressInformation = new EmailAddress(p_strAddress);
            AddressInformation.Name = p_strName;
        }

        public EmailAddress AddressInformation { get; private set; }
    }

    public class PhysicalAddressEntry
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string CountryOrRegion { get; set; }
        public string PostalCode { get; set; }
    }

    public class Flag
    {
        public ItemFlagStatus? FlagStatus { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
    }

    public class FileAttachment
    {
        internal FileAttachment(string p_strName, byte[] p_bytContent)
        {
            Name = p_strName;
            Content = p_bytContent;
        }

        public string Name { get; set; }
        public byte[] Content { get; private set; }
        public bool? IsContactPhoto { get; set; }
    }

    public class AttachmentCollection : List<FileAttachment>
    {
        public FileAttachment AddFileAttachment(string p_strName, byte[] p_bytContent)
        {
            FileAttachment objAttachment = new FileAttachment(p_strName, p_bytContent);
            Add(objAttachment);
            return objAttachment;
        }
    }

    public class ExtendedPropertyDefinition
    {
        public ExtendedPropertyDefinition(int p_intTag, MapiPropertyType p_enmMapiType)
        {
            Tag = p_intTag;
            MapiType = p_enmMapiType;
        }

        public ExtendedPropertyDefinition(DefaultExtendedPropertySet p_enmPropertySet, int p_intId, MapiPropertyType p_enmMapiType)
        {
            PropertySet = p_enmPropertySet;
            Id = p_intId;
            MapiType = p_enmMapiType;
        }

        public int? Tag { get; private set; }
        public DefaultExtendedPropertySet? PropertySet { get; private set; }
        public int? Id { get; private set; }
        public MapiPropertyType MapiType { get; private set; }
    }

    public class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition p_objDefinition, object p_objValue)
        {
            PropertyDefinition = p_objDefinition;
            Value = p_objValue;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; private set; }
        public object Value { get; private set; }
    }

    public abstract class Recurrence
    {
        protected Recurrence()
        {
        }

        protected Recurrence(DateTime p_dtStartDate)
        {
            StartDate = p_dtStartDate;
        }

        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }

        public void NeverEnds()
        {
            EndDate = null;
            NumberOfOccurrences = null;
        }

        public abstract class IntervalPattern : Recurrence
        {
            protected IntervalPattern()
            {
            }

            protected IntervalPattern(DateTime p_dtStartDate, int p_intInterval) : base(p_dtStartDate)
            {
                Interval = p_intInterval;
            }

            /// <summary>
            /// Any value, including zero, negative numbers or null, is accepted here, unlike the
            /// EWS Managed API, which throws ArgumentOutOfRangeException when an interval below one
            /// is set.
            /// </summary>
            public int? Interval { get; set; }
        }

        public sealed class DailyPattern : IntervalPattern
        {
            public DailyPattern()
            {
            }

            public DailyPattern(DateTime p_dtStartDate, int p_intInterval) : base(p_dtStartDate, p_intInterval)
            {
            }
        }

        public sealed class WeeklyPattern : IntervalPattern
        {
            public WeeklyPattern(DateTime p_dtStartDate, int p_intInterval, params DayOfTheWeek[] p_enmDaysOfTheWeek)
                : base(p_dtStartDate, p_intInterval)
            {
                DaysOfTheWeek = new List<DayOfTheWeek>(p_enmDaysOfTheWeek);
            }

            public List<DayOfTheWeek> DaysOfTheWeek { get; private set; }
        }

        public sealed class MonthlyPattern : IntervalPattern
        {
            public MonthlyPattern(DateTime p_dtStartDate, int p_intInterval, int p_intDayOfMonth) : base(p_dtStartDate, p_intInterval)
            {
                DayOfMonth = p_intDayOfMonth;
            }

            /// <summary>
            /// Stores any number, unlike the EWS Managed API, which throws
            /// ArgumentOutOfRangeException for a day of month outside 1 to 31.
            /// </summary>
            public int DayOfMonth { get; set; }
        }

        public sealed class RelativeMonthlyPattern : IntervalPattern
        {
            public RelativeMonthlyPattern(DateTime p_dtStartDate, int p_intInterval, DayOfTheWeek p_enmDayOfTheWeek,
                DayOfTheWeekIndex p_enmDayOfTheWeekIndex) : base(p_dtStartDate, p_intInterval)
            {
                DayOfTheWeek = p_enmDayOfTheWeek;
                DayOfTheWeekIndex = p_enmDayOfTheWeekIndex;
            }

            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }

        public sealed class YearlyPattern : Recurrence
        {
            public YearlyPattern(DateTime p_dtStartDate, Month p_enmMonth, int p_intDayOfMonth) : base(p_dtStartDate)
            {
                Month = p_enmMonth;
                DayOfMonth = p_intDayOfMonth;
            }

            public Month Month { get; set; }
            public int DayOfMonth { get; set; }
        }

        public sealed class RelativeYearlyPattern : Recurrence
        {
            public RelativeYearlyPattern(DateTime p_dtStartDate, Month p_enmMonth, DayOfTheWeek p_enmDayOfTheWeek,
                DayOfTheWeekIndex p_enmDayOfTheWeekIndex) : base(p_dtStartDate)
            {
                Month = p_enmMonth;
                DayOfTheWeek = p_enmDayOfTheWeek;
                DayOfTheWeekIndex = p_enmDayOfTheWeekIndex;
            }

            public Month Month { get; set; }
            public DayOfTheWeek DayOfTheWeek { get; set; }
            public DayOfTheWeekIndex DayOfTheWeekIndex { get; set; }
        }
    }
}
