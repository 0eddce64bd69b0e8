// Replacement for Microsoft's EWS Managed API (not served by any registry here): folders, bound with GetFolder
// and saved with CreateFolder on the server that ExchangeService.Url names.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Folder
    {
        internal ExchangeService m_objService;

        public Folder(ExchangeService p_objService)
        {
            m_objService = p_objService;
        }

        public FolderId Id { get; internal set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }

        /// <summary>
        /// Bind here fills only Id, DisplayName and FolderClass, where the EWS Managed API loads
        /// all first-class properties; Save here creates the folder again when it already has an
        /// Id, where the library throws.
        /// </summary>
        public static Folder Bind(ExchangeService p_objService, FolderId p_objFolderId)
        {
            XElement objResponse = p_objService.Execute(new XElement("GetFolder", new XElement("FolderIds", p_objFolderId.ToXml())));
            return Read(p_objService, objResponse.Element("Folders").Elements().First());
        }

        public void Save(FolderId p_objParentFolderId)
        {
            XElement objResponse = m_objService.Execute(new XElement("CreateFolder",
                new XElement("ParentFolderId", p_objParentFolderId.ToXml()),
                new XElement("Folders", PropertyXml.Write(GetType().Name, this))));
            Id = new FolderId((string)objResponse.Descendants("FolderId").First().Attribute("Id"));
        }

        internal static Folder Read(ExchangeService p_objService, XElement p_objFolder)
        {
            Folder objFolder = new Folder(p_objService);
            objFolder.Id = new FolderId((string)p_objFolder.Element("FolderId").Attribute("Id"));
            objFolder.DisplayName = (string)p_objFolder.Element("DisplayName");
            objFolder.FolderClass = (string)p_objFolder.Element("FolderClass");
            return objFolder;
        }
    }

    public class CalendarFolder : Folder
    {
        public CalendarFolder(ExchangeService p_objService) : base(p_objService)
        {
            FolderClass = "IPF.Appointment";
        }
    }

    public class ContactsFolder : Folder
    {
        public ContactsFolder(ExchangeService p_objService) : base(p_objService)
        {
            FolderClass = "IPF.Contact";
        }
    }

    public class TasksFolder : Folder
    {
        public TasksFolder(ExchangeService p_objService) : base(p_objService)
        {
            FolderClass = "IPF.Task";
        }
    }
}
