/*
 * Base class for the service's JSON API resources. Initialize turns off the CSRF and
 * logged-in-user requirements and clears the result and message. Authorized lets every request
 * through, so any access control has to happen in the derived resource. Each derived resource
 * inherits a serialized Status field that reads "OK" unless the resource changes it.
 */
using zentenix.http.DResource;
using zentenix.log;
using System.Linq;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using System.Net;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.API
{
    [DataContract]
    internal abstract class DynamicAPIResourceEx : DynamicJSONResource
    {
        /// <summary>
        /// Serialized with the response body; a derived resource overwrites it to report a non-OK
        /// state, as the not-found resource does.
        /// </summary>
        [DataMember]
        public string Status { get; set; } = "OK";
        protected User UserObject { get; set; }
        protected string APIKey { get; private set; }

        public DynamicAPIResourceEx()  
        {

        }

        public override void Initialize()
        {
            this.RequiresCSRF = false;
            this.RequiresLoggedInUser = false;
            this.Result = false;
            this.Message = null;
        }

        public override void ProcessPreAuthInputs()
        {
            // The base class's input handling runs first, before the Authorization header is
            // looked at.
            base.ProcessPreAuthInputs();

            if (this.Builder.RequestHeaders.AllKeys.Contains("Authorization"))
            {
                this.Builder.RequestHeaders["Authorization"].Replace("Basic", string.Empty).Trim();
            }
        }

        public override void ProcessPostAuthInputs()
        {
        }

        public override bool Authorized()
        {
            return true;
        }
    }
}
