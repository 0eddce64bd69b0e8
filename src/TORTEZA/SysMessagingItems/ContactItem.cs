/*
 * Holds one contact read from the source mailbox as flat fields on top of GenericMessageItem:
 * names, work and personal details, up to three e-mail addresses each with a display name, and
 * three postal addresses (business, home and other), each split into street, city, state, postal
 * code and country. After these come the telephone, fax and other numbers. Contact_ID is created
 * with the object, so it is not null on a new instance, and its base ItemID creates a FolderID as
 * well.
 */
using System;

namespace TORTEZA.SysMessagingItems
{
    [Serializable]
    public class ContactItem : GenericMessageItem
    {
        public ContactID Contact_ID = new ContactID();
        public string FirstName;
        public string MiddleName;
        public string LastName;
        public string Suffix;
        public string Title;
        public string NickName;
        public string FileAs;
        public string CompanyName;
        public string Companies;
        public string Department;
        public string JobTitle;
        public string Profession;
        public string ManagerName;
        public string AssistantName;
        public string OfficeLocation;
        public string Spouse;
        public string Children;
        public string Hobby;
        public string Location;
        public string School;
        public string IMAddress;
        public string BusinessHomePage;
        public string PersonalHomePage;
        /// <summary>
        /// Birthday and Anniversary are not nullable, so an unset date holds DateTime.MinValue and
        /// can't be told apart from a real date with that value.
        /// </summary>
        public DateTime Birthday;
        public DateTime Anniversary;
        public string Email1Address;
        public string Email1DisplayName;
        public string Email2Address;
        public string Email2DisplayName;
        public string Email3Address;
        public string Email3DisplayName;
        public string BusinessAddressStreet;
        public string BusinessAddressCity;
        public string BusinessAddressState;
        public string BusinessAddressPostalCode;
        public string BusinessAddressCountry;
        public string HomeAddressStreet;
        public string HomeAddressCity;
        public string HomeAddressState;
        public string HomeAddressPostalCode;
        public string HomeAddressCountry;
        public string OtherAddressStreet;
        public string OtherAddressCity;
        public string OtherAddressState;
        public string OtherAddressPostalCode;
        public string OtherAddressCountry;
        public string AssistantTelephoneNumber;
        public string BusinessFaxNumber;
        public string BusinessTelephoneNumber;
        public string Business2TelephoneNumber;
        public string CallbackTelephoneNumber;
        public string CarTelephoneNumber;
        public string CompanyMainTelephoneNumber;
        public string HomeFaxNumber;
        public string HomeTelephoneNumber;
        public string Home2TelephoneNumber;
        public string ISDNNumber;
        public string MobileTelephoneNumber;
        public string OtherFaxNumber;
        public string OtherTelephoneNumber;
        public string PagerNumber;
        public string PrimaryTelephoneNumber;
        public string RadioTelephoneNumber;
        public string TelexNumber;
        public string TTYTDDTelephoneNumber;
    }
}
