/*
 * Defines the abstract contract for reading the domain container tree: a root container, the
 * per-domain roots, the full directory structure, child objects under a path and the OUs changed
 * since a given time. Subclasses supply the queries. The shared GetCurrentDomain helper turns the
 * configured multiple-domain preference into the Domain object a query should start from.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.Collections.Generic;
using System.Threading;

namespace zentenix.activedirectory.Containers
{
    internal abstract class DomainContainerQueryBase
    {
        public abstract DomainContainer? GetRoot(DomainQueryConfig config);
        public abstract List<DomainContainer>? GetDomainRoots(DomainQueryConfig config);
        public abstract DomainContainer? GetDirectoryStructure(DomainQueryConfig config, CancellationToken cancellationToken, DomainContainer.SearchFlags flags = DomainContainer.SearchFlags.None);
        [Obsolete("No longer required")]
        public abstract List<IDomainObject>? GetChildrenWithLDAP(DomainQueryConfig config, CancellationToken cancellationToken, string parentPath, DomainContainer.SearchFlags flags = DomainContainer.SearchFlags.None);
        public abstract IReadOnlyList<string> GetChangedOUs(DateTime lastCheck, DomainQueryConfig config);

        protected Domain? GetCurrentDomain(DomainQueryConfig config)
        {
            Domain? domain = null;

            // ForestRootOnly takes the forest's root domain, and both CurrentDomainOnly and
            // CurrentDomainFirst take the domain of the computer. The switch has no default case,
            // so any other preference value returns null and callers must handle a null domain.
            switch (config.DomainOrder)
            {
                case DomainContainer.MultipleDomainPreferenceOrder.ForestRootOnly:
                    domain = Forest.GetCurrentForest().RootDomain;
                    break;
                case DomainContainer.MultipleDomainPreferenceOrder.CurrentDomainOnly:
                case DomainContainer.MultipleDomainPreferenceOrder.CurrentDomainFirst:
                    domain = Domain.GetComputerDomain();
                    break;
            }

            return domain;
        }
    }
}
