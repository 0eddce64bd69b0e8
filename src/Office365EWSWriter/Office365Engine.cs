/*
 * Writes converted mailbox items into an Exchange Online mailbox over EWS. Authenticate builds an
 * ExchangeService bound to an OAuth token and checks it with a root-folder bind. AddFolder creates
 * or finds the target folder. addItem then routes each generic item by its runtime type to a
 * Convert* method, which copies the fields into a new EWS object, and saves it with timed retries;
 * for some transport errors it saves to the default folder and then moves the item. Almost every
 * text value passes through the shared m_regEx built in the constructor, which deletes runs of
 * disallowed characters. Items that cannot be written can be appended to a binary file with
 * SerializeFailedObject and replayed later by DeSerializeObjects, which raises
 * eve_ExportDeserialisedObj once per record until StopExportProcess sets the stop flag.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Exchange.WebServices.Data;
using TORTEZA.SysMessagingItems;
using Logger;
using TORTEZA.MessagingHelper;
using System.Runtime.Serialization.Formatters.Binary;
using TORTEZA.Writer;
using TORTEZA.ADExchangeManager;
using Folder = Microsoft.Exchange.WebServices.Data.Folder;
using Attachment = TORTEZA.SysMessagingItems.Attachment;


namespace Office365EWSWriter
{
    /// <summary>
    /// One instance carries the character-cleaning regex, the temp directory for embedded messages,
    /// and the counters and flags of the failed-item file. SerializeFailedObject,
    /// DeSerializeObjects and StopExportProcess therefore only cooperate when they are called on
    /// the same instance.
    /// </summary>
    public class Office365Engine
    {
        /// <summary>
        /// Signature of the handler that DeSerializeObjects calls for each record it reads back;
        /// the argument is the record just deserialized.
        /// </summary>
        public delegate void ExportDeserialisedObj(SerializeParams m_objSerializeParams);

        /// <summary>
        /// Static logger shared by all instances and by the static setMonthForAppointment. Every
        /// catch in the class that logs passes "Office365Engine" as the source, followed by a
        /// method label.
        /// </summary>
        public static ExceptionLogger m_objLogFile = new ExceptionLogger("");
        private List<Microsoft.Exchange.WebServices.Data.Item> m_ObjArrOfItems = new List<Microsoft.Exchange.WebServices.Data.Item>();
        public Microsoft.Exchange.WebServices.Data.FolderId m_CurrentFolderID = null;
        /// <summary>
        /// Set to true by SerializeFailedObject as its first step, before any file work, so it is
        /// true even when that write fails; nothing in this class sets it back to false.
        /// </summary>
        public bool m_IsPaused = false;
        /// <summary>
        /// Raised only from DeSerializeObjects, synchronously on the calling thread, once per
        /// record. With no subscriber the records are still read and then dropped.
        /// </summary>
        public event ExportDeserialisedObj eve_ExportDeserialisedObj;
        /// <summary>
        /// Becomes true after the first record is successfully appended to the failed-item file.
        /// </summary>
        internal bool m_isItemSerialised = false;
        /// <summary>
        /// Becomes true just before the first record is handed to a subscriber of
        /// eve_ExportDeserialisedObj.
        /// </summary>
        internal bool m_isItemDeSerialised = false;
        /// <summary>
        /// Count of records appended by SerializeFailedObject. DeSerializeObjects reads exactly
        /// this many, so it must match the file: after three successful appends it is 3, and replay
        /// reads three records in the order they were written.
        /// </summary>
        internal int m_noOfSerItem = 0;
        /// <summary>
        /// Checked by DeSerializeObjects before each record; set by StopExportProcess.
        /// </summary>
        internal bool isExportStopped = false;
        /// <summary>
        /// Holds the record most recently read back by DeSerializeObjects; each new record replaces
        /// it.
        /// </summary>
        internal SerializeParams m_objSerializeParams = new SerializeParams();
        /// <summary>
        /// Directory for the temporary .eml/.msg files built from embedded messages. It is joined
        /// with a backslash, a new GUID and the extension, so with the empty default the temp path
        /// begins with a bare backslash.
        /// </summary>
        internal string m_strTempPath = string.Empty;
        /// <summary>
        /// Source text of the regex character class; it is built once in the constructor.
        /// </summary>
        private string m_strInvalidCharacters = string.Empty;
        /// <summary>
        /// Compiled once in the constructor and applied to subjects, names, addresses, bodies and
        /// categories by every converter below.
        /// </summary>
        private Regex m_regEx = null;
        /// <summary>
        /// Empty, so each run of matched characters is deleted outright rather than replaced.
        /// </summary>
        private string m_replacementString = "";


        /// <summary>
        /// Builds m_regEx from the platform's invalid path characters, minus the characters that
        /// must survive in mail text.
        /// </summary>
        public Office365Engine()
        {
            // Starts from the characters the platform reports as invalid in a path.
            m_strInvalidCharacters = new string(Path.GetInvalidPathChars());
            // Colon and double quote are taken out of the class so they remain in subjects,
            // addresses and HTML attribute values.
            m_strInvalidCharacters = m_strInvalidCharacters.Replace(@":", "");
            m_strInvalidCharacters = m_strInvalidCharacters.Replace("\"", "");
            // Angle brackets, pipe, tab, CR and LF are also taken out, so HTML markup and line
            // breaks in bodies pass through unchanged. Only the remaining characters, such as
            // other control characters, are stripped.
            m_strInvalidCharacters = Regex.Replace(m_strInvalidCharacters, "[<>|\t\r\n]", "");
            // Wraps the remainder as "[...]+" so that a run of adjacent disallowed characters is
            // one match. Two control characters in a row are removed by a single replacement.
            m_strInvalidCharacters = string.Format(@"[{0}]+", m_strInvalidCharacters);
            m_regEx = new Regex(m_strInvalidCharacters);
        }

        /// <summary>
        /// Returns a configured ExchangeService, or null when the version is not one of the six
        /// handled or when any step throws. The bind at the end is what detects bad credentials.
        /// </summary>
        internal ExchangeService Authenticate(string p_office365UserId,
                        string p_office365UserPassword,
                        ExchangeVersion p_serverVersion)
        {
            ExchangeService exchangeService = null;

            try
            {
                string clientsecretkey;
                // Looks up the token for this user id in the mapping kept by ADOperations. The
                // result is used below as the OAuth credential; the password argument is only
                // tested for emptiness.
                ADOperations.tokenMapping.TryGetValue(p_office365UserId, out clientsecretkey);

                // This callback is process-wide in ServicePointManager, so it applies to every
                // HTTPS connection the process makes from then on, not just EWS. It is reassigned
                // on each Authenticate call.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        new System.Net.Security.RemoteCertificateValidationCallback(this.RemoteCertificateValidationCallback);

                // Only these six versions produce a service. Any other value leaves
                // exchangeService null, the block below is skipped, and null is returned without
                // an exception.
                switch (p_serverVersion)
                {
                    case ExchangeVersion.Exchange2007_SP1:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                        break;
                    case ExchangeVersion.Exchange2010:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2010);
                        break;
                    case ExchangeVersion.Exchange2010_SP1:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                        break;
                    case ExchangeVersion.Exchange2010_SP2:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                        break;
                    case ExchangeVersion.Exchange2013:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2013);
                        break;
                    case ExchangeVersion.Exchange2013_SP1:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
                        break;
                }

                // With an empty user id or password, the service is returned as constructed,
                // without URL, credentials or a verification bind.
                if ((exchangeService != null) &&
                    !(string.IsNullOrEmpty(p_office365UserId)) &&
                    !(string.IsNullOrEmpty(p_office365UserPassword)))
                {
                    exchangeService.TraceEnabled = false;

                    // SCP lookup is switched off and the endpoint is set directly. The "EWSUrl"
                    // app setting, when present, overrides the built-in Office 365 EWS address.
                    exchangeService.EnableScpLookup = false;
                    exchangeService.Url = new Uri(System.Configuration.ConfigurationManager.AppSettings["EWSUrl"] ?? "https://outlook.office.com/EWS/Exchange.asmx");
                    // The token found above becomes the bearer credential for every request made
                    // through this service.
                    exchangeService.Credentials = new OAuthCredentials(clientsecretkey);

                    if ((exchangeService != null) && (exchangeService.Url != null))
                    {
                        // A separate web request is created for the same URL and its connection
                        // settings are adjusted. Of these lines, only exchangeService.Timeout and
                        // TraceEnabled change the returned service.
                        HttpWebRequest request = ((HttpWebRequest)HttpWebRequest.Create(exchangeService.Url));
                        if (request != null)
                        {
                            request.KeepAlive = false;
                            request.SendChunked = true;
                            request.ReadWriteTimeout = Int32.MaxValue;
                            request.Timeout = Int32.MaxValue;
                            // Int32.MaxValue milliseconds is about 24.8 days, which in practice
                            // disables the per-request timeout for EWS calls made through this
                            // service.
                            exchangeService.Timeout = Int32.MaxValue;
                            exchangeService.TraceEnabled = false;
                        }

                        // A cheap round trip. An invalid token, an unreachable endpoint or a
                        // refused certificate throws here, and the catch below turns that into a
                        // null return.
                        Folder.Bind(exchangeService, WellKnownFolderName.MsgFolderRoot); //only for checking authentication if it is correct.
                    }
                }
            }
            catch (AutodiscoverLocalException)
            {
                // Both catch blocks return null without logging, so callers see only null and must
                // treat it as a failure to connect or authenticate.
                return null;
            }
            catch (Exception)
            {
                return null;
            }


            // Reached only on success or when the configuration block was skipped.
            return exchangeService;
        }

        /// <summary>
        /// Same steps as the three-argument overload, except that every request is also sent with
        /// an impersonation header for p_ImpersonatedUserID.
        /// </summary>
        internal ExchangeService Authenticate(string p_office365UserId,
                       string p_office365UserPassword,
                       ExchangeVersion p_serverVersion,string p_ImpersonatedUserID)
        {
            ExchangeService exchangeService = null;

            try
            {
                string clientsecretkey;
                ADOperations.tokenMapping.TryGetValue(p_office365UserId, out clientsecretkey);

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        new System.Net.Security.RemoteCertificateValidationCallback(this.RemoteCertificateValidationCallback);

                switch (p_serverVersion)
                {
                    case ExchangeVersion.Exchange2007_SP1:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                        break;
                    case ExchangeVersion.Exchange2010:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2010);
                        break;
                    case ExchangeVersion.Exchange2010_SP1:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                        break;
                    case ExchangeVersion.Exchange2010_SP2:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                        break;
                    case ExchangeVersion.Exchange2013:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2013);
                        break;
                    case ExchangeVersion.Exchange2013_SP1:
                        exchangeService = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
                        break;
                }

                if ((exchangeService != null) &&
                    !(string.IsNullOrEmpty(p_office365UserId)) &&
                    !(string.IsNullOrEmpty(p_office365UserPassword)))
                {
                    exchangeService.TraceEnabled = false;

                    exchangeService.EnableScpLookup = false;
                    exchangeService.Url = new Uri(System.Configuration.ConfigurationManager.AppSettings["EWSUrl"] ?? "https://outlook.office.com/EWS/Exchange.asmx");
                    exchangeService.Credentials = new OAuthCredentials(clientsecretkey);
                    // Impersonation by SMTP address. Later calls act on that user's mailbox, so
                    // the bind below also checks that the token may access the impersonated
                    // mailbox's root.
                    ImpersonatedUserId impersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, p_ImpersonatedUserID);
                    exchangeService.ImpersonatedUserId = impersonatedUserId;

                    if ((exchangeService != null) && (exchangeService.Url != null))
                    {
                        HttpWebRequest request = ((HttpWebRequest)HttpWebRequest.Create(exchangeService.Url));
                        if (request != null)
                        {
                            request.KeepAlive = false;
                            request.SendChunked = true;
                            request.ReadWriteTimeout = Int32.MaxValue;
                            request.Timeout = Int32.MaxValue;
                            exchangeService.Timeout = Int32.MaxValue;
                            exchangeService.TraceEnabled = false;
                        }

                        Folder.Bind(exchangeService, WellKnownFolderName.MsgFolderRoot); //only for checking authentication if it is correct.
                    }
                }
            }
            catch (AutodiscoverLocalException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }


            return exchangeService;
        }

        /// <summary>
        /// Converts one generic item to its EWS form, saves it into f_tempFolderID and fills
        /// f_itemInfo; returns true on success. It makes up to three attempts, with waits of 1 or 3
        /// minutes for transient errors, and gives up at once on offline or non-transient errors.
        /// </summary>
        internal bool addItem(FolderId f_tempFolderID, GenericMessageItem f_genMsgItem, ref ItemInfo f_itemInfo,
            ExchangeService p_ObjExchangeService)
        {
            bool isSuccess = false;
            string methodName = "addItem";
            string strNameofGenItem = "";
            EmailMessage objewsmailitem = null;
            Contact objEWSContactItem = null;
            Appointment objEWSAppointment = null;
            Microsoft.Exchange.WebServices.Data.Task objEWSTaskItem = null;
            ContactGroup objEWSDistList = null;
            AppointmentItem objGenCalendarItem = null;
            TaskItem objGenTaskItem = null;
            ContactItem objSYSContactItem = null;
            try
            {
                // Connectivity is tested once before any work. When no DNS name resolves, false is
                // returned and f_itemInfo is left untouched.
                bool isNetWorkAvailable = InternetConnection();
                if (!(isNetWorkAvailable))
                {
                    return isSuccess;
                }

                // Up to three attempts. After a success the next iteration breaks out at once, so
                // at most one item is created per call on the normal path.
                for (int i = 1; i <= 3; i++)
                {
                    if (isSuccess)
                        break;

                    // When the item, service or folder is null, all three iterations do nothing
                    // and the method returns false.
                    if ((f_genMsgItem != null) && (p_ObjExchangeService != null) && (f_tempFolderID != null))
                    {
                        // Routing uses the runtime type's full name, upper-cased. Only these exact
                        // type names match; any other type, including a subclass of these, falls
                        // to default.
                        strNameofGenItem = f_genMsgItem.GetType().ToString().ToUpperInvariant();

                        try
                        {
                            switch (strNameofGenItem)
                            {
                                case "TORTEZA.SYSMESSAGINGITEMS.MAIL":
                                    {
                                        // Mail items take a two-stage path: SaveMail retries
                                        // internally, and on a gateway or no-response message the
                                        // item is rebuilt without its EML file and saved once
                                        // more.
                                        Mail objSYSMailItem = f_genMsgItem as Mail;
                                        p_ObjExchangeService.TraceEnabled = false;
                                        
                                        // A null result means the EML-based conversion failed. In
                                        // that case nothing is saved, isSuccess stays false and
                                        // the loop tries again.
                                        objewsmailitem = ConvertGenericEmailToEWSEmail(objSYSMailItem, p_ObjExchangeService);
                                        // Type is recorded even when conversion fails, so
                                        // f_itemInfo says what kind of item was attempted.
                                        f_itemInfo.Type = ItemType.EMAIL;
                                        if (objewsmailitem != null)
                                        {
                                            f_itemInfo.Subject = objSYSMailItem.Subject;
                                            f_itemInfo.FolderPath = objSYSMailItem.FolderPath;
                                            // ExportedEntryID joins the source folder id and item
                                            // id with a tilde. For example, folder "F1" and mail
                                            // "M9" give "F1~M9". The same pattern is used for
                                            // every item type below.
                                            f_itemInfo.ExportedEntryID = objSYSMailItem.m_objMail_ID.m_objFolderID.m_strFolderID + "~" + objSYSMailItem.m_objMail_ID.m_strMailID;
                                            string p_Msg = null;
                                            isSuccess = SaveMail(objewsmailitem, f_tempFolderID, ref p_Msg);

                                            // SaveMail's last error text decides whether a rebuild
                                            // is worth trying. "BADGATEWAY" is compared
                                            // upper-cased; the network phrase is case-sensitive.
                                            if (!string.IsNullOrEmpty(p_Msg) && 
                                                (p_Msg.ToUpper().Contains("BADGATEWAY") ||
                                                p_Msg.Contains("Network Connection did not respond")))
                                            {
                                                try
                                                {
                                                    // The EML file is deleted so that the next
                                                    // conversion no longer finds it and builds the
                                                    // message from the item's own fields instead of its
                                                    // MIME content.
                                                    if (File.Exists(objSYSMailItem.m_strEMLFilePath))
                                                        File.Delete(objSYSMailItem.m_strEMLFilePath);
                                                }
                                                catch (Exception Ex) 
                                                {
                                                    m_objLogFile.LogError("Office365Engine", methodName + ": Delete EML", Ex);
                                                }
                                                // Clearing the path keeps File.Exists false in the
                                                // converter even if the delete above failed.
                                                objSYSMailItem.m_strEMLFilePath = null;
                                                objewsmailitem = ConvertGenericEmailToEWSEmail(objSYSMailItem, p_ObjExchangeService);
                                                f_itemInfo.Type = ItemType.EMAIL;
                                                if (objewsmailitem != null)
                                                {
                                                    f_itemInfo.Subject = objSYSMailItem.Subject;
                                                    f_itemInfo.FolderPath = objSYSMailItem.FolderPath;
                                                    f_itemInfo.ExportedEntryID = objSYSMailItem.m_objMail_ID.m_objFolderID.m_strFolderID + "~" + objSYSMailItem.m_objMail_ID.m_strMailID;
                                                    string strMsg = null;
                                                    isSuccess = SaveMail(objewsmailitem, f_tempFolderID, ref strMsg);

                                                }
                                            }

                                            // On a failed mail save the method returns at once, so
                                            // the outer loop does not retry mail; SaveMail has
                                            // already made its own three attempts.
                                            if (!isSuccess)
                                            {
                                                return isSuccess;
                                            }
                                        }
                                        if (isSuccess)
                                        {
                                            // The EML file is removed only after a successful
                                            // save; after a failure it stays on disk unless it was
                                            // deleted above.
                                            try
                                            {                                            
                                                if (File.Exists(objSYSMailItem.m_strEMLFilePath))
                                                    File.Delete(objSYSMailItem.m_strEMLFilePath);
                                            }
                                            catch (Exception Ex) 
                                            {
                                                m_objLogFile.LogError("Office365Engine", methodName + ": Delete EML", Ex);
                                            }
                                        }
                                        break;
                                    }
                                case "TORTEZA.SYSMESSAGINGITEMS.CONTACTITEM":
                                    {
                                        // Contacts, tasks and distribution lists are saved
                                        // directly. Errors from Save propagate to the catch blocks
                                        // below, which may retry or use the save-then-move
                                        // fallback.
                                        objSYSContactItem = (f_genMsgItem as ContactItem);
                                        
                                        objEWSContactItem = ConvertContactToEWSContact(objSYSContactItem, p_ObjExchangeService);
                                        f_itemInfo.Type = ItemType.CONTACT;
                                        if (objEWSContactItem != null)
                                        {
                                            f_itemInfo.Subject = objSYSContactItem.Subject;
                                            f_itemInfo.FolderPath = objSYSContactItem.FolderPath;
                                            f_itemInfo.ExportedEntryID = objSYSContactItem.Contact_ID.m_objFolderID.m_strFolderID + "~" + objSYSContactItem.Contact_ID.strContactID;

                                            // No retry inside this case; a failure here goes to
                                            // the catch blocks below.
                                            objEWSContactItem.Save(f_tempFolderID);
                                            isSuccess = true;
                                           
                                        }
                                        break;
                                    }
                                case "TORTEZA.SYSMESSAGINGITEMS.APPOINTMENTITEM":
                                    {
                                        objGenCalendarItem = f_genMsgItem as AppointmentItem;
                                        // Tracing is switched off for the service before the
                                        // appointment is built and saved.
                                        p_ObjExchangeService.TraceFlags = TraceFlags.None;
                                        p_ObjExchangeService.TraceEnabled = false;
                                        
                                        objEWSAppointment = ConvertCalendarTOEWSCalendar(objGenCalendarItem, p_ObjExchangeService);
                                        f_itemInfo.Type = ItemType.APPOINTMENT;
                                        if (objEWSAppointment != null)
                                        {
                                            f_itemInfo.Subject = objGenCalendarItem.Subject;
                                            f_itemInfo.FolderPath = objGenCalendarItem.FolderPath;
                                            f_itemInfo.ExportedEntryID = objGenCalendarItem.Appointment_ID.m_objFolderID.m_strFolderID + "~" + objGenCalendarItem.Appointment_ID.strCalendarID;
                                            
                                            // SendToNone stores the appointment without sending
                                            // meeting requests to any attendee.
                                            objEWSAppointment.Save(f_tempFolderID, SendInvitationsMode.SendToNone);
                                            // The all-day flag is applied by a second server call
                                            // after the first save. This costs an extra Update per
                                            // all-day event.
                                            if (objGenCalendarItem.AllDayEvent)
                                            {
                                                objEWSAppointment.IsAllDayEvent = true;
                                                objEWSAppointment.Update(ConflictResolutionMode.AutoResolve, SendInvitationsOrCancellationsMode.SendToNone);
                                            }
                                            isSuccess = true;
                                            // The ICS file the source item was read from is
                                            // deleted only after a successful save; a delete
                                            // failure is logged and does not change the result.
                                            if (isSuccess && !string.IsNullOrEmpty(objGenCalendarItem.ICSPath))
                                            {
                                                try
                                                {
                                                    if (File.Exists(objGenCalendarItem.ICSPath))
                                                        File.Delete(objGenCalendarItem.ICSPath);

                                                }
                                                catch (Exception Ex) 
                                                {
                                                    m_objLogFile.LogError("Office365Engine", methodName + ": Delete ICS", Ex);
                                                }
                                            }
                                            
                                        }
                                         
                                        break;
                                    }
                                case "TORTEZA.SYSMESSAGINGITEMS.TASKITEM":
                                    {
                                       
                                        // Tasks are saved first. A completion date later than
                                        // DateTime.MinValue is then applied with an Update, as a
                                        // second server call.
                                        objGenTaskItem = (f_genMsgItem as TaskItem);
                                        
                                        objEWSTaskItem = ConvertTaskToEWSTask(objGenTaskItem, p_ObjExchangeService);
                                        f_itemInfo.Type = ItemType.TASK;
                                        if (objEWSTaskItem != null)
                                        {
                                            f_itemInfo.Subject = objGenTaskItem.Subject;
                                            f_itemInfo.FolderPath = objGenTaskItem.FolderPath;
                                            f_itemInfo.ExportedEntryID = objGenTaskItem.Task_ID.m_objFolderID.m_strFolderID + "~" + objGenTaskItem.Task_ID.strTaskID;
                                            objEWSTaskItem.Save(f_tempFolderID);
                                            // The converter already copies DateCompleted; here it
                                            // is set again on the saved task and pushed with
                                            // Update.
                                            if (objGenTaskItem.DateCompleted > DateTime.MinValue)
                                            {
                                                objEWSTaskItem.CompleteDate = objGenTaskItem.DateCompleted;
                                                objEWSTaskItem.Update(ConflictResolutionMode.AutoResolve);
                                            }
                                            isSuccess = true;
                                        }
                                        break;
                                    }

                                case "TORTEZA.SYSMESSAGINGITEMS.DISTLISTITEM":
                                    {
                                        DistListItem r_ObjDistListItem = null;
                                        // The dist-list conversion creates an EWS contact group,
                                        // whose DisplayName becomes the reported subject.
                                        r_ObjDistListItem = (f_genMsgItem as DistListItem);
                                        objEWSDistList = ConvertDistListToEWSContactGroup(r_ObjDistListItem, p_ObjExchangeService);
                                        f_itemInfo.Type = ItemType.DISTLIST;
                                        if (objEWSDistList != null)
                                        {
                                            // Subject comes from the converted group, that is, the
                                            // cleaned DLName, not from the source item's Subject.
                                            f_itemInfo.Subject = objEWSDistList.DisplayName;
                                            f_itemInfo.FolderPath = r_ObjDistListItem.FolderPath;
                                            f_itemInfo.ExportedEntryID = r_ObjDistListItem.DistList_ID.m_objFolderID.m_strFolderID + "~" + r_ObjDistListItem.DistList_ID.strDistributionListID;
                                            objEWSDistList.Save(f_tempFolderID);
                                            isSuccess = true;
                                        }
                                        break;
                                    }
                                // Unrecognised types leave isSuccess false. All three iterations
                                // run without doing anything, and false is returned.
                                default:
                                    {
                                       break;
                                    }
                                      
                            }
                            
                        }
                        catch (ServerBusyException ex)
                        {
                            // Server-busy errors are logged on every attempt, then connectivity is
                            // checked before deciding whether to wait.
                            m_objLogFile.LogError("Office365Engine", methodName, ex);
                            bool isConnectionAvailable = InternetConnection();
                                if (isConnectionAvailable)
                                {
                                    m_objLogFile.LogError("Office365Engine", methodName, "Message: " + ex.Message + " No: Attempts made   " + i.ToString());
                                    // Gateway, unavailable and timeout messages, and "The request
                                    // failed", lead to a wait before the next attempt; any other
                                    // busy message ends the call with false.
                                    if ((ex.Message.Contains("BadGateway")) || (ex.Message.Contains("ServiceUnavailable")) ||
                                        (ex.Message.Contains("GatewayTimeout")))
                                    {
                                        // 3 × 60 × 1000 = 180 000 ms, or 3 minutes. The wait also
                                        // follows a third failure, so three busy failures in a row
                                        // take at least 9 minutes before false is returned.
                                        System.Threading.Thread.Sleep(3 * 60 * 1000);
                                    }
                                    else if (ex.Message.Contains("The request failed"))
                                    {
                                        System.Threading.Thread.Sleep(3 * 60 * 1000);
                                    }
                                    else
                                    {
                                        return isSuccess;
                                    }
                                }
                                else
                                {
                                    // Offline after a busy error: the call returns false at once,
                                    // with no further attempts.
                                    return isSuccess;
                                }
                        }
                        catch (Exception ex)
                        {
                            // These three transport-related messages trigger a fallback. The
                            // already-built object is saved into the mailbox's default folder for
                            // its kind and then moved into the target folder.
                            if ((ex.Message.Contains("Received an internal error from the destination MTA")) || (ex.Message.Contains("Secure Exchange fail"))
                                || (ex.Message.Contains("An error occurred while sending retrieval")))
                            {
                                try
                                {
                                    // Mail has no fallback case. It falls to default, isSuccess
                                    // stays false, and the loop repeats conversion and save on the
                                    // next attempt.
                                    switch (strNameofGenItem)
                                    {
                                        case "TORTEZA.SYSMESSAGINGITEMS.APPOINTMENTITEM":
                                            {
                                                // Reuses the appointment converted in this attempt,
                                                // saves it to the default Calendar without
                                                // invitations, and re-applies the all-day flag as
                                                // the main path does.
                                                objEWSAppointment.Save(WellKnownFolderName.Calendar,SendInvitationsMode.SendToNone);
                                                if (objGenCalendarItem.AllDayEvent)
                                                {
                                                    objEWSAppointment.IsAllDayEvent = true;
                                                    objEWSAppointment.Update(ConflictResolutionMode.AutoResolve, SendInvitationsOrCancellationsMode.SendToNone);
                                                }
                                                // MoveItems relocates the saved item from the
                                                // default folder into f_tempFolderID, so it ends up
                                                // where the main path would have put it.
                                                p_ObjExchangeService.MoveItems(new List<ItemId> { objEWSAppointment.Id }, f_tempFolderID);
                                                isSuccess = true;
                                                break;
                                            }

                                        case "TORTEZA.SYSMESSAGINGITEMS.TASKITEM":
                                            {
                                                // Tasks go to the default Tasks folder first; the
                                                // completion date is applied before the move.
                                                objEWSTaskItem.Save(WellKnownFolderName.Tasks);
                                                if (objGenTaskItem.DateCompleted > DateTime.MinValue)
                                                {
                                                    objEWSTaskItem.CompleteDate = objGenTaskItem.DateCompleted;
                                                    objEWSTaskItem.Update(ConflictResolutionMode.AutoResolve);
                                                }
                                                p_ObjExchangeService.MoveItems(new List<ItemId> { objEWSTaskItem.Id }, f_tempFolderID);
                                                isSuccess = true;
                                                break;
                                            }

                                        case "TORTEZA.SYSMESSAGINGITEMS.CONTACTITEM":
                                            {
                                                // Contacts and contact groups both use the default
                                                // Contacts folder before the move.
                                                objEWSContactItem.Save(WellKnownFolderName.Contacts);
                                                p_ObjExchangeService.MoveItems(new List<ItemId> { objEWSContactItem.Id }, f_tempFolderID);
                                                isSuccess = true;
                                                break;
                                            }

                                        case "TORTEZA.SYSMESSAGINGITEMS.DISTLISTITEM":
                                            {
                                                objEWSDistList.Save(WellKnownFolderName.Contacts);
                                                p_ObjExchangeService.MoveItems(new List<ItemId> { objEWSDistList.Id }, f_tempFolderID);
                                                isSuccess = true;
                                                break;
                                            }

                                        default:
                                            {
                                              
                                                break;
                                            }
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    // A failed fallback is only logged. The loop continues to the
                                    // next attempt at once, without a wait.
                                    m_objLogFile.LogError("Office365Engine", methodName, ex1);
                                }
                            }
                            else
                            {
                                // Other errors: when the network is up and the message is
                                // transient, the next attempt follows after a 1-minute wait;
                                // otherwise the call returns false.
                                bool isConnectionAvailable = InternetConnection();
                                if (isConnectionAvailable)
                                {
                                    m_objLogFile.LogError("Office365Engine", methodName, "Message: " + ex.Message + " No: Attempts made   " + i.ToString());
                                    if ((ex.Message.Contains("BadGateway")) || (ex.Message.Contains("ServiceUnavailable")) ||
                                        (ex.Message.Contains("GatewayTimeout")))
                                    {
                                        // 1 × 60 × 1000 = 60 000 ms. The same transient phrases as
                                        // the busy case, but a shorter wait.
                                        System.Threading.Thread.Sleep(1 * 60 * 1000);
                                    }
                                    else if (ex.Message.Contains("The request failed"))
                                    {
                                        System.Threading.Thread.Sleep(1 * 60 * 1000);
                                    }
                                    else
                                    {
                                        return isSuccess;
                                    }

                                }
                                else
                                {
                                    // Offline after a general error: the exception is logged and
                                    // false is returned without further attempts.
                                    m_objLogFile.LogError("Office365Engine", methodName, ex);
                                    return isSuccess;
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the per-attempt try, such as the connectivity
                // check or a failure inside a catch block, and returns the current isSuccess.
                m_objLogFile.LogError("Office365Engine", methodName, ex);
            }
            return isSuccess;
           
        }

        /// <summary>
        /// Saves a mail into a folder with up to three attempts and returns true on the first
        /// success. p_strMeg receives the text of the last exception, which addItem inspects to
        /// decide whether to rebuild the message.
        /// </summary>
        private bool SaveMail(EmailMessage p_objEWSMailItem, FolderId p_objFoderID, ref string p_strMeg)
        {
            string methodName = "SaveEWSMaiItem";
            bool res = false;
            try
            {
                // With a null message or folder nothing is tried, and false is returned with
                // p_strMeg unchanged.
                if ((p_objEWSMailItem != null) && (p_objFoderID != null))
                {
                    // Three attempts at most. A success breaks out immediately; a transient error
                    // waits and tries again; anything else returns false at once.
                    for (int i = 1; i <= 3; i++)
                    {

                        #region trysave
                        try
                        {
                            if (!res)
                            {
                                // Save creates the item in the target folder. A thrown exception
                                // leaves res false for the catch handlers.
                                p_objEWSMailItem.Save(p_objFoderID);
                                res = true; 
                                break;
                            }
                        }
                        catch (ServerBusyException Busy)
                        {
                            // The busy message is handed back to addItem before the wait, so the
                            // caller sees it even when a later attempt fails with a different
                            // error.
                            p_strMeg = Busy.Message;
                            m_objLogFile.LogError("Office365Engine", methodName, Busy);
                            // Four transient phrases are recognised. Any other busy message
                            // returns false without retrying.
                            if ((Busy.Message.Contains("BadGateway")) || (Busy.Message.Contains("ServiceUnavailable")) ||
                                (Busy.Message.Contains("GatewayTimeout")) || (Busy.Message.Contains("The request failed")))
                            {
                                // 180 000 ms (3 minutes) per transient busy failure, so three
                                // failures take 9 minutes.
                                System.Threading.Thread.Sleep(3 * 60 * 1000);
                                
                            }
                            else
                            {
                                return res;
                            }
                        }
                        catch (ServiceLocalException regEx)
                        {
                            // Client-side EWS errors are not logged here. Only the message is
                            // kept, and the same transient phrases decide whether to wait 3
                            // minutes.
                            p_strMeg = regEx.Message;
                            if ((regEx.Message.Contains("BadGateway")) || (regEx.Message.Contains("ServiceUnavailable")) ||
                                (regEx.Message.Contains("GatewayTimeout")) || (regEx.Message.Contains("The request failed")))
                            {
                                System.Threading.Thread.Sleep(3 * 60 * 1000);
                                
                            }
                            else
                            {
                                return res;
                            }
                        }
                        catch (Exception Ex)
                        {
                            // For any other exception the message is kept and connectivity is
                            // checked. A transient phrase while online waits 1 minute; offline or
                            // non-transient returns false.
                            p_strMeg = Ex.Message;
                            bool isConnectionAvailable = InternetConnection();
                            if (isConnectionAvailable)
                            {
                                // The log entry includes the attempt number (1 to 3), so repeated
                                // failures of one item can be told apart.
                                m_objLogFile.LogError("Office365Engine", methodName, "Message: " + Ex.Message + " No: Attempts made   " + i.ToString());
                                if ((Ex.Message.Contains("BadGateway")) || (Ex.Message.Contains("ServiceUnavailable")) ||
                                    (Ex.Message.Contains("GatewayTimeout")) || (Ex.Message.Contains("The request failed")))
                                {
                                    System.Threading.Thread.Sleep(1 * 60 * 1000);

                                }
                                else
                                {
                                    return res;
                                }
                            }
                            else
                            {
                                return res;
                            }

                        }
                        #endregion

                    } 
                }
            }
            catch (Exception Ex)
            {
                // Only reached if something outside the per-attempt handlers throws; it is logged
                // and the current result returned.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            finally
            {
                p_objEWSMailItem = null;
            }
            // False when all three attempts failed, when a non-transient error ended the loop, or
            // when the inputs were null.
            return res;
        }

        /// <summary>
        /// Treats a successful DNS lookup of a well-known public host name as proof of
        /// connectivity. No HTTP request is made, and the call blocks for as long as name
        /// resolution takes to fail.
        /// </summary>
        private bool InternetConnection()
        {
            try
            {
                System.Net.Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch (Exception)
            {
                // Any resolution failure, including a timeout, counts as offline.
                return false;
            }
        }

        /// <summary>
        /// Creates each segment of a backslash-separated path under the mailbox root, descending
        /// one level per segment. A segment that cannot be created is looked up by name instead.
        /// Returns the deepest folder created or found, or null on an empty path or an early
        /// failure.
        /// </summary>
        internal Folder AddFolder(TORTEZA.SysMessagingItems.Folder p_objFolder, ExchangeService p_objExchangeService)
        {
            string methodName = "AddFolder";
            string[] folderName = null;
            char[] delimiters = { '\\' };
            Folder newFolder = null;
            Folder destFolder = null;

            try
            {
                // A null or empty path returns null without contacting the server. A null
                // p_objFolder throws here and is logged by the outer catch.
                if (string.IsNullOrEmpty(p_objFolder.m_folderPath))
                    return newFolder;

                // Empty segments are dropped, so "\\Archive\\\\Clients\\" gives just "Archive" and
                // "Clients".
                folderName = p_objFolder.m_folderPath.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                // The walk starts at the root of the message folder tree. If this bind fails,
                // nothing is created and null is returned.
                destFolder = Folder.Bind(p_objExchangeService, WellKnownFolderName.MsgFolderRoot);
                if (folderName != null)
                {
                    for (int iCount = 0; iCount < folderName.Length; iCount++)
                    {
                        string f_foldername = folderName[iCount];
                        try
                        {
                            if (!string.IsNullOrEmpty(f_foldername))
                            {
                                // Every segment gets the same folder class, derived from the
                                // folder's type by GetFolderType.
                                newFolder = new Folder(p_objExchangeService);
                                if (!string.IsNullOrEmpty(p_objFolder.m_FolderType.ToString()))
                                {
                                    newFolder.FolderClass = GetFolderType(p_objFolder.m_FolderType.ToString());
                                }
                                newFolder.DisplayName = f_foldername;
                                // On success the new folder becomes the parent for the next
                                // segment. For "Archive\\Clients", Archive is created under the
                                // root and Clients under Archive.
                                newFolder.Save(destFolder.Id);
                                destFolder = newFolder;
                            }
                        }
                        catch (Exception)
                        {
                            // Save failed, typically because a folder of that name already exists
                            // here. The code searches the current parent's children for the name.
                            SearchFilter searchFilter = null;
                            List<SearchFilter> searchFilterList = new List<SearchFilter>();
                            // FullString with IgnoreCase asks the server for display names equal
                            // to the segment, ignoring case; only the first 10 hits are returned.
                            searchFilterList.Add(new SearchFilter.ContainsSubstring(FolderSchema.DisplayName, f_foldername, ContainmentMode.FullString, ComparisonMode.IgnoreCase));
                            searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, searchFilterList.ToArray());
                            FindFoldersResults findFolderResult = p_objExchangeService.FindFolders(destFolder.Id, searchFilter, new FolderView(10));
                            if (findFolderResult != null)
                            {
                                foreach (Folder savedFolder in findFolderResult.Folders)
                                {
                                    try
                                    {
                                        // The name is confirmed again locally with an upper-cased
                                        // comparison. A match becomes both the result and the
                                        // parent for the next segment. With no match, destFolder
                                        // stays where it was and the next segment is placed under
                                        // the same parent.
                                        if (savedFolder.DisplayName.ToUpper() == folderName[iCount].ToUpper())
                                        {
                                            newFolder = savedFolder;
                                            destFolder = savedFolder;
                                            break;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                            }
                        }

                    }

                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            // Returns the folder for the last segment processed. It is null only if the path was
            // empty or the root bind failed.
            return newFolder;
        }

        /// <summary>
        /// Creates p_FolderName under p_ParentFolderID with a folder type chosen from
        /// p_FolderClass. If the save throws, it returns an existing child of that name instead.
        /// </summary>
        internal Folder AddFolder(FolderId p_ParentFolderID, string p_FolderName,
           string p_FolderClass,  ExchangeService p_objExchangeService)
        {
            string methodName = "AddFolder";
            Folder newFolder = null;
            try
            {
                if (!string.IsNullOrEmpty(p_FolderName))
                {
                    // Only these exact spellings select a typed folder; for example, "calendar" or
                    // "Tasks" falls to the default mail folder with class IPF.Note.
                    switch (p_FolderClass)
                    {
                        case "Calendar":
                            newFolder = new CalendarFolder(p_objExchangeService);
                            break;
                        case "Contact":
                        case "contact":
                            newFolder = new ContactsFolder(p_objExchangeService);
                            break;
                        case "Task":
                            newFolder = new TasksFolder(p_objExchangeService);
                            break;
                        default:
                            newFolder = new Folder(p_objExchangeService);
                            newFolder.FolderClass = "IPF.Note";
                            break;
                    }
                    newFolder.DisplayName = p_FolderName;
                    // Save throws when the server refuses the folder, for example on a duplicate
                    // name, and that sends control into the lookup below.
                    newFolder.Save(p_ParentFolderID);
                }
            }
            catch (Exception Ex)
            {
                // Looks up an existing child of the same name, ignoring case. Exceptions from
                // FindFolders itself are not caught here and reach the caller.
                SearchFilter searchFilter = null;
                List<SearchFilter> searchFilterList = new List<SearchFilter>();
                searchFilterList.Add(new SearchFilter.ContainsSubstring(FolderSchema.DisplayName, p_FolderName, ContainmentMode.FullString, ComparisonMode.IgnoreCase));
                searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, searchFilterList.ToArray());
                FindFoldersResults findFolderResult = p_objExchangeService.FindFolders(p_ParentFolderID, searchFilter, new FolderView(10));
                if (findFolderResult != null)
                {
                    foreach (Folder savedFolder in findFolderResult.Folders)
                    {
                        try
                        {
                            // The first child whose upper-cased name equals the requested one is
                            // returned. The error logged in this inner catch is the original save
                            // failure, not the comparison failure.
                            if (savedFolder.DisplayName.ToUpper() == p_FolderName.ToUpper())
                            {
                                newFolder = savedFolder;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            m_objLogFile.LogError("Office365Engine", methodName, Ex);
                        }
                    }

                }

            }
            // Null when the name was empty or when neither creation nor lookup produced a folder.
            return newFolder;
        }

        /// <summary>
        /// Same create-or-find logic as the overload above, but the parent is always the message
        /// folder root.
        /// </summary>
        internal Folder AddFolder(string p_FolderName,
           string p_FolderClass,   ExchangeService p_objExchangeService)
        {
            string methodName = "AddFolder";
            Folder newFolder = null;
            Folder parentFolder = null;
            try
            {
                // The root is bound before the name check, so an empty name still costs one server
                // call and returns null.
                parentFolder = Folder.Bind(p_objExchangeService, WellKnownFolderName.MsgFolderRoot);
                if (!string.IsNullOrEmpty(p_FolderName))
                {
                    switch (p_FolderClass)
                    {
                        // The same exact spellings as the other overload select calendar, contact
                        // or task folders; everything else becomes an IPF.Note folder.
                        case "Calendar":
                            newFolder = new CalendarFolder(p_objExchangeService);
                            break;
                        case "Contact":
                        case "contact":
                            newFolder = new ContactsFolder(p_objExchangeService);
                            break;
                        case "Task":
                            newFolder = new TasksFolder(p_objExchangeService);
                            break;
                        default:
                            newFolder = new Folder(p_objExchangeService);
                            newFolder.FolderClass = "IPF.Note";
                            break;
                    }
                    newFolder.DisplayName = p_FolderName;
                    newFolder.Save(parentFolder.Id);
                }
            }
            catch (Exception Ex)
            {
                // On failure the root's children are searched for the same name, ignoring case;
                // only the first 10 server hits are considered.
                SearchFilter searchFilter = null;
                List<SearchFilter> searchFilterList = new List<SearchFilter>();
                searchFilterList.Add(new SearchFilter.ContainsSubstring(FolderSchema.DisplayName, p_FolderName, ContainmentMode.FullString, ComparisonMode.IgnoreCase));
                searchFilter = new SearchFilter.SearchFilterCollection(LogicalOperator.Or, searchFilterList.ToArray());
                FindFoldersResults findFolderResult = p_objExchangeService.FindFolders(parentFolder.Id, searchFilter, new FolderView(10));
                if (findFolderResult != null)
                {
                    foreach (Folder savedFolder in findFolderResult.Folders)
                    {
                        try
                        {
                            if (savedFolder.DisplayName.ToUpper() == p_FolderName.ToUpper())
                            {
                                newFolder = savedFolder;
                                break;
                            }
                        }
                        catch (Exception)
                        {
                            m_objLogFile.LogError("Office365Engine", methodName, Ex);
                        }
                    }

                }

            }
            return newFolder;
        }

        /// <summary>
        /// Builds an unsaved EmailMessage from a generic Mail. When the item's EML file exists, the
        /// raw MIME is loaded and the item's own fields are laid over it. Otherwise the message is
        /// assembled field by field, attachments included. Importance, sensitivity, read state,
        /// dates and flags are applied in both cases.
        /// </summary>
        internal EmailMessage ConvertGenericEmailToEWSEmail(Mail p_tempMail, ExchangeService p_objExchangeService)
        {
            EmailMessage m_objEWSMailItem;
            
            // Recipient lists may be separated by semicolons or commas.
            char[] delimiters = { ';', ',' };

            string methodName = "ConvertGenericEmailToEWSEmail";
            // Created before any check, so a null input returns an empty, non-null message rather
            // than null.
            m_objEWSMailItem = new EmailMessage(p_objExchangeService);
            
            string emailContent = "";
            
            try
            {
                if (p_tempMail != null)
                {
                    // Branch choice depends only on whether the EML file exists. addItem deletes
                    // the file and clears the path to force the field-based branch on a rebuild.
                    if (File.Exists(p_tempMail.m_strEMLFilePath))
                    {
                        try
                        {
                            byte[] mimeBytes = null;
                            // The whole file is read into memory and passed as MIME content with
                            // the character-set name "UTF8"; its headers, body and attachments
                            // come from this content.
                            using (FileStream emlStream = new FileStream(p_tempMail.m_strEMLFilePath, FileMode.Open))
                            {
                                mimeBytes = new byte[emlStream.Length];
                                emlStream.Read(mimeBytes, 0, mimeBytes.Length);
                            }
                            m_objEWSMailItem.MimeContent = new MimeContent("UTF8", mimeBytes);

                            if (!string.IsNullOrEmpty(p_tempMail.To))
                            {
                                // Recipients parsed from the MIME are discarded and replaced by
                                // the item's To field, but only when that field is non-empty;
                                // otherwise the MIME recipients stay.
                                m_objEWSMailItem.ToRecipients.Clear();
                                // With a separator present the field is split and each part
                                // cleaned and added. "alpha;beta,gamma" yields three recipients,
                                // and parts keep any surrounding spaces.
                                if ((p_tempMail.To.Contains(";")) || (p_tempMail.To.Contains(",")))
                                {
                                    string[] recepients = p_tempMail.To.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string recepient in recepients)
                                    {
                                        m_objEWSMailItem.ToRecipients.Add(m_regEx.Replace(recepient, m_replacementString));
                                    }
                                }
                                else
                                    m_objEWSMailItem.ToRecipients.Add(m_regEx.Replace(p_tempMail.To, m_replacementString));
                            }

                            if (!string.IsNullOrEmpty(p_tempMail.CC))
                            {
                                m_objEWSMailItem.CcRecipients.Clear();
                                if ((p_tempMail.CC.Contains(";")) || (p_tempMail.CC.Contains(",")))
                                {
                                    string[] recepients = p_tempMail.CC.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string recepient in recepients)
                                    {
                                        m_objEWSMailItem.CcRecipients.Add(m_regEx.Replace(recepient, m_replacementString));
                                    }
                                }
                                else
                                    m_objEWSMailItem.CcRecipients.Add(m_regEx.Replace(p_tempMail.CC, m_replacementString));
                            }

                            if (!string.IsNullOrEmpty(p_tempMail.BCC))
                            {
                                m_objEWSMailItem.BccRecipients.Clear();
                                if ((p_tempMail.BCC.Contains(";")) || (p_tempMail.BCC.Contains(",")))
                                {
                                    string[] recepients = p_tempMail.BCC.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                                    foreach (string recepient in recepients)
                                    {
                                        m_objEWSMailItem.BccRecipients.Add(m_regEx.Replace(recepient, m_replacementString));
                                    }
                                }
                                else
                                    m_objEWSMailItem.BccRecipients.Add(m_regEx.Replace(p_tempMail.BCC, m_replacementString));
                            }

                            if (!string.IsNullOrEmpty(p_tempMail.Subject))
                            {
                                // The subject from the MIME content is replaced by the cleaned
                                // item subject when the item has one.
                                m_objEWSMailItem.Subject = null;
                                m_objEWSMailItem.Subject = m_regEx.Replace(p_tempMail.Subject, m_replacementString);
                            }

                            // The sent-on-behalf-of address, when present, becomes the From
                            // address.
                            if (!string.IsNullOrEmpty(p_tempMail.SentOnBehalfOfEmailAddress))
                            {
                                m_objEWSMailItem.From = new EmailAddress();
                                m_objEWSMailItem.From.Address = m_regEx.Replace(p_tempMail.SentOnBehalfOfEmailAddress, m_replacementString);
                            }

                            // A Sender is created when either the sender address or the sender
                            // name is present; each part is set only if non-empty.
                            if (!string.IsNullOrEmpty(p_tempMail.SenderEmailAddress) || !string.IsNullOrEmpty(p_tempMail.SenderName))
                            {
                                m_objEWSMailItem.Sender = new EmailAddress();
                                if (!string.IsNullOrEmpty(p_tempMail.SenderEmailAddress))
                                    m_objEWSMailItem.Sender.Address = m_regEx.Replace(p_tempMail.SenderEmailAddress, m_replacementString);
                                if (!string.IsNullOrEmpty(p_tempMail.SenderName))
                                    m_objEWSMailItem.Sender.Name = m_regEx.Replace(p_tempMail.SenderName, m_replacementString);
                            }
                            // Body precedence: the raw HTML byte array first, then the HTMLBody
                            // string, then RTF converted to HTML (or plain text), and finally the
                            // plain Body.
                            if (p_tempMail.ByteArrHtmlBody != null)
                            {
                                if (p_tempMail.ByteArrHtmlBody != null)
                                {
                                    byte[] _body = p_tempMail.ByteArrHtmlBody;
                                    // The bytes are decoded with the item's code page when it is
                                    // positive, otherwise with the system default encoding. This
                                    // first text is only used to find a charset declaration.
                                    if (p_tempMail.InternetCodepage > 0)
                                        emailContent = Encoding.GetEncoding(p_tempMail.InternetCodepage).GetString(_body);
                                    else
                                        emailContent = Encoding.Default.GetString(_body);

                                    // When the HTML declares a charset, the original bytes are
                                    // decoded again with that charset. The search for "charset="
                                    // is case-sensitive, so "CHARSET=" is not seen.
                                    if (emailContent.Contains("charset="))
                                    {
                                            // The value is cut out after "charset=". For
                                            // charset="utf-8">, skipping 8 characters and the
                                            // opening quote leaves utf-8">, and the first of the
                                            // quote, apostrophe, semicolon, '>' or space at index
                                            // 5 ends the name, giving "utf-8".
                                            var charEncodingStartIndex = emailContent.IndexOf("charset=");
                                            var charEncodingString = emailContent.Substring(charEncodingStartIndex, emailContent.Length - charEncodingStartIndex);

                                            charEncodingString = charEncodingString.Substring(8).TrimStart('"', '\'');
                                            // The start index is recomputed against the full
                                            // content, so the final Substring reads the name from
                                            // the original text after any leading quotes were
                                            // trimmed.
                                            charEncodingStartIndex = emailContent.Length - charEncodingString.Length;
                                            var charEncodingLength = charEncodingString.IndexOfAny(new char[] { '"', '\'', ';', '>', ' ' });
                                            // With no terminator the name runs to the end of the
                                            // content.
                                            charEncodingLength = charEncodingLength < 0 ? charEncodingString.Length : charEncodingLength;

                                            string htmlEncoding = emailContent.Substring(charEncodingStartIndex, charEncodingLength);

                                            if(htmlEncoding.Contains("'"))
                                            {
                                                htmlEncoding = htmlEncoding.Replace("'", "");
                                            }
                                            // An unknown charset name makes GetEncoding throw. The
                                            // catch below logs it and returns null for the whole
                                            // message.
                                            emailContent = Encoding.GetEncoding(htmlEncoding).GetString(_body);
                                        }
                                    
                                    emailContent = m_regEx.Replace(emailContent, m_replacementString);
                                    // The cleaned, decoded HTML becomes the body, and the body
                                    // type is forced to HTML.
                                    m_objEWSMailItem.Body = emailContent;
                                    m_objEWSMailItem.Body.BodyType = BodyType.HTML;
                                }
                            }
                            else if (!string.IsNullOrEmpty(p_tempMail.HTMLBody))
                            {
                                if (p_tempMail.HTMLBody != null)
                                {
                                    if (p_tempMail.ByteArrHtmlBody !=null)
                                        {
                                            byte[] _body = p_tempMail.ByteArrHtmlBody;
                                            if (p_tempMail.InternetCodepage > 0)
                                                emailContent = Encoding.GetEncoding(p_tempMail.InternetCodepage).GetString(_body);
                                            else
                                                emailContent = Encoding.Default.GetString(_body);
                                            m_objEWSMailItem.Body = m_regEx.Replace(emailContent, m_replacementString);
                                        }
                                        else
                                        {
                                            m_objEWSMailItem.Body = m_regEx.Replace(p_tempMail.HTMLBody, m_replacementString);
                                        }
                                    m_objEWSMailItem.Body.BodyType = BodyType.HTML;
                                }
                            }
                            else if (!string.IsNullOrEmpty(p_tempMail.RTFBody))
                            {
                                // RTF bodies are first converted to HTML by MailManipulator. When
                                // that yields no body, a RichTextBox extracts the plain text of
                                // the cleaned RTF.
                                if (p_tempMail.RTFBody != null && p_tempMail.RTFBody != "")
                                {
                                    System.Windows.Forms.RichTextBox richEditControl = new System.Windows.Forms.RichTextBox();
                                    MailManipulator objMailManipulator = new MailManipulator();
                                    
                                    m_objEWSMailItem.Body = objMailManipulator.Convert_RTF_to_HTML_UsingAspose(p_tempMail.RTFBody);
                                    if (m_objEWSMailItem.Body == null)
                                    {
                                        richEditControl.Rtf = m_regEx.Replace(p_tempMail.RTFBody, m_replacementString);
                                        if(!string.IsNullOrEmpty(richEditControl.Rtf))
                                        {
                                            m_objEWSMailItem.Body = richEditControl.Text;
                                        }
                                        richEditControl.Dispose();
                                    }
                                }
                            }
                            else
                            {

                                // Last resort: the cleaned plain Body. The marker below is then
                                // removed from the body text.
                                if (p_tempMail.Body != null && p_tempMail.Body != "")
                                m_objEWSMailItem.Body = m_regEx.Replace(p_tempMail.Body, m_replacementString);
                            // Removes the literal "<PreserveSenderName>False</PreserveSenderName>"
                            // marker wherever it appears in the body text.
                            if (!string.IsNullOrEmpty(p_tempMail.Body) && (m_objEWSMailItem.Body.Text.Contains("<PreserveSenderName>False</PreserveSenderName>")))
                            {
                                m_objEWSMailItem.Body.Text = m_objEWSMailItem.Body.Text.Replace("<PreserveSenderName>False</PreserveSenderName>", "");
                            }
                            }
                            // Categories are split on commas and semicolons, trimmed, and kept
                            // only if every character is a letter, digit, underscore, space, '/'
                            // or '&'. "Work; Red/Blue; A#1" keeps "Work" and "Red/Blue" and drops
                            // "A#1".
                            if (!string.IsNullOrEmpty(p_tempMail.Categories))
                            {
                                char[] trimChars = { ',', ';' };
                                string[] categoryOptions = p_tempMail.Categories.Split(trimChars,StringSplitOptions.RemoveEmptyEntries);
                                m_objEWSMailItem.Categories.Clear();
                                foreach (string categoryOption in categoryOptions)
                                {
                                    string strCategory = categoryOption.Trim();

                                    // The check runs before regex cleaning, so a rejected category
                                    // is dropped entirely rather than cleaned.
                                    bool isCategoryValid = strCategory.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == ' ' || c == '/'|| c=='&');

                                    strCategory = m_regEx.Replace(strCategory, m_replacementString);

                                    if (isCategoryValid && (!(string.IsNullOrEmpty(strCategory))))
                                    {
                                        m_objEWSMailItem.Categories.Add(strCategory);
                                    }
                                }
                            }
                        }
                        catch (Exception Ex)
                        {
                            // Any failure in the MIME branch, including an unknown charset,
                            // returns null. addItem then saves nothing for this attempt.
                            m_objLogFile.LogError("Office365Engine", methodName, Ex);
                            return null;
                        }
                    }
                    else
                    {
                        // Field-based branch, used when no EML file is present. Sender and
                        // recipients are applied in the same way as in the MIME branch, but
                        // nothing needs clearing first.
                        if (!string.IsNullOrEmpty(p_tempMail.SentOnBehalfOfEmailAddress))
                        {
                            m_objEWSMailItem.From = new EmailAddress();
                            m_objEWSMailItem.From.Address = m_regEx.Replace(p_tempMail.SentOnBehalfOfEmailAddress, m_replacementString);
                        }
                        if (!string.IsNullOrEmpty(p_tempMail.SenderEmailAddress) || !string.IsNullOrEmpty(p_tempMail.SenderName))
                        {
                            m_objEWSMailItem.Sender = new EmailAddress();
                            if (!string.IsNullOrEmpty(p_tempMail.SenderEmailAddress))
                                m_objEWSMailItem.Sender.Address = m_regEx.Replace(p_tempMail.SenderEmailAddress, m_replacementString);
                            if (!string.IsNullOrEmpty(p_tempMail.SenderName))
                                m_objEWSMailItem.Sender.Name = m_regEx.Replace(p_tempMail.SenderName, m_replacementString);
                        }

                        if (!string.IsNullOrEmpty(p_tempMail.To))
                        {
                            if ((p_tempMail.To.Contains(";")) || (p_tempMail.To.Contains(",")))
                            {
                                string[] recepients = p_tempMail.To.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                                foreach(string recepient in recepients)
                                {
                                    m_objEWSMailItem.ToRecipients.Add(m_regEx.Replace(recepient,m_replacementString));
                                }
                            }
                            else
                                m_objEWSMailItem.ToRecipients.Add(m_regEx.Replace(p_tempMail.To, m_replacementString));
                        }

                        if (!string.IsNullOrEmpty(p_tempMail.CC))
                        {
                            if ((p_tempMail.CC.Contains(";")) || (p_tempMail.CC.Contains(",")))
                            {
                                string[]  recepients = p_tempMail.CC.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                                foreach (string recepient in recepients)
                                {
                                    m_objEWSMailItem.CcRecipients.Add(m_regEx.Replace(recepient, m_replacementString));
                                }
                            }
                            else
                                m_objEWSMailItem.CcRecipients.Add(m_regEx.Replace(p_tempMail.CC, m_replacementString));
                        }

                        if (!string.IsNullOrEmpty(p_tempMail.BCC))
                        {
                            if ((p_tempMail.BCC.Contains(";")) || (p_tempMail.BCC.Contains(",")))
                            {
                                string[] recepients = p_tempMail.BCC.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);

                                foreach (string recepient in recepients)
                                {
                                    m_objEWSMailItem.BccRecipients.Add(m_regEx.Replace(recepient, m_replacementString));
                                }
                            }
                            else
                                m_objEWSMailItem.BccRecipients.Add(m_regEx.Replace(p_tempMail.BCC, m_replacementString));
                        }

                        if (!string.IsNullOrEmpty(p_tempMail.Subject))
                        {
                            m_objEWSMailItem.Subject = m_regEx.Replace(p_tempMail.Subject, m_replacementString);
                        }

                        // This runs after the sent-on-behalf-of block, so a non-empty SenderName
                        // replaces that From with a new address that carries only the name.
                        if (!string.IsNullOrEmpty(p_tempMail.SenderName))
                        {
                            m_objEWSMailItem.From = new EmailAddress();
                            m_objEWSMailItem.From.Name = m_regEx.Replace(p_tempMail.SenderName, m_replacementString);
                        }

                        // Same category handling as the MIME branch, except that '/' is not
                        // allowed here: "Red/Blue" is dropped in this branch but kept in the MIME
                        // branch.
                        if (!string.IsNullOrEmpty(p_tempMail.Categories))
                        {
                            char[] trimChars = { ',', ';' };
                            string[] categoryOptions = p_tempMail.Categories.Split(trimChars, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string categoryOption in categoryOptions)
                            {
                                string strCategory = categoryOption.Trim();

                                bool isCategoryValid = strCategory.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == ' ' || c == '&');

                                strCategory = m_regEx.Replace(strCategory, m_replacementString);

                                if (isCategoryValid && (!(string.IsNullOrEmpty(strCategory))))
                                {
                                    m_objEWSMailItem.Categories.Add(strCategory);
                                }
                            }
                        }

                        // Same body precedence and charset re-decoding as in the MIME branch.
                        // Errors here are not caught locally, so they reach the outer catch, which
                        // logs them and returns the partly built message instead of null.
                        if (p_tempMail.ByteArrHtmlBody != null)
                        {
                            if (p_tempMail.ByteArrHtmlBody != null)
                            {
                                byte[] _body = p_tempMail.ByteArrHtmlBody;
                                if (p_tempMail.InternetCodepage > 0)
                                    emailContent = Encoding.GetEncoding(p_tempMail.InternetCodepage).GetString(_body);
                                else
                                    emailContent = Encoding.Default.GetString(_body);

                                if (emailContent.Contains("charset="))
                                {
                                        var charEncodingStartIndex = emailContent.IndexOf("charset=");
                                        var charEncodingString = emailContent.Substring(charEncodingStartIndex, emailContent.Length - charEncodingStartIndex);

                                        charEncodingString = charEncodingString.Substring(8).TrimStart('"', '\'');
                                        charEncodingStartIndex = emailContent.Length - charEncodingString.Length;
                                        var charEncodingLength = charEncodingString.IndexOfAny(new char[] { '"', '\'', ';', '>', ' ' });
                                        charEncodingLength = charEncodingLength < 0 ? charEncodingString.Length : charEncodingLength;
                                        string htmlEncoding = emailContent.Substring(charEncodingStartIndex, charEncodingLength);

                                        if (htmlEncoding.Contains("'"))
                                        {
                                            htmlEncoding = htmlEncoding.Replace("'", "");
                                        }
                                        emailContent = Encoding.GetEncoding(htmlEncoding).GetString(_body);
                        }

                                emailContent = m_regEx.Replace(emailContent, m_replacementString);
                                m_objEWSMailItem.Body = emailContent;
                                m_objEWSMailItem.Body.BodyType = BodyType.HTML;
                            }
                        }
                       
                        else if (!string.IsNullOrEmpty(p_tempMail.HTMLBody))
                        {
                            if (p_tempMail.HTMLBody != null)
                            {
                                if (p_tempMail.ByteArrHtmlBody != null)
                                {
                                    byte[] _body = p_tempMail.ByteArrHtmlBody;
                                    if (p_tempMail.InternetCodepage > 0)
                                        emailContent = Encoding.GetEncoding(p_tempMail.InternetCodepage).GetString(_body);
                                    else
                                        emailContent = Encoding.Default.GetString(_body);
                                    m_objEWSMailItem.Body = m_regEx.Replace(emailContent, m_replacementString);
                                }
                                else
                                {
                                    m_objEWSMailItem.Body = m_regEx.Replace(p_tempMail.HTMLBody, m_replacementString);
                                }
                                m_objEWSMailItem.Body.BodyType = BodyType.HTML;
                            }
                        }
                        else if (!string.IsNullOrEmpty(p_tempMail.RTFBody))
                        {
                            if (p_tempMail.RTFBody != null && p_tempMail.RTFBody != "")
                            {
                                System.Windows.Forms.RichTextBox richEditControl = new System.Windows.Forms.RichTextBox();
                                MailManipulator objMailManipulator = new MailManipulator();
                               
                                m_objEWSMailItem.Body = objMailManipulator.Convert_RTF_to_HTML_UsingAspose(p_tempMail.RTFBody);
                                if (m_objEWSMailItem.Body == null)
                                {
                                    richEditControl.Rtf = m_regEx.Replace(p_tempMail.RTFBody, m_replacementString);
                                    if (!string.IsNullOrEmpty(richEditControl.Rtf))
                                    {
                                        m_objEWSMailItem.Body = richEditControl.Text;
                                    }
                                    richEditControl.Dispose();
                                }
                            }
                        }
                        else
                        {
                            if (p_tempMail.Body != null && p_tempMail.Body != "")
                        m_objEWSMailItem.Body = m_regEx.Replace(p_tempMail.Body, m_replacementString);
                        if (!string.IsNullOrEmpty(p_tempMail.Body) && (m_objEWSMailItem.Body.Text.Contains("<PreserveSenderName>False</PreserveSenderName>")))
                        {
                            m_objEWSMailItem.Body.Text = m_objEWSMailItem.Body.Text.Replace("<PreserveSenderName>False</PreserveSenderName>", "");
                        }                     
                        }
                        // Attachments are copied only in this branch; in the MIME branch they come
                        // with the MIME content.
                        if (p_tempMail.Attachments != null && p_tempMail.Attachments.Count > 0)
                        {
                            // Cleared first, so a rebuild starts from an empty attachment list.
                            m_objEWSMailItem.Attachments.Clear();
                            foreach (Attachment attachment in p_tempMail.Attachments)
                            {
                                try
                                {
                                    // An embedded message is written to a temporary .eml or .msg
                                    // file by MailManipulator, read back as bytes and attached
                                    // under its cleaned file name; the temporary file is then
                                    // deleted.
                                    if (attachment.IsEmbeded)
                                    {
                                        string fileName = "";
                                        Mail embeddedMessage;
                                        embeddedMessage = (Mail)attachment.EmbeddedMessage;
                                        MailManipulator objMailManipulator = new MailManipulator();
                                        string invalidFileNameChars = new string(Path.GetInvalidFileNameChars())
                                                                      + new string(Path.GetInvalidPathChars());

                                        // Characters invalid in file or path names are removed
                                        // from the source attachment's FileName itself, so the
                                        // change stays visible on the source item.
                                        foreach (var c in invalidFileNameChars)
                                        {
                                            attachment.FileName = attachment.FileName.Replace(c.ToString(), "");
                                        }
                                        // Extension is appended as given. "Report" with ".pdf"
                                        // gives "Report.pdf", while "pdf" without a dot would give
                                        // "Reportpdf".
                                        if (string.IsNullOrEmpty(Path.GetExtension(attachment.FileName)))
                                            fileName = attachment.FileName + attachment.Extension;
                                        else
                                            fileName = attachment.FileName;
                                        string p_filepath = "";
                                        byte[] byteArray = null;
                                        // The comparison is exact, so only a lower-case ".eml"
                                        // ends up as EML; ".EML" and every other extension are
                                        // written as MSG.
                                        if (Path.GetExtension(fileName) == ".eml")
                                        {
                                            // A new GUID for each attachment keeps concurrent or
                                            // repeated conversions from overwriting each other's
                                            // temporary files.
                                            p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".eml";
                                            objMailManipulator.convertEmailItemToEml(ref embeddedMessage, p_filepath, m_strTempPath);
                                        }
                                        else
                                        {
                                            p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".msg";
                                            objMailManipulator.convertEmailItemToMsg(ref embeddedMessage, p_filepath, m_strTempPath);
                                        }
                                        // The attachment is added only if the conversion actually
                                        // produced the file; otherwise this embedded message is
                                        // skipped without an error.
                                        if (System.IO.File.Exists(p_filepath))
                                        {
                                            byteArray = System.IO.File.ReadAllBytes(p_filepath);
                                            m_objEWSMailItem.Attachments.AddFileAttachment(fileName, byteArray);
                                            byteArray = null;
                                        }
                                        // The temporary file is deleted whether or not it was
                                        // attached; delete failures are ignored.
                                        try
                                        {
                                            if (System.IO.File.Exists(p_filepath))
                                            {
                                                System.IO.File.Delete(p_filepath);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                    else
                                    {
                                    // Plain attachments without a name or with empty content are
                                    // skipped. A name without an extension gets the item's
                                    // Extension appended.
                                    if (!string.IsNullOrEmpty(attachment.FileName) && attachment.AsArray != null && attachment.AsArray.Length > 0)
                                    {
                                        string s = Path.GetExtension(attachment.FileName);
                                        if (string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(attachment.Extension))
                                        {
                                            var name = attachment.FileName + attachment.Extension;
                                            m_objEWSMailItem.Attachments.AddFileAttachment(name, attachment.AsArray);
                                        }
                                        else
                                        {
                                            m_objEWSMailItem.Attachments.AddFileAttachment(attachment.FileName, attachment.AsArray);
                                        }
                                    }
                                }
                                }
                                catch (Exception Ex)
                                {
                                    // A failing attachment is logged and skipped; the rest of the
                                    // message is still converted.
                                    m_objLogFile.LogError("Office365Engine", methodName + ": Attachment Error", Ex);
                                }
                            }
                        }
                        else
                        {
                            // With no attachments on the source item, the list is cleared
                            // explicitly.
                            m_objEWSMailItem.Attachments.Clear();
                        }
                    }
                    
                    // Importance 0, 1 and 2 map to Low, Normal and High. Values outside 0 to 2
                    // leave the message's default importance.
                    if (p_tempMail.Importance >= 0 && p_tempMail.Importance < 3)
                    {
                        switch (p_tempMail.Importance)
                        {
                            case 2:
                                m_objEWSMailItem.Importance = Importance.High;
                                break;
                            case 1:
                                m_objEWSMailItem.Importance = Importance.Normal;
                                break;
                            case 0:
                                m_objEWSMailItem.Importance = Importance.Low;
                                break;
                            default: // Defaults to normal priority
                                m_objEWSMailItem.Importance = Importance.Normal;
                                break;
                        }
                    }

                    // Sensitivity 0 to 3 maps to Normal, Personal, Private and Confidential; other
                    // values leave it unset.
                    if (p_tempMail.Sensitivity >= 0)
                    {
                        switch (p_tempMail.Sensitivity)
                        {
                            case 0:
                                m_objEWSMailItem.Sensitivity = Sensitivity.Normal;
                                break;
                            case 1:
                                m_objEWSMailItem.Sensitivity = Sensitivity.Personal;
                                break;
                            case 2:
                                m_objEWSMailItem.Sensitivity = Sensitivity.Private;
                                break;
                            case 3:
                              m_objEWSMailItem.Sensitivity = Sensitivity.Confidential;
                              break;
                        }
                    }

                    // The read state is the inverse of the source's UnRead flag and is set on
                    // every converted message.
                    if (p_tempMail.UnRead)
                            m_objEWSMailItem.IsRead = false;
                        else
                        m_objEWSMailItem.IsRead = true;  

                        
                    // Received and sent times are written as extended MAPI properties, only when
                    // later than DateTime.MinValue. Each is converted to UTC and formatted with
                    // "ddd, d MMM yyyy HH:mm:ss K"; for a UTC value, K renders as "Z".
                    if (p_tempMail.ReceivedDateTime > DateTime.MinValue)
                        m_objEWSMailItem.SetExtendedProperty(new ExtendedPropertyDefinition(0x0E06, MapiPropertyType.SystemTime), p_tempMail.ReceivedDateTime.ToUniversalTime().ToString("ddd, d MMM yyyy HH:mm:ss K"));

                    if (p_tempMail.SentOn > DateTime.MinValue)
                        m_objEWSMailItem.SetExtendedProperty(new ExtendedPropertyDefinition(0x0039, MapiPropertyType.SystemTime), p_tempMail.SentOn.ToUniversalTime().ToString("ddd, d MMM yyyy HH:mm:ss K"));

                    // This integer extended property is set to 1 on every converted message, in
                    // both branches.
                    m_objEWSMailItem.SetExtendedProperty(new ExtendedPropertyDefinition(0x0E07, MapiPropertyType.Integer), "1");

                    try
                    {
                        // A new Flag replaces any flag from the MIME. Status 1 becomes Complete
                        // and 2 becomes Flagged; every other non-negative value becomes
                        // NotFlagged. Failures are ignored.
                        m_objEWSMailItem.Flag = new Flag();
                        if (p_tempMail.FlagStatus >= 0)
                        {
                            switch (p_tempMail.FlagStatus)
                            {
                                case 1:
                                    m_objEWSMailItem.Flag.FlagStatus = ItemFlagStatus.Complete;
                                    break;
                                case 2:
                                    m_objEWSMailItem.Flag.FlagStatus = ItemFlagStatus.Flagged;
                                    break;
                                default:
                                    m_objEWSMailItem.Flag.FlagStatus = ItemFlagStatus.NotFlagged;
                                    break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // The flag's due and start dates are copied only when set, each in its own
                        // try, so a rejected date does not stop the conversion.
                        if (p_tempMail.FlagDueBy > DateTime.MinValue)
                        {
                            m_objEWSMailItem.Flag.DueDate = p_tempMail.FlagDueBy;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        if (p_tempMail.FlagStartBy != null && p_tempMail.FlagStartBy.HasValue && p_tempMail.FlagStartBy > DateTime.MinValue)
                        {
                            m_objEWSMailItem.Flag.StartDate =(DateTime) p_tempMail.FlagStartBy;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception Ex)
            {
                // Errors outside the MIME branch's own catch are logged here, and the partly built
                // message is still returned below.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return m_objEWSMailItem;
        }

        /// <summary>
        /// Builds an unsaved EWS Contact from a generic ContactItem. Body, three postal addresses,
        /// names, dates, phone numbers, up to three e-mail addresses, children, companies and
        /// attachments are copied, cleaning text with m_regEx. Errors are logged and the partly
        /// filled contact is still returned.
        /// </summary>
        internal Contact ConvertContactToEWSContact(ContactItem f_sysContactItem, ExchangeService p_objExchangeService)
        {
            string methodName = "ConvertSYSContactItemTOEWSContact";
            // Created up front, so a null source item yields an empty contact rather than null.
            Contact contactItem = new Contact(p_objExchangeService);
                 
            try
            {
                if (f_sysContactItem != null)
                {
                    EmailAddress strEmail1 = null;
                    EmailAddress strEmail2 = null;
                    EmailAddress strEmail3 = null;

                    #region // body 

                    try
                    {
                        // HTMLBody wins whenever it is non-null, even if empty. Otherwise RTF is
                        // converted to HTML, or reduced to plain text by a RichTextBox when
                        // conversion returns nothing; otherwise the plain Body is used.
                        if (f_sysContactItem.HTMLBody != null)
                            contactItem.Body = m_regEx.Replace(f_sysContactItem.HTMLBody, m_replacementString);
                        else if (f_sysContactItem.RTFBody != null)
                        {
                            MailManipulator objMailManipulator = new MailManipulator();
                            string result = objMailManipulator.Convert_RTF_to_HTML_UsingAspose(f_sysContactItem.RTFBody);
                            if (!string.IsNullOrEmpty(result))
                            {
                                contactItem.Body = m_regEx.Replace(result, m_replacementString);
                                contactItem.Body.BodyType = BodyType.HTML;
                            }
                            else
                            {
                                System.Windows.Forms.RichTextBox richEditControl = new System.Windows.Forms.RichTextBox();
                                richEditControl.Rtf = m_regEx.Replace(f_sysContactItem.RTFBody, m_replacementString);
                                contactItem.Body = richEditControl.Text;
                                richEditControl.Dispose();
                            }
                            
                        }
                        else
                        {
                            if (f_sysContactItem.Body != null && f_sysContactItem.Body != "")
                            {
                                contactItem.Body = m_regEx.Replace(f_sysContactItem.Body, m_replacementString);
                            }
                               
                        }
                           
                    }
                    catch (Exception)
                    {

                    }

                    #endregion

                    #region//Address
                
                    // The business, home and other address entries are attached even when every
                    // field is empty. Each field is copied only when non-empty.
                    PhysicalAddressEntry workAddress = new PhysicalAddressEntry();
                    if (!string.IsNullOrEmpty(f_sysContactItem.BusinessAddressCity))
                        workAddress.City = m_regEx.Replace(f_sysContactItem.BusinessAddressCity, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.BusinessAddressState))
                        workAddress.State = m_regEx.Replace(f_sysContactItem.BusinessAddressState, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.BusinessAddressStreet))
                        workAddress.Street = m_regEx.Replace(f_sysContactItem.BusinessAddressStreet, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.BusinessAddressPostalCode))
                        workAddress.PostalCode = m_regEx.Replace(f_sysContactItem.BusinessAddressPostalCode, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.BusinessAddressCountry))
                        workAddress.CountryOrRegion = m_regEx.Replace(f_sysContactItem.BusinessAddressCountry, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.BusinessHomePage))
                        contactItem.BusinessHomePage = m_regEx.Replace(f_sysContactItem.BusinessHomePage, m_replacementString);
                    contactItem.PhysicalAddresses[PhysicalAddressKey.Business] = workAddress;

                    PhysicalAddressEntry homeAddress = new PhysicalAddressEntry();
                    if (!string.IsNullOrEmpty(f_sysContactItem.HomeAddressCity))
                        homeAddress.City = m_regEx.Replace(f_sysContactItem.HomeAddressCity, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.HomeAddressState))
                        homeAddress.State = m_regEx.Replace(f_sysContactItem.HomeAddressState, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.HomeAddressStreet))
                        homeAddress.Street = m_regEx.Replace(f_sysContactItem.HomeAddressStreet, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.HomeAddressPostalCode))
                        homeAddress.PostalCode = m_regEx.Replace(f_sysContactItem.HomeAddressPostalCode, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.HomeAddressCountry))
                        homeAddress.CountryOrRegion = m_regEx.Replace(f_sysContactItem.HomeAddressCountry, m_replacementString);
                    contactItem.PhysicalAddresses[PhysicalAddressKey.Home] = homeAddress;

                    PhysicalAddressEntry otherAddress = new PhysicalAddressEntry();
                    if (!string.IsNullOrEmpty(f_sysContactItem.OtherAddressCity))
                        otherAddress.City = m_regEx.Replace(f_sysContactItem.OtherAddressCity, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.OtherAddressState))
                        otherAddress.State = m_regEx.Replace(f_sysContactItem.OtherAddressState, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.OtherAddressStreet))
                        otherAddress.Street = m_regEx.Replace(f_sysContactItem.OtherAddressStreet, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.OtherAddressPostalCode))
                        otherAddress.PostalCode = m_regEx.Replace(f_sysContactItem.OtherAddressPostalCode, m_replacementString);
                    if (!string.IsNullOrEmpty(f_sysContactItem.OtherAddressCountry))
                        otherAddress.CountryOrRegion = m_regEx.Replace(f_sysContactItem.OtherAddressCountry, m_replacementString);
                    contactItem.PhysicalAddresses[PhysicalAddressKey.Other] = otherAddress;

                    #endregion

                    #region//others

                    // Importance 0, 1 and 2 map to Low, Normal and High; any other value becomes
                    // Normal.
                    switch (f_sysContactItem.Importance)
                    {
                        case 2:
                            contactItem.Importance = Importance.High;
                            break;
                        case 1:
                            contactItem.Importance = Importance.Normal;
                            break;
                        case 0:
                            contactItem.Importance = Importance.Low;
                            break;
                        default: // Defaults to normal priority
                            contactItem.Importance = Importance.Normal;
                            break;

                    }

                    if (!string.IsNullOrEmpty(f_sysContactItem.IMAddress))
                    {
                        contactItem.ImAddresses[ImAddressKey.ImAddress1] = m_regEx.Replace(f_sysContactItem.IMAddress, m_replacementString);
                    }

                    if (!string.IsNullOrEmpty(f_sysContactItem.JobTitle))
                        contactItem.JobTitle = m_regEx.Replace(f_sysContactItem.JobTitle, m_replacementString);

                    // Manager is assigned here and again further down from the same field, so the
                    // result is the same either way.
                    if (!string.IsNullOrEmpty(f_sysContactItem.ManagerName))
                        contactItem.Manager = m_regEx.Replace(f_sysContactItem.ManagerName, m_replacementString);

                    if (!string.IsNullOrEmpty(f_sysContactItem.Suffix))
                    {
                        // Suffix is written through an extended property with a fixed property
                        // tag, not a typed contact property.
                        ExtendedPropertyDefinition extSuffixDefinition = new ExtendedPropertyDefinition(0x3A05, MapiPropertyType.String);
                        contactItem.SetExtendedProperty(extSuffixDefinition, m_regEx.Replace(f_sysContactItem.Suffix, m_replacementString));
                    }
                        
                    if (!string.IsNullOrEmpty(f_sysContactItem.FirstName))
                    {
                        contactItem.GivenName = m_regEx.Replace(f_sysContactItem.FirstName, m_replacementString);
                    }

                    if (!string.IsNullOrEmpty(f_sysContactItem.LastName))
                    {
                        contactItem.Surname = m_regEx.Replace(f_sysContactItem.LastName, m_replacementString);
                    }
                        
                    if (!string.IsNullOrEmpty(f_sysContactItem.MiddleName))
                    {
                        contactItem.MiddleName = m_regEx.Replace(f_sysContactItem.MiddleName, m_replacementString);
                    }
                        
                    if (!string.IsNullOrEmpty(f_sysContactItem.NickName))
                    {
                        contactItem.NickName = m_regEx.Replace(f_sysContactItem.NickName, m_replacementString);
                    }
                        
                    if (!string.IsNullOrEmpty(f_sysContactItem.FileAs))
                    {
                        contactItem.FileAs = m_regEx.Replace(f_sysContactItem.FileAs, m_replacementString);
                    }
                    if (!string.IsNullOrEmpty(f_sysContactItem.Department))
                    {
                        contactItem.Department = m_regEx.Replace(f_sysContactItem.Department, m_replacementString);       
                    }
                    
                    if (!string.IsNullOrEmpty(f_sysContactItem.ManagerName))
                    {
                        contactItem.Manager = m_regEx.Replace(f_sysContactItem.ManagerName, m_replacementString);
                    }
                        
                    if (!string.IsNullOrEmpty(f_sysContactItem.Spouse))
                    {
                        contactItem.SpouseName = m_regEx.Replace(f_sysContactItem.Spouse, m_replacementString);
                    }
                        
                    // Children is first added as one whole string. The block further down clears
                    // the collection and refills it with one entry per separated name, so that
                    // later version is the one kept.
                    if (!string.IsNullOrEmpty(f_sysContactItem.Children))
                    {
                        contactItem.Children.Add(m_regEx.Replace(f_sysContactItem.Children, m_replacementString));
                    }
                        
                    if (!string.IsNullOrEmpty(f_sysContactItem.OfficeLocation))
                    {
                        contactItem.OfficeLocation = m_regEx.Replace(f_sysContactItem.OfficeLocation, m_replacementString);
                    }

                    // Hobby, location, school, personal home page and title are written as
                    // extended properties. Each is set only when non-empty.
                    if (!string.IsNullOrEmpty(f_sysContactItem.Hobby))
                    {
                        ExtendedPropertyDefinition extHobby = new ExtendedPropertyDefinition(0x3A43, MapiPropertyType.String);
                        contactItem.SetExtendedProperty(extHobby, m_regEx.Replace(f_sysContactItem.Hobby, m_replacementString));
                    }
                       
                    if (!string.IsNullOrEmpty(f_sysContactItem.Location))
                    {
                        ExtendedPropertyDefinition extLocation = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Appointment, 0x8208, MapiPropertyType.String);
                        contactItem.SetExtendedProperty(extLocation, m_regEx.Replace(f_sysContactItem.Location, m_replacementString));
                    }
                      
                    if (!string.IsNullOrEmpty(f_sysContactItem.School))
                    {
                        ExtendedPropertyDefinition extSchool = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 0x80E9, MapiPropertyType.String);
                        contactItem.SetExtendedProperty(extSchool, m_regEx.Replace(f_sysContactItem.School, m_replacementString));
                    }
                    if (!string.IsNullOrEmpty(f_sysContactItem.PersonalHomePage))
                    {
                        ExtendedPropertyDefinition extHomePage = new ExtendedPropertyDefinition(0x3A50, MapiPropertyType.String);
                        contactItem.SetExtendedProperty(extHomePage, m_regEx.Replace(f_sysContactItem.PersonalHomePage, m_replacementString));
                    }
                      
                    if (!string.IsNullOrEmpty(f_sysContactItem.Title))
                    {
                        ExtendedPropertyDefinition extTitle = new ExtendedPropertyDefinition(0x3a45, MapiPropertyType.String);
                        contactItem.SetExtendedProperty(extTitle, m_regEx.Replace(f_sysContactItem.Title, m_replacementString));
                    }
                       
                    if (!string.IsNullOrEmpty(f_sysContactItem.Profession))
                    {
                        contactItem.Profession = m_regEx.Replace(f_sysContactItem.Profession, m_replacementString);
                    }
                        
                        // Skips unset dates at either end of the range. The local-to-UTC offset is
                        // then added, so that a later UTC conversion comes back to about the
                        // original wall-clock time. For a local midnight birthday at UTC+05:30,
                        // UTC is 18:30 of the previous day, the offset is +05:30, and the stored
                        // value is 05:30 on the same day.
                        if (f_sysContactItem.Birthday!=DateTime.MinValue && f_sysContactItem.Birthday != DateTime.MaxValue)
                        {
                            try
                            {
                                DateTime convertedFileDateTimeInUTC = (f_sysContactItem.Birthday).ToUniversalTime();
                                TimeSpan offset = (f_sysContactItem.Birthday).Subtract(convertedFileDateTimeInUTC);
                                contactItem.Birthday = f_sysContactItem.Birthday.Add(offset);
                            }
                            catch
                            { }
                        }
                        

                    // Same offset arithmetic as the birthday. A failure from either calculation is
                    // ignored and leaves the date unset.
                    if (f_sysContactItem.Anniversary != DateTime.MaxValue && f_sysContactItem.Anniversary != DateTime.MinValue)
                        {
                            try
                            {
                                DateTime convertedFileDateTimeInUTC = (f_sysContactItem.Anniversary).ToUniversalTime();
                                TimeSpan offset = (f_sysContactItem.Anniversary).Subtract(convertedFileDateTimeInUTC);
                                contactItem.WeddingAnniversary = f_sysContactItem.Anniversary.Add(offset);
                            }
                            catch
                            { }
                        }
                    

                    #endregion

                    #region//PhoneNumbers

                        // Phone numbers are copied as given, without regex cleaning. Each is set
                        // only when non-empty.
                        if (!string.IsNullOrEmpty(f_sysContactItem.AssistantTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.AssistantPhone] = f_sysContactItem.AssistantTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.BusinessFaxNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.BusinessFax] = f_sysContactItem.BusinessFaxNumber;
                            

                        if (!string.IsNullOrEmpty(f_sysContactItem.BusinessTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.BusinessPhone] = f_sysContactItem.BusinessTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.Business2TelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.BusinessPhone2] = f_sysContactItem.Business2TelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.CallbackTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.Callback] = f_sysContactItem.CallbackTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.CarTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.CarPhone] = f_sysContactItem.CarTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.CompanyMainTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.CompanyMainPhone] = f_sysContactItem.CompanyMainTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.HomeFaxNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.HomeFax] = f_sysContactItem.HomeFaxNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.HomeTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.HomePhone] = f_sysContactItem.HomeTelephoneNumber;

                         if (!string.IsNullOrEmpty(f_sysContactItem.Home2TelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.HomePhone2] = f_sysContactItem.Home2TelephoneNumber;

                         if (!string.IsNullOrEmpty(f_sysContactItem.ISDNNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.Isdn] = f_sysContactItem.ISDNNumber;

                         if (!string.IsNullOrEmpty(f_sysContactItem.MobileTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.MobilePhone] = f_sysContactItem.MobileTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.OtherFaxNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.OtherFax] = f_sysContactItem.OtherFaxNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.OtherTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.OtherTelephone] = f_sysContactItem.OtherTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.PagerNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.Pager] = f_sysContactItem.PagerNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.PrimaryTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.PrimaryPhone] = f_sysContactItem.PrimaryTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.RadioTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.RadioPhone] = f_sysContactItem.RadioTelephoneNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.TelexNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.Telex] = f_sysContactItem.TelexNumber;

                        if (!string.IsNullOrEmpty(f_sysContactItem.TTYTDDTelephoneNumber))
                            contactItem.PhoneNumbers[PhoneNumberKey.TtyTddPhone] = f_sysContactItem.TTYTDDTelephoneNumber;
                    

                    #endregion

                    #region//

                    if (!string.IsNullOrEmpty(f_sysContactItem.AssistantName))
                    contactItem.AssistantName = m_regEx.Replace(f_sysContactItem.AssistantName, m_replacementString);

                    if (!string.IsNullOrEmpty(f_sysContactItem.CompanyName))
                    {
                        contactItem.CompanyName = m_regEx.Replace(f_sysContactItem.CompanyName, m_replacementString);
                    }

                    // Each e-mail slot gets a fresh address whose address and display name are
                    // cleaned. The slot is filled only when the address is non-empty, so a display
                    // name without an address is dropped.
                    strEmail1 = new EmailAddress();
                    if (!string.IsNullOrEmpty(f_sysContactItem.Email1Address))
                    {
                        strEmail1.Address = m_regEx.Replace(f_sysContactItem.Email1Address, m_replacementString);
                    }
                       
                    if (!string.IsNullOrEmpty(f_sysContactItem.Email1DisplayName))
                    {
                        strEmail1.Name = m_regEx.Replace(f_sysContactItem.Email1DisplayName, m_replacementString);
                    }

                    if (strEmail1!=null && !(string.IsNullOrEmpty(strEmail1.Address)))
                       contactItem.EmailAddresses[EmailAddressKey.EmailAddress1] = strEmail1;


                    strEmail2 = new EmailAddress();
                    if (!string.IsNullOrEmpty(f_sysContactItem.Email2Address))
                    {
                        strEmail2.Address = m_regEx.Replace(f_sysContactItem.Email2Address, m_replacementString);
                    }

                    if (!string.IsNullOrEmpty(f_sysContactItem.Email2DisplayName))
                    {
                        strEmail2.Name = m_regEx.Replace(f_sysContactItem.Email2DisplayName, m_replacementString);
                    }

                    if (strEmail2 != null && !(string.IsNullOrEmpty(strEmail2.Address)))
                         contactItem.EmailAddresses[EmailAddressKey.EmailAddress2] = strEmail2;

                    strEmail3 = new EmailAddress();
                    if (!string.IsNullOrEmpty(f_sysContactItem.Email3Address))
                    {
                        strEmail3.Address = m_regEx.Replace(f_sysContactItem.Email3Address, m_replacementString);
                    }

                    if (!string.IsNullOrEmpty(f_sysContactItem.Email3DisplayName))
                    {
                        strEmail3.Name = m_regEx.Replace(f_sysContactItem.Email3DisplayName, m_replacementString);
                    }

                    if (strEmail3 != null && !(string.IsNullOrEmpty(strEmail3.Address)))
                         contactItem.EmailAddresses[EmailAddressKey.EmailAddress3] = strEmail3;

                    // Replaces the earlier single Children entry. "Ann;Ben,Cal" becomes three
                    // children, with empty parts removed.
                    if (!string.IsNullOrEmpty(f_sysContactItem.Children))
                    {
                        char[] delimiters = { ';', ',' };
                        string[] ChildrenList = f_sysContactItem.Children.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                        contactItem.Children.Clear();
                        foreach (string strChild in ChildrenList)
                        {
                            contactItem.Children.Add(m_regEx.Replace(strChild, m_replacementString));
                        }
                    }

                    // Companies are split on semicolons or commas, with empty parts removed, and
                    // each part is cleaned. They are added without clearing first.
                    if (!string.IsNullOrEmpty(f_sysContactItem.Companies))
                    {
                        char[] delimiters = { ';', ',' };
                        string[] compList = f_sysContactItem.Companies.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string strComp in compList)
                        {
                            contactItem.Companies.Add(m_regEx.Replace(strComp, m_replacementString));
                        }
                    }

                    // Attachments follow the mail rules for embedded messages. A photo attachment
                    // becomes the contact picture. Other attachments are added with no check for
                    // an empty name or content; an error from any of them is logged and the next
                    // one is tried.
                    if (f_sysContactItem.Attachments != null && f_sysContactItem.Attachments.Count > 0)
                    {
                        foreach (Attachment attachment in f_sysContactItem.Attachments)
                        {
                            try
                            {
                                if (attachment.IsEmbeded)
                                {
                                    string fileName = "";
                                    Mail embeddedMessage;
                                    embeddedMessage = (Mail)attachment.EmbeddedMessage;
                                    MailManipulator objMailManipulator = new MailManipulator();
                                    string invalidFileNameChars = new string(Path.GetInvalidFileNameChars())
                                                                  + new string(Path.GetInvalidPathChars());

                                    foreach (var c in invalidFileNameChars)
                                    {
                                        attachment.FileName = attachment.FileName.Replace(c.ToString(), "");
                                    }
                                    if (string.IsNullOrEmpty(Path.GetExtension(attachment.FileName)))
                                        fileName = attachment.FileName + attachment.Extension;
                                    else
                                        fileName = attachment.FileName;
                                    string p_filepath = "";
                                    byte[] byteArray = null;
                                    if (Path.GetExtension(fileName) == ".eml")
                                    {
                                        p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".eml";
                                        objMailManipulator.convertEmailItemToEml(ref embeddedMessage, p_filepath, m_strTempPath);
                                    }
                                    else
                                    {
                                        p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".msg";
                                        objMailManipulator.convertEmailItemToMsg(ref embeddedMessage, p_filepath, m_strTempPath);
                                    }
                                    if (System.IO.File.Exists(p_filepath))
                                    {
                                        byteArray = System.IO.File.ReadAllBytes(p_filepath);
                                        contactItem.Attachments.AddFileAttachment(fileName, byteArray);
                                        byteArray = null;
                                    }
                                    try
                                    {
                                        if (System.IO.File.Exists(p_filepath))
                                        {
                                            System.IO.File.Delete(p_filepath);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else if (attachment.AttachmentContactPhoto)
                                {
                                    // The photo's bytes are set as the contact picture instead of
                                    // being added as an ordinary file attachment.
                                    contactItem.SetContactPicture(attachment.AsArray);
                                }
                                else
                                {
                                    string s = Path.GetExtension(attachment.FileName);
                                    if (string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(attachment.Extension))
                                    {
                                        var name = attachment.FileName + attachment.Extension;
                                        contactItem.Attachments.AddFileAttachment(name, attachment.AsArray);
                                    }
                                    else
                                    {
                                        contactItem.Attachments.AddFileAttachment(attachment.FileName, attachment.AsArray);
                                    }
                                }                           
                            }
                            catch (Exception Ex)
                            {
                                m_objLogFile.LogError("Office365Engine", methodName + ": Attachment Error", Ex);
                            }
                        }
                    }
                        
                    
                    #endregion

                }
            }
            catch (Exception Ex)
            {
                // Logs and returns whatever was filled in before the failure.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return contactItem;
        }

        /// <summary>
        /// Builds an unsaved ContactGroup from a distribution list: name, body, members and
        /// categories. Log entries from this method carry the label shown below.
        /// </summary>
        internal ContactGroup ConvertDistListToEWSContactGroup(DistListItem p_sysDistListItem, ExchangeService p_objExchangeService)
        {

            string methodName = "ConvertSYSContactItemTOEWSContact";
            ContactGroup distList = new ContactGroup(p_objExchangeService);
            try
            {
                if (p_sysDistListItem != null)
                {
                    if (!string.IsNullOrEmpty(p_sysDistListItem.DLName))
                    {
                        distList.DisplayName = m_regEx.Replace(p_sysDistListItem.DLName, m_replacementString);
                    }

                    // Body precedence: a non-empty HTMLBody, then RTF converted to HTML (or plain
                    // text via a RichTextBox), then the plain Body typed as text.
                    if (p_sysDistListItem.HTMLBody != null && p_sysDistListItem.HTMLBody != "")
                    {
                        distList.Body = m_regEx.Replace(p_sysDistListItem.HTMLBody, m_replacementString);
                        distList.Body.BodyType = BodyType.HTML;
                    }
                    else if (p_sysDistListItem.RTFBody != null && p_sysDistListItem.RTFBody != "")
                    {
                        MailManipulator objMailManipulator = new MailManipulator();
                        string result = objMailManipulator.Convert_RTF_to_HTML_UsingAspose(p_sysDistListItem.RTFBody);
                        if (!string.IsNullOrEmpty(result))
                        {
                            distList.Body = m_regEx.Replace(result, m_replacementString);
                            distList.Body.BodyType = BodyType.HTML;
                        }
                        else
                        {
                            System.Windows.Forms.RichTextBox richEditControl = new System.Windows.Forms.RichTextBox();
                            richEditControl.Rtf = m_regEx.Replace(p_sysDistListItem.RTFBody, m_replacementString);
                            distList.Body = richEditControl.Text;
                            richEditControl.Dispose();
                        }
                    }
                    else
                    {
                        if (p_sysDistListItem.Body != null && p_sysDistListItem.Body != "")
                        {
                            distList.Body = m_regEx.Replace(p_sysDistListItem.Body, m_replacementString);
                            distList.Body.BodyType = BodyType.Text;
                        }          
                    }
                    try
                    {
                        // When the source has a subject, the group's Subject is set to the list
                        // name DLName, not to the source subject.
                        if (p_sysDistListItem.Subject != null && p_sysDistListItem.Subject != "")
                        {
                            distList.Subject = p_sysDistListItem.DLName;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    
                    if (p_sysDistListItem.Members != null)
                    {
                        foreach (DistListEntry f_objDistListEntry in p_sysDistListItem.Members)
                        {
                            GroupMember distListMember = null;
                            // A member is added only when both its name and its e-mail are
                            // present; entries missing either are skipped without logging.
                            if (!string.IsNullOrEmpty(f_objDistListEntry.Name) && !string.IsNullOrEmpty(f_objDistListEntry.EmailID))
                            {
                                distListMember = new GroupMember(m_regEx.Replace(f_objDistListEntry.Name, m_replacementString), m_regEx.Replace(f_objDistListEntry.EmailID, m_replacementString));
                                distList.Members.Add(distListMember);
                            }
                        }
                    }

                    if (p_sysDistListItem.Categories != null)
                    {
                        // Commas in the source item's Categories are replaced by semicolons in
                        // place, so the source item is changed.
                        if (p_sysDistListItem.Categories.Contains(','))
                            p_sysDistListItem.Categories = p_sysDistListItem.Categories.Replace(',', ';');

                        // The split keeps empty parts and the loop skips them. There is no
                        // character filter here, unlike the mail, calendar and task converters.
                        string[] categoryOptions = p_sysDistListItem.Categories.Split(';');
                        foreach (string categoryOption in categoryOptions)
                        {
                            if (!string.IsNullOrEmpty(categoryOption))
                            {
                                string strCategory = categoryOption.Trim();
                                distList.Categories.Add(m_regEx.Replace(strCategory, m_replacementString));
                            }                   
                        }
                    }

                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return distList;
        }

        /// <summary>
        /// Builds an unsaved Appointment from a generic AppointmentItem: body, start and end
        /// (normalised for all-day events), recurrence, attachments, subject, location, reminder,
        /// time zones, free/busy, importance, categories, sensitivity, flag and attendees. A
        /// failure is logged and the partly built appointment is returned.
        /// </summary>
        internal Appointment ConvertCalendarTOEWSCalendar(AppointmentItem p_sysAppointmentItem, ExchangeService p_objExchangeService)
        {
            string methodName = "ConvertCalendarTOEWSCalendar";

            Appointment calendarItem = new Appointment(p_objExchangeService);
            char[] delimiters = { ';' };

            try
            {
                if (p_sysAppointmentItem != null)
                {
                    try
                    {
                        // Same body precedence as the distribution-list converter. Any body error
                        // is swallowed so the rest is still converted.
                        if (p_sysAppointmentItem.HTMLBody != null && p_sysAppointmentItem.HTMLBody != "")
                        {
                            calendarItem.Body = m_regEx.Replace(p_sysAppointmentItem.HTMLBody, m_replacementString);
                            calendarItem.Body.BodyType = BodyType.HTML;
                        }
                        else if (p_sysAppointmentItem.RTFBody != null && p_sysAppointmentItem.RTFBody != "")
                        {
                            MailManipulator objMailManipulator = new MailManipulator();
                            string result = objMailManipulator.Convert_RTF_to_HTML_UsingAspose(p_sysAppointmentItem.RTFBody);
                            if (!string.IsNullOrEmpty(result))
                            {
                                calendarItem.Body = m_regEx.Replace(result, m_replacementString);
                                calendarItem.Body.BodyType = BodyType.HTML;
                            }
                            else
                            {
                                System.Windows.Forms.RichTextBox richEditControl = new System.Windows.Forms.RichTextBox();
                                richEditControl.Rtf = m_regEx.Replace(p_sysAppointmentItem.RTFBody, m_replacementString);
                                calendarItem.Body = richEditControl.Text;
                                richEditControl.Dispose();
                            }
                        }
                        else
                        {
                            if (p_sysAppointmentItem.Body != null && p_sysAppointmentItem.Body != "")
                            {
                                calendarItem.Body = m_regEx.Replace(p_sysAppointmentItem.Body, m_replacementString);
                                calendarItem.Body.BodyType = BodyType.Text;
                            }
                            
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // Only dates strictly inside the DateTime range are copied. For all-day events
                    // the time of day is subtracted, so 09:30:15 becomes 00:00:00; this also
                    // rewrites the source item's Start.
                    if (p_sysAppointmentItem.Start > DateTime.MinValue && p_sysAppointmentItem.Start < DateTime.MaxValue)
                    {
                        if (p_sysAppointmentItem.AllDayEvent)
                        {
                            TimeSpan timeSpan = new TimeSpan(p_sysAppointmentItem.Start.Hour, p_sysAppointmentItem.Start.Minute, p_sysAppointmentItem.Start.Second);
                            p_sysAppointmentItem.Start = p_sysAppointmentItem.Start.Subtract(timeSpan);
                            calendarItem.Start = p_sysAppointmentItem.Start;
                        }
                        else
                            calendarItem.Start = p_sysAppointmentItem.Start;
                    }

                    if (p_sysAppointmentItem.End > DateTime.MinValue && p_sysAppointmentItem.End < DateTime.MaxValue)
                    {
                        if (p_sysAppointmentItem.AllDayEvent)
                        {
                            // An all-day end is cut to midnight of its own day; a timed end is
                            // copied as is.
                            calendarItem.End = p_sysAppointmentItem.End.Date;
                        }
                        else
                            calendarItem.End = p_sysAppointmentItem.End;
                    }

                    // Recurrence is set only when the source is recurring and a pattern could be
                    // built; a null pattern leaves the appointment non-recurring.
                    if (p_sysAppointmentItem.IsRecurring)
                    {
                        Recurrence rec = setRecurrenceForAppointment(p_sysAppointmentItem);
                        if (rec != null)
                            calendarItem.Recurrence = rec;
                    }

                    // Attachments follow the same rules as mail: embedded messages go through a
                    // temporary .eml or .msg file, and others are skipped when they have no name
                    // or empty content.
                    if (p_sysAppointmentItem.Attachments != null && p_sysAppointmentItem.Attachments.Count > 0)
                    {
                        foreach (Attachment attachment in p_sysAppointmentItem.Attachments)
                        {
                            try
                            {
                                if (attachment.IsEmbeded)
                                {
                                    string fileName = "";
                                    Mail embeddedMessage;
                                    embeddedMessage = (Mail)attachment.EmbeddedMessage;
                                    MailManipulator objMailManipulator = new MailManipulator();
                                    string invalidFileNameChars = new string(Path.GetInvalidFileNameChars())
                                                                  + new string(Path.GetInvalidPathChars());

                                    foreach (var c in invalidFileNameChars)
                                    {
                                        attachment.FileName = attachment.FileName.Replace(c.ToString(), "");
                                    }
                                    if (string.IsNullOrEmpty(Path.GetExtension(attachment.FileName)))
                                        fileName = attachment.FileName + attachment.Extension;
                                    else
                                        fileName = attachment.FileName;
                                    string p_filepath = "";
                                    byte[] byteArray = null;
                                    if (Path.GetExtension(fileName) == ".eml")
                                    {
                                        p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".eml";
                                        objMailManipulator.convertEmailItemToEml(ref embeddedMessage, p_filepath, m_strTempPath);
                                    }
                                    else
                                    {
                                        p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".msg";
                                        objMailManipulator.convertEmailItemToMsg(ref embeddedMessage, p_filepath, m_strTempPath);
                                    }
                                    if (System.IO.File.Exists(p_filepath))
                                    {
                                        byteArray = System.IO.File.ReadAllBytes(p_filepath);
                                        calendarItem.Attachments.AddFileAttachment(fileName, byteArray);
                                        byteArray = null;
                                    }
                                    try
                                    {
                                        if (System.IO.File.Exists(p_filepath))
                                        {
                                            System.IO.File.Delete(p_filepath);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                if (!string.IsNullOrEmpty(attachment.FileName) && attachment.AsArray != null && attachment.AsArray.Length > 0)
                                {
                                    string s = Path.GetExtension(attachment.FileName);
                                    if (string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(attachment.Extension))
                                    {
                                        var name = attachment.FileName + attachment.Extension;
                                        calendarItem.Attachments.AddFileAttachment(name, attachment.AsArray);
                                    }
                                    else
                                    {
                                        calendarItem.Attachments.AddFileAttachment(attachment.FileName,
                                                                            attachment.AsArray);
                                    }
                                }
                            }
                            }
                            catch (Exception Ex)
                            {
                                m_objLogFile.LogError("Office365Engine", methodName + ": Attachment Error", Ex);
                            }
                        }
                    }
                }
                // The remaining fields are applied only for a non-null item.
                if (p_sysAppointmentItem != null)
                {
                    if (p_sysAppointmentItem.Subject != null && p_sysAppointmentItem.Subject != "")
                    {
                        calendarItem.Subject = m_regEx.Replace(p_sysAppointmentItem.Subject, m_replacementString);
                    }

                    if (p_sysAppointmentItem.Location != null && p_sysAppointmentItem.Location != "")
                    {
                        calendarItem.Location = m_regEx.Replace(p_sysAppointmentItem.Location, m_replacementString);
                    }
                    
                    // The reminder flag is always copied. Minutes and due time are copied only
                    // when a reminder is set; a due time at either DateTime extreme is ignored.
                    calendarItem.IsReminderSet = p_sysAppointmentItem.ReminderSet;
                    if (p_sysAppointmentItem.ReminderSet)
                    {
                        calendarItem.ReminderMinutesBeforeStart = p_sysAppointmentItem.ReminderMinutesBeforeStart;
                        if (DateTime.MinValue != p_sysAppointmentItem.ReminderTime && 
                               DateTime.MaxValue != p_sysAppointmentItem.ReminderTime)
                            calendarItem.ReminderDueBy = p_sysAppointmentItem.ReminderTime;
                    }

                    // When the source has a start or end zone, the appointment gets the machine's
                    // local zone, not the source's zone.
                    if (p_sysAppointmentItem.StartTimeZone != null)
                    {
                        calendarItem.StartTimeZone = TimeZoneInfo.Local;
                    }

                    if (p_sysAppointmentItem.EndTimeZone != null)
                    {
                        calendarItem.EndTimeZone = TimeZoneInfo.Local;
                    }

                    if (p_sysAppointmentItem.BusyStatus >= 0)
                    {
                        // Free/busy codes 0 to 5 map to Free, Tentative, Busy, OOF,
                        // WorkingElsewhere and NoData; other non-negative values become Free.
                        switch (p_sysAppointmentItem.BusyStatus)
                        {
                            case 0:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.Free;
                                break;
                            case 1:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.Tentative;
                                break;
                            case 2:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.Busy;
                                break;
                            case 3:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.OOF;
                                break;
                            case 4:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.WorkingElsewhere;
                                break;
                            case 5:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.NoData;
                                break;
                            default:
                                calendarItem.LegacyFreeBusyStatus = LegacyFreeBusyStatus.Free;
                                break;
                        }
                    }

                    // Importance 0, 1 and 2 map to Low, Normal and High; other values leave the
                    // default.
                    if (p_sysAppointmentItem.Importance >= 0 && p_sysAppointmentItem.Importance < 3)
                    {
                        switch (p_sysAppointmentItem.Importance)
                        {
                            case 2:
                                calendarItem.Importance = Importance.High;
                                break;
                            case 1:
                                calendarItem.Importance = Importance.Normal;
                                break;
                            case 0:
                                calendarItem.Importance = Importance.Low;
                                break;
                            default: // Defaults to normal priority
                                calendarItem.Importance = Importance.Normal;
                                break;
                        }
                    }
                }

                // The split keeps empty parts, and they pass the character check because All is
                // true for an empty string. They are then dropped by the emptiness test, so
                // "Red;;Blue" adds two categories. '/' is allowed here.
                if (p_sysAppointmentItem.Categories != null)
                {
                    char[] trimChars = { ';', ',' };
                    string[] categoryOptions = p_sysAppointmentItem.Categories.Split(trimChars);
                    foreach (string categoryOption in categoryOptions)
                    {
                        // The check runs on the untrimmed part, where spaces are allowed, so "
                        // Red" passes and is then trimmed to "Red".
                        bool isCategoryValid = categoryOption.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == ' ' || c == '/' || c == '&');

                        if (isCategoryValid)
                        {
                            string strCategory = categoryOption.Trim();
                            strCategory = m_regEx.Replace(strCategory, m_replacementString);
                            if (!string.IsNullOrEmpty(strCategory))
                            {
                                calendarItem.Categories.Add(strCategory);
                            }
                        }
                    }
                }

                // Sensitivity 0 to 3 maps to Normal, Personal, Private and Confidential; other
                // non-negative values become Normal.
                if (p_sysAppointmentItem.Sensitivity >= 0)
                {
                    switch (p_sysAppointmentItem.Sensitivity)
                    {
                        case 0:
                            calendarItem.Sensitivity = Sensitivity.Normal;
                            break;
                        case 1:
                            calendarItem.Sensitivity = Sensitivity.Personal;
                            break;
                        case 2:
                            calendarItem.Sensitivity = Sensitivity.Private;
                            break;
                        case 3:
                            calendarItem.Sensitivity = Sensitivity.Confidential;
                            break;
                        default:
                            calendarItem.Sensitivity = Sensitivity.Normal;
                            break;
                    }
                }
                // Only turns the response request on; a false source value leaves the
                // appointment's default.
                if (p_sysAppointmentItem.ResponseRequested)
                    calendarItem.IsResponseRequested = true;

                try
                {
                    // Flag status 1 becomes Complete and 2 becomes Flagged; other non-negative
                    // values become NotFlagged. Any failure setting the flag is ignored.
                    if (p_sysAppointmentItem.FlagStatus >= 0)
                    {
                        switch (p_sysAppointmentItem.FlagStatus)
                        {
                            case 0:
                                calendarItem.Flag.FlagStatus = ItemFlagStatus.NotFlagged;
                                break;
                            case 1:
                                calendarItem.Flag.FlagStatus = ItemFlagStatus.Complete;
                                break;
                            case 2:
                                calendarItem.Flag.FlagStatus = ItemFlagStatus.Flagged;
                                break;
                            default:
                                calendarItem.Flag.FlagStatus = ItemFlagStatus.NotFlagged;
                                break;
                        }
                    }
                }
                catch (Exception)
                {
                }

                // Required attendees come from To when it is non-empty, otherwise from
                // RequiredAttendees. Only ';' separates them, and each part is trimmed of spaces
                // and cleaned.
                if (!string.IsNullOrEmpty(p_sysAppointmentItem.To))
                {
                    string[] Receipients = p_sysAppointmentItem.To.Split(';');
                    foreach (string Receipient in Receipients)
                    {
                        if (!string.IsNullOrEmpty(Receipient))
                        calendarItem.RequiredAttendees.Add(m_regEx.Replace(Receipient.Trim(' '), m_replacementString));
                    }
                }
                else if (!string.IsNullOrEmpty(p_sysAppointmentItem.RequiredAttendees))
                {
                    string[] Receipients = p_sysAppointmentItem.RequiredAttendees.Split(';');
                    foreach (string Receipient in Receipients)
                    {
                        if (!string.IsNullOrEmpty(Receipient))
                        calendarItem.RequiredAttendees.Add(m_regEx.Replace(Receipient.Trim(' '), m_replacementString));
                    }
                }
                // Optional attendees come from CC, otherwise from OptionalAttendees. Each address
                // is added in its own try, so one rejected address does not stop the rest.
                if (!string.IsNullOrEmpty(p_sysAppointmentItem.CC))
                {
                    string[] optReceipients = p_sysAppointmentItem.CC.Split(';');
                    foreach (string optReceipient in optReceipients)
                    {
                        if (!string.IsNullOrEmpty(optReceipient))
                        {
                            try
                            {
                                calendarItem.OptionalAttendees.Add(m_regEx.Replace(optReceipient.Trim(' '), m_replacementString));
                            }
                            catch 
                            { }
                        }
                    }
                 }
                else if (!string.IsNullOrEmpty(p_sysAppointmentItem.OptionalAttendees))
                {
                    string[] optReceipients = p_sysAppointmentItem.OptionalAttendees.Split(';');
                    foreach (string optReceipient in optReceipients)
                    {
                        if (!string.IsNullOrEmpty(optReceipient))
                        {
                            try
                            {
                                calendarItem.OptionalAttendees.Add(m_regEx.Replace(optReceipient.Trim(' '), m_replacementString));
                            }
                            catch 
                            { }
                        }
                    }
                }

                // Resources come from BCC, otherwise from Resources, split on ';' with per-address
                // error suppression.
                if (!string.IsNullOrEmpty(p_sysAppointmentItem.BCC))
                {
                    string[] conferenceRoomReceipients = p_sysAppointmentItem.BCC.Split(';');
                    foreach (string conferenceRoomReceipient in conferenceRoomReceipients)
                    {
                        if (!string.IsNullOrEmpty(conferenceRoomReceipient))
                        {
                            try
                            {
                                calendarItem.Resources.Add(m_regEx.Replace(conferenceRoomReceipient.Trim(' '), m_replacementString));
                            }
                            catch 
                            { }
                        }
                    }
                 }
                else if (!string.IsNullOrEmpty(p_sysAppointmentItem.Resources))
                {
                    string[] conferenceRoomReceipients = p_sysAppointmentItem.Resources.Split(';');
                    foreach (string conferenceRoomReceipient in conferenceRoomReceipients)
                    {
                        if (!string.IsNullOrEmpty(conferenceRoomReceipient))
                        {
                            try
                            {
                                calendarItem.Resources.Add(m_regEx.Replace(conferenceRoomReceipient.Trim(' '), m_replacementString));
                            }
                            catch 
                            { }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Logs any failure, including a null source item reaching the category step, and
                // returns the appointment built so far.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return calendarItem;
        }

        /// <summary>
        /// Builds an unsaved EWS Task from a generic TaskItem: dates, body, importance, status,
        /// sensitivity, reminder, subject, categories, work figures, companies, billing, recurrence
        /// and attachments. A failure is logged and the partly built task is returned.
        /// </summary>
        internal Microsoft.Exchange.WebServices.Data.Task ConvertTaskToEWSTask(TaskItem p_sysTaskItem, ExchangeService p_objExchangeService)
        {
            string methodName = "ConvertTaskToEWSTask";
            Microsoft.Exchange.WebServices.Data.Task taskItem = new Microsoft.Exchange.WebServices.Data.Task(p_objExchangeService);
            
            try
            {
                if (p_sysTaskItem != null)
                {
                    // CommonStart is copied first; a StartDate later than DateTime.MinValue,
                    // applied further down, overwrites it.
                    if (p_sysTaskItem.CommonStart != DateTime.MinValue)
                        taskItem.StartDate = p_sysTaskItem.CommonStart;

                    try
                    {
                        // Same body precedence as the appointment converter; errors are swallowed.
                        if (p_sysTaskItem.HTMLBody != null && p_sysTaskItem.HTMLBody != "")
                        {
                            taskItem.Body = m_regEx.Replace(p_sysTaskItem.HTMLBody, m_replacementString);
                            taskItem.Body.BodyType = BodyType.HTML;
                        }
                        else if (p_sysTaskItem.RTFBody != null && p_sysTaskItem.RTFBody != "")
                        {
                            MailManipulator objMailManipulator = new MailManipulator();
                            string result = objMailManipulator.Convert_RTF_to_HTML_UsingAspose(p_sysTaskItem.RTFBody);
                            if (!string.IsNullOrEmpty(result))
                            {
                                taskItem.Body = m_regEx.Replace(result, m_replacementString);
                                taskItem.Body.BodyType = BodyType.HTML;
                            }
                            else
                            {
                                System.Windows.Forms.RichTextBox richEditControl = new System.Windows.Forms.RichTextBox();
                                richEditControl.Rtf = m_regEx.Replace(p_sysTaskItem.RTFBody, m_replacementString);
                                taskItem.Body = richEditControl.Text;
                                richEditControl.Dispose();
                            }
                        }
                        else
                        {
                            if (p_sysTaskItem.Body != null && p_sysTaskItem.Body != "")
                            {
                                taskItem.Body = m_regEx.Replace(p_sysTaskItem.Body, m_replacementString);
                                taskItem.Body.BodyType = BodyType.Text;
                            }       
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (p_sysTaskItem.Importance >= 0)
                    {
                        // Importance 0, 1 and 2 map to Low, Normal and High; other non-negative
                        // values become Normal.
                        switch (p_sysTaskItem.Importance)
                        {
                            case 0:
                                taskItem.Importance = Importance.Low;
                                break;
                            case 1:
                                taskItem.Importance = Importance.Normal;
                                break;
                            case 2:
                                taskItem.Importance = Importance.High;
                                break;
                            default: // Defaults to normal priority
                                taskItem.Importance = Importance.Normal;
                                break;
                        }
                    }

                    // Five statuses are mapped, ON_HOLD becoming WaitingOnOthers. Any other status
                    // leaves the task's default.
                    switch (p_sysTaskItem.Status)
                    {
                        case Status.NOT_STARTED:
                            taskItem.Status = Microsoft.Exchange.WebServices.Data.TaskStatus.NotStarted;
                            break;
                        case Status.IN_PROGRESS:
                            taskItem.Status = Microsoft.Exchange.WebServices.Data.TaskStatus.InProgress;
                            break;
                        case Status.ON_HOLD:
                            taskItem.Status = Microsoft.Exchange.WebServices.Data.TaskStatus.WaitingOnOthers;
                            break;
                        case Status.DONE:
                            taskItem.Status = Microsoft.Exchange.WebServices.Data.TaskStatus.Completed;
                            break;
                        case Status.DEFERRED:
                            taskItem.Status = Microsoft.Exchange.WebServices.Data.TaskStatus.Deferred;
                            break;
                    }

                    if (p_sysTaskItem.Sensitivity >= 0)
                    {
                        // Sensitivity 0 to 3 maps to Normal, Personal, Private and Confidential;
                        // other non-negative values become Normal.
                        switch (p_sysTaskItem.Sensitivity)
                        {
                            case 0:
                                taskItem.Sensitivity = Sensitivity.Normal;
                                break;
                            case 1:
                                taskItem.Sensitivity = Sensitivity.Personal;
                                break;
                            case 2:
                                taskItem.Sensitivity = Sensitivity.Private;
                                break;
                            case 3:
                                taskItem.Sensitivity = Sensitivity.Confidential;
                                break;
                            default:
                                taskItem.Sensitivity = Sensitivity.Normal;
                                break;
                        }
                    }

                    // The reminder flag always mirrors the source. The minutes are copied only
                    // when positive, and the due time only when set.
                    if (p_sysTaskItem.ReminderSet)
                        taskItem.IsReminderSet = true;
                    else
                        taskItem.IsReminderSet = false;
                    try
                    {
                        if (p_sysTaskItem.ReminderMinutesBeforeStart > 0)
                            taskItem.ReminderMinutesBeforeStart = p_sysTaskItem.ReminderMinutesBeforeStart;
                    }
                    catch
                    {
                    }
                    if (p_sysTaskItem.ReminderTime != DateTime.MinValue)
                    {
                        taskItem.ReminderDueBy = p_sysTaskItem.ReminderTime;
                    }
                        
                    if (p_sysTaskItem.Subject != null && p_sysTaskItem.Subject != "")
                    {
                        taskItem.Subject = m_regEx.Replace(p_sysTaskItem.Subject, m_replacementString);
                    }

                    // Due, start and completion dates are copied only when later than
                    // DateTime.MinValue.
                    if (p_sysTaskItem.DueDate > DateTime.MinValue)
                        taskItem.DueDate = p_sysTaskItem.DueDate;

                    if (p_sysTaskItem.StartDate > DateTime.MinValue)
                        taskItem.StartDate = p_sysTaskItem.StartDate;

                    if (p_sysTaskItem.DateCompleted > DateTime.MinValue)
                        taskItem.CompleteDate = p_sysTaskItem.DateCompleted;
                        
                    // Category rules match the appointment converter: split on ',' or ';', kept
                    // only if made of letters, digits, '_', space, '/' or '&', then trimmed and
                    // cleaned; empty results are dropped.
                    if (p_sysTaskItem.Categories != null)
                    {
                        char[] trimChars = {',',';'};
                        string[] categoryOptions = p_sysTaskItem.Categories.Split(trimChars);
                        foreach (string categoryOption in categoryOptions)
                        {
                            bool isCategoryValid = categoryOption.All(c => Char.IsLetterOrDigit(c) || c == '_' || c == ' ' || c == '/' || c == '&');
                            if (isCategoryValid)
                            {
                                string categoryTrimmedAndSpecialCharReplaced = categoryOption.Trim();
                                categoryTrimmedAndSpecialCharReplaced = m_regEx.Replace(categoryTrimmedAndSpecialCharReplaced, m_replacementString);
                                if (categoryTrimmedAndSpecialCharReplaced != "")
                                {
                                    taskItem.Categories.Add(categoryTrimmedAndSpecialCharReplaced);
                                }
                            }
                        }
                    }

                    // Percent complete, actual work and total work are copied only when positive,
                    // so a zero leaves the task's default.
                    if (p_sysTaskItem.PercentComplete > 0)
                        taskItem.PercentComplete = p_sysTaskItem.PercentComplete;

                    if (p_sysTaskItem.ActualWork > 0)
                        taskItem.ActualWork = p_sysTaskItem.ActualWork;

                    if (p_sysTaskItem.TotalWork > 0)
                        taskItem.TotalWork = p_sysTaskItem.TotalWork;

                    if (!string.IsNullOrEmpty(p_sysTaskItem.Mileage))
                        taskItem.Mileage = p_sysTaskItem.Mileage;

                    // Companies are split on ';' only, unlike the contact converter, so "A,B"
                    // stays one company.
                    if (!string.IsNullOrEmpty(p_sysTaskItem.Companies))
                    {
                        char[] delimiters = {';'};
                        string[] compList = p_sysTaskItem.Companies.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string strComp in compList)
                        {
                            taskItem.Companies.Add(m_regEx.Replace(strComp, m_replacementString));
                        }
                    }

                    if (!string.IsNullOrEmpty(p_sysTaskItem.BillingInformation))
                    {
                        taskItem.BillingInformation = m_regEx.Replace(p_sysTaskItem.BillingInformation, m_replacementString);
                    }
                        
                    // Recurrence requires both the recurring flag and a recurrence object. The
                    // result of setRecurrenceForTask is assigned even when it is null.
                    if (p_sysTaskItem.IsRecurring)
                    {
                         if (p_sysTaskItem.ObjectRecurrence != null)
                         {
                            Recurrence rec = setRecurrenceForTask(p_sysTaskItem);
                            taskItem.Recurrence = rec;
                         }
                    }
                    // Attachment handling matches the appointment converter.
                    if (p_sysTaskItem.Attachments != null && p_sysTaskItem.Attachments.Count > 0)
                    {
                        foreach (Attachment attachment in p_sysTaskItem.Attachments)
                        {
                            try
                            {
                                if (attachment.IsEmbeded)
                                {
                                    string fileName = "";
                                    Mail embeddedMessage;
                                    embeddedMessage = (Mail)attachment.EmbeddedMessage;
                                    MailManipulator objMailManipulator = new MailManipulator();
                                    string invalidFileNameChars = new string(Path.GetInvalidFileNameChars())
                                                                  + new string(Path.GetInvalidPathChars());

                                    foreach (var c in invalidFileNameChars)
                                    {
                                        attachment.FileName = attachment.FileName.Replace(c.ToString(), "");
                                    }
                                    if (string.IsNullOrEmpty(Path.GetExtension(attachment.FileName)))
                                        fileName = attachment.FileName + attachment.Extension;
                                    else
                                        fileName = attachment.FileName;
                                    string p_filepath = "";
                                    byte[] byteArray = null;
                                    if (Path.GetExtension(fileName) == ".eml")
                                    {
                                        p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".eml";
                                        objMailManipulator.convertEmailItemToEml(ref embeddedMessage, p_filepath, m_strTempPath);
                                    }
                                    else
                                    {
                                        p_filepath = m_strTempPath + "\\" + Guid.NewGuid().ToString() + ".msg";
                                        objMailManipulator.convertEmailItemToMsg(ref embeddedMessage, p_filepath, m_strTempPath);
                                    }
                                    if (System.IO.File.Exists(p_filepath))
                                    {
                                        byteArray = System.IO.File.ReadAllBytes(p_filepath);
                                        taskItem.Attachments.AddFileAttachment(fileName, byteArray);
                                        byteArray = null;
                                    }
                                    try
                                    {
                                        if (System.IO.File.Exists(p_filepath))
                                        {
                                            System.IO.File.Delete(p_filepath);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                else
                                {
                                if (!string.IsNullOrEmpty(attachment.FileName) && attachment.AsArray != null && attachment.AsArray.Length > 0)
                                {
                                    string s = Path.GetExtension(attachment.FileName);
                                    if (string.IsNullOrEmpty(s) && !string.IsNullOrEmpty(attachment.Extension))
                                    {
                                        var name = attachment.FileName + attachment.Extension;
                                        taskItem.Attachments.AddFileAttachment(name, attachment.AsArray);
                                    }
                                    else
                                    {
                                        taskItem.Attachments.AddFileAttachment(attachment.FileName, attachment.AsArray);
                                    }
                                }                           
                            }
                            }
                            catch (Exception Ex)
                            {
                                // One failing attachment is logged and skipped; the others are
                                // still added.
                                m_objLogFile.LogError("Office365Engine", methodName + ": Attachment Error", Ex);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Logs and returns the task built so far.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return taskItem;
        }

        /// <summary>
        /// Maps the source recurrence settings onto an EWS pattern: daily, weekly, monthly (by day
        /// or relative) or yearly (by day or relative), and then picks how it ends. Returns null
        /// for an undefined type, a missing recurrence object, or an exception thrown before a
        /// pattern was created.
        /// </summary>
        private Recurrence setRecurrenceForAppointment(AppointmentItem p_sysAppointmentItem)
        {
            string methodName = "setRecurrenceForAppointment";
            Recurrence objRecurrence = null;
            DayOfTheWeek[] weekDays = null;
            try
            {
                if (p_sysAppointmentItem.RecurrenceObject != null)
                {
                    switch (p_sysAppointmentItem.RecurrenceObject.m_RecurrencePattern)
                    {
                        case RecType.Daily:
                            // An interval above zero builds a dated daily pattern; otherwise a
                            // bare pattern is used. Its start and end are then set from the source
                            // when these are not DateTime.MinValue.
                            if  (p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.Interval > 0)
                                objRecurrence = new Recurrence.DailyPattern(p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate, p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.Interval);
                            else
                                objRecurrence = new Recurrence.DailyPattern();
                            if (p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate != DateTime.MinValue)
                                objRecurrence.StartDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate;
                            if (p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate != DateTime.MinValue)
                                objRecurrence.EndDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate;

                            // End rule: NoEndDate means it never ends. A start later than the end
                            // counts as having no usable end date and falls back to a positive
                            // occurrence count; an end left at DateTime.MinValue always takes this
                            // path. Otherwise EndAfter sets the count, and EndBy sets both dates.
                            if ((p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.NoEndDate == true) 
                                || (p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate > p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate))
                            {
                                if (p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.NoEndDate == true)
                                {
                                    objRecurrence.NeverEnds();
                                }
                                else
                                {
                                    if (p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.Occurrence > 0)
                                    {
                                        objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.Occurrence;
                                    }
                                }
                            }
                            else if (p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.EndAfter == true)
                            {
                                objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.Occurrence;
                            }
                            else if (p_sysAppointmentItem.RecurrenceObject.DailyRecurrence.EndBy == true)
                            {
                                objRecurrence.StartDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate;
                                objRecurrence.EndDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate;
                            }
                            break;
                        case RecType.Monthly:
                            {
                                    // By-day monthly parses DayOfMonth as an integer. A
                                    // non-numeric value throws, the catch logs it, and null is
                                    // returned because no pattern exists yet.
                                    if (p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.RecSubType == RecSubType.Day)
                                    {
                                        objRecurrence = new Recurrence.MonthlyPattern(p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate,
                                               p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Interval, int.Parse(p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.DayOfMonth));
                                    }
                                    else
                                    {
                                        // Relative monthly uses only the first weekday listed and
                                        // the week index from getWeekIndex. An empty weekday
                                        // string makes getWeekDays return null, and indexing it
                                        // throws into the catch.
                                        weekDays = getWeekDays(p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Week_Day);
                                        DayOfTheWeekIndex dayIndex = getWeekIndex(p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Week);
                                        objRecurrence = new Recurrence.RelativeMonthlyPattern(p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate, p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Interval, weekDays[0], dayIndex);
                                    }
                                    // For monthly patterns EndAfter is tested before NoEndDate, so
                                    // an item with both set gets a count, not a never-ending
                                    // pattern.
                                    if (p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.EndAfter)
                                    {
                                        objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Occurrence;
                                    }
                                    else if ((p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.NoEndDate== true) ||
                                        (p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate > p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate))
                                    {
                                        if (p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.NoEndDate == true)
                                            objRecurrence.NeverEnds();
                                        else
                                        {
                                            if (p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Occurrence > 0)
                                            {
                                                objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.Occurrence;
                                            }
                                        }
                                    }
                                    else if (p_sysAppointmentItem.RecurrenceObject.MonthlyRecurrence.EndBy)
                                    {
                                        objRecurrence.StartDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate;
                                        objRecurrence.EndDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate;
                                    }
                            }
                            break;
                        case RecType.Weekly:
                            {
                                // Weekly uses every listed weekday. Start and end dates are set
                                // only in the EndBy case, not beforehand as for daily.
                                weekDays = getWeekDays(p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.WeekDays);
                                objRecurrence = new Recurrence.WeeklyPattern(p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate, p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.Interval, weekDays);
                                if ((p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.NoEndDate== true) || 
                                    (p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate > p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate))
                                {
                                    if (p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.NoEndDate == true)
                                    {
                                        objRecurrence.NeverEnds();
                                    }
                                    else
                                    {
                                        if (p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.Occurrence > 0)
                                        {
                                            objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.Occurrence;
                                        }
                                    }
                                }
                                else if (p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.EndAfter == true)
                                {
                                    objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.Occurrence;
                                }
                                else if (p_sysAppointmentItem.RecurrenceObject.WeeklyRecurrence.EndBy == true)
                                {
                                    objRecurrence.StartDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate;
                                    objRecurrence.EndDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate;
                                }
                            }
                            break;
                        case RecType.Yearly:
                            {
                                Month month = default(Month);
                                // The month comes from setMonthForAppointment; the same by-day or
                                // relative split as monthly follows.
                                month = setMonthForAppointment(p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.MonthOfYearEnum);
                                if (p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.RecSubType == RecSubType.Day)
                                {
                                    objRecurrence = new Recurrence.YearlyPattern(p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate, month, int.Parse(p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.DayOfMonth));
                                 }
                                else
                                {
                                    // The weekday enum's name is passed as text, so getWeekDays
                                    // must recognise it, possibly after stripping a "DayOfWeek."
                                    // prefix.
                                    weekDays = getWeekDays(p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.WeekDaysEnum.ToString());
                                    DayOfTheWeekIndex dayIndex = getWeekIndex(p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.WeekEnum);
                                    objRecurrence = new Recurrence.RelativeYearlyPattern(p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate, month, weekDays[0], dayIndex);
                                }
                                // Yearly endings are tested in the order NoEndDate, EndAfter (only
                                // with a positive count), then EndBy; there is no start-after-end
                                // fallback here.
                                if (p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.NoEndDate)
                                {
                                    if (p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.NoEndDate == true)
                                        objRecurrence.NeverEnds();
                                }
                                else if (p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.EndAfter)
                                {
                                    if (p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.Occurrence > 0)
                                    {
                                        objRecurrence.NumberOfOccurrences = p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.Occurrence;
                                    }
                                }
                                else if (p_sysAppointmentItem.RecurrenceObject.YearlyRecurrence.EndBy)
                                {
                                    objRecurrence.StartDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceStartDate;
                                    objRecurrence.EndDate = p_sysAppointmentItem.RecurrenceObject.RecurrenceEndDate;
                                }
                            }
                            break;
                        // Undefined leaves the pattern null, so the appointment is saved without
                        // recurrence.
                        case RecType.Undefined: break;

                    }
                }
            }
            catch (Exception Ex)
            {
                // Returns whatever was built before the error, which may be a pattern whose end is
                // not yet set.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return objRecurrence;
        }

        /// <summary>
        /// Task counterpart of setRecurrenceForAppointment, with the same mappings. It differs in
        /// four ways: monthly by-day uses the start's date part, monthly EndAfter also requires a
        /// positive count, monthly EndBy cuts the end to its date, and weekly and yearly patterns
        /// copy set start and end dates before choosing the end rule.
        /// </summary>
        private Recurrence setRecurrenceForTask(TaskItem p_sysTaskItem)
        {
            string methodName = "setRecurrenceForTask";
            Recurrence objRecurrence = null;
            DayOfTheWeek[] weekDays = null;
            try
            {
                if (p_sysTaskItem.ObjectRecurrence != null)
                {
                    switch (p_sysTaskItem.ObjectRecurrence.RecurrencePattern)
                    {
                        case RecType.Daily:
                            // Daily patterns follow the same interval and end rules as
                            // appointments.
                            if (p_sysTaskItem.ObjectRecurrence.DailyRecurrence.Interval > 0)
                                objRecurrence = new Recurrence.DailyPattern(p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate, p_sysTaskItem.ObjectRecurrence.DailyRecurrence.Interval);
                            else
                                objRecurrence = new Recurrence.DailyPattern();
                            if (p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate != DateTime.MinValue)
                                objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                            if (p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate != DateTime.MinValue)
                                objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate;

                            if ((p_sysTaskItem.ObjectRecurrence.DailyRecurrence.NoEndDate == true)
                                || (p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate > p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate))
                            {
                                if (p_sysTaskItem.ObjectRecurrence.DailyRecurrence.NoEndDate == true)
                                {
                                    objRecurrence.NeverEnds();
                                }
                                else
                                {
                                    if (p_sysTaskItem.ObjectRecurrence.DailyRecurrence.Occurrence > 0)
                                    {
                                        objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.DailyRecurrence.Occurrence;
                                    }
                                }
                            }
                            else if (p_sysTaskItem.ObjectRecurrence.DailyRecurrence.EndAfter == true)
                            {
                                objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.DailyRecurrence.Occurrence;
                            }
                            else if (p_sysTaskItem.ObjectRecurrence.DailyRecurrence.EndBy == true)
                            {
                                objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                                objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate;
                            }
                            break;
                        case RecType.Monthly:
                            {
                                if (p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.RecSubType == RecSubType.Day)
                                {
                                    // The start's time of day is dropped before the pattern is
                                    // built; a non-numeric DayOfMonth throws into the catch.
                                    objRecurrence = new Recurrence.MonthlyPattern(p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate.Date,
                                           p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Interval, int.Parse(p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.DayOfMonth));
                                }
                                else
                                {
                                    weekDays = getWeekDays(p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Week_Day);
                                    DayOfTheWeekIndex dayIndex = getWeekIndex(p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Week);
                                    objRecurrence = new Recurrence.RelativeMonthlyPattern(p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate, p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Interval, weekDays[0], dayIndex);
                                }
                                // An EndAfter with a zero count falls through to the
                                // NoEndDate/start-after-end test, and then to EndBy.
                                if (p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.EndAfter && (p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Occurrence>0))
                                {
                                    objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Occurrence;
                                }
                                else if ((p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.NoEndDate == true) ||
                                    (p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate > p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate))
                                {
                                    if (p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.NoEndDate == true)
                                        objRecurrence.NeverEnds();
                                    else
                                    {
                                        if (p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Occurrence > 0)
                                        {
                                            objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.Occurrence;
                                        }
                                    }
                                }
                                else if (p_sysTaskItem.ObjectRecurrence.MonthlyRecurrence.EndBy)
                                {
                                    objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                                    // The end date is cut to midnight of its own day.
                                    objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate.Date;
                                }
                            }
                            break;
                        case RecType.Weekly:
                            {
                                weekDays = getWeekDays(p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.WeekDays);
                                objRecurrence = new Recurrence.WeeklyPattern(p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate, p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.Interval, weekDays);
                                // Dates are copied before the end rule, so an EndAfter pattern
                                // still carries the source end date when one is set.
                                if (p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate != DateTime.MinValue)
                                    objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                                if (p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate != DateTime.MinValue)
                                    objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate;
                                if ((p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.NoEndDate == true) ||
                                    (p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate > p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate))
                                {
                                    if (p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.NoEndDate == true)
                                    {
                                        objRecurrence.NeverEnds();
                                    }
                                    else
                                    {
                                        if (p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.Occurrence > 0)
                                        {
                                            objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.Occurrence;
                                        }
                                    }
                                }
                                else if (p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.EndAfter == true)
                                {
                                    objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.Occurrence;
                                }
                                else if (p_sysTaskItem.ObjectRecurrence.WeeklyRecurrence.EndBy == true)
                                {
                                    objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                                    objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate;
                                }
                            }
                            break;
                        case RecType.Yearly:
                            {
                                Month month = default(Month);
                                month = setMonthForAppointment(p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.MonthOfYearEnum);
                                if (p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.RecSubType == RecSubType.Day)
                                {
                                    objRecurrence = new Recurrence.YearlyPattern(p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate, month, int.Parse(p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.DayOfMonth));
                                }
                                else
                                {
                                    weekDays = getWeekDays(p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.WeekDaysEnum.ToString());
                                    DayOfTheWeekIndex dayIndex = getWeekIndex(p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.WeekEnum);
                                    objRecurrence = new Recurrence.RelativeYearlyPattern(p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate, month, weekDays[0], dayIndex);
                                }
                                // Start and end are copied before the end rule; EndBy sets them
                                // again with the same values.
                                if (p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate != DateTime.MinValue)
                                    objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                                if (p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate != DateTime.MinValue)
                                    objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate;

                                if (p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.NoEndDate)
                                {
                                    if (p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.NoEndDate == true)
                                        objRecurrence.NeverEnds();
                                }
                                else if (p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.EndAfter)
                                {
                                    if (p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.Occurrence > 0)
                                    {
                                        objRecurrence.NumberOfOccurrences = p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.Occurrence;
                                    }
                                }
                                else if (p_sysTaskItem.ObjectRecurrence.YearlyRecurrence.EndBy)
                                {
                                    objRecurrence.StartDate = p_sysTaskItem.ObjectRecurrence.RecurrenceStartDate;
                                    objRecurrence.EndDate = p_sysTaskItem.ObjectRecurrence.RecurrenceEndDate;
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return objRecurrence;
        }

        /// <summary>
        /// Maps the source month enum to the EWS Month enum one to one. An unmatched value returns
        /// default(Month). The method is static, so it logs through the static logger.
        /// </summary>
        private static Month setMonthForAppointment(TORTEZA.SysMessagingItems.Months p_Months)
        {
            string methodName = "setMonthForAppointment";
            Month month = default(Month);
            try
            {
                switch (p_Months)
                {
                    case Months.JANUARY:
                        month = Month.January;
                        break;
                    case Months.FEBRUARY:
                        month = Month.February;
                        break;
                    case Months.MARCH:
                        month = Month.March;
                        break;
                    case Months.APRIL:
                        month = Month.April;
                        break;
                    case Months.MAY:
                        month = Month.May;
                        break;
                    case Months.JUNE:
                        month = Month.June;
                        break;
                    case Months.JULY:
                        month = Month.July;
                        break;
                    case Months.AUGUST:
                        month = Month.August;
                        break;
                    case Months.SEPTEMBER:
                        month = Month.September;
                        break;
                    case Months.OCTOBER:
                        month = Month.October;
                        break;
                    case Months.NOVEMBER:
                        month = Month.November;
                        break;
                    case Months.DECEMBER:
                        month = Month.December;
                        break;
                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return month;
        }

        /// <summary>
        /// Maps 1 to 4 to First through Fourth, and 5 to Last. Any other number, including 0,
        /// yields First.
        /// </summary>
        private DayOfTheWeekIndex getWeekIndex(int p_WeekIndex)
        {
            string methodName = "getWeekIndex";
            DayOfTheWeekIndex dayOfTheWeekIndex = DayOfTheWeekIndex.First;
            try
            {
                switch (p_WeekIndex)
                {
                    case 1:
                        dayOfTheWeekIndex = DayOfTheWeekIndex.First;
                        break;
                    case 2:
                        dayOfTheWeekIndex = DayOfTheWeekIndex.Second;
                        break;
                    case 3:
                        dayOfTheWeekIndex = DayOfTheWeekIndex.Third;
                        break;
                    case 4:
                        dayOfTheWeekIndex = DayOfTheWeekIndex.Fourth;
                        break;
                    case 5:
                        dayOfTheWeekIndex = DayOfTheWeekIndex.Last;
                        break;
                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return dayOfTheWeekIndex;
        }

        /// <summary>
        /// Turns a semicolon-separated list of day names into an EWS weekday array of the same
        /// length. "DayOfWeek.Monday;friday" gives Monday and Friday. A name that is neither
        /// capitalised nor all lower case, such as "MONDAY", leaves its slot at
        /// default(DayOfTheWeek). A null or empty input returns null.
        /// </summary>
        private DayOfTheWeek[] getWeekDays(string p_WeekDays)
        {
            DayOfTheWeek[] weekDays = null;
            int no_of_weekdays_Selected = 0;
            string weekName = "";
            try
            {
                if (string.IsNullOrEmpty(p_WeekDays))
                {
                    return weekDays;
                }
                string[] strarr = new string[] { ";" };
                // Empty parts are removed, so "Monday;;Friday" gives an array of two.
                string[] arrWeekName = p_WeekDays.Split(strarr, StringSplitOptions.RemoveEmptyEntries);
                no_of_weekdays_Selected = arrWeekName.Length;
                weekDays = new DayOfTheWeek[no_of_weekdays_Selected];
                for (int i = 0; i < no_of_weekdays_Selected; i++)
                {
                    weekName = arrWeekName[i].ToString();
                    try
                    {
                        // A "DayOfWeek." prefix is cut off by taking the text after the first dot.
                        if (weekName.Contains("DayOfWeek."))
                        {
                            string[] temp = null;
                            temp = weekName.Split('.');
                            weekName = temp[1];
                        }
                    }
                    catch (Exception)
                    {
                    }
                    switch (weekName)
                    {
                        case "Monday":
                        case "monday":
                            weekDays[i] = DayOfTheWeek.Monday;
                            break;
                        case "Tuesday":
                        case "tuesday":
                            weekDays[i] = DayOfTheWeek.Tuesday;
                            break;
                        case "Wednesday":
                        case "wednesday":
                            weekDays[i] = DayOfTheWeek.Wednesday;
                            break;

                        case "Thursday":
                        case "thursday":
                            weekDays[i] = DayOfTheWeek.Thursday;
                            break;
                        case "Friday":
                        case "friday":
                            weekDays[i] = DayOfTheWeek.Friday;
                            break;
                        case "Saturday":
                        case "saturday":
                            weekDays[i] = DayOfTheWeek.Saturday;
                            break;
                        case "Sunday":
                        case "sunday":
                            weekDays[i] = DayOfTheWeek.Sunday;
                            break;
                    }
                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", "getWeekDays", Ex);
            }
            return weekDays;
        }

        /// <summary>
        /// Maps a folder type name to an Exchange folder class string; unrecognised names get
        /// IPF.Note. A null or empty input returns an empty string, not IPF.Note.
        /// </summary>
        private string GetFolderType(string p_objFolderType)
        {
            string methodName = "GetFolderType";
            string p_ItemType = "";
            try
            {
                if (! string.IsNullOrEmpty(p_objFolderType))
                {
                    switch (p_objFolderType)
                    {
                        // Only Mail and Contact accept a lower-case spelling; "calendar" or "task"
                        // falls to the IPF.Note default.
                        case "Mail":
                        case "mail":
                            p_ItemType = "IPF.Note";
                            break;
                        case "Calendar":
                            p_ItemType = "IPF.Appointment";
                            break;
                        case "Contact":
                        case "contact":
                            p_ItemType = "IPF.Contact";
                            break;
                        case "Task":
                            p_ItemType = "IPF.Task";
                            break;
                        case "Journal":
                            p_ItemType = "IPF.Journal";
                            break;
                        case "Note":
                            p_ItemType = "IPF.StickyNote";
                            break;
                        default:
                            p_ItemType = "IPF.Note";
                            break;
                    }
                }
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            return p_ItemType;
        }

        /// <summary>
        /// Installed process-wide by Authenticate. It accepts a server certificate only when the
        /// platform reported no SSL policy errors for it.
        /// </summary>
        private bool RemoteCertificateValidationCallback(
            object sender,
            System.Security.Cryptography.X509Certificates.X509Certificate certificate,
            System.Security.Cryptography.X509Certificates.X509Chain chain,
            System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Accepts a redirection only when the URL equals the Office 365 EWS address exactly; the
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        private bool RedirectionUrlValidationCallback(String redirectionUrl)
        {
            return redirectionUrl == "https://outlook.office.com/EWS/Exchange.asmx";
        }

        /// <summary>
        /// Replays the failed-item file. It reads m_noOfSerItem records in the order written and
        /// hands each to the event, stopping early when isExportStopped is set. The file is deleted
        /// afterwards in every case once reading has started, so records not yet read when the stop
        /// flag is seen, or when an error occurs, are lost.
        /// </summary>
        internal bool DeSerializeObjects(string SerializeobjPath)
        {
            string methodName = "DeSerializeObjects";
            bool isSuccess = false;
            BinaryFormatter formatter = null;
            Stream stream = null;
            try
            {
                formatter = new BinaryFormatter();
                // A missing file returns false at once, and nothing is deleted or raised.
                if (!File.Exists(SerializeobjPath))
                    return false;
                stream = File.Open(SerializeobjPath, FileMode.Open);
            }
            catch (Exception Ex)
            {
                // An open failure is only logged. The stream stays null, so the first Deserialize
                // throws into the next catch, and the file is still deleted.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }

            try
            { 
                // The loop count comes from m_noOfSerItem, not from the file. If the file holds
                // fewer records, the next Deserialize throws and the loop ends in the catch.
                for (int i = 0; i < m_noOfSerItem ; i++)
                {
                    // The flag is checked before each record, so a handler that is already running
                    // completes before the stop takes effect.
                    if (!isExportStopped)
                    {
                        m_objSerializeParams = (SerializeParams)formatter.Deserialize(stream);
                        if (eve_ExportDeserialisedObj != null)
                        {
                            // The handler runs synchronously. A slow subscriber delays reading the
                            // next record, and an exception from it ends the replay.
                            m_isItemDeSerialised = true;
                            eve_ExportDeserialisedObj(m_objSerializeParams);
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // True only when every record up to the count, or up to a stop, was read and
                // handled without an exception.
                isSuccess = true;
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            finally
            {
                // The stream is closed before the delete so that the file is no longer open when
                // it is removed.
                if (stream != null)
                    stream.Close();
                if (File.Exists(SerializeobjPath))
                {
                    File.Delete(SerializeobjPath);
                }
            }
              

            return isSuccess;
        }

        /// <summary>
        /// Appends one record for an item that failed to export, creating the file on first use,
        /// and increments m_noOfSerItem on success. Records are concatenated, and
        /// DeSerializeObjects reads them back in the same order.
        /// </summary>
        internal bool SerializeFailedObject(string SerializeobjPath,SerializeParams p_ObjSerializeParam)
        {
            string methodName = "SerializeFailedObject";
            bool isSuccess = false;
            // Set before any validation, so even a call with an empty path leaves the engine
            // marked as paused.
            m_IsPaused = true;
            BinaryFormatter formatter;
            Stream stream = null;
            formatter = null;
            try
            {
                formatter = new BinaryFormatter();
                // An empty path is logged and rejected without touching any counter.
                if (string.IsNullOrEmpty(SerializeobjPath))
                {
                    m_objLogFile.LogError("Office365Engine", methodName, "SerializeobjPath is empty");
                    return false;
                }

                // A new file is created on the first failure; later failures open it in Append
                // mode, so records follow one another and earlier ones are not overwritten.
                if (!File.Exists(SerializeobjPath))
                {
                    stream = File.Open(SerializeobjPath, FileMode.OpenOrCreate);
                }
                else
                {
                    stream = File.Open(SerializeobjPath, FileMode.Append);
                }
            }
            catch (Exception Ex)
            {
                // An open failure is only logged. Serialize then throws on the null stream, the
                // next catch logs again, and false is returned.
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }

            try
            {
                formatter.Serialize(stream, p_ObjSerializeParam);
                // The count grows only after a successful write, so it always equals the number of
                // records this instance has appended.
                m_noOfSerItem = m_noOfSerItem + 1;
                isSuccess = true;
                m_isItemSerialised = true;
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }
            finally
            {
                // Closing after each record leaves the file complete on disk between failures, so
                // it can be reopened for append or read back.
                if (stream != null)
                    stream.Close();
            }
            return isSuccess;
        }

        /// <summary>
        /// Sets the stop flag read by DeSerializeObjects between records and always returns true;
        /// the flag is not cleared anywhere in this class.
        /// </summary>
        internal bool StopExportProcess()
        {
            string methodName = "StopExportProcess";
            bool isSuccess = false;

            try
            {
                isExportStopped = true;
                isSuccess = true;
            }
            catch (Exception Ex)
            {
                m_objLogFile.LogError("Office365Engine", methodName, Ex);
            }

            return isSuccess;
        }
    }
}
