// Example host program: does the part of the maker's migration program, which can't be had here (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml.Serialization;
using TORTEZA.ADExchangeManager;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.IMailboxWriter;
using TORTEZA.Writer.SysWriterCommon;

namespace Office365EWSExample
{
    /// <summary>The input file: the admin's sign-in, the mailbox to write to, and the folders with their items.</summary>
    public class ExampleInput
    {
        /// <summary>
        /// UserName is both the user name of the admin credential and the key under which Token is
        /// put into ADOperations.tokenMapping.
        /// </summary>
        public string UserName;
        public string Password;
        public string Token;
        /// <summary>
        /// Null or empty turns impersonation off; otherwise the value is passed on as
        /// SamAccountName.
        /// </summary>
        public string ImpersonatedMailbox;
        /// <summary>
        /// Resolved against the input file's folder and created if missing; Path.Combine returns it
        /// unchanged when it is an absolute path.
        /// </summary>
        public string TempPath;
        public List<ExampleFolder> Folders = new List<ExampleFolder>();
    }

    public class ExampleFolder
    {
        public Folder Folder;

        /// <summary>
        /// Each XmlArrayItem maps an element named after its class, such as &lt;Mail&gt; or
        /// &lt;TaskItem&gt;, to that type, so one list can hold all five kinds of item.
        /// </summary>
        [XmlArrayItem(typeof(Mail)), XmlArrayItem(typeof(ContactItem)), XmlArrayItem(typeof(AppointmentItem)),
         XmlArrayItem(typeof(TaskItem)), XmlArrayItem(typeof(DistListItem))]
        public List<GenericMessageItem> Items = new List<GenericMessageItem>();
    }

    /// <summary>Does the host's part: signs the admin in, creates the writer through the factory, adds the folders and
    /// items of an input file, prints every event, then resumes the failed items.</summary>
    public static class Program
    {
        /// <summary>
        /// Incremented by the event handlers, which may run on pool threads, and read by the wait
        /// loop in Main.
        /// </summary>
        private static int m_intSucceeded = 0;
        private static int m_intFailed = 0;

        public static int Main(string[] p_strArgs)
        {
            if (p_strArgs.Length != 1)
            {
                Console.Error.WriteLine("usage: Office365EWSExample.exe <input.xml>");
                return 2;
            }
            // The extra types let a derived item appear where only GenericMessageItem is declared
            // outside Items, such as an attachment's EmbeddedMessage, marked with xsi:type.
            XmlSerializer objSerializer = new XmlSerializer(typeof(ExampleInput), new[] { typeof(Mail), typeof(ContactItem), typeof(AppointmentItem), typeof(TaskItem), typeof(DistListItem) });
            ExampleInput objInput;
            using (StreamReader objReader = new StreamReader(p_strArgs[0]))
                objInput = (ExampleInput)objSerializer.Deserialize(objReader);
            string strInputFolder = Path.GetDirectoryName(Path.GetFullPath(p_strArgs[0]));
            string strTempPath = Directory.CreateDirectory(Path.Combine(strInputFolder, objInput.TempPath)).FullName;

            ADOperations.tokenMapping[objInput.UserName] = objInput.Token;
            IMailboxWriter objWriter = new Office365EWSWriter.Office365EWSFactory().CreateInstance(new CreateMailboxWriterParams
            {
                tempPath = strTempPath,
                ISOffice365UserImpersonation = !string.IsNullOrEmpty(objInput.ImpersonatedMailbox),
                userInfo = new ExchangeUserCredentials { UserAdmin = new NetworkCredential(objInput.UserName, objInput.Password), SamAccountName = objInput.ImpersonatedMailbox },
            });
            // A null writer is taken to mean a failed sign-in; nothing has been added yet, so Main
            // returns 1.
            if (objWriter == null)
            {
                Console.Error.WriteLine("Sign-in failed for " + objInput.UserName);
                return 1;
            }
            // The handlers are attached before the first AddItem, so events raised while AddItem
            // is still running are counted too.
            objWriter.OnExportSuccess += p_objInfo => Report("Exported", p_objInfo, ref m_intSucceeded);
            objWriter.OnExportFailure += p_objInfo => Report("Failed", p_objInfo, ref m_intFailed);
            objWriter.OnExportCompleted += () => Console.WriteLine("Export completed");

            int intItems = 0;
            foreach (ExampleFolder objFolder in objInput.Folders)
            {
                // A failed AddFolder is only printed; that folder's items are still passed to
                // AddItem.
                Console.WriteLine((objWriter.AddFolder(objFolder.Folder) ? "Added folder " : "Failed to add folder ") + objFolder.Folder.m_folderPath);
                foreach (GenericMessageItem objItem in objFolder.Items)
                {
                    objItem.FolderPath = objFolder.Folder.m_folderPath;
                    // EML and ICS paths in the input are resolved against the input file's folder,
                    // and the writer receives the temp copy in their place.
                    if (objItem is Mail && !string.IsNullOrEmpty(((Mail)objItem).m_strEMLFilePath))
                        ((Mail)objItem).m_strEMLFilePath = CopyToTemp(strInputFolder, ((Mail)objItem).m_strEMLFilePath, strTempPath);
                    if (objItem is AppointmentItem && !string.IsNullOrEmpty(((AppointmentItem)objItem).ICSPath))
                        ((AppointmentItem)objItem).ICSPath = CopyToTemp(strInputFolder, ((AppointmentItem)objItem).ICSPath, strTempPath);
                    objWriter.AddItem(objFolder.Folder, new CreateParams { objGenericMsgItem = objItem });
                    intItems++;
                }
            }

            // With ThreadCount above 1 the events come from the thread pool after AddItem has returned.
            DateTime dtDeadline = DateTime.Now.AddMinutes(5);
            // Waits until every added item has been reported or five minutes have passed; with 10
            // items, of which 7 are exported and 2 have failed, it keeps polling every 100 ms.
            while (m_intSucceeded + m_intFailed < intItems && DateTime.Now < dtDeadline)
                Thread.Sleep(100);
            ((ImailBoxWriter2)objWriter).Resume();
            Console.WriteLine("{0} item(s) exported, {1} failed", m_intSucceeded, m_intFailed);
            objWriter.Release();
            // The exit code is 0 only when the success count equals the number of items added, and
            // 1 otherwise.
            return m_intSucceeded == intItems ? 0 : 1;
        }

        private static void Report(string p_strWhat, ItemInfo p_objInfo, ref int p_intCount)
        {
            // Interlocked keeps the count exact when success or failure events arrive on several
            // threads at once.
            Interlocked.Increment(ref p_intCount);
            Console.WriteLine("{0} {1} \"{2}\" in {3} ({4})", p_strWhat, p_objInfo.Type, p_objInfo.Subject, p_objInfo.FolderPath, p_objInfo.ExportedEntryID);
        }

        /// <summary>The writer deletes an exported item's EML or ICS file, so it gets a copy, as from a reader.</summary>
        private static string CopyToTemp(string p_strInputFolder, string p_strFile, string p_strTempPath)
        {
            // A new GUID name keeps apart two source files that share a name, and the extension is
            // kept, so a.eml becomes 32 hex digits followed by .eml.
            string strCopy = Path.Combine(p_strTempPath, Guid.NewGuid().ToString("N") + Path.GetExtension(p_strFile));
            // File.Copy here never overwrites, and it throws when the source is missing, which
            // ends Main with an unhandled exception.
            File.Copy(Path.Combine(p_strInputFolder, p_strFile), strCopy);
            return strCopy;
        }
    }
}
