/*
 * Exercises the database reads and writes behind the service's jobs: history, authorisation
 * requests and responses, self-service links, notifications, rate limits, Entra tenants with their
 * cached devices, and the device password cache. The class is in the "Database" collection, so it
 * shares DatabaseFixture and is not run in parallel with other classes in that collection. The
 * constructor runs before each test: it calls fixture.Use(), then inserts two users and a
 * container for the test to work with. Tests find their own rows through GUID-based markers,
 * hostnames or IDs, so other rows in the shared database do not change their counts.
 */
using System;
using System.Linq;
using Xunit;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;

namespace zentenix.lapsui.db.Tests
{
    /// <summary>
    /// The reads and writes the service's jobs rest on, one job per test, on the shared database.
    /// </summary>
    [Collection("Database")]
    public class ServiceDataTests
    {
        /// <summary>
        /// The requester raises requests; the authoriser responds to them and receives
        /// notifications.
        /// </summary>
        private readonly User _user, _authoriser;
        /// <summary>
        /// Its distinguished name is reused by the self-service and device cache tests.
        /// </summary>
        private readonly ADContainer _container;

        public ServiceDataTests(DatabaseFixture fixture)
        {
            // Use is called before any row is written.
            fixture.Use();
            _user = NewUser("requester");
            _authoriser = NewUser("approver");
            _container = new ADContainer { GUID = "data-ou", Name = "Data", DistinguishedName = "OU=Data,DC=data,DC=lan" };
            Assert.True(_container.Insert());
        }

        /// <summary>
        /// Insert is asserted, so a failed insert stops the test during setup rather than in a
        /// later, less clear assertion.
        /// </summary>
        private static User NewUser(string name)
        {
            User user = new User { Username = name, Domain = "DATA", GUID = "data-user-" + name, Email = name + "@data.lan" };
            Assert.True(user.Insert());
            return user;
        }

        [Fact]
        public void HistoryIsWrittenAndReadBackByAction()
        {
            // A new marker per run lets the history filters match only this test's two entries.
            string marker = "history " + Guid.NewGuid().ToString("N");
            // Here the marker is a format argument to "{0} read", so the stored message is the
            // marker followed by " read". The next call passes a finished message with no
            // arguments.
            Assert.True(HistoryLog.Insert(HistoryAction.Read, _user.UserID, "{0} read", marker));
            Assert.True(HistoryLog.Insert(HistoryAction.Reset, _user.UserID, marker + " reset"));

            // Filtering by Read alone returns only the first entry. The Username assertion shows
            // each entry carries the user's name as well as its ID.
            var reads = HistoryLog.ReadHistory(null, null, marker, HistoryAction.Read);
            HistoryLog entry = Assert.Single(reads);
            Assert.Equal(marker + " read", entry.Message);
            Assert.Equal("requester", entry.Username);
            // The actions are flags, so Read | Reset counts both entries: 2.
            Assert.Equal(2, HistoryLog.CountEntries(null, null, marker, HistoryAction.Read | HistoryAction.Reset));
        }

        [Fact]
        public void RequestIsAuthorisedOnlyByItsResponder()
        {
            string guid = "data-pc-" + Guid.NewGuid().ToString("N");
            // A fresh computer GUID keeps the outstanding-request check limited to this request.
            AuthorisationRequest request = AuthorisationRequest.Raise(AuthorisationRequest.RequestType.ReadPasswordRequest, _user.UserID, "PC1", "CN=PC1,OU=Data,DC=data,DC=lan", guid, _container.ContainerID, "needed");
            Assert.NotNull(request);
            Assert.True(new AuthorisationResponse { RequestID = request.RequestID, ResponderID = _authoriser.UserID }.Insert());
            // Before any decision, the requester has an outstanding request for this computer.
            Assert.True(AuthorisationRequest.UserHasOutstandingRequest(_user.UserID, guid, AuthorisationRequest.RequestType.ReadPasswordRequest));

            // The requester has no response row for its own request, so its attempt to authorise
            // returns false.
            Assert.False(AuthorisationRequest.AuthoriseOrDeny(request.RequestID, _user.UserID, AuthorisationRequest.RequestStatus.Authorised, false, false));
            // The authoriser's response row lets its decision go through.
            Assert.True(AuthorisationRequest.AuthoriseOrDeny(request.RequestID, _authoriser.UserID, AuthorisationRequest.RequestStatus.Authorised, false, false));

            AuthorisationRequest loaded = new AuthorisationRequest();
            Assert.True(loaded.LoadForRequestor(request.RequestID, _user.UserID));
            Assert.Equal(AuthorisationRequest.RequestStatus.Authorised, loaded.Status);
            Assert.Equal(AuthorisationResponse.Status.Authorised, Assert.Single(AuthorisationResponse.GetForRequest(request.RequestID)).ResponseStatus);
            // Once authorised, the request no longer counts as outstanding.
            Assert.False(AuthorisationRequest.UserHasOutstandingRequest(_user.UserID, guid, AuthorisationRequest.RequestType.ReadPasswordRequest));
        }

        [Fact]
        public void AnApprovedResetWithTwoRespondersReachesTheWorkersOnce()
        {
            // A second responder, so the request has two response rows.
            User second = NewUser("approver2");
            AuthorisationRequest request = AuthorisationRequest.Raise(AuthorisationRequest.RequestType.ResetPasswordRequest, _user.UserID, "PC2", "CN=PC2,OU=Data,DC=data,DC=lan", "data-pc-" + Guid.NewGuid().ToString("N"), _container.ContainerID, "needed");
            Assert.True(new AuthorisationResponse { RequestID = request.RequestID, ResponderID = _authoriser.UserID }.Insert());
            Assert.True(new AuthorisationResponse { RequestID = request.RequestID, ResponderID = second.UserID }.Insert());
            Assert.True(AuthorisationRequest.AuthoriseOrDeny(request.RequestID, _authoriser.UserID, AuthorisationRequest.RequestStatus.Authorised, false, false));
            // The Pending flag is added after authorisation, so the request is among those the
            // worker queries look for.
            Assert.True(AuthorisationRequest.AddFlag(request.RequestID, AuthorisationRequest.RequestFlags.Pending));

            // Each responder has a response row, yet the request is handed over once.
            Assert.Single(AuthorisationRequestWithRequestor.GetPendingResetOperationsForWorker(), r => r.RequestID == request.RequestID);
            // The notification query also returns the request once, although two response rows
            // exist.
            Assert.Single(AuthorisationResponse.GetPendingNotificationsForWorker(), r => r.RequestID == request.RequestID);
        }

        [Fact]
        public void SelfServiceComputersAreListedForTheirUser()
        {
            // Links the requester's computer to the authoriser, which is what
            // UserIsAuthoriserToUser checks.
            SelfService entry = new SelfService { UserID = _user.UserID, Hostname = "SS1", ContainerDistinguishedName = _container.DistinguishedName, GUID = "data-ss1", AuthoriserID = _authoriser.UserID };
            Assert.True(entry.Insert());

            SelfService listed = Assert.Single(SelfService.GetSelfServiceComputersForUser(_user.UserID));
            Assert.Equal("SS1", listed.Hostname);
            Assert.True(SelfService.UserIsAuthoriserToUser(_authoriser.UserID, _user.UserID));
            // Deletion goes by user and hostname and also removes the row for later tests.
            Assert.True(SelfService.Delete(_user.UserID, "SS1"));
        }

        [Fact]
        public void NotificationsAreStoredAndPendingActionsFound()
        {
            // OnRead notification for the authoriser on the container, with an additional
            // recipient address; the 0 is passed as given.
            Assert.True(Notifications.AddNotification(_authoriser.UserID, _container.ContainerID, Notifications.NotificationSettings.OnRead, 0, "audit@data.lan"));
            Notifications loaded = new Notifications();
            Assert.True(loaded.Load(_authoriser.UserID, _container.ContainerID));
            Assert.Equal(Notifications.NotificationSettings.OnRead, loaded.Settings);
            // The same subscription is found by its additional recipient address.
            Assert.Contains(Notifications.LoadForAdditionalRecipient("audit@data.lan"), n => n.ContainerID == _container.ContainerID);

            // Records a read of PC9 by the requester in the container. LoadPending then pairs it
            // with the authoriser's subscription.
            Assert.True(NotificationAction.Read(_user.UserID, _container.ContainerID, "PC9"));
            Assert.Contains(Notifications.LoadPending(), p => p.Hostname == "PC9" && p.NotificationUserID == _authoriser.UserID);
            // The subscription is removed so it does not produce pending rows in other tests.
            Assert.True(Notifications.RemoveNotification(_authoriser.UserID, _container.ContainerID));
        }

        [Fact]
        public void RateLimitCountsRequestsPerUser()
        {
            // Limit for the requester only: at most 2 password requests per 10 minutes.
            RateLimit limit = new RateLimit { UserID = _user.UserID, Type = RateLimit.RateLimitType.PasswordRequest, Enabled = true, MaxRequests = 2, PerValue = 10, PerUnit = RateLimit.RateLimitUnit.Minutes };
            Assert.True(limit.Insert());
            TimeSpan release;

            // The authoriser has no limit of its own, so it is not rate limited.
            Assert.Equal(RateLimitRegister.RegisterReturn.NotRateLimited, RateLimitRegister.Register(_authoriser.UserID, RateLimit.RateLimitType.PasswordRequest, out release));
            // A different limit type for the same user is not covered either.
            Assert.Equal(RateLimitRegister.RegisterReturn.NotRateLimited, RateLimitRegister.Register(_user.UserID, RateLimit.RateLimitType.PasswordReset, out release));
            // First and second requests stay within the limit of 2.
            Assert.Equal(RateLimitRegister.RegisterReturn.LimitNotExceeded, RateLimitRegister.Register(_user.UserID, RateLimit.RateLimitType.PasswordRequest, out release));
            Assert.Equal(RateLimitRegister.RegisterReturn.LimitNotExceeded, RateLimitRegister.Register(_user.UserID, RateLimit.RateLimitType.PasswordRequest, out release));
            // The third exceeds it. The release time is positive and at most the 10-minute window.
            Assert.Equal(RateLimitRegister.RegisterReturn.LimitExceeded, RateLimitRegister.Register(_user.UserID, RateLimit.RateLimitType.PasswordRequest, out release));
            Assert.True(release > TimeSpan.Zero && release <= TimeSpan.FromMinutes(10));
            // The limit is deleted so later tests register requests without it.
            Assert.True(limit.Delete());
        }

        [Fact]
        public void EntraTenantIsStoredWithItsDevicesAndSelfServiceCache()
        {
            string tenantGuid = Guid.NewGuid().ToString();
            // Returns the tenant's row ID, which must be positive.
            long tenantId = EntraTenant.AddTenantWithSecret(tenantGuid, "http://127.0.0.1:1/v1.0", "client", "secret", "Tenant", EntraTenant.TenantFlags.EnableDeviceCache, 60, null, 100, null);
            Assert.True(tenantId > 0);
            // GetById takes either the tenant GUID string or the long row ID; both are checked
            // against each other.
            EntraTenant tenant = EntraTenant.GetById(tenantGuid);
            Assert.Equal("Tenant", tenant.DisplayName);
            Assert.Equal(tenantGuid, EntraTenant.GetById(tenantId).TenantID);

            var device = new EntraSelfServiceCache { UserID = _user.UserID, TenantID = tenantId, UniqueID = "unique-1", DeviceID = "device-1", DisplayName = "Laptop", WhenRegistered = DateTime.UtcNow };
            // Refresh sets this user's cached devices under the tenant from the list given.
            Assert.True(EntraSelfServiceCache.Refresh(_user.UserID, tenantId, new System.Collections.Generic.List<EntraSelfServiceCache> { device }));
            Assert.Equal("Laptop", EntraSelfServiceCache.Get(_user.UserID, "unique-1").DisplayName);
            Assert.True(EntraSelfServiceCache.Exists(_user.UserID));

            // Removing the tenant removes what was cached under it.
            Assert.True(EntraTenant.DeleteTenant(tenantGuid));
            Assert.Null(EntraTenant.GetById(tenantGuid));
            // The user has no cached devices left after the tenant is deleted.
            Assert.False(EntraSelfServiceCache.Exists(_user.UserID));
        }

        [Fact]
        public void DevicePasswordsAreCachedEncryptedAndReadBack()
        {
            // A fresh GUID keeps the history limited to the two passwords written here.
            string guid = "data-dev-" + Guid.NewGuid().ToString("N");
            // Two passwords for the same device, a day apart, with the same hostname and
            // container.
            Assert.True(DeviceCache.Insert(guid, DateTime.UtcNow.AddDays(-1), "first-Pa55", "DEV1", _container.DistinguishedName));
            Assert.True(DeviceCache.Insert(guid, DateTime.UtcNow, "second-Pa55", "DEV1", _container.DistinguishedName));

            // Up to 5 entries; the two flags are passed as given. Both stored entries come back.
            var history = DeviceCache.GetDeviceHistory(guid, 5, true, true);
            Assert.Equal(2, history.Count);
            Assert.Contains(history, h => h.ReadPassword() == "first-Pa55");
            // ReadPassword returns the stored text, and PasswordEquals compares it with a given
            // string.
            Assert.True(history.Single(h => h.ReadPassword() == "second-Pa55").PasswordEquals("second-Pa55"));
            // The hostname leads back to the device GUID.
            Assert.Equal(guid, DeviceCache.GetLastKnownGuidFromHostname("DEV1"));
        }
    }
}
