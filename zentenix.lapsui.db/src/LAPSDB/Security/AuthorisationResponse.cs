using zentenix.lapsui.db.common;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.Security
{
    /// <summary>
    /// LAPSUI Password Authorisation Response
    /// 
    /// The supplied request will be actioned by the specified reponder.
    /// 
    /// Each request maintains a list of responders that will be assessed to find the most appropriate admin credential.
    /// This allows for a chain of responses to be attempted which allows for multiple different admin credentials to be
    /// used to authorise a request.
    /// </summary>
    [DatabaseAttr(2, 3)]
    public class AuthorisationResponse : IDatabaseTable
    {
        #region LAPS User Interface Database Handling

        /// <summary>
        /// Database-specific authorisation response statuses
        /// </summary>
        public enum Status : int
        {
            /// <summary>
            /// Response is pending, will be actioned
            /// </summary>
            Pending = 0,

            /// <summary>
            /// <para>Any pending responses will be marked as having the request sent.</para>
            /// 
            /// <para>This is used for informal notification of a request.</para>
            /// </summary>
            RequestSent = 1,

            /// <summary>
            /// This response is authorised and no further responses should be initiated
            /// </summary>
            Authorised = 2,

            /// <summary>
            /// This response is denied and further responses should be initiated
            /// </summary>
            Denied = 3,

            Sent = RequestSent,
            // zentenix.lapsui.service's spellings
            None = Pending, NotProcessed = Pending, Neutral = RequestSent, SentEmail = RequestSent, Notified = RequestSent,
            Approved = Authorised, AuthorisedAllow = Authorised, Rejected = Denied, AuthorisedDeny = Denied
        }

        /// <summary>
        /// Gets the Response ID
        /// </summary>
        public long ResponseID { get; set; }

        /// <summary>
        /// Gets the Request ID
        /// </summary>
        public long RequestID { get; set; }

        /// <summary>
        /// Gets the Responder ID
        /// </summary>
        public long ResponderID { get; set; }

        /// <summary>
        /// Gets the time of the response.
        /// 
        /// Null indicates not yet responded
        /// </summary>
        public DateTime? ResponseTime { get; set; }

        /// <summary>
        /// Gets the response status
        /// </summary>
        public Status ResponseStatus { get; set; }

        /// <summary>
        /// An optional reason given by the Responder
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The username of the Responder that responded to the request
        /// </summary>
        public string ResponderUsername { get; set; }

        /// <summary>
        /// The email of the Responder that responded to the request
        /// </summary>
        public string ResponderEmail { get; set; }

        /// <summary>
        /// Create the database table for the AuthorisationResponse class
        /// </summary>
        /// <param name="connection">An active SQLiteConnection</param>
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // ResponseTime holds DateTime ticks and stays NULL until the responder answers.
                // UNIQUE (RequestID, ResponderID) allows only one row per responder per request,
                // and the ON CONFLICT upsert in InsertOrUpdateStatus depends on it. Deleting the
                // request or the responder user removes these rows through the cascades.
                command.CommandText = @"CREATE TABLE IF NOT EXISTS AuthorisationResponse 
    (ResponseID INTEGER PRIMARY KEY AUTOINCREMENT, 
     RequestID INTEGER NOT NULL,
     ResponderID INTEGER NOT NULL,
     ResponseTime INTEGER NULL, 
     ResponseStatus INTEGER NOT NULL,
     Message VARCHAR(1000) NOT NULL,
     FOREIGN KEY (RequestID) REFERENCES AuthorisationRequest (RequestID) ON DELETE CASCADE, 
     FOREIGN KEY (ResponderID) REFERENCES User (UserID) ON DELETE CASCADE, 
     UNIQUE (RequestID, ResponderID)); 
    CREATE INDEX idx_authresp_requestid ON AuthorisationResponse(RequestID); 
    CREATE INDEX idx_authresp_responderid ON AuthorisationResponse(ResponderID); ";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates a database table when the IDatabaseTable PatchVersion increases
        /// </summary>
        /// <param name="connection">An open and valid database connection to perform the operations on</param>
        /// <param name="currentVersion">The current patch version of the database tables</param>
        /// <param name="newVersion">The patch version that these updates will bring the table to</param>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Tables created before patch version 2 do not have the two lookup indexes that
            // CreateTable now adds, so they are added here.
            if (currentVersion < 2)
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = @" 
    CREATE INDEX idx_authresp_requestid ON AuthorisationResponse(RequestID); 
    CREATE INDEX idx_authresp_responderid ON AuthorisationResponse(ResponderID); ";
                    command.ExecuteNonQuery();

                }
            }
        }

        /// <summary>
        /// Handles database insert actions for this AuthorisationResponse
        /// </summary>
        /// <returns>True if data is inserted into the database, false on error</returns>
        public bool Insert()
        {
            // Truncate message if required
            if (string.IsNullOrWhiteSpace(this.Message))
            {
                // A blank message is normalised to null so that whitespace-only text is never kept
                // as a reason.
                this.Message = null;
            }
            else if (this.Message.Length > 1000)
            {
                // Keeps the text within the VARCHAR(1000) column size, because SQLite does not
                // enforce the declared length. For example, a 1,200 character message keeps its
                // first 1,000 characters.
                this.Message = this.Message.Substring(0, 1000);
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Need to INSERT
                command.CommandText = @"INSERT INTO AuthorisationResponse(RequestID, ResponderID, ResponseTime, 
                    ResponseStatus, Message) VALUES ($requestId, $responderId, NULL, $statPending, '')";
                command.Parameters.AddWithValue("$requestId", this.RequestID);
                command.Parameters.AddWithValue("$responderId", this.ResponderID);
                command.Parameters.AddWithValue("$statPending", (int)Status.Pending);

                if (command.ExecuteNonQuery() > 0)
                {
                    // LastInsertRowId belongs to this connection, so it must be read before the
                    // connection is disposed.
                    this.ResponseID = connection.LastInsertRowId;
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets a list of all requests and responses for a specified RequestID
        /// </summary>
        /// <param name="requestId">The AuthorisationRequest ID</param>
        /// <param name="onlyResponded">True to only retrieve Authorised or Denied responses.
        /// 
        /// False to include responses that have not yet been responded to.</param>
        /// <returns>List of all AuthorisationResponses for the specified AuthorisationRequest</returns>
        public static IReadOnlyList<AuthorisationResponse> GetForRequest(long requestId, bool onlyResponded = true)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // With $onlyresp = 0 the status test is bypassed and every response for the
                // request is returned. SQLite sorts NULL first in ascending order, so unanswered
                // responses come before answered ones.
                command.CommandText = @"SELECT ResponseID, RequestID, ResponderID, ResponseTime, ResponseStatus, 
Message, User.Username, User.Email FROM AuthorisationResponse 
JOIN User ON User.UserID = AuthorisationResponse.ResponderID 
WHERE RequestID = $requestid AND ( $onlyresp = 0 OR ResponseStatus = $statauth OR ResponseStatus = $statdeny ) 
ORDER BY ResponseTime ASC";
                command.Parameters.AddWithValue("$requestid", requestId);
                command.Parameters.AddWithValue("$onlyresp", onlyResponded ? 1 : 0);
                command.Parameters.AddWithValue("$statauth", (short)Status.Authorised);
                command.Parameters.AddWithValue("$statdeny", (short)Status.Denied);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<AuthorisationResponse> results = new List<AuthorisationResponse>();
                    while (reader.Read())
                    {
                        AuthorisationResponse authRequest = new AuthorisationResponse()
                        {
                            ResponseID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            RequestID = DatabaseHelpers.SafeGetInt64(reader, 1),
                            ResponderID = DatabaseHelpers.SafeGetInt64(reader, 2),
                            ResponseTime = null,
                            ResponseStatus = (Status)DatabaseHelpers.SafeGetInt64(reader, 4),
                            Message = DatabaseHelpers.SafeGetString(reader, 5),
                            ResponderUsername = DatabaseHelpers.SafeGetString(reader, 6),
                            ResponderEmail = DatabaseHelpers.SafeGetString(reader, 7),
                        };

                        // ResponseTime is only set for rows with a stored value, so null still
                        // means not yet responded. The DateTime is built from raw ticks and has
                        // Kind Unspecified, although UpdateStatus writes UTC ticks.
                        if (reader.GetValue(3) != DBNull.Value)
                        {
                            authRequest.ResponseTime = new DateTime(DatabaseHelpers.SafeGetInt64(reader, 3));
                        }

                        results.Add(authRequest);
                    }

                    if (results.Count == 0)
                    {
                        return new List<AuthorisationResponse>();
                    }

                    return results;
                }
            }
        }

        /// <summary>
        /// Gets all pending requests.
        /// </summary>
        /// <returns>List of all pending requests. An empty list if no pending requests exist.</returns>
        public static IReadOnlyList<AuthorisationResponse> GetPending()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The inner join with AuthorisationRequest returns only responses whose request
                // row still exists.
                command.CommandText = @"SELECT resp.ResponseID, resp.RequestID, resp.ResponderID, resp.ResponseTime, resp.ResponseStatus, 
resp.Message, User.Username, User.Email FROM AuthorisationResponse resp 
JOIN AuthorisationRequest req ON req.RequestID = resp.RequestID 
JOIN User ON User.UserID = resp.ResponderID WHERE resp.ResponseStatus = $statpending 
ORDER BY resp.ResponseTime ASC";
                command.Parameters.AddWithValue("$statpending", (int)Status.Pending);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<AuthorisationResponse> results = new List<AuthorisationResponse>();
                    while (reader.Read())
                    {
                        AuthorisationResponse authRequest = new AuthorisationResponse()
                        {
                            ResponseID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            RequestID = DatabaseHelpers.SafeGetInt64(reader, 1),
                            ResponderID = DatabaseHelpers.SafeGetInt64(reader, 2),
                            ResponseTime = DatabaseHelpers.SafeGetDateTime(reader, 3),
                            ResponseStatus = (Status)DatabaseHelpers.SafeGetInt64(reader, 4),
                            Message = DatabaseHelpers.SafeGetString(reader, 5),
                            ResponderUsername = DatabaseHelpers.SafeGetString(reader, 6),
                            ResponderEmail = DatabaseHelpers.SafeGetString(reader, 7)
                        };

                        results.Add(authRequest);
                    }

                    if (results.Count == 0)
                    {
                        return new List<AuthorisationResponse>();
                    }

                    return results;
                }
            }
        }

        /// <summary>
        /// Gets all requests and responders for requests that are pending.
        /// </summary>
        /// <returns>Dictionary that matches responder mail address to a list of all pending responses for requests.
        /// 
        /// Returns empty dictionary if no pending requests exist.</returns>
        public static IReadOnlyDictionary<string, List<AuthorisationRequest>> GetPendingForSending()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The query returns one row per pending response. A request waiting on several
                // responders therefore appears once in the list of each responder's email. Rows
                // are grouped by requestor username and then ordered by response time.
                command.CommandText = @"SELECT userresp.Email, 
resp.RequestID, 
req.RequestorID, 
userreq.Username AS reqUsername, 
req.Hostname, 
req.Justification, 
req.RequestTime,
req.DistinguishedName 
FROM AuthorisationResponse resp 
JOIN AuthorisationRequest req ON req.RequestID = resp.RequestID 
JOIN User AS userreq ON userreq.UserID = req.RequestorID
JOIN User AS userresp ON userresp.UserID = resp.ResponderID
WHERE resp.ResponseStatus = $statpending 
ORDER BY userreq.Username ASC, resp.ResponseTime ASC";
                command.Parameters.AddWithValue("$statpending", (int)Status.Pending);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    Dictionary<string, List<AuthorisationRequest>> results = new Dictionary<string, List<AuthorisationRequest>>();
                    while (reader.Read())
                    {
                        // The responder email is the dictionary key, so all pending requests for
                        // responders who share an address go into one list.
                        string email = DatabaseHelpers.SafeGetString(reader, 0);
                        if (!results.ContainsKey(email))
                        {
                            results.Add(email, new List<AuthorisationRequest>());
                        }

                        AuthorisationRequest authRequest = new AuthorisationRequest()
                        {
                            RequestID = DatabaseHelpers.SafeGetInt64(reader, 1),
                            RequestorID = DatabaseHelpers.SafeGetInt64(reader, 2),
                            RequestorUsername = DatabaseHelpers.SafeGetString(reader, 3),
                            Hostname = DatabaseHelpers.SafeGetString(reader, 4),
                            Justification = DatabaseHelpers.SafeGetString(reader, 5),
                            RequestTime = DatabaseHelpers.SafeGetDateTimeNN(reader, 6),
                            DistinguishedName = DatabaseHelpers.SafeGetString(reader, 7)
                        };

                        // Rows are appended in query order, so each list keeps the ordering from
                        // the ORDER BY clause.
                        results[email].Add(authRequest);
                    }

                    if (results.Count == 0)
                    {
                        return new Dictionary<string, List<AuthorisationRequest>>();
                    }

                    return results;
                }
            }
        }

        /// <summary>
        /// Gets all requests and responses that have been completed and for which there is no expiry timestamp
        /// This should only return instances that are in the following states:
        /// 
        /// Status | ResponseCount | AuthCount | Flags
        /// -----------------------------------------
        ///  Auth  |  r >  0       |  a >= 0   | Bit 0:normal, Bit 3:last-resp
        ///  Deny  |  r >  0       |  a = 0    | Bit 0:normal, Bit 3:last-resp
        /// 
        /// </summary>
        /// <returns>List of all already-responded requests with their requestor details.
        /// 
        /// Returns empty list if no records to be sent exist.</returns>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetPendingNotificationsForWorker()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The join goes through AuthorisationResponse, so DISTINCT keeps each request to a
                // single row even when it has several responses. Only requests that are finally
                // Authorised or Denied, have no ExpiryTime and have the Pending flag set are returned.
                command.CommandText = @"SELECT DISTINCT req.RequestID, 
req.RequestType, 
req.RequestorID, 
req.RequestTime,
req.Hostname,
req.DistinguishedName,
req.GUID,
req.ContainerID,
req.Status,
req.Flags,
req.Justification,
User.Domain, 
User.Username,
User.Email
FROM AuthorisationResponse AS resp 
JOIN AuthorisationRequest AS req ON req.RequestID = resp.RequestID 
JOIN User ON User.UserID = req.RequestorID
WHERE ( req.Status = $statauth OR req.Status = $statdenied) AND req.ExpiryTime IS NULL AND (req.Flags & $flagpending) = $flagpending
ORDER BY req.RequestTime ASC";
                command.Parameters.AddWithValue("$statauth", (int)AuthorisationRequest.RequestStatus.Authorised);
                command.Parameters.AddWithValue("$statdenied", (int)AuthorisationRequest.RequestStatus.Denied);
                // The bitmask test requires every bit of the Pending flag to be set, so other flag
                // bits may also be present.
                command.Parameters.AddWithValue("$flagpending", (int)AuthorisationRequest.RequestFlags.Pending);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    List<AuthorisationRequestWithRequestor> results = new List<AuthorisationRequestWithRequestor>();
                    while (reader.Read())
                    {
                        AuthorisationRequestWithRequestor authRequest = new AuthorisationRequestWithRequestor()
                        {
                            RequestID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            Type = (AuthorisationRequest.RequestType)DatabaseHelpers.SafeGetInt64(reader, 1),
                            RequestorID = DatabaseHelpers.SafeGetInt64(reader, 2),
                            RequestTime = DatabaseHelpers.SafeGetDateTime(reader, 3) ?? DateTime.MinValue,
                            Hostname = DatabaseHelpers.SafeGetString(reader, 4),
                            DistinguishedName = DatabaseHelpers.SafeGetString(reader, 5),
                            GUID = DatabaseHelpers.SafeGetString(reader, 6),
                            ContainerID = DatabaseHelpers.SafeGetInt64(reader, 7),
                            Status = (AuthorisationRequest.RequestStatus)DatabaseHelpers.SafeGetInt64(reader, 8),
                            Flags = (AuthorisationRequest.RequestFlags)DatabaseHelpers.SafeGetInt64(reader, 9),
                            Justification = DatabaseHelpers.SafeGetString(reader, 10),
                            RequestorDomain = DatabaseHelpers.SafeGetString(reader, 11),
                            RequestorUsername = DatabaseHelpers.SafeGetString(reader, 12),
                            RequestorEmail = DatabaseHelpers.SafeGetString(reader, 13),
                        };

                        results.Add(authRequest);
                    }

                    if (results.Count == 0)
                    {
                        return new List<AuthorisationRequestWithRequestor>();
                    }

                    return results;
                }
            }
        }

        /// <summary>
        /// Marks all requested AuthorisationResponses as having been sent
        /// </summary>
        /// <param name="requestIdList">Array of RequestIDs</param>
        /// <returns>True if records updated, false on error</returns>
        public static bool MarkAsRequestEmailSent(long[] requestIdList)
        {
            // A null or empty list leaves the database unchanged and counts as success.
            if ((requestIdList == null) || (requestIdList.Length == 0))
            {
                return true;
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // Only rows that are still Pending move to RequestSent, so responses that are
                // already authorised or denied keep their status.
                command.CommandText = @"UPDATE AuthorisationResponse SET ResponseStatus = $statSent WHERE ResponseStatus = $statPending AND RequestID IN ( ";

                bool first = true;
                // One numbered parameter is added per ID so that no value is written into the SQL
                // text. For example, IDs [5, 9] produce "IN ( $var_0, $var_1 )".
                for (int i=0; i < requestIdList.Length; i++)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        command.CommandText += ", ";
                    }
                    command.CommandText += string.Format("$var_{0}", i);
                    command.Parameters.AddWithValue(string.Format("$var_{0}", i), requestIdList[i]);
                }
                command.CommandText += " )";

                command.Parameters.AddWithValue("$statSent", (int)Status.RequestSent);
                command.Parameters.AddWithValue("$statPending", (int)Status.Pending);

                // Returns false when no Pending row matched, even though the call itself
                // succeeded.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Updates authorisation responses as requested
        /// </summary>
        /// <param name="requestIdList">Array of Request IDs for all responses to be updated</param>
        /// <param name="responderId">The responder ID</param>
        /// <param name="newStatus">The new AuthorisationResponse state. Must not be Pending state</param>
        /// <param name="applyToAllResponsesForRequest">True if this update is to be applied to all responses related to specified Request</param>
        /// <param name="message">Optional short string explaining reason for change of state. Ignored if null or empty string</param>
        /// <returns>True if records updated</returns>
        public static bool UpdateStatus(long[] requestIdList, long responderId, Status newStatus, bool applyToAllResponsesForRequest, string message = null)
        {
            // This becomes false if any single request updates no rows, but the updates that did
            // succeed are still committed.
            bool retVal = true;
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteTransaction sqlTransaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // All requests share one transaction, so an exception rolls back the whole
                    // batch, including requests that were already processed.
                    foreach (long requestId in requestIdList)
                    {
                        if (!UpdateStatus(requestId, responderId, newStatus, applyToAllResponsesForRequest, connection, sqlTransaction, message))
                        {
                            retVal = false;
                        }
                    }

                    sqlTransaction.Commit();
                }
                catch (Exception ex)
                {
                    retVal = false;
                    zentenix.log.Log.WriteException("Exception updating Authorisation Responses. Attempting to roll back changes.", ex);
                    sqlTransaction.Rollback();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Updates an authorisation response
        /// </summary>
        /// <param name="requestId">Request ID of item to update</param>
        /// <param name="responderId">Responder ID of item to update</param>
        /// <param name="newStatus">The new AuthorisationResponse state. Must not be Pending state</param>
        /// <param name="applyToAllResponsesForRequest">True if this update is to be applied to all responses related to specified Request</param>
        /// <param name="connection">An active SQL Connection</param>
        /// <param name="transaction">An active transaction</param>
        /// <param name="message">Optional short string explaining reason for change of state. Ignored if NULL or empty string</param>
        /// <returns>True if record updated</returns>
        internal static bool UpdateStatus(long requestId, long responderId, Status newStatus, bool applyToAllResponsesForRequest, SQLiteConnection connection, SQLiteTransaction transaction, string message = null)
        {
            // Set the status
            if (newStatus == Status.Pending)
            {
                // Only Authorised and Denied are allowed here. RequestSent is set only through
                // MarkAsRequestEmailSent, which changes Pending rows alone.
                throw new ArgumentException("Cannot change Authorisation Responses back to Pending status.");
            }

            if (newStatus == Status.RequestSent)
            {
                throw new ArgumentException("Cannot change Authorisation Responses to RequestSent status, use MarkAsRequestEmailSent instead.");
            }

            // Truncate message if required
            if (string.IsNullOrWhiteSpace(message))
            {
                // A null message reaches COALESCE below and leaves the stored message unchanged.
                message = null;
            }
            else if (message.Length > 1000)
            {
                // Limits the message to the 1,000 character column size, for example 1,500
                // characters become 1,000.
                message = message.Substring(0, 1000);
            }

            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                // Set time if it is an auth or deny operation. If other operation then preserve current timestamp.
                command.CommandText = "UPDATE AuthorisationResponse SET ResponseStatus = $newStatus, ResponseTime = COALESCE($respTime, ResponseTime), Message = COALESCE($message, Message) " +
                    "WHERE RequestID = $requestid AND ($applyall = 1 OR ResponderID = $responder)";
                object updateResponseTime = DBNull.Value;
                if (newStatus == Status.Authorised || newStatus == Status.Denied)
                {
                    // UTC ticks are stored so that the ordering by ResponseTime does not depend on
                    // the server's time zone.
                    updateResponseTime = DateTime.UtcNow.Ticks;
                }

                command.Parameters.AddWithValue("$requestid", requestId);
                command.Parameters.AddWithValue("$responder", responderId);
                command.Parameters.AddWithValue("$newStatus", (int)newStatus);
                command.Parameters.AddWithValue("$respTime", updateResponseTime);
                command.Parameters.AddWithValue("$message", message);
                command.Parameters.AddWithValue("$applyall", applyToAllResponsesForRequest ? 1 : 0);

                // Returns false when no row matched, for example when the responder has no
                // response row for this request and applyToAllResponsesForRequest is false.
                return command.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// Inserts (or updates) an authorisation response for a responder without pending response(s)
        /// </summary>
        /// <remarks>
        /// Used to notify users that they may be able to grant privilege escalation permission for
        /// scenarios where no responders already exist.
        /// </remarks>
        /// <param name="requestIdList">Request IDs of items to insert if no items already exists</param>
        /// <param name="responderId">Responder ID of responder to insert/update</param>
        /// <param name="newStatus">The new AuthorisationResponse state. Must not be Pending or RequestSent state</param>
        /// <param name="message">Optional short string explaining reason for change of state. Ignored if NULL or empty string</param>
        /// <returns>True if record updated</returns>
        public static bool InsertOrUpdateStatus(long[] requestIdList, long responderId, Status newStatus, string message = null)
        {
            bool retVal = true;
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteTransaction sqlTransaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
            {
                try
                {
                    // Each request runs in the shared transaction, so an exception discards every
                    // insert and update in the batch.
                    foreach (long requestId in requestIdList)
                    {
                        if (!InsertOrUpdateStatus(requestId, responderId, newStatus, connection, sqlTransaction, message))
                        {
                            retVal = false;
                        }
                    }

                    sqlTransaction.Commit();
                }
                catch (Exception ex)
                {
                    retVal = false;
                    zentenix.log.Log.WriteException("Exception updating Authorisation Responses. Attempting to roll back changes.", ex);
                    sqlTransaction.Rollback();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Inserts (or updates) an authorisation response for a responder without pending response(s)
        /// </summary>
        /// <remarks>
        /// Used to notify users that they may be able to grant privilege escalation permission for
        /// scenarios where no responders already exist.
        /// </remarks>
        /// <param name="requestId">Request ID of item to insert if no item already exists</param>
        /// <param name="responderId">Responder ID of responder to insert/update</param>
        /// <param name="newStatus">The new AuthorisationResponse state. Must not be Pending or RequestSent state</param>
        /// <param name="connection">An active SQL Connection</param>
        /// <param name="transaction">An active transaction</param>
        /// <param name="message">Optional short string explaining reason for change of state. Ignored if NULL or empty string</param>
        /// <returns>True if record updated</returns>
        internal static bool InsertOrUpdateStatus(long requestId, long responderId, Status newStatus, SQLiteConnection connection, SQLiteTransaction transaction, string message = null)
        {
            // Validate
            if (newStatus == Status.Pending)
            {
                // Only final statuses can be written here, because this path always stamps a
                // ResponseTime.
                throw new ArgumentException("Cannot change Authorisation Responses back to Pending status.");
            }

            if (newStatus == Status.RequestSent)
            {
                throw new ArgumentException("Do not use this method to update to Request Sent status.");
            }

            // Set default message
            if (string.IsNullOrWhiteSpace(message))
            {
                // The Message column is NOT NULL, so a missing reason is stored as an empty string
                // instead of null.
                message = "";
            }

            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                // Relies on the UNIQUE (RequestID, ResponderID) constraint. An existing row for
                // this responder is overwritten with the new status, time and message, and any
                // other row causes a new one to be inserted.
                command.CommandText = @"INSERT INTO AuthorisationResponse 
    (RequestID, ResponderID, ResponseTime, ResponseStatus, Message)
    VALUES ($requestid, $responder, $respTime, $newStatus, $message)
    ON CONFLICT (RequestID, ResponderID) 
    DO UPDATE SET ResponseTime = excluded.ResponseTime, ResponseStatus = excluded.ResponseStatus, 
    Message = excluded.Message";
                command.Parameters.AddWithValue("$requestid", requestId);
                command.Parameters.AddWithValue("$responder", responderId);
                command.Parameters.AddWithValue("$newStatus", (int)newStatus);
                // Unlike UpdateStatus, this always sets the current UTC time, so an earlier
                // response time is replaced.
                command.Parameters.AddWithValue("$respTime", DateTime.UtcNow.Ticks);
                command.Parameters.AddWithValue("$message", message);

                return command.ExecuteNonQuery() > 0;
            }
        }

        #endregion // LAPS User Interface Database Handling
    }
}
