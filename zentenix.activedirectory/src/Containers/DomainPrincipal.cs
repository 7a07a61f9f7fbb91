/*
 * Lets the AccountManagement API look up domain objects. The attributes make principal searches
 * target the domain object class with a DC naming prefix. Both FindByIdentity overloads hide
 * GroupPrincipal's versions so they return this type, or null when nothing matches.
 */
using System.DirectoryServices.AccountManagement;

namespace zentenix.activedirectory.Containers
{
    [DirectoryObjectClass("domain")]
    [DirectoryRdnPrefix("DC")]
    internal class DomainPrincipal : GroupPrincipal
    {
        public DomainPrincipal(PrincipalContext context) : base(context)
        {
        }

        public new static DomainPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (DomainPrincipal)FindByIdentityWithType(context, typeof(DomainPrincipal), identityValue);
        }

        public new static DomainPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (DomainPrincipal)FindByIdentityWithType(context, typeof(DomainPrincipal), identityType, identityValue);
        }
    }
}
