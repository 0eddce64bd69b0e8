/*
 * Writes mailbox folders and items into an Exchange Online mailbox over EWS, passing the actual
 * service calls to an Office365Engine and reporting each item through success, failure and
 * completion events. AddFolder must run for a folder path first: it creates each level on the
 * server and caches the resulting FolderIds by path, and AddItem and its pool-thread callback only
 * export into folders found in that cache. AddItem exports inline, or when the configured
 * ThreadCount is above one it queues work on the thread pool, alternating between the two
 * ExchangeService instances held in m_objArrParams and throttling with a shared counter and an
 * AutoResetEvent. Items that fail are saved through the engine to a per-instance file, and Resume
 * replays them by rewriting their EML or ICS files and calling AddItem again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net;
using System.Threading;
using Logger;
using System.Reflection;
using TORTEZA.Writer.IMailboxWriter;
using Microsoft.Exchange.WebServices.Data;
using TORTEZA.Writer;
using TORTEZA.SysMessagingItems;
using Folder = TORTEZA.SysMessagingItems.Folder;

namespace Office365EWSWriter
{
    public class Office365EWSWriter : ImailBoxWriter2
    {
        #region Declarations

        /// <summary>
        /// Static, so every writer instance in the process logs through this one logger.
        /// </summary>
        public static ExceptionLogger m_objLogFile = new ExceptionLogger("");
        public ExchangeService m_objExhangeService;
        public Office365Engine m_objOffice365Engine;
        internal Guid m_writerGUID;
        /// <summary>
        /// Cache from folder path to server FolderId, keyed with a leading backslash per level,
        /// such as "\Mailbox" and "\Mailbox\Inbox". Writes and GetFolderID lock on this object
        /// because pool threads read it while AddFolder may be adding to it.
        /// </summary>
        Dictionary<String, FolderId> m_objFolderColl = new Dictionary<String, FolderId>();
        System.Threading.AutoResetEvent m_objResetEvent = null;
        /// <summary>
        /// Count of AddItem calls that have been admitted or are waiting in multi-threaded mode. It
        /// is raised in AddItem and lowered in ThreadPoolCallBack's finally block.
        /// </summary>
        int m_intThreadCount = 0;
        /// <summary>
        /// Toggles between 0 and 1 under lock(this), so consecutive queued items use the
        /// ExchangeService in slot 0, then slot 1, then slot 0 again.
        /// </summary>
        int m_intFlag = 0;
        /// <summary>
        /// Two slots, each carrying an ExchangeService. Slot 0 is also used for every folder
        /// creation and for inline exports, so it must hold a service before AddFolder or AddItem
        /// runs.
        /// </summary>
        public ThreadParams[] m_objArrParams = new ThreadParams[2];
        string SerializeobjPath = null;
        System.Collections.Queue m_objQueue = new Queue();
        bool m_IsPaused = false;
        bool m_isItemSerialised = false;
        int m_noOfSerItem = 0;
        int m_noOfExportedSerItem = 0;
        List<String[]> m_SkippedMailList = new List<string[]>();
        int m_MaxThreadCount = 1;
        string m_strTempPath = "";

        #endregion Declarations

        public event UserAuthentication eve_UserAuthentication;

        /// <summary>
        /// Builds the path of a fresh GUID-named file in a Serialize folder beside the assembly.
        /// That file is where failed items are saved, so Resume only replays failures recorded by
        /// this instance.
        /// </summary>
        public Office365EWSWriter(string p_strTempPath)
        {
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Serialize\"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Serialize\");
                }
            }
            catch (Exception ex) { }
            SerializeobjPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Serialize\" + Guid.NewGuid().ToString() + ".oneda";
            m_writerGUID = System.Guid.NewGuid();
            m_strTempPath = p_strTempPath;
            m_objOffice365Engine = new Office365Engine();
            m_objOffice365Engine.m_strTempPath = m_strTempPath;
            m_objResetEvent = new System.Threading.AutoResetEvent(false);
            m_objResetEvent.Reset();
            try
            {
                // ThreadCount from app settings is capped at 5. A missing or non-numeric value
                // throws, and the catch falls back to 1, which selects the inline export path in
                // AddItem.
                m_MaxThreadCount = Convert.ToInt32(ConfigurationManager.AppSettings["ThreadCount"].ToString());
                if (m_MaxThreadCount > 5)
                    m_MaxThreadCount = 5;
            }
            catch (Exception ex)
            {
                m_MaxThreadCount = 1;
            }
        }
        /// <summary>
        /// Returns the engine's result, or false if the engine throws.
        /// </summary>
        public Boolean StopMailboxWriter()
        {
            bool bStatus = false;
            try
            {
                bStatus = m_objOffice365Engine.StopExportProcess();
            }
            catch (Exception ex) { }
            return bStatus;
        }

        /// <summary>
        /// Returns the list object itself, typed as object, so callers see any later changes to it.
        /// </summary>
        public object GetSkippedMailList()
        {
            return m_SkippedMailList;
        }

        /// <summary>
        /// DeSerialize catches its own exceptions, so this returns true whether or not the replay
        /// succeeded. The false branch only covers exceptions that escape it.
        /// </summary>
        public bool Resume()
        {
            string FUNCTION_NAME = "ResumePSTProcess()";
            try
            {
                DeSerialize(SerializeobjPath);
                return true;
            }
            catch (Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
                return false;
            }
        }
        public bool Serialize(string SerializeobjPath)
        {
            string FUNCTION_NAME = "ResumePSTProcess()";
            Boolean Status = false;
            try
            {
            }
            catch (Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
            }
            return Status;
        }
        /// <summary>
        /// Replays saved failures: the engine raises eve_ExportDeserialisedObj once per stored
        /// item, and ExportSerializedItem handles each one. When the engine reports nothing
        /// serialised, completion is raised at once so callers waiting on OnExportCompleted are not
        /// left hanging.
        /// </summary>
        public bool DeSerialize(string SerializeobjPath)
        {
            string FUNCTION_NAME = "DeSerialize()";
            bool Status = false;
            try
            {
                if (m_objOffice365Engine.m_isItemSerialised)
                {
                    // Removing before adding keeps exactly one subscription, so repeated Resume
                    // calls do not export each item twice.
                    m_objOffice365Engine.eve_ExportDeserialisedObj -= new Office365Engine.ExportDeserialisedObj(ExportSerializedItem);
                    m_objOffice365Engine.eve_ExportDeserialisedObj += new Office365Engine.ExportDeserialisedObj(ExportSerializedItem);
                    // ThreadPoolCallBack compares its running count of replayed items against this
                    // total to decide when to raise completion.
                    m_noOfSerItem = m_objOffice365Engine.m_noOfSerItem;
                    Status = m_objOffice365Engine.DeSerializeObjects(SerializeobjPath);
                }
                else
                {
                    RaiseExportCompleted();
                }
            }
            catch (Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
            }
            return Status;
        }

        /// <summary>
        /// Called by the engine for each deserialised item. It restores the item's temporary EML or
        /// ICS file from the saved bytes and then sends the item through AddItem as if it were new.
        /// Nothing is done once the engine reports the export stopped.
        /// </summary>
        private void ExportSerializedItem(SerializeParams p_objSerializeParams)
        {
            FileStream ObjTempEml = null;
            try
            {
                if (!m_objOffice365Engine.isExportStopped)
                {
                    GenericMessageItem ObjGenericMsgItem = p_objSerializeParams.GenericMessageItem;
                    Folder p_objFolder = p_objSerializeParams.SysFolderObj;
                    try
                    {
                        // The item is matched by its full type name in upper case. Contact, note
                        // and task items leave the stream null, so no file is written for them,
                        // but they still reach AddItem below.
                        switch (ObjGenericMsgItem.GetType().ToString().ToUpperInvariant())
                        {
                            case "TORTEZA.SYSMESSAGINGITEMS.MAIL":
                                // FileMode.Create truncates any existing file at the item's EML
                                // path before the saved bytes are written.
                                ObjTempEml = new FileStream((((Mail)ObjGenericMsgItem).m_strEMLFilePath), FileMode.Create, FileAccess.Write);

                                break;
                            case "TORTEZA.SYSMESSAGINGITEMS.APPOINTMENTITEM":
                                ObjTempEml = new FileStream(((AppointmentItem)ObjGenericMsgItem).ICSPath, FileMode.Create, FileAccess.Write);

                                break;
                            case "TORTEZA.SYSMESSAGINGITEMS.CONTACTITEM":

                                break;
                            case "TORTEZA.SYSMESSAGINGITEMS.NOTEITEM":


                                break;
                            case "TORTEZA.SYSMESSAGINGITEMS.TASKITEM":


                                break;
                        }
                        if (ObjTempEml != null)
                        {
                            // If TempEmlBytes is null, reading Length throws. The catch closes the
                            // stream and logs the error, and the item is still passed to AddItem.
                            ObjTempEml.Write(p_objSerializeParams.TempEmlBytes, 0, p_objSerializeParams.TempEmlBytes.Length);
                            ObjTempEml.Close();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        if (ObjTempEml != null)
                            ObjTempEml.Close();
                        m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, "ExportSerializedItem()",ex);
                    }
                    // Runs even when restoring the file failed, so the item is always retried once
                    // more.
                    CreateParams ObjCreateParams = new CreateParams();
                    ObjCreateParams.objGenericMsgItem = ObjGenericMsgItem;

                    AddItem(p_objFolder, ObjCreateParams);
                }
            }
            catch (System.Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, "ExportSerializedItem()",ex);
            }
        }

        #region IL_MailBoxWriter - MemberFn
        /// <summary>
        /// Creates every level of p_objFolder.m_folderPath that is not yet cached, parent before
        /// child, and returns true when the deepest level has a FolderId. An empty path returns
        /// false immediately. Up to three attempts are made, and a retry reuses the levels already
        /// cached, so it resumes at the level that failed.
        /// </summary>
        public  bool AddFolder(Folder p_objFolder)
        {
            string FUNCTION_NAME = "AddFolder()";
            bool bstatus = false;
            Microsoft.Exchange.WebServices.Data.Folder objOfcFolder = null;
            char[] charsToTrim = { '\\' };
            string[] strFolderStructure = null;
            try
            {
                if (String.IsNullOrEmpty(p_objFolder.m_folderPath))
                    return bstatus;

                // The success check at the top of each pass ends the loop early. After a third
                // failure the loop ends and false is returned.
                for (int i = 1; i <= 3; i++)
                {
                    try
                    {
                        if (bstatus)
                        {
                            break;
                        }
                        // Empty segments are dropped, so "\\A\\B\\" and "A\B" yield the same
                        // levels. A path made only of backslashes leaves objParentFolID null, and
                        // all three attempts return false.
                        strFolderStructure = p_objFolder.m_folderPath.Split(charsToTrim, StringSplitOptions.RemoveEmptyEntries);
                        String strCurFolNm = "";
                        FolderId objParentFolID = null;
                        string strFolderType;
                        foreach (string f in strFolderStructure)
                        {
                            // A segment equal to the mailbox name is created as type "Inbox".
                            // Every other level uses the folder's own m_FolderType.
                            if (String.Equals(f, p_objFolder.m_strMailboxName))
                                strFolderType = "Inbox";
                            else
                                strFolderType = p_objFolder.m_FolderType.ToString();

                            // Builds the cache key level by level. For "Box\Sub" the keys are
                            // "\Box" and then "\Box\Sub". GetFolderID matches exactly, so AddItem
                            // only finds the folder when its m_folderPath has this same form.
                            strCurFolNm = strCurFolNm + '\\' + f;
                            if (this.m_objFolderColl.ContainsKey(strCurFolNm))
                            {
                                objParentFolID = m_objFolderColl[strCurFolNm];
                            }
                            else
                            {
                                // With no parent yet, the engine overload without a parent id is
                                // used for the top level. Every deeper level is created under the
                                // id just created or found.
                                if (objParentFolID == null)
                                {
                                    objOfcFolder = this.m_objOffice365Engine.AddFolder(f, strFolderType, this.m_objArrParams[0].f_objExchangeService);
                                }
                                else
                                {
                                    objOfcFolder = this.m_objOffice365Engine.AddFolder(objParentFolID, f, strFolderType, this.m_objArrParams[0].f_objExchangeService);
                                }
                                objParentFolID = objOfcFolder.Id;
                                lock (m_objFolderColl)
                                    m_objFolderColl.Add(strCurFolNm, objOfcFolder.Id);
                            }
                        }
                        if (objParentFolID != null)
                            bstatus = true;
                    }
                    catch (ServerBusyException exx)
                    {
                        bstatus = false;
                        m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, exx);
                        // A server-busy response waits three minutes (180000 ms) before the next
                        // attempt.
                        Thread.Sleep(180000);
                    }
                    catch (System.Exception xx)
                    {
                        bstatus = false;
                        // When the DNS check fails, the error is not logged and the next attempt
                        // follows without delay.
                        if (InternetConnection())
                        {

                            m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, "Error message: " + xx.Message + " retry count: " + i.ToString());
                            // Only these connection-type messages wait 60 seconds. Other errors
                            // retry at once.
                            if ((xx.Message.Contains("A task was canceled")) || (xx.Message.Contains("There was no endpoint listening at")) || (xx.Message.Contains("The underlying connection was closed")))
                            {
                                Thread.Sleep(60000);
                            }
                        }
                    }
                }


            }
            catch (System.Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
            }
            return bstatus;
        }
        public  bool AddFolderItems(Folder p_objFolder, CreateParams[] p_objParams)
        {
            return false;
        }

        public  bool AddFolderItems(Folder p_objFolder, GenericMessageItem[] p_objItems)
        {
            return false;
        }

        /// <summary>
        /// Returns the export result in inline mode. In multi-threaded mode it returns true once
        /// the item is queued, and the real outcome arrives only through OnExportSuccess or
        /// OnExportFailure. A null folder or params returns true without doing anything.
        /// </summary>
        public  bool AddItem(Folder p_objFolder, CreateParams p_objParams)
        {
            string FUNCTION_NAME = "AddItem()";
            bool bstatus = true;
            try
            {
                if ((p_objFolder != null) && (p_objParams != null))
                {
                    if (m_MaxThreadCount == 1)
                    {
                        ItemInfo objInfo = new ItemInfo();
                        objInfo.ReaderID = m_writerGUID.ToString();
                        bstatus = false;
                        FolderId objOfcFolder = GetFolderID(p_objFolder.m_folderPath);
                        if (objOfcFolder != null)
                        {
                            // The engine's current folder is set only once, from the first item
                            // exported, and is never changed here afterward.
                            if (m_objOffice365Engine.m_CurrentFolderID == null)
                                m_objOffice365Engine.m_CurrentFolderID = objOfcFolder;
                            bstatus = m_objOffice365Engine.addItem(objOfcFolder, p_objParams.objGenericMsgItem, ref objInfo, m_objArrParams[0].f_objExchangeService);
                        }
                        // A folder missing from the cache is logged and treated as a failure, so
                        // the item is saved for Resume and reported as failed.
                        if (objOfcFolder == null)
                        {
                            m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, "FOLDER NOT FOUND: " + p_objFolder.m_folderPath, "");
                        }
                        if (bstatus)
                        {
                            RaiseOnExportSuccess(objInfo);
                        }
                        else
                        {
                            SerializeFailedItem(p_objFolder, p_objParams.objGenericMsgItem);
                            RaiseOnExportFailure(objInfo);
                        }

                    }
                    else
                    {
                        CreateParams objParams = p_objParams;
                        // Throttle. With ThreadCount 2, the first call raises the count to 1 and
                        // passes. The second raises it to 2 and waits until a finished callback
                        // decrements the count and sets the auto-reset event, which releases one
                        // waiter.
                        if (Interlocked.Increment(ref m_intThreadCount) >= m_MaxThreadCount)
                        {
                            if (m_intThreadCount >= m_MaxThreadCount)
                            {
                                m_objResetEvent.WaitOne();
                            }
                        }
                        // Locking on the instance keeps the slot choice and the toggle of
                        // m_intFlag atomic between concurrent callers.
                        lock (this)
                        {
                            if (m_intFlag == 0)
                            {
                                m_objArrParams[0].f_Folder = p_objFolder;
                                m_objArrParams[0].f_objCreateParams = objParams;
                                // Each work item gets its own new ThreadParams, so later calls
                                // overwriting the shared slot do not change an item that is
                                // already queued.
                                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ThreadPoolCallBack), new ThreadParams { f_Folder = p_objFolder, f_objCreateParams = objParams, f_objExchangeService = m_objArrParams[0].f_objExchangeService });
                                m_intFlag = 1;
                            }
                            else
                            {
                                m_objArrParams[1].f_Folder = p_objFolder;
                                m_objArrParams[1].f_objCreateParams = objParams;
                                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(ThreadPoolCallBack), new ThreadParams { f_Folder = p_objFolder, f_objCreateParams = objParams, f_objExchangeService = m_objArrParams[1].f_objExchangeService });
                                m_intFlag = 0;
                            }
                        }

                    }

                }
            }
            catch (System.Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
            }
            return bstatus;
        }

        /// <summary>
        /// Pool-thread half of AddItem. It exports one queued item with the ExchangeService it was
        /// given, reports the outcome, and, during a replay, raises completion when the exported
        /// count reaches the number of saved items.
        /// </summary>
        private void ThreadPoolCallBack(object p_objThreadParams)
        {
            string FUNCTION_NAME = "ThreadPoolCallBack";
            ThreadParams objThreadParameters = (ThreadParams)p_objThreadParams;
            bool bstatus = false;
            try
            {
                FolderId objOfcFolder = GetFolderID(objThreadParameters.f_Folder.m_folderPath);
                if (objOfcFolder == null)
                {
                    m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, "FOLDER NOT FOUND: " + objThreadParameters.f_Folder.m_folderPath, "");
                }
                if (m_objOffice365Engine.m_CurrentFolderID == null)
                    m_objOffice365Engine.m_CurrentFolderID = objOfcFolder;
                ItemInfo objInfo = new ItemInfo();
                objInfo.ReaderID = m_writerGUID.ToString();
           
                GenericMessageItem ObjGenericMsgItem = objThreadParameters.f_objCreateParams.objGenericMsgItem;
                if (objOfcFolder != null)
                {
                    // The replay counter is raised after every export attempt, whether it
                    // succeeded or not, while the engine is in deserialised mode. A missing folder
                    // skips the export and does not count.
                    bstatus = m_objOffice365Engine.addItem(objOfcFolder, ObjGenericMsgItem, ref objInfo, objThreadParameters.f_objExchangeService);
                    if (m_objOffice365Engine.m_isItemDeSerialised)
                    {
                        Interlocked.Increment(ref m_noOfExportedSerItem);
                    }
                }
                if (bstatus)
                {
                    RaiseOnExportSuccess(objInfo);
                }
                else
                {
                    SerializeFailedItem(objThreadParameters.f_Folder, ObjGenericMsgItem);
                    RaiseOnExportFailure(objInfo);
                }
                // This check runs outside any lock, and the counter is compared after each
                // increment, so completion fires when the last replayed item finishes.
                if (m_objOffice365Engine.m_isItemDeSerialised && m_noOfExportedSerItem == m_noOfSerItem)
                {
                    RaiseExportCompleted();
                }
            }
            catch (System.Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
            }
            finally
            {
                // Always runs, even after an exception, so a waiting AddItem call is released and
                // the throttle count stays balanced.
                Interlocked.Decrement(ref m_intThreadCount);
                m_objResetEvent.Set();
                objThreadParameters.IsProcessing = false;
                GC.Collect();
            }
        }

        /// <summary>Saves a failed item, with the bytes of its EML or ICS file, for Resume to export again.</summary>
        private void SerializeFailedItem(Folder p_objFolder, GenericMessageItem p_objItem)
        {
            try
            {
                SerializeParams objSerializeParams = new SerializeParams { GenericMessageItem = p_objItem, SysFolderObj = p_objFolder };
                // Only Mail and AppointmentItem have a file to save. For other types the path is
                // null, File.Exists returns false, and the item is saved without bytes.
                string strFilePath = p_objItem is Mail ? ((Mail)p_objItem).m_strEMLFilePath : (p_objItem is AppointmentItem ? ((AppointmentItem)p_objItem).ICSPath : null);
                if (File.Exists(strFilePath))
                    objSerializeParams.TempEmlBytes = File.ReadAllBytes(strFilePath);
                // Every failure in this process is appended to this instance's file, which
                // DeSerialize later reads back.
                m_objOffice365Engine.SerializeFailedObject(SerializeobjPath, objSerializeParams);
            }
            catch (System.Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, "SerializeFailedItem()", ex);
            }
        }

        /// <summary>
        /// Treats a successful DNS lookup of a public host as proof the machine is online. Any
        /// exception, including a lookup timeout, returns false.
        /// </summary>
        private bool InternetConnection()
        {
            try
            {
                System.Net.Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion IL_MailBoxWriter
        /// <summary>
        /// Returns the cached FolderId for an exact path key, or null when AddFolder has not
        /// created that path.
        /// </summary>
        internal FolderId GetFolderID(string p_folderPath)
        {
            string FUNCTION_NAME = "GetFolderID()";
            FolderId objOfcFolderID = null;
            try
            {
                lock (m_objFolderColl)
                {
                    if (this.m_objFolderColl.ContainsKey(p_folderPath))
                        objOfcFolderID = this.m_objFolderColl[p_folderPath];
                }
            }
            catch (System.Exception ex)
            {
                m_objLogFile.LogError(MethodBase.GetCurrentMethod().Name, FUNCTION_NAME, ex);
            }
            return objOfcFolderID;
        }
        /// <summary>
        /// Always reports false, and the setter ignores the value it is given.
        /// </summary>
        public Boolean DiskFullContinue
        {
            get
            {
                return false;
            }
            set
            {
            }
        }
        public  Guid GetWriterID()
        {
            return this.m_writerGUID;
        }
        public  event ExportDriveFull OnExportDriveFull;
        public  event ExportFailure OnExportFailure;
        public  event ExportSuccess OnExportSuccess;
        public  void RaiseOnExportDriveFull()
        {
        }
        /// <summary>
        /// Passes the item info to subscribers, and does nothing when none are attached.
        /// </summary>
        public  void RaiseOnExportFailure(ItemInfo p_Info)
        {
            if (OnExportFailure != null)
                OnExportFailure(p_Info);
        }



        /// <summary>
        /// Raised either at once when nothing was serialised, or by the pool thread that finishes
        /// the last replayed item.
        /// </summary>
        public  void RaiseExportCompleted()
        {
            if (OnExportCompleted != null)
                OnExportCompleted();
        }

        public  void RaiseOnExportSuccess(ItemInfo p_Info)
        {
            if (OnExportSuccess != null)
                OnExportSuccess(p_Info);
        }
        public  void RaiseOnFileNameChanged(ExportFileInfo p_objEptFileInfo)
        {
        }
        public event ExportCompleted OnExportCompleted;
        /// <summary>
        /// Clears the folder cache, so later AddItem calls find no folder until AddFolder runs
        /// again for that path.
        /// </summary>
        public  void Release()
        {
            if (this.m_objFolderColl != null)
                this.m_objFolderColl.Clear();
        }
        public  event ExportFileNameChanged onExportFileNameChanged;
        public  void AppendChunk(Folder objFolder, DocumentChunk objDocumentChunk)
        {
        }
        /// <summary>
        /// Separate from DeSerialize above, and always returns false without reading the path.
        /// </summary>
        public  bool Deseriallize(string p_DeserializePath)
        {
            return false;
        }

        /// <summary>
        /// Always returns null.
        /// </summary>
        public  DataTable GetMigratedIDCollection(string p_dataFilePath)
        {
            return null;
        }
    }
}
