/*
 * Exercises a running web host end to end over HTTP. Every test class joins the "web" collection
 * and receives the shared WebHostFixture, sends requests through an HttpClient, and asserts on
 * status codes, headers, cookies and bodies. WebHostTests also holds the Send, SessionCookie and
 * Body helpers that the other classes call, so every request blocks on Result and reads the whole
 * body at once. The HTTPS and restart tests build and start their own WebHost on fresh ports and
 * stop it in a finally block. Static settings such as the SameSite policy and the request limits
 * are changed inside try blocks and put back in finally, because every test in the collection sees
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using zentenix.http.Config;
using zentenix.http.Request;

namespace zentenix.http.Tests
{
    /// <summary>
    /// Membership in the "web" collection makes xUnit inject the shared fixture and run these tests
    /// one after another with the other classes in that collection, which the static settings
    /// changed below depend on.
    /// </summary>
    [Collection("web")]
    public class WebHostTests
    {
        private readonly WebHostFixture web;

        public WebHostTests(WebHostFixture web) { this.web = web; }

        /// <summary>
        /// Builds a single request with an optional raw Cookie header and an optional URL-encoded
        /// form, then blocks on SendAsync. With form null the request has no content, so a POST
        /// then carries an empty body, which the CSRF test uses to check a post with no token at
        /// all.
        /// </summary>
        internal static HttpResponseMessage Send(HttpClient client, HttpMethod method, string url, string cookie = null, IEnumerable<KeyValuePair<string, string>> form = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (cookie != null) { request.Headers.Add("Cookie", cookie); }
            // FormUrlEncodedContent percent-encodes each pair, so values holding spaces or "&"
            // arrive as one value, and repeated keys stay separate pairs in their list order.
            if (form != null) { request.Content = new FormUrlEncodedContent(form); }
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// Cuts each Set-Cookie header down to its name=value part before the first semicolon and
        /// returns the first one that starts with sessionid=. The result can go straight back as a
        /// Cookie header. GetValues throws when the response has no Set-Cookie header, and First
        /// throws when none is a session cookie.
        /// </summary>
        internal static string SessionCookie(HttpResponseMessage response)
        {
            return response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]).First(c => c.StartsWith("sessionid="));
        }

        /// <summary>
        /// Blocks until the whole body has been read as text; callers that need raw bytes read the
        /// content themselves.
        /// </summary>
        internal static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void StaticFiles_AreServedWithTheirTypeAndCachePolicy()
        {
            using (var client = web.Client())
            {
                var css = client.GetAsync("css/site.css").Result;
                Assert.Equal(HttpStatusCode.OK, css.StatusCode);
                Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
                // Style sheets must come back private and no-cache but not public, while the image
                // below must be public with a 31-day max-age, so the cache policy is chosen per
                // file type.
                Assert.True(css.Headers.CacheControl.Private && css.Headers.CacheControl.NoCache && !css.Headers.CacheControl.Public);
                Assert.Equal("body { margin: 0; }\n", Body(css));
                // The frame-denial header is expected on static files too, not only on built
                // pages.
                Assert.Equal("DENY", css.Headers.GetValues("X-Frame-Options").Single());

                // The mixed-case path and extension must still resolve and be typed image/png, so
                // neither file lookup nor type detection may depend on letter case.
                var png = client.GetAsync("IMG/Dot.PNG").Result;
                Assert.Equal("image/png", png.Content.Headers.ContentType.MediaType);
                Assert.True(png.Headers.CacheControl.Public && png.Headers.CacheControl.MaxAge == TimeSpan.FromDays(31));
                // Only the first four bytes of the binary body are compared with the expected
                // leading bytes, which is enough to show it wasn't altered as text.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Content.ReadAsByteArrayAsync().Result.Take(4).ToArray());
            }
        }

        [Fact]
        public void DynamicHtml_IsBuiltPerRequest()
        {
            using (var client = web.Client())
            {
                var page = client.GetAsync("page.html").Result;
                Assert.Equal(HttpStatusCode.OK, page.StatusCode);
                Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
                // Built pages must be no-store, unlike static files, because their content (here a
                // per-session token) changes per request.
                Assert.True(page.Headers.CacheControl.NoStore);
                // Anchored at both ends, the pattern allows nothing but the hidden csrf input with
                // a 24 to 30 character value when no component is asked for; ComponentTests.Render
                // relies on this when it cuts the input off.
                Assert.Matches("^<input type=\"hidden\" name=\"csrf\" value=\"[^\"]{24,30}\" />$", Body(page));
            }
        }

        [Fact]
        public void DynamicJson_SerialisesTheResourceAndRefusesWithoutLogin()
        {
            using (var client = web.Client())
            {
                // The query value name=jo must come out as the Name property of the serialised
                // resource.
                var echo = client.GetAsync("echo.json?name=jo").Result;
                Assert.Equal("application/json", echo.Content.Headers.ContentType.MediaType);
                Assert.Contains("\"Name\":\"jo\"", Body(echo));
                Assert.Contains("\"Result\":true", Body(echo));

                // The handler reads the status before Build sets 401, as the service's does, so
                // the refusal shows in the body.
                var secret = client.GetAsync("secret.json").Result;
                Assert.Contains("\"Result\":false", Body(secret));
                // The text "secret" followed by a quote must be absent, so the protected value is
                // not written into the refused body.
                Assert.DoesNotContain("secret\"", Body(secret));
            }
        }

        [Fact]
        public void Https_IsServedFromMonosCertificateFiles_AndPlainHttpMovesToIt()
        {
            // Each host here gets its own ports, apart from the shared fixture's host. The HTTPS
            // port also names the certificate files.
            int httpPort = WebHostFixture.FreePort(), httpsPort = WebHostFixture.FreePort();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            // The HTTPS listener looks for the certificate as <port>.cer and the key as <port>.pvk
            // in this folder. The .pem is only the unencrypted key that openssl writes first.
            string cert = Path.Combine(dir, httpsPort + ".cer"), key = Path.Combine(dir, httpsPort + ".pvk"), pem = Path.Combine(dir, httpsPort + ".pem");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            // Each pass overwrites all three files with a new key and certificate, and the loop
            // repeats until MonoTlsTakesKey accepts the PVK bytes.
            do
            {
                Openssl("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout \"" + pem + "\" -outform DER -out \"" + cert + "\"");
                // Converts the PEM key to PVK form with no password (-pvk-none), which the
                // listener can load without a passphrase.
                Openssl("rsa -in \"" + pem + "\" -outform PVK -pvk-none -out \"" + key + "\"");
            }
            while (!MonoTlsTakesKey(File.ReadAllBytes(key)));

            // Both listeners are enabled on the loopback address; ValidateValues runs before the
            // config is handed to WebHost.
            var config = new WebHostConfig(new List<string> { "127.0.0.1" }) { HTTPPort = httpPort, HTTPSPort = httpsPort, HTTPEnabled = true, HTTPSEnabled = true, HostIPAddress = "127.0.0.1" };
            config.ValidateValues();
            var host = new WebHost(config, typeof(TestRequestHandler));
            host.Start();
            try
            {
                using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (m, c, ch, e) => c.Subject == "CN=127.0.0.1" }))
                {
                    // A plain HTTP request must be answered with a permanent redirect to the same
                    // path on the HTTPS port.
                    var moved = client.GetAsync("http://127.0.0.1:" + httpPort + "/css/site.css").Result;
                    Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
                    Assert.Equal("https://127.0.0.1:" + httpsPort + "/css/site.css", moved.Headers.Location.ToString());

                    var secure = client.GetAsync(moved.Headers.Location).Result;
                    Assert.Equal("body { margin: 0; }\n", Body(secure));
                    // The HTTPS response must carry HSTS with a max-age of 31536000 seconds (365
                    // days of 86400 seconds) and includeSubDomains.
                    Assert.Equal("max-age=31536000; includeSubDomains", secure.Headers.GetValues("Strict-Transport-Security").Single());
                    // Over HTTPS, the single session cookie must end with the Secure attribute.
                    Assert.EndsWith(";Secure;", secure.Headers.GetValues("Set-Cookie").Single());
                }
            }
            finally
            {
                // The host is stopped before the files are deleted, and the files are removed even
                // when an assertion failed.
                host.Stop();
                foreach (string file in new[] { cert, key, pem }) { File.Delete(file); }
            }
        }

        [Fact]
        public void MainPort_IsServedNormally_WithAPortHandlerOnItAndAfterARestart()
        {
            int port = WebHostFixture.FreePort();
            var config = new WebHostConfig(new List<string> { "127.0.0.1" }) { HTTPPort = port, HostIPAddress = "127.0.0.1" };
            config.ValidateValues();
            var host = new WebHost(config, typeof(TestRequestHandler));
            // A handler on the main port is ignored, so plain requests there keep normal handling.
            host.AddPortSpecificHandler(port, typeof(TestRequestHandler));
            // The 10-second timeout makes a host that stops answering after the restart fail the
            // test rather than hang it.
            using (var client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromSeconds(10) })
            {
                host.Start();
                try
                {
                    Assert.Equal(HttpStatusCode.OK, client.GetAsync("css/site.css").Result.StatusCode);
                    // Stopping and starting the same instance must bind the port again and serve
                    // the same file.
                    host.Stop();
                    host.Start();
                    Assert.Equal("body { margin: 0; }\n", Body(client.GetAsync("css/site.css").Result));
                }
                finally
                {
                    host.Stop();
                }
            }
        }

        /// <summary>
        /// Mono's TLS turns down a key whose stored CRT values or private exponent begin with a zero
        /// byte (about one key in sixty); such a key is made again. These are the ends of P, Q, DP, DQ,
        /// InverseQ and D in a 2048-bit PVK file.
        /// </summary>
        private static bool MonoTlsTakesKey(byte[] pvk) => new[] { 428, 556, 684, 812, 940, 1196 }.All(end => pvk[end - 1] != 0);

        /// <summary>
        /// Runs openssl from the PATH. UseShellExecute must be false for stderr to be redirected.
        /// Stderr is read to its end before WaitForExit, so a full pipe cannot block the child, and
        /// a nonzero exit code fails the test.
        /// </summary>
        private static void Openssl(string arguments)
        {
            using (var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void UnknownPaths_Get404_AndRedirectExceptions_Get307()
        {
            using (var client = web.Client())
            {
                // An unknown folder and a missing file in a known static folder must both give
                // 404.
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("nothing/here.html").Result.StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, client.GetAsync("css/missing.css").Result.StatusCode);

                var moved = client.GetAsync("old.html").Result;
                Assert.Equal(HttpStatusCode.TemporaryRedirect, moved.StatusCode);
                // Location is compared as OriginalString because the redirect carries a relative
                // URI.
                Assert.Equal("/page.html", moved.Headers.Location.OriginalString);
            }
        }
    }

    [Collection("web")]
    public class SessionTests
    {
        private readonly WebHostFixture web;

        public SessionTests(WebHostFixture web) { this.web = web; }

        /// <summary>
        /// Returns the value of the first csrf input in the page, or an empty string when no such
        /// input matches.
        /// </summary>
        private static string Csrf(string html)
        {
            return Regex.Match(html, "name=\"csrf\" value=\"([^\"]*)\"").Groups[1].Value;
        }

        [Fact]
        public void SessionCookie_IsIssuedOnceAndKeepsTheSession()
        {
            using (var client = web.Client())
            {
                var first = WebHostTests.Send(client, HttpMethod.Get, "page.html");
                // A first request without a cookie must get exactly one Set-Cookie header.
                string setCookie = first.Headers.GetValues("Set-Cookie").Single();
                // Expected format: an id of 24 to 32 letters, digits or dashes; an RFC 1123 GMT
                // expiry; path=/; HttpOnly; and a trailing semicolon. With the default policy
                // there is no SameSite part.
                Assert.Matches("^sessionid=[0-9a-zA-Z-]{24,32};expires=[A-Z][a-z]{2}, \\d\\d [A-Z][a-z]{2} \\d{4} \\d\\d:\\d\\d:\\d\\d GMT;path=/;HttpOnly;$", setCookie);
                // Takes the text between "expires=" and the next semicolon, parses it with the
                // invariant culture and converts it to UTC so it can be compared with UtcNow.
                DateTime expires = DateTime.Parse(setCookie.Split(new[] { "expires=" }, StringSplitOptions.None)[1].Split(';')[0], System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime();
                // One minute of slack on each side of now plus the timeout absorbs the request
                // time and the whole-second rounding of the cookie date.
                Assert.InRange(expires, DateTime.UtcNow.AddMinutes(WebHost.SessionTimeoutMinutes - 1), DateTime.UtcNow.AddMinutes(WebHost.SessionTimeoutMinutes + 1));
                string cookie = WebHostTests.SessionCookie(first);
                string token = Csrf(WebHostTests.Body(first));

                // Sending the cookie back must reissue the same id and render the same token, so
                // the token is kept with the session.
                var second = WebHostTests.Send(client, HttpMethod.Get, "page.html", cookie);
                Assert.Equal(cookie, WebHostTests.SessionCookie(second));
                Assert.Equal(token, Csrf(WebHostTests.Body(second)));

                // An unknown session id is replaced by a new session.
                var forged = WebHostTests.Send(client, HttpMethod.Get, "page.html", "sessionid=forged");
                Assert.NotEqual("sessionid=forged", WebHostTests.SessionCookie(forged));

                // The SameSite policy a handler sets decides the cookie's attributes.
                RequestHandler.SameSitePolicy = zentenix.system.GlobalValues.CookieSameSitePolicy.Strict;
                try
                {
                    // A Strict or Lax policy appends its SameSite part after HttpOnly; the
                    // remaining attributes keep their order.
                    Assert.EndsWith(" GMT;path=/;HttpOnly;SameSite=Strict;", WebHostTests.Send(client, HttpMethod.Get, "page.html", cookie).Headers.GetValues("Set-Cookie").Single());
                    RequestHandler.SameSitePolicy = zentenix.system.GlobalValues.CookieSameSitePolicy.Lax;
                    Assert.EndsWith(" GMT;path=/;HttpOnly;SameSite=Lax;", WebHostTests.Send(client, HttpMethod.Get, "page.html", cookie).Headers.GetValues("Set-Cookie").Single());
                }
                finally
                {
                    RequestHandler.SameSitePolicy = default(zentenix.system.GlobalValues.CookieSameSitePolicy);
                }
            }
        }

        [Fact]
        public void TimedOutSessions_AreRemovedAndReplaced()
        {
            using (var client = web.Client())
            {
                var first = WebHostTests.Send(client, HttpMethod.Get, "page.html");
                string cookie = WebHostTests.SessionCookie(first);
                // Strips the "sessionid=" prefix to get the id, which is the key in the session
                // manager's store.
                UserSession session = FindSession(cookie.Substring("sessionid=".Length));
                Assert.False(session.IsTimedOut());

                // Through reflection, LastRequest is set so the session looks idle one minute
                // longer than the timeout and the cleanup allowance together, which IsTimedOut
                // must then report.
                typeof(UserSession).GetProperty("LastRequest").SetValue(session, DateTime.UtcNow.AddMinutes(-(WebHost.SessionTimeoutMinutes + WebHost.SessionTimeoutCleanupAllowanceMinutes + 1)));
                Assert.True(session.IsTimedOut());
                // At least one removal rather than exactly one, because sessions left by other
                // tests on the shared host may also have expired.
                Assert.True(SessionManager.RemoveTimedOutSessions() >= 1);

                // The removed id is now unknown, so the same cookie must be answered with a new
                // session id.
                var again = WebHostTests.Send(client, HttpMethod.Get, "page.html", cookie);
                Assert.NotEqual(cookie, WebHostTests.SessionCookie(again));
            }
        }

        /// <summary>
        /// Reads the private static _sessions dictionary by reflection. The indexer throws
        /// KeyNotFoundException if the id is not in it.
        /// </summary>
        private static UserSession FindSession(string id)
        {
            var sessions = (System.Collections.Concurrent.ConcurrentDictionary<string, UserSession>)typeof(SessionManager).GetField("_sessions", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return sessions[id];
        }

        [Fact]
        public void CsrfToken_IsCheckedAndRefusedWhenWrong()
        {
            using (var client = web.Client())
            {
                var page = WebHostTests.Send(client, HttpMethod.Get, "page.html");
                string cookie = WebHostTests.SessionCookie(page);
                string token = Csrf(WebHostTests.Body(page));

                // A post with the matching token is accepted, and the per-session counter goes 1,
                // then 2 on the next post.
                string ok = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "count.json", cookie, new Dictionary<string, string> { { "csrf", token } }));
                Assert.Contains("\"Count\":1", ok);
                Assert.Contains("\"Result\":true", ok);
                Assert.Contains("\"Count\":2", WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "count.json", cookie, new Dictionary<string, string> { { "csrf", token } })));

                // A token with one extra character is refused. A refused request reports Count 0
                // and Result false.
                string wrong = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "count.json", cookie, new Dictionary<string, string> { { "csrf", token + "x" } }));
                Assert.Contains("\"Count\":0", wrong);
                Assert.Contains("\"Result\":false", wrong);
                // A post with no form at all is also refused.
                Assert.Contains("\"Result\":false", WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "count.json", cookie)));

                // The token belongs to its session: another session is refused with it.
                string other = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "count.json", null, new Dictionary<string, string> { { "csrf", token } }));
                Assert.Contains("\"Result\":false", other);

                // A modal without the token shows the refusal and keeps only its Close button.
                string refused = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Get, "modal.html", cookie));
                // The pattern allows a heading and a message of any text, followed by a footer
                // holding only the Close button.
                Assert.Matches("<div class=\"modal-body-inner\" ><h3>[^<]+</h3><p>[^<]+</p></div><div class=\"modal-footer\" ><button class=\"btn btn-outline-secondary\" data-dismiss=\"modal\" type=\"button\" value=\"1\" ><i class=\"la la-close\"></i>[^<]+</button></div>", refused);
                Assert.DoesNotContain("New name for", refused);
            }
        }
    }

    [Collection("web")]
    public class RequestDataTests
    {
        private readonly WebHostFixture web;

        public RequestDataTests(WebHostFixture web) { this.web = web; }

        [Fact]
        public void FormAndQuery_AreParsedThroughTheGetters()
        {
            using (var client = web.Client())
            {
                // Mixes cases the getters must handle: padded text, repeated array keys, a value
                // with "&", one valid and one invalid address under the same key, and an empty
                // value.
                var form = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("name", " Jo Bloggs "),
                    new KeyValuePair<string, string>("tag[]", "a b"),
                    new KeyValuePair<string, string>("tag[]", "c&d"),
                    new KeyValuePair<string, string>("to", "x@example.test"),
                    new KeyValuePair<string, string>("to", "not an address"),
                    new KeyValuePair<string, string>("empty", ""),
                };
                // The query also has name (so GET and POST clash), an encoded "@", ids that are
                // repeated, non-numeric and negative, and an upper-case flag.
                string body = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "echo.json?name=query&email=a%40b.test&id=5&id=x&id=-2&id=5&flag=TRUE", null, form));

                // The POST value wins over the query's and is trimmed of its spaces.
                Assert.Contains("\"Name\":\"Jo Bloggs\"", body);
                Assert.Contains("\"NameFrom\":\"POST\"", body);
                Assert.Contains("\"Email\":\"a@b.test\"", body);
                // Both tag[] values are kept in order, and "c&d" stays whole because it was
                // encoded.
                Assert.Contains("\"Tags\":[\"a b\",\"c&d\"]", body);
                // The value that isn't an address is dropped from the list.
                Assert.Contains("\"Emails\":[\"x@example.test\"]", body);
                // From 5, x, -2 and 5 only a single 5 remains: the non-number and the negative are
                // dropped and the duplicate is merged.
                Assert.Contains("\"Ids\":[5]", body);
                // TRUE is read as true regardless of case.
                Assert.Contains("\"Flag\":true", body);
                // name moved from GET to POST; the empty value is not kept.
                Assert.Contains("\"Posted\":3", body);
                // The query has four keys (name, email, id, flag); with name counted under POST,
                // three remain. POST has name, tag[] and to once empty is dropped.
                Assert.Contains("\"Queried\":3", body);

                // An invalid address reads as null, and a flag of 2 reads as false rather than
                // true.
                string bad = WebHostTests.Body(client.GetAsync("echo.json?email=nobody&flag=2").Result);
                Assert.Contains("\"Email\":null", bad);
                Assert.Contains("\"Flag\":false", bad);
            }
        }

        [Fact]
        public void Limits_DropAnOversizedBodyOrSection()
        {
            using (var client = web.Client())
            {
                // The first argument bounds the body size and the second the number of input
                // variables, matching the default constants passed in the finally block.
                RequestData.SetLimits(1024, 500);
                try
                {
                    // A 2000-character value pushes the body past 1024 bytes, so the whole form is
                    // dropped (Posted 0) while the query is still parsed (Ids [4]).
                    var big = new Dictionary<string, string> { { "name", new string('a', 2000) } };
                    string body = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "echo.json?id=4", null, big));
                    Assert.Contains("\"Posted\":0", body);
                    Assert.Contains("\"Ids\":[4]", body);

                    // 500 query variables reach the limit of 500, so the whole query section is
                    // dropped while the small form is kept. With 499 below, all are kept, so the
                    // limit itself is already too many.
                    string query = string.Join("&", Enumerable.Range(0, 500).Select(i => "k" + i + "=1"));
                    var small = new Dictionary<string, string> { { "name", "ok" } };
                    body = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "echo.json?" + query, null, small));
                    Assert.Contains("\"Queried\":0", body);
                    Assert.Contains("\"Posted\":1", body);

                    query = string.Join("&", Enumerable.Range(0, 499).Select(i => "k" + i + "=1"));
                    Assert.Contains("\"Queried\":499", WebHostTests.Body(client.GetAsync("echo.json?" + query).Result));

                    // Limits outside their ranges are ignored.
                    RequestData.SetLimits(10, 10);
                    Assert.Contains("\"Queried\":499", WebHostTests.Body(client.GetAsync("echo.json?" + query).Result));
                }
                finally
                {
                    // The limits are static and shared with every test, so the defaults are
                    // restored even after a failure.
                    RequestData.SetLimits(RequestData.MAX_STREAM_SIZE_DEFAULT, RequestData.MAX_INPUT_VARS_DEFAULT);
                }
            }
        }
    }

    [Collection("web")]
    public class ComponentTests
    {
        private readonly WebHostFixture web;

        public ComponentTests(WebHostFixture web) { this.web = web; }

        /// <summary>
        /// Asks the test page to render one component after its hidden csrf input. Cutting after
        /// the first "/&gt;" (the end of that input) leaves only the component's markup.
        /// </summary>
        private string Render(string component)
        {
            using (var client = web.Client())
            {
                string html = WebHostTests.Body(client.GetAsync("page.html?c=" + component).Result);
                return html.Substring(html.IndexOf("/>") + 2);
            }
        }

        [Fact]
        public void Tabs()
        {
            // The first tab is pane-based and active, with toggle and aria attributes. The second
            // is a plain link tab with an href and no toggle.
            Assert.Equal("<ul id=\"tabcon\" class=\"nav nav-tabs\" role=\"navigation\" >"
                + "<li class=\"nav-item\" ><a id=\"pane-users-tab\" class=\"nav-link active\" data-toggle=\"tab\" role=\"tab\" aria-controls=\"pane-users\" aria-selected=\"true\" href=\"#pane-users\" ><i class=\"la la-users\"></i>Users</a></li>"
                + "<li class=\"nav-item\" ><a id=\"tab-history\" class=\"nav-link\" href=\"config.html?section=history\" ><i class=\"la la-history\"></i>History</a></li></ul>",
                Render("tabs"));
        }

        [Fact]
        public void Modal()
        {
            using (var client = web.Client())
            {
                var page = WebHostTests.Send(client, HttpMethod.Get, "page.html");
                string cookie = WebHostTests.SessionCookie(page);
                // The first value attribute on the page belongs to the csrf input, so this reads
                // the session's token.
                string token = Regex.Match(WebHostTests.Body(page), "value=\"([^\"]*)\"").Groups[1].Value;
                // A post with the valid token gets the full modal rather than the refusal shown in
                // SessionTests.
                string html = WebHostTests.Body(WebHostTests.Send(client, HttpMethod.Post, "modal.html", cookie, new Dictionary<string, string> { { "csrf", token } }));

                Assert.StartsWith("<div id=\"test-modal\" class=\"modal\" tabindex=\"-1\" role=\"dialog\" ><div class=\"modal-dialog\" role=\"document\" ><div class=\"modal-content\" >"
                    + "<div class=\"modal-header\" ><h5 class=\"modal-title\" >Rename</h5>", html);
                // The form repeats the session token as its own hidden input, so submitting the
                // modal passes the CSRF check.
                Assert.Contains("<form class=\"modal-body form\" method=\"post\" ><input name=\"csrf\" class=\"form-control\" type=\"hidden\" value=\"" + token + "\"  />", html);
                Assert.Contains("<div class=\"modal-body-inner\" ><p >New name for PC-01:</p></div>", html);
                // The footer sits inside the form, in slot order: the submit button, then Close.
                Assert.Matches("<div class=\"modal-footer\" ><button class=\"btn btn-primary\" type=\"submit\" value=\"1\" >Rename</button>"
                    + "<button class=\"btn btn-outline-secondary\" data-dismiss=\"modal\" type=\"button\" value=\"1\" ><i class=\"la la-close\"></i>[^<]+</button></div></form></div></div></div>$", html);
            }
        }

        [Fact]
        public void Table()
        {
            string html = Render("table");
            // The row's id goes into the checkbox cell, and the state cell holds an icon with a
            // title plus screen-reader text.
            Assert.Equal("<table class=\"table-sm table\" ><thead><tr ><th >Name</th><th >State</th></tr></thead><tbody><tr class=\"computer\" >"
                + "<td class=\"cell-checkbox w-48\" ><input type=\"checkbox\" name=\"computer\" value=\"7\" class=\"\"></td><td >PC-01</td>"
                + "<td class=\"cell-icon titled\" ><i class=\"la la-times text-danger\" title=\"Expired\"></i><span class=\"sr-only\">Expired</span></td></tr></tbody></table>", html);
        }

        [Fact]
        public void EmptyRows_AreClosedOneByOne()
        {
            // Each empty row is closed before the next opens, and every filler cell holds a
            // non-breaking space.
            Assert.Equal("<table class=\"table\" ><tbody><tr class=\"row-empty\" ><td >&nbsp;</td><td >&nbsp;</td></tr>"
                + "<tr class=\"row-empty\" ><td >&nbsp;</td><td >&nbsp;</td></tr></tbody></table>", Render("emptyrows"));
        }

        [Fact]
        public void Forms()
        {
            string html = Render("form");
            Assert.StartsWith("<form id=\"frm-user\" class=\"form\" method=\"post\" >", html);
            Assert.Contains("<label for=\"username\"", html);
            Assert.Contains("<input id=\"username\" name=\"username\" class=\"form-control\" type=\"text\" value=\"jo\"  /></div>", html);
            Assert.Contains("<input name=\"mode\" type=\"radio\" value=\"2\"  />", html);
            Assert.Contains("<option value=\"en\" selected", html);
            Assert.Contains("<button class=\"btn-save btn btn-primary\" type=\"submit\" value=\"1\" ><i class=\"la la-save\"></i>Save</button>", html);
            Assert.EndsWith("</form>", html);
        }

        [Fact]
        public void Pagination()
        {
            string html = Render("pagination");
            // With a limit of 50 the pages start at 0, 50 and 100. The first link leaves out the
            // start parameter, and the current page (start 50) is active with screen-reader text.
            Assert.Equal("<nav aria-label=\"Computer Pagination\" data-limit=\"50\" ><ul class=\"pagination justify-content-center\" >"
                + "<li class=\"page-item\" ><a class=\"page-link\" data-start=\"0\" href=\"list.html\" >1</a></li>"
                + "<li class=\"page-item active\" ><a class=\"page-link\" data-start=\"50\" href=\"list.html?start=50\" >2 <span class=\"sr-only\">(current)</span></a></li>"
                + "<li class=\"page-item\" ><a class=\"page-link\" data-start=\"100\" href=\"list.html?start=100\" >3</a></li></ul></nav>", html);
        }

        [Fact]
        public void TreeView()
        {
            string html = Render("tree");
            Assert.StartsWith("<div id=\"tree-containers\" class=\"treeview checkable focus-select dynamic-expand\" >", html);
            // The root is open and the child is marked active and focused. Each node carries a
            // checkbox named c with its id.
            Assert.EndsWith("<ul ><li class=\"open\" ><span class=\"opener\" ></span><input name=\"c\" type=\"checkbox\" value=\"1\"  /><a data-id=\"1\" data-cto=\"(click again to open)\" href=\"#\" >Domain</a>"
                + "<ul ><li ><span class=\"opener\" ></span><input name=\"c\" type=\"checkbox\" value=\"2\"  /><a class=\"active focus\" data-id=\"2\" data-cto=\"(click again to open)\" href=\"#\" >Computers</a></li></ul></li></ul></div>", html);
        }

        [Fact]
        public void SortedDropDown_MarksTheItemAddedAsActive()
        {
            var sb = new StringBuilder();
            // The assertions run after the using block, once the dropdown has been disposed.
            using (var dropDown = new zentenix.http.Components.Bootstrap.Dropdowns.AnchorDropDown(sb, "Index") { Sorted = true })
            {
                dropDown.AddMenuItem("Users", "#users", zentenix.http.Components.Icons.LineAwesomeIcon.none);
                // Email is added after Users with the last argument true; only Email's anchor may
                // carry the active class, whatever place sorting gives it.
                dropDown.AddMenuItem("Email", "#email", zentenix.http.Components.Icons.LineAwesomeIcon.none, true);
            }
            Assert.Contains("ddi-anchor active\" href=\"#email\"", sb.ToString());
            Assert.Contains("ddi-anchor\" href=\"#users\"", sb.ToString());
        }
    }
}
