// Stand-in for Exchange Online's EWS endpoint (a server that can't be had here), answering the requests of the EWS
// replacement in stubs/Microsoft.Exchange.WebServices. It listens on 127.0.0.1, accepts only the bearer tokens it was
// started with, and keeps each mailbox (the impersonated address, else the token's user) as a directory tree under its
// store folder: a directory a folder with folder.xml (its id, display name and class), an XML file an item.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace ExchangeStandIn
{
    public class StandInServer
    {
        private const string ROOT = "msgfolderroot";
        /// <summary>
        /// Only the root and these three well-known folders exist; Exchange Online also answers
        /// inbox, sentitems, deleteditems and the rest, which here give ErrorFolderNotFound.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_objWellKnownFolders = new Dictionary<string, string[]>
        {
            { "calendar", new[] { "Calendar", "IPF.Appointment" } },
            { "contacts", new[] { "Contacts", "IPF.Contact" } },
            { "tasks", new[] { "Tasks", "IPF.Task" } },
        };

        private readonly HttpListener m_objListener = new HttpListener();
        private readonly string m_strStorePath;
        private readonly Dictionary<string, string> m_objUsersByToken;

        public StandInServer(int p_intPort, string p_strStorePath, IDictionary<string, string> p_objTokensByUser)
        {
            m_strStorePath = Path.GetFullPath(p_strStorePath);
            m_objUsersByToken = p_objTokensByUser.ToDictionary(p_objPair => p_objPair.Value, p_objPair => p_objPair.Key);
            m_objListener.Prefixes.Add("http://127.0.0.1:" + p_intPort + "/");
        }

        public static void Main(string[] p_strArgs)
        {
            if (p_strArgs.Length < 3)
            {
                Console.Error.WriteLine("usage: ExchangeStandIn.exe <port> <store folder> <user>=<token> [<user>=<token> ...]");
                Environment.Exit(2);
            }
            Dictionary<string, string> objTokens = p_strArgs.Skip(2).Select(p_strArg => p_strArg.Split(new[] { '=' }, 2))
                .ToDictionary(p_strPair => p_strPair[0], p_strPair => p_strPair[1]);
            new StandInServer(int.Parse(p_strArgs[0]), p_strArgs[1], objTokens).Start();
            Console.WriteLine("EWS stand-in on http://127.0.0.1:" + p_strArgs[0] + "/EWS/Exchange.asmx, mailboxes in " + Path.GetFullPath(p_strArgs[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_objListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_objListener.Close();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext objContext = m_objListener.GetContext();
                    ThreadPool.QueueUserWorkItem(p_objState => Answer(objContext));
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Answer(HttpListenerContext p_objContext)
        {
            string strAuthorization = p_objContext.Request.Headers["Authorization"] ?? "";
            string strUser;
            if (!strAuthorization.StartsWith("Bearer ") || !m_objUsersByToken.TryGetValue(strAuthorization.Substring(7), out strUser))
            {
                p_objContext.Response.StatusCode = 401;
                p_objContext.Response.Close();
                return;
            }

            XElement objEnvelope = XElement.Load(p_objContext.Request.InputStream);
            // Any SmtpAddress in the header is served without the impersonation rights that
            // Exchange Online requires, and elements are read without the SOAP and EWS namespaces
            // that the real service expects.
            string strMailbox = (string)objEnvelope.Element("Header").Descendants("SmtpAddress").FirstOrDefault() ?? strUser;
            XElement objRequest = objEnvelope.Element("Body").Elements().First();
            // Success or error is marked once on the whole response, unlike EWS, which answers
            // each item in its own ResponseMessages entry; here one failing item reports the
            // entire request as failed.
            XElement objResponse = new XElement(objRequest.Name + "Response", new XAttribute("ResponseClass", "Success"));
            try
            {
                lock (m_objListener)
                    objResponse.Add(Operate(Path.Combine(m_strStorePath, SafeName(strMailbox.ToLowerInvariant())), objRequest));
            }
            catch (StandInException ex)
            {
                objResponse.SetAttributeValue("ResponseClass", "Error");
                objResponse.SetAttributeValue("ResponseCode", ex.Code);
                objResponse.Add(new XElement("MessageText", ex.Message));
            }
            p_objContext.Response.ContentType = "text/xml; charset=utf-8";
            using (Stream objStream = p_objContext.Response.OutputStream)
                new XElement("Envelope", new XElement("Body", objResponse)).Save(objStream);
        }

        private XElement Operate(string p_strMailbox, XElement p_objRequest)
        {
            GetFolderPath(p_strMailbox, new XElement("DistinguishedFolderId", new XAttribute("Id", ROOT)));
            switch (p_objRequest.Name.LocalName)
            {
                case "GetFolder":
                    return new XElement("Folders", p_objRequest.Element("FolderIds").Elements()
                        .Select(p_objId => ReadFolder(GetFolderPath(p_strMailbox, p_objId))));
                case "CreateFolder":
                    {
                        string strParent = GetFolderPath(p_strMailbox, p_objRequest.Element("ParentFolderId").Elements().First());
                        return new XElement("Folders", p_objRequest.Element("Folders").Elements()
                            .Select(p_objFolder => CreateFolder(p_strMailbox, strParent, p_objFolder)).ToList());
                    }
                case "FindFolder":
                    {
                        string strParent = GetFolderPath(p_strMailbox, p_objRequest.Element("ParentFolderIds").Elements().First());
                        XElement objFilter = p_objRequest.Element("Restriction").Elements().First();
                        // The Traversal attribute and any paging offset are ignored, so every
                        // search is shallow and starts at the first child, whereas EWS honours
                        // both.
                        int intMaxEntries = (int)p_objRequest.Element("IndexedPageFolderView").Attribute("MaxEntriesReturned");
                        return new XElement("Folders", Directory.GetDirectories(strParent).OrderBy(p_strPath => p_strPath, StringComparer.Ordinal).Select(ReadFolder)
                            .Where(p_objFolder => Matches(objFilter, p_objFolder)).Take(intMaxEntries));
                    }
                case "CreateItem":
                    {
                        string strFolder = GetFolderPath(p_strMailbox, p_objRequest.Element("SavedItemFolderId").Elements().First());
                        return new XElement("Items", p_objRequest.Element("Items").Elements()
                            .Select(p_objItem => SaveItem(p_strMailbox, strFolder, p_objItem)).ToList());
                    }
                case "UpdateItem":
                    return new XElement("Items", p_objRequest.Element("ItemChanges").Elements("ItemChange")
                        .Select(p_objChange => UpdateItem(p_strMailbox, p_objChange)).ToList());
                case "MoveItem":
                    {
                        string strFolder = GetFolderPath(p_strMailbox, p_objRequest.Element("ToFolderId").Elements().First());
                        return new XElement("Items", p_objRequest.Element("ItemIds").Elements()
                            .Select(p_objId => SaveItem(p_strMailbox, strFolder, DeleteItem(p_strMailbox, p_objId))).ToList());
                    }
                default:
                    throw new StandInException("ErrorInvalidRequest", "The stand-in does not answer " + p_objRequest.Name.LocalName + ".");
            }
        }

        /// <summary>The directory of a folder id; a well-known folder is created when it is first asked for.</summary>
        private string GetFolderPath(string p_strMailbox, XElement p_objFolderId)
        {
            string strId = (string)p_objFolderId.Attribute("Id");
            if (p_objFolderId.Name.LocalName == "DistinguishedFolderId")
            {
                string[] strWellKnown;
                if (strId == ROOT)
                    strWellKnown = new[] { "Top of Information Store", null };
                else if (!s_objWellKnownFolders.TryGetValue(strId, out strWellKnown))
                    throw new StandInException("ErrorFolderNotFound", "The stand-in has no well-known folder " + strId + ".");
                else
                    strId = ROOT + "/" + strWellKnown[0];
                if (!Directory.Exists(Path.Combine(p_strMailbox, strId)))
                    WriteFolder(p_strMailbox, strId, new XElement("Folder", new XElement("DisplayName", strWellKnown[0]), new XElement("FolderClass", strWellKnown[1])));
            }
            string strPath = Path.Combine(p_strMailbox, strId);
            if (!File.Exists(Path.Combine(strPath, "folder.xml")))
                throw new StandInException("ErrorFolderNotFound", "The specified folder could not be found in the store.");
            return strPath;
        }

        private XElement CreateFolder(string p_strMailbox, string p_strParent, XElement p_objFolder)
        {
            string strName = (string)p_objFolder.Element("DisplayName");
            if (Directory.GetDirectories(p_strParent).Any(p_strChild => string.Equals((string)ReadFolder(p_strChild).Element("DisplayName"), strName, StringComparison.OrdinalIgnoreCase)))
                throw new StandInException("ErrorFolderExists", "A folder with the specified name already exists.");
            string strId = GetId(p_strMailbox, Path.Combine(p_strParent, SafeName(strName)));
            WriteFolder(p_strMailbox, strId, p_objFolder);
            return new XElement(p_objFolder.Name, new XElement("FolderId", new XAttribute("Id", strId)));
        }

        private static void WriteFolder(string p_strMailbox, string p_strId, XElement p_objFolder)
        {
            Directory.CreateDirectory(Path.Combine(p_strMailbox, p_strId));
            p_objFolder.AddFirst(new XElement("FolderId", new XAttribute("Id", p_strId)));
            p_objFolder.Save(Path.Combine(p_strMailbox, p_strId, "folder.xml"));
        }

        private static XElement ReadFolder(string p_strPath)
        {
            return XElement.Load(Path.Combine(p_strPath, "folder.xml"));
        }

        private static bool Matches(XElement p_objFilter, XElement p_objFolder)
        {
            // Only And, Or and Contains are understood, and ContainmentComparison is ignored, so
            // all matching is case-insensitive; every mode but FullString counts as a substring
            // match. EWS also supports IsEqualTo and other filters, and it treats Prefixed and the
            // word-based modes differently.
            switch (p_objFilter.Name.LocalName)
            {
                case "Or":
                    return p_objFilter.Elements().Any(p_objPart => Matches(p_objPart, p_objFolder));
                case "And":
                    return p_objFilter.Elements().All(p_objPart => Matches(p_objPart, p_objFolder));
                case "Contains":
                    string strField = ((string)p_objFilter.Element("FieldURI").Attribute("FieldURI")).Split(':').Last();
                    string strValue = (string)p_objFolder.Element(strField) ?? "";
                    string strConstant = (string)p_objFilter.Element("Constant").Attribute("Value");
                    if ((string)p_objFilter.Attribute("ContainmentMode") == "FullString")
                        return string.Equals(strValue, strConstant, StringComparison.OrdinalIgnoreCase);
                    return strValue.IndexOf(strConstant, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    throw new StandInException("ErrorUnsupportedQueryFilter", "The stand-in does not search with " + p_objFilter.Name.LocalName + ".");
            }
        }

        private static XElement SaveItem(string p_strMailbox, string p_strFolder, XElement p_objItem)
        {
            // Ids are readable paths relative to the mailbox, not the opaque ids that EWS gives
            // out.
            string strId = GetId(p_strMailbox, Path.Combine(p_strFolder, Guid.NewGuid().ToString("N")));
            p_objItem.Elements("ItemId").Remove();
            p_objItem.AddFirst(new XElement("ItemId", new XAttribute("Id", strId)));
            p_objItem.Save(Path.Combine(p_strMailbox, strId + ".xml"));
            return new XElement(p_objItem.Name, new XElement("ItemId", new XAttribute("Id", strId)));
        }

        private static XElement UpdateItem(string p_strMailbox, XElement p_objChange)
        {
            string strPath = GetItemPath(p_strMailbox, p_objChange.Element("ItemId"));
            XElement objItem = XElement.Load(strPath);
            // Each update element just replaces the item's child of the same name, unlike EWS,
            // whose updates are SetItemField, AppendToItemField or DeleteItemField entries naming
            // a FieldURI.
            foreach (XElement objUpdate in p_objChange.Element("Updates").Elements())
            {
                objItem.Elements(objUpdate.Name).Remove();
                objItem.Add(objUpdate);
            }
            objItem.Save(strPath);
            return new XElement(objItem.Name, objItem.Element("ItemId"));
        }

        private static XElement DeleteItem(string p_strMailbox, XElement p_objItemId)
        {
            string strPath = GetItemPath(p_strMailbox, p_objItemId);
            XElement objItem = XElement.Load(strPath);
            File.Delete(strPath);
            return objItem;
        }

        private static string GetItemPath(string p_strMailbox, XElement p_objItemId)
        {
            string strPath = Path.Combine(p_strMailbox, (string)p_objItemId.Attribute("Id") + ".xml");
            if (!File.Exists(strPath))
                throw new StandInException("ErrorItemNotFound", "The specified object was not found in the store.");
            return strPath;
        }

        private static string GetId(string p_strMailbox, string p_strPath)
        {
            return p_strPath.Substring(p_strMailbox.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
        }

        private static string SafeName(string p_strName)
        {
            return string.Concat(p_strName.Select(p_chrChar => Path.GetInvalidFileNameChars().Contains(p_chrChar) ? '_' : p_chrChar));
        }
    }

    public class StandInException : Exception
    {
        public StandInException(string p_strCode, string p_strMessage) : base(p_strMessage)
        {
            Code = p_strCode;
        }

        public string Code { get; private set; }
    }
}
