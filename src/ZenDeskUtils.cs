using ZendeskApi_v2.Models.Shared;
using ZendeskApi_v2.Models.Tickets;
using System;
using System.Collections;
using System.Diagnostics;
using System.Data;

/// <summary>
/// Reads Zendesk tickets and builds SQL text from them. Every ticket field is escaped with
/// EscapeQuotes before it is placed inside quotes.
/// </summary>
public class ZenDeskUtils
{
    public ZenDeskUtils()
    { }

    /// <summary>
    /// Returns a list whose element 0 is the placeholder "blank", followed by a ZenTicket for each
    /// ticket not in knownTickets. Known tickets are not returned: their row and note are rewritten
    /// in the database here. Any failure is logged and rethrown wrapped, with the original message
    /// kept.
    /// </summary>
    public static ArrayList GetZenDeskRecentTickets(data dta, EventLog eventLog1, ArrayList knownTickets, string uid, string pwd, DateTime since)
    {
        // The base URL comes from the ZendeskApiUrl app setting.
        ZendeskApi_v2.ZendeskApi api = new ZendeskApi_v2.ZendeskApi(System.Configuration.ConfigurationManager.AppSettings["ZendeskApiUrl"], uid, pwd);

        if (api == null)
            return null;

        ArrayList al = new ArrayList();

        try
        {
            if (dta == null)
                dta = new data();

            TicketExportResponse tickets = api.Tickets.GetIncrementalTicketExport(since);
            al.Add("blank");

            for (int i = 0; i < tickets.Results.Count; i++)
            {
                bool known = false;
                TicketExportResult zenticket = tickets.Results[i];
                // Escaped before comparing, because knownTickets holds ids as they were escaped
                // for insertion.
                string zenTicketId = EscapeQuotes(zenticket.Id.ToString());
                for (int j = 0; j < knownTickets.Count; j++)
                {
                    if (zenTicketId == knownTickets[j].ToString())
                    {
                        known = true;
                        break;
                    }
                }

                if (!known)
                {
                    ZenTicket newTicket = new ZenTicket(EscapeQuotes(zenticket.OrganizationName), EscapeQuotes(zenticket.SubmitterName),
                                      EscapeQuotes(zenticket.ReqEmail), EscapeQuotes(zenticket.Id.ToString()), EscapeQuotes(zenticket.CreatedAt),
                                      EscapeQuotes(zenticket.UpdatedAt), EscapeQuotes(zenticket.Subject), EscapeQuotes(zenticket.Status),
                                      EscapeQuotes(zenticket.Priority), EscapeQuotes(zenticket.AssigneeName));

                    ArrayList noteArr = GetNotes(eventLog1, api, zenticket.Id);
                    // Only the newest comment is kept as the ticket's note.
                    if (noteArr.Count > 0)
                    {
                        ZenTicketNote lastNote = (ZenTicketNote)noteArr[noteArr.Count - 1];
                        noteArr.Clear();
                        noteArr.Add(lastNote);

                        newTicket.SetNotes(noteArr);
                    }

                    al.Add(newTicket);
                }
                else  //ticket already exists
                {
                    if (dta == null)
                        dta = new data();

                    ArrayList ToSend = new ArrayList();
                    string strQuery = "UPDATE STARTRAK.ZENTICKETS SET UPDATED = '" + EscapeQuotes(zenticket.UpdatedAt) +
                                      "', STATUS = '" + EscapeQuotes(zenticket.Status) + "' WHERE ID = '" +
                                      EscapeQuotes(zenticket.Id.ToString()) + "'";
                    ToSend.Add(strQuery);
                    // The update runs as its own transaction, separate from the note replacement
                    // below. Neither result is checked.
                    dta.ExecuteTransaction(ToSend);
                    ToSend.Clear();

                    // The stored note is replaced rather than appended. The delete runs only when
                    // at least one comment came back, because it shares the transaction below.
                    strQuery = "DELETE FROM STARTRAK.ZENTICKETNOTES WHERE TICKETID = '" + EscapeQuotes(zenticket.Id.ToString()) + "'";
                    ToSend.Add(strQuery);

                    ArrayList noteArr = GetNotes(eventLog1, api, zenticket.Id);

                    if (noteArr.Count > 0)
                    {
                        ZenTicketNote lastNote = (ZenTicketNote)noteArr[noteArr.Count - 1];
                        noteArr.Clear();
                        noteArr.Add(lastNote);

                        for (int k = 0; k < noteArr.Count; k++)
                        {
                            ZenTicketNote ztmpNote = (ZenTicketNote)noteArr[k];
                            string noteTxt = ztmpNote.GetNoteText();
                            if (noteTxt.Length > 2048)
                                noteTxt = ChopEscaped(noteTxt, 2048) + "...";
                            strQuery = "INSERT INTO STARTRAK.ZENTICKETNOTES VALUES('" +
                                       EscapeQuotes(zenticket.Id.ToString()) + "', '" + ztmpNote.GetNoteID() + "', '" + noteTxt +
                                       "', '" + ztmpNote.GetCreated() + "')";
                            ToSend.Add(strQuery);
                        }
                        dta.ExecuteTransaction(ToSend);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            throw new Exception("Exception adding ticket: " + ex.Message, ex);
        }

        return al;
    }

    /// <summary>
    /// Collects comments 100 per page. It requests another page only when the current page is full,
    /// so a ticket with exactly 100 comments costs one extra empty request. Returns null when zapi
    /// is null.
    /// </summary>
    private static ArrayList GetNotes(EventLog eventLog1, ZendeskApi_v2.ZendeskApi zapi, long ticketID)
    {
        ArrayList al = new ArrayList();

        if (zapi == null)
            return null;

        ZendeskApi_v2.Models.Requests.GroupCommentResponse request_comments = null;


        int page_num = 1;

        try
        {
            request_comments = zapi.Tickets.GetTicketComments(ticketID, 100, page_num, TicketSideLoadOptionsEnum.None);

            while (request_comments != null)
            {
                for (int i = 0; i < request_comments.Comments.Count; i++)
                {
                    // From page 2 onward the list is cleared before each comment, so it ends
                    // holding only the final comment. Callers use just the last entry anyway.
                    if (page_num > 1)
                        al.Clear();
                    try
                    {
                        ZenTicketNote tmpNote = new ZenTicketNote(EscapeQuotes(request_comments.Comments[i].Id.ToString()), EscapeQuotes(request_comments.Comments[i].Body),
                                                                  request_comments.Comments[i].CreatedAt.ToString());
                        al.Add(tmpNote);
                    }
                    catch (Exception ex)
                    {
                        eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
                    }
                }

                if (request_comments.Comments.Count == 100)
                    request_comments = zapi.Tickets.GetTicketComments(ticketID, 100, ++page_num, TicketSideLoadOptionsEnum.None);
                else
                    request_comments = null;
            }
        }
        catch (Exception ex)
        {
            // "not found" errors are not logged. Whatever was collected before the error is still
            // returned.
            if (!ex.Message.ToLower().Contains("not found"))
                eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
        }
        return al;
    }

    /// <summary>
    /// Builds a display table, newest update first, from ZenTicket objects. Tickets whose status is
    /// not Open, Pending, New, Solved or Closed are dropped.
    /// </summary>
    public static DataTable ConvertTicketsToTable(ArrayList al)
    {
        DataTable dt = new DataTable();
        DataTable sorttable = new DataTable();
        dt.Columns.Add("TICKET");
        dt.Columns.Add("NOTEID");
        dt.Columns.Add("UPDATED");
        dt.Columns.Add("CUSTOMER");
        dt.Columns.Add("SUBJECT");
        dt.Columns.Add("COMMENT");
        dt.Columns.Add("ENGINEER");
        dt.Columns.Add("PRIORITY");
        dt.Columns.Add("STATUS");
        dt.Columns.Add("UPDATED BY");
        dt.Columns.Add("EMAIL");
        dt.Columns.Add("CREATED");
        dt.Columns.Add("LASTUPDATED");

        sorttable.Columns.Add("TICKET");
        sorttable.Columns.Add("NOTEID");
        sorttable.Columns.Add("UPDATED");
        sorttable.Columns.Add("CUSTOMER");
        sorttable.Columns.Add("SUBJECT");
        sorttable.Columns.Add("COMMENT");
        sorttable.Columns.Add("ENGINEER");
        sorttable.Columns.Add("PRIORITY");
        sorttable.Columns.Add("STATUS");
        sorttable.Columns.Add("UPDATED BY");
        sorttable.Columns.Add("EMAIL");
        sorttable.Columns.Add("CREATED");
        sorttable.Columns.Add("LASTUPDATED");
        sorttable.Columns.Add("SORTDATE", typeof(DateTime));

        for (int i = 0; i < al.Count; i++)
        {
            ZenTicket tmpTicket = (ZenTicket)al[i];
            string tlastUpdate = tmpTicket.GetLastUpdate();
            string tmpyr, tmpmo, tmpdy, tmph, tmpm;
            // Two layouts are accepted: "yyyy-mm-dd hh:mm:ss" and "m/d/yyyy h:mm:ss AM/PM". Both
            // need seconds, because minutes are read up to a second colon. Seconds are ignored.
            if (tlastUpdate.Contains("-"))
            {
                tmpyr = tlastUpdate.Substring(0, tlastUpdate.IndexOf("-"));
                tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf("-") + 1);
                tmpmo = tlastUpdate.Substring(0, tlastUpdate.IndexOf("-"));
                tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf("-") + 1);
                tmpdy = tlastUpdate.Substring(0, tlastUpdate.IndexOf(" "));
                tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf(" ") + 1);
                tmph = tlastUpdate.Substring(0, tlastUpdate.IndexOf(":"));
            }
            else
            {
                tmpmo = tlastUpdate.Substring(0, tlastUpdate.IndexOf("/"));
                tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf("/") + 1);
                tmpdy = tlastUpdate.Substring(0, tlastUpdate.IndexOf("/"));
                tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf("/") + 1);
                tmpyr = tlastUpdate.Substring(0, tlastUpdate.IndexOf(" "));
                tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf(" ") + 1);
                tmph = tlastUpdate.Substring(0, tlastUpdate.IndexOf(":"));
                // Converts the 12-hour form to 24-hour: 1 PM becomes 13, 12 PM stays 12, and 12 AM
                // becomes 0.
                if (tlastUpdate.Contains("PM"))
                {
                    int hourval = Convert.ToInt32(tmph);
                    if (hourval < 12)
                        hourval += 12;
                    tmph = hourval.ToString();
                }
                else if (tlastUpdate.Contains("AM") && tmph == "12")
                {
                    tmph = "0";
                }
            }
            tlastUpdate = tlastUpdate.Substring(tlastUpdate.IndexOf(":") + 1);
            tmpm = tlastUpdate.Substring(0, tlastUpdate.IndexOf(":"));

            DateTime tmpDate = new DateTime(Convert.ToInt32(tmpyr), Convert.ToInt32(tmpmo), Convert.ToInt32(tmpdy),
                                            Convert.ToInt32(tmph), Convert.ToInt32(tmpm), 0);
            DateTime today = System.DateTime.Now;
            TimeSpan t = today.Subtract(tmpDate);
            string upDate = "";
            // Formats the age of the last update. For example, 26 hours 5 minutes becomes "1 Days,
            // 2 Hours, 5 Mins ago".
            if (t.Days > 0)
            {
                upDate = t.Days + " Days, " + t.Hours + " Hours, " + t.Minutes + " Mins ago";
            }
            else if (t.Hours > 0)
            {
                upDate = t.Hours + " Hours, " + t.Minutes + " Mins ago";
            }
            else
            {
                upDate = t.Minutes + " Mins ago";
            }
            ArrayList Comments = tmpTicket.GetNotes();
            string latestComment = (Comments.Count == 0) ? "Notes not found" : ((ZenTicketNote)Comments[Comments.Count - 1]).GetNoteText();
            // A comment of exactly 150 characters also gets "..." appended.
            if (latestComment.Length >= 150)
                latestComment = latestComment.Substring(0, 150) + "...";

            string latestNoteId = (Comments.Count == 0) ? "0" : ((ZenTicketNote)Comments[Comments.Count - 1]).GetNoteID();

            sorttable.Rows.Add(tmpTicket.GetTicketId(), latestNoteId, upDate, tmpTicket.GetOrgName(), tmpTicket.GetSubject(),
                               latestComment, tmpTicket.GetSQEngineer(), tmpTicket.GetPriority(), tmpTicket.GetStatus(),
                               tmpTicket.GetRequesterName(), tmpTicket.GetRequesterEmail(), tmpTicket.GetCreated(), tmpTicket.GetLastUpdate(), tmpDate);

        }

        //sort ticket by lastupdated DESC
        DataRow[] tmprows = sorttable.Select("STATUS IN ('Open', 'Pending', 'New', 'Solved', 'Closed')", "SORTDATE DESC, LASTUPDATED DESC");

        for (int i = 0; i < tmprows.Length; i++)
        {
            // ImportRow matches columns by name, so SORTDATE, which exists only in sorttable, is
            // not copied into dt.
            dt.ImportRow(tmprows[i]);
        }

        dt.Columns.Add();
        return dt;
    }

    public static ArrayList GetZenDeskActivities(string uid, string pwd)
    {
        return new ArrayList();
    }

    /// <summary>
    /// Doubles single quotes and backslashes so a value can sit inside a quoted SQL literal. For
    /// example, O'Neil becomes O''Neil. A null argument throws NullReferenceException.
    /// </summary>
    protected static string EscapeQuotes(string strin)
    {
        strin = strin.Replace("'", "''");
        strin = strin.Replace("\\", "\\\\");
        return strin;
    }

    /// <summary>
    /// Same prefix rule as ZenSVC.ChopEscaped: at most length characters, never splitting a doubled
    /// quote or backslash.
    /// </summary>
    private static string ChopEscaped(string text, int length)
    {
        int end = 0;
        while (end < text.Length)
        {
            int step = ((text[end] == '\'' || text[end] == '\\') && end + 1 < text.Length && text[end + 1] == text[end]) ? 2 : 1;
            if (end + step > length)
                break;
            end += step;
        }
        return text.Substring(0, end);
    }
}

/// <summary>
/// Holds one ticket's fields as already-escaped strings, plus its notes. Only the last note is used
/// by the code that reads it.
/// </summary>
public class ZenTicket
{
    private string orgName;
    private string requesterName;
    private string requesterEmail;
    private string id;
    private string created;
    private string lastUpdate;
    private string subject;
    private string status;
    private string priority;
    private string sqEngineer;
    private ArrayList notes;
    private string ignoredNoteID;
    private bool ignoreAll;

    /// <summary>
    /// String fields stay null with this constructor. Only the notes list and the ignore settings
    /// get defaults.
    /// </summary>
    public ZenTicket()
    {
        notes = new ArrayList();
        ignoredNoteID = "0";
        ignoreAll = false;
    }

    public ZenTicket(string orgName, string requesterName, string requesterEmail, string id, string created,
                     string lastUpdate, string subject, string status, string priority, string sqEngineer)
    {
        SetOrgName(orgName);
        SetRequesterName(requesterName);
        SetRequesterEmail(requesterEmail);
        SetTicketId(id);
        SetCreated(created);
        SetLastUpdate(lastUpdate);
        SetSubject(subject);
        SetStatus(status);
        SetPriority(priority);
        SetSQEngineer(sqEngineer);
        notes = new ArrayList();
        ignoredNoteID = "0";
        ignoreAll = false;
    }

    public void SetOrgName(String inputVal)
    {
        orgName = inputVal;
    }

    public void SetRequesterName(String inputVal)
    {
        requesterName = inputVal;
    }

    public void SetRequesterEmail(String inputVal)
    {
        requesterEmail = inputVal;
    }

    public void SetTicketId(String inputVal)
    {
        id = inputVal;
    }

    public void SetCreated(String inputVal)
    {
        created = inputVal;
    }

    public void SetLastUpdate(String inputVal)
    {
        lastUpdate = inputVal;
    }

    public void SetSubject(String inputVal)
    {
        subject = inputVal;
    }

    public void SetStatus(String inputVal)
    {
        status = inputVal;
    }

    public void SetPriority(String inputVal)
    {
        priority = inputVal;
    }

    public void SetSQEngineer(String inputVal)
    {
        sqEngineer = inputVal;
    }

    public void SetNotes(ArrayList inputVal)
    {
        notes = inputVal;
    }

    public void SetIgnoredNoteID(String inputVal)
    {
        ignoredNoteID = inputVal;
    }

    public void SetIgnoreAll(bool inputVal)
    {
        ignoreAll = inputVal;
    }

    public string GetOrgName()
    {
        return orgName;
    }

    public string GetRequesterName()
    {
        return requesterName;
    }

    public string GetRequesterEmail()
    {
        return requesterEmail;
    }

    public string GetTicketId()
    {
        return id;
    }

    public string GetCreated()
    {
        return created;
    }

    public string GetLastUpdate()
    {
        return lastUpdate;
    }

    public string GetSubject()
    {
        return subject;
    }

    public string GetStatus()
    {
        return status;
    }

    public string GetPriority()
    {
        return priority;
    }

    public string GetSQEngineer()
    {
        return sqEngineer;
    }

    public ArrayList GetNotes()
    {
        return notes;
    }

    public string GetIgnoredNoteID()
    {
        return ignoredNoteID;
    }

    public bool GetIgnoreAll()
    {
        return ignoreAll;
    }
}

public class ZenTicketNote
{
    private String noteText;
    private String id;
    private String created;

    public ZenTicketNote()
    {
    }

    /// <summary>
    /// Values are stored as passed. In GetNotes the id and text arrive escaped, but the created
    /// value is not escaped.
    /// </summary>
    public ZenTicketNote(String identifier, string text, string crtd)
    {
        id = identifier;
        noteText = text;
        created = crtd;
    }

    public string GetNoteID()
    {
        return id;
    }

    public string GetNoteText()
    {
        return noteText;
    }

    public string GetCreated()
    {
        return created;
    }
}
