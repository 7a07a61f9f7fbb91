/*
 * Exercises the Entra ID connectors against a local Microsoft Graph server. Each test gets its own
 * copy of a SQLite database whose tables were created once, adds one tenant with a client secret
 * and builds a connector for it. The tests cover groups, group members read across pages, user
 * lookup, a device's LAPS passwords and BitLocker key, a refused secret and routing through a web
 * proxy. The template bytes are built lazily on first use and copied into a new folder for each
 * test, and the static database file name is pointed there; Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.entra;

namespace zentenix.lapsui.entra.Tests
{
    /// <summary>
    /// Runs against the Graph / Entra ID stand-in (stubs/graph, started by stubs/graph/start.sh)
    /// and its seed data (stubs/graph/data.json), each test on a new database holding one tenant.
    /// </summary>
    public class EntraTests : IDisposable
    {
        // stubs/graph/data.json
        const string TenantId = "7d1c2f0e-3b8a-4c6e-9f21-5a0b6c4d8e11";
        const string ClientId = "3f6a9c2e-1d4b-4e8f-a7c5-2b9d0e6f1a34";
        const string Secret = "Stand.In~Secret-0123456789abcdef";
        /// <summary>
        /// These are two IDs of the same device: GetBitlockerKeys takes the object ID and the
        /// device ID, while GetDeviceCredentials is given the device ID twice.
        /// </summary>
        const string AlphaObjectId = "d0000001-0000-4000-8000-000000000001";
        const string AlphaDeviceId = "e1000001-aaaa-4bbb-8ccc-000000000001";

        /// <summary>Tables are made once, before the Graph libraries load (CheckDatabaseTables scans every loaded assembly).</summary>
        static readonly Lazy<byte[]> Template = new Lazy<byte[]>(() =>
        {
            // The tables are built in a throwaway file and kept only as bytes, so every test
            // starts from identical tables without running CheckDatabaseTables again.
            string file = Path.Combine(Path.GetTempPath(), "lapsuientra-" + Guid.NewGuid().ToString("N") + ".sqlite");
            DatabaseSettings.SetDatabaseFilename(file);
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
            byte[] tables = File.ReadAllBytes(file);
            File.Delete(file);
            return tables;
        });

        /// <summary>
        /// xUnit creates a new instance of this class for every test, so each test gets its own
        /// folder and database.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "lapsuientra-" + Guid.NewGuid().ToString("N"));

        public EntraTests()
        {
            // Lazy runs the template factory only once, on the first test, and reading Value
            // before anything else keeps table creation ahead of any Graph call.
            byte[] template = Template.Value;
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "overlaps.sqlite"), template);
            DatabaseSettings.SetDatabaseFilename(Path.Combine(folder, "overlaps.sqlite"));
        }

        public void Dispose()
        {
            // Finalizers run first so that objects still holding the database file can let it go;
            // an IOException from a file still in use is swallowed and leaves the folder behind.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Returns the new tenant's ID; only the secret and the proxy change between tests.
        /// </summary>
        static long AddTenant(string secret = Secret, string proxy = null) =>
            EntraTenant.AddTenantWithSecret(TenantId, null, ClientId, secret, "Fabrikam", EntraTenant.TenantFlags.DisableNewGroupsByDefault, 240, null, 20, proxy);

        static T Connector<T>(long tid) where T : EntraConnector
        {
            // Fails on a tenant ID of zero or less, and Assert.IsType requires GetConnector to
            // return exactly T, not null and not a subclass.
            Assert.True(tid > 0);
            return Assert.IsType<T>(EntraConnector.GetConnector<T>(tid));
        }

        [Fact]
        public void ListsTheTenantsGroups()
        {
            var connector = Connector<EntraGroupsConnector>(AddTenant());

            // The count and the list agree on three groups, and the list comes back sorted by
            // display name.
            Assert.Equal(3, connector.CountGroups());
            IReadOnlyList<EntraGroupItem> groups = connector.GetGroups(null, 2);
            Assert.Equal(new[] { "Finance Users", "LAPS Servers", "LAPS Workstations" }, groups.Select(g => g.DisplayName));
            Assert.Contains(groups, g => g.ID == "a1f0c3d2-0001-4b5e-8c7d-111111111111");
        }

        [Fact]
        public void ListsTheDevicesOfTheEnabledGroupsAcrossPages()
        {
            long tid = AddTenant();
            var connector = Connector<EntraGroupsConnector>(tid);
            EntraTenant tenant = EntraTenant.GetById(tid);
            // groups stored as the collection refresh stores them; new groups start disabled
            var containers = connector.GetGroups().Select(g => new ADContainer
            {
                Name = g.DisplayName, DisplayName = g.DisplayName, GUID = g.ID,
                DistinguishedName = EntraTenant.CreateEntraElementDistinguishedName(TenantId, g.ID),
                ContainerType = ADContainer.ContainerTypeValue.EntraGroup
            }).ToList();
            // Stored as disabled, the groups are not returned by GetAllGroups on its own; passing
            // true includes disabled ones, which is how the workstation group's ContainerID is
            // found before enabling it.
            EntraGroup.RefreshGroups(tid, ADContainer.ContainerState.Disabled, containers);
            Assert.Empty(EntraGroup.GetAllGroups(tenant.VirtualContainerID));
            long workstations = EntraGroup.GetAllGroups(tenant.VirtualContainerID, true).Single(c => c.DisplayName == "LAPS Workstations").ContainerID;
            EntraGroup.EnableGroups(tenant.VirtualContainerID, new[] { workstations });

            // the stand-in serves two members a page; the group has four Windows devices, a Mac and a user
            var devices = EntraGroup.GetAllGroups(tenant.VirtualContainerID)
                .SelectMany(g => connector.GetGroupDevices(g.GUID, null, GlobalEntraSettings.OnlyShowWindowsDevices)).ToList();
            Assert.Equal(new[] { "WS-ALPHA", "WS-BRAVO", "WS-CHARLIE", "WS-ECHO" }, devices.Select(d => d.DisplayName));
            Assert.Equal(AlphaDeviceId, devices[0].DeviceId);
        }

        [Fact]
        public void FindsAUserByEmailAddress()
        {
            var connector = Connector<EntraUserConnector>(AddTenant());

            EntraUserItem user = connector.GetUser("bob.obrien@fabrikam.test");
            Assert.Equal("f0000002-0000-4000-8000-000000000002", user.ID);
            Assert.Equal("Bob O'Brien", user.DisplayName);
            // An address that matches no user yields null rather than an exception.
            Assert.Null(connector.GetUser("nobody@fabrikam.test"));
        }

        [Fact]
        public void ReadsADevicesLapsPasswordAndBitlockerKey()
        {
            var connector = Connector<EntraConnector>(AddTenant());
            connector.LocalCredentialsExplicitPropertyList = GlobalEntraSettings.LocalCredentialsExplicitPropertyList;

            EntraDeviceCredentials credentials = connector.GetDeviceCredentials(AlphaDeviceId, AlphaDeviceId);
            Assert.Equal("WS-ALPHA", credentials.Hostname);
            // Both the current password and an older one come back, in that order, each decoded
            // with the configured character encoding.
            Assert.Equal(new[] { "Alpha#Pass-2025", "Alpha#Old-2025" }, credentials.Credentials.Select(c => c.ReadPassword(GlobalEntraSettings.PasswordCharacterEncoding)));

            List<EntraBitlockerKeyItem> keys = connector.GetBitlockerKeys(AlphaObjectId, AlphaDeviceId);
            Assert.Contains(keys, k => k.Key == "123456-234567-345678-456789-567890-678901-789012-890123");
        }

        [Fact]
        public void AWrongSecretIsRefusedAndReported()
        {
            var connector = Connector<EntraGroupsConnector>(AddTenant("not-the-secret"));

            // The token failure reaches the caller wrapped in AggregateException, so the error
            // code is searched for in the whole exception text, which includes the inner
            // exceptions.
            var ex = Assert.Throws<AggregateException>(() => connector.GetGroups());
            // the stand-in's token endpoint answers as Entra ID does: invalid client secret
            Assert.Contains("AADSTS7000215", ex.ToString());
        }

        [Fact]
        public void GraphCallsGoThroughTheTenantsWebProxy()
        {
            // the stand-in's proxy listens on 3128; nothing listens on port 9
            var proxied = Connector<EntraGroupsConnector>(AddTenant(proxy: "http://127.0.0.1:3128"));
            Assert.Equal(3, proxied.GetGroups().Count);

            // The tenant is deleted first so the same tenant ID can be added again with another
            // proxy.
            EntraTenant.DeleteTenant(TenantId);
            var deadProxy = Connector<EntraGroupsConnector>(AddTenant(proxy: "http://127.0.0.1:9"));
            // With nothing listening at the proxy address, the Graph call fails, again wrapped in
            // AggregateException.
            Assert.Throws<AggregateException>(() => deadProxy.GetGroups());
        }
    }
}
