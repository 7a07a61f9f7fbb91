using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.service.Management.Workers;
using ADContainer = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer;
using EmailSettings = zentenix.lapsui.configuration.Email;
using EmailSMTP = zentenix.lapsui.configuration.EmailSMTP;
using HLAuthorisationAction = zentenix.lapsui.db.LAPSDB.History.Actions.HLAuthorisationAction;
using HLJustificationAction = zentenix.lapsui.db.LAPSDB.History.Actions.HLJustificationAction;
using HistoryAction = zentenix.lapsui.db.LAPSDB.History.HistoryAction;
using WorkerSettings = zentenix.lapsui.configuration.Worker;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// The SMTP stand-in (stubs/smtp/start.sh) on port 2541, and the service's e-mail settings
    /// pointed at it for these tests; the settings are put back afterwards.
    /// </summary>
    public class MailWorkerSmtp : IDisposable
    {
        /// <summary>
        /// Used for both starting and stopping the server, so the two must match.
        /// </summary>
        public const int Port = 2541;
        /// <summary>
        /// A new temporary folder for each fixture instance, so no run reads another run's
        /// messages.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mail-workers-" + Guid.NewGuid().ToString("N"));
        private readonly string script;
        /// <summary>
        /// The settings as found before the constructor changed them, together with the fields
        /// below; Dispose writes them back.
        /// </summary>
        private readonly EmailSettings.EmailServiceType service;
        private readonly string server, from, website;
        private readonly int port;
        private readonly EmailSMTP.EncryptionMethod encryption;

        public MailWorkerSmtp()
        {
            // Walks up from the binaries' folder to the one holding stubs/smtp/start.sh. The
            // trailing '/' is trimmed so GetDirectoryName moves up a level.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "smtp", "start.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            script = Path.Combine(dir, "stubs", "smtp", "start.sh");
            // Paths are quoted so spaces survive. The script is given the message folder and the
            // port.
            Run("\"" + script + "\" \"" + Folder + "\" " + Port);

            // Saved before any setting is overwritten, so Dispose can restore the originals.
            service = EmailSettings.Service; server = EmailSMTP.SMTPServer; port = EmailSMTP.SMTPPort; encryption = EmailSMTP.ConnectionEncryption;
            from = EmailSettings.FromEmail; website = EmailSettings.WebsiteURL;
            EmailSettings.Service = EmailSettings.EmailServiceType.SMTP;
            EmailSettings.FromEmail = "overlaps@test.lan";
            EmailSettings.WebsiteURL = "http://127.0.0.1/";
            EmailSMTP.SMTPServer = "127.0.0.1";
            EmailSMTP.SMTPPort = Port;
            EmailSMTP.ConnectionEncryption = EmailSMTP.EncryptionMethod.None;
            // The administrator's address comes from the directory, as the renamed-user check keeps it.
            WorkerTests.RunDue(new RenamedUserCheck());
        }

        /// <summary>
        /// Only standard output is redirected, and it is read to the end, so the call returns once
        /// the script closes its output and exits.
        /// </summary>
        private static void Run(string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo("bash", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }
        }

        /// <summary>The messages received since the last call.</summary>
        public MimeMessage[] Take()
        {
            // Files are taken in file-name order, and every one is loaded before any is deleted.
            string[] files = Directory.GetFiles(Folder, "*.eml").OrderBy(f => f).ToArray();
            MimeMessage[] messages = files.Select(f => MimeMessage.Load(f)).ToArray();
            foreach (string f in files) File.Delete(f);
            return messages;
        }

        /// <summary>
        /// Restores the saved settings, then stops the server by passing "stop" and the port to the
        /// same script, then deletes the folder with any messages still in it.
        /// </summary>
        public void Dispose()
        {
            EmailSettings.Service = service; EmailSMTP.SMTPServer = server; EmailSMTP.SMTPPort = port; EmailSMTP.ConnectionEncryption = encryption;
            EmailSettings.FromEmail = from; EmailSettings.WebsiteURL = website;
            Run("\"" + script + "\" stop " + Port);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// The workers that send e-mail, built from the email/*.html templates and received
    /// by the SMTP stand-in.
    /// </summary>
    [Collection("service")]
    public class MailWorkerTests : IClassFixture<MailWorkerSmtp>
    {
        private readonly MailWorkerSmtp smtp;

        public MailWorkerTests(ServiceFixture service, MailWorkerSmtp smtp)
        {
            this.smtp = smtp;
        }

        private static long FinanceId => ADContainer.GetContainerIDFromDistinguishedName(WorkerTests.FinanceDN);

        /// <summary>
        /// Joins the recipients with ';', so a message to one address compares as that address, and
        /// a message to two gives "a;b".
        /// </summary>
        private static string To(MimeMessage m) => string.Join(";", m.To.Mailboxes.Select(a => a.Address));

        /// <summary>
        /// A password read on a watched container is mailed to the watcher and the additional
        /// recipient, once: the next run finds nothing new.
        /// </summary>
        [Fact]
        public void NotificationSender_MailsWatchersOfAReadPasswordOnce()
        {
            long admin = WorkerTests.AdminId, finance = FinanceId;
            smtp.Take();
            // The flags cover read and reset events. The last argument is the extra recipient,
            // mailed alongside the watcher.
            Assert.True(Notifications.AddNotification(admin, finance, Notifications.NotificationSettings.OnRead | Notifications.NotificationSettings.OnReset, 0, "secops@test.lan"));
            try
            {
                Assert.True(NotificationAction.Read(admin, finance, WorkerTests.WsFin01));
                WorkerTests.RunDue(new NotificationSender());

                MimeMessage[] mails = smtp.Take();
                // Both lists are sorted, since send order is not fixed; one message goes to each
                // address, the watcher's own address included.
                Assert.Equal(new[] { "secops@test.lan", "adminuser@test.lan" }.OrderBy(a => a), mails.Select(To).OrderBy(a => a));
                Assert.All(mails, m => Assert.Contains(WorkerTests.WsFin01, m.HtmlBody));

                // The second run finds the read already notified, so Take comes back empty.
                WorkerTests.RunDue(new NotificationSender());
                Assert.Empty(smtp.Take());
            }
            finally
            {
                Notifications.RemoveNotification(admin, finance);
            }
        }

        /// <summary>
        /// With recipient domains set, only addresses in one of them are mailed: not one on a
        /// domain whose name merely ends with it, nor others through a ';' at the end of the list;
        /// a space after a ';' is not part of the domain.
        /// </summary>
        [Fact]
        public void NotificationSender_MailsOnlyTheAuthorisedRecipientDomains()
        {
            long admin = WorkerTests.AdminId, finance = FinanceId;
            string domains = EmailSettings.AuthorisedRecipientDomains;
            smtp.Take();
            // A space after the ';' and a trailing ';' are included on purpose.
            EmailSettings.AuthorisedRecipientDomains = "other.lan; test.lan;";
            Assert.True(Notifications.AddNotification(admin, finance, Notifications.NotificationSettings.OnRead, 0, "secops@test.lan;spy@badtest.lan;audit@elsewhere.lan"));
            try
            {
                Assert.True(NotificationAction.Read(admin, finance, WorkerTests.WsFin01));
                WorkerTests.RunDue(new NotificationSender());
                // One message per allowed address: the watcher plus secops, already in sorted
                // order.
                Assert.Equal(new[] { "adminuser@test.lan", "secops@test.lan" }, smtp.Take().Select(To).OrderBy(a => a));
            }
            finally
            {
                Notifications.RemoveNotification(admin, finance);
                EmailSettings.AuthorisedRecipientDomains = domains;
            }
        }

        /// <summary>
        /// A pending request is mailed to its responder and marked sent; once answered, the
        /// requestor is told, and the notification flag flips to sent.
        /// </summary>
        [Fact]
        public void AuthorisationSenders_MailTheResponderThenTheRequestor()
        {
            long admin = WorkerTests.AdminId;
            smtp.Take();
            var request = AuthorisationRequest.Raise(AuthorisationRequest.RequestType.ReadPasswordRequest, admin, WorkerTests.WsFin01, "CN=WS-FIN01," + WorkerTests.FinanceDN, "workers-mail", FinanceId, "workers");
            try
            {
                // The administrator is entered as the responder, and the request sender mails that
                // responder.
                Assert.True(new AuthorisationResponse() { RequestID = request.RequestID, ResponderID = admin }.Insert());
                WorkerTests.RunDue(new AuthorisationRequestSender());
                Assert.Equal("adminuser@test.lan", To(Assert.Single(smtp.Take())));
                WorkerTests.RunDue(new AuthorisationRequestSender());
                Assert.Empty(smtp.Take());

                Assert.True(AuthorisationRequest.AuthoriseOrDeny(request.RequestID, admin, AuthorisationRequest.RequestStatus.Authorised, false, false));
                // The response sender acts on requests carrying the notification-pending flag, so
                // the flag is set by hand after authorising.
                Assert.True(AuthorisationRequest.AddFlag(request.RequestID, AuthorisationRequest.RequestFlags.AuthorisationNotificationPending));
                WorkerTests.RunDue(new AuthorisationResponseSender());
                Assert.Equal("adminuser@test.lan", To(Assert.Single(smtp.Take())));
                // Flags must equal the sent value alone, which shows the pending flag was cleared
                // rather than a second flag added.
                Assert.Equal((long)AuthorisationRequest.RequestFlags.AuthorisationNotificationSent,
                    WorkerTests.Scalar("SELECT Flags FROM AuthorisationRequest WHERE RequestID = $p0", request.RequestID));
            }
            finally
            {
                AuthorisationRequest.Delete(request.RequestID);
            }
        }

        /// <summary>
        /// When due, the report sender mails the four reports (expired and missing passwords from the
        /// directory, justifications and authorisation events from history) and is not due again.
        /// </summary>
        [Fact]
        public void ReportSender_MailsTheReportsWhenDue()
        {
            smtp.Take();
            int frequency = WorkerSettings.ReportEmailerCheckFrequencyMins;
            string to = WorkerSettings.ReportEmailerToAddresses;
            DateTime last = WorkerSettings.ReportEmailerLastCheck;
            try
            {
                // A 60-minute frequency with the last check two hours ago makes the reports due at
                // once.
                WorkerSettings.ReportEmailerCheckFrequencyMins = 60;
                WorkerSettings.ReportEmailerToAddresses = "reports@test.lan";
                WorkerSettings.ReportEmailerLastCheck = DateTime.UtcNow.AddHours(-2);
                // Both history entries carry the marker text "workers report", which the
                // assertions look for and the cleanup deletes by.
                new HLJustificationAction(WorkerTests.AdminId, "Finance", WorkerTests.WsFin01, "workers report").Insert();
                new HLAuthorisationAction(HistoryAction.AuthoriseRead, WorkerTests.AdminId, "Finance", WorkerTests.WsFin02, "workers report").Insert();

                WorkerTests.RunDue(new ReportSender());
                MimeMessage[] mails = smtp.Take();
                Assert.Equal(4, mails.Length);
                Assert.All(mails, m => Assert.Equal("reports@test.lan", To(m)));
                Assert.Contains(mails, m => m.HtmlBody.Contains("CN=SRV-APP01,OU=Servers,DC=test,DC=lan"));
                Assert.Contains(mails, m => m.HtmlBody.Contains("CN=SRV-NOLAPS01,OU=Servers,DC=test,DC=lan"));
                // Exactly two of the four reports come from history, one containing each marker
                // entry.
                Assert.Equal(2, mails.Count(m => m.HtmlBody.Contains("workers report")));

                // The first run moved the last-check time forward, so nothing is due and no mail
                // is sent.
                WorkerTests.RunDue(new ReportSender());
                Assert.Empty(smtp.Take());
            }
            finally
            {
                WorkerSettings.ReportEmailerCheckFrequencyMins = frequency;
                WorkerSettings.ReportEmailerToAddresses = to;
                WorkerSettings.ReportEmailerLastCheck = last;
                // Removes the two marker history entries inserted above.
                WorkerTests.Scalar("DELETE FROM HistoryLog WHERE Message LIKE '%workers report%'");
            }
        }
    }
}
