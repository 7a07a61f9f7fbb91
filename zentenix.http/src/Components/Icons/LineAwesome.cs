using System;
using System.Linq;
using zentenix.http.Components.Bootstrap;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Icons
{
    /// <summary>
    /// Extension methods relating to LineAwesomeIcons.
    /// </summary>
    public static class LineAwesome
    {
        /// <summary>
        /// Converts an <see cref="LineAwesomeIcon"/> to HTML italic.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <returns>The Html.</returns>
        public static string ToItalic(this LineAwesomeIcon icon)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"la " + icon.ToClass() + "\"></i>";
        }

        /// <summary>
        /// Converts an <see cref="LineAwesomeIcon"/> to HTML italic.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <returns></returns>
        public static string ToItalic(this LineAwesomeIcon icon, BootstrapColour style)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"la " + icon.ToClass() + " text-" + style.ColourToString() + "\"></i>";
        }

        /// <summary>
        /// Converts an <see cref="LineAwesomeIcon"/> to HTML italic.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <param name="title">The title (Hover) text for the icon.</param>
        /// <returns></returns>
        public static string ToItalic(this LineAwesomeIcon icon, BootstrapColour style, string title)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"la " + icon.ToClass() + " text-" + style.ColourToString() + "\" title=\"" + EncodeTitle(title) + "\"></i>";
        }

        /// <summary>
        /// Converts the <see cref="LineAwesomeIcon"/> to a linked Html italic if the icon is not None and returns 
        /// an italic with no icon if enum is none.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <returns />
        public static string ToItalicOrEmpty(this LineAwesomeIcon icon, BootstrapColour style)
        {
            // None
            if (icon == 0)
            {
                return "<i class=\"la la-empty\"></i>";
            }

            return string.Format("<i class=\"la {0} text-{1}\"></i>", icon.ToClass(), style.ColourToString());
        }

        /// <summary>
        /// Converts the <see cref="LineAwesomeIcon"/> to a Html italic if the icon is not None and returns 
        /// an italic with no icon if enum is none.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <param name="title">The title (Hover) text for the icon.</param>
        /// <returns />
        public static string ToItalicOrEmpty(this LineAwesomeIcon icon, BootstrapColour style, string title)
        {
            // None
            if (icon == 0)
            {
                return "<i class=\"la la-empty\"></i>";
            }

            return "<i class=\"la " + icon.ToClass() + " text-" + style.ColourToString() + "\" title=\"" + EncodeTitle(title) + "\"></i>";
        }

        /// <summary>
        /// Converts the <see cref="LineAwesomeIcon"/> to a Html italic if the icon is not None and returns 
        /// an empty string if None.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <param name="title">The title (Hover) text for the icon.</param>
        /// <returns />
        public static string ToItalicInfo(this LineAwesomeIcon icon, BootstrapColour style, string title)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"la " + icon.ToClass() + " text-" + style.ColourToString() + " cursor-help\" title=\"" + EncodeTitle(title) + "\"></i>";
        }

        /// <summary>
        /// Convert a <see cref="LineAwesomeIcon"/> to a CSS class.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeIcon"/> to convert.</param>
        /// <returns>The css class string.</returns>
        public static string ToClass(this LineAwesomeIcon icon)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            // Aliases share their icon's value, so the name is taken from the la_ member.
            return Enum.GetNames(typeof(LineAwesomeIcon)).First(n => n.StartsWith("la_") && (LineAwesomeIcon)Enum.Parse(typeof(LineAwesomeIcon), n) == icon).Replace('_', '-');
        }

        /// <summary>
        /// Convert a <see cref="LineAwesomeBrand"/> to a CSS class.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <returns>The css class string.</returns>
        public static string ToItalic(this LineAwesomeBrand icon)
        {
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"lab " + icon.ToClass() + "\"></i>";
        }

        /// <summary>
        /// Convert a <see cref="LineAwesomeBrand"/> to a CSS class.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <returns>The css class string.</returns>
        public static string ToItalic(this LineAwesomeBrand icon, BootstrapColour style)
        {
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"lab " + icon.ToClass() + " text-" + style.ColourToString() + "\"></i>";
        }

        /// <summary>
        /// Convert a <see cref="LineAwesomeBrand"/> to a CSS class.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <returns>The css class string.</returns>
        public static string ToItalic(this LineAwesomeBrand icon, BootstrapColour style, string title)
        {
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"lab " + icon.ToClass() + " text-" + style.ColourToString() + "\" title=\"" + EncodeTitle(title) + "\"></i>";
        }

         /// <summary>
        /// Converts the <see cref="LineAwesomeBrand"/> to a linked Html italic if the icon is not None and returns 
        /// an italic with no icon if enum is none.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <returns />
        public static string ToItalicOrEmpty(this LineAwesomeBrand icon, BootstrapColour style)
        {
            // None
            if (icon == 0)
            {
                return "<i class=\"la la-empty\"></i>";
            }

            return "<i class=\"lab " + icon.ToClass() + " text-" + style.ColourToString() + "\"></i>";
        }

        /// <summary>
        /// Converts the <see cref="LineAwesomeBrand"/> to a Html italic if the icon is not None and returns 
        /// an italic with no icon if enum is none.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <param name="title">The title (Hover) text for the icon.</param>
        /// <returns />
        public static string ToItalicOrEmpty(this LineAwesomeBrand icon, BootstrapColour style, string title)
        {
            // None
            if (icon == 0)
            {
                return "<i class=\"la la-empty\"></i>";
            }

            return "<i class=\"lab " + icon.ToClass() + " text-" + style.ColourToString() + "\" title=\"" + EncodeTitle(title) + "\"></i>";
        }

        /// <summary>
        /// Converts the <see cref="LineAwesomeBrand"/> to a Html italic if the icon is not None and returns 
        /// an empty string if None.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <param name="style">The <see cref="BootstrapColour"/> to apply.</param>
        /// <param name="title">The title (Hover) text for the icon.</param>
        /// <returns />
        public static string ToItalicInfo(this LineAwesomeBrand icon, BootstrapColour style, string title)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            return "<i class=\"lab " + icon.ToClass() + " text-" + style.ColourToString() + " cursor-help\" title=\"" + EncodeTitle(title) + "\"></i>";
        }

        /// <summary>
        /// Convert a <see cref="LineAwesomeBrand"/> to a CSS class.
        /// </summary>
        /// <param name="icon">The <see cref="LineAwesomeBrand"/> to convert.</param>
        /// <returns>The css class string.</returns>
        public static string ToClass(this LineAwesomeBrand icon)
        {
            // None
            if (icon == 0)
            {
                return string.Empty;
            }

            return icon.ToString().Replace('_', '-');
        }

        /// <summary>
        /// Encodes title (hover) text for use within an attribute value.
        /// </summary>
        /// <param name="title">The title text.</param>
        /// <returns>The encoded title.</returns>
        private static string EncodeTitle(string title)
        {
            return string.IsNullOrEmpty(title) ? string.Empty : title.HTMLEncode(false);
        }
    }
}
