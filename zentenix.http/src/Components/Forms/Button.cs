/*
 * Renders a Bootstrap-styled HTML button. SetProperties turns the public fields into a type
 * attribute, btn classes for style and size, an optional icon-only class with an aria-label, and a
 * value attribute. PostInitialise then writes the icon markup and the text, optionally inside a
 * screen-reader-only span, between the tags. Only those two methods read the fields, so set them
 * before the button initialises, as AutoPageRefreshButton does inside its using block. The enums
 * carry alias members that share values with their targets, so each alias renders exactly like its
 * target.
 */
using System;
using System.Text;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.DataTables;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.system.ExtensionMethods;

namespace zentenix.http.Components.Forms
{
    /// <summary>
    /// Html button control.
    /// </summary>
    public class Button: HTMLComponent
    {
        #region Constructor

        /// <summary>
        /// Initialises a new instance of the <see cref="Button"/> class.
        /// </summary>
        /// <param name="stringBuilder">The StringBuilder used to add content.</param>
        /// <param name="attributes">Any attributes to apply to the component.</param>
        public Button(StringBuilder stringBuilder = null, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
        }

        #endregion

        #region Overriden Properties

        /// <summary>
        /// Gets the component tag.
        /// </summary>
        public override string ComponentTag
        {
            get
            {
                return "button";
            }
        }

        /// <summary>
        /// Gets whether initialisation should be done by the derived class.
        /// </summary>
        protected override bool DeferredInit
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// True because the icon and text that PostInitialise writes go between an opening and a
        /// closing button tag.
        /// </summary>
        public override bool HasClosingTag
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the <see cref="ButtonStyle"/>.
        /// </summary>
        public ButtonStyle Style;

        /// <summary>
        /// Gets or sets the <see cref="ButtonType"/>.
        /// </summary>
        public ButtonType Type = ButtonType.Button;

        /// <summary>
        /// Gets or sets the <see cref="ButtonSize"/>.
        /// </summary>
        public ButtonSize Size = ButtonSize.Normal;

        /// <summary>
        /// Gets or sets the button icon.
        /// </summary>
        public LineAwesomeIcon Icon;

        /// <summary>
        /// Gets or sets the button text.
        /// </summary>
        public string Text;

        /// <summary>
        /// Gets or sets whether the text is for screen readers only.
        /// </summary>
        public bool TextForScreenReadersOnly = false;

        /// <summary>
        /// Gets or sets whether a button contains only an icon.
        /// </summary>
        public bool IconOnly = false;

        /// <summary>
        /// Gets or sets the button value.
        /// </summary>
        public string Value = "1";

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Sets internal properties, to allow attribute modification
        /// </summary>
        protected override void SetProperties()
        {
            // Every ButtonType member, aliases included, has the value 0 or 1, so one of these two
            // cases always matches. The field defaults to Button, which gives type="button", and
            // that stops a click from submitting an enclosing form unless Submit is chosen.
            switch (Type)
            {
                case ButtonType.Submit:
                    Attributes.AddCustomAttribute("type", "submit");
                    break;
                case ButtonType.Button:
                    Attributes.AddCustomAttribute("type", "button");
                    break;
            }

            Attributes.AddClass("btn");

            // Style has no initialiser, so it starts as None (0). No case matches None, which
            // leaves plain btn. Aliases resolve by value: Action equals Primary (1) and yields
            // btn-primary.
            switch (Style)
            {
                case ButtonStyle.Primary:
                    Attributes.AddClass("btn-primary");
                    break;
                case ButtonStyle.Secondary:
                    Attributes.AddClass("btn-secondary");
                    break;
                case ButtonStyle.Info:
                    Attributes.AddClass("btn-info");
                    break;
                case ButtonStyle.Success:
                    Attributes.AddClass("btn-success");
                    break;
                case ButtonStyle.Warning:
                    Attributes.AddClass("btn-warning");
                    break;
                case ButtonStyle.Danger:
                    Attributes.AddClass("btn-danger");
                    break;
                case ButtonStyle.Light:
                    Attributes.AddClass("btn-light");
                    break;
                case ButtonStyle.Dark:
                    Attributes.AddClass("btn-dark");
                    break;
                case ButtonStyle.Link:
                    Attributes.AddClass("btn-link");
                    break;
                case ButtonStyle.Outline_Primary:
                    Attributes.AddClass("btn-outline-primary");
                    break;
                case ButtonStyle.Outline_Secondary:
                    Attributes.AddClass("btn-outline-secondary");
                    break;
                case ButtonStyle.Outline_Info:
                    Attributes.AddClass("btn-outline-info");
                    break;
                case ButtonStyle.Outline_Success:
                    Attributes.AddClass("btn-outline-success");
                    break;
                case ButtonStyle.Outline_Warning:
                    Attributes.AddClass("btn-outline-warning");
                    break;
                case ButtonStyle.Outline_Danger:
                    Attributes.AddClass("btn-outline-danger");
                    break;
            }

            // Normal falls to the default branch and adds nothing. The field is initialised to
            // Normal because the enum's zero value is Small, and an uninitialised field would
            // render btn-sm.
            switch (Size)
            {
                case ButtonSize.Small:
                    Attributes.AddClass("btn-sm");
                    break;
                case ButtonSize.Large:
                    Attributes.AddClass("btn-lg");
                    break;
                default: break;
            }

            
            // IconOnly only adds a class and an aria-label. It does not stop PostInitialise
            // writing Text; TextForScreenReadersOnly controls that. The label is HTML-encoded
            // because it lands inside an attribute value, and it is skipped when Text is blank.
            if (IconOnly)
            {
                Attributes.AddClass("icon-only");

                if (!string.IsNullOrWhiteSpace(Text))
                {
                    Attributes.AddCustomAttribute("aria-label", Text.HTMLEncode(false));
                }
            }

            // Written on every button, so a submit button sends Value (default "1") under the
            // button's name when it has one.
            Attributes.AddCustomAttribute("value", Value);

            base.SetProperties();
        }

        /// <summary>
        /// Called to add content immediately after initialisation.
        /// </summary>
        protected override void PostInitialise()
        {
            base.PostInitialise();

            if (Icon != 0)
            {
                internalStringBuilder.Append(Icon.ToItalic());
            }

            if (!string.IsNullOrWhiteSpace(Text))
            {
                // The sr-only span keeps Text in the markup for assistive technology while hiding
                // it visually. The opening and closing halves test the same flag, so they always
                // pair.
                if (TextForScreenReadersOnly)
                {
                    internalStringBuilder.Append(string.Format("<span class=\"sr-only\">"));
                    
                }

                internalStringBuilder.Append(Text);

                if (TextForScreenReadersOnly)
                {
                    internalStringBuilder.Append(string.Format("</span>"));
                }
            }
        }
        #endregion

        /// <summary>
        /// SetProperties switches on the numeric value, so any alias here, for example Link (1),
        /// renders exactly like Button.
        /// </summary>
        public enum ButtonType
        {
            Submit = 0,
            Button = 1,
            SUBMIT = Submit, submit = Submit,
            BUTTON = Button, button = Button, Clickable = Button, Link = Button, link = Button, Normal = Button, Small = Button, Swap = Button
        }

        public enum ButtonSize
        {
            Small = 0,
            Normal = 1,
            Large = 2
        }

        /// <summary>
        /// Values 0 to 15 each map to at most one class in SetProperties, and None (0) maps to
        /// none. The lines after Outline_Danger only add alias names.
        /// </summary>
        public enum ButtonStyle
        {
            None = 0,
            Primary = 1,
            Secondary = 2,
            Info = 3,
            Success = 4,
            Warning = 5,
            Danger = 6,
            Light = 7,
            Dark = 8,
            Link = 9,
            Outline_Primary = 10,
            Outline_Secondary = 11,
            Outline_Info = 12,
            Outline_Success = 13,
            Outline_Warning = 14,
            Outline_Danger = 15,
            /// <summary>
            /// Each alias takes the value of the member on its right: SUBTLE (7) renders btn-light
            /// and Document (11) renders btn-outline-secondary.
            /// </summary>
            primary = Primary, btn_primary = Primary, Action = Primary, secondary = Secondary, DarkGray = Secondary, INFO = Info, SUCCESS = Success,
            DANGER = Danger, danger = Danger, btn_danger = Danger, IconSmall = Link, SUBTLE = Light, PrimaryOutline = Outline_Primary,
            SecondaryOutline = Outline_Secondary, Document = Outline_Secondary, Tertiary = Outline_Secondary, DangerOutline = Outline_Danger
        }
    }
}
