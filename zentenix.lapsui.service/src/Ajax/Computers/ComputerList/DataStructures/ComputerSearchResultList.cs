/*
 * Wraps a list of directory computers as plain result objects for a search response, with one
 * container summary taken from the first computer.
 */
using System;
using System.Collections.Generic;
using zentenix.activedirectory.Computers;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerList.DataStructures
{
    /// <summary>
    /// Container is taken from the first computer alone, so it describes that computer's container.
    /// A null or empty input leaves the list empty and Container null.
    /// </summary>
    class ComputerSearchResultList : List<ComputerSearchResult>
    {
        public SearchResultContainer Container { get; set; }

        public ComputerSearchResultList(List<DomainComputer> data)
        {
            if (data != null && data.Count > 0)
            {
                foreach (DomainComputer computer in data)
                {
                    this.Add(new ComputerSearchResult(computer));
                }
                this.Container = new SearchResultContainer(data[0].Container);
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

        /// <summary>
        /// Copies the identifying, description and password-state fields from the directory
        /// computer, including the nullable expiry date.
        /// </summary>
        public ComputerSearchResult(DomainComputer searchItem)
        {
            this.GUID = searchItem.GUID;
            this.Name = searchItem.Name;
            this.Description = searchItem.Description;
            this.DistinguishedName = searchItem.DistinguishedName;
            this.PasswordSet = searchItem.PasswordSet;
            this.PasswordExpired = searchItem.PasswordExpired;
            this.PasswordExpiryDate = searchItem.PasswordExpiryDate;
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
        public zentenix.lapsui.db.LAPSDB.Links.ContainerPermission Permissions { get; set; }

        /// <summary>
        /// ContainerID is set to 0. GUID, name, distinguished name and path come from the directory
        /// container.
        /// </summary>
        public SearchResultContainer(zentenix.activedirectory.Containers.DomainContainer container)
        {
            this.ContainerID = 0;
            this.GUID = container.GUID;
            this.Name = container.Name;
            this.DistinguishedName = container.DistinguishedName;
            this.Path = container.Path;
        }
    }
}
