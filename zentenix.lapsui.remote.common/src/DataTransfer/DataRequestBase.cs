/*
 * Base for outgoing requests. Send serialises the object, posts it to the base URI plus the
 * subclass's ResourceID, deserialises the reply and passes it to
 * ProcessResponseFromRemoteEndpoint. The session cookie picked up from the reply is exposed to
 * subclasses as SessionID.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;

using zentenix.log;

namespace zentenix.lapsui.remote.common.DataTransfer
{
    [DataContract]
    public abstract class DataRequestBase : DataTransferBase
    {
        protected abstract string ResourceID { get; }
        protected string SessionID { get; private set; }
        protected string BaseRequestURI { get; private set; }

        public DataRequestBase() : base() { }

        protected abstract bool ProcessResponseFromRemoteEndpoint(DataTransferBase response);

        public async Task<bool> Send(string baseServerUri)
        {
            BaseRequestURI = baseServerUri;

            // A request built here for sending has no user session of its own.
            InitializeBuilder(null, null);

            string requestData = Build();
            byte[] requestDataBytes = Encoding.ASCII.GetBytes(requestData);

            // The body is form-encoded as a single field d, built as JSON to ASCII bytes, then
            // Base64, then URI escaping. DataRequestHandlerBase.LoadData reads d and reverses the
            // Base64 and ASCII steps.
            StringContent content = new StringContent("d=" + Uri.EscapeDataString(Convert.ToBase64String(requestDataBytes)));

            string requestUriString = baseServerUri;
            if (!requestUriString.EndsWith("/"))
            {
                requestUriString += "/";
            }

            requestUriString += ResourceID;

            HttpResponseMessage httpResponse = null;

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUriString))
            {
                request.Content = content;

                httpResponse = await StaticData.HttpWorker.SendAsync(request);
            }

            if (httpResponse == null || httpResponse.StatusCode != HttpStatusCode.OK)
            {
                Log.Write("{0} {1}", LogCat.Error, httpResponse.StatusCode, httpResponse.ReasonPhrase);
                return false;
            }

            // Read after the response, so a session cookie set by this reply is already in the
            // shared cookie container. HandshakeRequest uses it as the key for the new session
            // keys.
            SessionID = StaticData.GetSessionId(baseServerUri);

            string message = await httpResponse.Content.ReadAsStringAsync();

            DataTransferBase response = Deserialize(message);

            if (response != null)
            {
                // The status travels as the HTTP status, not in the serialized data.
                response.StatusCode = httpResponse.StatusCode;
            }

            // response is null when the body did not deserialise, and subclasses must handle that
            // case.
            return ProcessResponseFromRemoteEndpoint(response);
        }
    }
}
