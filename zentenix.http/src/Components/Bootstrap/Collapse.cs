/*
 * Renders a Bootstrap collapsible panel: a toggle button followed by a div with the collapse
 * class, whose content is wrapped in a card body. PreInitialise makes sure an ID exists and writes
 * the button, PostInitialise opens the card body, and PreClose closes it, so anything written
 * between initialisation and disposal ends up inside the card. The public fields shape the button
 * and take effect only if they are set before initialisation.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using System.Text;

namespace zentenix.http.Components.Bootstrap
{
    public class Collapse : HTMLComponent
    {
        public Button.ButtonStyle ButtonStyle = Button.ButtonStyle.Primary;

        public string ButtonText = "Undefined";
        public LineAwesomeIcon Icon;
        public bool ButtonBlock;
        public bool ButtonTextLeft = true;
        public string ButtonClass;

        /// <summary>
        /// Card body div, opened in PostInitialise and closed in PreClose.
        /// </summary>
        private Div _contents;

        public override string ComponentTag => "div";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public Collapse(StringBuilder stringBuilder, LineAwesomeIcon icon, string buttonText, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            Icon = icon;
            ButtonText = buttonText;
        }

        public Collapse(StringBuilder stringBuilder, Button.ButtonStyle buttonStyle, LineAwesomeIcon icon, string buttonText, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            ButtonStyle = buttonStyle;
            Icon = icon;
            ButtonText = buttonText;
        }

        protected override void SetProperties()
        {
            base.SetProperties();

            // The collapse class keeps the panel hidden until the button toggles it.
            Attributes.AddClass("collapse");
        }

        protected override void PreInitialise()
        {
            base.PreInitialise();

            // The button points at the panel by ID, so an ID is created when none is set: "col"
            // followed by the 32 hex digits of a new GUID in "N" format.
            if (string.IsNullOrWhiteSpace(Attributes.ID))
            {
                Attributes.ID = $"col{System.Guid.NewGuid().ToString("N")}";
            }

            using (Button b = new Button(internalStringBuilder))
            {
                b.Type = Button.ButtonType.Button;
                b.Style = ButtonStyle;
                b.Attributes.AddCustomAttribute("data-toggle", "collapse");
                b.Attributes.AddCustomAttribute("data-target", $"#{Attributes.ID}");
                b.Attributes.AddCustomAttribute("aria-expanded", "false");
                b.Attributes.AddCustomAttribute("aria-controls", Attributes.ID);
                if (!string.IsNullOrWhiteSpace(ButtonClass))
                {
                    b.Attributes.AddClass(ButtonClass);
                }
                // The button's own icon is cleared, and the icon is written into the text span
                // instead, followed by a space and the button text.
                b.Icon = LineAwesomeIcon.none;
                if (Icon == LineAwesomeIcon.none)
                {
                    b.Text = $"<span>{ButtonText}</span>";
                }
                else
                {
                    b.Text = $"<span>{LineAwesome.ToItalic(Icon)} {ButtonText}</span>";
                }

                if (ButtonBlock)
                {
                    b.Attributes.AddClass("btn-block");
                }

                // The flex layout with justify-content-between places the text at the left and the
                // caret, appended below, at the right.
                if (ButtonTextLeft)
                {
                    b.Attributes.AddClass("d-flex justify-content-between align-items-center");
                }


                b.Initialise();
                // Appended after Initialise so that the caret follows the text inside the button.
                b.Append("<i class=\"la la-caret-down\"></i>");
            }
        }

        protected override void PostInitialise()
        {
            base.PostInitialise();

            _contents = new Div(internalStringBuilder, new ComponentAttributes(null,null,"card card-body"));
        }

        protected override void PreClose()
        {
            base.PreClose();
            _contents.Dispose();
        }


    }
}
