/*
 * Names list marker styles; Disc, listed first, is the zero default.
 */
namespace zentenix.http.Components.Layout
{
    public enum ListBulletType
    {
        Disc, None, Circle, Decimal, DecimalLeadingZero, LowerAlpha, LowerRoman, Square, UpperAlpha, UpperRoman
    }
}
