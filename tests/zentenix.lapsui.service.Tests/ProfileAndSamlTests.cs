/*
 * Drives the running service over HTTP as its pages do. It checks that a signed-in user can change
 * language and theme, and can enrol, confirm and drop time-based two-factor codes. It also checks
 * that an administrator can configure SAML and sign a user in and out through a locally started
 * Python identity-provider process. Each test creates the directory users it needs through
 * UserManagement and removes them in a finally block. The tests share ServiceFixture through the
 * "service" collection, so shared settings changed here, such as the two-factor network delay and
 * the SAML operating mode, are set back before each test ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using zentenix.lapsui.service.Utilities;
using User = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// A user's profile (language, theme, two-factor enrolment and its removal) and
    /// signing in and out through a SAML identity provider (the stand-in in stubs/saml), through
    /// the requests the pages make. nesteduser is added for the profile tests and removed again;
    /// the SAML settings are put back to "disabled" with no identity provider.
    /// </summary>
    [Collection("service")]
    public class ProfileAndSamlTests
    {
        /// <summary>
        /// The shared running service; Client() gives an anonymous session and Admin() an
        /// administrator's session, and every test below works through these.
        /// </summary>
        private readonly ServiceFixture service;

        public ProfileAndSamlTests(ServiceFixture service)
        {
            this.service = service;
            // Points logging at the fixture's folder; it runs for each test because xUnit builds a
            // new instance of the class for every test.
            zentenix.log.Log.Initialize(service.Folder, "overlaps.log");
        }

        /// <summary>
        /// Looks up a localised message by key, so assertions match the text the service actually
        /// returns.
        /// </summary>
        private static string Str(string key) => ConfigForm.Str(key);
        /// <summary>
        /// Finds a user's database id by name; First throws when no such user exists, which fails
        /// the test at once.
        /// </summary>
        private static long UserId(string name) => new UserManagement().GetUserDetails().First(u => u.Username == name).UserID;

        /// <summary>
        /// Signs in with a password, asserts 200 and then loads index.html, so the returned client
        /// holds a session that has reached the main page.
        /// </summary>
        private ServiceClient SignIn(string user, string password)
        {
            ServiceClient client = service.Client();
            Assert.Equal(HttpStatusCode.OK, client.SignIn(user, password).StatusCode);
            client.Get("index.html");
            return client;
        }

        /// <summary>
        /// Computes the six-digit TOTP for the raw key, shifted by offset seconds; with the usual
        /// 30-second step, -30 yields the previous step's code.
        /// </summary>
        private static string Code(byte[] key, int offset = 0) => new OtpNet.Totp(key).ComputeTotp(DateTime.UtcNow.AddSeconds(offset));

        /// <summary>
        /// Turns a code into one form field per digit, named as the six input boxes post them; for
        /// "042913" the first pair is ("sitfa-1", "0") and the last is ("sitfa-6", "3").
        /// </summary>
        private static (string, string)[] Boxes(string code) => code.Select((c, i) => ("sitfa-" + (i + 1), c.ToString())).ToArray();

        [Fact]
        public void TheLanguageAndTheThemeAreChosen()
        {
            // AddUser must return true, so nesteduser must not exist beforehand; the finally block
            // removes it even when an assertion fails.
            Assert.True(new UserManagement().AddUser(ServiceFixture.Domain + "\\nesteduser"));
            try
            {
                using ServiceClient user = SignIn("nesteduser", "Nested#User2024");
                // An unknown culture name must be refused with the localised error before a valid
                // one is accepted.
                user.Post("set-language.json", ("l", "xx-XX"));
                Assert.Contains(Str("pages_Profile_InvalidLanguage"), user.LastBody);
                user.Post("set-language.json", ("l", "en-GB"));
                Assert.Contains("\"Result\":true", user.LastBody);

                // Each ui-mode number maps to one stylesheet; "0" comes last, so the user ends on
                // the plain overlaps.css.
                foreach (var (mode, css) in new[] { ("1", "overlaps_light.css"), ("2", "overlaps_dark.css"), ("3", "overlaps_highcontrast.css"), ("0", "overlaps.css") })
                {
                    // sub-settings marks the post as the settings form; the returned page must
                    // link the chosen stylesheet, and that stylesheet must then be served.
                    user.Post("profile.html", ("cb-ui-mode", mode), ("sub-settings", "1"));
                    Assert.Contains("href=\"/css/" + css + "\"", user.LastBody);
                    Assert.Equal(HttpStatusCode.OK, user.Get("css/" + css).StatusCode);
                }
            }
            finally { new UserManagement().RemoveUser(ServiceFixture.Domain + "\\nesteduser"); }
        }

        [Fact]
        public void TwoFactorIsEnrolledConfirmedAndTakenAwayAgain()
        {
            Assert.True(new UserManagement().AddUser(ServiceFixture.Domain + "\\nesteduser"));
            // The id is read before sign-in so the stored record can be reloaded later and the
            // administrator can target this user.
            long id = UserId("nesteduser");
            // The delay is saved and set to 1, so a code one time step old is accepted; it is
            // restored in finally because the setting is shared by the whole service.
            int delay = zentenix.lapsui.configuration.Security.TwoFactorNetworkDelayPrevious;
            zentenix.lapsui.configuration.Security.TwoFactorNetworkDelayPrevious = 1;
            try
            {
                using ServiceClient user = SignIn("nesteduser", "Nested#User2024");
                user.Post("google-auth-qr.html");
                Assert.Contains("data-key=\"otpauth://totp/", user.LastBody);
                // The base64 key comes from the hidden tfa-new-key input and is HTML-decoded
                // because the attribute value may carry entities; posting it to tfa-enable.json
                // stores it for the user.
                string newKey = WebUtility.HtmlDecode(Regex.Match(user.LastBody, "name=\"tfa-new-key\"[^>]*value=\"([^\"]+)\"").Groups[1].Value);
                byte[] key = Convert.FromBase64String(newKey);
                user.Post("tfa-enable.json", ("tfa-new-key", newKey));
                Assert.Contains("\"Result\":true", user.LastBody);

                // the next page asks for the code: a wrong one is refused, one made from the key passes
                string wrong = ((int.Parse(Code(key)) + 500000) % 1000000).ToString("D6");
                user.Post("process-tfa.json", Boxes(wrong).Append(("remember", "0")).ToArray());
                Assert.Contains("\"Result\":false", user.LastBody);
                user.Post("process-tfa.json", Boxes(Code(key)).Append(("remember", "0")).ToArray());
                Assert.Contains("\"Result\":true", user.LastBody);

                // the user turns it off with a code (google-auth-disable.html's six boxes)
                // (a code is taken once: the one of the step before, which a network delay of one step lets through)
                user.Post("tfa-disable.json", Boxes(wrong));
                Assert.Contains("\"Result\":false", user.LastBody);
                user.Post("tfa-disable.json", Boxes(Code(key, -30)));
                Assert.Contains("\"Result\":true", user.LastBody);
                // Reloading the user by id from the database shows the key was really cleared, not
                // just reported as cleared in the JSON.
                var u = new User(); u.LoadByID(id);
                Assert.Null(u.TwoFactorKey);

                // enrolled again, an administrator takes it away (users and groups)
                user.Post("google-auth-qr.html");
                // A fresh key is issued and enabled without posting a code this time; the
                // administrator then removes it directly.
                newKey = WebUtility.HtmlDecode(Regex.Match(user.LastBody, "name=\"tfa-new-key\"[^>]*value=\"([^\"]+)\"").Groups[1].Value);
                user.Post("tfa-enable.json", ("tfa-new-key", newKey));
                using ServiceClient admin = service.Admin();
                // The same removal is posted twice: the first answer reports the key disabled, the
                // second reports it was already disabled.
                admin.Post("save-user-disable-tfa.json", ("u", id.ToString()));
                Assert.Contains(Str("settings_Users_JSON_TwoFactor_Disabled"), admin.LastBody);
                admin.Post("save-user-disable-tfa.json", ("u", id.ToString()));
                Assert.Contains(Str("settings_Users_JSON_TwoFactor_AlreadyDisabled"), admin.LastBody);
            }
            finally
            {
                zentenix.lapsui.configuration.Security.TwoFactorNetworkDelayPrevious = delay;
                new UserManagement().RemoveUser(ServiceFixture.Domain + "\\nesteduser");
            }
        }

        [Fact]
        public void SamlSignInAndOutThroughTheIdentityProviderStandIn()
        {
            // start.sh prepares the certificates under stubs/saml/run; the identity provider's key
            // pair and the service's sp.crt are read from there below.
            string root = ConfigForm.Root(), run = root + "/stubs/saml/run";
            ConfigForm.Run("bash", root + "/stubs/saml/start.sh");   // certificates, trust, the service's signing certificate
            int port = ServiceFixture.FreePort();
            string config = Path.Combine(service.Folder, "saml13.json"), idpBase = "http://127.0.0.1:" + port;
            File.WriteAllText(config, "{\"defaultUser\": \"plain\", \"serviceProviders\": [{\"entityId\": \"" + service.BaseUrl + "\", \"acs\": \"" + service.BaseUrl + "saml-post.html\", \"slo\": \""
                + service.BaseUrl + "saml-logout.html\"}], \"users\": {\"plain\": {\"nameId\": \"plainuser@test.lan\", \"attributes\": {\"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\": \"plainuser@test.lan\"}}}}");
            // The identity provider runs as a separate Python process; stderr is redirected so its
            // output stays out of the test's output.
            Process idp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{root}/stubs/saml/server.py --port {port} --config {config} --cert {run}/idp.crt --key {run}/idp.key") { UseShellExecute = false, RedirectStandardError = true });
            // Polls up to 50 times at 100 ms; if the port never opens the test carries on, and the
            // metadata request below then fails.
            for (int i = 0; i < 50 && !ConfigForm.Listening(port); i++) Thread.Sleep(100);
            // The thumbprint picks the service's signing certificate from the "my" store; the page
            // echoes it in parentheses once it is found.
            string thumbprint = new X509Certificate2(run + "/sp.crt").Thumbprint;
            using ServiceClient admin = service.Admin();
            // Stays null until the provider is created, so the finally block only deletes a
            // provider that exists.
            string idpId = null;
            try
            {
                // the service: entity id and address, its signing certificate, sign-in optional
                admin.Post("saml-configuration.html", ("saml-conf-cstore", "my"), ("saml-conf-tprint", thumbprint));
                Assert.Contains("(" + thumbprint + ")", admin.LastBody);
                // These settings must be saved before any SAML sign-in below; the finally block
                // sets opmode back to 0.
                admin.Post("save-saml-settings.json", ("saml-conf-entid", service.BaseUrl), ("saml-conf-surl", service.BaseUrl), ("saml-conf-opmode", "1"),
                    ("saml-conf-forceauthn", "0"), ("saml-conf-idp-selection-mode", "priority"), ("saml-conf-enable-slo", "1"), ("saml-conf-debug-mode", "0"));
                Assert.Contains("\"Result\":true", admin.LastBody);

                // the identity provider from its metadata (an empty address first), then saved as listed
                admin.Post("read-saml-metadata.json", ("metadataurl", ""), ("name", "IdP S13"));
                Assert.Contains(Str("samlConfig_InvalidMetaDataURL"), admin.LastBody);
                admin.Post("read-saml-metadata.json", ("metadataurl", idpBase + "/metadata"), ("name", "IdP S13"));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // The new provider's id is 32 lowercase hex digits taken from the JSON answer; the
                // list form, the rules and the configuration lookups all key on it.
                idpId = Regex.Match(admin.LastBody, "\"ID\":\"([0-9a-f]{32})\"").Groups[1].Value;
                admin.Post("saml-idp-list-control.html");
                // Cuts out this provider's collapsed edit panel, from its div up to the next
                // idpitem or the end, so only its fields are posted back; Singleline lets .*? span
                // lines.
                string item = Regex.Match(admin.LastBody, "<div id=\"idp-\\d+\" class=\"collapse\".*?value=\"" + idpId + "\".*?(?=<div class=\"idpitem\"|$)", RegexOptions.Singleline).Value;
                Assert.True(item.Contains("idp-sso-location-0"), admin.LastBody);
                // Fields rebuilds the panel's name/value pairs, so saving them unchanged must
                // succeed.
                admin.Post("save-saml-idp-changes.json", ConfigForm.Fields(item).ToArray());
                Assert.Contains(Str("samlConfig_SaveIdP_Success"), admin.LastBody);
                // the refresh frequency is in hours, as the form shows it, with 24 when it is left out
                foreach (string hours in new[] { "24", null })
                {
                    // For both "24" and null, the stored auto-update frequency must come out as 24
                    // hours.
                    admin.Post("save-saml-idp-changes.json", ConfigForm.Fields(item).With("idp-autoupdate", "1").With("idp-aufreq", hours));
                    Assert.Equal(TimeSpan.FromHours(24), zentenix.lapsui.configuration.SAML.GetIdentityProvider(idpId, null, false, true, false).AutoUpdateFrequency);
                }

                // e-mail rules: a pattern that does not compile is refused
                admin.Post("save-saml-idp-email-rules.json", ("saml-conf-emt-rx[]", "(["), ("saml-conf-emt-idp[]", idpId));
                Assert.Contains("\"Result\":false", admin.LastBody);
                admin.Post("save-saml-idp-email-rules.json", ("saml-conf-emt-rx[]", ".*@test\\.lan$"), ("saml-conf-emt-idp[]", idpId));
                Assert.Contains("\"Result\":true", admin.LastBody);
                // lists of different lengths (a provider the GUID filter drops) are refused and the rules kept
                admin.Post("save-saml-idp-email-rules.json", ("saml-conf-emt-rx[]", ".*@test\\.lan$"), ("saml-conf-emt-rx[]", "@b\\.test$"), ("saml-conf-emt-idp[]", idpId), ("saml-conf-emt-idp[]", "b"));
                Assert.Contains("\"Result\":false", admin.LastBody);
                // Reading the configuration directly shows that the failed save left the earlier
                // rule in place.
                Assert.True(zentenix.lapsui.configuration.SAML.GetIdPMatchingRules().ContainsKey(".*@test\\.lan$"));

                // an editor of settings who is no security administrator may not remove the provider
                Assert.True(new UserManagement().AddUser(ServiceFixture.Domain + "\\nesteduser"));
                try
                {
                    // Access level 2 is used here as the settings editor who is no security
                    // administrator.
                    admin.Post("save-user-access-level.json", ("eum-u[]", UserId("nesteduser").ToString()), ("eum-admin", "2"));
                    using ServiceClient editor = SignIn("nesteduser", "Nested#User2024");
                    editor.Post("delete-saml-idp.json", ("idpid", idpId));
                    Assert.DoesNotContain("\"Result\":true", editor.LastBody);
                    // Checking the configuration, and not just the answer, proves the provider
                    // survived the refused delete.
                    Assert.NotNull(zentenix.lapsui.configuration.SAML.GetIdentityProvider(idpId, null, false, true, false));
                }
                finally { new UserManagement().RemoveUser(ServiceFixture.Domain + "\\nesteduser"); }

                // plainuser is no user of the service yet: the IdP's answer is refused
                Assert.DoesNotContain("plainuser", SamlSignIn().LastBody);
                Assert.True(new UserManagement().AddUser(ServiceFixture.Domain + "\\plainuser"));
                using ServiceClient user = SamlSignIn();
                Assert.Contains("plainuser", user.LastBody);
                // The si-saml element is absent while signed in and must be back after sign-out,
                // which the check at index.html below relies on.
                Assert.DoesNotContain("id=\"si-saml\"", user.LastBody);

                // signing out goes to the IdP and back to saml-logout.html
                HttpResponseMessage res = user.Get("?logout=1");
                string slo = res.Headers.Location.ToString();
                Assert.StartsWith(idpBase + "/slo?SAMLRequest=", slo);
                // A separate HttpClient with redirects off follows one hop to the provider and
                // reads where the provider sends the browser back.
                using (var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    string back = http.GetAsync(slo).Result.Headers.Location.ToString();
                    Assert.StartsWith(service.BaseUrl + "saml-logout.html?SAMLResponse=", back);
                    // Only the path after the base URL is passed, since ServiceClient is given
                    // relative paths; this delivers the logout response to the service.
                    user.Get(back.Substring(service.BaseUrl.Length));
                }
                user.Get("index.html");
                Assert.Contains("id=\"si-saml\"", user.LastBody);

                // a provider with no sign-on endpoint enabled, refreshed by hand, is updated in place and keeps its display order
                admin.Post("saml-idp-list-control.html");
                item = Regex.Match(admin.LastBody, "<div id=\"idp-\\d+\" class=\"collapse\".*?value=\"" + idpId + "\".*?(?=<div class=\"idpitem\"|$)", RegexOptions.Singleline).Value;
                // Dropping every idp-sso-enabled field leaves no sign-on endpoint enabled, and
                // idp-order 3 sets the display order the refresh must keep.
                admin.Post("save-saml-idp-changes.json", ConfigForm.Fields(item).Where(f => !f.name.StartsWith("idp-sso-enabled")).With("idp-order", "3"));
                // Passing the existing id makes the metadata read update this provider; exactly
                // one provider with the name must remain, still with order 3.
                admin.Post("read-saml-metadata.json", ("metadataurl", idpBase + "/metadata"), ("id", idpId), ("name", "IdP S13"));
                Assert.Contains("\"ID\":\"" + idpId + "\"", admin.LastBody);
                Assert.Equal(3, Assert.Single(zentenix.lapsui.configuration.SAML.GetAllIdentityProviders(), p => p.Name == "IdP S13").DisplayOrder);
            }
            finally
            {
                new UserManagement().RemoveUser(ServiceFixture.Domain + "\\plainuser");
                // Posting no fields saves an empty rule list, clearing the rules before the
                // provider they point at is deleted.
                admin.Post("save-saml-idp-email-rules.json");
                if (!string.IsNullOrEmpty(idpId)) admin.Post("delete-saml-idp.json", ("idpid", idpId));
                admin.Post("save-saml-settings.json", ("saml-conf-opmode", "0"));
                // The identity provider process is stopped whether or not the test passed.
                idp.Kill();
                idp.Dispose();
            }
            // Checked after cleanup, so a failed reset of the operating mode shows up as a
            // failure.
            Assert.Equal(zentenix.lapsui.configuration.SAML.SAMLOperatingMode.Disabled, zentenix.lapsui.configuration.SAML.OperatingMode);
        }

        /// <summary>
        /// Two identity providers, "user chooses" and "by e-mail address": the sign-in page's
        /// idpmode names the dialog that the script (js/app.js) opens; the dialog's form, posted
        /// with the second provider's id or an address its rule matches, is redirected to it.
        /// </summary>
        [Fact]
        public void SamlSignInGoesToTheProviderChosenInTheDialog()
        {
            string root = ConfigForm.Root(), run = root + "/stubs/saml/run";
            ConfigForm.Run("bash", root + "/stubs/saml/start.sh");
            string thumbprint = new X509Certificate2(run + "/sp.crt").Thumbprint;
            // Each started provider is recorded with its process, base URL and id, so finally can
            // delete and stop every one that was started, even after a failure midway.
            var idps = new System.Collections.Generic.List<(Process process, string url, string id)>();
            using ServiceClient admin = service.Admin();
            try
            {
                admin.Post("saml-configuration.html", ("saml-conf-cstore", "my"), ("saml-conf-tprint", thumbprint));
                foreach (string name in new[] { "IdP A", "IdP B" })
                {
                    int port = ServiceFixture.FreePort();
                    // Both providers use the shared config.json and the same key pair; only the
                    // port differs.
                    Process idp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"{root}/stubs/saml/server.py --port {port} --config {root}/stubs/saml/config.json --cert {run}/idp.crt --key {run}/idp.key") { UseShellExecute = false, RedirectStandardError = true });
                    for (int i = 0; i < 50 && !ConfigForm.Listening(port); i++) Thread.Sleep(100);
                    admin.Post("read-saml-metadata.json", ("metadataurl", "http://127.0.0.1:" + port + "/metadata"), ("name", name));
                    string id = Regex.Match(admin.LastBody, "\"ID\":\"([0-9a-f]{32})\"").Groups[1].Value;
                    idps.Add((idp, "http://127.0.0.1:" + port, id));
                    admin.Post("saml-idp-list-control.html");
                    // Splits the list at each idpitem and posts back the fields of the panel
                    // holding this id, saving the provider as listed.
                    admin.Post("save-saml-idp-changes.json", ConfigForm.Fields(Regex.Split(admin.LastBody, "(?=<div class=\"idpitem\")").First(item => item.Contains("value=\"" + id + "\""))).ToArray());
                    Assert.Contains(Str("samlConfig_SaveIdP_Success"), admin.LastBody);
                }
                // Addresses ending in @b.test map to the second provider, which the e-mail case
                // below relies on.
                admin.Post("save-saml-idp-email-rules.json", ("saml-conf-emt-rx[]", "@b\\.test$"), ("saml-conf-emt-idp[]", idps[1].id));

                // Each case pairs a selection mode with the field its dialog posts and a value
                // that points at the second provider.
                foreach (var (mode, field, value) in new[] { ("select", "idpid", idps[1].id), ("email", "idpemail", "user@b.test") })
                {
                    admin.Post("save-saml-settings.json", ("saml-conf-entid", service.BaseUrl), ("saml-conf-surl", service.BaseUrl), ("saml-conf-opmode", "1"),
                        ("saml-conf-forceauthn", "0"), ("saml-conf-idp-selection-mode", mode), ("saml-conf-enable-slo", "1"), ("saml-conf-debug-mode", "0"));
                    using ServiceClient user = service.Client();
                    // The script is read so the dialog page is found the way the browser finds it,
                    // from the idpDialogs map.
                    string script = user.Get("js/app.js").Content.ReadAsStringAsync().Result;
                    user.Get("");
                    // idpmode is one digit in a hidden input; the next regex looks up that digit's
                    // entry in the script's idpDialogs object literal.
                    string idpmode = Regex.Match(user.LastBody, "name=\"idpmode\"[^>]*value=\"(\\d)\"").Groups[1].Value;
                    string dialog = Regex.Match(script, "idpDialogs = \\{[^}]*" + idpmode + ": '([^']+)'").Groups[1].Value;
                    Assert.True(dialog.Length > 0, "app.js opens no dialog for idpmode " + idpmode);
                    user.Post(dialog);
                    if (field == "idpid") Assert.Contains("name=\"idpid\" class=\"idpselector-item btn\" type=\"button\" value=\"" + value + "\"", user.LastBody);
                    // The dialog's form is posted with the chosen field set; a 307 keeps the POST,
                    // so the browser repeats it to the provider's sso address.
                    HttpResponseMessage res = user.Post("index.html", ConfigForm.Fields(user.LastBody).With(field, value));
                    Assert.Equal((HttpStatusCode)307, res.StatusCode);
                    Assert.StartsWith(idps[1].url + "/sso?SAMLRequest=", res.Headers.Location.ToString());
                }
            }
            finally
            {
                // Rules are cleared first, then each provider is deleted and its process stopped,
                // and SAML is turned off last.
                admin.Post("save-saml-idp-email-rules.json");
                foreach (var idp in idps)
                {
                    admin.Post("delete-saml-idp.json", ("idpid", idp.id));
                    idp.process.Kill();
                    idp.process.Dispose();
                }
                admin.Post("save-saml-settings.json", ("saml-conf-opmode", "0"));
            }
        }

        /// <summary>
        /// The sign-in page's SAML form (saml=1): the service redirects with 307, so the browser
        /// posts again to the IdP, whose answer is posted to saml-post.html; then index.html.
        /// </summary>
        private ServiceClient SamlSignIn()
        {
            ServiceClient client = service.Client();
            // The sign-in page is fetched first, as a browser would, before its SAML form is
            // posted.
            client.Get("");
            HttpResponseMessage res = client.Post("index.html", ("saml", "1"));
            // On failure the message shows at most the first 3000 characters of the answer.
            Assert.True(res.StatusCode == (HttpStatusCode)307, client.LastBody.Substring(0, Math.Min(3000, client.LastBody.Length)));
            using (var http = new HttpClient())
            {
                // A plain HttpClient posts to the provider, whose answer is a form with a hidden
                // SAMLResponse that is then forwarded to saml-post.html.
                string form = http.PostAsync(res.Headers.Location, new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("saml", "1") })).Result.Content.ReadAsStringAsync().Result;
                client.Post("saml-post.html", ("SAMLResponse", Regex.Match(form, "name=\"SAMLResponse\" value=\"([^\"]+)\"").Groups[1].Value));
            }
            // index.html is loaded last, so LastBody holds the page the signed-in or refused user
            // sees.
            client.Get("index.html");
            return client;
        }
    }
}
