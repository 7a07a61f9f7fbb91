/*
 * Reads authorisation requests from the SQLite database, together with the requesting user's
 * domain, username and email. Some queries also bring back the request's container GUID or its
 * full list of responses. Instance Load methods fill the current object from one request:
 * LoadForResponder and LoadWithResponses only find it when userId is its requestor or has a
 * response row on it, while the ForAdmin variants skip that check. Static methods build one new
 * object per row for worker, responder and paged list views, and each paged list has Count methods
 * with the same WHERE conditions and status masks. Each query method opens its own connection,
 * binds values as named parameters and reads columns by ordinal, so every SELECT list must stay in
 * step with the reader code below it.
 */
using zentenix.lapsui.db.common;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite; // System.Data.SQLite.Core

namespace zentenix.lapsui.db.LAPSDB.Security
{
    /// <summary>
    /// Adds two values the base request lacks, plus the queries that fill them. Load methods write
    /// into this instance. Static list methods return fresh instances, one per result row, and
    /// always return a list, never null.
    /// </summary>
    public class AuthorisationRequestWithRequestor : AuthorisationRequest
    {
        /// <summary>
        /// Set only by GetRequestsByStatus and GetRequestsByStatusForAdmin, from ADContainer.GUID
        /// for the request's ContainerID. Every other loader leaves it unset.
        /// </summary>
        public string ContainerGUID { get; set; }

        /// <summary>
        /// Filled only by the four Load methods, from the requestor's User row. The static list
        /// queries do not select an email, so the instances they return leave it unset.
        /// </summary>
        public string RequestorEmail { get; set; }

        /// <summary>
        /// Fills this object and returns true when the request exists and userId is either its
        /// requestor or a responder on it. Otherwise it returns false and leaves every field
        /// untouched. Because AuthorisationResponse is inner-joined, a request with no response
        /// rows is not found, even by its own requestor.
        /// </summary>
        public override bool LoadForResponder(long requestId, long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // DISTINCT collapses the one-row-per-response output of the join. Only request
                    // and requestor columns are selected, so a request with three responses yields
                    // three identical rows that become one. The requestor join is also inner, so a
                    // request whose RequestorID has no User row returns nothing.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Justification, areq.Flags, User.Domain, User.Username, User.Email " +
                                      "FROM AuthorisationRequest areq " +
                                      "JOIN AuthorisationResponse ON AuthorisationResponse.RequestID = areq.RequestID " +
                                      "JOIN User ON User.UserID = areq.RequestorID " +
                                      "WHERE areq.RequestID = $reqid AND ( areq.RequestorID = $userid OR AuthorisationResponse.ResponderID = $userid)";

                    // Named parameters bind by name, so the order of these two calls does not
                    // matter. The single $userid value serves both sides of the OR.
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$reqid", requestId);

                    // SingleResult limits the reader to the first result set, and only its first
                    // row is consumed below.
                    using (SQLiteDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        if (rdr.Read())
                        {
                            // Ordinals 0 to 13 follow the SELECT list exactly, so adding or
                            // reordering a query column means shifting every index after it.
                            // Integer columns are cast straight to the enum types, which never
                            // throws in C#, so an unknown stored number becomes an unnamed enum
                            // value.
                            RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0);
                            Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1);
                            RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2);
                            // A null from the helper is replaced with DateTime.MinValue, so
                            // callers see that value rather than null.
                            RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 3) ?? System.DateTime.MinValue;
                            Hostname = DatabaseHelpers.SafeGetString(rdr, 4);
                            DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 5);
                            GUID = DatabaseHelpers.SafeGetString(rdr, 6);
                            ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 7);
                            Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 8);
                            Justification = DatabaseHelpers.SafeGetString(rdr, 9);
                            Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 10);
                            RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 11);
                            RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 12);
                            RequestorEmail = DatabaseHelpers.SafeGetString(rdr, 13);
                            return true;
                        }
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Admin load by RequestID alone, with no requestor or responder check. When the request
        /// row exists it fills the same fields as LoadForResponder and returns true; otherwise it
        /// returns false.
        /// </summary>
        public override bool LoadForAdmin(long requestId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Both joins are LEFT joins, so the request is still returned when it has no
                    // responses or its requestor has no User row. In the second case the domain,
                    // username and email columns are NULL. The response join adds no selected
                    // column and only multiplies rows, which DISTINCT folds back into one.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Justification, areq.Flags, User.Domain, User.Username, User.Email " +
                                      "FROM AuthorisationRequest areq " +
                                      "LEFT JOIN AuthorisationResponse ON AuthorisationResponse.RequestID = areq.RequestID " +
                                      "LEFT JOIN User ON User.UserID = areq.RequestorID " +
                                      "WHERE areq.RequestID = $reqid";

                    cmd.Parameters.AddWithValue("$reqid", requestId);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        if (rdr.Read())
                        {
                            RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0);
                            Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1);
                            RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2);
                            RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 3) ?? System.DateTime.MinValue;
                            Hostname = DatabaseHelpers.SafeGetString(rdr, 4);
                            DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 5);
                            GUID = DatabaseHelpers.SafeGetString(rdr, 6);
                            ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 7);
                            Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 8);
                            Justification = DatabaseHelpers.SafeGetString(rdr, 9);
                            Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 10);
                            RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 11);
                            RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 12);
                            RequestorEmail = DatabaseHelpers.SafeGetString(rdr, 13);
                            return true;
                        }
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Loads the request plus its full response list when userId is the requestor or any
        /// responder. The access check and the list use separate joins of AuthorisationResponse, so
        /// a responder sees every responder's answer, not only their own. On a fresh object with no
        /// matching row it returns false and leaves Responses as it was.
        /// </summary>
        public bool LoadWithResponses(long requestId, long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // aresp decides access and allresp supplies the list, and their cross product
                    // is filtered and then de-duplicated. With three responses and the requestor
                    // calling, all nine aresp/allresp pairs pass the WHERE; since no aresp column
                    // is selected, DISTINCT leaves three rows, one per response. Responses whose
                    // responder has no User row drop out through the inner respuser join, and rows
                    // arrive oldest response first.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Justification, areq.Flags, requser.Domain AS ReqDomain, requser.Username AS ReqUsername, requser.Email AS ReqEmail, " +
                                        "allresp.ResponseID, allresp.ResponderID, respuser.Domain AS RespDomain, respuser.Username AS RespUsername, allresp.ResponseTime, allresp.ResponseStatus, allresp.Message " +
                                        "FROM AuthorisationRequest areq " +
                                        "JOIN AuthorisationResponse aresp ON aresp.RequestID = areq.RequestID " +
                                        "JOIN AuthorisationResponse allresp ON allresp.RequestID = areq.RequestID " +
                                        "JOIN User requser ON requser.UserID = areq.RequestorID " +
                                        "JOIN User respuser ON respuser.UserID = allresp.ResponderID " +
                                        "WHERE areq.RequestID = $reqid AND ( aresp.ResponderID = $userid OR areq.RequestorID = $userid ) " +
                                        "ORDER BY allresp.ResponseTime ASC";

                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$reqid", requestId);

                    // Read in a loop: every row repeats the request columns and carries one
                    // different response.
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        // Collected locally and assigned to Responses only after the loop, so a
                        // query that returns nothing leaves any existing list in place.
                        List<AuthorisationResponse> respList = new List<AuthorisationResponse>();
                        while (rdr.Read())
                        {
                            // The request columns are identical on every row, so they are copied
                            // from the first row only. This test relies on RequestID starting at
                            // 0. On an object that already holds a RequestID, the stored request
                            // fields are kept and only the responses are replaced.
                            if (RequestID == 0) // haven't loaded request details yet
                            {
                                RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0);
                                Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1);
                                RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2);
                                RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 3) ?? System.DateTime.MinValue;
                                Hostname = DatabaseHelpers.SafeGetString(rdr, 4);
                                DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 5);
                                GUID = DatabaseHelpers.SafeGetString(rdr, 6);
                                ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 7);
                                Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 8);
                                Justification = DatabaseHelpers.SafeGetString(rdr, 9);
                                Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 10);
                                RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 11);
                                RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 12);
                                RequestorEmail = DatabaseHelpers.SafeGetString(rdr, 13);
                            }

                            // Response columns start at ordinal 14, and ResponderUsername reads
                            // ordinal 17, the RespUsername alias. ResponseTime keeps the helper's
                            // result as is, with no MinValue fallback, unlike RequestTime.
                            AuthorisationResponse resp = new AuthorisationResponse()
                            {
                                ResponseID = DatabaseHelpers.SafeGetInt64(rdr, 14),
                                ResponderID = DatabaseHelpers.SafeGetInt64(rdr, 15),
                                ResponderUsername = DatabaseHelpers.SafeGetString(rdr, 17),
                                ResponseTime = DatabaseHelpers.SafeGetDateTime(rdr, 18),
                                ResponseStatus = (AuthorisationResponse.Status)DatabaseHelpers.SafeGetInt64(rdr, 19),
                                Message = DatabaseHelpers.SafeGetString(rdr, 20)
                            };

                            respList.Add(resp);
                        }
                        if (respList.Count > 0) // returned rows
                        {
                            Responses = respList;
                        }

                        // The result depends on RequestID after the loop. That includes a value
                        // set before the call, even when no rows came back.
                        if (RequestID > 0) // loaded request details
                        {
                            return true;
                        }

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Admin form of LoadWithResponses, with the same columns and reading logic but no userId
        /// condition. The aresp join is still inner, so a request with no responses returns false
        /// here, whereas LoadForAdmin would find it.
        /// </summary>
        public bool LoadWithResponsesForAdmin(long requestId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // With no access filter, every aresp row passes, so a request with n responses
                    // produces n×n joined rows. DISTINCT reduces them to n because only the
                    // allresp columns vary. For example, 4 responses give 16 joined rows and 4
                    // list entries.
                    cmd.CommandText = "SELECT DISTINCT areq.RequestID, areq.RequestType, areq.RequestorID, areq.RequestTime, areq.Hostname, areq.DistinguishedName, areq.GUID, areq.ContainerID, areq.Status, areq.Justification, areq.Flags, requser.Domain AS ReqDomain, requser.Username AS ReqUsername, requser.Email AS ReqEmail, " +
                                        "allresp.ResponseID, allresp.ResponderID, respuser.Domain AS RespDomain, respuser.Username AS RespUsername, allresp.ResponseTime, allresp.ResponseStatus, allresp.Message " +
                                        "FROM AuthorisationRequest areq " +
                                        "JOIN AuthorisationResponse aresp ON aresp.RequestID = areq.RequestID " +
                                        "JOIN AuthorisationResponse allresp ON allresp.RequestID = areq.RequestID " +
                                        "JOIN User requser ON requser.UserID = areq.RequestorID " +
                                        "JOIN User respuser ON respuser.UserID = allresp.ResponderID " +
                                        "WHERE areq.RequestID = $reqid ORDER BY allresp.ResponseTime ASC";

                    cmd.Parameters.AddWithValue("$reqid", requestId);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        List<AuthorisationResponse> respList = new List<AuthorisationResponse>();
                        while (rdr.Read())
                        {
                            // Same first-row rule as LoadWithResponses: request fields are written
                            // only while RequestID is still 0.
                            if (RequestID == 0) // haven't loaded request details yet
                            {
                                RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0);
                                Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1);
                                RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2);
                                RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 3) ?? System.DateTime.MinValue;
                                Hostname = DatabaseHelpers.SafeGetString(rdr, 4);
                                DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 5);
                                GUID = DatabaseHelpers.SafeGetString(rdr, 6);
                                ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 7);
                                Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 8);
                                Justification = DatabaseHelpers.SafeGetString(rdr, 9);
                                Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 10);
                                RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 11);
                                RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 12);
                                RequestorEmail = DatabaseHelpers.SafeGetString(rdr, 13);
                            }

                            AuthorisationResponse resp = new AuthorisationResponse()
                            {
                                ResponseID = DatabaseHelpers.SafeGetInt64(rdr, 14),
                                ResponderID = DatabaseHelpers.SafeGetInt64(rdr, 15),
                                ResponderUsername = DatabaseHelpers.SafeGetString(rdr, 17),
                                ResponseTime = DatabaseHelpers.SafeGetDateTime(rdr, 18),
                                ResponseStatus = (AuthorisationResponse.Status)DatabaseHelpers.SafeGetInt64(rdr, 19),
                                Message = DatabaseHelpers.SafeGetString(rdr, 20)
                            };

                            respList.Add(resp);
                        }
                        if (respList.Count > 0) // returned rows
                        {
                            Responses = respList;
                        }

                        if (RequestID > 0) // loaded request details
                        {
                            return true;
                        }

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Counts the responder's own response rows whose ResponseStatus is Pending or Sent. It
        /// counts responses, not distinct requests, and ignores the request's own status and type.
        /// </summary>
        public static long CountPendingForResponder(long responderId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Only AuthorisationResponse is read, with no join to the request or user
                    // tables, so the result does not depend on those rows existing.
                    cmd.CommandText = "SELECT COUNT(resp.ResponseID) " +
                                    "FROM AuthorisationResponse AS resp " +
                                    "WHERE resp.ResponderID = $userid AND ( resp.ResponseStatus = $statpending OR resp.ResponseStatus = $statsent )";
                    cmd.Parameters.AddWithValue("$userid", responderId);
                    // Both statuses are cast to short so they bind as integers, matched against
                    // the stored ResponseStatus numbers.
                    cmd.Parameters.AddWithValue("$statpending", (short)AuthorisationResponse.Status.Pending);
                    cmd.Parameters.AddWithValue("$statsent", (short)AuthorisationResponse.Status.Sent);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleResult))
                    {
                        // COUNT yields one row even when nothing matches, so this returns the
                        // count, including 0. The 0 fallback covers a reader that yields no row.
                        if (rdr.Read())
                            return DatabaseHelpers.SafeGetInt64(rdr, 0);
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Lists requests of one type with request status Pending on which responderId has a
        /// response row, oldest request first. There is no DISTINCT, so the list holds one entry
        /// per matching response row. Status is compared for equality rather than as a bit mask,
        /// the response's own status is ignored, and ExpiryTime, ContainerGUID and RequestorEmail
        /// are left unset.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetPendingForResponder(long responderId, RequestType type)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // This SELECT puts requestor domain and username at ordinals 3 and 4, before
                    // RequestTime, unlike the Load queries. The reader below follows this order.
                    cmd.CommandText = "SELECT req.RequestID, req.RequestType, req.RequestorID, User.Domain, User.Username, req.RequestTime, req.Hostname, req.DistinguishedName, req.GUID, req.ContainerID, req.Status, req.Flags, req.Justification " +
                                    "FROM AuthorisationResponse AS resp " +
                                    "JOIN AuthorisationRequest AS req ON req.RequestID = resp.RequestID " +
                                    "JOIN User ON User.UserID = req.RequestorID " +
                                    "WHERE resp.ResponderID = $responder AND req.RequestType = $reqtype AND req.Status = $statpending " +
                                    "ORDER BY req.RequestTime ASC";

                    cmd.Parameters.AddWithValue("$responder", responderId);
                    // The enums are cast to int so they bind as integer values matching the stored
                    // columns.
                    cmd.Parameters.AddWithValue("$reqtype", (int)type);
                    cmd.Parameters.AddWithValue("$statpending", (int)AuthorisationRequest.RequestStatus.Pending);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        List<AuthorisationRequestWithRequestor> arList = new List<AuthorisationRequestWithRequestor>();
                        while (rdr.Read())
                        {
                            // Builds a new object per row, with ordinals 0 to 12 matching this
                            // query's SELECT order.
                            AuthorisationRequestWithRequestor ar = new AuthorisationRequestWithRequestor()
                            {
                                RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0),
                                Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1),
                                RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2),
                                RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 3),
                                RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 4),
                                RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 5) ?? System.DateTime.MinValue,
                                Hostname = DatabaseHelpers.SafeGetString(rdr, 6),
                                DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 7),
                                GUID = DatabaseHelpers.SafeGetString(rdr, 8),
                                ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 9),
                                Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 10),
                                Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 11),
                                Justification = DatabaseHelpers.SafeGetString(rdr, 12)
                            };
                            arList.Add(ar);
                        }
                        if (arList.Count == 0) // didn't return rows
                        {
                            return new List<AuthorisationRequestWithRequestor>(); // empty Readonly list instead of null
                        }

                        return arList;
                    }
                }
            }
        }

        /// <summary>
        /// Counts distinct requests for the paged list views. A zero userId or responderId switches
        /// that condition off: (userId, 0) counts a requestor's own requests, and (0, responderId)
        /// counts requests with a response row for that responder. validStatus is a mask, and a
        /// request matches when Status &amp; validStatus is non-zero. Requests with no response row
        /// are never counted, because the query starts from AuthorisationResponse.
        /// </summary>
        private static long CountRequestsByStatus(long userId, long responderId, RequestStatus validStatus, string filter = null)
        {
            // ValidateFilter takes the filter by reference and may change it, so the value bound
            // to $filter below is whatever it leaves.
            DatabaseHelpers.ValidateFilter(ref filter);
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // COUNT(DISTINCT req.RequestID) counts each request once even when several
                    // response rows match it. The username and DistinguishedName tests use SQLite
                    // LIKE, which is case-insensitive for ASCII letters by default.
                    cmd.CommandText = "SELECT COUNT(DISTINCT req.RequestID) " +
                                    "FROM AuthorisationResponse AS resp " +
                                    "JOIN AuthorisationRequest AS req ON req.RequestID = resp.RequestID " +
                                    "JOIN User AS requestor ON requestor.UserID = req.RequestorID " +
                                    "WHERE ( $userid = 0 OR req.RequestorID = $userid ) AND ( $responder = 0 OR resp.ResponderID = $responder ) AND (req.Status & $validStatus) > 0 " +
                                    "AND ( $filter IS NULL OR requestor.Username LIKE $filter OR req.DistinguishedName LIKE $filter )";

                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$responder", responderId);
                    cmd.Parameters.AddWithValue("$validStatus", (int)validStatus);
                    // A null filter binds as NULL, which makes the $filter IS NULL test true for
                    // every row, so no name filtering applies.
                    cmd.Parameters.AddWithValue("$filter", filter);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                            return DatabaseHelpers.SafeGetInt64(rdr, 0);
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Admin count across all users and responders. It reads AuthorisationRequest directly with
        /// the same joins as the admin page, so requests without responses are counted too.
        /// </summary>
        private static long CountRequestsByStatusForAdmin(RequestStatus validStatus, string filter = null)
        {
            DatabaseHelpers.ValidateFilter(ref filter);
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The only conditions are the status mask and the optional LIKE filter. The
                    // ADContainer and User joins are inner, so a request whose container or
                    // requestor row is missing is not counted.
                    cmd.CommandText = "SELECT COUNT(DISTINCT req.RequestID) " +
                                    "FROM AuthorisationRequest AS req " +
                                    "JOIN ADContainer ON ADContainer.ContainerID = req.ContainerID " +
                                    "JOIN User AS requestor ON requestor.UserID = req.RequestorID " +
                                    "WHERE (req.Status & $validStatus) > 0 " +
                                    "AND ( $filter IS NULL OR requestor.Username LIKE $filter OR req.DistinguishedName LIKE $filter )";

                    cmd.Parameters.AddWithValue("$validStatus", (int)validStatus);
                    cmd.Parameters.AddWithValue("$filter", filter);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                            return DatabaseHelpers.SafeGetInt64(rdr, 0);
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns one page of distinct requests, newest first. It uses the same zero-means-any
        /// rules for userId and responderId, and the same status mask, as CountRequestsByStatus.
        /// Each item also carries ExpiryTime and its container's GUID.
        /// </summary>
        private static IReadOnlyList<AuthorisationRequestWithRequestor> GetRequestsByStatus(long userId, long responderId, RequestStatus validStatus, string filter = null, long start = 0, long limit = 50)
        {
            // Filter, start and limit are passed by reference to ValidateFilterStartLimit, with
            // 200 as its last argument. The values it leaves are the ones bound to the query.
            DatabaseHelpers.ValidateFilterStartLimit(ref filter, ref start, ref limit, 200);
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // DISTINCT applies before ORDER BY and LIMIT, so a request with several
                    // matching response rows takes one slot on the page rather than several. The
                    // inner ADContainer join drops requests whose ContainerID has no container
                    // row.
                    cmd.CommandText = "SELECT DISTINCT req.RequestID, req.RequestType, req.RequestorID, requestor.Domain, requestor.Username, req.RequestTime, req.ExpiryTime, req.Hostname, req.DistinguishedName, req.GUID, req.ContainerID, req.Status, req.Flags, req.Justification, ADContainer.GUID AS ContainerGUID " +
                                    "FROM AuthorisationResponse AS resp " +
                                    "JOIN AuthorisationRequest AS req ON req.RequestID = resp.RequestID " +
                                    "JOIN ADContainer ON ADContainer.ContainerID = req.ContainerID " +
                                    "JOIN User AS requestor ON requestor.UserID = req.RequestorID " +
                                    "WHERE ( $userid = 0 OR req.RequestorID = $userid ) AND ( $responder = 0 OR resp.ResponderID = $responder ) AND (req.Status & $validStatus) > 0 " +
                                    "AND ( $filter IS NULL OR requestor.Username LIKE $filter OR req.DistinguishedName LIKE $filter ) " +
                                    "ORDER BY req.RequestTime DESC LIMIT $start, $limit ";
                    
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$responder", responderId);
                    cmd.Parameters.AddWithValue("$validStatus", (int)validStatus);
                    cmd.Parameters.AddWithValue("$filter", filter);
                    // LIMIT $start, $limit is SQLite's offset-then-count form. With start 50 and
                    // limit 50 it returns the 51st to 100th request in newest-first order.
                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        List<AuthorisationRequestWithRequestor> arList = new List<AuthorisationRequestWithRequestor>();
                        while (rdr.Read())
                        {
                            // This query has ExpiryTime at ordinal 6, so every later column sits
                            // one ordinal higher than in GetPendingForResponder. ExpiryTime is
                            // stored as the helper returns it, with no MinValue fallback.
                            AuthorisationRequestWithRequestor ar = new AuthorisationRequestWithRequestor()
                            {
                                RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0),
                                Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1),
                                RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2),
                                RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 3),
                                RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 4),
                                RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 5) ?? System.DateTime.MinValue,
                                ExpiryTime = DatabaseHelpers.SafeGetDateTime(rdr, 6),
                                Hostname = DatabaseHelpers.SafeGetString(rdr, 7),
                                DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 8),
                                GUID = DatabaseHelpers.SafeGetString(rdr, 9),
                                ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 10),
                                Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 11),
                                Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 12),
                                Justification = DatabaseHelpers.SafeGetString(rdr, 13),
                                ContainerGUID = DatabaseHelpers.SafeGetString(rdr, 14)
                            };
                            arList.Add(ar);
                        }
                        if (arList.Count == 0) // didn't return rows
                        {
                            return new List<AuthorisationRequestWithRequestor>(); // empty Readonly list instead of null
                        }

                        return arList;
                    }
                }
            }
        }

        /// <summary>
        /// The admin page reads from AuthorisationRequest directly. As in
        /// CountRequestsByStatusForAdmin, requests without responses are included here. The
        /// container and requestor joins are still inner joins.
        /// </summary>
        private static IReadOnlyList<AuthorisationRequestWithRequestor> GetRequestsByStatusForAdmin(RequestStatus validStatus, string filter = null, long start = 0, long limit = 50)
        {
            DatabaseHelpers.ValidateFilterStartLimit(ref filter, ref start, ref limit, 200);
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // With no AuthorisationResponse join, DISTINCT and paging work directly over
                    // requests. The ordering, LIMIT form and column ordinals match
                    // GetRequestsByStatus, so the same reader mapping follows.
                    cmd.CommandText = "SELECT DISTINCT req.RequestID, req.RequestType, req.RequestorID, requestor.Domain, requestor.Username, req.RequestTime, req.ExpiryTime, req.Hostname, req.DistinguishedName, req.GUID, req.ContainerID, req.Status, req.Flags, req.Justification, ADContainer.GUID AS ContainerGUID " +
                                    "FROM AuthorisationRequest AS req " +
                                    "JOIN ADContainer ON ADContainer.ContainerID = req.ContainerID " +
                                    "JOIN User AS requestor ON requestor.UserID = req.RequestorID " +
                                    "WHERE (req.Status & $validStatus) > 0 " +
                                    "AND ( $filter IS NULL OR requestor.Username LIKE $filter OR req.DistinguishedName LIKE $filter ) " +
                                    "ORDER BY req.RequestTime DESC LIMIT $start, $limit ";
                    
                    cmd.Parameters.AddWithValue("$validStatus", (int)validStatus);
                    cmd.Parameters.AddWithValue("$filter", filter);
                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        List<AuthorisationRequestWithRequestor> arList = new List<AuthorisationRequestWithRequestor>();
                        while (rdr.Read())
                        {
                            AuthorisationRequestWithRequestor ar = new AuthorisationRequestWithRequestor()
                            {
                                RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0),
                                Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1),
                                RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2),
                                RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 3),
                                RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 4),
                                RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 5) ?? System.DateTime.MinValue,
                                ExpiryTime = DatabaseHelpers.SafeGetDateTime(rdr, 6),
                                Hostname = DatabaseHelpers.SafeGetString(rdr, 7),
                                DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 8),
                                GUID = DatabaseHelpers.SafeGetString(rdr, 9),
                                ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 10),
                                Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 11),
                                Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 12),
                                Justification = DatabaseHelpers.SafeGetString(rdr, 13),
                                ContainerGUID = DatabaseHelpers.SafeGetString(rdr, 14)
                            };
                            arList.Add(ar);
                        }
                        if (arList.Count == 0) // didn't return rows
                        {
                            return new List<AuthorisationRequestWithRequestor>(); // empty Readonly list instead of null
                        }

                        return arList;
                    }
                }
            }
        }

        /// <summary>
        /// Counts a requestor's own requests that are Pending, Approved or Denied. Expired is not
        /// in this mask, so the set differs from the historical one. A responder of 0 drops the
        /// responder condition, and GetMyRequests uses the same mask.
        /// </summary>
        public static long CountMyRequests(long userId, string filter = null)
        {
            return CountRequestsByStatus(userId, 0, RequestStatus.Pending | RequestStatus.Approved | RequestStatus.Denied, filter);
        }

        /// <summary>
        /// Counts Pending requests, narrowed by requestor, responder or both; 0 for either means
        /// any.
        /// </summary>
        public static long CountPending(long userId, long responderId, string filter = null)
        {
            return CountRequestsByStatus(userId, responderId, RequestStatus.Pending, filter);
        }

        /// <summary>
        /// Counts Pending requests across all users, including requests that have no response rows.
        /// </summary>
        public static long CountPendingForAdmin(string filter = null)
        {
            return CountRequestsByStatusForAdmin(RequestStatus.Pending, filter);
        }

        /// <summary>
        /// Counts finished requests, meaning Approved, Denied or Expired, with the same
        /// zero-means-any rules as CountPending. GetHistorical lists the same set.
        /// </summary>
        public static long CountHistorical(long userId, long responderId, string filter = null)
        {
            return CountRequestsByStatus(userId, responderId, RequestStatus.Approved | RequestStatus.Denied | RequestStatus.Expired, filter);
        }

        /// <summary>
        /// Admin counterpart of CountHistorical: the same three-status mask, with no user or
        /// responder condition.
        /// </summary>
        public static long CountHistoricalForAdmin(string filter = null)
        {
            return CountRequestsByStatusForAdmin(RequestStatus.Approved | RequestStatus.Denied | RequestStatus.Expired, filter);
        }

        /// <summary>
        /// One page of the caller's own requests. The mask and filters match CountMyRequests, the
        /// count for the same view.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetMyRequests(long userId, string filter = null, long start = 0, long limit = 50)
        {
            return GetRequestsByStatus(userId, 0, RequestStatus.Pending | RequestStatus.Approved | RequestStatus.Denied, filter, start, limit);
        }

        /// <summary>
        /// One page of Pending requests. CountPending takes the same userId, responderId and filter
        /// and counts the same set.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetPending(long userId, long responderId, string filter = null, long start = 0, long limit = 50)
        {
            return GetRequestsByStatus(userId, responderId, RequestStatus.Pending, filter, start, limit);
        }

        /// <summary>
        /// One page of Approved, Denied or Expired requests, the set CountHistorical counts.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetHistorical(long userId, long responderId, string filter = null, long start = 0, long limit = 50)
        {
            return GetRequestsByStatus(userId, responderId, RequestStatus.Approved | RequestStatus.Denied | RequestStatus.Expired, filter, start, limit);
        }

        /// <summary>
        /// Admin page of Pending requests, read from AuthorisationRequest directly;
        /// CountPendingForAdmin counts the same set.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetPendingForAdmin(string filter = null, long start = 0, long limit = 50)
        {
            return GetRequestsByStatusForAdmin(RequestStatus.Pending, filter, start, limit);
        }

        /// <summary>
        /// Admin page of finished requests; CountHistoricalForAdmin counts the same set.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetHistoricalForAdmin(string filter = null, long start = 0, long limit = 50)
        {
            return GetRequestsByStatusForAdmin(RequestStatus.Approved | RequestStatus.Denied | RequestStatus.Expired, filter, start, limit);
        }

        /// <summary>
        /// Approved Reset requests with no ExpiryTime set, oldest first. An unset ExpiryTime
        /// appears to mark a reset that has not yet been carried out. The query goes through
        /// AuthorisationResponse with DISTINCT, so a request appears once, and
        /// requests with no response row do not appear.
        /// </summary>
        public static IReadOnlyList<AuthorisationRequestWithRequestor> GetPendingResetOperationsForWorker()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Status is compared with = rather than as a mask, so only a Status exactly
                    // equal to Approved qualifies. No user or responder condition applies, and the
                    // column order matches GetPendingForResponder's reader.
                    cmd.CommandText = "SELECT DISTINCT req.RequestID, req.RequestType, req.RequestorID, User.Domain, User.Username, req.RequestTime, req.Hostname, req.DistinguishedName, req.GUID, req.ContainerID, req.Status, req.Flags, req.Justification " +
                                    "FROM AuthorisationResponse AS resp " +
                                    "JOIN AuthorisationRequest AS req ON req.RequestID = resp.RequestID " +
                                    "JOIN User ON User.UserID = req.RequestorID " +
                                    "WHERE req.RequestType = $resettype AND req.Status = $statauth AND req.ExpiryTime IS NULL " +
                                    "ORDER BY req.RequestTime ASC";

                    // Both enums are cast to int so they bind as integers.
                    cmd.Parameters.AddWithValue("$resettype", (int)RequestType.Reset);
                    cmd.Parameters.AddWithValue("$statauth", (int)AuthorisationRequest.RequestStatus.Approved);

                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        List<AuthorisationRequestWithRequestor> arList = new List<AuthorisationRequestWithRequestor>();
                        while (rdr.Read())
                        {
                            // Ordinals 0 to 12 follow the SELECT. ExpiryTime is not selected, so
                            // it stays at its default even though the query required it to be
                            // NULL.
                            AuthorisationRequestWithRequestor ar = new AuthorisationRequestWithRequestor()
                            {
                                RequestID = DatabaseHelpers.SafeGetInt64(rdr, 0),
                                Type = (RequestType)DatabaseHelpers.SafeGetInt64(rdr, 1),
                                RequestorID = DatabaseHelpers.SafeGetInt64(rdr, 2),
                                RequestorDomain = DatabaseHelpers.SafeGetString(rdr, 3),
                                RequestorUsername = DatabaseHelpers.SafeGetString(rdr, 4),
                                RequestTime = DatabaseHelpers.SafeGetDateTime(rdr, 5) ?? System.DateTime.MinValue,
                                Hostname = DatabaseHelpers.SafeGetString(rdr, 6),
                                DistinguishedName = DatabaseHelpers.SafeGetString(rdr, 7),
                                GUID = DatabaseHelpers.SafeGetString(rdr, 8),
                                ContainerID = DatabaseHelpers.SafeGetInt64(rdr, 9),
                                Status = (RequestStatus)DatabaseHelpers.SafeGetInt64(rdr, 10),
                                Flags = (RequestFlags)DatabaseHelpers.SafeGetInt64(rdr, 11),
                                Justification = DatabaseHelpers.SafeGetString(rdr, 12)
                            };
                            arList.Add(ar);
                        }
                        if (arList.Count == 0) // didn't return rows
                        {
                            return new List<AuthorisationRequestWithRequestor>(); // empty Readonly list instead of null
                        }

                        return arList;
                    }
                }
            }
        }
    }
}
