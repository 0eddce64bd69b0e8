/*
 * Declares the contract between a host and a mailbox writer. A factory turns
 * CreateMailboxWriterParams into an IMailboxWriter. The host adds folders and items, each item
 * wrapped in CreateParams, and the writer reports every item through OnExportSuccess or
 * OnExportFailure with an ItemInfo, and the end of the work through OnExportCompleted.
 * ImailBoxWriter2 adds Resume and StopMailboxWriter, which a host holding an IMailboxWriter
 * reaches only by casting.
 */
namespace TORTEZA.Writer
{
    public delegate void ExportSuccess(ItemInfo p_Info);
    public delegate void ExportFailure(ItemInfo p_Info);
    public delegate void ExportCompleted();
    public delegate void ExportDriveFull();
    public delegate void ExportFileNameChanged(ExportFileInfo p_objEptFileInfo);
    public delegate void UserAuthentication();

    public enum ItemType { EMAIL, CONTACT, APPOINTMENT, TASK, DISTLIST }

    public class CreateParams
    {
        public SysMessagingItems.GenericMessageItem objGenericMsgItem;
    }

    /// <summary>What an export event reports of one item.</summary>
    public class ItemInfo
    {
        public string ReaderID;
        public ItemType Type;
        public string Subject;
        public string FolderPath;
        public string ExportedEntryID;
    }

    public class ExportFileInfo
    {
    }

    public class DocumentChunk
    {
    }
}

namespace TORTEZA.Writer.IMailboxWriter
{
    using TORTEZA.SysMessagingItems;
    using TORTEZA.Writer.SysWriterCommon;

    public abstract class IMailboxWriterFactory
    {
        public abstract IMailboxWriter CreateInstance(CreateMailboxWriterParams p_objCreateParam);
    }

    public interface IMailboxWriter
    {
        event ExportSuccess OnExportSuccess;
        event ExportFailure OnExportFailure;
        event ExportCompleted OnExportCompleted;
        bool AddFolder(Folder p_objFolder);
        bool AddItem(Folder p_objFolder, CreateParams p_objParams);
        void Release();
    }

    public interface ImailBoxWriter2 : IMailboxWriter
    {
        bool Resume();
        bool StopMailboxWriter();
    }
}

namespace TORTEZA.Writer.SysWriterCommon
{
    using System.Net;

    public class CreateMailboxWriterParams
    {
        public string tempPath;
        /// <summary>
        /// Typed as object; the example host passes an ExchangeUserCredentials here.
        /// </summary>
        public object userInfo;
        /// <summary>
        /// The example host sets this when an impersonated mailbox is given, and puts that mailbox
        /// in SamAccountName.
        /// </summary>
        public bool ISOffice365UserImpersonation;
    }

    public class ExchangeUserCredentials
    {
        public NetworkCredential UserAdmin;
        public string SamAccountName;
    }
}
