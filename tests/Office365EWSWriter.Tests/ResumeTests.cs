/*
 * Tests Office365EWSWriter.Resume against a StandInMailbox. FailOneMail adds the inbox, stops the
 * server so that one AddItem fails, then starts the server again. Each test then checks which
 * export events were raised and what the store holds. Resume must send the failed mail once the
 * server is back and store the original EML bytes. It must also raise OnExportCompleted when
 * nothing was kept, and send nothing after StopMailboxWriter. The thread-pool case runs through
 * WriterTests.RunWithThreadCount in a separate AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using Xunit;

namespace Office365EWSWriter.Tests
{
    public class ResumeTests
    {
        /// <summary>Adds the inbox, then a mail from an EML while the stand-in is down, and starts the stand-in again.</summary>
        private static Office365EWSWriter FailOneMail(StandInMailbox p_objMailbox, List<string> p_objEvents, out byte[] p_bytEml)
        {
            Office365EWSWriter objWriter = p_objMailbox.CreateWriter();
            // Handlers are attached before any work, so the failure from AddItem is the first
            // entry in the list.
            objWriter.OnExportSuccess += p_objInfo => p_objEvents.Add("success " + p_objInfo.Subject);
            objWriter.OnExportFailure += p_objInfo => p_objEvents.Add("failure");
            objWriter.OnExportCompleted += () => p_objEvents.Add("completed");
            // The folder is added while the server is running; only the item write happens while
            // it is down.
            Assert.True(objWriter.AddFolder(WriterTests.MailFolder));
            string strEmlPath = Path.Combine(p_objMailbox.TempPath, "mail.eml");
            File.WriteAllText(strEmlPath, "From: eve@contoso.com\r\nTo: ann@contoso.com\r\nSubject: Late\r\n\r\nBody text\r\n");
            // These bytes are kept so the caller can compare them with the MIME content the server
            // stores after Resume.
            p_bytEml = File.ReadAllBytes(strEmlPath);

            p_objMailbox.Stop();
            // AddItem returns false because the server is stopped, and it raises the single
            // "failure" event that every caller expects first.
            Assert.False(objWriter.AddItem(WriterTests.MailFolder, new CreateParams { objGenericMsgItem = new Mail { m_strEMLFilePath = strEmlPath, Subject = "Late" } }));
            p_objMailbox.Start();
            return objWriter;
        }

        [Fact]
        public void ResumeExportsAMailThatFailedWhileTheServerWasDown()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                List<string> objEvents = new List<string>();
                byte[] bytEml;
                Office365EWSWriter objWriter = FailOneMail(objMailbox, objEvents, out bytEml);

                Assert.True(objWriter.Resume());

                // For this run the expected list has no "completed" entry, unlike the pool-thread
                // case below.
                Assert.Equal(new[] { "failure", "success Late" }, objEvents);
                XElement objStored = Assert.Single(objMailbox.Items("Mailbox/Inbox"));
                // The stored item keeps MimeContent/Content as base64 text. Decoding it must give
                // back exactly the bytes of the EML file written in FailOneMail.
                Assert.Equal(bytEml, Convert.FromBase64String(objStored.Element("MimeContent").Element("Content").Value));
            }
        }

        [Fact]
        public void ResumeOnThePoolsThreadsRaisesExportCompletedAfterTheLastItem()
        {
            // RunWithThreadCount sets ThreadCount to "2" in a new domain's config. With that
            // setting the "completed" event follows the resumed success.
            Assert.Equal(new[] { "failure", "success Late", "completed" }, WriterTests.RunWithThreadCount("2", p_objExport => p_objExport.Resume()));
        }

        [Fact]
        public void ResumeWithNothingSavedRaisesExportCompleted()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Office365EWSWriter objWriter = objMailbox.CreateWriter();
                bool blnCompleted = false;
                objWriter.OnExportCompleted += () => blnCompleted = true;

                // Resume returns true and raises OnExportCompleted even when no failed item was
                // kept.
                Assert.True(objWriter.Resume());

                Assert.True(blnCompleted);
            }
        }

        [Fact]
        public void StopMailboxWriterReturnsTrueAndAResumeAfterItExportsNothing()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                List<string> objEvents = new List<string>();
                byte[] bytEml;
                Office365EWSWriter objWriter = FailOneMail(objMailbox, objEvents, out bytEml);

                // Resume still runs after StopMailboxWriter but sends nothing, so only the
                // original failure is recorded and the inbox stays empty.
                Assert.True(objWriter.StopMailboxWriter());
                objWriter.Resume();

                Assert.Equal(new[] { "failure" }, objEvents);
                Assert.Empty(objMailbox.Items("Mailbox/Inbox"));
            }
        }
    }
}
