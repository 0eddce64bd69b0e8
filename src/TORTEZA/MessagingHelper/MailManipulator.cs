/*
 * Turns a Mail into an .eml file through MimeKit or an .msg file through MsgKit, and converts RTF
 * bodies to HTML through RtfPipe. Both writers build on the same helpers. Recipients come from the
 * To, CC and BCC strings split at ';' or ','. The HTML body falls back to the converted RTFBody.
 * An attachment name gets the stored Extension when it has none. An attachment with IsEmbeded
 * holding a Mail is nested as a message part in .eml output, and is added as a separate .eml
 * attachment in .msg output. Each public method catches its own exceptions and logs them, so
 * callers never see an error: a failed conversion returns null, and a failed write leaves only a
 * log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Logger;
using MimeKit;
using MsgKit;
using RtfPipe;
using TORTEZA.SysMessagingItems;
using Attachment = TORTEZA.SysMessagingItems.Attachment;

namespace TORTEZA.MessagingHelper
{
    /// <summary>Converts item bodies and writes mails as files. Aspose needs a paid licence, so the conversions use
    /// RtfPipe (RTF to HTML), MimeKit (.eml) and MsgKit (.msg).</summary>
    public class MailManipulator
    {
        /// <summary>
        /// A single static logger is shared by every instance; the empty name selects the default
        /// log file beside the program.
        /// </summary>
        private static ExceptionLogger m_objLogFile = new ExceptionLogger("");

        /// <summary>Returns the HTML of an RTF body, or null when it can't be converted.</summary>
        public string Convert_RTF_to_HTML_UsingAspose(string p_strRtf)
        {
            try
            {
                return Rtf.ToHtml(p_strRtf);
            }
            catch (Exception ex)
            {
                m_objLogFile.LogError("MailManipulator", "Convert_RTF_to_HTML_UsingAspose", ex);
                return null;
            }
        }

        public void convertEmailItemToEml(ref Mail p_objMail, string p_strFilePath, string p_strTempPath)
        {
            try
            {
                CreateMimeMessage(p_objMail).WriteTo(p_strFilePath);
            }
            catch (Exception ex)
            {
                m_objLogFile.LogError("MailManipulator", "convertEmailItemToEml", ex);
            }
        }

        public void convertEmailItemToMsg(ref Mail p_objMail, string p_strFilePath, string p_strTempPath)
        {
            try
            {
                // A null sender address, sender name or subject becomes an empty string before
                // MsgKit receives it.
                using (Email objEmail = new Email(new Sender(p_objMail.SenderEmailAddress ?? "", p_objMail.SenderName ?? ""), p_objMail.Subject ?? ""))
                {
                    foreach (MailboxAddress objAddress in GetAddresses(p_objMail.To))
                        objEmail.Recipients.AddTo(objAddress.Address, objAddress.Name);
                    foreach (MailboxAddress objAddress in GetAddresses(p_objMail.CC))
                        objEmail.Recipients.AddCc(objAddress.Address, objAddress.Name);
                    foreach (MailboxAddress objAddress in GetAddresses(p_objMail.BCC))
                        objEmail.Recipients.AddBcc(objAddress.Address, objAddress.Name);
                    objEmail.BodyText = p_objMail.Body;
                    objEmail.BodyHtml = GetHtmlBody(p_objMail);
                    // DateTime.MinValue is what an unset DateTime field holds, so such a date is
                    // not written to the message.
                    if (p_objMail.SentOn > DateTime.MinValue)
                        objEmail.SentOn = p_objMail.SentOn;
                    if (p_objMail.ReceivedDateTime > DateTime.MinValue)
                        objEmail.ReceivedOn = p_objMail.ReceivedDateTime;
                    foreach (Attachment objAttachment in p_objMail.Attachments)
                    {
                        if (objAttachment.IsEmbeded && objAttachment.EmbeddedMessage is Mail)
                        {
                            // The embedded mail is serialised into memory and rewound to position
                            // 0 so that Attachments.Add reads it from the start; with FileName
                            // "Report" and an empty Extension it is attached as Report.eml.
                            MemoryStream objStream = new MemoryStream();
                            CreateMimeMessage((Mail)objAttachment.EmbeddedMessage).WriteTo(objStream);
                            objStream.Position = 0;
                            objEmail.Attachments.Add(objStream, GetFileName(objAttachment) + ".eml");
                        }
                        else if (objAttachment.AsArray != null)
                            objEmail.Attachments.Add(new MemoryStream(objAttachment.AsArray), GetFileName(objAttachment));
                    }
                    objEmail.Save(p_strFilePath);
                }
            }
            catch (Exception ex)
            {
                m_objLogFile.LogError("MailManipulator", "convertEmailItemToMsg", ex);
            }
        }

        /// <summary>
        /// Recursive: a Mail embedded inside an embedded Mail becomes a message part nested one
        /// level deeper, at any depth.
        /// </summary>
        private MimeMessage CreateMimeMessage(Mail p_objMail)
        {
            MimeMessage objMessage = new MimeMessage();
            // MimeKit takes the display name first and the address second.
            objMessage.From.Add(new MailboxAddress(p_objMail.SenderName ?? "", p_objMail.SenderEmailAddress ?? ""));
            objMessage.To.AddRange(GetAddresses(p_objMail.To));
            objMessage.Cc.AddRange(GetAddresses(p_objMail.CC));
            objMessage.Bcc.AddRange(GetAddresses(p_objMail.BCC));
            objMessage.Subject = p_objMail.Subject ?? "";
            if (p_objMail.SentOn > DateTime.MinValue)
                objMessage.Date = p_objMail.SentOn;

            BodyBuilder objBody = new BodyBuilder();
            objBody.TextBody = p_objMail.Body;
            objBody.HtmlBody = GetHtmlBody(p_objMail);
            foreach (Attachment objAttachment in p_objMail.Attachments)
            {
                if (objAttachment.IsEmbeded && objAttachment.EmbeddedMessage is Mail)
                    objBody.Attachments.Add(new MessagePart { Message = CreateMimeMessage((Mail)objAttachment.EmbeddedMessage) });
                else if (objAttachment.AsArray != null)
                    objBody.Attachments.Add(GetFileName(objAttachment), objAttachment.AsArray);
            }
            // BodyBuilder chooses the MIME structure from what is set: with both bodies it builds
            // multipart/alternative, and attachments wrap that in multipart/mixed.
            objMessage.Body = objBody.ToMessageBody();
            return objMessage;
        }

        private string GetHtmlBody(Mail p_objMail)
        {
            // HTMLBody wins when it is present; RTFBody is converted only when the HTML body is
            // empty, and a failed conversion leaves the message with no HTML body.
            if (string.IsNullOrEmpty(p_objMail.HTMLBody) && !string.IsNullOrEmpty(p_objMail.RTFBody))
                return Convert_RTF_to_HTML_UsingAspose(p_objMail.RTFBody);
            return p_objMail.HTMLBody;
        }

        private static string GetFileName(Attachment p_objAttachment)
        {
            // Extension is appended exactly as stored: "report" with ".pdf" gives "report.pdf",
            // while "report.pdf" keeps its name.
            if (string.IsNullOrEmpty(Path.GetExtension(p_objAttachment.FileName)))
                return p_objAttachment.FileName + p_objAttachment.Extension;
            return p_objAttachment.FileName;
        }

        private static List<MailboxAddress> GetAddresses(string p_strRecipients)
        {
            List<MailboxAddress> objAddresses = new List<MailboxAddress>();
            foreach (string strRecipient in (p_strRecipients ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                MailboxAddress objAddress;
                if (MailboxAddress.TryParse(strRecipient.Trim(), out objAddress))
                    objAddresses.Add(objAddress);
            }
            return objAddresses;
        }
    }
}
