/*
 * Drives the service's Config page sections over HTTP as an administrator and checks what each one
 * stores. ConfigForm reads a section's rendered HTML into the (name, value) pairs the page script
 * would post, and With swaps in one value so every other field goes back exactly as rendered.
 * Root, Listening and Run locate the repository's stubs folder and start helper servers through
 * bash for the e-mail and Entra tests. Tests that change a setting read its old value first and
 * post it back afterwards or in a finally block, because every test in the "service" collection
 * shares one service and its configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// The fields a section's form posts, read from its HTML as the page script's serializeArray
    /// reads them: enabled inputs (checked boxes only), the chosen option of each select, textareas.
    /// </summary>
    internal static class ConfigForm
    {
        /// <summary>
        /// Returns the HTML-decoded value of a double-quoted attribute, or null when it is absent.
        /// The leading \s keeps "name" from matching inside "data-name", so Attr("&lt;input
        /// data-name=\"x\" name=\"a&amp;amp;b\"&gt;", "name") gives "a&amp;b".
        /// </summary>
        private static string Attr(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>
        /// Matches a bare or valued attribute. The lookahead needs whitespace, '=', '/' or '&gt;'
        /// after the name, so "checked" is found in "&lt;input checked&gt;" and in
        /// checked="checked", but not in "checkedx" or "data-checked".
        /// </summary>
        private static bool Has(string tag, string name) => Regex.IsMatch(tag, "\\s" + name + "(?=[\\s=/>])");

        /// <summary>
        /// A single regex pass finds inputs and whole select and textarea elements, with Singleline
        /// so their content may span lines. Results follow document order, and repeated names stay
        /// as separate entries.
        /// </summary>
        public static List<(string name, string value)> Fields(string html)
        {
            var fields = new List<(string, string)>();
            foreach (Match m in Regex.Matches(html, "<input\\b[^>]*>|<select\\b[^>]*>.*?</select>|<textarea\\b[^>]*>.*?</textarea>", RegexOptions.Singleline))
            {
                // Only the opening tag is searched for attributes, so the attributes of a select's
                // options do not leak into its name.
                string tag = Regex.Match(m.Value, "^<[^>]*>").Value, name = Attr(tag, "name");
                // Nameless controls, the csrf field and disabled controls are skipped, just as
                // serializeArray leaves disabled controls out.
                if (string.IsNullOrEmpty(name) || name == "csrf" || Has(tag, "disabled")) continue;
                if (tag.StartsWith("<select"))
                {
                    var options = Regex.Matches(m.Value, "<option\\b[^>]*>").Cast<Match>().Select(o => o.Value).ToList();
                    // When no option is marked selected, the first one is taken, as a browser
                    // would show it. A select with no options adds nothing.
                    string chosen = options.FirstOrDefault(o => Has(o, "selected")) ?? options.FirstOrDefault();
                    if (chosen != null) fields.Add((name, Attr(chosen, "value")));
                }
                else if (tag.StartsWith("<textarea")) fields.Add((name, WebUtility.HtmlDecode(Regex.Replace(m.Value, "^<[^>]*>|</textarea>$", ""))));
                else
                {
                    // An input with no type attribute counts as text.
                    string type = (Attr(tag, "type") ?? "text").ToLowerInvariant();
                    // Unchecked checkboxes and radios post nothing, as in a browser form.
                    if ((type == "checkbox" || type == "radio") && !Has(tag, "checked")) continue;
                    if (type == "button" || type == "submit") continue;
                    // A checked box without a value posts "on", the browser default. Any other
                    // input without a value posts an empty string.
                    fields.Add((name, Attr(tag, "value") ?? (type == "checkbox" ? "on" : "")));
                }
            }
            return fields;
        }

        /// <summary>The fields with one value replaced (or added).</summary>
        public static (string name, string value)[] With(this IEnumerable<(string name, string value)> fields, string name, string value)
        {
            // Drops every entry with that name and appends the new pair at the end. A null value
            // removes the field altogether. Because the result is an array of the same tuples,
            // calls can be chained, as the e-mail test does.
            var copy = fields.Where(f => f.name != name).ToList();
            if (value != null) copy.Add((name, value));
            return copy.ToArray();
        }

        /// <summary>
        /// Walks up from the test binaries' folder until a folder holds stubs/saml/server.py, and
        /// returns that folder. The trailing '/' is trimmed first, because otherwise
        /// GetDirectoryName would only strip the slash instead of moving up a level.
        /// </summary>
        public static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "saml", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>
        /// A completed TCP connect to loopback means something is listening. A refused connection
        /// throws SocketException, which is turned into false.
        /// </summary>
        public static bool Listening(int port)
        {
            try { using (var c = new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        /// <summary>
        /// Starts the program without a shell and returns its standard output followed by its
        /// standard error. Both streams are read to the end before the method waits for exit.
        /// </summary>
        public static string Run(string file, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Looks up a language key's text as the service's responses use it, so the assertions do
        /// not hard-code message wording.
        /// </summary>
        public static string Str(string key) => Language.GetSystemString(key);
    }

    /// <summary>
    /// The Config page sections (site, host, e-mail with a test mail, sessions, the LAPS
    /// debug scan, Active Directory, Entra tenants) through the requests the page script makes.
    /// Each test puts back what it changes.
    /// </summary>
    [Collection("service")]
    public class ConfigSettingsTests
    {
        private readonly ServiceFixture service;

        public ConfigSettingsTests(ServiceFixture service)
        {
            this.service = service;
            // Logging as the service sets it up at its start (the site settings change its level).
            zentenix.log.Log.Initialize(service.Folder, "overlaps.log");
        }

        /// <summary>
        /// Posts to the section with no fields and returns the rendered HTML, which
        /// ConfigForm.Fields then reads.
        /// </summary>
        private static string Section(ServiceClient admin, string resource)
        {
            admin.Post(resource);
            return admin.LastBody;
        }

        /// <summary>
        /// Every other field is posted as rendered along with the new title, so the test also shows
        /// that saving leaves the remaining site settings intact.
        /// </summary>
        [Fact]
        public void SiteSettingsSaveWhatTheFormPosts()
        {
            using ServiceClient admin = service.Admin();
            // Read once before any change, so both the change and the restore post the original
            // values for every other field.
            var form = ConfigForm.Fields(Section(admin, "config-sitesettings.html"));
            string title = Customisation.ShortPageTitle;
            admin.Post("save-site-config.json", form.With("ss-title", "Site S13"));
            Assert.Contains("\"Result\":true", admin.LastBody);
            Assert.Equal("Site S13", Customisation.ShortPageTitle);
            // the service's directory account came back unchanged (the form shows a placeholder)
            ActiveDirectory.GetLDAPCredentials(out string user, out _);
            Assert.Equal("Administrator@" + ServiceFixture.Domain, user);
            admin.Post("save-site-config.json", form.With("ss-title", title));
            Assert.Equal(title, Customisation.ShortPageTitle);
        }

        [Fact]
        public void ActiveDirectorySettingsLimitTheComputerSearchToAContainer()
        {
            using ServiceClient admin = service.Admin();
            var form = ConfigForm.Fields(Section(admin, "config-sitesettings.html"));
            // The search limit is posted as the container's database ID; the service maps it back
            // to the container's distinguished name.
            long workstations = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer.GetContainerIDFromDistinguishedName("OU=Workstations,DC=test,DC=lan");
            admin.Post("save-site-config.json", form.With("ss-search-limit-id", workstations.ToString()));
            Assert.Contains("\"Result\":true", admin.LastBody);
            Assert.Equal("OU=Workstations,DC=test,DC=lan", ActiveDirectory.LimitComputerSearchOU);
            // The re-rendered section carries the ID as an option value.
            Assert.Contains("value=\"" + workstations + "\"", Section(admin, "config-sitesettings.html"));
            // "0" clears the limit, leaving LimitComputerSearchOU null or empty.
            admin.Post("save-site-config.json", form.With("ss-search-limit-id", "0"));
            Assert.True(string.IsNullOrEmpty(ActiveDirectory.LimitComputerSearchOU));
        }

        [Fact]
        public void HostSettingsSaveTheSessionTimeout()
        {
            using ServiceClient admin = service.Admin();
            var form = ConfigForm.Fields(Section(admin, "config-hostsettings.html"));
            int timeout = WebHost.SessionTimeoutMins;
            // This save answers with the saved-without-restart message rather than a Result flag,
            // so that text is what gets asserted.
            admin.Post("save-host-config.json", form.With("ss-sessiontimeout", "45"));
            Assert.Contains(ConfigForm.Str("settings_Host_JSON_SavedWithoutRestart"), admin.LastBody);
            Assert.Equal(45, WebHost.SessionTimeoutMins);
            // an empty timeout (a harmless mistake) falls back to the default of 30
            admin.Post("save-host-config.json", form.With("ss-sessiontimeout", ""));
            Assert.Equal(30, WebHost.SessionTimeoutMins);
            admin.Post("save-host-config.json", form.With("ss-sessiontimeout", timeout.ToString()));
            Assert.Equal(timeout, WebHost.SessionTimeoutMins);
        }

        [Fact]
        public void EmailSettingsSendATestMailToTheSmtpStandIn()
        {
            // The SMTP server started below writes each received message into the mail folder as
            // an .eml file.
            string root = ConfigForm.Root(), mail = Path.Combine(service.Folder, "mail13");
            int port = ServiceFixture.FreePort();
            ConfigForm.Run("bash", $"{root}/stubs/smtp/start.sh {mail} {port}");
            using ServiceClient admin = service.Admin();
            try
            {
                // the section switches to SMTP when reloaded with "service" (the radio buttons)
                admin.Post("config-email.html", ("service", "smtp"));
                Assert.Contains("ems-host", admin.LastBody);
                var form = ConfigForm.Fields(admin.LastBody);
                // Chained With calls replace five fields and keep the rest of the SMTP form as
                // rendered.
                admin.Post("save-email-config.json", form.With("ems-host", "127.0.0.1").With("ems-port", port.ToString()).With("ems-from-email", "overlaps@test.lan").With("ems-from-name", "OVERLAPS").With("ems-service", "smtp"));
                Assert.Contains("\"Result\":true", admin.LastBody);

                // An empty address is refused with the invalid-email message.
                admin.Post("email-send-test.json", ("inp-test-email", ""));
                Assert.Contains(ConfigForm.Str("settings_Email_JSON_Test_InvalidEmail"), admin.LastBody);
                admin.Post("email-send-test.json", ("inp-test-email", "admin@test.lan"));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // Single fails unless exactly one message arrived, which shows the refused request
                // sent nothing.
                string eml = Directory.GetFiles(mail, "*.eml").Single();
                Assert.Contains("To: admin@test.lan", File.ReadAllText(eml));
            }
            finally
            {
                // Stored e-mail settings are cleared first, then the service is switched to
                // disabled.
                admin.Post("save-email-config.json", ("emsclear", "1"));
                admin.Post("save-email-config.json", ("ems-service", "disabled"));
                // stop.sh is given the same port that start.sh was given.
                ConfigForm.Run("bash", $"{root}/stubs/smtp/stop.sh {port}");
            }
            // Placed after the finally, so it runs only when the body passed, and it confirms the
            // cleanup left e-mail disabled.
            Assert.Equal(zentenix.lapsui.configuration.Email.EmailServiceType.Disabled, zentenix.lapsui.configuration.Email.Service);
        }

        [Fact]
        public void SessionsListTheSignedInUsers()
        {
            using ServiceClient admin = service.Admin();
            Assert.Contains(ServiceFixture.Domain + "\\" + ServiceFixture.AdminUser, Section(admin, "config-sessions.html"));
        }

        [Fact]
        public void TheLapsDebugScanReadsAComputerAndReportsAMissingOne()
        {
            using ServiceClient admin = service.Admin();
            admin.Post("config-lapsdebug-scan.html", ("ldebug-dn", "CN=WS-FIN01,OU=Finance,OU=Workstations,DC=test,DC=lan"));
            // Matched exactly as rendered, including the space in "<td >".
            Assert.Contains("<td >computer</td>", admin.LastBody);
            Assert.Contains("Administrator@test.lan", admin.LastBody);
            // A distinguished name with no object behind it yields the failed-read message rather
            // than an error.
            admin.Post("config-lapsdebug-scan.html", ("ldebug-dn", "CN=NOPE01,DC=test,DC=lan"));
            Assert.Contains(ConfigForm.Str("section_LAPSDebug_FailedReadObject"), admin.LastBody);
        }

        [Fact]
        public void EntraTenantsAreAddedEditedGivenGroupsAndDeleted()
        {
            // The Graph server is started only when nothing already answers on port 443, so a
            // server left from an earlier run is reused.
            if (!ConfigForm.Listening(443)) ConfigForm.Run("bash", ConfigForm.Root() + "/stubs/graph/start.sh");
            using ServiceClient admin = service.Admin();
            var fields = new List<(string name, string value)>
            {
                ("conf-tenant-display-name", "Tenant S13"), ("conf-tenant-graph-endpoint", "https://graph.microsoft.com/.default"),
                ("conf-tenant-id", "7d1c2f0e-3b8a-4c6e-9f21-5a0b6c4d8e11"), ("conf-tenant-client-id", "3f6a9c2e-1d4b-4e8f-a7c5-2b9d0e6f1a34"),
                ("conf-tenant-cert", "NONE"), ("conf-tenant-group-refresh", "240"), ("conf-tenant-group-page-size", "20")
            };
            // With no secret and the certificate set to "NONE", the save is refused. The Single
            // below proves that no tenant was stored by this save.
            admin.Post("save-entra-tenant-config.json", fields.ToArray());
            Assert.Contains(ConfigForm.Str("entraConfig_TenantConfig_AuthenticationRequired"), admin.LastBody);
            admin.Post("save-entra-tenant-config.json", fields.With("conf-tenant-secret", "Stand.In~Secret-0123456789abcdef"));
            Assert.Contains("\"Result\":true", admin.LastBody);
            EntraTenant tenant = EntraTenant.GetAllTenants().Single(t => t.DisplayName == "Tenant S13");
            try
            {
                // Passing tid makes this an edit. The secret is sent masked with asterisks, and
                // the next lines show that a masked value keeps the stored secret instead of
                // overwriting it.
                admin.Post("save-entra-tenant-config.json", fields.With("conf-tenant-secret", "Sta*******************").With("conf-tenant-display-name", "Tenant S13b").With("tid", tenant.TID.ToString()));
                Assert.Equal("Tenant S13b", EntraTenant.GetById(tenant.TID).DisplayName);
                Assert.Equal("Stand.In~Secret-0123456789abcdef", EntraTenant.GetById(tenant.TID).SecretValue);

                // the groups come from Graph through the refresh worker (run here: the on-demand
                // worker queue cannot start twice in one process), then one is switched off
                var refresh = new Management.Workers.EntraCollectionRefresh { TenantDBID = tenant.TID };
                refresh.ForceRun();
                refresh.RunTask(CancellationToken.None);
                // status=1 asks for the refresh state; Completed true confirms the direct run
                // finished.
                admin.Post("entra-group-refresh.json", ("tid", tenant.TID.ToString()), ("status", "1"));
                Assert.Contains("\"Completed\":true", admin.LastBody);
                admin.Post("entra-config-group-select-list.html", ("tid", tenant.TID.ToString()));
                // Group IDs are taken from the value attribute of each gid checkbox.
                var groups = Regex.Matches(admin.LastBody, "name=\"gid\" value=\"(\\d+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                Assert.NotEmpty(groups);
                long vc = EntraTenant.GetById(tenant.TID).VirtualContainerID;
                // The tenant's virtual container ID is sent in the field named "tid", not the
                // tenant's own ID. groupsdisable[] lists the groups to switch off.
                admin.Post("save-entra-tenant-groups.json", ("tid", vc.ToString()), ("groupsdisable[]", groups[0]));
                Assert.Contains("\"Result\":true", admin.LastBody);
                admin.Post("entra-config-group-select-list.html", ("tid", tenant.TID.ToString()));
                // The negative lookahead requires that the disabled group's checkbox is no longer
                // marked checked.
                Assert.Matches("name=\"gid\" value=\"" + groups[0] + "\" class=\"entgrponoff\"(?! checked)", admin.LastBody);
            }
            finally
            {
                // Runs in the finally, so the tenant is deleted even when an edit step failed. The
                // line after it confirms the delete.
                admin.Post("delete-entra-tenant-config.json", ("tid", tenant.TID.ToString()));
            }
            Assert.Null(EntraTenant.GetById(tenant.TID));
        }
    }
}
