/*
 * Holds the server settings shared by network senders and leaves both Send overloads abstract.
 * Port defaults to 587 and Timeout to 5000 milliseconds, the unit both SmtpClient types shown here
 * take.
 */
using zentenix.log;

#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email
{
  public abstract class NetworkEmailBase : IEmailHandler
  {
    public string Host { get; set; }
    public int Port { get; set; } = 587;
    public string Username { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }

    public int Timeout { get; set; } = 5000;

    public NetworkEmailBase()
    {

    }

    /// <summary>
    /// Port defaults to 587 here too, so omitting it matches the default the property gets under
    /// the parameterless constructor.
    /// </summary>
    public NetworkEmailBase(string host, int port = 587, string username = null, string password = null, string domain = null)
    {
      Host = host;
      Port = port;
      Username = username;
      Password = password;
      Domain = domain;
    }

    /// <summary>
    /// Logs each setting, substituting Not Set for nulls; the password is reported only as Set or
    /// Not Set, never its value.
    /// </summary>
    public virtual void Dump()
    {
      Log.Write("SMTP Email Settings:");

      Log.Write("  Host: {0}", LogCat.Info, Host ?? "Not Set");
      Log.Write("  Port: {0}", LogCat.Info, Port);
      Log.Write("  Username: {0}", LogCat.Info, Username ?? "Not Set");
      Log.Write("  Password: {0}", LogCat.Info, Password == null ? "Not Set" : "Set");
      Log.Write("  Domain: {0}", LogCat.Info, Domain ?? "Not Set");
      Log.Write("  Timeout: {0}", LogCat.Info, Timeout);
    }

    public abstract bool Send(EmailAddress from, EmailAddress to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null);

    public abstract bool Send(EmailAddress from, EmailAddress[] to, string subject, string messageContent, bool htmlContent = true, string[] ccAddressList = null);
  }
}
