/*
 * Keeps in-memory access requests for each username in a static dictionary shared by all callers.
 * AddRequest reuses a user's existing request for the same computer GUID or creates a new one and
 * returns its request GUID. UpdateAccessRequest later records the response, its message and its
 * expiry on that request. Expired requests are pruned only when AddRequest runs for the same user.
 */
using System;
using System.Collections.Generic;

namespace zentenix.lapsui.service.WebRequestHandler.AccessRequest
{
    /// <summary>
    /// Each request gets a new random GUID and a UTC creation time. The response fields stay null
    /// or false until UpdateAccessRequest fills them.
    /// </summary>
    class AccessRequest
    {
        public string RequestGUID { get; set; }
        public string ContainerGUID { get; set; }
        public string ComputerGUID { get; set; }
        public string Hostname { get; set; }
        public DateTime RequestTime { get; private set; }
        public DateTime? ResponseTime { get; set; }
        public bool Granted { get; set; }
        public string Message { get; set; }
        public DateTime? ExpiryTime { get; set; }

        public AccessRequest(string containerGuid, string computerGuid, string hostname)
        {
            RequestGUID = Guid.NewGuid().ToString();
            ContainerGUID = containerGuid;
            ComputerGUID = computerGuid;
            Hostname = hostname;
            RequestTime = DateTime.UtcNow;
            ResponseTime = null;
            Granted = false;
            Message = null;
            ExpiryTime = null;
        }
    }

    /// <summary>
    /// Access request handler for the temporary access implementation.
    /// </summary>
    static class AccessRequestHandler
    {
        /// <summary>
        /// Keys use the default string comparer, which is case-sensitive, so usernames that differ
        /// only in case get separate lists.
        /// </summary>
        private static Dictionary<string, AccessRequestList> UserAccessRequests = new Dictionary<string, AccessRequestList>();

        /// <summary>
        /// Returns the GUID of any unexpired request for the computer, even one already granted or
        /// denied. A request without an ExpiryTime is never pruned, so it keeps being returned.
        /// </summary>
        public static string AddRequest(string username, string containerGuid, string computerGuid, string hostname)
        {
            if (UserAccessRequests.ContainsKey(username))
            {
                /// Opportunistic cleanup of the user's requests before retrieving for the given
                /// computer, if it exists.
                UserAccessRequests[username].RemoveExpired();
                // Pruning first means an expired request is replaced by a fresh one instead of
                // being reused.
                AccessRequest request = UserAccessRequests[username].FindByComputerGUID(computerGuid);
                if (request != null)
                {
                    return request.RequestGUID;
                }

                AccessRequest newRequest = new AccessRequest(containerGuid, computerGuid, hostname);
                UserAccessRequests[username].Add(newRequest);
                return newRequest.RequestGUID;
            }

            AccessRequestList requestsList = new AccessRequestList();
            UserAccessRequests.Add(username, requestsList);

            AccessRequest req = new AccessRequest(containerGuid, computerGuid, hostname);
            UserAccessRequests[username].Add(req);
            return req.RequestGUID;
        }

        /// <summary>
        /// The lookup is limited to the given user's list, so a request GUID that belongs to
        /// another user returns false.
        /// </summary>
        public static bool UpdateAccessRequest(string username, string requestGuid, bool granted, string message, DateTime? expiry)
        {
            if (!UserAccessRequests.ContainsKey(username))
            {
                return false;
            }

            AccessRequest request = UserAccessRequests[username].FindByRequestGUID(requestGuid);
            if (request == null)
            {
                return false;
            }

            request.ResponseTime = DateTime.UtcNow;
            request.Granted = granted;
            request.Message = message;
            request.ExpiryTime = expiry;
            return true;
        }
    }

    class AccessRequestList : List<AccessRequest>
    {
        public AccessRequest FindByComputerGUID(string computerGUID)
        {
            if (Count == 0)
            {
                return null;
            }

            foreach (AccessRequest request in this)
            {
                // The comparison ignores case, and the first matching request in insertion order
                // is returned.
                if (String.Compare(request.ComputerGUID, computerGUID, true) == 0)
                {
                    return request;
                }
            }

            return null;
        }

        public AccessRequest FindByRequestGUID(string requestGuid)
        {
            if (Count == 0)
            {
                return null;
            }

            foreach (AccessRequest request in this)
            {
                if (String.Compare(request.RequestGUID, requestGuid, true) == 0)
                {
                    return request;
                }
            }

            return null;
        }

        /// <summary>
        /// Loop through the list and remove requests that have expired.
        /// </summary>
        public void RemoveExpired()
        {
            // The loop runs backwards so that RemoveAt shifts only entries that were already
            // checked. For example, with three entries, removing index 1 still leaves index 0 to
            // be checked next.
            for (int i = Count - 1; i >= 0; i--)
            {
                // Requests with no expiry set, such as ones still awaiting a response, are kept.
                if (this[i].ExpiryTime.HasValue)
                {
                    if (this[i].ExpiryTime.Value < DateTime.UtcNow)
                    {
                        RemoveAt(i);
                    }
                }
            }
        }
    }
}
