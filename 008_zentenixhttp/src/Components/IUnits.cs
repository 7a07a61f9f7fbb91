namespace zentenix.http.Components
{
    /// <summary>
    /// Tag name, and whether the element needs a closing tag.
    /// </summary>
    public interface IHTMLComponent
    {
        string ComponentTag { get; }

        bool HasClosingTag { get; }
    }

    /// <summary>
    /// Left is the default value.
    /// </summary>
    public enum Alignment
    {
        Left,
        Center,
        Right
    }
}
