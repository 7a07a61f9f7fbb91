using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.remote.client.DataPackages;
using zentenix.lapsui.remote.client.Endpoints;
using zentenix.lapsui.remote.client.JSON;
using zentenix.log;
using zentenix.system.Security;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Net;

namespace zentenix.lapsui.remote.client.DataRequests
{
    /// <summary>
    /// Provides a base type for all data requests that may be dispatched.
    /// </summary>
    internal abstract class DataRequest : EncryptedJSONResource
    {
        /// <summary>
        /// The protocol version. Technically, this is the protocol version for the request, as responses may contain different
        /// versions. This is also only the protocol version for the remote management implementation of IDRV1.0 and is specific to that.
        /// A value of 0 means that this request is not using the IDRV1.0 protocol, which may be supported by a future implementation.
        /// </summary>
        protected int RequestProtocolVersion = 1;

        protected abstract string ResourceIdentity { get; }


        #region constructors

        public DataRequest()
        {

        }

        #endregion constructors

        public void SetSessionID(string id)
        {
            sessionId = id;
        }

        /// <summary>
        /// Creates an encapsulated response for the remote endpoint.
        /// </summary>
        public abstract void CreateResponseForRemoteEndpoint();

        /// <summary>
        /// Processes a response from a remote endpoint.
        /// </summary>
        /// <param name="response"></param>
        protected abstract void ProcessResponseFromRemoteEndpoint(EncryptedJSONResource response);

        private void initDefaultHeaders()
        {
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; OVERLAPS/1.0)");
            headersInitialized = true;
        }

        private static readonly HttpClient httpClient = new HttpClient();
        private static bool headersInitialized = false;

        private string sessionId;
        private string apiKey;

        /// <summary>
        /// Sends the request to the remote endpoint using HTTP POST. 
        /// </summary>
        public async void Send()
        {
            // Initialize the default headers that are sent in all requests.
            if (!headersInitialized) initDefaultHeaders();

            var serializedData = this.Build();
            var serializedDataBytes = Encoding.ASCII.GetBytes(serializedData);

            var httpContent = new StringContent(string.Format("d={0}", Uri.EscapeDataString(Convert.ToBase64String(serializedDataBytes))));

            string targetURI = "";
            if (!string.IsNullOrWhiteSpace(RemoteEndpoint.URI))
            {
                // Use the stored target URI.
                targetURI = RemoteEndpoint.URI;
            }
            else
            {
                targetURI = "https://" + RemoteEndpoint.IPAddress;
            }

            HttpResponseMessage responseMessage = null;
            using (var request = new HttpRequestMessage(HttpMethod.Post, targetURI))
            {
                if (!string.IsNullOrWhiteSpace(sessionId)) request.Headers.Add("sessionid", sessionId);

                request.Content = httpContent;
                try
                {
                    responseMessage = await httpClient.SendAsync(request);
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                {
                    Log.Write("{0}", LogCat.ERROR, ex.Message);
                    return;
                }
            }
            
            if (responseMessage == null || responseMessage.StatusCode != HttpStatusCode.OK)
            {
                Log.Write("{0} {1}", LogCat.ERROR, responseMessage?.StatusCode, responseMessage?.ReasonPhrase);
                return;
            }

            /***
             * Process the response.
             */
            sessionId = responseMessage.Headers.GetValues("sessionid").ToList()[0];

            // De-serialize the response.
            var encapsulatedResponse = EncryptedJSONResource.Deserialize(await responseMessage.Content.ReadAsStringAsync());
            ProcessResponseFromRemoteEndpoint(encapsulatedResponse);
        }
    }
}
