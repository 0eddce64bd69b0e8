/*
 * Exercises MailManipulator and TraceListener against real files. An RTF string is turned into
 * HTML. A Mail built by CreateMail is written to a temporary path as EML and as MSG, then read
 * back with MimeKit or MsgReader to check its subject, recipient addresses and attachment. The
 * trace test checks that Trace writes its text to the type path plus ".xml", and that a second
 * Trace call still returns normally while that file is held open by another handle.
 */
using System.IO;
using System.Linq;
using MimeKit;
using TORTEZA.MessagingHelper;
using TORTEZA.SysMessagingItems;
using Xunit;

namespace Office365EWSWriter.Tests
{
    public class MailManipulatorTests
    {
        /// <summary>
        /// Both writer tests use this same mail. The To field mixes a display-name form with a bare
        /// address, so the read-back checks show that both become plain addresses. The attachment
        /// is expected back as FileName joined to Extension.
        /// </summary>
        private static Mail CreateMail()
        {
            Mail objMail = new Mail { Subject = "Quarterly report", To = "Ann <ann@contoso.com>; bob@contoso.com", SenderEmailAddress = "eve@contoso.com", Body = "See attached." };
            objMail.Attachments.Add(new Attachment { FileName = "figures", Extension = ".csv", AsArray = new byte[] { 49, 44, 50 } });
            return objMail;
        }

        [Fact]
        public void RtfBodyBecomesHtmlWithItsWords()
        {
            string strHtml = new MailManipulator().Convert_RTF_to_HTML_UsingAspose(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Hello \b bold\b0  world\par}");

            Assert.Contains("Hello", strHtml);
            Assert.Contains("bold", strHtml);
            // Only checks that some markup came out, not any particular HTML shape.
            Assert.Contains("<", strHtml);
        }

        [Fact]
        public void MailIsWrittenAsEmlWithSubjectRecipientsAndAttachment()
        {
            Mail objMail = CreateMail();
            // GetTempFileName creates an empty file, so the converter writes over a path that
            // already exists.
            string strPath = Path.GetTempFileName();

            new MailManipulator().convertEmailItemToEml(ref objMail, strPath, Path.GetTempPath());

            MimeMessage objMessage = MimeMessage.Load(strPath);
            Assert.Equal("Quarterly report", objMessage.Subject);
            // The expected addresses follow the order they have in the To string.
            Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com" }, objMessage.To.Mailboxes.Select(m => m.Address));
            MimePart objPart = objMessage.Attachments.OfType<MimePart>().Single();
            Assert.Equal("figures.csv", objPart.FileName);
        }

        [Fact]
        public void MailIsWrittenAsMsgWithSubjectRecipientsAndAttachment()
        {
            Mail objMail = CreateMail();
            string strPath = Path.GetTempFileName();

            new MailManipulator().convertEmailItemToMsg(ref objMail, strPath, Path.GetTempPath());

            using (MsgReader.Outlook.Storage.Message objMessage = new MsgReader.Outlook.Storage.Message(strPath))
            {
                Assert.Equal("Quarterly report", objMessage.Subject);
                Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com" }, objMessage.Recipients.Select(r => r.Email));
                MsgReader.Outlook.Storage.Attachment objAttachment = objMessage.Attachments.Cast<MsgReader.Outlook.Storage.Attachment>().Single();
                Assert.Equal("figures.csv", objAttachment.FileName);
                // Unlike the EML test, this one also compares the attachment bytes with those set
                // in CreateMail.
                Assert.Equal(new byte[] { 49, 44, 50 }, objAttachment.Data);
            }
        }

        [Fact]
        public void TraceWritesTheMessageToAnXmlFileNamedByItsType()
        {
            string strType = Path.Combine(Path.GetTempPath(), "EwsRequest");

            new TraceListener().Trace(strType, "<Envelope/>");

            Assert.Equal("<Envelope/>", File.ReadAllText(strType + ".xml"));
            // The handle opened with FileShare.None locks the file, so the second Trace meets a
            // file it cannot open; the test passes only if that call does not throw.
            using (new FileStream(strType + ".xml", FileMode.Open, FileAccess.Read, FileShare.None))
                new TraceListener().Trace(strType, "<Held/>");
        }
    }
}
