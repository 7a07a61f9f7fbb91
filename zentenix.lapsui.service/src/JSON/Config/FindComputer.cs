/*
 * Searches the directory for computers whose names match a posted term and returns each match's
 * GUID, name and container distinguished name as JSON. ProcessPostAuthInputs stores the term, and
 * Authorized admits administrators or users holding the EditSelfService flag. LoadData builds a
 * query from the configured domain computer settings, runs the search sorted by name, and copies
 * the hits into Computers. An empty search leaves Computers null but still reports success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using zentenix.activedirectory.Computers;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.Management;
using zentenix.lapsui.service.Management;
using zentenix.lapsui.service.Management.Workers;
using zentenix.resourcemanager;
using httpserver = zentenix.http;
using zentenix.system;
using zentenix.lapsui.configuration;
using zentenix.log;
using EM = zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config
{
    // Get /api/v1/config/findcomputer.json

    [DResourceAttr("findcomputer.json", 2, 1)]
    [DataContract]
    class FindComputer : DynamicJSONResourceEx
    {
        /// <summary>
        /// Upper bound used only when the configured query has no limit set (MaxResults of 0).
        /// </summary>
        private const int MAX_RESULTS = 250;

        private string searchTerm = null;

        [DataMember]
        public List<SearchResult> Computers
        {
            get;
            set;
        } = null;

        public override void Initialize()
        {
            this.Computers = null;
        }

        /// <summary>
        /// The term is filtered as Unicode characters rather than the alphanumeric filter used by
        /// the user searches, so names with non-ASCII characters survive filtering.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            searchTerm = base.Builder.RequestData.GetString("s", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.UNICODE_CHARACTER_STD);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Access is refused only when the user lacks both flags; either Administrator or
            // EditSelfService alone is enough.
            if ( ( (base.UserObject.Settings & User.UserSetting.Administrator) != User.UserSetting.Administrator ) && ((base.UserObject.Settings & User.UserSetting.EditSelfService) != User.UserSetting.EditSelfService) )
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            // Get the query paramters
            zentenix.activedirectory.DomainQueryConfig queryConfig = zentenix.lapsui.configuration.ActiveDirectory.DomainComputerQueryConfig(true);
            // A configured non-zero limit is kept as is; for example, a configured 100 stays 100,
            // while 0 becomes 250.
            if (queryConfig.MaxResults == 0)
            {
                queryConfig.MaxResults = MAX_RESULTS;
            }
            try
            {
                // Descriptions are excluded from matching and LAPS status is not fetched, so only
                // the name match and basic identity fields come back.
                var searchResults = DomainComputer.SearchForComputers(new ComputerSearchConfig() { SearchTerm = searchTerm, IncludeDescriptionInSearch = false, IncludeLAPSStatusInResults = false, Sort = ComputerSearchSortColumn.Name, Limit = queryConfig.MaxResults }, queryConfig);

                // No matches counts as success, with Computers left null in the response.
                if (searchResults == null || searchResults.Computers == null || searchResults.Computers.Count == 0)
                {
                    base.Result = true;
                    return;
                }

                this.Computers = new List<SearchResult>();
                foreach (var c in searchResults.Computers)
                {
                    // Container is flattened to its distinguished name string for the JSON output.
                    this.Computers.Add(new SearchResult() { GUID = c.GUID, Name = c.Name, Container = c.Container.DistinguishedName });
                }
                base.Result = true;
            }
            catch (Exception ex)
            {
                // Any failure in the search or copy is logged with the term and reported as Result
                // false; Computers may already be partly filled if the copy loop threw.
                Log.WriteException("Exception searching for computer with search term '{0}'.", ex, searchTerm);
                base.Result = false;
            }
            finally
            {
                queryConfig = null;
            }
        }

        [DataContract]
        public class SearchResult
        {
            [DataMember]
            public string GUID
            {
                get;
                set;
            }

            [DataMember]
            public string Name
            {
                get;
                set;
            }

            [DataMember]
            public string Container
            {
                get;
                set;
            }
        }
    }
}
