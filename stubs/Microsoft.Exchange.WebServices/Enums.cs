// Replacement for Microsoft's EWS Managed API (not served by any registry here): the enumerations that the writer uses.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

    /// <summary>
    /// The library also offers PrincipalName and SID.
    /// </summary>
    public enum ConnectingIdType { SmtpAddress }

    public enum TraceFlags { None }

    /// <summary>
    /// Only four names; the library's WellKnownFolderName also lists Inbox, SentItems, DeletedItems
    /// and many more.
    /// </summary>
    public enum WellKnownFolderName { MsgFolderRoot, Calendar, Contacts, Tasks }

    public enum LogicalOperator { And, Or }

    public enum ContainmentMode { FullString }

    public enum ComparisonMode { IgnoreCase }

    public enum BodyType { HTML, Text }

    public enum Importance { Low, Normal, High }

    public enum Sensitivity { Normal, Personal, Private, Confidential }

    public enum ItemFlagStatus { NotFlagged, Flagged, Complete }

    public enum MapiPropertyType { Integer, String, SystemTime }

    public enum DefaultExtendedPropertySet { Address, Appointment }

    public enum PhysicalAddressKey { Business, Home, Other }

    public enum ImAddressKey { ImAddress1 }

    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }

    public enum PhoneNumberKey
    {
        AssistantPhone, BusinessFax, BusinessPhone, BusinessPhone2, Callback, CarPhone, CompanyMainPhone, HomeFax, HomePhone,
        HomePhone2, Isdn, MobilePhone, OtherFax, OtherTelephone, Pager, PrimaryPhone, RadioPhone, Telex, TtyTddPhone
    }

    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, NoData, WorkingElsewhere }

    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }

    public enum DayOfTheWeek { Sunday, Monday, Tuesday, Wednesday, Thursday, Friday, Saturday }

    public enum DayOfTheWeekIndex { First, Second, Third, Fourth, Last }

    public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }

    public enum SendInvitationsMode { SendToNone }

    public enum SendInvitationsOrCancellationsMode { SendToNone }

    public enum ConflictResolutionMode { AutoResolve }
}
