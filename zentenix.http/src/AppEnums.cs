/*
 * Defines request-handler outcomes and authentication method kinds; the trailing members are
 * aliases sharing values, so Handled and Abort both equal EndRequestHandler, and WIA equals
 * IntegratedAuthentication.
 */
namespace zentenix.http
{
    public enum RequestHandlerStatus
    {
        Continue,
        EndRequestHandler,
        Unhandled = Continue, RequestNotHandled = Continue, OK = Continue,
        Handled = EndRequestHandler, RequestHandled = EndRequestHandler, Abort = EndRequestHandler
    }

    public enum AuthenticationMethodTypes
    {
        None,
        Form,
        IntegratedAuthentication,
        SAML,
        OAUTH,
        OpenID,
        FORMS = Form, WIA = IntegratedAuthentication, Impersonation = IntegratedAuthentication
    }
}
