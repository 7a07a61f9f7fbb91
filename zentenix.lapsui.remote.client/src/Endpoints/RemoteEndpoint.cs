/*
 * Describes a known remote host, reached by URI or by IP address, and holds a process-wide
 * registry of hosts in a static concurrent dictionary keyed by unique ID. ClientManager looks
 * hosts up by ID or by public key. It throws KeyNotFoundException when nothing matches, and
 * RequestNewSession catches that exception to answer Unauthorized.
 */
using System;
using System.Collections.Generic;
using zentenix.log;
using System.Net;

namespace zentenix.lapsui.remote.client.Endpoints
{
    public class RemoteEndpoint : EndpointBase
    {
        public string IPAddress { get; set; }

        public bool DynamicIP { get; set; }

        public string URI { get; set; }

        public DateTime DateRegistered { get; set; }

        public DateTime? LastSeen { get; set; }

        public string PublicKey { get; set; }

        public DateTime PublicKeyDate { get; set; }


        public RemoteEndpoint() : base() { }
    }






    /// <summary>
    /// Implements access and organizational routines for perceived remote hosts.
    /// </summary>
    static class ClientManager
    {
        /// <summary>
        /// Gets a <see cref="RemoteEndpoint"/> matching the specified uniqueId.
        /// </summary>
        /// <param name="uniqueId"></param>
        /// <returns></returns>
        public static RemoteEndpoint GetRemoteEndpoint(string uniqueId)
        {
            if (!Clients.ContainsKey(uniqueId))
            {
                throw new System.Collections.Generic.KeyNotFoundException(
                    string.Format("A Client with the unique ID '{0}' could not be found.", uniqueId));
            }
            return Clients[uniqueId];
        }

        /// <summary>
        /// Gets a <see cref="RemoteEndpoint"/> matching the specified public key.
        /// </summary>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        public static RemoteEndpoint GetRemoteEndpointByPublicKey(string publicKey)
        {
            foreach(var item in Clients)
            {
                // Compares keys ignoring case and returns the first match in enumeration order. An
                // entry with a null key matches only a null argument.
                if(string.Compare(item.Value.PublicKey, publicKey, true) == 0)
                {
                    return item.Value;
                }
            }
            // Reached whenever no entry has the key, including when the registry is empty.
            throw new System.Collections.Generic.KeyNotFoundException(
                    string.Format("A Client with the public key {0} could not be found.", publicKey));
        }

        private static System.Collections.Concurrent.ConcurrentDictionary<string, RemoteEndpoint> 
            Clients = new System.Collections.Concurrent.ConcurrentDictionary<string, RemoteEndpoint>();

    }
}
