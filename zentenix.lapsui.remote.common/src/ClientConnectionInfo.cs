/*
 * Keeps process-wide connection state for outgoing requests: this endpoint's own unique ID and,
 * for each session ID, the master key and MAC pair agreed by a handshake. Sessions are written by
 * SetSessionData after a handshake and read through GetSession. GetSession treats an entry whose
 * LastUpdate is more than 30 minutes old as gone and deletes it.
 */
using System;
using System.Collections.Concurrent;

namespace zentenix.lapsui.remote.common
{
    public static class ClientConnectionInfo
    {
        /// <summary>
        /// Set by MessageChainHandler's initialise methods and sent as the client ID in each
        /// handshake request.
        /// </summary>
        public static Byte[] UniqueID { get; set; }
        public static ConcurrentDictionary<string, SessionData> Sessions { get; set; }

        static ClientConnectionInfo()
        {
            Sessions = new ConcurrentDictionary<string, SessionData>();
        }

        public static SessionData GetSession(string sessionId)
        {
            if (Sessions.ContainsKey(sessionId))
            {
                // Reads do not refresh LastUpdate; only SetSessionData does, so the window runs
                // from the last key write. For example, an entry written at 10:00 and read at
                // 10:31 gives 31 > 30 and is dropped, while one read at exactly 10:30 is still
                // returned.
                if ((DateTime.Now - Sessions[sessionId].LastUpdate).TotalMinutes > 30)
                {
                    // The keys are cleared on the shared object before removal, so any caller
                    // still holding this SessionData loses them too.
                    Sessions[sessionId].MasterKey = null;
                    Sessions[sessionId].LocalMAC = null;
                    Sessions[sessionId].RemoteMAC = null;
                    Sessions.TryRemove(sessionId, out _);
                    return null;
                }

                return Sessions[sessionId];
            }

            return null;
        }

        public static void SetSessionData(string sessionId, byte[] sharedSecret, byte[] localMac, byte[] remoteMac)
        {
            if (Sessions.ContainsKey(sessionId))
            {
                Sessions[sessionId].MasterKey = sharedSecret;
                Sessions[sessionId].LocalMAC = localMac;
                Sessions[sessionId].RemoteMAC = remoteMac;
                Sessions[sessionId].LastUpdate = DateTime.Now;
            }
            else
            {
                // A new entry takes its LastUpdate from the property initialiser, so both branches
                // start the 30-minute window now.
                Sessions.TryAdd(sessionId, new SessionData() { MasterKey = sharedSecret, LocalMAC = localMac, RemoteMAC = remoteMac });
            }
        }

        /// <summary>
        /// Drops the keys held for the session, so the next message to that host starts with a handshake.
        /// </summary>
        public static void SetSessionData(string sessionId)
        {
            Sessions.TryRemove(sessionId, out _);
        }

        public class SessionData
        {
            public byte[] MasterKey { get; set; }
            public byte[] LocalMAC { get; set; }
            public byte[] RemoteMAC { get; set; }
            public DateTime LastUpdate { get; set; } = DateTime.Now;
        }
    }
}
