/*
 * Adds the fields of a mail to GenericMessageItem: recipients as strings, sender, dates and flag.
 * MailManipulator splits To, CC and BCC at ';' or ',', and it treats a SentOn or ReceivedDateTime
 * equal to DateTime.MinValue as unset.
 */
using System;

namespace TORTEZA.SysMessagingItems
{
    /// <summary>A mail, read either into an EML file (m_strEMLFilePath) or into its fields.</summary>
    [Serializable]
    public class Mail : GenericMessageItem
    {
        public MailID m_objMail_ID = new MailID();
        public string m_strEMLFilePath;
        public string To;
        public string CC;
        public string BCC;
        public string SenderName;
        public string SenderEmailAddress;
        public string SentOnBehalfOfEmailAddress;
        public byte[] ByteArrHtmlBody;
        public int InternetCodepage;
        public bool UnRead;
        public DateTime ReceivedDateTime;
        public DateTime SentOn;
        public int FlagStatus;
        public DateTime FlagDueBy;
        public DateTime? FlagStartBy;
    }
}
