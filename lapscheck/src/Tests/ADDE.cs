/*
 * Opens an Active Directory object over LDAP and runs staged connectivity and LAPS checks against
 * it, printing each result through Output. GetDirectoryEntry builds the entry, and CanOpen uses it
 * to load and print the object. Test calls CanOpen, then LAPSProperties.Test, then
 * Computer.RunTest only for names starting with "cn=". It stops at the first stage that fails.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;

namespace lapscheck.Tests
{
    internal static class ADDE
    {
        /// <summary>
        /// Builds an entry with secure, signed and sealed authentication. It returns null instead
        /// of throwing if construction fails. Binding to the directory is lazy, so connection
        /// errors usually appear later, when a property is read.
        /// </summary>
        public static DirectoryEntry GetDirectoryEntry(string distinguishedName, string username = null, string password = null)
        {
            // This check sits outside the try, so null or whitespace input reaches the caller as
            // an ArgumentNullException instead of being turned into a null return.
            if (string.IsNullOrWhiteSpace(distinguishedName))
            {
                throw new ArgumentNullException(nameof(distinguishedName));
            }

            try
            {
                // Ensure LDAP is specified
                if (!distinguishedName.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                {
                    distinguishedName = "LDAP://" + distinguishedName;
                }

                // With a null username and password, DirectoryEntry binds with the credentials of
                // the current process.
                return new DirectoryEntry(distinguishedName, username, password)
                {
                    // Always enforce secure auth for LAPS
                    AuthenticationType = AuthenticationTypes.Secure |
                                         AuthenticationTypes.Signing |
                                         AuthenticationTypes.Sealing
                };
            }
            catch (Exception ex)
            {
                // The HResult is printed in hexadecimal alongside the message.
                Output.WriteLine("Failed to open Active Directory: [0x{0}] {1}", ex.HResult.ToString("X"), ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Test Active Directory connectivity and LAPS knowledge.
        /// </summary>
        public static bool Test(string distinguishedName, string username = null, string password = null)
        {
            Output.WriteLine("Testing Connection to Active Directory '{0}'...", distinguishedName);
            Output.WriteLine(" ");

            // Each stage returns false as soon as it fails, so later stages never run against an
            // object that could not be read.
            if (!CanOpen(distinguishedName, username, password))
            {
                return false;
            }

            Output.WriteLine(" ");
            if (!LAPSProperties.Test(distinguishedName, username, password))
            {
                return false;
            }

            // Test if using CN
            if (distinguishedName.StartsWith("cn=", StringComparison.OrdinalIgnoreCase))
            {
                Output.WriteLine(" ");
                if (!Computer.RunTest(distinguishedName, username, password))
                {
                    return false;
                }
            }

            // Reached only when every stage that applies has passed.
            return true;
        }

        #region Private Methods

        /// <summary>
        /// Binds to the object, prints its identity, and for computer objects also prints account
        /// attributes and the owner. Any exception from binding or reading is reported and yields
        /// false.
        /// </summary>
        private static bool CanOpen(string distinguishedName, string username = null, string password = null)
        {
            try
            {
                Output.WriteLine("Attempting to open Active Directory connection and load object...");
                // The entry is disposed on every return path.
                using (var entry = GetDirectoryEntry(distinguishedName, username, password))
                {
                    // Reading Name forces the bind, so an unreachable or missing object usually
                    // throws here. An empty name is also treated as a failure.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        Output.WriteLine("Error: unable to retrieve object - no name was returned.");
                        return false;
                    }

                    Output.WriteLine("Successfully Retrieved Object: ");
                    Output.WriteLine("  Name: {0}", entry.Name);
                    Output.WriteLine("  GUID: {0}", entry.Guid.ToString());
                    Output.WriteLine("  Class: {0}", entry.SchemaClassName);

                    if (entry.SchemaClassName.Equals("computer", StringComparison.OrdinalIgnoreCase))
                    {
                        // Value is null for an attribute the object lacks, which prints as an
                        // empty field.
                        Output.WriteLine("  Primary Group ID: {0}", entry.Properties["primaryGroupID"].Value);
                        Output.WriteLine("  sAMAccountName: {0}", entry.Properties["sAMAccountName"].Value);
                        Output.WriteLine("  sAMAccountType: {0}", entry.Properties["sAMAccountType"].Value);

                        // Try to retrieve owner SID, fall back to the account name if it can't be mapped.
                        IdentityReference reference = null;
                        try
                        {
                            // The owner is read from the object's security descriptor.
                            reference = entry.ObjectSecurity.GetOwner(typeof(SecurityIdentifier));
                        }
                        catch (IdentityNotMappedException)
                        {
                            reference = entry.ObjectSecurity.GetOwner(typeof(NTAccount));
                        }

                        if (reference == null)
                        {
                            Output.WriteLine("  Owner: Unable to retrieve owner.");
                        }
                        else
                        {
                            // If we were unable to read the owner name, we may get their SID back
                            if (reference.Value.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase))
                            {
                                // SIDs starting with S-1-5-21- belong to domain or machine
                                // accounts, so the raw SID is printed first and a name lookup is
                                // then tried.
                                Output.WriteLine("  Owner SID: {0}", reference.Value);

                                // If translation fails, the exception is swallowed and only the
                                // SID line is printed.
                                try
                                {
                                    var name = new SecurityIdentifier(reference.Value)
                                        .Translate(typeof(NTAccount))
                                        .ToString();
                                    if (!string.IsNullOrWhiteSpace(name))
                                    {
                                        Output.WriteLine("  Owner Name: {0}", name);
                                    }
                                }
                                catch (Exception) { }
                            }
                            else
                            {
                                // Account names and other SID forms are printed as they are.
                                Output.WriteLine("  Owner: {0}", reference.Value);
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // This catch also covers a null entry from GetDirectoryEntry, since dereferencing
                // it throws here.
                Output.WriteLine("Failed to open distinguished name: [0x{0}] {1}", ex.HResult.ToString("X"), ex.Message);
            }

            return false;
        }

        #endregion
    }
}
