/*
 * Describes an outgoing email and sends it over SMTP. Mail holds the message text, an optional
 * text attachment and the server settings, and GetSubject joins the subject parts. The Send
 * extension builds a MailMessage from those fields, adds each recipient and the attachment, then
 * passes it to an SmtpClient set up with the port, SSL flag and credentials. Both the message and
 * the client are disposed when Send returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace zenmerio.rdr.domain.dtos
{
    public class Mail
    {
        public MailAddress From;
        public string Body;
        public string SubjectPrefix;
        public string SubjectRoot;
        public string Attachment;
        public string AttachmentName;
        public string AttachementFormat;
        public string Address;
        public string Server;
        public Nullable<Int32> Port;
        public string Username;
        public string Password;
        public string PersistedPassword;
        public Boolean SslEnabled;

        /// <summary>
        /// Adds a single space only when both parts are non-empty. For example, ("[Alert]", "Job
        /// failed") gives "[Alert] Job failed", (null, "Job failed") gives "Job failed", and two
        /// empty parts give "".
        /// </summary>
        public string GetSubject(string subjectPrefix, string subjectRoot)
        {
            string subject = "";

            if (!string.IsNullOrEmpty(subjectPrefix))
            {
                subject += subjectPrefix;
            }

            if (!string.IsNullOrEmpty(subjectRoot))
            {
                if (!string.IsNullOrEmpty(subject))
                {
                    subject += " ";
                }

                subject += subjectRoot;
            }

            return subject;
        }
    }

    public static class MailExtensions
    {
        public static void Send(this Mail mail)
        {

            // The body is always marked as HTML. From is rebuilt from the text of mail.From, so a
            // null From throws before anything is sent.
            using (MailMessage mailObj = new MailMessage
            {
                Body = mail.Body,
                IsBodyHtml = true,
                Subject = mail.GetSubject(mail.SubjectPrefix, mail.SubjectRoot),
                From = new MailAddress(mail.From.ToString())
            })
            {
                // Address holds recipients separated by ';'; empty entries, such as from a
                // trailing ';', are skipped.
                mail.Address.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList().ForEach(x => mailObj.To.Add(x));

                if (!string.IsNullOrEmpty(mail.Attachment))
                {
                    // The attachment text is converted with ASCII encoding, so characters outside
                    // ASCII become '?' in the attached bytes.
                    byte[] byteArray = Encoding.ASCII.GetBytes(mail.Attachment);
                    MemoryStream stream = new MemoryStream(byteArray, 0, byteArray.Length);
                    mailObj.Attachments.Add(new Attachment(stream, mail.AttachmentName, mail.AttachementFormat));
                }

                // Without a Port, SmtpClient keeps its own default port.
                using (SmtpClient smtpClientObj = mail.Port.HasValue ? new SmtpClient(mail.Server, mail.Port.Value) : new SmtpClient(mail.Server))
                {
                    smtpClientObj.EnableSsl = mail.SslEnabled;
                    smtpClientObj.Credentials = new NetworkCredential(mail.Username, mail.Password);
                    // Any exception from sending is caught and discarded, so the caller gets no
                    // sign that delivery failed.
                    try
                    { smtpClientObj.Send(mailObj); }
                    catch (Exception) { }
                }
            }
        }
    }
}
