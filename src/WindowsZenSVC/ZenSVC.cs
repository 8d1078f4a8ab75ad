using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;

namespace WindowsZenSVC
{
    /// <summary>
    /// Installer classes marked this way are run by the AssemblyInstaller that Program.GetInstaller
    /// builds over this assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service runs as LocalSystem with delayed automatic start. ServiceName must stay
        /// "ZenSVC", because Program looks the service up by that literal name.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Populates DB2 table with current Zendesk Ticket Info";
            this.serviceInstaller1.DisplayName = "ZenSVC";
            this.serviceInstaller1.ServiceName = "ZenSVC";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.DelayedAutoStart = true;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
        }
    }

    /// <summary>
    /// Polls Zendesk on a one-shot timer and mirrors recent tickets and their latest note into the
    /// STARTRAK tables.
    /// </summary>
    public class ZenSVC : ServiceBase
    {
        #region Member Variables
        System.Timers.Timer m_mainTimer;
        /// <summary>
        /// Set by each timer pass and read in its finally block to decide whether the timer is
        /// started again.
        /// </summary>
        bool m_timerTaskSuccess;
        /// <summary>
        /// Ids of tickets already inserted since the last reset, stored as escaped strings so they
        /// compare equal to the ids that GetZenDeskRecentTickets escapes.
        /// </summary>
        ArrayList m_tickets = new ArrayList();
        DateTime m_lastChecked;
        int m_numTickets;
        /// <summary>
        /// Nothing in this class reads or writes this list.
        /// </summary>
        List<string> email_ids = new List<string>();

        public data dta;
        bool isRunning;

        private System.ComponentModel.IContainer components;
        private System.Diagnostics.EventLog eventLog1;
        #endregion Member Variables

        public ZenSVC()
        {
            // Applies to every later HTTPS request in the process, so it is set before anything
            // here contacts Zendesk.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            InitializeComponent();

            if (!EventLog.SourceExists("ZenSVC"))
            {
                try
                {
                    // An empty log name puts the source in the default Application log. Creating a
                    // source usually needs administrative rights, so failure is caught here.
                    EventLog.CreateEventSource("ZenSVC", "");
                }
                catch (Exception ex)
                {
                    eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error);
                }
            }
            eventLog1.Source = "ZenSVC";
            eventLog1.Log = "";
        }

        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("Starting ZenSVC");

            dta = new data();

            // AutoReset is false, so each pass runs to completion before the next one can start.
            // The first pass fires 60 seconds after start.
            m_mainTimer = new System.Timers.Timer();
            m_mainTimer.Interval = 60000;        //once per minute
            m_mainTimer.Elapsed += new System.Timers.ElapsedEventHandler(m_mainTimer_Elapsed);
            m_mainTimer.AutoReset = false;
            m_mainTimer.Start();

            m_timerTaskSuccess = false;

            // The reset and the mailbox clear run synchronously here, before the first timer pass.
            ResetZenDesk();
            ClearEmails();
        }


        /// <summary>
        /// Empties both ticket tables and rewinds the lookback to 168 hours (7 days) before now, so
        /// the next pass re-inserts every ticket in that window.
        /// </summary>
        private void ResetZenDesk()
        {
            // Guards against re-entry while a reset is already in progress.
            if (isRunning)
                return;

            isRunning = true;

            if (dta == null)
                dta = new data();

            try
            {
                if (ClearTables(dta))
                {
                    m_numTickets = 0;
                    m_lastChecked = DateTime.Now.AddHours(-168);
                    // The known-id list is emptied only after the tables are cleared, so the list
                    // never names tickets that are no longer stored.
                    m_tickets.Clear();
                    m_tickets = new ArrayList();
                }
                else
                {
                    eventLog1.WriteEntry("Failed to clear Zendesk tables. Service will retry.", EventLogEntryType.Error);
                }
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }

            isRunning = false;
        }

        private void CloseConnection(data dta)
        {
            if (dta != null)
            {
                try
                {
                    dta.CloseConnection();
                }
                catch (Exception)
                {
                }
            }
            dta = null;
        }

        /// <summary>
        /// The timer is restarted only when RunZenDesk returns without throwing.
        /// </summary>
        void m_mainTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                RunZenDesk();
                m_timerTaskSuccess = true;
            }
            catch (Exception ex)
            {
                m_timerTaskSuccess = false;
                eventLog1.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
            finally
            {
                if (m_timerTaskSuccess)
                {
                    //restart the timer for another attempt
                    m_mainTimer.Start();
                }
            }
        }

        protected override void OnStop()
        {
            eventLog1.WriteEntry("Stopping ZenSVC");

            try
            {
                if (m_mainTimer != null)
                {
                    m_mainTimer.Stop();
                    m_mainTimer.Dispose();
                    m_mainTimer = null;
                }
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// One polling pass: pull ESA mail, then insert new tickets and their latest note. Tickets
        /// already known are updated inside GetZenDeskRecentTickets.
        /// </summary>
        protected void RunZenDesk()
        {
            if (dta == null)
                dta = new data();

            ChilkatMail cm = new ChilkatMail();
            // This call sits outside the try below, so an exception here reaches
            // m_mainTimer_Elapsed. In that case the timer is not restarted.
            ArrayList mail = cm.GetESAMail(dta, eventLog1);
            if (mail == null)
                mail = new ArrayList();
            eventLog1.WriteEntry("ZenSVC retrieved " + mail.Count + " ESA emails.", EventLogEntryType.Information);

            try
            {
                DateTime dtCheck = System.DateTime.Now;
                int currentMin = dtCheck.Minute;

                // A full wipe and reload happens on any pass that starts at minute 0, 10, 20, 30,
                // 40 or 50 of the hour.
                if ((currentMin % 10) == 0) //clear list after every 10th iteration
                {
                    ResetZenDesk();
                }

                DateTime dtCheck2 = System.DateTime.Now.ToLocalTime();

                ArrayList recentTickets = ZenDeskUtils.GetZenDeskRecentTickets(dta, eventLog1, m_tickets, "zendesk.user@mail.example", "<password>",
                                                                          m_lastChecked);

                // Element 0 of the result is a placeholder, so the real count is Count - 1.
                m_numTickets += recentTickets.Count - 1;

                if ((currentMin % 3) == 0)
                    eventLog1.WriteEntry("Processing " + m_numTickets + " ZenDesk tickets at " + dtCheck2);

                if (recentTickets.Count > 0)
                {
                    DateTime lastChecked = m_lastChecked;
                    int numKnown = m_tickets.Count;
                    // The next lookback starts 5 minutes in the past. Zendesk rejects a start_time
                    // that is newer than that, as the error handled below shows.
                    m_lastChecked = DateTime.Now.AddMinutes(-5);

                    ArrayList ToSend = new ArrayList();
                    // Starts at 1 to skip the placeholder at index 0.
                    for (int i = 1; i < recentTickets.Count; i++)
                    {
                        ZenTicket tmpTicket = (ZenTicket)recentTickets[i];
                        if (tmpTicket != null)
                        {
                            m_tickets.Add(tmpTicket.GetTicketId());

                            string subjectChopped = tmpTicket.GetSubject();
                            // The fields are already escaped, so ChopEscaped cuts to 128
                            // characters without splitting a doubled quote or backslash.
                            if (subjectChopped.Length > 128)
                                subjectChopped = ChopEscaped(subjectChopped, 128);

                            string strQuery = "INSERT INTO STARTRAK.ZENTICKETS VALUES('" + tmpTicket.GetOrgName() + "', '" +
                                              tmpTicket.GetRequesterName() + "', '" + tmpTicket.GetRequesterEmail() + "', '" +
                                              tmpTicket.GetTicketId() + "', '" + tmpTicket.GetCreated() + "', '" + tmpTicket.GetLastUpdate() +
                                              "', '" + subjectChopped + "', '" + tmpTicket.GetStatus() + "', '" +
                                              tmpTicket.GetPriority() + "', '" + tmpTicket.GetSQEngineer() + "')";
                            ToSend.Add(strQuery);
                            ArrayList Notes = tmpTicket.GetNotes();
                            if (Notes != null)
                            {
                                for (int j = 0; j < Notes.Count; j++)
                                {
                                    string noteChopped = ((ZenTicketNote)Notes[j]).GetNoteText();
                                    // Notes are capped at 2048 characters plus "...", which gives
                                    // at most 2051.
                                    if (noteChopped.Length > 2048)
                                        noteChopped = ChopEscaped(noteChopped, 2048) + "...";
                                    strQuery = "INSERT INTO STARTRAK.ZENTICKETNOTES VALUES('" +
                                               tmpTicket.GetTicketId() + "', '" + ((ZenTicketNote)Notes[j]).GetNoteID() + "', '" +
                                               noteChopped + "', '" +
                                               ((ZenTicketNote)Notes[j]).GetCreated() + "')";
                                    ToSend.Add(strQuery);
                                }
                            }
                        }
                    }
                    if (ToSend.Count > 0)
                    {
                        // All inserts for this pass go in one transaction. On failure the ids
                        // added in this pass are removed and the lookback is restored, so the same
                        // tickets are fetched and inserted again on the next pass.
                        if (!dta.ExecuteTransaction(ToSend))
                        {
                            eventLog1.WriteEntry("Database failure applying tickets!", EventLogEntryType.Error);
                            m_tickets.RemoveRange(numKnown, m_tickets.Count - numKnown);
                            m_lastChecked = lastChecked;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // These messages are matched by substring. The wrapper thrown by
                // GetZenDeskRecentTickets keeps the inner message, so they still match.
                if (ex.Message.Contains("Use a start_time older than 5 minutes"))
                {
                    if (m_mainTimer.Interval <= 60000)
                        eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Warning);
                }
                else if (ex.Message.Contains("APIRateLimitExceeded"))
                {
                    eventLog1.WriteEntry("APIRateLimitExceeded - Service will retry within 5 minutes. " + Environment.NewLine + ex.Message, EventLogEntryType.Warning);
                }
                else
                    eventLog1.WriteEntry(ex.Message + Environment.NewLine + ex.StackTrace, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the longest prefix of at most length characters that does not split a doubled
        /// quote or backslash pair. For example, "ab''c" cut to 3 gives "ab", because the pair at
        /// positions 2–3 does not fit.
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

        /// <summary>
        /// Both deletes run in one transaction, so the tables are cleared together or not at all.
        /// Returns false if the transaction fails or throws.
        /// </summary>
        protected bool ClearTables(data dta)
        {
            bool rtn = false;
            ArrayList ToSend = new ArrayList();

            try
            {
                string strQuery = "DELETE FROM STARTRAK.ZENTICKETS";
                ToSend.Add(strQuery);
                strQuery = "DELETE FROM STARTRAK.ZENTICKETNOTES";
                ToSend.Add(strQuery);

                rtn = dta.ExecuteTransaction(ToSend);
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry("Zendesk tables not cleared because: " + ex.Message, EventLogEntryType.Error);
            }

            return rtn;
        }

        protected Boolean ClearEmails()
        {
            if (dta == null)
                dta = new data();

            bool rtn = false;
            try
            {
                rtn = dta.ExecuteODBCCommand(null, "DELETE FROM STARTRAK.CSESAMAILBOX");
                eventLog1.WriteEntry("ESA email cleared successfully.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                eventLog1.WriteEntry("ESA email not cleared because: " + ex.Message, EventLogEntryType.Error);
            }
            return rtn;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            this.ServiceName = "ZenSVC";
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
        }
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                new ZenSVC()
                };
                ServiceBase.Run(ServicesToRun);
            }
            else if (args.Length == 1)
            {
                switch (args[0])
                {
                    case "-install":
                        {
                            InstallService();
                            StartService();
                        }
                        break;
                    case "-uninstall":
                        {
                            StopService();
                            UninstallService();
                        }
                        break;
                    default: throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Reading Status throws when no service with this name exists, and that exception is taken
        /// to mean the service is not installed.
        /// </summary>
        static bool IsInstalled()
        {
            using (ServiceController controller = new ServiceController("ZenSVC"))
            {
                try
                {
                    ServiceControllerStatus status = controller.Status;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        static bool IsRunning()
        {
            using (ServiceController controller = new ServiceController("ZenSVC"))
            {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        static AssemblyInstaller GetInstaller()
        {
            AssemblyInstaller installer = new AssemblyInstaller(
                typeof(WindowsZenSVC.ProjectInstaller).Assembly, null);
            // Each run gets a fresh install context rather than reusing an earlier one.
            installer.UseNewContext = true;
            return installer;
        }

        static void InstallService()
        {
            if (IsInstalled()) return;

            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        installer.Install(state);
                        // Commit runs only after Install succeeds. On any failure Rollback is
                        // attempted, and its own errors are swallowed so the original exception is
                        // the one rethrown.
                        installer.Commit(state);
                    }
                    catch
                    {
                        try
                        {
                            installer.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        static void UninstallService()
        {
            if (!IsInstalled()) return;
            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        installer.Uninstall(state);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        static void StartService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller = new ServiceController("ZenSVC"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                        // WaitForStatus throws a timeout exception if the service is not running
                        // within 10 seconds.
                        controller.WaitForStatus(ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        static void StopService()
        {
            if (!IsInstalled()) return;
            using (ServiceController controller = new ServiceController("ZenSVC"))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
