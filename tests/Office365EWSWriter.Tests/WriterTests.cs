/*
 * Tests the writer end to end against StandInMailbox. The cases cover connecting with and without
 * impersonation, connects that fail, folder creation and reuse, items sent to folders never added,
 * and exports on several threads. The threaded tests need a different ThreadCount setting, so
 * RunWithThreadCount copies the current config with that value changed and creates an AppDomain
 * that uses the copy. It then calls a ThreadedExport created inside that domain and unloads the
 * domain afterwards. ThreadedExport returns the stored subjects sorted, then the event labels
 * sorted ordinally, so results can be compared whatever order the threads finish in.
 */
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
        /// <summary>
        /// Shared with ResumeTests and ThreadedExport. The leading backslash path with "Mailbox" as
        /// its first level is stored as msgfolderroot/Mailbox/Inbox.
        /// </summary>
        internal static Folder MailFolder = new Folder { m_folderPath = @"\Mailbox\Inbox", m_strMailboxName = "Mailbox", m_FolderType = FolderType.Mail };

        [Fact]
        public void ConnectSignsTheAdminInWithAndWithoutImpersonation()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Assert.NotNull(objMailbox.CreateWriter());
                // Connecting without impersonation already creates the admin's root folder
                // directory in the store.
                Assert.True(Directory.Exists(objMailbox.FolderPath("", StandInMailbox.ADMIN)));

                Office365EWSWriter objWriter = objMailbox.CreateWriter("user@contoso.com");
                Assert.NotNull(objWriter);
                Assert.True(objWriter.AddFolder(MailFolder));
                // With impersonation the folders go under the impersonated user's mailbox, and the
                // admin's mailbox gets no "Mailbox" folder.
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
                // A wrong token makes CreateWriter return null before anything is written, so the
                // store directory never appears.
                Assert.Null(objMailbox.CreateWriter());
                Assert.False(Directory.Exists(objMailbox.StorePath));

                // A null parameter object, an empty tempPath, or a temp path without user
                // credentials each give null rather than a writer.
                Assert.Null(new Office365EWSFactory().CreateInstance(null));
                Assert.Null(new Office365EWSFactory().CreateInstance(new CreateMailboxWriterParams { tempPath = "" }));
                Assert.Null(new Office365EWSFactory().CreateInstance(new CreateMailboxWriterParams { tempPath = objMailbox.TempPath }));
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

                // Reads the FolderClass element from the folder.xml of a given folder path.
                Func<string, string> getFolderClass = p_strPath => (string)XElement.Load(Path.Combine(objMailbox.FolderPath(p_strPath), "folder.xml")).Element("FolderClass");
                // The top "Mailbox" level gets IPF.Note. Every level below it, Inbox included,
                // gets IPF.Appointment from the Calendar folder being added.
                Assert.Equal("IPF.Note", getFolderClass("Mailbox"));
                Assert.Equal("IPF.Appointment", getFolderClass("Mailbox/Inbox"));
                Assert.Equal("IPF.Appointment", getFolderClass("Mailbox/Inbox/Meetings"));
                // After a second writer adds the same path there is still one directory at each
                // level, so existing folders were reused, not duplicated.
                Assert.Single(Directory.GetDirectories(objMailbox.FolderPath("")));
                Assert.Single(Directory.GetDirectories(objMailbox.FolderPath("Mailbox")));
                Assert.Equal("Standup", (string)objMailbox.Items("Mailbox/Inbox/Meetings").Single().Element("Subject"));
                // An empty folder path is rejected with false.
                Assert.False(objSecondWriter.AddFolder(new Folder { m_folderPath = "" }));

                // Ten sibling folders with "Inbox" in their names are added under Mailbox before a
                // fresh writer adds the Meetings path again.
                for (int i = 0; i < 10; i++)
                    Assert.True(objSecondWriter.AddFolder(new Folder { m_folderPath = @"\Mailbox\Archived Inbox " + i, m_strMailboxName = "Mailbox", m_FolderType = FolderType.Mail }));
                Assert.True(objMailbox.CreateWriter().AddFolder(objFolder));
                Assert.Single(Directory.GetDirectories(objMailbox.FolderPath("")));
                // Even with those siblings, the fresh writer finds the existing Inbox and Meetings
                // folders: the root still has one child and Inbox still has one.
                Assert.Single(Directory.GetDirectories(objMailbox.FolderPath("Mailbox/Inbox")));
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
                // Apart from folder.xml files, no XML file exists anywhere in the store, so the
                // lost item was never written.
                Assert.DoesNotContain(Directory.GetFiles(objMailbox.FolderPath(""), "*.xml", SearchOption.AllDirectories), p_strFile => !p_strFile.EndsWith("folder.xml"));
            }
        }

        [Theory]
        [InlineData("2")]
        [InlineData("5")]
        public void WithThreadCountAboveOneItemsAreExportedOnThePoolsThreads(string p_strThreadCount)
        {
            // Expected result: the four good mails stored, then the sorted events. These are one
            // "failure" for the mail sent to a folder never added, and four successes raised on
            // pool threads. Ordinal sorting puts "failure" before "success on pool".
            Assert.Equal(new[] { "Mail 0", "Mail 1", "Mail 2", "Mail 3", "failure", "success on pool", "success on pool", "success on pool", "success on pool" },
                RunWithThreadCount(p_strThreadCount, p_objExport => p_objExport.Run()));
        }

        /// <summary>Runs a ThreadedExport in a domain whose settings have the given ThreadCount.</summary>
        internal static string[] RunWithThreadCount(string p_strThreadCount, Func<ThreadedExport, string[]> p_objRun)
        {
            string strConfigPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            // The copy starts from this domain's own config file, so every other setting, EWSUrl
            // included, stays the same.
            XDocument objConfig = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            // Single throws unless the config has exactly one ThreadCount entry.
            objConfig.Descendants("add").Single(p_objSetting => (string)p_objSetting.Attribute("key") == "ThreadCount").SetAttributeValue("value", p_strThreadCount);
            objConfig.Save(strConfigPath);
            AppDomain objDomain = AppDomain.CreateDomain("ThreadCount " + p_strThreadCount, null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = strConfigPath });
            try
            {
                // ThreadedExport derives from MarshalByRefObject, so the call runs inside the new
                // domain and only the string array comes back.
                return p_objRun((ThreadedExport)objDomain.CreateInstanceAndUnwrap(typeof(ThreadedExport).Assembly.FullName, typeof(ThreadedExport).FullName));
            }
            finally
            {
                // Unloading in finally drops the domain even when the run throws.
                AppDomain.Unload(objDomain);
            }
        }
    }

    /// <summary>Exports mails in the domain that it is created in, and tells what the stand-in stored and which
    /// events came, from where.</summary>
    public class ThreadedExport : MarshalByRefObject
    {
        public string[] Run()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Office365EWSWriter objWriter = objMailbox.CreateWriter();
                ConcurrentQueue<string> objEvents = new ConcurrentQueue<string>();
                // Five signals are expected: four stored mails and one failure. The one-minute
                // limit on Wait keeps a missing event from hanging the test.
                CountdownEvent objReported = new CountdownEvent(5);
                // The label records whether the event was raised on a thread-pool thread.
                objWriter.OnExportSuccess += p_objInfo => { objEvents.Enqueue(Thread.CurrentThread.IsThreadPoolThread ? "success on pool" : "success"); objReported.Signal(); };
                objWriter.OnExportFailure += p_objInfo => { objEvents.Enqueue("failure"); objReported.Signal(); };
                objWriter.AddFolder(WriterTests.MailFolder);

                for (int i = 0; i < 4; i++)
                    objWriter.AddItem(WriterTests.MailFolder, new CreateParams { objGenericMsgItem = new Mail { Subject = "Mail " + i, Body = "Text" } });
                // This folder was never added and has no mailbox name, so its mail is expected to
                // produce the one failure.
                objWriter.AddItem(new Folder { m_folderPath = @"\Mailbox\Never added" }, new CreateParams { objGenericMsgItem = new Mail { Subject = "Lost", Body = "Text" } });

                objReported.Wait(TimeSpan.FromMinutes(1));
                // Subjects are sorted with the default comparer and events ordinally. This removes
                // any dependence on the order the threads finished.
                return objMailbox.Items("Mailbox/Inbox").Select(p_objItem => (string)p_objItem.Element("Subject")).OrderBy(p_strSubject => p_strSubject)
                    .Concat(objEvents.OrderBy(p_strEvent => p_strEvent, StringComparer.Ordinal)).ToArray();
            }
        }

        /// <summary>Fails a mail while the stand-in is down, then resumes it.</summary>
        public string[] Resume()
        {
            using (StandInMailbox objMailbox = new StandInMailbox())
            {
                Office365EWSWriter objWriter = objMailbox.CreateWriter();
                ConcurrentQueue<string> objEvents = new ConcurrentQueue<string>();
                // The auto-reset event is used twice. The first wait ends on the failure and the
                // second on completion, since the success handler never sets it.
                AutoResetEvent objReported = new AutoResetEvent(false);
                objWriter.OnExportSuccess += p_objInfo => objEvents.Enqueue("success " + p_objInfo.Subject);
                objWriter.OnExportFailure += p_objInfo => { objEvents.Enqueue("failure"); objReported.Set(); };
                objWriter.OnExportCompleted += () => { objEvents.Enqueue("completed"); objReported.Set(); };
                objWriter.AddFolder(WriterTests.MailFolder);

                objMailbox.Stop();
                objWriter.AddItem(WriterTests.MailFolder, new CreateParams { objGenericMsgItem = new Mail { Subject = "Late", Body = "Text" } });
                // The server is restarted only after the failure is reported, which ensures the
                // item really failed while the server was down.
                objReported.WaitOne(TimeSpan.FromMinutes(1));
                objMailbox.Start();
                objWriter.Resume();

                objReported.WaitOne(TimeSpan.FromMinutes(1));
                // ConcurrentQueue keeps enqueue order, so the array shows the order in which
                // events were raised.
                return objEvents.ToArray();
            }
        }
    }
}
