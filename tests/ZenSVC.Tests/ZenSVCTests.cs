using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs ZenSVC as mono-service does: OnStart, the timer's RunZenDesk, OnStop. Needs what
// run.sh brings up; ZENSVC_RUN is its run folder.
public class TestService : WindowsZenSVC.ZenSVC
{
    public TestService()
    {
        OnStart(new string[0]);
    }

    public void Run()
    {
        RunZenDesk();
    }

    protected override void Dispose(bool disposing)
    {
        OnStop();
        base.Dispose(disposing);
    }
}

/// <summary>
/// All tests share the STARTRAK tables and tickets.json, which is why the assembly turns off
/// parallel test runs.
/// </summary>
public class ZenSVCTests
{
    /// <summary>
    /// This is null when ZENSVC_RUN is unset. Path.Combine then throws in every test that writes
    /// tickets.
    /// </summary>
    static readonly string RunFolder = Environment.GetEnvironmentVariable("ZENSVC_RUN");

    static object Sql(string sql)
    {
        using (OdbcConnection conn = new OdbcConnection(ConfigurationManager.ConnectionStrings["STARTRAK"].ConnectionString))
        {
            conn.Open();
            return new OdbcCommand(sql, conn).ExecuteScalar();
        }
    }

    static long Count(string table)
    {
        return Convert.ToInt64(Sql("SELECT COUNT(*) FROM STARTRAK." + table));
    }

    static void WriteTickets(params object[] tickets)
    {
        File.WriteAllText(Path.Combine(RunFolder, "tickets.json"), JsonConvert.SerializeObject(tickets));
    }

    static object Ticket(long id, string subject, string status, DateTime updated, params object[] comments)
    {
        return new
        {
            id, organization_name = "Acme", submitter_name = "Ann", req_email = "ann@acme.example",
            created_at = updated.AddDays(-1), updated_at = updated, subject, status, priority = "normal",
            assignee_name = "Bob", comments
        };
    }

    static object Comment(long id, string body)
    {
        return new { id, body, created_at = DateTime.UtcNow };
    }

    [Fact]
    public void StartEmptiesTheThreeTables()
    {
        Sql("INSERT INTO STARTRAK.ZENTICKETS (ID) VALUES ('1')");
        Sql("INSERT INTO STARTRAK.ZENTICKETNOTES (TICKETID) VALUES ('1')");
        Sql("INSERT INTO STARTRAK.CSESAMAILBOX (SENDER) VALUES ('esa@mail.example')");

        // OnStart runs in the constructor, so the tables must already be empty before any Run.
        using (new TestService())
        {
            Assert.Equal(0, Count("ZENTICKETS"));
            Assert.Equal(0, Count("ZENTICKETNOTES"));
            Assert.Equal(0, Count("CSESAMAILBOX"));
        }
    }

    [Fact]
    public void NewTicketLandsWithItsLatestCommentCut()
    {
        // 127 + 1 + 50 = 178 characters. The stored SUBJECT is expected to be the first 127, cut
        // just before the quote, so the quote never reaches the stored text.
        string subject = new string('s', 127) + "'" + new string('t', 50);
        WriteTickets(Ticket(101, subject, "new", DateTime.UtcNow, Comment(1, "first"), Comment(2, "it's " + new string('n', 3000))));

        using (TestService service = new TestService())
            service.Run();

        Assert.Equal(1, Count("ZENTICKETS"));
        Assert.Equal(new string('s', 127), Sql("SELECT SUBJECT FROM STARTRAK.ZENTICKETS WHERE ID = '101'"));
        Assert.Equal("new", Sql("SELECT STATUS FROM STARTRAK.ZENTICKETS WHERE ID = '101'"));
        Assert.Equal(1, Count("ZENTICKETNOTES"));
        Assert.Equal("2", Sql("SELECT NOTEID FROM STARTRAK.ZENTICKETNOTES WHERE TICKETID = '101'"));
        // Only the latest comment (id 2) is kept. "it's " is 5 characters, plus 2042 n and "..."
        // gives 2050 characters.
        Assert.Equal("it's " + new string('n', 2042) + "...", Sql("SELECT NOTETEXT FROM STARTRAK.ZENTICKETNOTES WHERE TICKETID = '101'"));
    }

    [Fact]
    public void TimerRunsOneAtATime()
    {
        WriteTickets(Ticket(103, "Fax", "open", DateTime.UtcNow, Comment(1, "first")));
        using (TestService service = new TestService())
        {
            // This test depends on the private field name m_mainTimer. With a 1 ms interval, many
            // ticks fire within two seconds, and one row proves the runs did not overlap into
            // duplicates.
            FieldInfo timer = typeof(WindowsZenSVC.ZenSVC).GetField("m_mainTimer", BindingFlags.NonPublic | BindingFlags.Instance);
            ((System.Timers.Timer)timer.GetValue(service)).Interval = 1;
            Thread.Sleep(2000);
        }
        // This gives a tick still running after OnStop time to finish before counting.
        Thread.Sleep(1000);

        Assert.Equal(1, Count("ZENTICKETS"));
    }

    [Fact]
    public void KnownTicketGetsItsUpdateStatusAndLatestComment()
    {
        // The first version is dated two minutes back, so the second write's timestamp is later
        // and UPDATED must change.
        WriteTickets(Ticket(102, "Printer", "open", DateTime.UtcNow.AddMinutes(-2), Comment(1, "first")));
        using (TestService service = new TestService())
        {
            service.Run();
            object firstUpdate = Sql("SELECT UPDATED FROM STARTRAK.ZENTICKETS WHERE ID = '102'");
            WriteTickets(Ticket(102, "Printer", "pending", DateTime.UtcNow, Comment(1, "first"), Comment(2, "it's fixed")));
            service.Run();

            Assert.NotEqual(firstUpdate, Sql("SELECT UPDATED FROM STARTRAK.ZENTICKETS WHERE ID = '102'"));
        }

        Assert.Equal(1, Count("ZENTICKETS"));
        Assert.Equal("pending", Sql("SELECT STATUS FROM STARTRAK.ZENTICKETS WHERE ID = '102'"));
        // Still one row in each table: a known ticket is updated in place and its older note
        // replaced.
        Assert.Equal(1, Count("ZENTICKETNOTES"));
        Assert.Equal("it's fixed", Sql("SELECT NOTETEXT FROM STARTRAK.ZENTICKETNOTES WHERE TICKETID = '102'"));
    }

    [Fact]
    public void EsaMailMovesIntoTheTable()
    {
        // No tickets, so only the mail path adds rows.
        WriteTickets();
        string mailbox = Path.Combine(RunFolder, "Maildir", "new");
        for (int i = 1; i <= 2; i++)
        {
            File.WriteAllText(Path.Combine(mailbox, "test" + i), "From: Customer <customer@mail.example>\r\nTo: esa@mail.example\r\n" +
                              "Subject: Help " + i + "\r\nDate: Sun, 13 Dec 2026 10:00:00 +0000\r\n\r\nBody " + i + "\r\n");
        }

        using (TestService service = new TestService())
            service.Run();

        Assert.Equal(2, Count("CSESAMAILBOX"));
        // Trim drops the line ending the message body carries.
        Assert.Equal("Body 2", Sql("SELECT BODY FROM STARTRAK.CSESAMAILBOX WHERE SUBJECT = 'Help 2'").ToString().Trim());
        // Both Maildir folders being empty shows the run takes the messages off the mail server.
        Assert.Empty(Directory.GetFiles(mailbox));
        Assert.Empty(Directory.GetFiles(Path.Combine(RunFolder, "Maildir", "cur")));
    }

    [Fact]
    public void TransactionWithAFailingStatementRollsBack()
    {
        Sql("DELETE FROM STARTRAK.ZENTICKETS");
        ArrayList statements = new ArrayList();
        statements.Add("INSERT INTO STARTRAK.ZENTICKETS (ID) VALUES ('7')");
        // The second statement fails, so the first insert must be undone.
        statements.Add("INSERT INTO STARTRAK.NOSUCHTABLE VALUES (1)");

        Assert.False(new data().ExecuteTransaction(statements));
        Assert.Equal(0, Count("ZENTICKETS"));
    }

    [Fact]
    public void TicketTableIsNewestFirstWithLatestCommentCut()
    {
        // The age text in UPDATED is expected to begin "2 Days, 3 Hours, ", since this runs within
        // the same minute.
        DateTime updated = DateTime.UtcNow.AddDays(-2).AddHours(-3);
        WriteTickets(Ticket(201, "Old", "open", updated.AddHours(-1)),
                     Ticket(202, "New", "pending", updated, Comment(5, "first"), Comment(6, new string('c', 200))));
        ArrayList tickets = ZenDeskUtils.GetZenDeskRecentTickets(new data(), new EventLog("Application", ".", "ZenSVC"), new ArrayList(),
                                                                 "zendesk.user@mail.example", "<password>", DateTime.Now.AddDays(-3));

        DataTable table = ZenDeskUtils.ConvertTicketsToTable(tickets.GetRange(1, tickets.Count - 1));

        Assert.Equal("202", table.Rows[0]["TICKET"]);
        Assert.Equal("6", table.Rows[0]["NOTEID"]);
        // The table cuts comments at 150 characters, much shorter than the 2042 kept in stored
        // notes.
        Assert.Equal(new string('c', 150) + "...", table.Rows[0]["COMMENT"]);
        Assert.StartsWith("2 Days, 3 Hours, ", (string)table.Rows[0]["UPDATED"]);
        Assert.Equal("201", table.Rows[1]["TICKET"]);
        // A ticket with no comments shows this text instead of a note.
        Assert.Equal("Notes not found", table.Rows[1]["COMMENT"]);
    }
}
