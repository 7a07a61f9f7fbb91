/*
 * Returns the API's not-found response: loading its data sets the HTTP status to 404, with a fixed
 * status message and a Status text serialized with the JSON body.
 */
using zentenix.http.DResource;
using zentenix.resourcemanager;
using System.Net;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.API
{
    [DataContract]
    class APIResourceNotFound : DynamicAPIResourceEx
    {
        protected override void LoadData()
        {
            this.StatusCode = HttpStatusCode.NotFound;
            this.StatusMessage = "File Not Found";
            this.Status = "API Resource Not Found";
        }
    }
}
