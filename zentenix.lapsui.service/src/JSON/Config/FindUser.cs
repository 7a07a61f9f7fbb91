/*
 * Searches the application's own user records for a posted term and returns each match's ID, name,
 * domain and whether it is a group. Only administrators pass Authorized. ProcessPostAuthInputs
 * stores the filtered term. LoadData runs User.SearchForUser and maps each record into a
 * SearchResult. When nothing matches, Users stays null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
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
    // Get /api/v1/config/finduser.json

    [DResourceAttr("finduser.json", 2, 1)]
    [DataContract]
    class FindUser : DynamicJSONResourceEx
    {
        private string searchTerm = null;

        [DataMember]
        public List<SearchResult> Users
        {
            get;
            set;
        } = null;

        public override void Initialize()
        {
            this.Users = null;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // Wildcards are let through the alphanumeric filter so the term can be a pattern.
            searchTerm = base.Builder.RequestData.GetString("s", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD, EM.FilterFlags.ALLOW_WILDCARDS);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if ((base.UserObject.Settings & User.UserSetting.Administrator) != User.UserSetting.Administrator)
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            try
            {
                var searchResults = User.SearchForUser(searchTerm, true);

                // Result is set before the empty check so a search with no matches still reports
                // success.
                base.Result = true;

                if (searchResults == null || searchResults.Count == 0)
                    return;

                this.Users = new List<SearchResult>();
                foreach (var u in searchResults)
                {
                    // IsGroup is derived from the IsGroup bit in the record's settings flags.
                    this.Users.Add(new SearchResult() { UserID = u.UserID, Name = u.SafeUsername, Domain = u.SafeDomain, IsGroup = (u.Settings & User.UserSetting.IsGroup) == User.UserSetting.IsGroup });
                }
            }
            catch (Exception ex)
            {
                // An exception overrides the earlier success and reports Result false, with the
                // term included in the log entry.
                Log.WriteException("Exception searching for user with search term '{0}'.", ex, searchTerm);
                base.Result = false;
            }
        }

        [DataContract]
        public class SearchResult
        {
            [DataMember]
            public long UserID
            {
                get;
                set;
            }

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
            public bool IsGroup
            {
                get;
                set;
            }
        }
    }
}
