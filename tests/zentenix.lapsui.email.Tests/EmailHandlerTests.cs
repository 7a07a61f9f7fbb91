/*
 * Runs the e-mail handlers end to end against two local SMTP servers started by a bash script. One
 * server accepts anonymous mail and the other requires signing in. Each server saves every message
 * it accepts as an .eml file in its own folder under a temporary root. SmtpStandIn is created once
 * for the test class: it stops any servers left on the two ports and starts both, and when
 * disposed it stops them and deletes the root. Each test sends through a handler, mostly via
 * SendAsService, then finds the saved message by subject and checks its headers and decoded body;
 * the pickup and text handlers write to folders under the same root instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Mail;
using System.Net.Sockets;
using MailKit.Security;
using Xunit;
using zentenix.lapsui.email;

namespace zentenix.lapsui.email.Tests
{
    /// <summary>
    /// Starts two SMTP stand-ins (stubs/smtp/start.sh) for the tests and stops them afterwards: one on
    /// port 2526 where signing in is optional, one on port 2527 where it is required.
    /// Both accept AUTH for smtpuser / Smtp-Pass1.
    /// </summary>
    public class SmtpStandIn : IDisposable
    {
        public const int OpenPort = 2526, AuthPort = 2527;
        public const string User = "smtpuser", Password = "Smtp-Pass1";
        /// <summary>
        /// A new folder name for each fixture, so .eml files from other runs can never match a
        /// subject.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "email.tests." + Guid.NewGuid().ToString("N"));
        readonly string script;

        public SmtpStandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output folder until it finds the start script. TrimEnd('/')
            // removes a trailing slash so that GetDirectoryName returns the parent folder rather
            // than the same one. If no ancestor holds the script, dir ends up null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "stubs", "smtp", "start.sh")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            script = Path.Combine(dir, "stubs", "smtp", "start.sh");
            Stop(); // one left from a broken run would keep mail elsewhere
            Start(MailFolder(OpenPort), OpenPort, false);
            Start(MailFolder(AuthPort), AuthPort, true);
        }

        public string MailFolder(int port) => Path.Combine(Root, port.ToString());

        void Start(string folder, int port, bool authRequired)
        {
            // The script receives the folder and port as arguments, and the credentials and the
            // sign-in requirement as environment variables. WaitForExit means it must leave the
            // server running and then exit; any non-zero exit code aborts the fixture, so no test
            // runs without a server.
            var psi = new ProcessStartInfo("bash", "\"" + script + "\" \"" + folder + "\" " + port) { UseShellExecute = false };
            psi.EnvironmentVariables["SMTP_USER"] = User;
            psi.EnvironmentVariables["SMTP_PASSWORD"] = Password;
            psi.EnvironmentVariables["SMTP_AUTH_REQUIRED"] = authRequired ? "1" : "0";
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("SMTP stand-in did not start on port " + port);
            }
        }

        void Stop()
        {
            // The script's output is redirected so its messages stay out of the test log. The exit
            // code is not checked, so stopping a port where nothing is running is not treated as
            // an error.
            foreach (int port in new[] { OpenPort, AuthPort })
                using (var p = Process.Start(new ProcessStartInfo("bash", "\"" + script + "\" stop " + port) { UseShellExecute = false, RedirectStandardOutput = true }))
                    p.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
            // Deletes, in one recursive call, the mail folders of both servers and the pickup and
            // text folders that the tests create.
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same SmtpStandIn, so the servers start once
    /// and messages from all tests collect in the same two folders; this is why each test uses a
    /// subject of its own.
    /// </summary>
    public class EmailHandlerTests : IClassFixture<SmtpStandIn>
    {
        readonly SmtpStandIn smtp;
        static readonly EmailAddress From = new EmailAddress("laps@test.lan", "LAPS Portal");

        public EmailHandlerTests(SmtpStandIn smtp)
        {
            this.smtp = smtp;
        }

        /// <summary>Sends as the service's EmailTemplate does: through the interface, with its argument names.</summary>
        static bool SendAsService(IEmailHandler handler, string subject, string body, string[] ccs = null)
        {
            // Named arguments tie this call to the parameter names of IEmailHandler.Send, so
            // renaming one of them breaks compilation here. The first recipient has a null display
            // name, and ccs becomes an empty array rather than null.
            return handler.Send(
                from: From,
                recipients: new[] { new EmailAddress("admin@test.lan", null), new EmailAddress("helpdesk@test.lan", "Help Desk") },
                subject: subject,
                messageBody: body,
                htmlMessage: true,
                ccs: ccs ?? new string[0]);
        }

        /// <summary>The one message the stand-in kept whose subject is the given one.</summary>
        string Received(int port, string subject)
        {
            // Matching on the Subject header means subjects must be unique across the class;
            // Assert.Single fails if a subject was kept twice or not at all.
            var found = Directory.GetFiles(smtp.MailFolder(port), "*.eml").Select(File.ReadAllText)
                .Where(m => m.Contains("Subject: " + subject)).ToList();
            Assert.Single(found);
            return found[0];
        }

        /// <summary>The body of a kept message, decoded when it was sent as base64.</summary>
        static string Body(string mail)
        {
            // The first blank line ends the headers, and the rest, trimmed, is the body. It is
            // decoded as UTF-8 only when the headers declare base64, and Convert.FromBase64String
            // skips the line breaks inside the encoded text.
            int i = mail.IndexOf("\r\n\r\n");
            string body = mail.Substring(i + 4).Trim();
            return mail.Substring(0, i).Contains("Content-Transfer-Encoding: base64") ? Encoding.UTF8.GetString(Convert.FromBase64String(body)) : body;
        }

        [Fact]
        public void MailKitHandler_SendsToTheSmtpServer()
        {
            // none means no TLS at all, which the server on OpenPort accepts.
            var handler = new MailkitEmailHandler("127.0.0.1", SmtpStandIn.OpenPort) { SocketConfig = MailkitEmailHandler.SecureSocketConfig.none };

            Assert.True(SendAsService(handler, "MailKit plain", "<p>Password for PC01 expired</p>", new[] { "audit@test.lan" }));

            string mail = Received(SmtpStandIn.OpenPort, "MailKit plain");
            // The envelope list shows both To addresses and then the cc, so the cc address was
            // delivered to and not only named in the Cc header.
            Assert.Contains("X-Envelope-To: admin@test.lan, helpdesk@test.lan, audit@test.lan", mail);
            Assert.Contains("Cc: audit@test.lan", mail);
            Assert.Contains("Content-Type: text/html", mail);
            Assert.Equal("<p>Password for PC01 expired</p>", Body(mail));
        }

        [Fact]
        public void MailKitHandler_SignsInOnlyWithAUsername_AndReportsRefusals()
        {
            // The server on AuthPort refuses mail from a client that has not signed in; auto and ssl
            // (not port 465) both send in the clear to a server without STARTTLS.
            var signedIn = new MailkitEmailHandler("127.0.0.1", SmtpStandIn.AuthPort, SmtpStandIn.User, SmtpStandIn.Password) { SocketConfig = MailkitEmailHandler.SecureSocketConfig.auto };
            Assert.True(SendAsService(signedIn, "MailKit auth", "signed in"));
            Assert.Equal("signed in", Body(Received(SmtpStandIn.AuthPort, "MailKit auth")));

            var wrongPassword = new MailkitEmailHandler("127.0.0.1", SmtpStandIn.AuthPort, SmtpStandIn.User, "wrong") { SocketConfig = MailkitEmailHandler.SecureSocketConfig.ssl };
            // A wrong password surfaces from Send as MailKit's AuthenticationException rather than
            // as a false return.
            Assert.Throws<AuthenticationException>(() => SendAsService(wrongPassword, "MailKit wrong password", "x"));

            var anonymous = new MailkitEmailHandler("127.0.0.1", SmtpStandIn.AuthPort) { SocketConfig = MailkitEmailHandler.SecureSocketConfig.none };
            // With no username the handler does not sign in, and the server's refusal reaches the
            // caller as ServiceNotAuthenticatedException.
            Assert.Throws<MailKit.ServiceNotAuthenticatedException>(() => SendAsService(anonymous, "MailKit anonymous", "x"));

            // Of the three attempts, only the signed-in message was kept on the server.
            Assert.Single(Directory.GetFiles(smtp.MailFolder(SmtpStandIn.AuthPort), "*.eml"), f => File.ReadAllText(f).Contains("Subject: MailKit"));
        }

        [Fact]
        public void MailKitHandler_TlsOnlyRefusesAServerWithoutStartTls()
        {
            var handler = new MailkitEmailHandler("127.0.0.1", SmtpStandIn.OpenPort) { SocketConfig = MailkitEmailHandler.SecureSocketConfig.tls };

            // tls requires STARTTLS. This server does not offer it, so Send throws
            // NotSupportedException, and the check below confirms that nothing was delivered.
            Assert.Throws<NotSupportedException>(() => SendAsService(handler, "MailKit tls", "x"));
            Assert.DoesNotContain(Directory.GetFiles(smtp.MailFolder(SmtpStandIn.OpenPort), "*.eml"), f => File.ReadAllText(f).Contains("Subject: MailKit tls"));
        }

        [Fact]
        public void SmtpHandler_SendsToTheSmtpServer_WithAndWithoutSigningIn()
        {
            var handler = new SMTPEmailHandler("127.0.0.1", SmtpStandIn.OpenPort, false);
            Assert.True(handler.Send(From, new EmailAddress("admin@test.lan"), "System.Net.Mail plain", "Report attached", false, new[] { "audit@test.lan" }));
            string mail = Received(SmtpStandIn.OpenPort, "System.Net.Mail plain");
            Assert.Contains("X-Envelope-To: admin@test.lan, audit@test.lan", mail);
            Assert.Contains("Content-Type: text/plain", mail);
            Assert.Equal("Report attached", Body(mail));

            // A DOMAIN\user name is split once; the server sees the bare user name.
            var signedIn = new SMTPEmailHandler("127.0.0.1", SmtpStandIn.AuthPort, false, "TEST\\" + SmtpStandIn.User, SmtpStandIn.Password);
            Assert.True(SendAsService(signedIn, "System.Net.Mail auth", "<b>signed in</b>"));
            // The name TEST\smtpuser is exposed in two parts: Domain is TEST and Username is
            // smtpuser.
            Assert.Equal("TEST", signedIn.Domain);
            Assert.Equal(SmtpStandIn.User, signedIn.Username);
            Assert.Equal("<b>signed in</b>", Body(Received(SmtpStandIn.AuthPort, "System.Net.Mail auth")));

            var anonymous = new SMTPEmailHandler("127.0.0.1", SmtpStandIn.AuthPort, false);
            // System.Net.Mail reports the server's refusal of an anonymous sender as
            // SmtpException.
            Assert.Throws<SmtpException>(() => SendAsService(anonymous, "System.Net.Mail anonymous", "x"));
        }

        [Fact]
        public void NetworkHandlers_ReportAWrongServerOrPort()
        {
            // Nothing listens on port 1 of this machine.
            var mailkit = new MailkitEmailHandler("127.0.0.1", 1) { SocketConfig = MailkitEmailHandler.SecureSocketConfig.none };
            // ThrowsAny accepts SocketException or any type derived from it, while Throws would
            // need that exact type.
            Assert.ThrowsAny<SocketException>(() => SendAsService(mailkit, "wrong port", "x"));

            var smtpClient = new SMTPEmailHandler("127.0.0.1", 1, false);
            // Unlike MailKit, the System.Net.Mail handler surfaces the failed connection as
            // SmtpException.
            Assert.Throws<SmtpException>(() => SendAsService(smtpClient, "wrong port", "x"));

            // A MailKit handler with no host set, and an SMTP handler whose host is a single
            // space, both end in NullReferenceException rather than in a network error.
            Assert.Throws<NullReferenceException>(() => SendAsService(new MailkitEmailHandler(), "no host", "x"));
            Assert.Throws<NullReferenceException>(() => SendAsService(new SMTPEmailHandler(" ", 25), "no host", "x"));
        }

        [Fact]
        public void PickupDirectoryHandler_WritesAMessageFile()
        {
            string folder = Path.Combine(smtp.Root, "pickup");
            // Instead of sending, this handler writes the message into the folder as an .eml file,
            // and Assert.Single below confirms there is exactly one file after one send.
            IEmailHandler handler = new PickupDirectoryEmailHandler(folder, false);

            Assert.True(SendAsService(handler, "Pickup", "<p>queued</p>", new[] { "audit@test.lan" }));

            string mail = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*.eml")));
            Assert.Contains("Subject: Pickup", mail);
            Assert.Contains("Cc: audit@test.lan", mail);
            Assert.Contains("Content-Type: text/html", mail);
            Assert.Equal("<p>queued</p>", Body(mail));
        }

        [Fact]
        public void TextHandler_WritesHeaderAndMessageFiles()
        {
            string folder = Path.Combine(smtp.Root, "text");
            IEmailHandler handler = new TextEmailHandler(folder);

            Assert.True(SendAsService(handler, "Text", "<p>caf\u00e9</p>"));
            // The text handler writes each message as a header file and a body file; the body
            // file's extension follows htmlMessage, .html for the first send here and .txt for
            // this one.
            Assert.True(handler.Send(From, new EmailAddress("admin@test.lan"), "Plain", "plain body", false));

            string head = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*-head.txt"), f => File.ReadAllText(f).Contains("Subject: Text")));
            // Each address is written as "name <address>" followed by a semicolon. The first
            // recipient has no display name, so its entry begins with a space, which gives the two
            // spaces after "To:".
            Assert.Equal("From: LAPS Portal <laps@test.lan>;" + Environment.NewLine + "To:  <admin@test.lan>;Help Desk <helpdesk@test.lan>;" + Environment.NewLine + "Subject: Text", head);
            // The é comes back as '?': the body file is written in an encoding that replaces
            // characters it cannot hold with a literal question mark.
            Assert.Equal("<p>caf?</p>", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*-mssg.html"))));
            Assert.Equal("plain body", File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "*-mssg.txt"))));

            // A null folder is not rejected up front; the send throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => SendAsService(new TextEmailHandler(null), "no path", "x"));
        }
    }
}
