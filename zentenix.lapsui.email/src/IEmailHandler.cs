/*
 * Common contract for mail senders: Dump logs the sender's settings, and Send delivers one message
 * to one or several recipients.
 */
#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email 
{   
  public interface IEmailHandler
  {
    void Dump();

    bool Send(EmailAddress from, EmailAddress recipients, string subject, string messageBody, bool htmlMessage = true, string[] ccs = null);

    bool Send(EmailAddress from, EmailAddress[] recipients, string subject, string messageBody, bool htmlMessage = true, string[] ccs = null);
  }  
}
