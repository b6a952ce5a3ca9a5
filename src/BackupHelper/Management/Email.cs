/*
 * Sends one SMTP message built from an EmailProvider's host, port, SSL flag, sender and recipient,
 * and disposes both the message and the client when done.
 */
using System.Net;
using System.Net.Mail;

namespace ZenlaNia.Garvetro.DbServer.Management
{
    public static class Email
    {
        public static void Send(EmailProvider provider, string message, string subject, string attachmentFile)
        {
            using (var mail = new MailMessage(provider.From, provider.To, subject, message))
            using (var client = new SmtpClient(provider.Host, provider.Port) { EnableSsl = provider.EnableSsl })
            {
                // Credentials are attached only when a user name is given, so a server without
                // authentication needs only an empty UserName.
                if (!string.IsNullOrEmpty(provider.UserName))
                    client.Credentials = new NetworkCredential(provider.UserName, provider.Password);
                // A null or empty path sends the mail without an attachment.
                if (!string.IsNullOrEmpty(attachmentFile))
                    mail.Attachments.Add(new Attachment(attachmentFile));
                client.Send(mail);
            }
        }
    }
}
