/*
 * Registry of known remote peers, keyed by the Base64 text of their unique ID, each holding a
 * public key and a URI. MessageChainHandler fills it at start-up. SendMessage then finds a peer by
 * URI to get the public key that the handshake encrypts to.
 */
using System;
using System.Collections.Concurrent;

using zentenix.system.Security;

namespace zentenix.lapsui.remote.common
{
    public static class ClientStore
    {
        static readonly ConcurrentDictionary<string, ClientStoreItem> clientStore = new ConcurrentDictionary<string, ClientStoreItem>();

        public static void AddClient(byte[] uniqueId, string publicKey, string remoteUri)
        {
            string lookupKey = Encryption.BytesToBase64String(uniqueId);

            // Either branch leaves one item per ID. Re-adding an ID replaces the whole item and
            // drops any MasterKey or MessageAuthenticationCode it held.
            if (clientStore.ContainsKey(lookupKey))
            {
                clientStore[lookupKey] = new ClientStoreItem() { UniqueID = uniqueId, PublicKey = publicKey, ClientUri = remoteUri };
            }
            else
            {
                clientStore.TryAdd(lookupKey, new ClientStoreItem() { UniqueID = uniqueId, PublicKey = publicKey, ClientUri = remoteUri });
            }
        }

        public static ClientStoreItem GetClient(byte[] uniqueId)
        {
            string lookupKey = Encryption.BytesToBase64String(uniqueId);

            if (!clientStore.ContainsKey(lookupKey))
            {
                return null;
            }

            return clientStore[lookupKey];
        }

        public static ClientStoreItem GetClientByRemoteUri(string uri)
        {
            // Linear scan with a case-insensitive comparison. If several items share a URI,
            // whichever the dictionary enumerates first is returned.
            foreach (var item in clientStore)
            {
                if (String.Compare(uri, item.Value.ClientUri, true) == 0)
                {
                    return item.Value;
                }
            }

            return null;
        }

        public class ClientStoreItem
        {
            internal const int MAX_MASTER_KEY_AGE_IN_MINS = 30;
            byte[] _masterKey;

            public byte[] UniqueID { get; set; }
            public string PublicKey { get; set; }
            public string ClientUri { get; set; }
            public byte[] MasterKey
            {
                get
                {
                    // Expiry is checked lazily on read: a key set at 10:00 has MasterKeyExpiry
                    // 10:30, and a read at 10:31 clears it. Clearing goes through the setter,
                    // which also pushes MasterKeyExpiry on by 30 minutes while the key stays null.
                    if (_masterKey != null)
                    {
                        if (DateTime.Now > MasterKeyExpiry)
                        {
                            MasterKey = null;
                        }
                    }
                    return _masterKey;
                }
                set
                {
                    _masterKey = value;
                    MasterKeyExpiry = DateTime.Now.AddMinutes(MAX_MASTER_KEY_AGE_IN_MINS);
                }
            }

            public DateTime MasterKeyExpiry { get; private set; }
            public byte[] MessageAuthenticationCode { get; set; }
        }
    }
}
