using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;
using Xunit;

namespace Office365EWSWriter.Tests
{
    public class WriterTests
    {
        internal static Folder MailFolder = new Folder { m_folderPath = @"\Mailbox\Inbox", m_strMailboxName = "Mailbox", m_FolderType = FolderType.Mail };

        [Fact]
        public void ConnectSignsTheAdminInWithAndWithoutImpersonation()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Assert.NotNull(objMailbox.CreateWriter());
                Assert.True(Directory.Exists(objMailbox.FolderPath("", StandInMailbox.ADMIN)));

                Office365EWSWriter objWriter = objMailbox.CreateWriter("user@contoso.com");
                Assert.NotNull(objWriter);
                Assert.True(objWriter.AddFolder(MailFolder));
                Assert.True(Directory.Exists(objMailbox.FolderPath(@"Mailbox/Inbox", "user@contoso.com")));
                Assert.False(Directory.Exists(objMailbox.FolderPath("Mailbox", StandInMailbox.ADMIN)));
            }
        }

        [Fact]
        public void ConnectGivesNullForAWrongTokenANullParameterOrNoTempPath()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                TORTEZA.ADExchangeManager.ADOperations.tokenMapping[StandInMailbox.ADMIN] = "wrong-token";
                Assert.Null(objMailbox.CreateWriter());
                Assert.False(Directory.Exists(objMailbox.StorePath));

                Assert.Null(new Office365EWSFactory().CreateInstance(null));
                Assert.Null(new Office365EWSFactory().CreateInstance(new CreateMailboxWriterParams { tempPath = "" }));
            }
        }

        [Fact]
        public void AddFolderCreatesEachLevelWithTheFolderClassAndReusesExistingFolders()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Folder objFolder = new Folder { m_folderPath = @"\Mailbox\Inbox\Meetings", m_strMailboxName = "Mailbox", m_FolderType = FolderType.Calendar };

                Assert.True(objMailbox.CreateWriter().AddFolder(objFolder));
                Office365EWSWriter objSecondWriter = objMailbox.CreateWriter();
                Assert.True(objSecondWriter.AddFolder(objFolder));
                Assert.True(objSecondWriter.AddItem(objFolder, new CreateParams { objGenericMsgItem = new AppointmentItem { Subject = "Standup" } }));

                Func<string, string> getFolderClass = p_strPath => (string)XElement.Load(Path.Combine(objMailbox.FolderPath(p_strPath), "folder.xml")).Element("FolderClass");
                Assert.Equal("IPF.Note", getFolderClass("Mailbox"));
                Assert.Equal("IPF.Appointment", getFolderClass("Mailbox/Inbox"));
                Assert.Equal("IPF.Appointment", getFolderClass("Mailbox/Inbox/Meetings"));
                Assert.Single(Directory.GetDirectories(objMailbox.FolderPath("")));
                Assert.Single(Directory.GetDirectories(objMailbox.FolderPath("Mailbox")));
                Assert.Equal("Standup", (string)objMailbox.Items("Mailbox/Inbox/Meetings").Single().Element("Subject"));
                Assert.False(objSecondWriter.AddFolder(new Folder { m_folderPath = "" }));
            }
        }

        [Fact]
        public void AnItemWhoseFolderWasNeverAddedFailsAndIsNotStored()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Office365EWSWriter objWriter = objMailbox.CreateWriter();
                List<ItemInfo> objFailures = new List<ItemInfo>();
                objWriter.OnExportFailure += objFailures.Add;

                Assert.False(objWriter.AddItem(MailFolder, new CreateParams { objGenericMsgItem = new Mail { Subject = "Lost" } }));

                Assert.Single(objFailures);
                Assert.DoesNotContain(Directory.GetFiles(objMailbox.FolderPath(""), "*.xml", SearchOption.AllDirectories), p_strFile => !p_strFile.EndsWith("folder.xml"));
            }
        }

        [Fact]
        public void WithThreadCountAboveOneItemsAreExportedOnThePoolsThreads()
        {
            string strConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            XDocument objConfig = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            objConfig.Descendants("add").Single(p_objSetting => (string)p_objSetting.Attribute("key") == "ThreadCount").SetAttributeValue("value", "2");
            objConfig.Save(strConfigPath);
            AppDomain objDomain = AppDomain.CreateDomain("ThreadCount 2", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = strConfigPath });
            try
            {
                ThreadedExport objExport = (ThreadedExport)objDomain.CreateInstanceAndUnwrap(typeof(ThreadedExport).Assembly.FullName, typeof(ThreadedExport).FullName);

                Assert.Equal(new[] { "Mail 0", "Mail 1", "Mail 2", "Mail 3", "success on pool", "success on pool", "success on pool", "success on pool" }, objExport.Run());
            }
            finally
            {
                AppDomain.Unload(objDomain);
            }
        }
    }

    /// <summary>Exports four mails in the domain that it is created in, and tells what the stand-in stored and where
    /// each event came from.</summary>
    public class ThreadedExport : MarshalByRefObject
    {
        public string[] Run()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Office365EWSWriter objWriter = objMailbox.CreateWriter();
                ConcurrentQueue<string> objEvents = new ConcurrentQueue<string>();
                CountdownEvent objReported = new CountdownEvent(4);
                objWriter.OnExportSuccess += p_objInfo => { objEvents.Enqueue(Thread.CurrentThread.IsThreadPoolThread ? "success on pool" : "success"); objReported.Signal(); };
                objWriter.OnExportFailure += p_objInfo => { objEvents.Enqueue("failure"); objReported.Signal(); };
                objWriter.AddFolder(WriterTests.MailFolder);

                for (int i = 0; i < 4; i++)
                    objWriter.AddItem(WriterTests.MailFolder, new CreateParams { objGenericMsgItem = new Mail { Subject = "Mail " + i, Body = "Text" } });

                objReported.Wait(TimeSpan.FromMinutes(1));
                return objMailbox.Items("Mailbox/Inbox").Select(p_objItem => (string)p_objItem.Element("Subject")).OrderBy(p_strSubject => p_strSubject)
                    .Concat(objEvents).ToArray();
            }
        }
    }
}
