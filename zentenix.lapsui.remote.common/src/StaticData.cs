/*
 * A single HTTP client, with one cookie container, is shared by all outgoing requests. The session
 * cookie a host sets therefore persists across requests and can be read back per base URI as the
 * session ID.
 */
using System.Net;
using System.Net.Http;

namespace zentenix.lapsui.remote.common
{
    static class StaticData
    {
        public const string SESSION_COOKIE_NAME = "sessionid";

        static readonly HttpClientHandler HttpHandler;
        public static HttpClient HttpWorker;
        public static CookieContainer Cookies;

        static StaticData()
        {
            Cookies = new CookieContainer();

            HttpHandler = new HttpClientHandler()
            {
                AllowAutoRedirect = true,
                CookieContainer = Cookies
            };

            HttpWorker = new HttpClient(HttpHandler);

            HttpWorker.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; OVERLAPS/1.0)");
        }

        public static string GetSessionId(string baseUri)
        {
            // Returns the first cookie named sessionid that the container would send to that URI,
            // or null if there is none.
            foreach (Cookie cookie in Cookies.GetCookies(new System.Uri(baseUri)))
            {
                if (cookie.Name == SESSION_COOKIE_NAME)
                {
                    return cookie.Value;
                }
            }
            return null;
        }
    }
}
