/*
 * Implements the container query contract with the same behaviour as the LDAP variant: each
 * override returns null straight away and ignores its config, cancellation token, path and flags.
 * Callers get null for the root, the domain roots, the structure, the child list and the
 * changed-OU list. The inherited GetCurrentDomain helper is never called here.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Threading;

using zentenix.log;

namespace zentenix.activedirectory.Containers
{
    internal class DomainContainerQueryDirectoryPrincipal : DomainContainerQueryBase
    {
        public override DomainContainer? GetRoot(DomainQueryConfig config)
        {
            return null;
        }

        public override List<DomainContainer>? GetDomainRoots(DomainQueryConfig config)
        {
            return null;
        }

        public override DomainContainer? GetDirectoryStructure(DomainQueryConfig config, CancellationToken cancellationToken, DomainContainer.SearchFlags flags = DomainContainer.SearchFlags.None)
        {
            return null;
        }

         [Obsolete("No longer required")]
        public override List<IDomainObject>? GetChildrenWithLDAP(DomainQueryConfig config, CancellationToken cancellationToken, string parentPath, DomainContainer.SearchFlags flags = DomainContainer.SearchFlags.None)
        {
            return null;
        }

        public override IReadOnlyList<string> GetChangedOUs(DateTime lastCheck, DomainQueryConfig config)
        {
            return null;
        }

    }
}
