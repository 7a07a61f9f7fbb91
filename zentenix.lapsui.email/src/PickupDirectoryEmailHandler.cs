/*
 * Writes messages into a directory with System.Net.Mail instead of sending them over the network;
 * SmtpClient in pickup-directory mode stores each message as a file there. The single-recipient
 * Send wraps its address in an array and calls the array overload, which creates the directory if
 * needed, builds a UTF-8 MailMessage and hands it to the client.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Text;

using zentenix.log;

#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email
{
  public class PickupDirectoryEmailHandler : IEmailHandler
  {
    /// <summary>
    /// When true, the client uses the International delivery format, which allows non-ASCII
    /// addresses; otherwise seven-bit.
    /// </summary>
    public bool UseInternationalDeliveryFormat { get; set; }

    public string PickupDirectoryLocation { get; set; }

    public PickupDirectoryEmailHandler(string pickupDirectory, bool useInternationalDeliveryFormat = false)
    {
      PickupDirectoryLocation = pickupDirectory;
      UseInternationalDeliveryFormat = useInternationalDeliveryFormat;
    }

    public void Dump()
    {
      Log.Write("Pickup Directory Email Settings: ");
      Log.Write("  Pickup Directory: {0}", LogCat.Info, PickupDirectoryLocation);
    }

    public bool Send(EmailAddress from, EmailAddress to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      return Send(from, new EmailAddress[] { to }, subject, messageContent, htmlContent, ccAddressList);
    }

    public bool Send(EmailAddress from, EmailAddress[] to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null)
    {
      try
      {
        // CreateDirectory also makes missing parent folders, so a nested path works on first use.
        if (!Directory.Exists(PickupDirectoryLocation))
          Directory.CreateDirectory(PickupDirectoryLocation);

        using (SmtpClient client = new SmtpClient())
        {
          client.DeliveryFormat = UseInternationalDeliveryFormat ? SmtpDeliveryFormat.International : SmtpDeliveryFormat.SevenBit;
          client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
          client.PickupDirectoryLocation = PickupDirectoryLocation;
          MailMessage message = new MailMessage()
          {
            Body = messageContent,
            IsBodyHtml = htmlContent,
            BodyEncoding = System.Text.Encoding.UTF8,
            Subject = subject,
            SubjectEncoding = System.Text.Encoding.UTF8
          };

          // MailAddress takes the address first and the display name second, the reverse of the
          // MimeKit order in the MailKit handler.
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
      catch (Exception ex)
      {
        // Failures are logged at debug level and then rethrown, so callers see the exception
        // rather than a false result.
        Log.WriteDebugException("Exception sending email.", ex);
        throw;
      }
    }
  }
}
