/*
 * Renders a Bootstrap alert as a div with role="alert", the alert class, an alert-* class chosen
 * from BackgroundColour and, for most foreground colours, a text colour class. Initialise is where
 * all of these classes are added, so both colours must be set before it runs. Each Append helper
 * runs Initialise first if it has not run yet, then writes its child markup into the same internal
 * buffer. Headers, paragraphs and rules therefore come out in the order they are called.
 */
using zentenix.http.Components.Bootstrap;
using System.Linq;
using System.Text;

namespace zentenix.http.Components.Layout
{
    /// <summary>
    /// Represents a Bootstrap alert.
    /// </summary>
    public class Alert : HTMLComponent
    {
        public override string ComponentTag => "div";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        /// <summary>
        /// Defaults to Primary. A value with no case in the Initialise switch, such as Default,
        /// adds no alert-* colour class.
        /// </summary>
        public BootstrapColour BackgroundColour = BootstrapColour.Primary;
        /// <summary>
        /// Stays unset unless the second constructor assigns it. Dark and Default add no text
        /// class; see Initialise.
        /// </summary>
        public BootstrapColour ForegroundColour;

        public Alert(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
        }

        public Alert(StringBuilder stringBuilder, BootstrapColour bgcolour, BootstrapColour fgcolour, ComponentAttributes attributes = null) : this(stringBuilder, attributes)
        {
            BackgroundColour = bgcolour;
            ForegroundColour = fgcolour;
        }

        /// <summary>
        /// All classes are added before base.Initialise is called, so they are already in
        /// Attributes when the base class runs.
        /// </summary>
        public override void Initialise()
        {
            // set defaults
            Attributes.AddCustomAttribute("role", "alert");
            Attributes.AddClass("alert");
            switch (BackgroundColour)
            {
                case BootstrapColour.Primary:
                    Attributes.AddClass("alert-primary");
                    break;
                case BootstrapColour.Secondary:
                    Attributes.AddClass("alert-secondary");
                    break;
                case BootstrapColour.Info:
                    Attributes.AddClass("alert-info");
                    break;
                case BootstrapColour.Success:
                    Attributes.AddClass("alert-success");
                    break;
                case BootstrapColour.Warning:
                    Attributes.AddClass("alert-warning");
                    break;
                case BootstrapColour.Danger:
                    Attributes.AddClass("alert-danger");
                    break;
                case BootstrapColour.Light:
                    Attributes.AddClass("alert-light");
                    break;
                case BootstrapColour.Dark:
                    Attributes.AddClass("alert-dark");
                    break;
            }
            // Dark and Default skip the text class. Any other foreground colour adds whatever
            // class name BootstrapColourHelper.ColourToText returns for it.
            if (ForegroundColour != BootstrapColour.Dark && ForegroundColour != BootstrapColour.Default)
            {
                Attributes.AddClass(BootstrapColourHelper.ColourToText(ForegroundColour));
            }
            base.Initialise();
        }

        /// <summary>
        /// Writes a HeaderText, constructed with 4, that carries the alert-heading class. The using
        /// block closes the header before returning, so the next append starts after it.
        /// </summary>
        public void AppendHeader(string content)
        {
            if (!this.Initialised)
            {
                this.Initialise();
            }

            using (HeaderText header = new HeaderText(internalStringBuilder, 4, new ComponentAttributes(null, null, new string[] { "alert-heading" })))
            {
                header.Append(content);
            }
        }

        /// <summary>
        /// Wraps content in a Paragraph whose class array holds only the given classes. The alert
        /// is initialised first so the paragraph is written inside the alert element.
        /// </summary>
        public void AppendParagraph(string content, string classes = null)
        {
            if (!this.Initialised)
            {
                this.Initialise();
            }
            using (Paragraph p = new Paragraph(internalStringBuilder, new ComponentAttributes(null, null, new string[] { classes })))
            {
                p.Append(content);
            }
        }

        /// <summary>
        /// Appends a raw &lt;hr&gt; through the alert's own Append rather than through a child
        /// component, so no separate closing tag is involved.
        /// </summary>
        public void AppendHorizontalLine()
        {
            if (!this.Initialised)
            {
                this.Initialise();
            }
            this.Append("<hr>");
        }
    }
}
