using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Collections.Concurrent;

namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// Defines how the results of a computer search are returned.
    /// </summary>
    public enum ComputerSearchSortColumn
    {
        /// <summary>
        /// Computer results are ordered by container, then by name.
        /// </summary>
        ContainerThenName,
        None = ContainerThenName,
        /// <summary>
        /// Computer results are in alphabetical order.
        /// </summary>
        Name,
        ByComputerName = Name,
    }

}
