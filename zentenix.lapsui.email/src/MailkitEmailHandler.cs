/*
 * Sends mail over SMTP with the MailKit and MimeKit libraries, using the host, port, credentials
 * and timeout held by NetworkEmailBase. The single-recipient Send wraps its address in a
 * one-element array and defers to the array overload. That overload builds a MIME message, maps
 * SocketConfig to a MailKit socket option, then connects, optionally authenticates, sends and
 * disconnects.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

using MailKit.Net.Smtp;
using MailKit.Security;

using MimeKit;

using zentenix.log;

#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email
{
  public class MailkitEmailHandler : NetworkEmailBase
  {
    // support MailKit
    public enum SecureSocketConfig
    {
      Auto,
      None,
      SSLOrTLS,
      TLSOnly,
      /// <summary>
      /// Each lowercase alias shares the value of its capitalised member, so either spelling parses
      /// to the same option.
      /// </summary>
      none = None, auto = Auto, ssl = SSLOrTLS, tls = TLSOnly // the names the service uses
    }

    /// <summary>
    /// Left unset it is Auto, which the switch in Send passes through as SecureSocketOptions.Auto.
    /// </summary>
    public SecureSocketConfig SocketConfig;

    public MailkitEmailHandler() : base()
    {
    }

    public MailkitEmailHandler(string host, int port = 587, string username = null, string password = null, string domain = null) : base(host, port, username, password, domain)
    {
    }

    public override bool Send(EmailAddress from, EmailAddress to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      return Send(from, new EmailAddress[] { to }, subject, messageContent, htmlContent, ccAddressList);
    }

    public override bool Send(EmailAddress from, EmailAddress[] to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      if (string.IsNullOrWhiteSpace(Host))
        throw new NullReferenceException("An email host must be specified.");

      try
      {
        MimeMessage mail = new MimeMessage();

        mail.From.Add(new MailboxAddress(from.Name, from.Email));
        foreach (EmailAddress tgt in to)
          mail.To.Add(new MailboxAddress(tgt.Name, tgt.Email));
        mail.Subject = subject;

        if (ccAddressList != null && ccAddressList.Length > 0)
        {
          foreach (string cc in ccAddressList)
            mail.Cc.Add(MailboxAddress.Parse(cc));
        }

        BodyBuilder builder = htmlContent
          ? new BodyBuilder() { HtmlBody = messageContent }
          : new BodyBuilder() { TextBody = messageContent };
        mail.Body = builder.ToMessageBody();

        using (SmtpClient email = new SmtpClient())
        {
          // Accepts the server certificate only when the TLS handshake reported no policy errors.
          email.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;
          SecureSocketOptions ssl = SecureSocketOptions.Auto;
          switch (SocketConfig)
          {
            case SecureSocketConfig.None:
              ssl = SecureSocketOptions.None;
              break;
            case SecureSocketConfig.SSLOrTLS:
              // Port 465 gets TLS from the first byte; any other port, such as the default 587,
              // upgrades with STARTTLS if the server offers it.
              ssl = (Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
              break;
            case SecureSocketConfig.TLSOnly:
              ssl = SecureSocketOptions.StartTls;
              break;
          }

          email.Connect(Host, Port, ssl);

          if (!string.IsNullOrWhiteSpace(Username))
            email.Authenticate(Username, Password);
          // Applied after Connect and Authenticate, so it governs Send and Disconnect.
          email.Timeout = Timeout;

          email.Send(mail);
          email.Disconnect(true);
        }

        return true;
      }
      catch (Exception)
      {
        throw;
      }
    }
  }
}
