using System;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using Xunit;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.Settings;
using zentenix.lapsui.service.Config.Licencing;
using zentenix.lapsui.service.Management.Workers;
using ProgramUpdate = zentenix.lapsui.configuration.ProgramUpdate;
using SelfService = zentenix.lapsui.db.LAPSDB.UserSettings.SelfService;
using TwoFactorDeviceCache = zentenix.lapsui.db.LAPSDB.Security.TwoFactorDeviceCache;
using UserSettings = zentenix.lapsui.configuration.UserSettings;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// The workers that run by themselves, each driven as the scheduler drives it
    /// (RunOnDemandWorker once its WorkerScheduling row is due), on rows seeded in the fixture's
    /// database and put back afterwards.
    /// </summary>
    [Collection("service")]
    public class WorkerTests
    {
        // stubs/ad/seed.ldif
        internal const string FinanceDN = "OU=Finance,OU=Workstations,DC=test,DC=lan";
        internal const string WsFin01 = "WS-FIN01", WsFin02 = "WS-FIN02";

        private readonly ServiceFixture service;

        public WorkerTests(ServiceFixture service)
        {
            this.service = service;
        }

        internal static long Scalar(string sql, params object[] parameters)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new SQLiteCommand(sql, connection))
            {
                for (int i = 0; i < parameters.Length; i++) cmd.Parameters.AddWithValue("$p" + i, parameters[i]);
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
        }

        internal static long AdminId => Scalar("SELECT UserID FROM User WHERE Username = $p0", ServiceFixture.AdminUser);

        internal static string ComputerGuid(string name)
        {
            Assert.True(zentenix.activedirectory.Computers.DomainComputer.GetComputerDetailsByDistinguishedName("CN=" + name + "," + FinanceDN,
                out _, out string guid, out _, configuration.ActiveDirectory.DomainComputerQueryConfig(true)));
            return guid;
        }

        /// <summary>Makes the worker's row due, as time does, and runs it as the scheduler's queue does.</summary>
        internal static void RunDue(ManagementWorkerTask worker)
        {
            worker.SaveDefaults();
            WorkerScheduling.UpdateNextRun(worker.Key, DateTime.Now.AddMinutes(-1));
            worker.RunOnDemandWorker(CancellationToken.None);
        }

        private static DateTime NextRun(string key) => WorkerScheduling.Get(key).NextRun.Value;

        /// <summary>
        /// A worker whose next run has not come leaves everything alone; once due it clears history
        /// older than the kept days, and a daily worker with a start time is set for that time
        /// tomorrow, a weekly one (no start time) a week on.
        /// </summary>
        [Fact]
        public void Schedule_ClearAgedHistoryRunsOnlyWhenDue_DailyAndWeeklyRunsKeepTheirRhythm()
        {
            Assert.True(HistoryLog.Insert(HistoryAction.ComputerManagement, AdminId, "workers aged entry"));
            Assert.True(HistoryLog.Insert(HistoryAction.ComputerManagement, AdminId, "workers fresh entry"));
            Scalar("UPDATE HistoryLog SET Timestamp = $p0 WHERE Message = 'workers aged entry'", DateTime.UtcNow.AddDays(-400).Ticks);
            Func<string, long> count = message => Scalar("SELECT COUNT(*) FROM HistoryLog WHERE Message = $p0", message);

            var clear = new ClearAgedHistoryItems();
            clear.SaveDefaults();
            WorkerScheduling.UpdateNextRun(clear.Key, DateTime.Now.AddHours(1));
            clear.RunOnDemandWorker(CancellationToken.None);
            Assert.Equal(1, count("workers aged entry"));

            RunDue(clear);
            Assert.Equal(0, count("workers aged entry"));
            Assert.Equal(1, count("workers fresh entry"));
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(3), NextRun(clear.Key), TimeSpan.FromSeconds(1));

            var vacuum = new DatabaseVacuum();
            RunDue(vacuum);
            Assert.Equal(DateTime.Now.AddDays(7), NextRun(vacuum.Key), TimeSpan.FromMinutes(1));
            Scalar("DELETE FROM HistoryLog WHERE Message = 'workers fresh entry'");
        }

        /// <summary>
        /// Authorised requests past their expiry become Expired; answered requests older than the
        /// kept age are deleted, pending ones of the same age are kept.
        /// </summary>
        [Fact]
        public void Expiry_ExpiresReadRequestsAndDeletesAgedAnsweredOnes()
        {
            long admin = AdminId;
            Func<AuthorisationRequest.RequestStatus, long> raise = status =>
            {
                var r = AuthorisationRequest.Raise(AuthorisationRequest.RequestType.ReadPasswordRequest, admin, WsFin01, "CN=" + WsFin01 + "," + FinanceDN, "workers", 1, "workers");
                Assert.True(new AuthorisationResponse() { RequestID = r.RequestID, ResponderID = admin }.Insert());
                if (status != AuthorisationRequest.RequestStatus.Pending) Assert.True(AuthorisationRequest.AuthoriseOrDeny(r.RequestID, admin, status, true, true));
                return r.RequestID;
            };
            long read = raise(AuthorisationRequest.RequestStatus.Authorised), denied = raise(AuthorisationRequest.RequestStatus.Denied), pending = raise(AuthorisationRequest.RequestStatus.Pending);
            Assert.True(AuthorisationRequest.UpdateExpiry(read, 30));
            Scalar("UPDATE AuthorisationRequest SET ExpiryTime = $p0 WHERE RequestID = $p1", DatabaseSettings.DateTimeToDBString(DateTime.UtcNow.AddMinutes(-1)), read);
            Scalar("UPDATE AuthorisationRequest SET RequestTime = $p0 WHERE RequestID IN ($p1, $p2)", DatabaseSettings.DateTimeToDBString(DateTime.UtcNow.AddDays(-2)), denied, pending);
            try
            {
                RunDue(new AuthorisationExpiryHandler());

                Assert.Equal((long)AuthorisationRequest.RequestStatus.Expired, Scalar("SELECT Status FROM AuthorisationRequest WHERE RequestID = $p0", read));
                Assert.Equal(0, Scalar("SELECT COUNT(*) FROM AuthorisationRequest WHERE RequestID = $p0", denied));
                Assert.Equal((long)AuthorisationRequest.RequestStatus.Pending, Scalar("SELECT Status FROM AuthorisationRequest WHERE RequestID = $p0", pending));
            }
            finally
            {
                Scalar("DELETE FROM AuthorisationRequest WHERE Justification = 'workers'");
            }
        }

        /// <summary>
        /// Timed-out data: a self-service entry past its expiry is marked deleted and an aged
        /// two-factor device signature removed. Self-service clean-up: an entry whose computer was
        /// renamed and one whose computer is gone are deleted, a current one kept, and entries
        /// deleted more than 30 days ago purged.
        /// </summary>
        [Fact]
        public void CleanUp_TimedOutDataAndSelfServiceEntries()
        {
            long admin = AdminId;
            string fin01 = ComputerGuid(WsFin01), fin02 = ComputerGuid(WsFin02);
            Func<string, string, DateTime?, long> add = (host, guid, expiry) =>
            {
                var entry = new SelfService() { UserID = admin, Hostname = host, ContainerDistinguishedName = FinanceDN, GUID = guid, AuthoriserID = admin, Expiry = expiry };
                Assert.True(entry.Insert());
                return entry.SelfServiceID;
            };
            Func<long, long> status = id => Scalar("SELECT COALESCE(MAX(Status), -1) FROM SelfService WHERE SelfServiceID = $p0", id);
            var mode = UserSettings.SelfServiceCleanupMode;
            try
            {
                long timedOut = add("WS-TIMEDOUT", "00000000-0000-4000-8000-000000000014", DateTime.UtcNow.AddMinutes(-5));
                Assert.True(TwoFactorDeviceCache.Register(admin, 1414));
                Scalar("UPDATE TFADC SET Timestamp = $p0 WHERE Signature = 1414", DateTime.UtcNow.AddDays(-400).Ticks);
                RunDue(new RemoveTimedOutData());
                Assert.Equal(1, status(timedOut) & 1);
                Assert.Equal(0, Scalar("SELECT COUNT(*) FROM TFADC WHERE Signature = 1414"));

                long current = add(WsFin01, fin01, null), renamed = add("WS-FIN02-OLD", fin02, null), gone = add("WS-GONE", "00000000-0000-4000-8000-000000000015", null);
                Scalar("UPDATE SelfService SET LastUpdated = $p0 WHERE SelfServiceID = $p1", DatabaseSettings.DateTimeToDBString(DateTime.UtcNow.AddDays(-40)), timedOut);
                UserSettings.SelfServiceCleanupMode = UserSettings.SelfServiceCleanupModeValue.DeleteMoved | UserSettings.SelfServiceCleanupModeValue.DeleteRenamed;
                RunDue(new SelfServiceCleanup());

                Assert.Equal(0, status(current));
                Assert.Equal(1, status(renamed) & 1);
                Assert.Equal(1, status(gone) & 1);
                Assert.Equal(-1, status(timedOut));
            }
            finally
            {
                UserSettings.SelfServiceCleanupMode = mode;
                Scalar("DELETE FROM SelfService WHERE UserID = $p0", admin);
                Scalar("DELETE FROM TFADC WHERE Signature = 1414");
            }
        }

        /// <summary>
        /// The renamed-user check puts back the address the directory holds for a stored user; the
        /// password cache stores the directory's computers with a password, encrypted.
        /// </summary>
        [Fact]
        public void DirectoryJobs_RenamedUserCheckAndPasswordCache()
        {
            long admin = AdminId;
            Scalar("UPDATE User SET Email = 'old@test.lan' WHERE UserID = $p0", admin);
            RunDue(new RenamedUserCheck());
            Assert.Equal(1, Scalar("SELECT COUNT(*) FROM User WHERE UserID = $p0 AND Email = 'adminuser@test.lan'", admin));

            int days = configuration.ActiveDirectory.CacheDevicePasswords;
            DateTime lastScan = configuration.ActiveDirectory.CacheDevicePasswordsLastScan;
            try
            {
                configuration.ActiveDirectory.CacheDevicePasswords = 30;
                configuration.ActiveDirectory.CacheDevicePasswordsLastScan = DateTime.MinValue;
                RunDue(new PasswordCache());
                Assert.Equal(1, Scalar("SELECT COUNT(*) FROM DeviceCache WHERE DeviceGuid = $p0 AND Hostname = $p1", ComputerGuid(WsFin01), WsFin01));
                Assert.Equal(0, Scalar("SELECT COUNT(*) FROM DeviceCache WHERE Hostname = 'SRV-NOLAPS01'"));
                Assert.Equal(0, Scalar("SELECT COUNT(*) FROM DeviceCache WHERE Value LIKE '%WinLaps#Pw01%'"));
            }
            finally
            {
                configuration.ActiveDirectory.CacheDevicePasswords = days;
                configuration.ActiveDirectory.CacheDevicePasswordsLastScan = lastScan;
                Scalar("DELETE FROM DeviceCache");
            }
        }

        /// <summary>
        /// The Entra collection refresh stores a due tenant's groups (the Graph stand-in's three) as
        /// containers.
        /// </summary>
        [Fact]
        public void EntraCollectionRefresh_StoresTheTenantsGroups()
        {
            // stubs/graph/data.json
            const string tenantId = "7d1c2f0e-3b8a-4c6e-9f21-5a0b6c4d8e11";
            long tid = zentenix.lapsui.db.LAPSDB.Entra.EntraTenant.AddTenantWithSecret(tenantId, null, "3f6a9c2e-1d4b-4e8f-a7c5-2b9d0e6f1a34", "Stand.In~Secret-0123456789abcdef", "Stand-in tenant", zentenix.lapsui.db.LAPSDB.Entra.EntraTenant.TenantFlags.None, 240, null, 20, null);
            try
            {
                RunDue(new EntraCollectionRefresh());
                Assert.Equal(3, Scalar("SELECT COUNT(*) FROM ADContainer WHERE DistinguishedName LIKE $p0 AND DisplayName IN ('Finance Users', 'LAPS Servers', 'LAPS Workstations')", "%" + tenantId + "%"));
            }
            finally
            {
                zentenix.lapsui.db.LAPSDB.Entra.EntraTenant.DeleteTenant(tid);
            }
        }

        /// <summary>
        /// Licence refresh: with no licence there is nothing to refresh and the monitor is never
        /// due; asked anyway, the refresh is refused because no licence server answers. The update
        /// check finds no host: no update is offered and the check is recorded as run.
        /// </summary>
        [Fact]
        public void LicenceRefreshRefused_UpdateCheckFindsNoHost()
        {
            var monitor = new LicenceRefreshMonitor();
            monitor.SaveDefaults();
            monitor.Initialise();
            Assert.Equal(DateTime.MaxValue, monitor.NextUpdate);
            Assert.False(new LicenceRefresh().RefreshLicence("CRN-0000", "install-key"));

            DateTime last = ProgramUpdate.LastUpdate;
            try
            {
                ProgramUpdate.LastUpdate = DateTime.MinValue;
                ProgramUpdate.UpdateAvailable = true;
                RunDue(new CheckForProgramUpdates());
                Assert.False(ProgramUpdate.UpdateAvailable);
                Assert.Equal(DateTime.Now, ProgramUpdate.LastUpdate, TimeSpan.FromMinutes(1));
            }
            finally
            {
                ProgramUpdate.LastUpdate = last;
            }
        }
    }
}
