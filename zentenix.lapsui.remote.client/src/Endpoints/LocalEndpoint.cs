/*
 * Describes this machine's endpoint: its key pair, held as strings, and the date of its public
 * key.
 */
using System;


namespace zentenix.lapsui.remote.client.Endpoints
{
    public class LocalEndpoint : EndpointBase
    {
        #region properties

        public string PrivateKey { get; set; }

        public string PublicKey { get; set; }

        public DateTime PublicKeyDate { get; set; }

        #endregion properties

        public LocalEndpoint() : base() { }
    }
}
