using System;
using System.Collections.Generic;

namespace TORTEZA.SysMessagingItems
{
    public enum FolderType { Mail, Calendar, Contact, Task, Journal, Note }

    /// <summary>A source folder: its path (\Mailbox\Inbox\Sub), the mailbox's name and the kind of items it holds.</summary>
    [Serializable]
    public class Folder
    {
        public string m_folderPath;
        public string m_strMailboxName;
        public FolderType m_FolderType;
    }

    /// <summary>What every item read from the source mailbox carries.</summary>
    [Serializable]
    public class GenericMessageItem
    {
        public string Subject;
        public string Body;
        public string HTMLBody;
        public string RTFBody;
        public string Categories;
        public int Importance = 1;
        public int Sensitivity;
        public string FolderPath;
        public List<Attachment> Attachments = new List<Attachment>();
    }

    [Serializable]
    public class Attachment
    {
        public string FileName;
        public string Extension;
        public byte[] AsArray;
        public bool IsEmbeded;
        public GenericMessageItem EmbeddedMessage;
        public bool AttachmentContactPhoto;
    }

    [Serializable]
    public class FolderID
    {
        public string m_strFolderID;
    }

    /// <summary>Where an item came from: its folder's id in the source mailbox.</summary>
    [Serializable]
    public class ItemID
    {
        public FolderID m_objFolderID = new FolderID();
    }

    [Serializable]
    public class MailID : ItemID
    {
        public string m_strMailID;
    }

    [Serializable]
    public class ContactID : ItemID
    {
        public string strContactID;
    }

    [Serializable]
    public class AppointmentID : ItemID
    {
        public string strCalendarID;
    }

    [Serializable]
    public class TaskID : ItemID
    {
        public string strTaskID;
    }

    [Serializable]
    public class DistListID : ItemID
    {
        public string strDistributionListID;
    }
}
