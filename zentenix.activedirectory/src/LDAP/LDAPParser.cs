using zentenix.log;
using System;
using System.DirectoryServices;

namespace zentenix.activedirectory.LDAP
{
    /// <summary>
    /// Defines the sub-elements that can be found in a distinguished name.
    /// </summary>
    public enum DistinguishedNameElementPrefix
    {
        /// <summary>
        /// Common Name.
        /// </summary>
        CN,
        /// <summary>
        /// Locality Name.
        /// </summary>
        L,
        /// <summary>
        /// State or Province Name.
        /// </summary>
        ST,
        /// <summary>
        /// Organization Name.
        /// </summary>
        O,
        /// <summary>
        /// Organizational Unit Name.
        /// </summary>
        OU,
        /// <summary>
        /// Country Code.
        /// </summary>
        C,
        /// <summary>
        /// Street Address.
        /// </summary>
        STREET,
        /// <summary>
        /// Domain Component
        /// </summary>
        DC,
        /// <summary>
        /// User ID.
        /// </summary>
        UID,
        /// <summary>
        /// Element type is undefined.
        /// </summary>
        Undefined,
    }

    /// <summary>
    /// Defines the standard LDAP communication protocols.
    /// </summary>
    public enum LdapProtocol 
    {
        /// <summary>
        /// LDAP (default).
        /// </summary>
        LDAP,
        /// <summary>
        /// Global Catalog.
        /// </summary>
        GlobalCatalog,
    }

    /// <summary>
    /// Specifies options for formatting configured and calculated LDAP settings (when using a formatted LDAP string for example).
    /// </summary>
    [Flags]
    public enum LdapFormatOptions
    {
        /// <summary>
        /// Protocol setting should be returned with the output of LDAPString.
        /// </summary>
        Protocol = 0x01,                    
        /// <summary>
        /// Domain setting should be returned with the output of LDAPString.
        /// </summary>
        Domain = 0x02,                  
        /// <summary>
        /// Port setting should be returned with the output of LDAPString.
        /// </summary>
        Port = 0x04,                               
        /// <summary>
        /// Search Base setting should be returned with the output of LDAPString.
        /// </summary>
        DistinguishedName = 0x08,                   
        /// <summary>
        /// If set, will exclude LDAPString components that are wild cards (*) or empty.
        /// </summary>
        OnlyParsedValues = 0x10,                     

        /// <summary>
        /// Shortcut to indicate that all LDAP settings should be included when returning LDAPString.
        /// </summary>
        Default = Protocol | Domain | Port | DistinguishedName,                     
    }

    /// <summary>
    /// Defines the standard LDAP ports.
    /// </summary>
    public enum StandardLdapPorts 
    {
        /// <summary>
        /// Standard LDAP port.
        /// </summary>
        LDAP = 389,                 
        /// <summary>
        /// Standard LDAP with SSL communication.
        /// </summary>
        LDAPSSL = 636,                          
        /// <summary>
        /// Standard Global Catalog port.
        /// </summary>
        GC = 3268,                  
        /// <summary>
        /// Standard Global Catalog port using SSL communication.
        /// </summary>
        GCSSL = 3269,               
        LdapSsl = LDAPSSL, GlobalCatalog = GC, GlobalCatalogSsl = GCSSL,
    }

    /// <summary>
    /// Specifies options when parsing a string for LDAP settings.
    /// </summary>
    [Flags]
    public enum LdapParseFlag
    {
        /// <summary>
        /// Default behavior.
        /// </summary>
        None                                        = 0x00,

        /// <summary>
        /// If a formatted LDAP string contains both explicit domain info and a distinguished name, parse the domain out of the distinguished name (excludes IP addresses from being parsed in this way).
        /// </summary>
        ReplaceDomainFromDistinguishedName          = 0x01,
        /// <summary>
        /// Maintains / instead of the more common \/ in the DistinguishedName.
        /// </summary>
        MaintainEscapeCharacters                    = 0x02,
    }
}
