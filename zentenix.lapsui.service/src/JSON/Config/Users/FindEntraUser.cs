/*
 * Searches every configured Entra tenant for users matching a posted term and merges the hits into
 * one JSON list. ProcessPostAuthInputs reads the term and a bounded per-tenant limit, and
 * Authorized admits administrators only. LoadData loops over the tenants, gets a user connector
 * for each one, and appends every returned user tagged with that tenant's ID. A failure in one
 * tenant is logged and the loop continues with the next.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.entra;
using zentenix.resourcemanager;
using httpserver = zentenix.http;
using EM = zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config.Users
{
    // Get /api/v1/config/findentrauser.json

    [DResourceAttr("findentrauser.json", 2, 1)]
    [DataContract]
    internal class FindEntraUser : DynamicJSONResourceEx
    {
        [DataContract]
        public class SearchResult
        {
            [DataMember]
            public string Domain { get; set; }

            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public string Guid { get; set; }

            [DataMember]
            public bool IsGroup { get; set; }
        }

        private string searchTerm = null;

        [DataMember]
        public List<SearchResult> Users { get; set; } = null;

        /// <summary>
        /// Set from the request in ProcessPostAuthInputs and passed to each tenant's query
        /// separately.
        /// </summary>
        private int maxResults = 30;

        public FindEntraUser() { }

        public override void Initialize()
        {
            base.Initialize();
            this.Users = null;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            searchTerm = base
                .Builder
                .RequestData
                .GetString(
                    "s",
                    null,
                    httpserver.Request.PostDataType.FORM_URLENCODED,
                    EM.FilterType.ALPHA_NUMERIC_STD,
                    EM.FilterFlags.ALLOW_WILDCARDS
                );

            maxResults = base.Builder.RequestData.GetInt32("max", 30, httpserver.Request.PostDataType.FORM_URLENCODED, true);
            // Values of 0 or less, or above 1000, reset to 30; for example, max=-1 gives 30 and
            // max=500 is kept.
            if (maxResults <= 0 || maxResults > 1000) { maxResults = 30; }
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) { return false; }
            if ((base.UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator) { return false; }
            return true;
        }

        protected override void LoadData()
        {
            var tenants = EntraTenant.GetAllTenants();
            // Having no tenants is the only case in which this search reports failure.
            if (tenants == null || tenants.Count == 0) { base.Result = false; return; }

            // Search each tenant for users
            foreach (var tenant in tenants)
            {
                try
                {
                    // A tenant without a user connector is skipped silently, without a log entry.
                    EntraUserConnector connector = EntraConnector.GetConnector<EntraUserConnector>(tenant.TID) as EntraUserConnector;
                    if (connector == null) { continue; }

                    // The limit applies per tenant, so three tenants with max=30 can return up to
                    // 90 users in total.
                    var searchResults = connector.GetUsers(searchTerm, maxResults);
                    if (searchResults == null || searchResults.Count == 0) { continue; }

                    if (Users == null) { Users = new List<SearchResult>(); }
                    foreach (var u in searchResults)
                    {
                        // Domain carries the tenant's ID, and every entry here has IsGroup set to
                        // false.
                        Users.Add(new SearchResult() { Name = u.UserPrincipalName, Domain = tenant.TenantID, Guid = u.ID, IsGroup = false });
                    }
                }
                catch (Exception ex)
                {
                    // The exception is caught per tenant, so results already collected from
                    // earlier tenants are kept.
                    zentenix.log.Log.WriteException("Exception searching for user with search term '{0}' in Entra tenant {1}.", ex, searchTerm, tenant.TenantID);
                }
            }
            // Success is reported even if every tenant failed or returned nothing; Users then
            // stays null.
            base.Result = true;
        }
    }
}
