using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using zentenix.activedirectory;
using zentenix.log;
using zentenix.lapsui.db.common;
using zentenix.system;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.db.LAPSDB.Security
{
    /// <summary>
    /// This class holds request details for a password, self-service or reset request (i.e. requests that need authorisation before LAPS can authorise one user to access or perform an action on another object.
    /// </summary>
    [DatabaseAttr(3, 2)]
    public class AuthorisationRequest : IDatabaseTable
    {
        /// <summary>
        /// Flags that hold additional information about a request
        /// </summary>
        [Flags]
        public enum RequestFlags : int
        {
            /// <summary>
            /// No flags set
            /// </summary>
            None = 0,

            /// <summary>
            /// An authorisation notification email is pending for this request
            /// </summary>
            AuthorisationNotificationPending = 1 << 0,

            /// <summary>
            /// An authorisation notification email was already sent for this request
            /// </summary>
            AuthorisationNotificationSent = 1 << 1,

            /// <summary>
            /// This request comes from a user who is managedBy the computer
            /// </summary>
            RequestFromManagedByComputer = 1 << 2,

            Pending = AuthorisationNotificationPending,
            NotificationPending = AuthorisationNotificationPending, // zentenix.lapsui.service's spelling
            IsUserAuthorisationRequest = RequestFromManagedByComputer, SelfService_IncludeManagersAsAuthorisers = RequestFromManagedByComputer, // zentenix.lapsui.service Ajax spellings
        }

        /// <summary>
        /// Password requests can be one of the following statuses:
        /// </summary>
        public enum RequestStatus
        {
            /// <summary>
            /// Request is pending authorisation from an admin
            /// </summary>
            Pending = 1,

            /// <summary>
            /// Request has been authorised by an admin
            /// </summary>
            Authorised = 2,

            /// <summary>
            /// An admin has refused the user's request
            /// </summary>
            Denied = 4,

            /// <summary>
            /// The request has expired and can no longer be used
            /// </summary>
            Expired = 8,

            Approved = Authorised,
            PENDING = Pending, APPROVED = Authorised, REJECTED = Denied, EXPIRED = Expired, // zentenix.lapsui.service Ajax spellings
        }

        /// <summary>
        /// The different types of request
        /// </summary>
        public enum RequestType
        {
            /// <summary>
            /// A request to retrieve the LAPS password of a Windows computer
            /// </summary>
            ReadPasswordRequest = 0,

            /// <summary>
            /// A request to reset (rotate) the LAPS password of a Windows computer
            /// </summary>
            ResetPasswordRequest = 1,

            /// <summary>
            /// A request to perform self-service on a Windows computer
            /// </summary>
            SelfServiceRequest = 2,

            /// <summary>
            /// A request to perform self-service on an Entra ID computer
            /// </summary>
            EntraSelfServiceRequest = 3,

            Reset = ResetPasswordRequest,
            // zentenix.lapsui.service's spellings
            ReadPassword = ReadPasswordRequest, UserRead = ReadPasswordRequest, Standard = ReadPasswordRequest, RequestAuthorisation = ReadPasswordRequest,
            ExpirePassword = ResetPasswordRequest, UserReset = ResetPasswordRequest, SelfService = SelfServiceRequest, SelfServiceReadPassword = SelfServiceRequest,
            RequestAuthorisationForScript = SelfServiceRequest, EntraSelfService = EntraSelfServiceRequest, SelfServiceReadPasswordEntra = EntraSelfServiceRequest,
            RetrievePassword = ReadPasswordRequest, LAPS = ReadPasswordRequest, ExpireLAPSPassword = ResetPasswordRequest, SELF_SERVICE = SelfServiceRequest, ReadMSFT = EntraSelfServiceRequest // zentenix.lapsui.service Ajax spellings
        }

        /// <summary>
        /// A list of <see cref="AuthorisationResponse"/>
        /// </summary>
        public IReadOnlyList<AuthorisationResponse> Responses;

        /// <summary>
        /// This is the unique ID of the request. You don't need to specify this before inserting.
        /// </summary>
        public long RequestID { get; set; }

        /// <summary>
        /// The type of request: read password, reset password, self service
        /// </summary>
        public RequestType Type { get; set; }

        /// <summary>
        /// The requestor ID (i.e. the user making the request)
        /// </summary>
        public long RequestorID { get; set; }

        /// <summary>
        /// Domain name of the requestor (only valid if the requestor is still using LAPSUI)
        /// </summary>
        public string RequestorDomain;

        /// <summary>
        /// Username of the requestor (only valid if the requestor is still using LAPSUI)
        /// </summary>
        public string RequestorUsername;

        /// <summary>
        /// The UTC date/time when the request was raised
        /// </summary>
        public DateTime RequestTime { get; set;  }

        /// <summary>
        /// The UTC date/time when the request will expire
        /// </summary>
        public DateTime? ExpiryTime { get; set; }

        /// <summary>
        /// Name of the computer account in AD
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Distinguished name of the computer account in AD
        /// </summary>
        public string DistinguishedName { get; set; }

        /// <summary>
        /// Gets/sets the unique GUID of the computer account in AD
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// The ID for the container where the computer is located
        /// </summary>
        public long ContainerID { get; set; }

        /// <summary>
        /// Status of the request
        /// </summary>
        public RequestStatus Status { get; set; }

        /// <summary>
        /// Additional information about this request.
        /// </summary>
        public RequestFlags Flags { get; set; }

        /// <summary>
        /// Optional justification, as entered by requestor
        /// </summary>
        public string Justification { get; set; }

        /// <summary>
        /// Create a database table to store requests
        /// </summary>
        /// <param name="connection">An opened SQLite database connection</param>
        public void CreateTable(SQLiteConnection connection)
        {
            // Creates the table plus its two indexes in one command; the index statements have no
            // IF NOT EXISTS, so this is only safe on a database that has no AuthorisationRequest
            // indexes yet.
            using (var cmd = new SQLiteCommand(connection))
            {
                // Deleting a User or ADContainer row cascades to its requests, which only takes
                // effect when SQLite foreign key enforcement is on for the connection. Flags
                // defaults to 0 (RequestFlags.None) so rows inserted without it still satisfy NOT
                // NULL.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS AuthorisationRequest (RequestID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                                                                  "RequestType INTEGER NOT NULL, " +
                                                                                  "RequestorID INTEGER NOT NULL," +
                                                                                  "RequestTime DATETIME NOT NULL," +
                                                                                  "ExpiryTime DATETIME NULL," +
                                                                                  "Hostname VARCHAR(1000) NOT NULL," +
                                                                                  "DistinguishedName VARCHAR(5000) NOT NULL," +
                                                                                  "GUID VARCHAR(64) NOT NULL," +
                                                                                  "ContainerID INTEGER NOT NULL," +
                                                                                  "Status INTEGER NOT NULL," +
                                                                                  "Flags INTEGER NOT NULL DEFAULT(0)," +
                                                                                  "Justification VARCHAR(1000) NULL," +
                                                                                  "FOREIGN KEY (RequestorID) REFERENCES User (UserID) ON DELETE CASCADE," +
                                                                                  "FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE" +
                                                                                  "); " +
                                  "CREATE INDEX idx_authreq_requestorid ON AuthorisationRequest(RequestorID); " +
                                  "CREATE INDEX idx_authreq_containerid ON AuthorisationRequest(ContainerID); ";

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Update the authorisation requests table (if necessary)
        /// </summary>
        /// <param name="connection">An opened SQLite connection</param>
        /// <param name="currentVersion">The current database version</param>
        /// <param name="newVersion">The new database version that we're migrating to</param>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            //Add an expiry time column for version 2.0 upgrades
            if (currentVersion < 2 && newVersion == 2)
            {
                // Upgrades to version 2 add the two columns added after the first schema. SQLite's
                // ALTER TABLE can only add a NOT NULL column if it has a default, which is why
                // Flags carries DEFAULT(0); existing rows read back as None.
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE AuthorisationRequest ADD ExpiryTime DATETIME NULL";
                    cmd.ExecuteNonQuery();
                }

                // Runs as a separate command after ExpiryTime is added; if the first ALTER throws,
                // Flags is never added, so a partly upgraded table has ExpiryTime but no Flags.
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE AuthorisationRequest ADD Flags INTEGER NOT NULL DEFAULT(0)";
                    cmd.ExecuteNonQuery();
                }
            }

            //Add indexes for 3.0 upgrades
            if (currentVersion < 3)
            {
                // Any database older than version 3 gets the indexes, including one created fresh
                // through CreateTable at an older version. CREATE INDEX without IF NOT EXISTS
                // throws if an index of the same name is already there.
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_authreq_requestorid ON AuthorisationRequest(RequestorID); " +
                                      "CREATE INDEX idx_authreq_containerid ON AuthorisationRequest(ContainerID); ";
                                      
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Determines if the supplied object if equal to this one (based on the RequestID
        /// </summary>
        /// <param name="obj">The object the compare against</param>
        /// <returns>true if the two objects are the same</returns>
        public override bool Equals(object obj)
        {
            // Equality and hashing use RequestID alone, so two unsaved objects (both RequestID 0)
            // compare equal and share a hash, and a request keeps its identity across reloads even
            // if other fields differ.
            if(obj == null)
                return false;

            AuthorisationRequest request = obj as AuthorisationRequest;

            if(request == null) 
                return false;

            return this.RequestID == request.RequestID;
        }

        /// <summary>
        /// Gets the hash code for this object
        /// </summary>
        /// <returns>The hash code</returns>
        public override int GetHashCode()
        {
            // Must stay consistent with Equals: any field added to the equality check has to be
            // added here too, or hashed collections will misbehave.
            return this.RequestID.GetHashCode();
        }

        /// <summary>
        /// Performs a check to see if the specified user has permission to view any authorisation requests
        /// </summary>
        /// <param name="userId">The ID of the user to check</param>
        /// <returns>true if the user has the RequestAuthorisation or SelfServiceAuthorisation permission</returns>
        public static bool UserIsAuthoriser(long userId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Returns on the first matching row. The LEFT JOIN lets a permission row match
                    // either the user directly (UserContainer.UserID is the user) or a group the
                    // user belongs to (UserContainer.UserID is a GroupID listed for the user in
                    // UserGroup). Each bit mask must match in full, so with $permauth = 16 a
                    // permission value of 48 matches (48 & 16 = 16) but 32 does not.
                    cmd.CommandText = "SELECT ContainerID FROM UserContainer LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID WHERE ( UserContainer.UserID = $userid OR UserGroup.UserID = $userid ) AND ( (UserPermissions & $permauth) = $permauth OR (UserPermissions & $permauthss) = $permauthss ) LIMIT 0,1";

                    cmd.Parameters.AddWithValue("$userid", userId);
                    // Permission bit checked for ordinary request authorisers.
                    cmd.Parameters.AddWithValue("$permauth", 16L);
                    // Permission bit checked for self-service authorisers; a user holding either
                    // bit counts as an authoriser.
                    cmd.Parameters.AddWithValue("$permauthss", 512L);
                    // Any row returned means at least one container grants one of the two bits; no
                    // row means neither bit is held anywhere.
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raise a authorisation request on behalf of the specified user
        /// </summary>
        /// <param name="type">The type of request</param>
        /// <param name="userId">The ID of the user who is raising the request</param>
        /// <param name="hostName">The name of the computer object in AD</param>
        /// <param name="distinguishedName">The DN of the object</param>
        /// <param name="guid">The GUID of the object</param>
        /// <param name="containerId">The ID of the container where the computer is (or where it'll respond when) present</param>
        /// <param name="justification">Optional reason for request (e.g. for auditing)</param>
        /// <param name="isManagedByRequest">True if the requestor is the managedBy user of the computer</param>
        /// <returns>The <see cref="AuthorisationRequest"/> or NULL if it couldn't be created</returns>
        public static AuthorisationRequest Raise(RequestType type, long userId, string hostName, string distinguishedName, string guid, long containerId, string justification = null, bool isManagedByRequest = false)
        {
            // Justification is HTML encoded before storing, so it can be longer than what the user
            // typed; Insert trims it to the column's 1000 character limit afterwards, which may
            // cut an encoded entity in half.
            justification = justification.HTMLEncode();

            // Every new request starts Pending with no flags; RequestID and RequestTime are filled
            // in by Insert, not here.
            AuthorisationRequest r = new AuthorisationRequest() { Type = type, RequestorID = userId, Hostname = hostName, DistinguishedName = distinguishedName, GUID = guid, ContainerID = containerId, Justification = justification, Status = RequestStatus.Pending, Flags = RequestFlags.None };

            // The managedBy marker is the only flag set at creation; notification flags are added
            // later with AddFlag or ToggleFlags.
            if (isManagedByRequest)
                r.Flags |= RequestFlags.RequestFromManagedByComputer;

            // Returns null rather than a half-built object when no row was written, so callers
            // must check for null.
            if (r.Insert())
            {
                return r;
            }
            return null;
        }

        /// <summary>
        /// Checks to see if the specified user has any outstanding requests for this computer
        /// </summary>
        /// <param name="userId">The ID of the user making the request</param>
        /// <param name="computerGuid">The GUID of the computer account</param>
        /// <param name="type">The type of request to check for</param>
        /// <returns>True if this user already had a pending request of this type for the specified computer, false otherwise</returns>
        public static bool UserHasOutstandingRequest(long userId, string computerGuid, RequestType type)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Only Pending rows count, so a user can raise a new request of the same type
                    // once an earlier one is Authorised, Denied or Expired.
                    cmd.CommandText = "SELECT COUNT(RequestID) FROM AuthorisationRequest WHERE RequestorID = $userid AND GUID = $guid AND RequestType = $type AND Status = $statpending";

                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$guid", computerGuid);
                    cmd.Parameters.AddWithValue("$type", (int)type);
                    cmd.Parameters.AddWithValue("$statpending", (int)RequestStatus.Pending);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            // COUNT always yields exactly one row, so the else branch only covers
                            // an unexpected empty result.
                            return reader.SafeGetInt64(0) > 0;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the most recent request (if any) for the specified user and computer
        /// </summary>
        /// <param name="userId">The user ID of the requestor</param>
        /// <param name="guid">The GUID of the computer in AD</param>
        /// <param name="includeResponses">If true, information about the responses for this request will also be loaded.</param>
        /// <param name="type">The type of request to search for</param>
        /// <returns>A <see cref="AuthorisationRequest"/> object or NULL if no request is found</returns>
        public static AuthorisationRequest GetForComputer(long userId, string guid, bool includeResponses, RequestType type)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Skips expired rows and any row whose ExpiryTime has passed but not yet been
                    // marked Expired by ExpireRequests. ORDER BY RequestID DESC picks the newest
                    // matching request, since RequestID is AUTOINCREMENT and grows with each
                    // insert.
                    cmd.CommandText = "SELECT RequestID, RequestType, RequestorID, RequestTime, ExpiryTime, Hostname, DistinguishedName, GUID, ContainerID, Status, Flags, Justification FROM AuthorisationRequest WHERE RequestorID = $userid AND GUID = $guid AND RequestType = $type AND Status <> $statexpired AND ( ExpiryTime IS NULL OR ExpiryTime > $currentTime ) ORDER BY RequestID DESC LIMIT 0,1";

                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$guid", guid);
                    cmd.Parameters.AddWithValue("$type", (int)type);
                    cmd.Parameters.AddWithValue("$statexpired", (int)RequestStatus.Expired);
                    // The cut-off is formatted the same way stored ExpiryTime values are, because
                    // the comparison in SQL is done on the stored text.
                    cmd.Parameters.AddWithValue("$currentTime", DatabaseSettings.DateTimeToDBString(DateTime.UtcNow));
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            // RequestTime is NOT NULL in the schema, so DateTime.MinValue only
                            // appears if the stored value cannot be read as a date.
                            AuthorisationRequest r = new AuthorisationRequest()
                            {
                                RequestID = reader.SafeGetInt64(0),
                                Type = (RequestType)reader.SafeGetInt64(1),
                                RequestorID = reader.SafeGetInt64(2),
                                RequestTime = reader.SafeGetDateTime(3) ?? DateTime.MinValue,
                                ExpiryTime = reader.SafeGetDateTime(4),
                                Hostname = reader.SafeGetString(5),
                                DistinguishedName = reader.SafeGetString(6),
                                GUID = reader.SafeGetString(7),
                                ContainerID = reader.SafeGetInt64(8),
                                Status = (RequestStatus)reader.SafeGetInt64(9),
                                Flags = (RequestFlags)reader.SafeGetInt64(10),
                                Justification = reader.SafeGetString(11)
                            };

                            // Responses stay null unless requested, so code reading them must
                            // allow for null.
                            if (includeResponses)
                                r.Responses = AuthorisationResponse.GetForRequest(r.RequestID, true);

                            return r;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the number of requests that this user can see (pending requests they can authorise plus requests they've made that have been authorised or denied so far)
        /// </summary>
        /// <param name="userId">The ID of the user</param>
        /// <param name="isAdmin">True if the user has the most basic viewer permission for all computer objects, false otherwise</param>
        /// <returns>Number of requests</returns>
        public static long CountForUser(long userId, bool isAdmin)
        { 
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // The inner JOIN means a request with no AuthorisationResponse rows is never
                    // counted, not even for its own requestor or an admin. DISTINCT stops a
                    // request with several responders being counted once per responder. Admins see
                    // every Pending request; others only those where they are a responder. A
                    // requestor sees their own requests only once they are Authorised or Denied.
                    cmd.CommandText = "SELECT COUNT(DISTINCT areq.RequestID) FROM AuthorisationRequest areq JOIN AuthorisationResponse aresp ON aresp.RequestID = areq.RequestID WHERE ( areq.Status = $statPending AND ( $isAdmin = 1 OR aresp.ResponderID = $userid ) ) OR ( ( areq.Status = $statAuth OR areq.Status = $statDenied ) AND areq.RequestorID = $userid ) ";
                    
                    cmd.Parameters.AddWithValue("$userid", userId);
                    // A bool parameter compared with 1 in SQL; this relies on the provider storing
                    // true as 1.
                    cmd.Parameters.AddWithValue("$isAdmin", isAdmin);
                    cmd.Parameters.AddWithValue("$statPending", (int)RequestStatus.Pending);
                    cmd.Parameters.AddWithValue("$statAuth", (int)RequestStatus.Authorised);
                    cmd.Parameters.AddWithValue("$statDenied", (int)RequestStatus.Denied);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            // COUNT always returns a row, so the fallback 0 below is normally
                            // unreachable.
                            return reader.GetInt64(0);
                        }
                    }

                    return 0;
                }
            }
        }

        /// <summary>
        /// Loads a password request for the specified user (i.e. where they are the requestor)
        /// </summary>
        /// <param name="requestId">The ID of the authorisation request</param>
        /// <param name="userId">The ID of the user</param>
        /// <returns>
        /// True if the request was loaded, false if:
        ///     1) The request ID isn't valid
        ///     2) The user isn't allowed to view this password request
        /// </returns>
        public bool LoadForRequestor(long requestId, long userId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Filtering on RequestorID as well as RequestID is what stops one user loading
                    // another user's request by guessing its ID. RequestorDomain and
                    // RequestorUsername are not loaded here and keep their previous values.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.ExpiryTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Flags, areq.Justification FROM AuthorisationRequest areq WHERE areq.RequestID = $reqid AND areq.RequestorID = $userid";
                    
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$reqid", requestId);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        // Fills this object in place; on false the existing field values are left
                        // unchanged.
                        if (reader.Read())
                        {
                            this.RequestID = reader.SafeGetInt64(0);
                            this.Type = (RequestType)reader.SafeGetInt64(1);
                            this.RequestorID = reader.SafeGetInt64(2);
                            this.RequestTime = reader.SafeGetDateTime(3) ?? DateTime.MinValue;
                            this.ExpiryTime = reader.SafeGetDateTime(4);
                            this.Hostname = reader.SafeGetString(5);
                            this.DistinguishedName = reader.SafeGetString(6);
                            this.GUID = reader.SafeGetString(7);
                            this.ContainerID = reader.SafeGetInt64(8);
                            this.Status = (RequestStatus)reader.SafeGetInt64(9);
                            this.Flags = (RequestFlags)reader.SafeGetInt64(10);
                            this.Justification = reader.SafeGetString(11);
                            
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads a password request for the specified user (i.e. where they are a responder)
        /// </summary>
        /// <param name="requestId">The ID of the authorisation request</param>
        /// <param name="userId">The ID of the user</param>
        /// <returns>
        /// True if the request was loaded, false if:
        ///     1) The request ID isn't valid
        ///     2) The user isn't allowed to view this password request
        /// </returns>
        public virtual bool LoadForResponder(long requestId, long userId)
        { 
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // The user must appear as a responder on the request for a row to come back;
                    // requestors who are not also responders cannot use this. DISTINCT folds
                    // duplicate rows from the response join into one.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.ExpiryTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Flags, areq.Justification, User.Domain, User.Username FROM AuthorisationRequest areq JOIN AuthorisationResponse ON AuthorisationResponse.RequestID = areq.RequestID JOIN User ON User.UserID = areq.RequestorID WHERE areq.RequestID = $reqid AND AuthorisationResponse.ResponderID = $userid";
                    
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$reqid", requestId);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        // Loads in place; on false the object keeps whatever it held before.
                        if (reader.Read())
                        {
                            this.RequestID = reader.SafeGetInt64(0);
                            this.Type = (RequestType)reader.SafeGetInt64(1);
                            this.RequestorID = reader.SafeGetInt64(2);
                            this.RequestTime = reader.SafeGetDateTime(3) ?? DateTime.MinValue;
                            this.ExpiryTime = reader.SafeGetDateTime(4);
                            this.Hostname = reader.SafeGetString(5);
                            this.DistinguishedName = reader.SafeGetString(6);
                            this.GUID = reader.SafeGetString(7);
                            this.ContainerID = reader.SafeGetInt64(8);
                            this.Status = (RequestStatus)reader.SafeGetInt64(9);
                            this.Flags = (RequestFlags)reader.SafeGetInt64(10);
                            this.Justification = reader.SafeGetString(11);
                            this.RequestorDomain = reader.SafeGetString(12);
                            this.RequestorUsername = reader.SafeGetString(13);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads a request for where this admin user managed the request
        /// </summary>
        /// <param name="requestId">The ID of the authorisation request</param>
        /// <returns>
        /// True if the request was loaded, false if:
        ///     1) The request ID isn't valid
        /// </returns>
        public virtual bool LoadForAdmin(long requestId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // No responder or requestor filter: any request ID loads, so the caller must
                    // already have checked admin rights. The inner JOIN to User means a request
                    // whose requestor row is gone does not load.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.ExpiryTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Flags, areq.Justification, User.Domain, User.Username FROM AuthorisationRequest areq JOIN User ON User.UserID = areq.RequestorID WHERE areq.RequestID = $reqid";

                    cmd.Parameters.AddWithValue("$reqid", requestId);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            this.RequestID = reader.SafeGetInt64(0);
                            this.Type = (RequestType)reader.SafeGetInt64(1);
                            this.RequestorID = reader.SafeGetInt64(2);
                            this.RequestTime = reader.SafeGetDateTime(3) ?? DateTime.MinValue;
                            this.ExpiryTime = reader.SafeGetDateTime(4);
                            this.Hostname = reader.SafeGetString(5);
                            this.DistinguishedName = reader.SafeGetString(6);
                            this.GUID = reader.SafeGetString(7);
                            this.ContainerID = reader.SafeGetInt64(8);
                            this.Status = (RequestStatus)reader.SafeGetInt64(9);
                            this.Flags = (RequestFlags)reader.SafeGetInt64(10);
                            this.Justification = reader.SafeGetString(11);
                            this.RequestorDomain = reader.SafeGetString(12);
                            this.RequestorUsername = reader.SafeGetString(13);

                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inserts this request object into the database (you won't need to call this if you use <see cref="Raise(RequestType, long, string, string, string, long, string, bool)"/>
        /// </summary>
        /// <returns>True if successful, false if not.</returns>
        public bool Insert()
        {
            //Double check it hasn't been updated so that it's too long - HTMLEncode uses up extra characters
            if (string.IsNullOrWhiteSpace(this.Justification))
            {
                this.Justification = null;
            }
            else if(this.Justification.Length > 1000)
            {
                // 1000 matches the VARCHAR(1000) column size. SQLite does not enforce VARCHAR
                // lengths, so this trim is the only limit.
                this.Justification = this.Justification.Substring(0, 1000);
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // RequestTime comes from SQLite's DATETIME('now'), which is UTC in 'YYYY-MM-DD
                    // HH:MM:SS' form, and the RequestTime property is ignored. ExpiryTime is
                    // always NULL on insert; it is only set the first time the request is used,
                    // through UpdateExpiry.
                    cmd.CommandText = "INSERT INTO AuthorisationRequest (RequestType, RequestorID, RequestTime, ExpiryTime, Hostname, DistinguishedName, GUID, ContainerID, Status, Flags, Justification) VALUES ($type, $requestor, DATETIME('now'), NULL, $hostname, $dn, $guid, $container, $status, $flags, $justification)";
                    
                    // Enum values are narrowed to short; this only holds while every RequestType,
                    // RequestStatus and RequestFlags value fits in 16 bits.
                    cmd.Parameters.AddWithValue("$type", (short)this.Type);
                    cmd.Parameters.AddWithValue("$requestor", this.RequestorID);
                    cmd.Parameters.AddWithValue("$hostname", this.Hostname);
                    cmd.Parameters.AddWithValue("$dn", this.DistinguishedName);
                    cmd.Parameters.AddWithValue("$guid", this.GUID);
                    cmd.Parameters.AddWithValue("$container", this.ContainerID);
                    cmd.Parameters.AddWithValue("$status", (short)this.Status);
                    // The short cast drops any flag above bit 15, so RequestFlags must stay under
                    // 1 << 15.
                    cmd.Parameters.AddWithValue("$flags", (short)this.Flags);
                    cmd.Parameters.AddWithValue("$justification", this.Justification); //Justification should already be HTML encoded

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        // LastInsertRowId belongs to this connection, so it has to be read here,
                        // before the connection is disposed.
                        this.RequestID = connection.LastInsertRowId;
                        return true;
                    }
                    
                    return false;
                }
            }
        }

        /// <summary>
        /// Toggles the authorisation flag for this specified request where the user has not already given a response
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="userId">The ID of the user making the response</param>
        /// <param name="newStatus">The new status for this request. Should be <see cref="RequestStatus.Authorised"/>, <see cref="RequestStatus.Denied"/> or <see cref="RequestStatus.Pending"/></param>
        /// <param name="overwritePermit">Allow overwriting a previous permit for the request (e.g. from another responder)</param>
        /// <param name="overwriteDeny">Allow overwriting a previous deny for the request (e.g. from another responder)</param>
        /// <returns>True if successful, false if not</returns>
        public static bool AuthoriseOrDeny(long requestId, long userId, RequestStatus newStatus, bool overwritePermit, bool overwriteDeny)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                // The status change on the request and the responder's response status are
                // committed together or rolled back together.
                using (SQLiteTransaction trans = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        bool ret = false;

                        using (SQLiteCommand cmd = new SQLiteCommand("", connection, trans))
                        {
                            // The update only applies if the user has a response row on this
                            // request, so non-responders change nothing and get false. An existing
                            // Authorised or Denied status is kept unless the matching overwrite
                            // flag is set. For example, with overwritePermit false, a request
                            // already Authorised will not move to Denied.
                            cmd.CommandText = "UPDATE AuthorisationRequest SET Status = $newstatus WHERE RequestID IN ( SELECT DISTINCT AuthorisationRequest.RequestID FROM AuthorisationRequest JOIN AuthorisationResponse ON AuthorisationResponse.RequestID = AuthorisationRequest.RequestID WHERE AuthorisationRequest.RequestID = $requestid AND AuthorisationResponse.ResponderID = $userId AND ( $overpermit = 1 OR AuthorisationRequest.Status <> $statauth ) AND ( $overdeny = 1 OR AuthorisationRequest.Status <> $statdeny ) )";
                            
                            cmd.Parameters.AddWithValue("$requestid", requestId);
                            cmd.Parameters.AddWithValue("$userId", userId);
                            cmd.Parameters.AddWithValue("$newstatus", (short)newStatus);
                            cmd.Parameters.AddWithValue("$overpermit", overwritePermit ? 1 : 0);
                            cmd.Parameters.AddWithValue("$statauth", (short)RequestStatus.Authorised);
                            cmd.Parameters.AddWithValue("$overdeny", overwriteDeny ? 1 : 0);
                            cmd.Parameters.AddWithValue("$statdeny", (short)RequestStatus.Denied);

                            // Zero rows means the request is missing, the user is not a responder,
                            // or an overwrite was blocked; in each case nothing else is written
                            // and false is returned after the commit.
                            if (cmd.ExecuteNonQuery() > 0)
                            {
                                // A Pending status changes the request but leaves the responder's
                                // own response status as it is.
                                if (newStatus == RequestStatus.Authorised)
                                {
                                    AuthorisationResponse.UpdateStatus(requestId, userId, AuthorisationResponse.Status.Authorised, false, connection, trans);
                                }
                                else if (newStatus == RequestStatus.Denied)
                                {
                                    AuthorisationResponse.UpdateStatus(requestId, userId, AuthorisationResponse.Status.Denied, false, connection, trans);
                                }
                                ret = true;
                            }
                        }
                        // Commits even when no row changed, so the transaction is always closed
                        // before returning.
                        trans.Commit();

                        return ret;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception authorsing/denying requests.", ex);
                        // Any exception from either statement undoes both, so the request and
                        // response statuses never disagree.
                        trans.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Authorise or deny the request, let authoriser override existing authorisations
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="userId">The ID of the requestor</param>
        /// <param name="newStatus">The new status for this request. Should be <see cref="RequestStatus.Authorised"/>, <see cref="RequestStatus.Denied"/> or <see cref="RequestStatus.Pending"/></param>
        /// <param name="overwritePermit">Allow overwriting a previous permit for the request (e.g. from another responder)</param>
        /// <param name="overwriteDeny">Allow overwriting a previous deny for the request (e.g. from another responder)</param>
        /// <returns>True if successful, false if not</returns>
        public static bool AuthoriseOrDenyByAdmin(long requestId, long userId, RequestStatus newStatus, bool overwritePermit, bool overwriteDeny)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteTransaction trans = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        bool ret = false;

                        using (SQLiteCommand cmd = new SQLiteCommand("", connection, trans))
                        {
                            // Same overwrite rules as AuthoriseOrDeny, but with no responder
                            // check, so an admin can act on a request where they have no response
                            // row.
                            cmd.CommandText = "UPDATE AuthorisationRequest SET Status = $newstatus WHERE RequestID IN ( SELECT DISTINCT AuthorisationRequest.RequestID FROM AuthorisationRequest WHERE AuthorisationRequest.RequestID = $requestid AND ( $overpermit = 1 OR AuthorisationRequest.Status <> $statauth ) AND ( $overdeny = 1 OR AuthorisationRequest.Status <> $statdeny ) )";

                            cmd.Parameters.AddWithValue("$requestid", requestId);
                            cmd.Parameters.AddWithValue("$newstatus", (short)newStatus);
                            cmd.Parameters.AddWithValue("$overpermit", overwritePermit ? 1 : 0);
                            cmd.Parameters.AddWithValue("$statauth", (short)RequestStatus.Authorised);
                            cmd.Parameters.AddWithValue("$overdeny", overwriteDeny ? 1 : 0);
                            cmd.Parameters.AddWithValue("$statdeny", (short)RequestStatus.Denied);

                            if (cmd.ExecuteNonQuery() > 0)
                            {
                                if (newStatus == RequestStatus.Authorised)
                                {
                                    // Insert-or-update is used because the admin may not have had
                                    // a response row yet; this records who made the decision.
                                    AuthorisationResponse.InsertOrUpdateStatus(requestId, userId, AuthorisationResponse.Status.Authorised, connection, trans);
                                }
                                else if (newStatus == RequestStatus.Denied)
                                {
                                    AuthorisationResponse.InsertOrUpdateStatus(requestId, userId, AuthorisationResponse.Status.Denied, connection, trans);
                                }
                                ret = true;
                            }
                        }
                        trans.Commit();

                        return ret;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception authorising/denying request.", ex);
                        // Rolls back the request status too if writing the admin's response fails.
                        trans.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the expiry timestamp and status for a request (but only for the first response)
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="ExpiryAfterReadInMins">Optional expiry hint (based on <see cref="AdditionalSettings.ExpiryAfterReadInMins" /> </param>
        /// <returns>True if successful, false if not.</returns>
        public static bool UpdateExpiry(long requestId, int ExpiryAfterReadInMins)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Only sets the expiry if none is set yet (ExpiryTime IS NULL), so the first
                    // use fixes the window and later calls return false without changing anything.
                    // With 0 or fewer minutes the request is marked Expired straight away. With 30
                    // it stays usable until 30 minutes after first use.
                    cmd.CommandText = "UPDATE AuthorisationRequest SET ExpiryTime = $expiryTime, Status = CASE WHEN $expireNow = 1 THEN $statExpired ELSE Status END WHERE RequestID = $requestid AND ExpiryTime IS NULL";

                    // The expiry time is stored even when expiring now, so ExpireRequests and the
                    // aged-request checks still have a timestamp to compare.
                    DateTime useExpiryTime = DateTime.UtcNow;
                    bool expiryNow = true;
                    if (ExpiryAfterReadInMins > 0)
                    {
                        useExpiryTime = useExpiryTime.AddMinutes(ExpiryAfterReadInMins);
                        expiryNow = false;
                    }

                    cmd.Parameters.AddWithValue("$requestid", requestId);
                    cmd.Parameters.AddWithValue("$expiryTime", DatabaseSettings.DateTimeToDBString(useExpiryTime));
                    cmd.Parameters.AddWithValue("$expireNow", expiryNow ? 1 : 0);
                    cmd.Parameters.AddWithValue("$statExpired", (short)RequestStatus.Expired);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Updates the expiry timestamp for the current request object (but only for the first response)
        /// </summary>
        /// <param name="ExpiryAfterReadInMins">Optional expiry hint (based on <see cref="AdditionalSettings.ExpiryAfterReadInMins" /> </param>
        /// <returns>True if successful, false if not.</returns>
        public bool UpdateExpiry(int ExpiryAfterReadInMins)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Unlike the static overload there is no ExpiryTime IS NULL guard: this always
                    // writes the expiry worked out below, and uses the ExpiryTime held on this
                    // object, not whatever is in the database.
                    cmd.CommandText = "UPDATE AuthorisationRequest SET ExpiryTime = $expiryTime, Status = CASE WHEN $expireNow = 1 THEN $statExpired ELSE Status END WHERE RequestID = $requestid";

                    bool expiryNow = true;

                    // With an expiry already set, a positive window keeps the stored time, so
                    // repeated reads do not push the expiry later.
                    if (this.ExpiryTime.HasValue)
                    {
                        //If no expiry after setting is given we'll set it to now - otherwise if it's already set we'll use it
                        if (ExpiryAfterReadInMins <= 0)
                        {
                            //This request has already expired
                            expiryNow = true;
                            this.ExpiryTime = DateTime.UtcNow;
                        }
                        else if (this.ExpiryTime.Value < DateTime.UtcNow)
                        {
                            expiryNow = true;
                        }
                        else
                        {
                            expiryNow = false;
                        }
                    }
                    else
                    {
                        //This is the first time the request has been used - we'll set the time that it'll expire
                        //if no further changes are made

                        this.ExpiryTime = DateTime.UtcNow;
                        // First use starts the window, for example 15 minutes means ExpiryTime =
                        // now + 15 min and Status is left as it is.
                        if (ExpiryAfterReadInMins > 0)
                        {
                            this.ExpiryTime = this.ExpiryTime.Value.AddMinutes(ExpiryAfterReadInMins);
                            expiryNow = false;
                        }
                        else
                        {
                            expiryNow = true;
                        }
                    }

                    cmd.Parameters.AddWithValue("$requestid", this.RequestID);
                    // ExpiryTime always has a value here because every branch above either keeps
                    // or sets it.
                    cmd.Parameters.AddWithValue("$expiryTime", DatabaseSettings.DateTimeToDBString(this.ExpiryTime.Value));
                    cmd.Parameters.AddWithValue("$expireNow", expiryNow ? 1 : 0);
                    cmd.Parameters.AddWithValue("$statExpired", (short)RequestStatus.Expired);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Load the requestor's username and domain and the distinguished name of the computer they are making the request for
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="type">The type of request that the user made</param>
        /// <param name="domain">Their domain</param>
        /// <param name="username">Their username</param>
        /// <param name="computerDN">The distinguished name of the computer</param>
        /// <returns>True if loaded, false if not</returns>
        public static bool LoadRequestorAndComputerDN(long requestId, out AuthorisationRequest.RequestType type, out string domain, out string username, out string computerDN)
        {
            // The out values are set before the query so callers get defined values
            // (ReadPasswordRequest and nulls) when false is returned.
            type = AuthorisationRequest.RequestType.ReadPasswordRequest;
            domain = null;
            username = null;
            computerDN = null;

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // The inner JOIN to User means a request whose requestor no longer exists
                    // returns false.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestType, User.Domain, User.Username, areq.DistinguishedName FROM AuthorisationRequest areq JOIN User ON User.UserID = areq.RequestorID WHERE areq.RequestID = $reqid";

                    cmd.Parameters.AddWithValue("$reqid", requestId);
                    using (var reader = cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            type = (RequestType)reader.SafeGetInt64(0);
                            domain = reader.SafeGetString(1);
                            username = reader.SafeGetString(2);
                            computerDN = reader.SafeGetString(3);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the specified flag to a request
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="flag">The flag to add</param>
        /// <returns>True if successful, false if not.</returns>
        public static bool AddFlag(long requestId, RequestFlags flag)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // A bitwise OR means adding a flag that is already set still counts as a row
                    // updated and returns true; false only means the request ID was not found.
                    cmd.CommandText = "UPDATE AuthorisationRequest SET Flags = Flags | $newflag WHERE RequestID = $requestid";

                    cmd.Parameters.AddWithValue("$requestid", requestId);
                    // Narrowed to short like the other flag writes; flags must stay below bit 16.
                    cmd.Parameters.AddWithValue("$newflag", (short)flag);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Removes the specified flag from a request
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="flag">The flag to remove</param>
        /// <returns>True if successful, false if not.</returns>
        public static bool RemoveFlag(long requestId, RequestFlags flag)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Clearing a flag that is not set still returns true if the request exists.
                    cmd.CommandText = "UPDATE AuthorisationRequest SET Flags = Flags & ~$newflag WHERE RequestID = $requestid";

                    cmd.Parameters.AddWithValue("$requestid", requestId);
                    cmd.Parameters.AddWithValue("$newflag", (short)flag);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Atomically toggles two flags on a request. (Why? Just to reduce the number of DB queries when doing something based on checking the flags)
        /// </summary>
        /// <param name="requestId">The ID of the request</param>
        /// <param name="flagToRemove">A flag to remove</param>
        /// <param name="flagToAdd">A flag to add</param>
        /// <returns>True if successful, false if not.</returns>
        public static bool ToggleFlags(long requestId, RequestFlags flagToRemove, RequestFlags flagToAdd)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // The remove is applied before the add, so if the same flag is passed as both
                    // it ends up set. Done as one UPDATE so no other writer can see the state
                    // between the two changes, for example moving AuthorisationNotificationPending
                    // to AuthorisationNotificationSent.
                    cmd.CommandText = "UPDATE AuthorisationRequest SET Flags = (Flags & ~$flagToRemove) | $flagToAdd WHERE RequestID = $requestid";

                    cmd.Parameters.AddWithValue("$requestid", requestId);
                    cmd.Parameters.AddWithValue("$flagToRemove", (short)flagToRemove);
                    cmd.Parameters.AddWithValue("$flagToAdd", (short)flagToAdd);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Expires all requests that are outstanding
        /// </summary>
        /// <returns>Number of requests expired</returns>
        public static long ExpireRequests()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // This relies on stored ExpiryTime text comparing correctly against
                    // DATETIME('now'), which is 'YYYY-MM-DD HH:MM:SS' in UTC; DateTimeToDBString
                    // has to produce that same format for the comparison to be right. Rows already
                    // Expired are updated again and included in the count.
                    cmd.CommandText = "UPDATE AuthorisationRequest SET Status = $statExpired WHERE ExpiryTime IS NOT NULL AND ExpiryTime < DATETIME('now')";
                    cmd.Parameters.AddWithValue("$statExpired", (short)RequestStatus.Expired);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes all requests that are over the specified age
        /// </summary>
        /// <param name="maxAgeInMinutes">Maximum age before requests are deleted</param>
        /// <param name="includePending">If true, also delete pending requests</param>
        /// <returns>Number of requests deleted</returns>
        public static long DeleteAgedRequests(long maxAgeInMinutes, bool includePending = false)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // RequestTime is written by DATETIME('now') in UTC, so the cut-off is worked
                    // out in UTC too. Pending requests are kept unless includePending is set, so
                    // requests still waiting for a decision are not purged by default.
                    cmd.CommandText = "DELETE FROM AuthorisationRequest WHERE ( $incPending = 1 OR Status <> $pending ) AND RequestTime < $maxAgeCutOff";
                    cmd.Parameters.AddWithValue("$incPending", includePending ? 1 : 0);
                    cmd.Parameters.AddWithValue("$pending", (short)RequestStatus.Pending);

                    // For example, maxAgeInMinutes = 1440 removes requests raised more than a day
                    // ago. A negative value puts the cut-off in the future and removes everything
                    // that matches the status filter.
                    DateTime cutOff = DateTime.UtcNow.AddMinutes(-maxAgeInMinutes);

                    cmd.Parameters.AddWithValue("$maxAgeCutOff", DatabaseSettings.DateTimeToDBString(cutOff));
                    
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes the current request object and any responses
        /// </summary>
        /// <returns>True if successful, false if not.</returns>
        public bool Delete()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Responses are said to go with the request; this depends on a cascading
                    // foreign key defined on the AuthorisationResponse table, which is not set up
                    // here.
                    cmd.CommandText = "DELETE FROM AuthorisationRequest WHERE RequestID = $requestid";
                    cmd.Parameters.AddWithValue("$requestid", this.RequestID);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes the request for the specified user and computer. This operation also deletes any
        /// responses to this request.
        /// </summary>
        /// <param name="requestId">The ID of the AuthorisationRequest</param>
        /// <returns>True if successful, false if not.</returns>
        public static bool Delete(long requestId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "DELETE FROM AuthorisationRequest WHERE RequestID = $requestid";
                    cmd.Parameters.AddWithValue("$requestid", requestId);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the hostname of the computer that this request is for - ready for display via HTML without being exploited via XSS etc.
        /// </summary>
        public string SafeHostName {
            get
            {
                // Encoded on every read; the stored Hostname stays raw, so use this property, not
                // Hostname, when writing into HTML.
                return this.Hostname.HTMLEncode();            
            }
        }

        /// <summary>
        /// Attempts to convert a distinguished name to a common path - e.g. if the DN is CN=Computer,OU=TestOU,DC=example,DC=com it will return example.com/TestOU
        /// It can optionally strip out the name of the computer/hostname (i.e. this is useful when providing information about a 
        /// container object that contains multiple objects, not just a single computer).
        /// This version returns the path HTML encoded for display directly in an administrator's web browser.
        /// 
        /// This function is also available in DomainHelper (in the zentenix.activedirectory library)
        /// </summary>
        /// <param name="stripHostname">Leave the computer name/hostname at the end for information where we want information on the container members</param>
        /// <returns>The fully qualified DNS path as a string</returns>
        public string DistinguishedNameToPath(bool stripHostname = false)
        {
            // Returns null rather than an encoded empty string, so callers must handle null.
            if (string.IsNullOrWhiteSpace(this.DistinguishedName))
            {
                return null;
            }

            // Encoding happens after the path is built, so DN escape characters are turned into a
            // path first and only then made safe for HTML.
            return DomainHelper.DistinguishedNameToPath(this.DistinguishedName, stripHostname).HTMLEncode();
        }
    }
}
