namespace zentenix.activedirectory.Users
{
    /// <summary>
    /// The DirectorySearcher variant of the user queries is not in the source; the flags that
    /// select it (the UserDefault) are served by the LDAP user queries.
    /// </summary>
    internal class DomainUserQueryDirectorySearcher : DomainUserQueryLDAP
    {
    }
}
