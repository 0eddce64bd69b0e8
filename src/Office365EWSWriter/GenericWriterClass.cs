/*
 * Holds EWS folder, item and service references in plain public fields, and a serializable bundle
 * of a generic message item, a folder and raw bytes. It also supplies an EWS trace listener that
 * writes each trace message to a file named after its trace type, retrying once and then logging
 * the failure.
 */
using System;
using System.IO;

using System.Diagnostics;

using Microsoft.Exchange.WebServices.Data;

using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;


using System.Runtime.CompilerServices;

using System.Security;
using System.Security.Cryptography;

using Logger;
using TORTEZA.ADExchangeManager;
using System.Reflection.Emit;

namespace Office365EWSWriter
{
    class Office365HelperClass
    {
    }

    public class ThreadParams
    {
        public FolderId f_objFolderID;
        public CreateParams f_objCreateParams;
        public bool f_Result;
        public TORTEZA.SysMessagingItems.Folder f_Folder;
        public bool IsProcessing;
        public ExchangeService f_objExchangeService;
        public EmailMessage f_objMail;
        public Appointment f_objCal;
        public Contact f_objContact;
    }

    [Serializable]
    public class SerializeParams
    {
        public GenericMessageItem GenericMessageItem;
        public TORTEZA.SysMessagingItems.Folder SysFolderObj;
        public byte[] TempEmlBytes;
    }

    public class TraceListener : ITraceListener
    {
        /// <summary>
        /// The trace type becomes a relative file name with ".xml" appended. WriteAllText replaces
        /// the file, so each trace type keeps only its latest message.
        /// </summary>
        public void Trace(string traceType, string traceMessage)
        {
            CreateXMLTextFile(traceType, traceMessage.ToString());
        }

        private void CreateXMLTextFile(string fileName, string traceContent)
        {
            try
            {
                System.IO.File.WriteAllText(fileName + ".xml", traceContent);                
            }
            catch
            {
                // The write is tried a second time to cover a brief failure such as a locked file.
                // Only a second failure is logged, and neither attempt's exception reaches the
                // caller.
                try
                {
                    System.IO.File.WriteAllText(fileName + ".xml", traceContent);
                }
                catch (Exception ex)
                {
                    Office365Engine.m_objLogFile.LogError("TraceListener", "CreateXMLTextFile", ex);
                }
            }
        }
    }
}
