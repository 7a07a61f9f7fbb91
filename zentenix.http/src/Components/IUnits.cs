/*
 * Horizontal alignment values; Centre and AlignRight are aliases of Center and Right.
 */
namespace zentenix.http.Components
{
    public enum Alignment
    {
        Left,
        Center,
        Right,
        Centre = Center, AlignRight = Right
    }
}
