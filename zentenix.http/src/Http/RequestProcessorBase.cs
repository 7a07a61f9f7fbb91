/*
 * Base for request processors built around a session and request data. ProcessRequest returns a
 * handler status, and the response properties default to OK, an empty message, text/html and empty
 * content until a subclass sets them.
 */
using zentenix.http.Request;
using System;
using System.Net;

namespace zentenix.http.Http
{
    public abstract class RequestProcessorBase
    {
        protected UserSession Session { get; private set; }
        protected RequestData RequestData { get; private set; }

        public HttpStatusCode HttpStatusCode { get; protected set; } = HttpStatusCode.OK;
        public string HttpMessage { get; protected set; } = String.Empty;
        public string MimeType { get; protected set; } = "text/html";
        public string Content { get; protected set; } = String.Empty;

        public RequestProcessorBase(UserSession session, RequestData requestData)
        {
            this.Session = session;
            this.RequestData = requestData;
        }

        public abstract RequestHandlerStatus ProcessRequest(string requestUrl, string rawRequestURL);
    }
}
