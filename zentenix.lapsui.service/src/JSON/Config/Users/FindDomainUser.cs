/*
 * Searches the directory for domain users and groups that match a posted term and returns
 * HTML-encoded names, domains and GUIDs as JSON. ProcessPostAuthInputs reads the term and a
 * bounded result limit. Authorized admits administrators only. LoadData applies the limit to the
 * configured user query, runs the search, and tags each hit as group or user. No matches leaves
 * Users null with Result true.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using zentenix.activedirectory.Users;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Management;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.activedirectory.Groups;
using zentenix.log;
using httpserver = zentenix.http;
using EM = zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config.Users
{
    // Get /api/v1/config/finddomainuser.json

    [DResourceAttr("finddomainuser.json", 2, 1)]
    [DataContract]
    internal class FindDomainUser : DynamicJSONResourceEx
    {
        private string searchTerm = null;

        [DataMember]
        public List<SearchResult> Users
        {
            get;
            set;
        } = null;

        /// <summary>
        /// Holds the caller's limit between ProcessPostAuthInputs and LoadData; it starts at the
        /// default of 30.
        /// </summary>
        private int maxResults = DEFAULT_MAX_RESULTS;
        const int DEFAULT_MAX_RESULTS = 30;

        public FindDomainUser()
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            this.Users = null;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            searchTerm = base.Builder.RequestData.GetString("s", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD, EM.FilterFlags.ALLOW_WILDCARDS);

            // Out-of-range limits fall back to 30 rather than being clamped; for example, max=5000
            // gives 30, max=0 gives 30, and max=1000 is kept.
            maxResults = base.Builder.RequestData.GetInt32("max", DEFAULT_MAX_RESULTS, httpserver.Request.PostDataType.FORM_URLENCODED, true);
            if (maxResults <= 0 || maxResults > 1000) { maxResults = DEFAULT_MAX_RESULTS; }
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if ((base.UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator)
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            // Get the query parameters
            zentenix.activedirectory.DomainQueryConfig queryConfig = zentenix.lapsui.configuration.ActiveDirectory.DomainUserQueryConfig(true);
            // Unlike the computer search, the request's limit always replaces the configured one,
            // even when a limit is configured.
            queryConfig.MaxResults = maxResults;

            try
            {
                var searchResults = DomainUser.SearchForUser(searchTerm, queryConfig);

                base.Result = true;

                if (searchResults == null || searchResults.Count == 0)
                    return;

                this.Users = new List<SearchResult>();
                foreach (var u in searchResults)
                {
                    // Groups are checked first, and each hit goes through exactly one of the two
                    // branches that set IsGroup.
                    if (u is DomainGroup)
                    {
                        var g = u as DomainGroup;
                        // Every string field is HTML-encoded before it goes into the JSON, both
                        // for groups and for users.
                        this.Users.Add(new SearchResult() { Name = g.Name.HTMLEncode(), Domain = g.Domain.HTMLEncode(), Guid = g.GUID.HTMLEncode(), IsGroup = true });
                    }
                    else
                    {
                        var du = u as DomainUser;
                        this.Users.Add(new SearchResult() { Name = du.Name.HTMLEncode(), Domain = du.Domain.HTMLEncode(), Guid = du.GUID.HTMLEncode(), IsGroup = false });
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the term and reported as Result false, replacing the
                // success set before the loop.
                Log.WriteException("Exception searching for user with search term '{0}'.", ex, searchTerm);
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
            public string Domain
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
            public string Guid
            {
                get;
                set;
            }

            [DataMember]
            public bool IsGroup
            {
                get;
                set;
            }
        }
    }
}
