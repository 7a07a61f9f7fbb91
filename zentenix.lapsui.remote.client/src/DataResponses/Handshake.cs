/*
 * Serves a resource that takes a request posted in form field "d" as Base64 of ASCII text,
 * deserializes it as a RequestNewSession and lets that object build the reply. The inner object
 * shares this resource's Builder and starting status, and its status, message and result are
 * copied back afterwards.
 */
using zentenix.http.DResource;
using zentenix.lapsui.remote.client.DataRequests;
using zentenix.lapsui.remote.client.Endpoints;
using zentenix.lapsui.remote.client.JSON;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.Security;
using System;
using System.Linq;
using System.Net;
using System.Security;
using System.Runtime.Serialization;
using System.Text;

namespace zentenix.lapsui.remote.client.DataResponses
{
    [Obsolete]
    [DResourceAttr("rm-init.json", -1, 1)]
    [DataContract(Name = "Handshake")]
    internal class Handshake : EncryptedJSONResource
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
        }

        protected override void LoadData()
        {
            // A missing "d" field ends with 400 before any decoding is tried.
            if (!Builder.RequestData.ContainsKey("d"))
            {
                StatusCode = HttpStatusCode.BadRequest;
                StatusMessage = "Bad Request";
                return;
            }

            // De-serialize the encapsulated request object.
            var encapsulatedData = Encoding.ASCII.GetString(Convert.FromBase64String(Builder.RequestData.GetString("d")));
            // The as cast gives null when the payload deserializes to any other type, so that case
            // also takes the 400 path below.
            var encapsulatedRequest = EncryptedJSONResource.Deserialize(encapsulatedData) as RequestNewSession;
            if (encapsulatedRequest == null)
            {
                StatusCode = HttpStatusCode.BadRequest;
                StatusMessage = "Bad Request";
                return;
            }

            // Handle the response from the remote endpoint, in this request's session; its status is the response's.
            encapsulatedRequest.Builder = Builder;
            // The inner object starts from this resource's current status, and the copies below
            // must follow the call because they read what it set.
            encapsulatedRequest.StatusCode = StatusCode;
            encapsulatedRequest.CreateResponseForRemoteEndpoint();
            StatusCode = encapsulatedRequest.StatusCode;
            StatusMessage = encapsulatedRequest.StatusMessage;
            Result = encapsulatedRequest.Result;
            Message = encapsulatedRequest.Message;
        }
    }
}
