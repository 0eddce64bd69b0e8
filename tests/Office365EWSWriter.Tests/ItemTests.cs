using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MimeKit;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using Xunit;

namespace Office365EWSWriter.Tests
{
    public class ItemTests
    {
        /// <summary>Adds the folder and the item through a new writer, and returns what the stand-in stored.</summary>
        private static XElement Export(StandInMailbox p_objMailbox, FolderType p_enmFolderType, GenericMessageItem p_objItem, List<ItemInfo> p_objSucceeded = null)
        {
            // Each call makes its own writer, so the handler subscribed below counts only this
            // item's events.
            Office365EWSWriter objWriter = p_objMailbox.CreateWriter();
            // A caller may pass its own list to inspect the ItemInfo afterwards, as the
            // distribution list test does with its Subject.
            List<ItemInfo> objSucceeded = p_objSucceeded ?? new List<ItemInfo>();
            objWriter.OnExportSuccess += objSucceeded.Add;
            Folder objFolder = new Folder { m_folderPath = @"\Mailbox\Items", m_strMailboxName = "Mailbox", m_FolderType = p_enmFolderType };

            // The folder is created through the writer before the item goes in, and both calls
            // must return true, so a failed folder creation is reported here rather than as a
            // missing item.
            Assert.True(objWriter.AddFolder(objFolder));
            Assert.True(objWriter.AddItem(objFolder, new CreateParams { objGenericMsgItem = p_objItem }));

            // One item must raise exactly one success event; a missing or repeated event fails
            // here before the stored XML is examined.
            Assert.Single(objSucceeded);
            return p_objMailbox.Items("Mailbox/Items").Single();
        }

        private static string[] Values(XElement p_objItem, string p_strProperty)
        {
            return p_objItem.Element(p_strProperty).Descendants().Where(p_objValue => !p_objValue.HasElements).Select(p_objValue => p_objValue.Value).ToArray();
        }

        [Fact]
        public void MailFromEmlIsStoredWithItsMimeContentAndOverridesAndTheEmlIsDeleted()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                string strEmlPath = Path.Combine(objMailbox.TempPath, "mail.eml");
                // The EML's own subject and To differ from the item's fields, so the assertions
                // below can tell which side wins.
                File.WriteAllText(strEmlPath, "From: eve@contoso.com\r\nTo: old@contoso.com\r\nSubject: Original\r\n\r\nBody text\r\n");
                byte[] bytEml = File.ReadAllBytes(strEmlPath);
                Mail objMail = new Mail { m_strEMLFilePath = strEmlPath, Subject = "Overridden", To = "ann@contoso.com;bob@contoso.com", SenderEmailAddress = "eve@contoso.com", Categories = "Work, Private" };

                XElement objStored = Export(objMailbox, FolderType.Mail, objMail);

                // The MIME content must be the file's bytes unchanged, while Subject, recipients,
                // sender and categories come from the item's fields; "Work, Private" is expected
                // to split on the comma with the space trimmed.
                Assert.Equal(bytEml, Convert.FromBase64String(objStored.Element("MimeContent").Element("Content").Value));
                Assert.Equal("Overridden", (string)objStored.Element("Subject"));
                Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com" }, Values(objStored, "ToRecipients"));
                Assert.Equal(new[] { "eve@contoso.com" }, Values(objStored, "Sender"));
                Assert.Equal(new[] { "Work", "Private" }, Values(objStored, "Categories"));
                // After a successful export the EML is expected to be deleted; the failure test
                // below expects it kept.
                Assert.False(File.Exists(strEmlPath));
            }
        }

        [Fact]
        public void MailFromFieldsIsStoredWithBodyFlagsAndFileAndEmbeddedAttachments()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Mail objMail = new Mail { Subject = "Figures", To = "ann@contoso.com", HTMLBody = "<p>See the figures</p>", Importance = 2, UnRead = true, ReceivedDateTime = new DateTime(2026, 12, 1, 8, 0, 0) };
                // Name and Extension are joined, so report plus .txt gives report.txt; the
                // embedded Forwarded with .eml must be readable by MimeKit, and Original.msg,
                // whose name already ends in .msg and which has no Extension, by MsgReader as an
                // Outlook message.
                objMail.Attachments.Add(new Attachment { FileName = "report", Extension = ".txt", AsArray = new byte[] { 52, 50 } });
                objMail.Attachments.Add(new Attachment { FileName = "Forwarded", Extension = ".eml", IsEmbeded = true, EmbeddedMessage = new Mail { Subject = "Inner", To = "bob@contoso.com", Body = "Inner text" } });
                objMail.Attachments.Add(new Attachment { FileName = "Original.msg", IsEmbeded = true, EmbeddedMessage = new Mail { Subject = "Inner msg", To = "bob@contoso.com", Body = "Inner text" } });

                XElement objStored = Export(objMailbox, FolderType.Mail, objMail);

                Assert.Equal("<p>See the figures</p>", (string)objStored.Element("Body").Element("Text"));
                Assert.Equal("HTML", (string)objStored.Element("Body").Element("BodyType"));
                // Importance 2 is expected as High and UnRead true as IsRead false; an extended
                // property with tag 3590 only has to be present.
                Assert.Equal("High", (string)objStored.Element("Importance"));
                Assert.Equal("false", (string)objStored.Element("IsRead"));
                Assert.Contains(objStored.Element("ExtendedProperties").Elements(), p_objProperty => (string)p_objProperty.Element("PropertyDefinition").Element("Tag") == "3590");
                Dictionary<string, byte[]> objAttachments = objStored.Element("Attachments").Elements()
                    .ToDictionary(p_objAttachment => (string)p_objAttachment.Element("Name"), p_objAttachment => Convert.FromBase64String(p_objAttachment.Element("Content").Value));
                // The stored attachments must keep the order in which they were added to the item.
                Assert.Equal(new[] { "report.txt", "Forwarded.eml", "Original.msg" }, objAttachments.Keys);
                Assert.Equal(new byte[] { 52, 50 }, objAttachments["report.txt"]);
                Assert.Equal("Inner", MimeMessage.Load(new MemoryStream(objAttachments["Forwarded.eml"])).Subject);
                using (MsgReader.Outlook.Storage.Message objMsg = new MsgReader.Outlook.Storage.Message(new MemoryStream(objAttachments["Original.msg"])))
                    Assert.Equal("Inner msg", objMsg.Subject);
            }
        }

        /// <summary>
        /// Runs once with an EML and once without, each naming UTF-8 in a different meta form: the
        /// short charset attribute or an unquoted http-equiv Content-Type.
        /// </summary>
        [Theory]
        [InlineData(true, "<meta charset=\"utf-8\">")]
        [InlineData(false, "<meta http-equiv=Content-Type content=text/html;charset=utf-8>")]
        public void MailHtmlBytesAreDecodedWithTheCharsetThatTheyName(bool p_blnFromEml, string p_strMeta)
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                string strHtml = "<html><head>" + p_strMeta + "</head><body>Grüße</body></html>";
                // The HTML bytes are UTF-8 while InternetCodepage says 1252, so the meta charset
                // must win: read as 1252, the two bytes of ü would become Ã¼ and the asserted text
                // would not match.
                Mail objMail = new Mail { Subject = "Greetings", ByteArrHtmlBody = Encoding.UTF8.GetBytes(strHtml), InternetCodepage = 1252, Categories = "Work", Importance = 2 };
                objMail.Attachments.Add(new Attachment { FileName = "note.txt", AsArray = new byte[] { 49 } });
                if (p_blnFromEml)
                {
                    objMail.m_strEMLFilePath = Path.Combine(objMailbox.TempPath, "mail.eml");
                    File.WriteAllText(objMail.m_strEMLFilePath, "Subject: Greetings\r\n\r\nBody text\r\n");
                }

                XElement objStored = Export(objMailbox, FolderType.Mail, objMail);

                Assert.Equal(strHtml, (string)objStored.Element("Body").Element("Text"));
                Assert.Equal(new[] { "Work" }, Values(objStored, "Categories"));
                Assert.Equal("High", (string)objStored.Element("Importance"));
                // The attachment name is checked only for the item built from fields; with an EML
                // the test makes no claim about attachments.
                if (!p_blnFromEml)
                    Assert.Equal("note.txt", (string)objStored.Element("Attachments").Elements().Single().Element("Name"));
            }
        }

        [Fact]
        public void MailFromFieldsWithAnEmptyHtmlBodyKeepsItsTextBody()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                // Empty HTML and RTF bodies must not displace the text body: the stored body is
                // expected to be the plain Body.
                XElement objStored = Export(objMailbox, FolderType.Mail, new Mail { Subject = "Plain", HTMLBody = "", RTFBody = "", Body = "Plain text" });

                Assert.Equal("Plain text", (string)objStored.Element("Body").Element("Text"));
            }
        }

        [Fact]
        public void MailFromEmlThatCannotBeFilledFailsAndKeepsItsEml()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Office365EWSWriter objWriter = objMailbox.CreateWriter();
                List<ItemInfo> objFailures = new List<ItemInfo>();
                objWriter.OnExportFailure += objFailures.Add;
                Folder objFolder = new Folder { m_folderPath = @"\Mailbox\Items", m_strMailboxName = "Mailbox", m_FolderType = FolderType.Mail };
                string strEmlPath = Path.Combine(objMailbox.TempPath, "mail.eml");
                File.WriteAllText(strEmlPath, "Subject: Unknown codepage\r\n\r\nBody text\r\n");
                Assert.True(objWriter.AddFolder(objFolder));

                // The one-byte HTML body names no charset, so the writer is left with
                // InternetCodepage 12345, which the test, as the EML's subject says, treats as an
                // unknown code page; AddItem must then return false.
                Assert.False(objWriter.AddItem(objFolder, new CreateParams { objGenericMsgItem = new Mail { m_strEMLFilePath = strEmlPath, ByteArrHtmlBody = new byte[] { 60 }, InternetCodepage = 12345 } }));

                // A failure raises exactly one failure event, stores nothing in the folder and
                // leaves the EML in place, unlike the successful EML export above.
                Assert.Single(objFailures);
                Assert.Empty(objMailbox.Items("Mailbox/Items"));
                Assert.True(File.Exists(strEmlPath));
            }
        }

        [Fact]
        public void ContactIsStoredWithNamesAddressesPhonesEmailAndPhoto()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                // Each set field must land in its keyed entry: Email1Address under EmailAddress1,
                // BusinessTelephoneNumber under BusinessPhone, and BusinessAddressCity in the
                // Business physical address.
                ContactItem objContact = new ContactItem { Subject = "Ann Lee", FirstName = "Ann", LastName = "Lee", Email1Address = "ann@contoso.com", BusinessTelephoneNumber = "+1 555 0100", BusinessAddressCity = "Seattle", Body = "Met at the fair" };
                objContact.Attachments.Add(new Attachment { FileName = "photo.jpg", AttachmentContactPhoto = true, AsArray = new byte[] { 1, 2, 3 } });

                XElement objStored = Export(objMailbox, FolderType.Contact, objContact);

                Assert.Equal("Ann", (string)objStored.Element("GivenName"));
                Assert.Equal("Lee", (string)objStored.Element("Surname"));
                Assert.Equal("Met at the fair", (string)objStored.Element("Body").Element("Text"));
                // Picks the single entry of a keyed property, such as the PhoneNumbers entry whose
                // Key is BusinessPhone; Single also fails if that key appears twice.
                Func<string, string, XElement> getEntry = (p_strProperty, p_strKey) => objStored.Element(p_strProperty).Elements().Single(p_objEntry => (string)p_objEntry.Attribute("Key") == p_strKey);
                Assert.Equal("ann@contoso.com", (string)getEntry("EmailAddresses", "EmailAddress1").Element("Address"));
                Assert.Equal("+1 555 0100", (string)getEntry("PhoneNumbers", "BusinessPhone"));
                Assert.Equal("Seattle", (string)getEntry("PhysicalAddresses", "Business").Element("City"));
                // The attachment flagged AttachmentContactPhoto is expected to be the only
                // attachment, marked IsContactPhoto, with its bytes unchanged.
                XElement objPhoto = objStored.Element("Attachments").Elements().Single();
                Assert.Equal("true", (string)objPhoto.Element("IsContactPhoto"));
                Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(objPhoto.Element("Content").Value));
            }
        }

        [Fact]
        public void WeeklyAppointmentIsStoredWithRecurrenceAttendeesAndReminderAndTheIcsIsDeleted()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                string strIcsPath = Path.Combine(objMailbox.TempPath, "meeting.ics");
                File.WriteAllText(strIcsPath, "BEGIN:VCALENDAR\r\nEND:VCALENDAR\r\n");
                // To is separated by "; " and is expected to give two trimmed attendees; Resources
                // goes to the Resources list and BusyStatus 2 is expected as Busy.
                AppointmentItem objAppointment = new AppointmentItem
                {
                    Subject = "Weekly sync", Location = "Room 1", ICSPath = strIcsPath, Start = new DateTime(2026, 12, 14, 9, 0, 0), End = new DateTime(2026, 12, 14, 10, 0, 0),
                    To = "ann@contoso.com; bob@contoso.com", Resources = "room1@contoso.com", ReminderSet = true, ReminderMinutesBeforeStart = 15, BusyStatus = 2, IsRecurring = true,
                    RecurrenceObject = new RecurrenceDetails
                    {
                        RecurrencePattern = RecType.Weekly, RecurrenceStartDate = new DateTime(2026, 12, 14), RecurrenceEndDate = new DateTime(2027, 3, 1),
                        WeeklyRecurrence = new WeeklyRecurrence { Interval = 1, WeekDays = "Monday;Thursday", EndAfter = true, Occurrence = 10 },
                    },
                };

                XElement objStored = Export(objMailbox, FolderType.Calendar, objAppointment);

                XElement objRecurrence = objStored.Element("Recurrence");
                // "Monday;Thursday" is expected to split into two DaysOfTheWeek entries, and
                // EndAfter with Occurrence 10 to give NumberOfOccurrences 10 even though
                // RecurrenceEndDate is also set.
                Assert.Equal("WeeklyPattern", (string)objRecurrence.Attribute("Type"));
                Assert.Equal(new[] { "Monday", "Thursday" }, Values(objRecurrence, "DaysOfTheWeek"));
                Assert.Equal("10", (string)objRecurrence.Element("NumberOfOccurrences"));
                Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com" }, Values(objStored, "RequiredAttendees"));
                Assert.Equal(new[] { "room1@contoso.com" }, Values(objStored, "Resources"));
                Assert.Equal("Busy", (string)objStored.Element("LegacyFreeBusyStatus"));
                Assert.Equal("15", (string)objStored.Element("ReminderMinutesBeforeStart"));
                Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), (DateTime)objStored.Element("Start"));
                // Like the EML, the ICS file is expected to be deleted once the appointment is
                // stored.
                Assert.False(File.Exists(strIcsPath));
            }
        }

        [Fact]
        public void AllDayAppointmentStartsAtMidnightAndIsUpdatedAsAllDayAfterSaving()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                // Both times carry 13:30, and an all-day event is expected to have them cut to
                // midnight: 24 December 13:30 becomes 24 December 00:00, and 25 December 13:30
                // becomes 25 December 00:00.
                AppointmentItem objAppointment = new AppointmentItem { Subject = "Holiday", AllDayEvent = true, Start = new DateTime(2026, 12, 24, 13, 30, 0), End = new DateTime(2026, 12, 25, 13, 30, 0) };

                XElement objStored = Export(objMailbox, FolderType.Calendar, objAppointment);

                Assert.Equal("true", (string)objStored.Element("IsAllDayEvent"));
                Assert.Equal(new DateTime(2026, 12, 24), (DateTime)objStored.Element("Start"));
                Assert.Equal(new DateTime(2026, 12, 25), (DateTime)objStored.Element("End"));
            }
        }

        [Fact]
        public void TaskIsStoredWithStatusRecurrenceAndCompletionDate()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                // IN_PROGRESS is expected as InProgress, and PercentComplete 50 and DateCompleted
                // are expected as given even though the status is not completed.
                TaskItem objTask = new TaskItem
                {
                    Subject = "File report", Status = Status.IN_PROGRESS, DueDate = new DateTime(2026, 12, 31), DateCompleted = new DateTime(2026, 12, 20), PercentComplete = 50, IsRecurring = true,
                    ObjectRecurrence = new RecurrenceDetails
                    {
                        RecurrencePattern = RecType.Monthly, RecurrenceStartDate = new DateTime(2026, 12, 15),
                        MonthlyRecurrence = new MonthlyRecurrence { RecSubType = RecSubType.Day, DayOfMonth = "15", Interval = 1, NoEndDate = true },
                    },
                };

                XElement objStored = Export(objMailbox, FolderType.Task, objTask);

                Assert.Equal("InProgress", (string)objStored.Element("Status"));
                Assert.Equal(new DateTime(2026, 12, 20), (DateTime)objStored.Element("CompleteDate"));
                Assert.Equal("50", (string)objStored.Element("PercentComplete"));
                Assert.Equal("MonthlyPattern", (string)objStored.Element("Recurrence").Attribute("Type"));
                Assert.Equal("15", (string)objStored.Element("Recurrence").Element("DayOfMonth"));
                // NoEndDate must leave out NumberOfOccurrences entirely, while RecSubType Day with
                // DayOfMonth "15" is expected as a MonthlyPattern on day 15.
                Assert.Null(objStored.Element("Recurrence").Element("NumberOfOccurrences"));
            }
        }

        [Fact]
        public void DistributionListIsStoredWithMembersBodyAndCategories()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                // No Subject is set, so the success event's Subject is expected to come from
                // DLName; "Work,Team", without a space, must still split into two categories.
                DistListItem objList = new DistListItem { DLName = "Team", Body = "Everyone", Categories = "Work,Team" };
                objList.Members.Add(new DistListEntry { Name = "Ann", EmailID = "ann@contoso.com" });
                objList.Members.Add(new DistListEntry { Name = "Bob", EmailID = "bob@contoso.com" });

                List<ItemInfo> objSucceeded = new List<ItemInfo>();
                XElement objStored = Export(objMailbox, FolderType.Contact, objList, objSucceeded);

                Assert.Equal("Team", objSucceeded.Single().Subject);

                Assert.Equal("Team", (string)objStored.Element("DisplayName"));
                Assert.Equal("Everyone", (string)objStored.Element("Body").Element("Text"));
                // Each member contributes its name and then its address, so two members give four
                // values in that order.
                Assert.Equal(new[] { "Ann", "ann@contoso.com", "Bob", "bob@contoso.com" }, Values(objStored, "Members"));
                Assert.Equal(new[] { "Work", "Team" }, Values(objStored, "Categories"));
            }
        }
    }
}
