/*
 * Drives the LAPS web service end to end as signed-in users. Each test signs a ServiceClient in,
 * posts the form fields the page script would post and reads back the HTML or JSON. It checks the
 * answer against the seeded directory, a direct LDAP query or the service's own SQLite database.
 * Users() saves permissions for the two non-admin accounts once, and every test that calls it
 * shares them; computer GUIDs are cached from one autosuggest search. Tests that need a cloud
 * tenant go through WithEntraDevice, which also starts the on-demand worker manager that
 * ComputerAndPasswordCleanup stops after the class.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.DirectoryServices.Protocols;
using Xunit;
using zentenix.lapsui.db.common;
using zentenix.lapsui.service.Utilities;
using zentenix.system.Localization;
using ADContainer = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer;
using ADSettings = zentenix.lapsui.configuration.ActiveDirectory;
using SecuritySettings = zentenix.lapsui.configuration.Security;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// Removes what ComputerAndPasswordTests added to the shared database: the two directory accounts it signs
    /// in with (their permissions, requests and self-service rows go with them) and the settings; it stops the on-demand workers.
    /// </summary>
    public class ComputerAndPasswordCleanup : IDisposable
    {
        /// <summary>
        /// Runs once after every test in the class has finished, as xUnit disposes a class fixture
        /// then. Each removal uses the domain prefix, the same form the accounts were added with in
        /// Users(), and "LAPS-Readers" is the group added there. Both settings go back to the
        /// values the tests restore in their own finally blocks.
        /// </summary>
        public void Dispose()
        {
            foreach (string user in new[] { "plainuser", "nesteduser", "LAPS-Readers" }) new UserManagement().RemoveUser(ServiceFixture.Domain + "\\" + user);
            ADSettings.AllowUsersToReadBitlockerRecoveryKey = false;
            SecuritySettings.AuthorisationRequestMinChars = 0;
            // The manager is reached by reflection and Stop is static, so it is invoked with no
            // instance and no arguments, and only when WithEntraDevice has set workersStarted.
            if (ComputerAndPasswordTests.workersStarted) ComputerAndPasswordTests.Workers.GetMethod("Stop").Invoke(null, null);
        }
    }

    /// <summary>
    /// The service's jobs on computers and passwords, through the web requests the page
    /// script makes, on the seeded test domain (stubs/ad) and the Graph stand-in (stubs/graph).
    /// </summary>
    [Collection("service")]
    public class ComputerAndPasswordTests : IClassFixture<ComputerAndPasswordCleanup>
    {
        /// <summary>
        /// Distinguished names of the three seeded organisational units, with Finance nested under
        /// Workstations. Id() turns one into the numeric container ID that list and permission
        /// requests post. Guid() turns one into the GUID that computer requests post.
        /// </summary>
        private const string Servers = "OU=Servers,DC=test,DC=lan", Workstations = "OU=Workstations,DC=test,DC=lan", Finance = "OU=Finance,OU=Workstations,DC=test,DC=lan";
        /// <summary>
        /// Guards the one-time permission setup in Users() and the worker start in WithEntraDevice,
        /// both of which change static state shared by every test instance.
        /// </summary>
        private static readonly object setupLock = new object();
        /// <summary>
        /// Set only after all permission saves have run, so later callers skip them. It is never
        /// reset, so the permissions stay for the rest of the run.
        /// </summary>
        private static bool usersReady;
        /// <summary>
        /// Read by ComputerAndPasswordCleanup to decide whether Stop must be called.
        /// </summary>
        internal static bool workersStarted;
        /// <summary>
        /// Looked up by full name in the service assembly. The true argument makes a missing type
        /// throw when the class is first used, instead of leaving a null Type.
        /// </summary>
        internal static readonly Type Workers = typeof(ServiceHandler).Assembly.GetType("zentenix.lapsui.service.Management.OnDemandWorkerManager", true);
        /// <summary>
        /// One service instance for the "service" collection; each test gets fresh clients from it
        /// through SignIn.
        /// </summary>
        private readonly ServiceFixture service;

        public ComputerAndPasswordTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Resolves a localised system string, so assertions compare against the same text the
        /// service renders rather than a literal.
        /// </summary>
        private static string Str(string key) => Language.GetSystemString(key);
        private static long Id(string dn) => ADContainer.GetContainerIDFromDistinguishedName(dn);
        private static string Guid(string dn) => ADContainer.GetContainerGUIDFromDistinguishedName(dn);
        /// <summary>
        /// Pulls one value out of a flat JSON answer without parsing it. The pattern accepts a
        /// quoted or unquoted value, stops at the next quote, comma or closing brace, then turns
        /// escaped slashes back into plain ones. For {"UPStatus":2,"RequestId":"a\/b"} it gives "2"
        /// for UPStatus and "a/b" for RequestId. An absent name gives an empty string, which
        /// int.Parse in Status rejects.
        /// </summary>
        private static string Field(string json, string name) => Regex.Match(json, "\"" + name + "\":\"?([^\",}]*)").Groups[1].Value.Replace("\\/", "/");

        /// <summary>
        /// Each client asserts a 200 sign-in before use, so a wrong password fails here rather than
        /// as a confusing later assertion. The start page is then loaded before the client's first
        /// form post.
        /// </summary>
        private ServiceClient SignIn(string user, string password)
        {
            ServiceClient client = service.Client();
            Assert.Equal(HttpStatusCode.OK, client.SignIn(user, password).StatusCode);
            client.Get("index.html");
            return client;
        }

        private ServiceClient Admin() => SignIn(ServiceFixture.AdminUser, ServiceFixture.AdminPassword);

        /// <summary>
        /// Maps a hostname to its computer GUID. ComputerGuid fills it once per process and every
        /// test shares it, always under lock(guids).
        /// </summary>
        private static readonly Dictionary<string, string> guids = new Dictionary<string, string>();

        /// <summary>The computer's GUID as the autosuggest (findcomputer.json) gives it.</summary>
        private string ComputerGuid(string host)
        {
            lock (guids)
            {
                // Only the first caller signs in as admin and searches autosuggest for "S"; later
                // callers just read the dictionary.
                if (guids.Count == 0)
                {
                    using ServiceClient admin = Admin();
                    admin.Post("findcomputer.json", ("s", "S"));
                    // The pattern needs the GUID immediately before the Name in each result
                    // object; every pair found is recorded.
                    foreach (Match m in Regex.Matches(admin.LastBody, "\"GUID\":\"([^\"]+)\",\"Name\":\"([^\"]+)\"")) guids[m.Groups[2].Value] = m.Groups[1].Value;
                }
                // A host the search did not return makes the indexer throw KeyNotFoundException.
                return guids[host];
            }
        }

        /// <summary>getucstat.json as a click on a computer asks it: (UPStatus, RequestId).</summary>
        private static (int status, string request) Status(ServiceClient client, string container, string computer, string host, int mode = 1)
        {
            // Posts the four fields the script sends on a click; 65 is the expire button's mode,
            // used elsewhere. Statuses these tests rely on: 1 refused, 2 granted, 3 authorisation
            // required, 5 denied, 6 justification required. The returned request ID is what the
            // follow-up dialog or JSON call posts.
            client.Post("getucstat.json", ("container", container), ("computer", computer), ("hostname", host), ("mode", mode.ToString()));
            return (int.Parse(Field(client.LastBody, "UPStatus")), Field(client.LastBody, "RequestId"));
        }

        /// <summary>Opens the password dialog the way the script does after a granted status.</summary>
        private static string ReadPassword(ServiceClient client, string container, string computer, string host, int mode = 1)
        {
            var (status, request) = Status(client, container, computer, host, mode);
            // Any other status fails here, so tests that expect a refusal call Status directly
            // instead.
            Assert.Equal(2, status);
            // Only the request ID is posted, so the dialog depends on the status call made just
            // before.
            client.Post("computer-lpass.html", ("request", request));
            return client.LastBody;
        }

        /// <summary>
        /// Runs a scalar query on the service's SQLite database with one value bound to $v and
        /// returns it as a long. Used for row counts and for MAX lookups of IDs. MAX over no rows
        /// is NULL, which is why the container lookups wrap it in IFNULL(..., 0).
        /// </summary>
        private static long Count(string sql, string value)
        {
            using SQLiteConnection conn = DatabaseSettings.GetConnection();
            using var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("$v", value);
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>
        /// plainuser: read with authorisation (and expire with authorisation) on Servers, read with
        /// justification on Workstations, nothing on Finance; LAPS-Readers (nesteduser through
        /// Finance-Helpdesk) reads on Finance and Workstations and authorises on Servers. Set once,
        /// through save-permissions.json as the permissions page posts it.
        /// </summary>
        private void Users()
        {
            // The lock and flag make the setup run once even when tests reach it together. The
            // first caller does the work while the others wait, then return.
            lock (setupLock)
            {
                if (usersReady) return;
                // AddUser and AddGroup are asserted true, so this needs a database where neither
                // account exists yet. The cleanup removes both after the class.
                var users = new UserManagement();
                Assert.True(users.AddUser(ServiceFixture.Domain + "\\plainuser"));
                Assert.True(users.AddGroup("LAPS-Readers", false, ServiceFixture.Domain));
                // The IDs are looked up after adding because the permission form posts user IDs,
                // not names.
                long plain = users.GetUserDetails().First(u => u.Username == "plainuser").UserID;
                long readers = users.GetUserDetails().First(u => u.Username == "LAPS-Readers").UserID;
                using ServiceClient admin = Admin();
                // Each save posts one container's permissions as the permissions page does. Every
                // uc-up field names one right and carries one user ID, and a key may repeat to
                // give the same right to several users, as the Workstations save does.
                admin.Post("save-permissions.json", ("c", Id(Servers).ToString()), ("uc-up-0004[]", plain.ToString()), ("uc-up-0008[]", plain.ToString()), ("uc-up-0016[]", readers.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                admin.Post("save-permissions.json", ("c", Id(Workstations).ToString()), ("uc-up-0001[]", plain.ToString()), ("uc-up-4096[]", plain.ToString()), ("uc-up-0001[]", readers.ToString()));
                admin.Post("save-permissions.json", ("c", Id(Finance).ToString()), ("uc-up-0001[]", readers.ToString()), ("uc-up-0032[]", readers.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                usersReady = true;
            }
        }

        [Fact]
        public void BrowseTheContainerTreeAndTheComputersOfAContainer()
        {
            using ServiceClient admin = Admin();
            // Browsing uses numeric container IDs. Finance appears only once its parent
            // Workstations is expanded, and the Workstations list holds its own computers but not
            // Finance's.
            admin.Post("container-browse.html");
            Assert.Contains("data-id=\"" + Id(Workstations) + "\"", admin.LastBody);
            admin.Post("expand-container.html", ("c", Id(Workstations).ToString()));
            Assert.Contains("data-id=\"" + Id(Finance) + "\"", admin.LastBody);
            // The list takes its container from posted data (what the script's links post).
            admin.Post("index.html", ("c", Id(Workstations).ToString()));
            Assert.Contains("data-hostname=\"WS-LEGACY01\"", admin.LastBody);
            Assert.DoesNotContain("data-hostname=\"WS-FIN01\"", admin.LastBody);
        }

        [Fact]
        public void SearchComputersByAutosuggestAndSearchPageWithPaging()
        {
            using ServiceClient admin = Admin();
            // The search text WS-FIN gives the three Finance computers, counted by their Name
            // entries.
            admin.Post("findcomputer.json", ("s", "WS-FIN"));
            Assert.Equal(3, Regex.Matches(admin.LastBody, "\"Name\":\"WS-FIN0").Count);
            // An empty search gives a null computer list rather than every computer.
            admin.Post("findcomputer.json", ("s", ""));
            Assert.Contains("\"Computers\":null", admin.LastBody);

            admin.Post("index.html", ("s", "WS"));
            // Rows are read in page order from their data attributes, so the assertion also checks
            // the sort: the three Finance hosts first, then WS-LEGACY01.
            var hosts = Regex.Matches(admin.LastBody, "<tr data-container=\"[^\"]+\" data-computer=\"[^\"]+\" data-hostname=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "WS-FIN01", "WS-FIN02", "WS-FIN03", "WS-LEGACY01" }, hosts);
            // Header and value cells carry their column classes, not a cell of class text.
            Assert.Contains("class=\"chn-col\"", admin.LastBody);
            Assert.DoesNotContain(">subheader<", admin.LastBody);
            // With start set to 2 the page moves past the first rows: WS-LEGACY01 is still shown
            // and WS-FIN01 is not.
            admin.Post("index.html", ("s", "WS"), ("start", "2"));
            Assert.Contains("data-hostname=\"WS-LEGACY01\"", admin.LastBody);
            Assert.DoesNotContain("data-hostname=\"WS-FIN01\"", admin.LastBody);
            // The label (description) is searched only when asked.
            admin.Post("index.html", ("s", "Reception"), ("sdesc", "1"));
            Assert.Contains("data-hostname=\"WS-LEGACY01\"", admin.LastBody);
        }

        [Fact]
        public void ComputerInformationAndBitLockerKeyFromTheDirectory()
        {
            // Computer dialogs post the container GUID as c and the computer GUID as d, unlike the
            // list, which posts the numeric ID.
            string c = Guid(Finance), d = ComputerGuid("WS-FIN01");
            using ServiceClient admin = Admin();
            admin.Post("computer-info.html", ("c", c), ("d", d));
            // The DNS host name in the answer shows the dialog read the computer object from the
            // directory.
            Assert.Contains("ws-fin01.test.lan", admin.LastBody);
            admin.Post("getbitlockerkey.json", ("c", c), ("d", d));
            Assert.Contains("\"Result\":false", admin.LastBody);   // reading keys is off by default
            // The setting is a static shared with the service, so it is switched on only around
            // the key reads and off again in finally, even when an assertion fails. WS-FIN01 then
            // returns its seeded recovery key, and WS-LEGACY01, which has none, returns a null
            // recovery list.
            ADSettings.AllowUsersToReadBitlockerRecoveryKey = true;
            try
            {
                admin.Post("getbitlockerkey.json", ("c", c), ("d", d));
                Assert.Contains("111111-222222-333333-444444-555555-666666-010010-121121", admin.LastBody);
                admin.Post("getbitlockerkey.json", ("c", Guid(Workstations)), ("d", ComputerGuid("WS-LEGACY01")));
                Assert.Contains("\"RecoveryInformation\":null", admin.LastBody);
            }
            finally { ADSettings.AllowUsersToReadBitlockerRecoveryKey = false; }
        }

        [Fact]
        public void ComputerDialogSavesTheDescriptionInTheDirectory()
        {
            // The DN is built from the computer name and its OU so the directory can be read
            // directly, without going through the service.
            string c = Guid(Workstations), d = ComputerGuid("WS-LEGACY01"), dn = "CN=WS-LEGACY01," + Workstations;
            using ServiceClient admin = Admin();
            admin.Post("computer-info.html", ("c", c), ("d", d));
            // The dialog's root id is the key the page script uses to find where its form is
            // posted.
            string modal = Regex.Match(admin.LastBody, "<div id=\"([^\"]+)\" class=\"modal").Groups[1].Value;
            Assert.Contains("name=\"cinfo-desc\"", admin.LastBody);
            // "Save changes" posts the dialog's form where the page script's modalTargets sends it.
            admin.Get("js/app.js");
            // The target URL is read from the app.js entry for that dialog id. The test therefore
            // follows the script rather than a fixed endpoint, and fails if the mapping is
            // missing.
            string target = Regex.Match(admin.LastBody, "'" + modal + "': '([^']+)'").Groups[1].Value;
            Assert.NotEmpty(target);
            // After it answers success the script refreshes the page, so the list behind shows the new description.
            string refresh = Regex.Match(admin.LastBody, @"if \(/(.+)/\.test\(target\)\) \{ refreshPage\(\); \}").Groups[1].Value;
            Assert.True(refresh.Length > 0 && Regex.IsMatch(target, refresh), "app.js does not refresh the page after " + target);
            // A direct simple-bind LDAP connection to the local directory port, used both to read
            // the attribute the service wrote and to restore it.
            using var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 389), new NetworkCredential("Administrator@test.lan", "Test#Admin2024"), AuthType.Basic);
            try
            {
                // The confirm button's field is posted with the form, as a submit click would send
                // it.
                admin.Post(target, ("c", c), ("d", d), ("cinfo-desc", "Reception PC, front desk"), ("btn-confirm-edit-comp-info", "1"));
                Assert.Contains("\"Result\":true", admin.LastBody);
                var found = (SearchResponse)ldap.SendRequest(new SearchRequest(dn, "(objectClass=computer)", SearchScope.Base, "description"));
                Assert.Equal("Reception PC, front desk", found.Entries[0].Attributes["description"].GetValues(typeof(string))[0]);
                // A blank description clears it.
                admin.Post(target, ("c", c), ("d", d), ("cinfo-desc", ""), ("btn-confirm-edit-comp-info", "1"));
                found = (SearchResponse)ldap.SendRequest(new SearchRequest(dn, "(objectClass=computer)", SearchScope.Base, "description"));
                // An empty value removes the attribute from the object rather than storing an
                // empty string.
                Assert.False(found.Entries[0].Attributes.Contains("description"));
            }
            finally
            {
                // Back to the seed (stubs/ad/seed.ldif).
                ldap.SendRequest(new ModifyRequest(dn, DirectoryAttributeOperation.Replace, "description", "Reception PC"));
            }
        }

        [Fact]
        public void ReadLegacyAndWindowsLapsPasswordsShowsTheTrialTextLogsAndCounts()
        {
            using ServiceClient admin = Admin();
            // Three hosts, one per kind of stored password the service reads: the legacy
            // attribute, the Windows LAPS one and an encrypted one. Each read must show the trial
            // text and never the secret held in the directory.
            foreach (var (host, dn, secret) in new[] { ("WS-LEGACY01", Workstations, "Legacy#Pw01"), ("WS-FIN01", Finance, "WinLaps#Pw01"), ("WS-FIN03", Finance, "Encrypted#Pw01") })
            {
                // NotificationAction rows for the host are counted before each read; the read must
                // add exactly one.
                long notified = Count("SELECT COUNT(*) FROM NotificationAction WHERE Hostname = $v", host);
                string body = ReadPassword(admin, Guid(dn), ComputerGuid(host), host);
                Assert.Contains("\"password\" >" + Str("passwordRead_Trial") + "<", body);
                Assert.DoesNotContain(secret, body);
                Assert.Equal(notified + 1, Count("SELECT COUNT(*) FROM NotificationAction WHERE Hostname = $v", host));
            }
            // After the loop LastBody is still WS-FIN03's dialog, so this checks the account name
            // taken from its decrypted password.
            Assert.Contains("Account name: <strong>Administrator</strong>", admin.LastBody);   // WS-FIN03: decrypted (stubs/ncrypt)
            admin.Get("history.html");
            // The history entry carries the hostname and the container in canonical-name form,
            // built from the same localised template the service uses.
            Assert.Contains(string.Format(Str("historyLog_Event_ReadPassword"), "WS-FIN03", "test.lan/Workstations/Finance"), admin.LastBody);

            // A computer without a LAPS password: no password, nothing logged.
            string none = ReadPassword(admin, Guid(Servers), ComputerGuid("SRV-NOLAPS01"), "SRV-NOLAPS01");
            // The not-found text takes the password's place, and the trial text must be absent.
            Assert.Contains(Str("passwordRead_PasswordNotFound_1"), none);
            Assert.DoesNotContain(Str("passwordRead_Trial"), none);
            // The LIKE pattern wraps the bound hostname in wildcards by concatenation, so the host
            // is matched anywhere in a read entry's message.
            Assert.Equal(0, Count("SELECT COUNT(*) FROM HistoryLog WHERE Action = 1 AND Message LIKE '%' || $v || '%'", "SRV-NOLAPS01"));   // 1: HistoryAction.Read
        }

        [Fact]
        public void ExpireAPasswordWritesTheNewExpiryInTheDirectory()
        {
            string c = Guid(Workstations), d = ComputerGuid("WS-LEGACY01");
            using ServiceClient admin = Admin();
            try
            {
                // Expiring goes through the same status call as reading, but with mode 65. The
                // granted request ID is then posted to expirepassword.json on its own.
                var (status, request) = Status(admin, c, d, "WS-LEGACY01", 65);   // the expire button's mode
                Assert.Equal(2, status);
                admin.Post("expirepassword.json", ("request", request));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // A second read sees it expired (it was 2099).
                Assert.Contains("password-expiry expired", ReadPassword(admin, c, d, "WS-LEGACY01"));
            }
            finally
            {
                // Back to the seed (stubs/ad/seed.ldif): the 2099 expiry, no Windows LAPS expiry.
                using var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 389), new NetworkCredential("Administrator@test.lan", "Test#Admin2024"), AuthType.Basic);
                // Both changes go in one ModifyRequest. The legacy expiry is replaced with its
                // seeded value as stored in the directory, and any Windows LAPS expiry the service
                // wrote is deleted.
                var seed = new DirectoryAttributeModification { Name = "ms-Mcs-AdmPwdExpirationTime", Operation = DirectoryAttributeOperation.Replace };
                seed.Add("157153824000000000");
                var winLaps = new DirectoryAttributeModification { Name = "msLAPS-PasswordExpirationTime", Operation = DirectoryAttributeOperation.Delete };
                ldap.SendRequest(new ModifyRequest("CN=WS-LEGACY01," + Workstations, seed, winLaps));
            }
        }

        [Fact]
        public void AuthorisationWorkflowRequestApproveReadCancelDenyAndExpire()
        {
            // Called first because both non-admin sign-ins rely on the saved permissions.
            Users();
            string c = Guid(Servers), app = ComputerGuid("SRV-APP01"), nolaps = ComputerGuid("SRV-NOLAPS01");
            using ServiceClient plain = SignIn("plainuser", "Plain#User2024");
            using ServiceClient nested = SignIn("nesteduser", "Nested#User2024");

            // plainuser's right on Servers needs authorisation, so the status is 3 and the request
            // ID is for asking.
            var (status, request) = Status(plain, c, app, "SRV-APP01");
            Assert.Equal(3, status);   // authorisation required
            // With a minimum of ten characters, an empty justification is refused with the
            // formatted length message and the 26-character one that follows passes. The static
            // setting goes back to 0 in finally.
            SecuritySettings.AuthorisationRequestMinChars = 10;
            try
            {
                plain.Post("request-auth.json", ("request", request), ("j", ""), ("t", "0"));
                Assert.Contains(string.Format(Str("recordJustification_JSON_JustificationTooShort"), 10), plain.LastBody);
                plain.Post("request-auth.json", ("request", request), ("j", "Application server is down"), ("t", "0"));
                Assert.Contains("\"Result\":true", plain.LastBody);
            }
            finally { SecuritySettings.AuthorisationRequestMinChars = 0; }
            plain.Post("auth-list-my.html");
            Assert.Contains("SRV-APP01", plain.LastBody);
            nested.Post("auth-list-pending.html");
            // Takes the id of the first pending item on nesteduser's list; nesteduser can
            // authorise on Servers through LAPS-Readers.
            string id = Regex.Match(nested.LastBody, "class=\"auth-req-item\" data-id=\"(\\d+)\"").Groups[1].Value;
            // The approve dialog offers the pending request.
            nested.Post("computer-req-auth.html", ("request", id));
            Assert.Contains("name=\"request\" class=\"form-control\" type=\"hidden\" value=\"" + id + "\"", nested.LastBody);
            // Approving with action auth makes plainuser's next status on SRV-APP01 come back
            // granted, which ReadPassword asserts.
            nested.Post("update-auth.json", ("request", id), ("action", "auth"));
            Assert.Contains("\"Result\":true", nested.LastBody);
            Assert.Contains(Str("passwordRead_Trial"), ReadPassword(plain, c, app, "SRV-APP01"));

            // Cancel: the request is gone from the lists.
            (status, request) = Status(plain, c, nolaps, "SRV-NOLAPS01");
            plain.Post("request-auth.json", ("request", request), ("j", "First try"), ("t", "0"));
            plain.Post("auth-list-my.html");
            Assert.Contains("SRV-NOLAPS01", plain.LastBody);
            // The ID to cancel is the newest AuthorisationRequest row for the host, read from the
            // database. cancel-auth.json takes it in a field named requests.
            plain.Post("cancel-auth.json", ("requests", Count("SELECT MAX(RequestID) FROM AuthorisationRequest WHERE Hostname = $v", "SRV-NOLAPS01").ToString()));
            Assert.Contains("\"Result\":true", plain.LastBody);
            // After cancelling, the status is 3 again, so no request remains pending.
            Assert.Equal(3, Status(plain, c, nolaps, "SRV-NOLAPS01").status);

            // Deny: the requester sees it denied; once seen, the request expires and a new one is needed.
            (status, request) = Status(plain, c, nolaps, "SRV-NOLAPS01");
            plain.Post("request-auth.json", ("request", request), ("j", "Second try"), ("t", "0"));
            nested.Post("auth-list-pending.html");
            id = Regex.Match(nested.LastBody, "class=\"auth-req-item\" data-id=\"(\\d+)\"").Groups[1].Value;
            // The denial carries a reason in areq-j, which the requester's status dialog then
            // shows.
            nested.Post("update-auth.json", ("request", id), ("action", "deny"), ("areq-j", "Not today"));
            (status, request) = Status(plain, c, nolaps, "SRV-NOLAPS01");
            // 5 is what plainuser's first status call after the denial returns.
            Assert.Equal(5, status);
            plain.Post("computer-req-auth-status.html", ("request", request));
            Assert.Contains("Not today", plain.LastBody);
            Assert.Equal(3, Status(plain, c, nolaps, "SRV-NOLAPS01").status);
            // The denied request stays in the authoriser's history list.
            nested.Post("auth-list-history.html");
            Assert.Contains("SRV-NOLAPS01", nested.LastBody);
        }

        [Fact]
        public void SelfServiceUserReadsTheAssignedComputerOnly()
        {
            Users();
            using (ServiceClient admin = Admin())
            {
                long plain = new UserManagement().GetUserDetails().First(u => u.Username == "plainuser").UserID;
                // The self-service form keys each assigned computer by an entry id, here "k",
                // embedded in the field names. The container is posted as the Finance DN.
                admin.Post("save-user-self-service.json", ("eum-u", plain.ToString()), ("self-serv-id", "k"), ("self-serv-comps-k-guid", ComputerGuid("WS-FIN02")), ("self-serv-comps-k-container", Finance));
                Assert.Contains("\"Result\":true", admin.LastBody);
            }
            using ServiceClient user = SignIn("plainuser", "Plain#User2024");
            user.Get("selfservice.html");
            Assert.Contains("data-hostname=\"WS-FIN02\"", user.LastBody);
            // The mode comes from the row's data-mode on selfservice.html, as the script would
            // send it, instead of the default used for other reads.
            int mode = int.Parse(Regex.Match(user.LastBody, "data-hostname=\"WS-FIN02\"[^>]*data-mode=\"(\\d+)\"").Groups[1].Value);
            Assert.Contains(Str("passwordRead_Trial"), ReadPassword(user, Finance, ComputerGuid("WS-FIN02"), "WS-FIN02", mode));
            // The same mode on an unassigned computer in the same OU returns 1.
            Assert.Equal(1, Status(user, Finance, ComputerGuid("WS-FIN01"), "WS-FIN01", mode).status);   // not assigned: refused

            // The owner's read schedules the reset after the self-service offset (the general one is off):
            // WS-FIN02's expired password then shows as expiring.
            SecuritySettings.AutoResetAfterAccessSelfService = 30;
            // AutoResetAfterAccessSelfService is static and shared, so it is set only around this
            // read and zeroed again in finally.
            try
            {
                string body = ReadPassword(user, Finance, ComputerGuid("WS-FIN02"), "WS-FIN02", mode);
                // The password-expiry class without the expired modifier shows the read scheduled
                // a future expiry.
                Assert.Contains("password-expiry", body);
                Assert.DoesNotContain("password-expiry expired", body);
            }
            finally
            {
                SecuritySettings.AutoResetAfterAccessSelfService = 0;
                // Back to the seed (stubs/ad/seed.ldif): the 2019 expiry, no Windows LAPS expiry.
                using var ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 389), new NetworkCredential("Administrator@test.lan", "Test#Admin2024"), AuthType.Basic);
                // Restores the seeded legacy expiry with Replace.
                ldap.SendRequest(new ModifyRequest("CN=WS-FIN02," + Finance, DirectoryAttributeOperation.Replace, "ms-Mcs-AdmPwdExpirationTime", "132223104000000000"));
                // The Windows LAPS expiry may be absent from the object, so the delete's
                // DirectoryOperationException is ignored.
                try { ldap.SendRequest(new ModifyRequest("CN=WS-FIN02," + Finance, DirectoryAttributeOperation.Delete, "msLAPS-PasswordExpirationTime")); }
                catch (DirectoryOperationException) { }
            }
        }

        [Fact]
        public void UserWithoutRightsOnAContainerSeesNeitherItsComputersNorPasswords()
        {
            Users();
            using ServiceClient plain = SignIn("plainuser", "Plain#User2024");
            // plainuser has no rights on Finance. Neither the container list nor a search lists
            // its computers, the status is refused and the info dialog shows no DNS name.
            plain.Post("index.html", ("c", Id(Finance).ToString()));
            Assert.DoesNotContain("data-hostname=\"WS-FIN01\"", plain.LastBody);
            plain.Post("index.html", ("s", "WS-FIN"));
            Assert.DoesNotContain("data-hostname=\"WS-FIN01\"", plain.LastBody);
            Assert.Equal(1, Status(plain, Guid(Finance), ComputerGuid("WS-FIN01"), "WS-FIN01").status);
            plain.Post("computer-info.html", ("c", Guid(Finance)), ("d", ComputerGuid("WS-FIN01")));
            Assert.DoesNotContain("ws-fin01.test.lan", plain.LastBody);
            // The Workstations container (read with justification) shows its computer, as a link.
            plain.Post("index.html", ("c", Id(Workstations).ToString()));
            // The row must carry class gplc right before its hostname attribute.
            Assert.Contains("class=\"gplc\" data-hostname=\"WS-LEGACY01\"", plain.LastBody);
        }

        [Fact]
        public void HistoryPageFiltersByTextAndAction()
        {
            using ServiceClient admin = Admin();
            // A fresh read makes sure at least one SRV-APP01 entry is in the history before
            // filtering.
            ReadPassword(admin, Guid(Servers), ComputerGuid("SRV-APP01"), "SRV-APP01");
            admin.Post("history.html", ("filter", "SRV-APP01"));
            var messages = Regex.Matches(admin.LastBody, "class=\"history-msg\" >([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.NotEmpty(messages);
            // Every message on the filtered page must name the host, so the text filter leaves no
            // other entries.
            Assert.All(messages, m => Assert.Contains("SRV-APP01", m));
            admin.Post("history.html", ("filter", "SRV-APP01"), ("actions[]", "8"));   // password reset requests only
            Assert.DoesNotContain("class=\"history-msg\"", admin.LastBody);
        }

        [Fact]
        public void ReportsListExpiredAndMissingPasswordsRequestsAndJustifications()
        {
            using ServiceClient admin = Admin();
            // The expired-password report lists computers by DN: SRV-APP01 and WS-FIN02 appear and
            // WS-FIN01 does not.
            admin.Post("report-loader.html", ("report", "expiredlaps"));
            Assert.Contains("CN=SRV-APP01," + Servers, admin.LastBody);
            Assert.Contains("CN=WS-FIN02," + Finance, admin.LastBody);
            Assert.DoesNotContain("CN=WS-FIN01,", admin.LastBody);
            admin.Post("report-loader.html", ("report", "nolaps"));
            Assert.Contains("CN=SRV-NOLAPS01," + Servers, admin.LastBody);
            admin.Post("report-loader.html", ("report", "passwordhistory"));
            // The password history report answers with its form, checked by the form's id.
            Assert.Contains("frm-comprep-change-domain", admin.LastBody);

            // A justification as the report gives it back: whole, cut from the logged message.
            Users();
            using ServiceClient plain = SignIn("plainuser", "Plain#User2024");
            var (status, request) = Status(plain, Guid(Workstations), ComputerGuid("WS-LEGACY01"), "WS-LEGACY01");
            // plainuser reads Workstations with justification, so the status is 6 and
            // record-justification.json takes the text.
            Assert.Equal(6, status);   // justification required
            plain.Post("record-justification.json", ("request", request), ("j", "Reception PC will not start"));
            // Mode 65 on SRV-APP01 is the expire path, which plainuser must ask authorisation for.
            // t is posted as 1 here, against the 0 of the read requests.
            var (_, reset) = Status(plain, Guid(Servers), ComputerGuid("SRV-APP01"), "SRV-APP01", 65);
            plain.Post("request-auth.json", ("request", reset), ("j", "Rotate after the incident"), ("t", "1"));
            // Formatted as the report's date input sends it. Starting a day back keeps both
            // entries just written inside the range.
            string since = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-ddTHH:mm");
            admin.Post("report-loader.html", ("report", "readjustification"), ("startdate", since));
            Assert.Contains("<td >Reception PC will not start</td>", admin.LastBody);
            admin.Post("report-loader.html", ("report", "readAuthorisationRequests"), ("startdate", since));
            // The reset request's justification comes back the same way in the authorisation
            // request report.
            Assert.Contains("<td >Rotate after the incident</td>", admin.LastBody);
        }

        [Fact]
        public void PasswordHistoryPageOpensForAReaderAndNotForARequester()
        {
            Users();
            using ServiceClient nested = SignIn("nesteduser", "Nested#User2024");
            // nesteduser reads on Finance, so the history page opens with its start field.
            // plainuser only requests on Servers, so the same page for SRV-APP01 lacks it.
            nested.Get("passwordhistory.html?c=" + Guid(Finance) + "&d=" + ComputerGuid("WS-FIN01"));
            Assert.Contains("id=\"ph-start\"", nested.LastBody);
            using ServiceClient plain = SignIn("plainuser", "Plain#User2024");
            plain.Get("passwordhistory.html?c=" + Guid(Servers) + "&d=" + ComputerGuid("SRV-APP01"));
            Assert.DoesNotContain("id=\"ph-start\"", plain.LastBody);
        }

        /// <summary>
        /// A reader who must give a justification (plainuser on Workstations) gets its form, and
        /// the history once the form is sent as the page gives it (action and method).
        /// </summary>
        [Fact]
        public void PasswordHistoryAsksForAJustificationThenShowsTheHistory()
        {
            Users();
            string c = Guid(Workstations), d = ComputerGuid("WS-LEGACY01");
            using ServiceClient plain = SignIn("plainuser", "Plain#User2024");
            plain.Get("passwordhistory.html?c=" + c + "&d=" + d);
            // Only the form's opening tag is taken; its action and method decide how the answer is
            // sent.
            string form = Regex.Match(plain.LastBody, "<form[^>]*id=\"passhist-justification-form\"[^>]*>").Value;
            Assert.NotEmpty(form);
            string action = Regex.Match(form, "action=\"([^\"]*)\"").Groups[1].Value;
            // c and d identify the computer as in the other dialogs, m is sent as 0 and clpw-cjr-j
            // carries the justification text.
            var fields = new[] { ("c", c), ("d", d), ("m", "0"), ("clpw-cjr-j", "Checking the last rotations") };
            // A post form is sent as form fields; otherwise the same fields go as an escaped query
            // string on the action URL.
            if (form.Contains("method=\"post\"")) plain.Post(action, fields);
            else plain.Get(action + "?" + string.Join("&", fields.Select(f => f.Item1 + "=" + Uri.EscapeDataString(f.Item2))));
            Assert.Contains("id=\"ph-start\"", plain.LastBody);
        }

        /// <summary>
        /// Adds the Graph stand-in's tenant, refreshes its groups and hands WS-ALPHA's list row
        /// (container, computer, mode) to the job; the tenant is deleted after.
        /// </summary>
        private void WithEntraDevice(Action<ServiceClient, Match> job)
        {
            // Runs the Graph endpoint's start script only when nothing answers on port 443.
            // Because of WaitForExit, the script must return once the server is up.
            if (!Listening(443)) Process.Start("bash", FindRoot() + "/stubs/graph/start.sh").WaitForExit();
            using ServiceClient admin = Admin();
            // tid -1 with a full form adds the tenant; its database TID is then read back by
            // tenant ID.
            admin.Post("save-entra-tenant-config.json", ("tid", "-1"), ("conf-tenant-display-name", "Stand-in tenant"), ("conf-tenant-id", "7d1c2f0e-3b8a-4c6e-9f21-5a0b6c4d8e11"),
                ("conf-tenant-client-id", "3f6a9c2e-1d4b-4e8f-a7c5-2b9d0e6f1a34"), ("conf-tenant-secret", "Stand.In~Secret-0123456789abcdef"));
            Assert.Contains("\"Result\":true", admin.LastBody);
            // MAX picks the newest row with this tenant ID, the one just saved.
            long tid = Count("SELECT MAX(TID) FROM EntraTenant WHERE TenantID = $v", "7d1c2f0e-3b8a-4c6e-9f21-5a0b6c4d8e11");
            ADSettings.AllowUsersToReadBitlockerRecoveryKey = true;
            // The group refresh runs as an on-demand task, as ServiceHandler starts them (once: a stopped manager stays stopped).
            lock (setupLock) if (!workersStarted) { Workers.GetMethod("Start").Invoke(null, null); workersStarted = true; }
            try
            {
                admin.Post("entra-group-refresh.json", ("tid", tid.ToString()));
                // A status poll between the task's queueing and its start already reads "Completed",
                // so the group's list is read until the refresh has stored WS-ALPHA in it.
                Match row = Match.Empty;
                // Polls up to 60 times at 500 ms, about 30 seconds, before the assertion below
                // fails.
                for (int i = 0; i < 60 && !row.Success; i++)
                {
                    Thread.Sleep(500);
                    // The group's container row exists only once the refresh has stored it. IFNULL
                    // gives 0 until then, so the loop keeps waiting.
                    long group = Count("SELECT IFNULL(MAX(ContainerID), 0) FROM ADContainer WHERE GUID = $v", "a1f0c3d2-0001-4b5e-8c7d-111111111111");
                    admin.Post("index.html", ("c", group.ToString()));
                    // Groups 1 to 3 hold the container, computer and mode that the job posts back
                    // as a click would.
                    row = Regex.Match(admin.LastBody, "data-container=\"([^\"]+)\" data-computer=\"([^\"]+)\" data-hostname=\"WS-ALPHA\" data-mode=\"(\\d+)\"");
                }
                Assert.True(row.Success, "WS-ALPHA in the group's list");
                // The job runs inside try, so the tenant is deleted and key reading turned off
                // even when its assertions fail.
                job(admin, row);
            }
            finally
            {
                ADSettings.AllowUsersToReadBitlockerRecoveryKey = false;
                admin.Post("delete-entra-tenant-config.json", ("tid", tid.ToString()));
            }
        }

        [Fact]
        public void EntraDevicePasswordAndBitLockerKeys()
        {
            WithEntraDevice((admin, row) =>
            {
                string body = ReadPassword(admin, row.Groups[1].Value, row.Groups[2].Value, "WS-ALPHA", int.Parse(row.Groups[3].Value));
                Assert.Contains(Str("passwordRead_Trial"), body);
                Assert.DoesNotContain("Alpha#Pass-2025", body);
                // The device ID for BitLocker keys is not the row's computer value. count and
                // limit are both 2 in the query string, and both seeded keys for the device are
                // expected.
                admin.Post("getbitlockerkey_entra.json?count=2&limit=2", ("c", row.Groups[1].Value), ("d", "e1000001-aaaa-4bbb-8ccc-000000000001"));
                Assert.Contains("123456-234567-345678-456789-567890-678901-789012-890123", admin.LastBody);
                Assert.Contains("111111-222222-333333-444444-555555-666666-777777-888888", admin.LastBody);
            });
        }

        [Fact]
        public void EntraBitLockerKeysNeedReadRightOnTheDevicesOwnGroup()
        {
            Users();
            WithEntraDevice((admin, row) =>
            {
                long plain = new UserManagement().GetUserDetails().First(u => u.Username == "plainuser").UserID;
                long servers = Count("SELECT IFNULL(MAX(ContainerID), 0) FROM ADContainer WHERE GUID = $v", "a1f0c3d2-0002-4b5e-8c7d-222222222222");
                // The right is granted on the Servers group's container ID, looked up by its GUID
                // just as the Workstations group is in the polling loop.
                admin.Post("save-permissions.json", ("c", servers.ToString()), ("uc-up-0032[]", plain.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // plainuser reads computer information on LAPS Servers; WS-ALPHA is a member of LAPS Workstations only.
                using ServiceClient user = SignIn("plainuser", "Plain#User2024");
                // Posting the Servers group as container does not make the device's keys readable:
                // the call refuses and no key appears.
                user.Post("getbitlockerkey_entra.json?count=2&limit=2", ("c", "a1f0c3d2-0002-4b5e-8c7d-222222222222"), ("d", "e1000001-aaaa-4bbb-8ccc-000000000001"));
                Assert.Contains("\"Result\":false", user.LastBody);
                Assert.DoesNotContain("123456-234567-345678-456789-567890-678901-789012-890123", user.LastBody);
                // The device info dialog for that pair gives the not-found text. Admin, posting
                // the device's own group from the row, gets the details.
                user.Post("edevice-info.html", ("c", "a1f0c3d2-0002-4b5e-8c7d-222222222222"), ("d", "d0000001-0000-4000-8000-000000000001"));
                Assert.Contains(Str("computerInfo_ComputerNotFound"), user.LastBody);
                Assert.DoesNotContain("Contoso Hardware", user.LastBody);
                admin.Post("edevice-info.html", ("c", row.Groups[1].Value), ("d", "d0000001-0000-4000-8000-000000000001"));
                Assert.Contains("Contoso Hardware", admin.LastBody);
            });
        }

        [Fact]
        public void EntraPasswordNeedsReadRightOnTheDevicesOwnGroup()
        {
            Users();
            WithEntraDevice((admin, row) =>
            {
                long plain = new UserManagement().GetUserDetails().First(u => u.Username == "plainuser").UserID;
                long servers = Count("SELECT IFNULL(MAX(ContainerID), 0) FROM ADContainer WHERE GUID = $v", "a1f0c3d2-0002-4b5e-8c7d-222222222222");
                // Here the right granted on the Servers group is read.
                admin.Post("save-permissions.json", ("c", servers.ToString()), ("uc-up-0001[]", plain.ToString()));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // plainuser reads passwords on LAPS Servers; WS-ALPHA is a member of LAPS Workstations only.
                using ServiceClient user = SignIn("plainuser", "Plain#User2024");
                var (status, request) = Status(user, "a1f0c3d2-0002-4b5e-8c7d-222222222222", row.Groups[2].Value, "WS-ALPHA", int.Parse(row.Groups[3].Value));
                // A granted status on the wrong group must still yield no password: neither the
                // dialog nor getpassword.json shows the trial text, and the JSON call fails. Any
                // other status ends the check here.
                if (status == 2)
                {
                    user.Post("computer-lpass.html", ("request", request));
                    Assert.DoesNotContain(Str("passwordRead_Trial"), user.LastBody);
                    (_, request) = Status(user, "a1f0c3d2-0002-4b5e-8c7d-222222222222", row.Groups[2].Value, "WS-ALPHA", int.Parse(row.Groups[3].Value));
                    user.Post("getpassword.json", ("request", request));
                    Assert.Contains("\"Result\":false", user.LastBody);
                    Assert.DoesNotContain(Str("passwordRead_Trial"), user.LastBody);
                }
            });
        }

        [Fact]
        public void DisplayPasswordsOfAnEntraDeviceGivesTheTrialText()
        {
            WithEntraDevice((admin, row) =>
            {
                var (_, request) = Status(admin, row.Groups[1].Value, row.Groups[2].Value, "WS-ALPHA", int.Parse(row.Groups[3].Value));
                // getpassword.json answers for the device with the trial text in its Password
                // field, never the secret held by the tenant.
                admin.Post("getpassword.json", ("request", request));
                Assert.Contains("\"Result\":true", admin.LastBody);
                Assert.Contains("\"Password\":\"" + Str("passwordRead_Trial") + "\"", admin.LastBody);
                Assert.DoesNotContain("Alpha#Pass-2025", admin.LastBody);
            });
        }

        [Fact]
        public void JustificationReportShowsTodaysJustificationWhenFirstOpened()
        {
            Users();
            using ServiceClient plain = SignIn("plainuser", "Plain#User2024");
            var (_, request) = Status(plain, Guid(Workstations), ComputerGuid("WS-LEGACY01"), "WS-LEGACY01");
            plain.Post("record-justification.json", ("request", request), ("j", "Front desk lost its login"));
            using ServiceClient admin = Admin();
            // No startdate is posted, so this checks that the report's default range includes an
            // entry recorded moments earlier.
            admin.Post("report-loader.html", ("report", "readjustification"));
            Assert.Contains("<td >Front desk lost its login</td>", admin.LastBody);
        }

        private static bool Listening(int port)
        {
            // A successful TCP connect on localhost counts as listening; the probe is closed at
            // once.
            try { using var probe = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }

        private static string FindRoot()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "graph"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            return root;
        }
    }
}
