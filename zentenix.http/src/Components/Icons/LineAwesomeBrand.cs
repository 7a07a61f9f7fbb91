/*
 * Brand icon choices; none is 0 and None aliases it, so an unset value means none.
 */
namespace zentenix.http.Components.Icons
{
    public enum LineAwesomeBrand
    {
        none,
        None = none,
        la_microsoft
    }
}
