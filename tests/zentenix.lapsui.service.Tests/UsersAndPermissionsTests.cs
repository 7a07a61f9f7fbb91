/*
 * Drives the service's HTTP endpoints the way the Config page's script does, through ServiceClient
 * posts, and checks both the returned bodies and the database through UserManagement, User and
 * AuthorisationRequest. AddDomainAccount and Remove bracket most tests, and Remove sits in a
 * finally block so that a failing assertion still deletes the account. Ticks reads back which
 * permission checkboxes are ticked for one user in one container's table, and the permission and
 * snapshot tests compare those as comma-joined name lists. All tests are in the "service"
 * collection and share one ServiceFixture, so they run one at a time against the same service and
 * database. Each test relies on removing its own account, tenant, requests or snapshot.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.Utilities;
using ADContainer = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer;
using User = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// Users and groups and the permissions of containers (with snapshots), through the
    /// requests the Config page's script makes. Every account a test adds is removed again, with
    /// its permissions and self-service rows.
    /// </summary>
    [Collection("service")]
    public class UsersAndPermissionsTests
    {
        /// <summary>
        /// Finance sits directly under Workstations, which lets the permission test check that a
        /// save on the parent reaches a child container.
        /// </summary>
        private const string Workstations = "OU=Workstations,DC=test,DC=lan", Finance = "OU=Finance,OU=Workstations,DC=test,DC=lan";
        private readonly ServiceFixture service;

        public UsersAndPermissionsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Tests compare against the same display strings the service looks up by key, not against
        /// literal text.
        /// </summary>
        private static string Str(string key) => ConfigForm.Str(key);
        /// <summary>
        /// Converts a distinguished name into the numeric container ID that the container and
        /// permission endpoints take.
        /// </summary>
        private static long Id(string dn) => ADContainer.GetContainerIDFromDistinguishedName(dn);
        /// <summary>
        /// LoadByID must succeed, so a missing user fails the test here instead of yielding an
        /// empty User whose flags read as unset.
        /// </summary>
        private static User Load(long id) { var u = new User(); Assert.True(u.LoadByID(id)); return u; }

        /// <summary>Adds an account as the new-user dialog does, from what finddomainuser.json offers.</summary>
        private static long AddDomainAccount(ServiceClient admin, string search, string name)
        {
            admin.Post("finddomainuser.json", ("s", search));
            // The pattern expects the JSON fields in exactly the order Domain, Guid, IsGroup,
            // Name, with no spaces, and a Name equal to the argument. The captured domain and GUID
            // are what the dialog would post back.
            Match m = Regex.Match(admin.LastBody, "\"Domain\":\"([^\"]+)\",\"Guid\":\"([^\"]+)\",\"IsGroup\":(true|false),\"Name\":\"" + name + "\"");
            Assert.True(m.Success, admin.LastBody);
            admin.Post("save-user-add-user.json", ("num-username", name), ("num-domain", m.Groups[1].Value), ("num-guid", m.Groups[2].Value), ("num-allow-browsing", "1"));
            Assert.Contains("\"Result\":true", admin.LastBody);
            // The new ID is found by username in the full user list. First throws if the add did
            // not create the account.
            return new UserManagement().GetUserDetails().First(u => u.Username == name).UserID;
        }

        private static void Remove(ServiceClient admin, long id)
        {
            // eum-u[] is the array of selected user IDs; here it holds a single ID.
            admin.Post("save-user-remove.json", ("eum-u[]", id.ToString()));
            Assert.Contains(Str("settings_Users_JSON_Remove_Success"), admin.LastBody);
        }

        private static string Ticks(ServiceClient admin, string container, long user)
        {
            admin.Post("container-users.html", ("c", Id(container).ToString()));
            // The row runs lazily from the tr with this user's data-id to the first closing tr.
            // Without Singleline, "." does not cross line breaks, so the row has to be on one line
            // of the page to match.
            Match row = Regex.Match(admin.LastBody, "<tr data-id=\"" + user + "\" >.*?</tr>");
            // Only inputs whose value is this user and that carry "checked" before the tag closes
            // count, and they are taken in page order. Example: a row rendering uc-up-0032 before
            // uc-up-0001, both ticked, gives "uc-up-0032,uc-up-0001". With no row or no ticks the
            // result is "".
            return string.Join(",", Regex.Matches(row.Value, "name=\"(uc-up-\\d+)\" value=\"" + user + "\"[^>]*checked").Cast<Match>().Select(m => m.Groups[1].Value));
        }

        [Fact]
        public void ADomainUserIsFoundAddedListedAndRemoved()
        {
            using ServiceClient admin = service.Admin();
            // A blank username must be refused before the real add.
            admin.Post("save-user-add-user.json", ("num-username", ""), ("num-allow-browsing", "1"));
            Assert.Contains("\"Result\":false", admin.LastBody);
            long id = AddDomainAccount(admin, "nested", "nesteduser");
            admin.Post("config-usersandgroups.html", ("search", "nested"));
            // The search page shows the username as element text, so ">nesteduser<" matches the
            // cell and not an attribute.
            Assert.Contains(">nesteduser<", admin.LastBody);
            Remove(admin, id);
            // Checks the database directly, not just the success message.
            Assert.DoesNotContain(new UserManagement().GetUserDetails(), u => u.Username == "nesteduser");
        }

        [Fact]
        public void AnEntraUserIsFoundAndAdded()
        {
            // The Graph stub script under the repository root is started only when nothing listens
            // on port 443, so later runs reuse the running stub.
            if (!ConfigForm.Listening(443)) ConfigForm.Run("bash", ConfigForm.Root() + "/stubs/graph/start.sh");
            using ServiceClient admin = service.Admin();
            admin.Post("save-entra-tenant-config.json", ("conf-tenant-display-name", "Users S13"), ("conf-tenant-id", "7d1c2f0e-3b8a-4c6e-9f21-5a0b6c4d8e11"),
                ("conf-tenant-client-id", "3f6a9c2e-1d4b-4e8f-a7c5-2b9d0e6f1a34"), ("conf-tenant-secret", "Stand.In~Secret-0123456789abcdef"));
            // Single throws if the save created no tenant or if more than one tenant has this
            // display name. The finally that deletes the tenant is reached only after this lookup
            // succeeds.
            EntraTenant tenant = EntraTenant.GetAllTenants().Single(t => t.DisplayName == "Users S13");
            try
            {
                admin.Post("findentrauser.json", ("s", "alice"));
                // Only a non-group entry whose name starts with "alice" matches, and the full name
                // up to the closing quote is captured for the add.
                Match m = Regex.Match(admin.LastBody, "\"Domain\":\"([^\"]+)\",\"Guid\":\"([^\"]+)\",\"IsGroup\":false,\"Name\":\"(alice[^\"]+)\"");
                Assert.True(m.Success, admin.LastBody);
                // num-source marks the account as coming from Entra. Unlike the domain add, no
                // browsing flag is posted.
                admin.Post("save-user-add-user.json", ("num-source", "entra"), ("num-username", m.Groups[3].Value), ("num-domain", m.Groups[1].Value), ("num-guid", m.Groups[2].Value));
                Assert.Contains("\"Result\":true", admin.LastBody);
                var alice = new UserManagement().GetUserDetails().First(u => u.Username == m.Groups[3].Value);
                Remove(admin, alice.UserID);
            }
            finally { admin.Post("delete-entra-tenant-config.json", ("tid", tenant.TID.ToString())); }
        }

        [Fact]
        public void SiteRightsRateLimitsSelfServiceAndTheExpiryBypassAreSaved()
        {
            using ServiceClient admin = service.Admin();
            long id = AddDomainAccount(admin, "nested", "nesteduser");
            try
            {
                // site rights: 2 adds a right, 1 takes it away, 0 leaves it
                admin.Post("save-user-access-level.json", ("eum-u[]", id.ToString()), ("eum-reports", "2"), ("eum-history", "0"));
                // Load re-reads the user from the database, so each check sees what the last post
                // saved.
                Assert.True(Load(id).Settings.HasFlag(User.UserSetting.ViewReports));
                admin.Post("save-user-access-level.json", ("eum-u[]", id.ToString()), ("eum-reports", "1"));
                Assert.False(Load(id).Settings.HasFlag(User.UserSetting.ViewReports));

                // Turns the request limit on with a count of 5, alongside the period fields.
                admin.Post("save-user-rate-limit.json", ("eum-u[]", id.ToString()), ("erl-maxrequests-enabled", "1"), ("erl-maxrequests", "5"), ("erl-maxrequests-val", "10"), ("erl-maxrequests-unit", "hour"));
                Assert.Contains(Str("settings_Users_JSON_RateLimit_Saved"), admin.LastBody);
                admin.Post("s-user-ratelimit.html", ("u", id.ToString()));
                Assert.Matches("id=\"erl-maxrequests-enabled\"[^>]*checked", admin.LastBody);
                // Only the enabled tick and the count of 5 are read back from the rate-limit form.
                Assert.Matches("id=\"erl-maxrequests\"[^>]*value=\"5\"", admin.LastBody);

                admin.Post("findcomputer.json", ("s", "WS-FIN01"));
                // The computer search supplies the container and GUID that the self-service save
                // needs.
                Match c = Regex.Match(admin.LastBody, "\"Container\":\"([^\"]+)\",\"GUID\":\"([^\"]+)\",\"Name\":\"WS-FIN01\"");
                Assert.True(c.Success, admin.LastBody);
                // "n1" is the row key: it ties the self-serv-comps-n1-* fields to the entry in
                // self-serv-id[].
                admin.Post("save-user-self-service.json", ("eum-u[]", id.ToString()), ("self-serv-id[]", "n1"), ("self-serv-comps-n1-guid", c.Groups[2].Value),
                    ("self-serv-comps-n1-container", c.Groups[1].Value), ("self-serv-comps-n1-just", "1"), ("self-serv-inc-managed", "0"), ("self-serv-inc-entra-owned", "0"), ("self-serv-expiry", ""));
                Assert.Contains("\"Result\":true", admin.LastBody);
                admin.Post("s-user-selfserv.html", ("u", id.ToString()));
                // The saved computer shows up as a table cell on the user's self-service page.
                Assert.Contains("<td >WS-FIN01</td>", admin.LastBody);

                // the bypass dialog posts u alone to switch it on; the "disable" one adds e=1
                admin.Post("change-user-expired-acc-bypass.json", ("u", id.ToString()));
                Assert.True(Load(id).Settings.HasFlag(User.UserSetting.AllowExpired));
                admin.Post("change-user-expired-acc-bypass.json", ("u", id.ToString()), ("e", "1"));
                Assert.False(Load(id).Settings.HasFlag(User.UserSetting.AllowExpired));
                // ID 0 names no user, and the service answers with the NoUsers message instead of
                // changing any flags.
                admin.Post("change-user-expired-acc-bypass.json", ("u", "0"));
                Assert.Contains(Str("settings_Users_JSON_NoUsers"), admin.LastBody);
            }
            finally { Remove(admin, id); }
        }

        [Fact]
        public void AGroupIsAddedAndRefreshed()
        {
            using ServiceClient admin = service.Admin();
            // "LAPS-Rea" is a partial search, and the helper still insists on the exact name
            // LAPS-Readers in the results.
            long group = AddDomainAccount(admin, "LAPS-Rea", "LAPS-Readers");
            try
            {
                // AddDomainAccount posts no group field, so the IsGroup flag comes from what the
                // service looked up for this GUID.
                Assert.True(Load(group).Settings.HasFlag(User.UserSetting.IsGroup));
                admin.Post("refreshgroups.json", ("g", group.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // The fixture's admin account is a plain user, so refreshing it must fail with the
                // IDNotAGroup message.
                long admins = new UserManagement().GetUserDetails().First(u => u.Username == ServiceFixture.AdminUser).UserID;
                admin.Post("refreshgroups.json", ("g", admins.ToString()));
                Assert.Contains(Str("settings_Users_JSON_RefreshGroup_IDNotAGroup"), admin.LastBody);
            }
            finally { Remove(admin, group); }
        }

        [Fact]
        public void PermissionsSaveTheTicksOfTheContainerTableAndSpreadToChildren()
        {
            using ServiceClient admin = service.Admin();
            long id = AddDomainAccount(admin, "nested", "nesteduser");
            try
            {
                // The blank row's first checkbox carries the user's ID as its value, which shows
                // the row was built for this user.
                admin.Post("add-blank-to-perm.html", ("userid", id.ToString()), ("username", "nesteduser"), ("group", "0"));
                Assert.Contains("name=\"uc-up-0001\" value=\"" + id + "\"", admin.LastBody);
                string c = Id(Workstations).ToString(), u = id.ToString();
                // read with authorisation, with nobody who may authorise: refused
                admin.Post("save-permissions.json", ("c", c), ("perm-replace-child", "0"), ("uc-up-0004", u));
                Assert.Contains(Str("settings_Permissions_JSON_AuthUserRequired"), admin.LastBody);
                // perm-replace-child=1 pushes this save down to child containers. Ticks 0001 and
                // 0032 are given to the user.
                admin.Post("save-permissions.json", ("c", c), ("perm-replace-child", "1"), ("uc-up-0001", u), ("uc-up-0032", u));
                Assert.Contains("\"Result\":true", admin.LastBody);
                Assert.Equal("uc-up-0032,uc-up-0001", Ticks(admin, Workstations, id));
                // No save was posted for Finance, so its ticks can only come from the spread.
                Assert.Equal("uc-up-0032,uc-up-0001", Ticks(admin, Finance, id));
            }
            finally { Remove(admin, id); }
        }

        [Fact]
        public void AReportingUserNeitherSeesNorAddsToTheContainerPermissions()
        {
            using ServiceClient admin = service.Admin();
            long id = AddDomainAccount(admin, "nested", "nesteduser");
            try
            {
                // Only the reports right is granted; no container permission is given.
                admin.Post("save-user-access-level.json", ("eum-u[]", id.ToString()), ("eum-reports", "2"));
                Assert.True(Load(id).Settings.HasFlag(User.UserSetting.ViewReports));
                using ServiceClient reporter = service.Client();
                // The reporter has its own client session, separate from the admin's.
                reporter.SignIn("nesteduser", "Nested#User2024");
                // The index page is loaded after sign-in and before the reporter's posts.
                reporter.Get("index.html");
                admin.Post("container-users.html", ("c", Id(Workstations).ToString()));
                Assert.Contains("id=\"ou-rename\"", admin.LastBody);
                reporter.Post("container-users.html", ("c", Id(Workstations).ToString()));
                // The rename control is part of the container page for the admin but is left out
                // for a reporting user.
                Assert.DoesNotContain("id=\"ou-rename\"", reporter.LastBody);
                admin.Post("add-user-to-perm.html");
                Assert.DoesNotContain(Str("label_PermissionDenied_NoAccessToResource"), admin.LastBody);
                reporter.Post("add-user-to-perm.html");
                // The add-user dialog is refused outright for the reporter, while the admin gets
                // it without the denial text.
                Assert.Contains(Str("label_PermissionDenied_NoAccessToResource"), reporter.LastBody);
            }
            finally { Remove(admin, id); }
        }

        [Fact]
        public void TheSelfServiceGrantAuthorisesNoPasswordRequestOfTheSameContainer()
        {
            const string Servers = "OU=Servers,DC=test,DC=lan";
            using ServiceClient admin = service.Admin();
            long id = AddDomainAccount(admin, "nested", "nesteduser");
            // The fixture admin raises both requests, so the responder is a different account from
            // the requestor.
            long requestor = new UserManagement().GetUserDetails().First(u => u.Username == ServiceFixture.AdminUser).UserID;
            // Both requests target the same Servers container. The index in each name separates
            // them: SRV-S13-0 is the self-service request and SRV-S13-1 is the read-password
            // request.
            var raised = new[] { AuthorisationRequest.RequestType.SelfServiceRequest, AuthorisationRequest.RequestType.ReadPasswordRequest }
                .Select((type, i) => AuthorisationRequest.Raise(type, requestor, "SRV-S13-" + i, "CN=SRV-S13-" + i + "," + Servers, System.Guid.NewGuid().ToString(), Id(Servers), "needed")).ToArray();
            try
            {
                // Only uc-up-0512 is granted, on Servers, and no perm-replace-child value is
                // posted.
                admin.Post("save-permissions.json", ("c", Id(Servers).ToString()), ("uc-up-0512", id.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // Responses are inserted straight into the database with the new user as responder
                // for both requests.
                foreach (var r in raised) Assert.True(new AuthorisationResponse { RequestID = r.RequestID, ResponderID = id }.Insert());
                using ServiceClient responder = service.Client();
                responder.SignIn("nesteduser", "Nested#User2024");
                responder.Get("index.html");
                // Both request IDs are posted together, so the page has to filter them itself.
                responder.Post("computer-req-auth.html", ("request[]", raised[0].RequestID.ToString()), ("request[]", raised[1].RequestID.ToString()));
                Assert.Contains("SRV-S13-0", responder.LastBody);
                // The self-service grant shows the self-service request (index 0) but not the
                // read-password one (index 1).
                Assert.DoesNotContain("SRV-S13-1", responder.LastBody);
            }
            finally
            {
                // The requests are deleted before the account is removed.
                foreach (var r in raised) AuthorisationRequest.Delete(r.RequestID);
                Remove(admin, id);
            }
        }

        [Fact]
        public void ASnapshotRestoresTheEarlierPermissions()
        {
            using ServiceClient admin = service.Admin();
            long id = AddDomainAccount(admin, "nested", "nesteduser");
            string c = Id(Workstations).ToString(), u = id.ToString();
            // Zero means no snapshot has been found yet, and the finally block then skips the
            // delete.
            long snapshot = 0;
            try
            {
                admin.Post("save-permissions.json", ("c", c), ("uc-up-0001", u));
                admin.Post("create-perm-snapshot.json", ("name", "S13 snapshot"));
                Assert.Contains("\"Result\":true", admin.LastBody);
                admin.Post("permission-snapshots.html");
                // Singleline lets the lazy match run across lines from the snapshot's name to the
                // next restore button's data-id. If nothing matches, long.Parse throws, snapshot
                // stays 0 and nothing is deleted.
                snapshot = long.Parse(Regex.Match(admin.LastBody, "S13 snapshot.*?snapshot-restore[^>]*data-id=\"(\\d+)\"", RegexOptions.Singleline).Groups[1].Value);
                admin.Post("save-permissions.json", ("c", c), ("uc-up-0032", u));
                // The second save replaced the first: only 0032 is ticked now, not 0032 and 0001.
                Assert.Equal("uc-up-0032", Ticks(admin, Workstations, id));
                admin.Post("restore-perm-snapshot.json", ("id", "0"));
                // ID 0 names no snapshot, so the restore reports failure.
                Assert.Contains("\"Result\":false", admin.LastBody);
                admin.Post("restore-perm-snapshot.json", ("id", snapshot.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // The restore brings back the single 0001 tick that was saved before the snapshot.
                Assert.Equal("uc-up-0001", Ticks(admin, Workstations, id));
            }
            finally
            {
                if (snapshot > 0) admin.Post("delete-perm-snapshot.json", ("id", snapshot.ToString()));
                Remove(admin, id);
            }
        }
    }
}
