/*
 * Base for response handlers that keep the local and remote endpoints given at construction.
 * Subclasses build outgoing data in BuildResponse and read an incoming DataPackageBase in
 * ProcessResponse.
 */
using zentenix.lapsui.remote.client.DataPackages;
using zentenix.lapsui.remote.client.DataRequests;
using zentenix.lapsui.remote.client.Endpoints;

namespace zentenix.lapsui.remote.client.DataResponses
{
    /// <summary>
    /// Provides base functionality for all data responses.
    /// </summary>
    internal abstract class DataResponseBase
    {
        protected LocalEndpoint localEndpoint { get; set; }

        protected RemoteEndpoint remoteEndpoint { get; set; }

        #region constructors
        /// <summary>
        /// Stores both endpoints as given, with no null checks, for subclasses to use.
        /// </summary>
        public DataResponseBase(LocalEndpoint localEndpoint, RemoteEndpoint remoteEndpoint)
        {
            this.localEndpoint = localEndpoint;
            this.remoteEndpoint = remoteEndpoint;
        }
        #endregion constructors

        public abstract void BuildResponse();

        public abstract void ProcessResponse(DataPackageBase responseBase);
    }
}
