// Replacement for Microsoft's EWS Managed API (not served by any registry here): the items that the writer fills.
// Save sends every property that is set (CreateItem); Update sends the properties changed since (UpdateItem).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class Item
    {
        internal ExchangeService m_objService;
        private XElement m_objSavedXml;

        protected Item(ExchangeService p_objService)
        {
            m_objService = p_objService;
            Categories = new List<string>();
            Attachments = new AttachmentCollection();
            ExtendedProperties = new List<ExtendedProperty>();
        }

        public ItemId Id { get; private set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public Importance? Importance { get; set; }
        public Sensitivity? Sensitivity { get; set; }
        public Flag Flag { get; set; }
        public bool? IsReminderSet { get; set; }
        public int? ReminderMinutesBeforeStart { get; set; }
        public DateTime? ReminderDueBy { get; set; }
        public List<string> Categories { get; private set; }
        public AttachmentCollection Attachments { get; private set; }
        public List<ExtendedProperty> ExtendedProperties { get; private set; }

        /// <summary>
        /// SetExtendedProperty in this stub always appends, so setting the same definition twice
        /// keeps and sends both values; in the EWS Managed API the second call replaces the first
        /// value.
        /// </summary>
        public void SetExtendedProperty(ExtendedPropertyDefinition p_objDefinition, object p_objValue)
        {
            ExtendedProperties.Add(new ExtendedProperty(p_objDefinition, p_objValue));
        }

        /// <summary>
        /// Save here sends CreateItem even when the item already has an Id, which makes a second
        /// item and takes the new Id; the EWS Managed API throws for an item that already has an Id
        /// and leaves such changes to Update.
        /// </summary>
        public void Save(FolderId p_objParentFolderId)
        {
            Create(p_objParentFolderId);
        }

        public void Update(ConflictResolutionMode p_enmConflictResolution)
        {
            SendChanges(new XAttribute("ConflictResolution", p_enmConflictResolution));
        }

        internal void Create(FolderId p_objParentFolderId, params XAttribute[] p_objModes)
        {
            XElement objItem = PropertyXml.Write(GetType().Name, this);
            XElement objResponse = m_objService.Execute(new XElement("CreateItem", p_objModes,
                new XElement("SavedItemFolderId", p_objParentFolderId.ToXml()), new XElement("Items", objItem)));
            Id = new ItemId((string)objResponse.Descendants("ItemId").First().Attribute("Id"));
            m_objSavedXml = objItem;
        }

        /// <summary>
        /// Only properties that are set and differ from the last saved XML are sent. A property set
        /// back to null simply drops out of the changes, so the server keeps its old value, where
        /// the EWS Managed API sends a delete for that field.
        /// </summary>
        internal void SendChanges(params XAttribute[] p_objModes)
        {
            XElement objItem = PropertyXml.Write(GetType().Name, this);
            XElement[] objChanges = objItem.Elements()
                .Where(p_objNew => !m_objSavedXml.Elements(p_objNew.Name).Any(p_objOld => XNode.DeepEquals(p_objOld, p_objNew))).ToArray();
            if (objChanges.Length == 0)
                return;
            m_objService.Execute(new XElement("UpdateItem", p_objModes,
                new XElement("ItemChanges", new XElement("ItemChange", Id.ToXml(), new XElement("Updates", objChanges)))));
            m_objSavedXml = objItem;
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService p_objService) : base(p_objService)
        {
            ToRecipients = new EmailAddressCollection();
            CcRecipients = new EmailAddressCollection();
            BccRecipients = new EmailAddressCollection();
        }

        public MimeContent MimeContent { get; set; }
        public EmailAddress From { get; set; }
        public EmailAddress Sender { get; set; }
        public EmailAddressCollection ToRecipients { get; private set; }
        public EmailAddressCollection CcRecipients { get; private set; }
        public EmailAddressCollection BccRecipients { get; private set; }
        public bool? IsRead { get; set; }
    }

    public class Contact : Item
    {
        public Contact(ExchangeService p_objService) : base(p_objService)
        {
            PhysicalAddresses = new Dictionary<PhysicalAddressKey, PhysicalAddressEntry>();
            ImAddresses = new Dictionary<ImAddressKey, string>();
            PhoneNumbers = new Dictionary<PhoneNumberKey, string>();
            EmailAddresses = new Dictionary<EmailAddressKey, EmailAddress>();
            Children = new List<string>();
            Companies = new List<string>();
        }

        public string GivenName { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string NickName { get; set; }
        public string FileAs { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string Manager { get; set; }
        public string AssistantName { get; set; }
        public string CompanyName { get; set; }
        public string OfficeLocation { get; set; }
        public string Profession { get; set; }
        public string SpouseName { get; set; }
        public string BusinessHomePage { get; set; }
        public DateTime? Birthday { get; set; }
        public DateTime? WeddingAnniversary { get; set; }
        public Dictionary<PhysicalAddressKey, PhysicalAddressEntry> PhysicalAddresses { get; private set; }
        public Dictionary<ImAddressKey, string> ImAddresses { get; private set; }
        public Dictionary<PhoneNumberKey, string> PhoneNumbers { get; private set; }
        public Dictionary<EmailAddressKey, EmailAddress> EmailAddresses { get; private set; }
        public List<string> Children { get; private set; }
        public List<string> Companies { get; private set; }

        /// <summary>
        /// A second call in this stub adds a second ContactPicture.jpg attachment; the EWS Managed
        /// API removes any existing contact picture before adding the new one.
        /// </summary>
        public void SetContactPicture(byte[] p_bytContent)
        {
            FileAttachment objPicture = Attachments.AddFileAttachment("ContactPicture.jpg", p_bytContent);
            objPicture.IsContactPhoto = true;
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService p_objService) : base(p_objService)
        {
            RequiredAttendees = new AttendeeCollection();
            OptionalAttendees = new AttendeeCollection();
            Resources = new AttendeeCollection();
        }

        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public TimeZoneInfo StartTimeZone { get; set; }
        public TimeZoneInfo EndTimeZone { get; set; }
        public bool? IsAllDayEvent { get; set; }
        public string Location { get; set; }
        public Recurrence Recurrence { get; set; }
        public LegacyFreeBusyStatus? LegacyFreeBusyStatus { get; set; }
        public bool? IsResponseRequested { get; set; }
        public AttendeeCollection RequiredAttendees { get; private set; }
        public AttendeeCollection OptionalAttendees { get; private set; }
        public AttendeeCollection Resources { get; private set; }

        public void Save(FolderId p_objParentFolderId, SendInvitationsMode p_enmSendInvitationsMode)
        {
            Create(p_objParentFolderId, new XAttribute("SendMeetingInvitations", p_enmSendInvitationsMode));
        }

        public void Update(ConflictResolutionMode p_enmConflictResolution, SendInvitationsOrCancellationsMode p_enmSendMode)
        {
            SendChanges(new XAttribute("ConflictResolution", p_enmConflictResolution),
                new XAttribute("SendMeetingInvitationsOrCancellations", p_enmSendMode));
        }
    }

    public class Task : Item
    {
        public Task(ExchangeService p_objService) : base(p_objService)
        {
            Companies = new List<string>();
        }

        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? CompleteDate { get; set; }
        public TaskStatus? Status { get; set; }
        public double? PercentComplete { get; set; }
        public int? ActualWork { get; set; }
        public int? TotalWork { get; set; }
        public string Mileage { get; set; }
        public string BillingInformation { get; set; }
        public List<string> Companies { get; private set; }
        public Recurrence Recurrence { get; set; }
    }

    public class ContactGroup : Item
    {
        public ContactGroup(ExchangeService p_objService) : base(p_objService)
        {
            Members = new List<GroupMember>();
        }

        public string DisplayName { get; set; }
        public List<GroupMember> Members { get; private set; }
    }

    /// <summary>Writes an object's set properties as XML: one element a property, an entry a collection member.</summary>
    internal static class PropertyXml
    {
        internal static XElement Write(string p_strName, object p_objValue)
        {
            XElement objElement = new XElement(p_strName);
            if (p_objValue.GetType().IsNested)
                objElement.SetAttributeValue("Type", p_objValue.GetType().Name);
            if (p_objValue is byte[])
                objElement.Value = Convert.ToBase64String((byte[])p_objValue);
            else if (p_objValue is TimeZoneInfo)
                objElement.Value = ((TimeZoneInfo)p_objValue).Id;
            else if (p_objValue is string || p_objValue.GetType().IsValueType)
                objElement.Add(p_objValue);
            else if (p_objValue is IDictionary)
            {
                foreach (DictionaryEntry objEntry in (IDictionary)p_objValue)
                {
                    XElement objEntryElement = Write("Entry", objEntry.Value);
                    objEntryElement.SetAttributeValue("Key", objEntry.Key);
                    objElement.Add(objEntryElement);
                }
            }
            else if (p_objValue is IEnumerable)
            {
                foreach (object objEntry in (IEnumerable)p_objValue)
                    objElement.Add(Write(objEntry.GetType().Name, objEntry));
            }
            else
            {
                foreach (PropertyInfo objProperty in p_objValue.GetType().GetProperties())
                {
                    object objValue = objProperty.GetValue(p_objValue);
                    if (objValue != null && !(objValue is ServiceId) && !(objValue is ICollection && ((ICollection)objValue).Count == 0))
                        objElement.Add(Write(objProperty.Name, objValue));
                }
            }
            return objElement;
        }
    }
}
