using System.Linq;

namespace zentenix.http.Components.Bootstrap
{
    /// <summary>
    /// Maps colours to lower-case toolkit class names; NONE gives an empty string so callers can
    /// add it without a check.
    /// </summary>
    public static class BootstrapColourHelper
    {
        public static string ColourToString(this BootstrapColour colour)
        {
            if (colour == BootstrapColour.NONE)
            {
                return "";
            }

            // Relies on the enum member name matching the class suffix, for example Primary
            // becomes "primary".
            // Aliases share a value with the colour declared first, whose name is the suffix.
            return typeof(BootstrapColour).GetFields().First(f => f.IsLiteral && colour.Equals(f.GetValue(null))).Name.ToLower();
        }

        public static string ColourToBackground(this BootstrapColour colour)
        { 
             if (colour == BootstrapColour.NONE)
            {
                return "";
            }

            return $"bg-{colour.ColourToString()}";
        }

        public static string ColourToText(this BootstrapColour colour)
        {
            if (colour == BootstrapColour.NONE)
            {
                return "";
            }

            return $"text-{colour.ColourToString()}";
        }

        public static string ColourToBadge(this BootstrapColour colour)
        {
            if (colour == BootstrapColour.NONE)
            {
                return "";
            }

            return $"badge-{colour.ColourToString()}";
        }
        
    }
}
