// Stand-in for the Chilkat mail library, which NuGet does not serve here: only the
// members ChilkatMail calls, handing on to MailKit's POP3 client.
using System;
using System.Collections.Generic;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    public class MailMan
    {
        public string MailHost { get; set; }
        public int MailPort { get; set; }
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public string LastErrorText { get; private set; }

        // Reads every message waiting in the mailbox and removes them from the server;
        // null on failure, with the reason in LastErrorText.
        public EmailBundle TransferMail()
        {
            try
            {
                using (Pop3Client client = new Pop3Client())
                {
                    client.Connect(MailHost, MailPort, SecureSocketOptions.None);
                    client.Authenticate(PopUsername, PopPassword);
                    EmailBundle bundle = new EmailBundle();
                    for (int i = 0; i < client.Count; i++)
                        bundle.Add(new Email(client.GetMessage(i)));
                    if (client.Count > 0)
                        client.DeleteMessages(0, client.Count);
                    client.Disconnect(true);
                    return bundle;
                }
            }
            catch (Exception ex)
            {
                LastErrorText = ex.Message;
                return null;
            }
        }
    }

    public class EmailBundle
    {
        private readonly List<Email> emails = new List<Email>();

        public int MessageCount
        {
            get { return emails.Count; }
        }

        internal void Add(Email email)
        {
            emails.Add(email);
        }

        public Email GetEmail(int index)
        {
            return emails[index];
        }
    }

    public class Email
    {
        internal Email(MimeMessage message)
        {
            From = message.From.ToString();
            Subject = message.Subject ?? "";
            LocalDate = message.Date.LocalDateTime;
            Body = message.TextBody ?? message.HtmlBody ?? "";
        }

        public string From { get; private set; }
        public string Subject { get; private set; }
        public DateTime LocalDate { get; private set; }
        public string Body { get; private set; }
    }
}
