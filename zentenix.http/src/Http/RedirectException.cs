/*
 * Exception carrying a redirect target URI, which is set once through the constructor.
 */
using System;

namespace zentenix.http.Http
{
    public class RedirectException : Exception
    {
        public string RedirectUri { get; private set; }

        public RedirectException(string redirectUri)
        {
            this.RedirectUri = redirectUri;
        }
    }
}
