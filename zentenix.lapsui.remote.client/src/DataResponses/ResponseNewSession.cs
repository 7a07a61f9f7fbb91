using zentenix.lapsui.remote.client.Endpoints;
using zentenix.log;

namespace zentenix.lapsui.remote.client.DataResponses
{
    /// <summary>
    /// Provides an implementation of a data response for a request to create a new remote management session.
    /// </summary>
    internal class ResponseNewSession : DataResponseBase
    {
        /// <summary>
        /// Passes both endpoints unchanged to the base class.
        /// </summary>
        public ResponseNewSession(LocalEndpoint localEndpoint, RemoteEndpoint remoteEndpoint) : base(localEndpoint, remoteEndpoint)
        {

        }

        public override void BuildResponse()
        {

        }

        public override void ProcessResponse(DataPackages.DataPackageBase responseBase)
        {

        }
    }
}
