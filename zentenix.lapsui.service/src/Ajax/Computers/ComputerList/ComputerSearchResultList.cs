/*
 * Turns a list of domain computers into flat search-result objects and adds a summary of the
 * container taken from the first computer. The list constructor builds one result per computer and
 * then wraps the first item's container. The result and container classes only copy fields from
 * the directory objects.
 */
using zentenix.lapsui.db.LAPSDB.Links;

using System;
using System.Collections.Generic;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerList
{
    class ComputerSearchResultList : List<ComputerSearchResult>
    {
        public SearchResultContainer Container { get; set; }

        public ComputerSearchResultList(List<activedirectory.Computers.DomainComputer> data)
        {
            // On null or empty input the list stays empty and Container stays null.
            if (data != null && data.Count > 0)
            {
                foreach (activedirectory.Computers.DomainComputer c in data)
                {
                    Add(new ComputerSearchResult(c));
                }

                // Container reflects only data[0]'s container, and the containers of later
                // computers are never read.
                Container = new SearchResultContainer(data[0].Container);
            }
        }
    }

    class ComputerSearchResult
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public string DistinguishedName { get; set; }

        public bool PasswordSet { get; set; }
        public bool PasswordExpired { get; set; }
        public DateTime? PasswordExpiryDate { get; set; }

        public ComputerSearchResult(activedirectory.Computers.DomainComputer searchItem)
        {
            GUID = searchItem.GUID;
            Name = searchItem.Name;
            Description = searchItem.Description;
            DistinguishedName = searchItem.DistinguishedName;
            PasswordSet = searchItem.PasswordSet;
            PasswordExpired = searchItem.PasswordExpired;
            PasswordExpiryDate = searchItem.PasswordExpiryDate;
        }
    }

    class SearchResultContainer
    {
        public long ContainerID { get; set; }
        public string GUID { get; set; }
        public string Name { get; set; }
        public string DistinguishedName { get; set; }
        public string DisplayName { get; set; }
        public string Path { get; set; }
        public ContainerPermission Permissions { get; set; }

        public SearchResultContainer(activedirectory.Containers.DomainContainer container)
        {
            // ContainerID is fixed at 0 here, and DisplayName and Permissions are left unset
            // (null).
            ContainerID = 0;
            GUID = container.GUID;
            Name = container.Name;
            DistinguishedName = container.DistinguishedName;
            Path = container.Path;
        }
    }
}
