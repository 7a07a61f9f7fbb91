/*
 * Serves management resources over HTTP. HandleRequest first checks the connection: the
 * configuration exists, the request arrived on the configured management port, and, when an
 * address allow list is configured, the caller's address is on it. It then looks up the requested
 * URL, requires the resource to be of the management JSON type, creates an instance, builds it and
 * writes its status and content. Each failure is reported either to the HTTPError event with an
 * internal code or as a plain-text response, depending on the resource type.
 */
using System;
using System.Net;

using zentenix.http;
using zentenix.http.DResource;
using zentenix.lapsui.remote.common.Configuration;
using zentenix.log;
using zentenix.resourcemanager;
using Http = zentenix.http.Http;

namespace zentenix.lapsui.remote.common.WebRequestHandler
{
    public class ManagementRequestHandler : RequestHandler
    {
        /// <summary>
        /// Listeners receive the HTTP status, a numeric code telling which check failed, and the
        /// requested URL.
        /// </summary>
        public delegate void HTTPErrorHandler(HttpStatusCode httpCode, int internalCode, string requestedUrl);

        /// <summary>
        /// Static, so one configuration applies to every handler instance.
        /// </summary>
        public static RemoteManagementConfiguration RequestHandlerConfiguration = new RemoteManagementConfiguration();

        public event HTTPErrorHandler HTTPError;

        public override void HandleRequest()
        {
            base.HandleRequest();

            // On Abort the failure has already been logged and HTTPError raised, so nothing more
            // is done here.
            if (ValidateConnection() == RequestHandlerStatus.Abort)
            {
                return;
            }

            ServeAuthenticatedResource();
        }

        private RequestHandlerStatus ValidateConnection()
        {
            Log.Write("Validating Management Request...");

            if (RequestHandlerConfiguration == null)
            {
                Log.Write("Management request handler configuration not initialised.", LogCat.Exception);
                HTTPError?.Invoke(HttpStatusCode.Unauthorized, 40000, RequestedURL);
                return RequestHandlerStatus.Abort;
            }

            // Only the local port the request arrived on is compared; the address it was sent to
            // is not.
            if (ListenerContext.Request.LocalEndPoint.Port != RequestHandlerConfiguration.ManagementPort)
            {
                Log.Write("Management request was not made to the correct server port.", LogCat.Exception);
                HTTPError?.Invoke(HttpStatusCode.Unauthorized, 40001, RequestedURL);
                return RequestHandlerStatus.Abort;
            }

            // A missing or empty list means no address restriction. A non-empty list must contain
            // the remote address, and the loop keeps going after a match.
            if (RequestHandlerConfiguration.IPWhitelist != null && RequestHandlerConfiguration.IPWhitelist.Count > 0)
            {
                bool authorised = false;
                foreach (string allowedIP in RequestHandlerConfiguration.IPWhitelist)
                {
                    // Compares the printed text of the address, ignoring case, so an IPv6 or
                    // mapped address must be listed exactly as it prints.
                    if (String.Compare(allowedIP, ListenerContext.Request.RemoteEndPoint.Address.ToString(), true) == 0)
                    {
                        Log.Write("Management request was made from the authorised IP address {0}.", LogCat.Success, allowedIP);
                        authorised = true;
                    }
                }

                if (!authorised)
                {
                    Log.Write("Management request was not made from an authorised IP address: {0}.", LogCat.Exception, ListenerContext.Request.RemoteEndPoint.Address.ToString());
                    HTTPError?.Invoke(HttpStatusCode.Unauthorized, 40002, RequestedURL);
                    return RequestHandlerStatus.Abort;
                }
            }

            return RequestHandlerStatus.OK;
        }

        private RequestHandlerStatus ValidateManagementUser()
        {
            return RequestHandlerStatus.OK;
        }

        private RequestHandlerStatus ServeAuthenticatedResource()
        {
            ResourceManager.DynResource requestedResource = ResourceManager.GetDynamicResource(RequestedURL);

            // A URL with no dynamic resource raises code 40040, and a resource of any other type
            // raises 40041, both with status 404.
            if (requestedResource == null)
            {
                Log.Write("Remote Management Resource not found: {0}", LogCat.Warning, RequestedURL);
                HTTPError?.Invoke(HttpStatusCode.NotFound, 40040, RequestedURL);
                return RequestHandlerStatus.Abort;
            }


            if (requestedResource.ResourceType != ResourceTypeEx.ManagementJSON)
            {
                Log.Write("Remote Management Resource not found: {0}", LogCat.Warning, RequestedURL);
                HTTPError?.Invoke(HttpStatusCode.NotFound, 40041, RequestedURL);
                return RequestHandlerStatus.Abort;
            }

            string contentType = "text/html";

            if (requestedResource.ResourceType == ResourceType.DynamicJSON)
            {
                contentType = "application/json";
            }

            try
            {
                // The resource class needs a public parameterless constructor. A type that is not
                // a DynamicResource makes the cast throw, which the general catch below handles.
                DynamicResource dresource = (DynamicResource)Activator.CreateInstance(requestedResource.ObjectType);

                if (dresource == null)
                {
                    Log.Write("Failed to load Remote Management resource: {0}", LogCat.Exception, RequestedURL);
                    throw new NullReferenceException();
                }

                // Session and request data are passed in before Build, so the resource can read
                // posted fields such as d.
                dresource.InitializeBuilder(Session, RequestData);

                // Built first: the status is the one the resource set while building.
                string content = dresource.Build();

                // Writes whatever status the resource set while building, so a resource reports
                // failure through its own StatusCode.
                WriteTextResponse(dresource.StatusCode, dresource.StatusMessage, contentType, content);

                // Abort is returned on success as well, and HandleRequest ignores this value.
                return RequestHandlerStatus.Abort;
            }
            catch (Http.TerminateSessionException te)
            {
                Log.Write("Permission denied to resource {0} for user {1}. {2}. Clearing session.", LogCat.Exception, RequestedURL, Session.Username, te.Message);
                // Clears the session cookie by setting it to an empty value.
                SetCookie(RequestHandlerConfiguration.SessionCookieName, "", true, null);

                // Each catch chooses by resource type: a DynamicHTML resource is reported through
                // HTTPError, and any other type gets a plain-text body written directly.
                if (requestedResource.ResourceType == ResourceType.DynamicHTML)
                {
                    HTTPError?.Invoke(HttpStatusCode.Unauthorized, 40042, RequestedURL);
                }
                else
                {
                    WriteTextResponse(HttpStatusCode.Unauthorized, "Unauthorized", "text/plain", "Unauthorized");
                }

                return RequestHandlerStatus.Abort;
            }
            catch (UnauthorizedAccessException ue)
            {
                Log.Write("Permission denied to resource {0} for user {1}. The reason given was: {2}", LogCat.Exception, RequestedURL, Session.Username, ue.Message);
                Log.WriteException("Permission denied.", ue);

                if (requestedResource.ResourceType == ResourceType.DynamicHTML)
                {
                    HTTPError?.Invoke(HttpStatusCode.Unauthorized, 40043, RequestedURL);
                }
                else
                {
                    WriteTextResponse(HttpStatusCode.Unauthorized, "Unauthorized", "text/plain", "Unauthorized");
                }

                return RequestHandlerStatus.Abort;
            }
            catch (NullReferenceException ne)
            {
                Log.WriteException("Insufficient information provided for resource {0} for user {1}.", ne, RequestedURL, Session.Username);

                // Missing inputs, including the one thrown above when the instance is null, give
                // 401 with code 40044 for HTML resources but 500 for the rest.
                if (requestedResource.ResourceType == ResourceType.DynamicHTML)
                {
                    HTTPError?.Invoke(HttpStatusCode.Unauthorized, 40044, RequestedURL);
                }
                else
                {
                    WriteTextResponse(HttpStatusCode.InternalServerError, "Internal Server Error", "text/plain", "Internal Server Error");
                }

                return RequestHandlerStatus.Abort;
            }
            catch (Exception e)
            {
                // Any other error is logged in full and answered with a generic 500.
                Log.WriteException("Exception loading resource.", e);

                if (requestedResource.ResourceType == ResourceType.DynamicHTML)
                {
                    HTTPError?.Invoke(HttpStatusCode.InternalServerError, 40045, RequestedURL);
                }
                else
                {
                    WriteTextResponse(HttpStatusCode.InternalServerError, "Internal Server Error", "text/plain", "Internal Server Error");
                }

                return RequestHandlerStatus.Abort;
            }
        }
    }
}
