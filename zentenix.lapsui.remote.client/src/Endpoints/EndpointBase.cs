/*
 * Holds the unique ID and site name shared by local and remote endpoints.
 */
namespace zentenix.lapsui.remote.client.Endpoints
{
    public abstract class EndpointBase
    {
        public string UniqueID { get; set; }

        public string SiteName { get; set; }

        protected EndpointBase()
        {

        }
    }
}
