using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;

public class ChilkatMail
{
    public ChilkatMail()
    { }

    /// <summary>
    /// Null means failure, whether TransferMail gave no bundle or something threw; an empty mailbox
    /// gives an empty list.
    /// </summary>
    public ArrayList GetESAMail(data dta, EventLog eventLog1)
    {
        ArrayList al = new ArrayList();

        try
        {
            Chilkat.MailMan mailman = new Chilkat.MailMan();
            mailman.MailHost = ConfigurationManager.AppSettings["ESAMailHost"];
            // A missing ESAMailPort gives port 0, because Convert.ToInt32 maps a null string to 0.
            mailman.MailPort = Convert.ToInt32(ConfigurationManager.AppSettings["ESAMailPort"]);
            mailman.PopUsername = ConfigurationManager.AppSettings["ESAMailUser"];
            mailman.PopPassword = ConfigurationManager.AppSettings["ESAMailPassword"];

            Chilkat.EmailBundle bundle = mailman.TransferMail();
            if (bundle == null)
            {
                eventLog1.WriteEntry(mailman.LastErrorText, EventLogEntryType.Error);
                return null;
            }

            // Each message is inserted on its own. If one insert throws, rows already written stay
            // and the rest of the bundle is not stored.
            for (int i = 0; i < bundle.MessageCount; i++)
            {
                Chilkat.Email email = bundle.GetEmail(i);
                ArrayList parameters = new ArrayList();
                parameters.Add(email.From);
                parameters.Add(email.Subject);
                parameters.Add(email.LocalDate);
                parameters.Add(email.Body);
                dta.ExecuteODBCCommand(parameters, "INSERT INTO STARTRAK.CSESAMAILBOX (SENDER, SUBJECT, RECEIVED, BODY) VALUES (?, ?, ?, ?)");
                al.Add(email);
            }
        }
        catch (Exception ex)
        {
            eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            return null;
        }

        return al;
    }
}
