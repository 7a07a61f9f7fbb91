using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using zentenix.http.Config;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.service.Utilities;
using zentenix.resourcemanager;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// The service's web stack in this process: a new database in a temp folder, made and
    /// initialised as ServiceHandler.OnStart does, the directory account of the test domain
    /// (stubs/ad), test.lan\adminuser added as administrator (as olconfig user /add /admin does), the
    /// directory structure stored as the structure worker stores it, and
    /// the http WebHost with zentenix.lapsui.service's WebRequestHandler on a free port of 127.0.0.1.
    /// Tests that use it join the collection "service" (they run one after another).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string Domain = "test.lan";
        public const string AdminUser = "adminuser";
        public const string AdminPassword = "Admin#User2024";

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "lapsuiservice-" + Guid.NewGuid().ToString("N"));
        public string BaseUrl { get; }

        private readonly zentenix.http.WebHost host;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            DatabaseSettings.SetDatabaseFilename(Path.Combine(Folder, "overlaps.sqlite"));
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));

            // ServiceUtil.Initialise without its database path (the configuration folder).
            Initialise.SetDefaults();
            Initialise.RunInitialisation();
            Language.SetSystemLanguageCode(Customisation.Language);

            ActiveDirectory.SetLDAPCredentials("Administrator@" + Domain, "Test#Admin2024");
            // The service's run-as account, which binds where no credentials are given (README's start).
            Environment.SetEnvironmentVariable("LDAP_USER", "Administrator@" + Domain);
            Environment.SetEnvironmentVariable("LDAP_PASSWORD", "Test#Admin2024");

            ServiceUtil.InitializeWebHostLimits();
            ActiveDirectory.PopulateNullDomains();
            ResourceManager.Initialize("zentenix.lapsui.resources");

            Assert.True(new UserManagement().AddUser(Domain + "\\" + AdminUser, true, true));

            // The directory structure, read and stored as the structure worker (ActiveDirectoryStructureUpdate) does.
            var structure = zentenix.activedirectory.Containers.DomainContainer.GetActiveDirectoryStructure(ActiveDirectory.DomainComputerQueryConfig(true), CancellationToken.None);
            Assert.True(zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainerUpdateNT.UpdateStructure(structure, CancellationToken.None));

            int port = FreePort();
            Type handler = typeof(ServiceHandler).Assembly.GetType("zentenix.lapsui.service.WebRequestHandler.WebRequestHandler", true);
            host = new zentenix.http.WebHost(new WebHostConfig(new List<string> { "127.0.0.1" })
            {
                SemaphoreTimeout = WebHost.SemaphoreTimeout,
                ThreadLimit = WebHost.ThreadLimit,
                HTTPEnabled = true,
                HTTPPort = port,
                HTTPSEnabled = false,
                HostIPAddress = "127.0.0.1",
                SessionCookieName = UserSettings.SessionCookieName
            }, handler);
            zentenix.http.WebHost.SessionTimeoutMinutes = (uint)WebHost.SessionTimeoutMins;
            zentenix.http.RequestHandler.SameSitePolicy = WebHost.SameSitePolicy;
            host.Start();

            BaseUrl = "http://127.0.0.1:" + port + "/";
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>A browser of its own: its own cookie (session) and csrf token.</summary>
        public ServiceClient Client() => new ServiceClient(BaseUrl);

        /// <summary>A client signed in as the administrator.</summary>
        public ServiceClient Admin()
        {
            ServiceClient client = Client();
            HttpResponseMessage res = client.SignIn(AdminUser, AdminPassword);
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            return client;
        }

        public void Dispose()
        {
            host.Stop();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    /// <summary>
    /// Talks to the service as app.js does: keeps the session cookie, reads the csrf token from each
    /// page it gets, and posts forms with it and X-Requested-With: XMLHttpRequest.
    /// </summary>
    public class ServiceClient : IDisposable
    {
        private readonly HttpClient http;

        public string Csrf { get; private set; }
        public string LastBody { get; private set; }

        public ServiceClient(string baseUrl)
        {
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(baseUrl) };
        }

        /// <summary>Gets a page (or file); the body is in LastBody.</summary>
        public HttpResponseMessage Get(string path)
        {
            HttpResponseMessage res = http.GetAsync(path).Result;
            Read(res);
            return res;
        }

        /// <summary>Posts form fields with the csrf token, as the script does.</summary>
        public HttpResponseMessage Post(string path, params (string name, string value)[] fields)
        {
            var pairs = fields.Select(f => new KeyValuePair<string, string>(f.name, f.value)).ToList();
            if (Csrf != null) pairs.Add(new KeyValuePair<string, string>("csrf", Csrf));
            var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(pairs) };
            req.Headers.Add("X-Requested-With", "XMLHttpRequest");
            HttpResponseMessage res = http.SendAsync(req).Result;
            Read(res);
            return res;
        }

        /// <summary>Opens the sign-in page, then posts the form fields to process-login.json.</summary>
        public HttpResponseMessage SignIn(string username, string password, string domain = ServiceFixture.Domain)
        {
            Get("");
            return Post("process-login.json", ("siusername", username), ("sipassword", password), ("sidomain", domain));
        }

        private void Read(HttpResponseMessage res)
        {
            LastBody = res.Content.ReadAsStringAsync().Result;
            // The token is the raw text of a script element: it may hold '<', '&' and the like.
            Match m = Regex.Match(LastBody, "id=\"csrf-token\">(.*?)</script>");
            if (m.Success && m.Groups[1].Value.Trim().Length > 0) Csrf = m.Groups[1].Value.Trim();
        }

        public void Dispose() => http.Dispose();
    }
}
