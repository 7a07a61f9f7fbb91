using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using OtpNet;
using Xunit;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Utilities;
using zentenix.system.Localization;
using ADContainer = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer;
using DomainComputer = zentenix.activedirectory.Computers.DomainComputer;
using User = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User;
using WebHostSettings = zentenix.lapsui.configuration.WebHost;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// The service starts, signs users in and out, and serves its pages.
    /// </summary>
    [Collection("service")]
    public class SignInAndPagesTests
    {
        private readonly ServiceFixture service;

        public SignInAndPagesTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static string Title(string key) => "<title>" + Language.GetSystemString(key) + " - ";

        /// <summary>
        /// The README's start: mono-service runs the service on a new data folder (mounted over the
        /// data folder, in a network of its own so port 80 is free); it creates the database,
        /// answers on port 80 of this machine's name (host.config) and logs that start-up completed;
        /// it stops on the signal its lock file names.
        /// </summary>
        [Fact]
        public void ServiceStartsAndLogsStartupCompleted()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            string bin = Path.Combine(root, "zentenix.lapsui.service", "bin", "Debug", "net48");
            string data = Path.Combine(service.Folder, "start");
            Directory.CreateDirectory(data);
            Directory.CreateDirectory("/usr/share/Fabrikam Works");

            string script =
                "ip link set lo up && mount --bind \"$DATA\" \"/usr/share/Fabrikam Works\" && cd \"$ROOT\" && " +
                "PATH=\"$ROOT/stubs/bin:$PATH\" MONO_IOMAP=all LD_LIBRARY_PATH=\"$ROOT/stubs/httpapi:$ROOT/stubs/ncrypt\" " +
                "mono-service --no-daemon -l:\"$DATA/svc.lock\" -n:OVERLAPSProTrial -d:\"$BIN\" \"$BIN/zentenix.lapsui.service.exe\" & " +
                "for i in $(seq 120); do code=$(curl -s -o /dev/null -w %{http_code} http://$(hostname)/); [ \"$code\" = 200 ] && break; sleep 0.5; done; " +
                "echo \"http $code\"; kill -TERM $(cat \"$DATA/svc.lock\"); wait";
            var psi = new ProcessStartInfo("unshare", "-m -n bash -c '" + script + "'") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["DATA"] = data;
            psi.EnvironmentVariables["ROOT"] = root;
            psi.EnvironmentVariables["BIN"] = bin;
            string output;
            using (Process p = Process.Start(psi))
            {
                output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
            }

            Assert.Contains("http 200", output);
            Assert.True(File.Exists(Path.Combine(data, "OVERLAPS", "overlaps.sqlite")));
            string log = File.ReadAllText(Path.Combine(data, "OVERLAPS", "overlaps.log"));
            Assert.Contains("Service Startup Completed.", log);
            Assert.Contains("Stopped service.", log);
        }

        /// <summary>The sign-in page: the form, a csrf token, and the public stylesheet and script it loads.</summary>
        [Fact]
        public void SignInPage()
        {
            using (ServiceClient client = service.Client())
            {
                Assert.Equal(HttpStatusCode.OK, client.Get("").StatusCode);
                Assert.Contains(Title("pages_Login_Title"), client.LastBody);
                Assert.Contains("id=\"login-form\"", client.LastBody);
                Assert.False(string.IsNullOrEmpty(client.Csrf));
                Assert.Equal(HttpStatusCode.OK, client.Get("css/overlaps.css").StatusCode);
                Assert.Equal(HttpStatusCode.OK, client.Get("js/app.js").StatusCode);
            }
        }

        /// <summary>Forms sign-in of a test-domain administrator, bound against the directory; then the home page.</summary>
        [Fact]
        public void SignInWithDomainUser()
        {
            using (ServiceClient client = service.Client())
            {
                Assert.Equal(HttpStatusCode.OK, client.SignIn(ServiceFixture.AdminUser, ServiceFixture.AdminPassword).StatusCode);
                Assert.Contains("\"Result\":true", client.LastBody);
                client.Get("index.html");
                Assert.Contains(Title("pages_Home_Title"), client.LastBody);
            }
        }

        /// <summary>A wrong password is refused with 401 and the session stays signed out (pages give the sign-in form).</summary>
        [Fact]
        public void WrongPasswordRefused()
        {
            using (ServiceClient client = service.Client())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, client.SignIn(ServiceFixture.AdminUser, "Wrong#Pass2024").StatusCode);
                Assert.Contains("\"Result\":false", client.LastBody);
                client.Get("index.html");
                Assert.Contains("id=\"login-form\"", client.LastBody);
            }
        }

        /// <summary>
        /// With a login rate limit of 3 requests, a client that is not signed in is refused from its
        /// fourth request on, even with the right password.
        /// </summary>
        [Fact]
        public void RateLimitAfterRepeatedFailures()
        {
            WebHostSettings.LoginRateLimitMaxRequests = 3;
            try
            {
                using (ServiceClient client = service.Client())
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, client.SignIn(ServiceFixture.AdminUser, "Wrong#Pass2024").StatusCode);
                    Assert.DoesNotContain(Language.GetSystemString("login_Failed_RateLimit"), client.LastBody);
                    Assert.Equal(HttpStatusCode.Unauthorized, client.SignIn(ServiceFixture.AdminUser, "Wrong#Pass2024").StatusCode);
                    Assert.Contains(Language.GetSystemString("login_Failed_RateLimit"), client.LastBody);
                    Assert.Equal(HttpStatusCode.Unauthorized, client.SignIn(ServiceFixture.AdminUser, ServiceFixture.AdminPassword).StatusCode);
                    Assert.Contains(Language.GetSystemString("login_Failed_RateLimit"), client.LastBody);
                }
            }
            finally
            {
                WebHostSettings.LoginRateLimitMaxRequests = 0;
            }
        }

        /// <summary>
        /// A user with a two-factor key gets the code prompt after the password; a wrong code is
        /// refused, the code Otp.NET computes from the key lets them in.
        /// </summary>
        [Fact]
        public void TwoFactorSignIn()
        {
            bool added = User.FindUser(ServiceFixture.Domain, "plainuser", false) == null;
            if (added) Assert.True(new UserManagement().AddUser(ServiceFixture.Domain + "\\plainuser"));
            User user = User.FindUser(ServiceFixture.Domain, "plainuser", false);
            user.TwoFactorKey = KeyGeneration.GenerateRandomKey(20);
            Assert.True(user.SetTwoFactorKey());
            try
            {
                using (ServiceClient client = service.Client())
                {
                    Assert.Equal(HttpStatusCode.OK, client.SignIn("plainuser", "Plain#User2024").StatusCode);
                    client.Get("index.html");
                    Assert.Contains("id=\"tfa-form\"", client.LastBody);

                    client.Post("process-tfa.json", ("code", "000000"));
                    Assert.Contains("\"Result\":false", client.LastBody);

                    client.Post("process-tfa.json", ("code", new Totp(user.TwoFactorKey).ComputeTotp()));
                    Assert.Contains("\"Result\":true", client.LastBody);
                    client.Get("index.html");
                    Assert.Contains(Title("pages_Home_Title"), client.LastBody);
                }
            }
            finally
            {
                user.TwoFactorKey = null;
                user.SetTwoFactorKey();
                if (added) new UserManagement().RemoveUser(ServiceFixture.Domain + "\\plainuser");
            }
        }

        /// <summary>Sign-out (the menu's ?logout=true) ends the session: the next page is the sign-in form.</summary>
        [Fact]
        public void SignOut()
        {
            using (ServiceClient client = service.Admin())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, client.Get("index.html?logout=true").StatusCode);
                client.Get("history.html");
                Assert.Contains("id=\"login-form\"", client.LastBody);
            }
        }

        /// <summary>
        /// The error pages: 401 for a script request without a session, 404 for an unknown page,
        /// 500 when sign-in fails with an error (a user name with an empty user part).
        /// </summary>
        [Fact]
        public void ErrorPages()
        {
            using (ServiceClient client = service.Client())
            {
                client.Get("");
                Assert.Equal(HttpStatusCode.Unauthorized, client.Post("history.html").StatusCode);
                Assert.Contains("<title>401 | Unauthorized", client.LastBody);
                Assert.Equal(HttpStatusCode.NotFound, client.Get("nosuchfolder/page.html").StatusCode);
                Assert.Contains("<title>404 | File Not Found", client.LastBody);
                Assert.Equal(HttpStatusCode.InternalServerError, client.Post("process-login.json", ("siusername", "\\"), ("sipassword", "x")).StatusCode);
                Assert.Contains("<title>500 | Internal Server Error", client.LastBody);
            }
            using (ServiceClient admin = service.Admin())
            {
                Assert.Equal(HttpStatusCode.NotFound, admin.Get("nosuchpage.html").StatusCode);
                Assert.Contains("<title>404 | File Not Found", admin.LastBody);
            }
        }

        /// <summary>Every page of the navigation opens for a signed-in administrator.</summary>
        [Theory]
        [InlineData("index.html", "pages_Home_Title")]
        [InlineData("authorisation.html", "pages_Authorisation_Title")]
        [InlineData("history.html", "pages_History_Title")]
        [InlineData("reports.html", "pages_Reports_Title")]
        [InlineData("management.html", "pages_Management_Title")]
        [InlineData("config.html", "pages_Config_Title")]
        [InlineData("profile.html", "pages_Profile_Title")]
        [InlineData("selfservice.html", "pages_SelfService_Title")]
        public void NavigationPageOpens(string page, string titleKey)
        {
            using (ServiceClient admin = service.Admin())
            {
                Assert.Equal(HttpStatusCode.OK, admin.Get(page).StatusCode);
                Assert.Contains(Title(titleKey), admin.LastBody);
                Assert.Contains("id=\"homenav\"", admin.LastBody);
            }
        }

        /// <summary>
        /// The password history of a computer (the link of its password window) opens for an
        /// administrator who may read passwords in its container, and is refused (401) without.
        /// </summary>
        [Fact]
        public void PasswordHistoryOpens()
        {
            string computerName, computerGuid, containerDn;
            Assert.True(DomainComputer.GetComputerDetailsByDistinguishedName("CN=WS-FIN01,OU=Finance,OU=Workstations,DC=test,DC=lan",
                out computerName, out computerGuid, out containerDn, zentenix.lapsui.configuration.ActiveDirectory.DomainComputerQueryConfig()));
            string containerGuid = ADContainer.GetContainerGUIDFromDistinguishedName(containerDn);
            long adminId = User.FindUser(ServiceFixture.Domain, ServiceFixture.AdminUser, false).UserID;
            string url = "passwordhistory.html?c=" + containerGuid + "&d=" + computerGuid;

            using (ServiceClient admin = service.Admin())
            {
                Assert.Equal(HttpStatusCode.Unauthorized, admin.Get(url).StatusCode);

                Assert.True(UserContainer.LinkByGUID(adminId, containerGuid, ContainerPermission.ReadComputerInfo | ContainerPermission.ReadPasswords));
                try
                {
                    Assert.Equal(HttpStatusCode.OK, admin.Get(url).StatusCode);
                    Assert.Contains(Title("pages_PasswordHistory_Title"), admin.LastBody);
                }
                finally
                {
                    UserContainer.UnlinkByGuid(adminId, containerGuid);
                }
            }
        }
    }
}
