namespace zentenix.http.Components.Bootstrap
{
    /// <summary>
    /// None is first, so it is the default value of the enum.
    /// </summary>
    public enum BootstrapColour
    {
        None,
        Primary,
        Secondary,
        Success,
        Info,
        Danger,
        Warning,
        Light,
        Dark,
        White
    }

}
