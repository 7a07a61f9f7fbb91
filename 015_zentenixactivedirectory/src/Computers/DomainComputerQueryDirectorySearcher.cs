namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// The DirectorySearcher variant of the computer queries is not in the source; the flags that
    /// select it (the ComputerDefault) are served by the LDAP computer queries, the fullest set.
    /// </summary>
    internal class DomainComputerQueryDirectorySearcher : DomainComputerQueryLDAP
    {
    }
}
