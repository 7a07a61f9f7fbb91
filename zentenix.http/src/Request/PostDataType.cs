namespace zentenix.http.Request
{
    /// <summary>
    /// Kinds of submitted form data; Any accepts either POST or GET.
    /// </summary>
    public enum PostDataType
    {
        POST,
        GET,
        Any,
        Post = POST, PostData = POST, FORM = POST, Form = POST, FORM_URLENCODED = POST, FormEncoded = POST, Multipart = POST, JSON = POST, Json = POST, Raw = POST,
        URL = POST, // url-encoded form data: its callers (SAML IdP and e-mail rule saves) read it beside plain fields of the same form
        Get = GET, Query = GET, QueryString = GET,
        All = Any, AllData = Any, Both = Any, Mixed = Any, Request = Any, Standard = Any, Unknown = Any, UNKNOWN = Any, Int = Any, Internal = Any, SERVER = Any, Session = Any
    }
}
