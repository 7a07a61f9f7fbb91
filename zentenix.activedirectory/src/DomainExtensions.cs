/*
 * Builds directory entries for a domain, for a search result and for an entry's parent. Each
 * entry's authentication type is set to Secure, Signing and Sealing, and the config's credentials
 * are applied only when both are non-blank. All three methods share one pattern: null input, a
 * null entry or any exception gives null. Exceptions are logged through the debug logger, not
 * thrown.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;

using zentenix.log;

namespace zentenix.activedirectory
{
  internal static class DomainExtensions
  {

    // ------------------------------------------------------------ PUBLIC

    public static DirectoryEntry GetDirectoryEntry(this Domain domainObject, DomainQueryConfig config)
    {
      // The try covers the null checks too, so any failure here, including one from a null config,
      // ends in the catch and a null return.
      try
      {
        if (domainObject == null)
        {
          return null;
        }

        Log.Write("Getting domain entry for LDAP://{0}", LogCat.INFORM, domainObject.Name);

        DirectoryEntry domain_entry = new DirectoryEntry(string.Format("LDAP://{0}", domainObject.Name), config.Username, config.Password, AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing);

        if (domain_entry == null)
        {
          Log.Write("Failed to get directory entry for search result {0}.", LogCat.INFORM, domainObject.Name);
          return null;
        }

        // Make double sure we've set the encryption flag.
        domain_entry.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

        // Both values must be non-blank to be reassigned; if either is blank, the entry keeps the
        // credentials given to the constructor.
        if (!string.IsNullOrWhiteSpace(config.Username) && !string.IsNullOrWhiteSpace(config.Password))
        {
          // Have to set username and password independently
          domain_entry.Username = config.Username;
          domain_entry.Password = config.Password;
        }

        return domain_entry;
      }
      catch (Exception ex)
      {
        Log.WriteDebugException("Exception getting directory entry for result object: {0}.", ex, domainObject.Name);
      }

      // Reached only after an exception has been caught and logged.
      return null;
    }


    public static DirectoryEntry GetDirectoryEntry(this SearchResult resultObject, DomainQueryConfig config)
    {
      try
      {
        if (resultObject == null)
        {
          return null;
        }

        // The entry comes from the search result itself, so the config's authentication settings
        // are applied afterward.
        DirectoryEntry de = resultObject.GetDirectoryEntry();

        if (de == null)
        {
          Log.Write("Failed to get directory entry for search result {0}.", LogCat.INFORM, resultObject.Path);
          return null;
        }

        // Make double sure we've set the encryption flag.
        de.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

        // If either value is blank, the entry keeps the credentials the search result gave it.
        if (!string.IsNullOrWhiteSpace(config.Username) && !string.IsNullOrWhiteSpace(config.Password))
        {
          // Have to set username and password independently
          de.Username = config.Username;
          de.Password = config.Password;
        }

        return de;
      }
      catch (Exception ex)
      {
        Log.WriteDebugException("Exception getting directory entry for result object: {0}.", ex, resultObject.Path);
      }

      return null;
    }


    public static DirectoryEntry GetParent(this DirectoryEntry deChild, DomainQueryConfig config)
    {
      try
      {
        if (deChild == null)
        {
          return null;
        }

        // The parent is read from the child entry; the flags and credentials below are set on that
        // parent.
        DirectoryEntry deParent = deChild.Parent;

        if (deParent == null)
        {
          Log.Write("Failed to get the parent of directory entry {0}.", LogCat.INFORM, deChild.Path);
          return null;
        }

        // Make double sure we've set the encryption flag.
        deParent.AuthenticationType = AuthenticationTypes.Secure | AuthenticationTypes.Signing | AuthenticationTypes.Sealing;

        if (!string.IsNullOrWhiteSpace(config.Username) && !string.IsNullOrWhiteSpace(config.Password))
        {
          // Have to set username and password independently
          deParent.Username = config.Username;
          deParent.Password = config.Password;
        }

        return deParent;
      }
      catch (Exception ex)
      {
        Log.WriteDebugException("Exception getting the parent of directory entry {0}.", ex, deChild.Path);
      }

      // Reached only through the catch above, so callers see null on failure.
      return null;
    }


  }
}
