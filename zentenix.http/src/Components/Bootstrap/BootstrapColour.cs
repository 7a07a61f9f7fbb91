/*
 * Lists colour names for Bootstrap styling; the members after Muted are aliases, so Red and danger
 * equal Danger and RedOrange equals Warning.
 */
namespace zentenix.http.Components.Bootstrap
{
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
        White,
        Muted,
        NONE = None, Default = None, PRIMARY = Primary, primary = Primary, INFO = Info, Red = Danger, danger = Danger,
        WARNING = Warning, RedOrange = Warning, WarningDark = Warning, WarningText = Warning, DARK = Dark
    }

}
