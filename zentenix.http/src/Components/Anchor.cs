/*
 * Renders an HTML link: the opening tag with href, title, aria-label and target attributes, then
 * an optional icon and the link text, and the closing tag when the component is disposed.
 * Initialisation is deferred, so constructor bodies and object initialisers can set HREF, Text,
 * Target, Icon or Brand before anything is written. The first Append, an explicit Initialise or
 * Dispose writes the tag. SetProperties feeds the attribute set before it is serialised.
 * PostInitialise writes the inner content right after the opening tag.
 */
using zentenix.http.Components.Icons;
using zentenix.system.ExtensionMethods;
using System.Text;

namespace zentenix.http.Components
{
    public class Anchor : HTMLComponent
    {
        public override string ComponentTag
        {
            get
            {
                return "a";
            }
        }

        protected override bool DeferredInit
        {
            get
            {
                return true;
            }
        }

        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }

        public enum AnchorTarget
        {
            Self,
            Blank,
            Parent,
            Top
        }

        /// <summary>
        /// Defaults to "#". A null or whitespace value, such as one passed to the href constructor,
        /// drops the href attribute entirely.
        /// </summary>
        public string HREF = "#";
        public string Title;
        public string Text;
        public AnchorTarget Target = AnchorTarget.Self;
        public LineAwesomeIcon Icon { get; set; }
        public LineAwesomeBrand Brand { get; set; }

        public Anchor(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
        }

        public Anchor(StringBuilder stringBuilder, string href, ComponentAttributes attributes = null)
            : this(stringBuilder, attributes)
        {
            HREF = href;
        }

        public Anchor(StringBuilder stringBuilder, string href, LineAwesomeIcon icon, ComponentAttributes attributes = null)
            : this(stringBuilder, href, attributes)
        {
            Icon = icon;
        }

        /// <summary>
        /// The parameter named icon sets Brand, not Icon.
        /// </summary>
        public Anchor(StringBuilder stringBuilder, string href, LineAwesomeBrand icon, ComponentAttributes attributes = null)
        : this(stringBuilder, href, attributes)
        {
            Brand = icon;
        }

        protected override void SetProperties()
        {
            if (!string.IsNullOrWhiteSpace(HREF))
                Attributes.AddCustomAttribute("href", HREF);

            if (!string.IsNullOrWhiteSpace(Title))
                Attributes.AddCustomAttribute("title", Title);

            // aria-label gets the HTML-encoded text, while PostInitialise appends Text as given
            // for the link body.
            if (!string.IsNullOrWhiteSpace(Text))
                Attributes.AddCustomAttribute("aria-label", Text.HTMLEncode(false));

            // Self adds no target attribute, which leaves the browser's default of the current
            // browsing context. E.g. HREF "/x", Text "Go" and Target Blank give <a href="/x"
            // aria-label="Go" target="_blank" >Go</a> once disposed.
            switch (this.Target)
            {
                case AnchorTarget.Blank:
                    Attributes.AddCustomAttribute("target", "_blank");
                    break;

                case AnchorTarget.Parent:
                    Attributes.AddCustomAttribute("target", "_parent");
                    break;

                case AnchorTarget.Top:
                    Attributes.AddCustomAttribute("target", "_top");
                    break;
            }

            base.SetProperties();
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            string iconString = null;

            // Icon wins over Brand. Only one icon is written, and only when ToItalic returns
            // non-blank markup.
            if (Icon != LineAwesomeIcon.None)
            {
                iconString = LineAwesome.ToItalic(Icon);
            }

            else if (Brand != LineAwesomeBrand.None)
            {
                iconString = LineAwesome.ToItalic(Brand);
            }

            if (!string.IsNullOrWhiteSpace(iconString))
            {
                this.internalStringBuilder.Append(iconString);
            }

            if (!string.IsNullOrWhiteSpace(Text))
            {
                this.internalStringBuilder.Append(Text);
            }
        }
    }
}
