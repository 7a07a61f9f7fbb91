#pragma warning disable IDE1006 // Naming Style

namespace zentenix.lapsui.email
{
  /// <summary>
  /// Wraps the details about an email address so we don't have to require it in various
  /// handler methods.
  /// </summary>
  public class EmailAddress
  {
    string _email;

    /// <summary>
    /// Gets or sets the e-mail address portion of the email address.
    /// </summary>
    /// <value>The e-mail address.</value>
    public string Email
    {
      get { return _email; }
      set { _email = value; }
    }

    /// <summary>
    /// May stay null; handlers pass it through as the display name, so an address without a name is
    /// sent bare.
    /// </summary>
    string _name;
    /// <summary>
    /// Gets or sets the name of the email address.
    /// </summary>
    /// <value>The name of the email address.</value>
    public string Name
    {
      get { return _name; }
      set { _name = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="email.EmailAddress"/> class.
    /// </summary>
    public EmailAddress()
    {

    }

    /// <summary>
    /// Initializes a new instance of the <see cref="email.EmailAddress"/> class.
    /// </summary>
    /// <param name="email">The email address</param>
    /// <param name="name">(optional) The name assigned to the email address.</param>
    public EmailAddress(string email, string name = null)
    {
      // Neither value is checked here; a null or malformed address only fails later, when a
      // handler builds its library address from it.
      Email = email;
      Name = name;
    }
  }
}
