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
        Get = GET, Query = GET, QueryString = GET, URL = GET,
        All = Any, AllData = Any, Both = Any, Mixed = Any, Request = Any, Standard = Any, Unknown = Any, UNKNOWN = Any, Int = Any, Internal = Any, SERVER = Any, Session = Any
    }
}
