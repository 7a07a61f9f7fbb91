/*
 * Exercises the directory library against the seeded test domain: domain and container discovery,
 * computer search and paging, LAPS and BitLocker reads, expiry writes, sign-in checks and group
 * membership. Config builds a query configuration that binds with the service's directory account.
 * FindComputer looks a computer up by exact name through the search API, and most tests start from
 * that result's GUID and container. ExpirePassword and BitlockerKey change the directory and put
 * it back in finally blocks. The process-account test sets and then clears the LDAP_USER and
 * LDAP_PASSWORD variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.activedirectory.Containers;
using zentenix.activedirectory.Groups;
using zentenix.activedirectory.Users;

namespace zentenix.activedirectory.Tests
{
    /// <summary>
    /// The jobs of the directory library against the seeded test domain (stubs/ad/testdomain.sh:
    /// test.lan on 127.0.0.1, libncrypt.so from stubs/ncrypt on LD_LIBRARY_PATH). One class, so
    /// the tests run one after another and share zentenix.activedirectory's static domain cache.
    /// </summary>
    public class ActiveDirectoryTests
    {
        /// <summary>
        /// Returns a new object on each call, so a test can clear Username and Password on its own
        /// copy without affecting others.
        /// </summary>
        private static DomainQueryConfig Config(DomainFlags flags)
        {
            // The service's own directory account (Domain Admins) reads the confidential LAPS values.
            return new DomainQueryConfig
            {
                DomainOrder = DomainContainer.MultipleDomainPreferenceOrder.Default,
                Flags = flags,
                Username = "adminuser@test.lan",
                Password = "Admin#User2024",
            };
        }

        private static DomainComputer FindComputer(string name)
        {
            // The search term may match several computers. Single keeps the one whose name equals
            // it exactly and throws when there are none or more than one.
            ComputerSearchResults results = DomainComputer.SearchForComputers(new ComputerSearchConfig { SearchTerm = name }, Config(DomainFlags.ComputerDefault));
            return results.Computers.Single(c => c.Name == name);
        }

        [Fact]
        public void Domains_ListTheTestDomainAsForestRoot()
        {
            // DomainFlags.None is enough here, since only the domain list is read.
            IReadOnlyList<DomainInfo> domains = DomainInfo.GetDomains(Config(DomainFlags.None));

            // Assert.Single also returns that one domain for the checks below.
            DomainInfo domain = Assert.Single(domains);
            Assert.Equal("test.lan", domain.Name, true);
            Assert.Equal("test.lan", domain.ForestName, true);
            Assert.Equal("DC=test,DC=lan", domain.DistinguishedName, true);
            Assert.True(domain.IsRoot);
            Assert.True(Guid.TryParse(domain.GUID, out _));
        }

        [Fact]
        public void ContainerTree_HoldsTheNestedOUs()
        {
            DomainContainer root = DomainContainer.GetActiveDirectoryStructure(Config(DomainFlags.None), CancellationToken.None);

            Assert.NotNull(root);
            // Only direct children are looked at: the Finance OU must be a child of Workstations,
            // and Servers a child of the root.
            DomainContainer workstations = root.Children.OfType<DomainContainer>().Single(c => c.Name == "Workstations");
            Assert.Contains(workstations.Children.OfType<DomainContainer>(), c => c.DistinguishedName == "OU=Finance,OU=Workstations,DC=test,DC=lan");
            Assert.Contains(root.Children.OfType<DomainContainer>(), c => c.Name == "Servers");
        }

        [Fact]
        public void ContainerPath_IsMadeForADomainOfOneLabel()
        {
            // A domain component with a single label becomes the first path segment, and the OU
            // name follows it.
            Assert.Equal("lan/Sales", DomainContainer.DistinguishedNameToPath("OU=Sales,DC=lan"));
        }

        [Fact]
        public void ParentDN_KeepsAHexEscapedCommaEscaped()
        {
            // The hex escape \2C in the child's name comes back in the parent as the escaped comma
            // "\,", not as a bare comma that would split the name.
            Assert.Equal(@"OU=Sales\, East,DC=test,DC=lan", DomainHelper.GetParentDistinguishedName(@"CN=WS-01,OU=Sales\2C East,DC=test,DC=lan"));
        }

        [Fact]
        public void ComputerSearch_SortsByNameAndPages()
        {
            // With three matches sorted by name, Start 1 and Limit 1 return only the second, while
            // TotalComputerCount still counts all three.
            var search = new ComputerSearchConfig { SearchTerm = "WS-FIN", Sort = ComputerSearchSortColumn.Name, Start = 1, Limit = 1 };

            ComputerSearchResults results = DomainComputer.SearchForComputers(search, Config(DomainFlags.ComputerDefault));

            Assert.Equal(3, results.TotalComputerCount);
            Assert.Equal("WS-FIN02", Assert.Single(results.Computers).Name);
        }

        /// <summary>
        /// One row for each kind of stored password: legacy, Windows LAPS plain and encrypted, and
        /// an expired legacy one. The last row is a computer without a password, which must still
        /// be found, with a null password, LegacyLAPS as source and an expiry in year 1.
        /// </summary>
        [Theory]
        [InlineData("WS-LEGACY01", "Legacy#Pw01", PasswordSource.LegacyLAPS, 2099)]
        [InlineData("WS-FIN01", "WinLaps#Pw01", PasswordSource.WindowsLAPS, 2099)]
        [InlineData("WS-FIN03", "Encrypted#Pw01", PasswordSource.WindowsLAPSEncrypted, 2099)]
        [InlineData("WS-FIN02", "Legacy#Pw02", PasswordSource.LegacyLAPS, 2020)]
        [InlineData("SRV-NOLAPS01", null, PasswordSource.LegacyLAPS, 1)]
        public void LAPSPassword_IsReadWithItsSourceAndExpiry(string name, string password, PasswordSource source, int expiryYear)
        {
            DomainComputer computer = FindComputer(name);

            // found is true even for the computer without a password. Hostname, password, source
            // and expiry all come back through out parameters.
            bool found = DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(computer.GUID, computer.Container.DistinguishedName, out string hostname, out string accountName, out string lapsPassword, out DateTime expiry, out PasswordSource readSource, Config(DomainFlags.ComputerDefault));

            Assert.True(found);
            Assert.Equal(name, hostname, true);
            Assert.Equal(password, lapsPassword);
            Assert.Equal(source, readSource);
            // Expiry is compared as a UTC year.
            Assert.Equal(expiryYear, expiry.ToUniversalTime().Year);
        }

        [Fact]
        public void ExpirePassword_WritesTheExpiryToTheDirectory()
        {
            // SRV-APP01's Windows LAPS expiry is already past (2020-01-01); it is put back afterwards.
            DomainComputer computer = FindComputer("SRV-APP01");
            DomainQueryConfig config = Config(DomainFlags.ComputerDefault);
            // Thirty minutes ahead, so the new expiry lies in the future.
            DateTime expireAt = DateTime.UtcNow.AddMinutes(30);

            try
            {
                Assert.True(DomainComputer.ExpireComputerPassword(computer.DistinguishedName, expireAt, config));

                DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(computer.GUID, computer.Container.DistinguishedName, out _, out _, out _, out DateTime expiry, config);
                // The expiry read back may differ from the written time by up to one second either
                // way.
                Assert.InRange(expiry.ToUniversalTime(), expireAt.AddSeconds(-1), expireAt.AddSeconds(1));
            }
            finally
            {
                // Puts back the seeded expiry even when the assertions fail.
                DomainComputer.ExpireComputerPassword(computer.DistinguishedName, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc), config);
            }
        }

        [Fact]
        public void AuthenticateUser_AcceptsTheRightPasswordOnly()
        {
            DomainQueryConfig config = Config(DomainFlags.UserDefault);

            // Only the right password for an existing user passes; a wrong password and an unknown
            // user both return false.
            Assert.True(DomainUser.AuthenticateUser("test.lan", "plainuser", "Plain#User2024", config));
            Assert.False(DomainUser.AuthenticateUser("test.lan", "plainuser", "Wrong#Pw2024", config));
            Assert.False(DomainUser.AuthenticateUser("test.lan", "nosuchuser", "Plain#User2024", config));
        }

        [Fact]
        public void ReadWithoutCredentials_RunsAsTheProcessAccountAfterAUserSignedIn()
        {
            // The process account (LDAP_USER) reads the confidential LAPS values; plainuser cannot.
            Environment.SetEnvironmentVariable("LDAP_USER", "Administrator@test.lan");
            Environment.SetEnvironmentVariable("LDAP_PASSWORD", "Test#Admin2024");
            try
            {
                DomainComputer computer = FindComputer("WS-FIN01");
                Assert.True(DomainUser.AuthenticateUser("test.lan", "plainuser", "Plain#User2024", Config(DomainFlags.UserDefault)));
                DomainQueryConfig processAccount = Config(DomainFlags.ComputerDefault);
                // Clearing the credentials on this copy leaves only the process variables to bind
                // with. The sign-in just before must not change which account the read uses.
                processAccount.Username = null;
                processAccount.Password = null;

                DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(computer.GUID, computer.Container.DistinguishedName, out _, out _, out string lapsPassword, out DateTime _, out PasswordSource _, processAccount);

                Assert.Equal("WinLaps#Pw01", lapsPassword);
            }
            finally
            {
                // The variables are cleared rather than restored, so later code sees no process
                // account.
                Environment.SetEnvironmentVariable("LDAP_USER", null);
                Environment.SetEnvironmentVariable("LDAP_PASSWORD", null);
            }
        }

        [Fact]
        public void UserGroups_IncludeNestedMembership()
        {
            DomainQueryConfig config = Config(DomainFlags.UserDefault);
            DomainGroup readers = DomainGroup.FindGroup("test.lan", "LAPS-Readers", Config(DomainFlags.GroupDefault));
            DomainGroup helpdesk = DomainGroup.FindGroup("test.lan", "Finance-Helpdesk", Config(DomainFlags.GroupDefault));
            // Builds the group identities that CheckUserGroupsByGUID matches against, from each
            // group's domain, GUID and DN.
            var groupInfo = new[] { readers, helpdesk }.Select(g => new DomainUser.DomainGroupInfo { Domain = g.Domain, GUID = g.GUID, DistinguishedName = g.DistinguishedName }).ToList();

            DomainUser nested = DomainUser.FindUser("test.lan", "nesteduser", config);
            IReadOnlyList<DomainGroup> groups = DomainUser.CheckUserGroupsByGUID(nested.DistinguishedName, config, groupInfo);
            DomainUser plain = DomainUser.FindUser("test.lan", "plainuser", config);

            // Names are sorted before comparing, so the order the groups come back in does not
            // matter.
            Assert.Equal(new[] { "Finance-Helpdesk", "LAPS-Readers" }, groups.Select(g => g.Name).OrderBy(n => n));
            // A user in neither group gets an empty list.
            Assert.Empty(DomainUser.CheckUserGroupsByGUID(plain.DistinguishedName, config, groupInfo));
        }

        [Fact]
        public void GroupMembers_IncludeNestedUsers()
        {
            // nesteduser must be the only member returned, which covers membership through a
            // nested group.
            IReadOnlyList<DomainUser> members = DomainGroup.GetMembersByDistinguishedName("CN=LAPS-Readers,CN=Users,DC=test,DC=lan", Config(DomainFlags.GroupDefault));

            Assert.Equal("nesteduser", Assert.Single(members).Name);
        }

        [Fact]
        public void BitlockerKeys_AreReadForTheComputer()
        {
            DomainComputer computer = FindComputer("WS-FIN01");

            BitlockerRecoveryInformation keys = DomainComputer.GetComputerBitlockerRecoveryInformationByPath(computer.GUID, computer.Container.DistinguishedName, 10, Config(DomainFlags.ComputerDefault));

            BitlockerRecoveryInformationData key = Assert.Single(keys);
            Assert.Equal("111111-222222-333333-444444-555555-666666-010010-121121", key.RecoveryPassword);
            // Braces and case are stripped so that the GUID compares regardless of its format.
            Assert.Equal("6a3c7e1b-2d4f-4a8b-9c0d-1e2f3a4b5c6d", key.RecoveryGuid.Trim('{', '}').ToLowerInvariant());
        }

        [Fact]
        public void BitlockerKey_IsTheMostRecentOfSeveral()
        {
            DomainComputer computer = FindComputer("WS-FIN02");
            // A separate LDAP connection adds the test entries, independent of the library under
            // test.
            var ldap = new Novell.Directory.Ldap.LdapConnection();
            ldap.Connect("127.0.0.1", 389);
            // Binds with LDAP protocol version 3.
            ldap.Bind(3, "Administrator@test.lan", "Test#Admin2024");
            var added = new List<string>();
            try
            {
                // Two recovery entries, the second a few seconds newer; removed again below.
                foreach (string password in new[] { "100100-200200-300300-400400-500500-600600-700700-800800", "900900-100100-200200-300300-400400-500500-600600-700700" })
                {
                    Guid guid = Guid.NewGuid();
                    var attributes = new Novell.Directory.Ldap.LdapAttributeSet();
                    attributes.Add(new Novell.Directory.Ldap.LdapAttribute("objectClass", "msFVE-RecoveryInformation"));
                    // LdapAttribute takes binary values as sbyte[], so the GUID bytes are
                    // reinterpreted with unchecked casts.
                    attributes.Add(new Novell.Directory.Ldap.LdapAttribute("msFVE-RecoveryGuid", Array.ConvertAll(guid.ToByteArray(), b => unchecked((sbyte)b))));
                    attributes.Add(new Novell.Directory.Ldap.LdapAttribute("msFVE-RecoveryPassword", password));
                    // Each entry sits under the computer's DN. Its CN carries a prefix numbered by
                    // how many entries were added so far, followed by the GUID in upper case
                    // within braces.
                    string dn = "CN=2024-01-0" + (added.Count + 1) + "T00:00:00-00:00{" + guid.ToString().ToUpperInvariant() + "}," + computer.DistinguishedName;
                    // Waits two seconds before the second add, so its creation time is clearly
                    // later than the first.
                    if (added.Count > 0) Thread.Sleep(2000);
                    ldap.Add(new Novell.Directory.Ldap.LdapEntry(dn, attributes));
                    // Recorded only after a successful add, so finally deletes only entries that
                    // exist.
                    added.Add(dn);
                }

                Assert.True(DomainComputer.GetComputerBitlockerRecoveryKeyByPath(computer.GUID, computer.Container.DistinguishedName, out string recoveryKey, Config(DomainFlags.ComputerDefault)));
                // The newer of the two entries must be the one returned.
                Assert.Equal("900900-100100-200200-300300-400400-500500-600600-700700", recoveryKey);
            }
            finally
            {
                // Removes the added entries and closes the connection even when an assertion
                // fails.
                foreach (string dn in added) ldap.Delete(dn);
                ldap.Disconnect();
            }
        }
    }
}
