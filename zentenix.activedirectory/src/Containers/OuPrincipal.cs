/*
 * Lets the AccountManagement API look up organizational units. The attributes make principal
 * searches target the organizationalUnit class with an OU naming prefix. Both FindByIdentity
 * overloads hide GroupPrincipal's versions so they return this type, or null when nothing matches.
 */
using System.DirectoryServices.AccountManagement;

namespace zentenix.activedirectory.Containers
{
    [DirectoryObjectClass("organizationalUnit")]
    [DirectoryRdnPrefix("OU")]
    internal class OuPrincipal : GroupPrincipal
    {
        public OuPrincipal(PrincipalContext context) : base(context)
        {
        }

        public new static OuPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (OuPrincipal)FindByIdentityWithType(context, typeof(OuPrincipal), identityValue);
        }

        public new static OuPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (OuPrincipal)FindByIdentityWithType(context, typeof(OuPrincipal), identityType, identityValue);
        }
    }
}
