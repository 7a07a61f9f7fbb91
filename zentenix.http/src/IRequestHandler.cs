/*
 * Declares the contract for a request handler: Initialize receives the HttpListenerContext,
 * SetUserSession attaches a session, and HandleRequest does the work. Helpers set cookies, detect
 * Kerberos from request headers, and write binary or text responses.
 */
namespace zentenix.http
{
    using System;
    using System.Collections.Specialized;
    using System.Net;

    interface IRequestHandler
    {
        void Initialize(HttpListenerContext context);

        void SetUserSession(UserSession session);

        void HandleRequest();

        bool SetCookie(string name, string value, bool expired, TimeSpan? maxAge, bool isFirefoxMobile = false);

        bool IsUsingKerberos(NameValueCollection headers);

        void WriteBinaryResponse(HttpStatusCode statusCode, string statusMessage, string mimeType, byte[] data = null);

        void WriteTextResponse(HttpStatusCode statusCode, string statusMessage, string mimeType, string content);
    }
}
