/*
 * Carries the paging, sort and filter options into DomainComputer.SearchForComputers, and carries
 * its results back out. Limit defaults to 250 and Start to 0. The result setters are internal, so
 * only this assembly fills them.
 */
using System.Collections.Generic;

namespace zentenix.activedirectory.Computers
{
    public class ComputerSearchConfig
    {
        public string SearchTerm { get; set; }
        public int Limit { get; set; } = 250;
        public int Start { get; set; }
        public bool IncludeDescriptionInSearch { get; set; }
        public bool IncludeLAPSStatusInResults { get; set; }
        public ComputerSearchSortColumn Sort { get; set; }

        public override string ToString()
        {
            // Joins the fields with pipes. A term of pc with the defaults gives
            // pc|0|250|False|False| followed by the sort name.
            return string.Format("{0}|{1}|{2}|{3}|{4}|{5}", SearchTerm, Start, Limit, IncludeDescriptionInSearch, IncludeLAPSStatusInResults, Sort);
        }
    }

    public class ComputerSearchResults
    {
        public IReadOnlyList<DomainComputer> Computers { get; internal set; }
        public int TotalComputerCount { get; internal set; }
    }
}
