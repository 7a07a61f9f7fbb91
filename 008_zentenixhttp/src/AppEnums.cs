namespace zentenix.http
{
    /// <summary>
    /// Tells the caller whether to keep processing the request or stop.
    /// </summary>
    public enum RequestHandlerStatus
    {
        Continue,
        EndRequestHandler
    }

    public enum AuthenticationMethodTypes
    {
        None,
        Form,
        IntegratedAuthentication,
        SAML,
        OAUTH,
        OpenID
    }
}
