namespace zentenix.http.Request
{
    /// <summary>
    /// Kinds of submitted form data; Any accepts either POST or GET.
    /// </summary>
    public enum PostDataType
    {
        POST,
        GET,
        Any
    }
}
