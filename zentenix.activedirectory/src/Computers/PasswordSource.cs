using zentenix.log;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// Defines the sources of password information attached to computer accounts.
    /// </summary>
    public enum PasswordSource
    {
        /// <summary>
        /// Password source is undefined.
        /// </summary>
        NotApplicable,
        /// <summary>
        /// Computer account has Legacy LAPS enabled and the password was retrieved from Active Directory.
        /// </summary>
        LegacyLAPS,
        /// <summary>
        /// Windows LAPS enabled and the password retrieved from Active Directory.
        /// </summary>
        WindowsLAPS,
        /// <summary>
        /// Windows LAPS and AD encryption enabled and the password was retrieved from Active Directory after decryption.
        /// </summary>
        WindowsLAPSEncrypted,
        NotAvailable = NotApplicable, Legacy = LegacyLAPS, WindowsLAPS_Encrypted = WindowsLAPSEncrypted // zentenix.lapsui.service's spellings
    }
}
