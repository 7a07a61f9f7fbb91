/*
 * Sends mail over SMTP with System.Net.Mail, using the host, port, credentials and timeout from
 * NetworkEmailBase plus SSL, delivery-format and target-name options. The single-recipient Send
 * wraps its address in an array and calls the array overload. That overload first checks Host and
 * may split Username into domain and user. It then configures an SmtpClient, builds a UTF-8
 * MailMessage with To and CC lists and sends it.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Text;

using zentenix.log;
using zentenix.system.ExtensionMethods;

#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email
{
  public class SMTPEmailHandler : NetworkEmailBase
  {
    public bool UseInternationalDeliveryFormat { get; set; }
    public string TargetName { get; set; }

    public bool EnableSSL { get; set; }

    /// <summary>
    /// Gets or sets if the configured username should be converted to domain/username 
    /// if it is DOMAIN\username or just a username.  Default is true.
    /// </summary>
    /// <value><c>true</c> if split domain credentials; otherwise, <c>false</c>.</value>
    public bool SplitDomainCredentials { get; set; } = true;

    public SMTPEmailHandler() : base()
    {
    }

    /// <summary>
    /// Unlike the parameterless constructor, this one turns SSL on by default; enableSSL is the
    /// third parameter, ahead of the credentials, so its position differs from the base
    /// constructor.
    /// </summary>
    public SMTPEmailHandler(string host, int port = 587, bool enableSSL = true, string username = null, string password = null, string domain = null) : base(host, port, username, password, domain)
    {
      EnableSSL = enableSSL;
    }

    public override void Dump()
    {
      base.Dump();

      Log.Write("  EnableSSL: {0}", LogCat.Info, EnableSSL);
      Log.Write("  Use International Delivery Format: {0}", LogCat.Info, UseInternationalDeliveryFormat);
      Log.Write("  Target Name: {0}", LogCat.Info, TargetName ?? "Not Set");
    }

    public override bool Send(EmailAddress from, EmailAddress to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      return Send(from, new EmailAddress[] { to }, subject, messageContent, htmlContent, ccAddressList);
    }

    public override bool Send(EmailAddress from, EmailAddress[] to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {

      if (string.IsNullOrWhiteSpace(Host))
        throw new NullReferenceException("An email host must be specified.");

      // The split runs only when enabled, no Domain is set and a Username exists. Its results
      // overwrite Domain and Username on this instance, so Dump and later sends see the split
      // values, and once Domain becomes non-blank the split is skipped.
      if ((SplitDomainCredentials && string.IsNullOrWhiteSpace(Domain)) && !string.IsNullOrWhiteSpace(Username))
      {
        string domain, username;
        Username.SplitUsername(out domain, out username);
        Domain = domain;
        Username = username;
        Log.Write("SMTP Email credentials split into Domain: '{0}', Username: '{1}'.", LogCat.Debug, Domain, Username);
      }

      try
      {
        using (SmtpClient client = new SmtpClient(Host, Port))
        {
          if (!string.IsNullOrWhiteSpace(Username))
          {
            // Explicit credentials replace the default ones; the domain is added only when
            // present, so a split that yields no domain still sends user and password.
            client.UseDefaultCredentials = false;
            if (string.IsNullOrWhiteSpace(Domain))
              client.Credentials = new NetworkCredential(Username, Password);
            else
              client.Credentials = new NetworkCredential(Username, Password, Domain);
          }
          client.DeliveryFormat = UseInternationalDeliveryFormat ? SmtpDeliveryFormat.International : SmtpDeliveryFormat.SevenBit;
          client.EnableSsl = EnableSSL;
          client.DeliveryMethod = SmtpDeliveryMethod.Network;

          // Assigned only when non-blank, otherwise the client's own default stays.
          if (!string.IsNullOrWhiteSpace(TargetName))
            client.TargetName = TargetName;

          client.Timeout = Timeout;

          MailMessage message = new MailMessage()
          {
            Body = messageContent,
            IsBodyHtml = htmlContent,
            BodyEncoding = Encoding.UTF8,
            Subject = subject,
            SubjectEncoding = Encoding.UTF8
          };


          message.From = new MailAddress(from.Email, from.Name);

          foreach (EmailAddress tgt in to)
            message.To.Add(new MailAddress(tgt.Email, tgt.Name));

          if (ccAddressList != null && ccAddressList.Length > 0)
          {
            foreach (string addr in ccAddressList)
              message.CC.Add(new MailAddress(addr));
          }

          client.Send(message);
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
