/*
 * Renders a dropdown whose toggle is a form button, with link entries written into the menu
 * container that DropDownBase opens. The constructor sets Primary style, no icon and normal size,
 * so a bare instance still gets a styled button. PostInitialise writes the button, mapping
 * ButtonStyle to a Bootstrap btn- class, and only then lets the base open the menu. AddMenuItem
 * appends anchors into that menu, initialising the component first when needed. There is no
 * content mode, so every entry is a link.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using System.Text;

namespace zentenix.http.Components.Bootstrap
{
    public class ButtonDropDown : DropDownBase
    {

        public string ButtonText { get; set; }

        /// <summary>
        /// Mapped to a btn- class in PostInitialise. A value with no case in that switch adds no
        /// style class.
        /// </summary>
        public Button.ButtonStyle ButtonStyle { get; set; }

        public Button.ButtonSize Size { get; set; }

        public LineAwesomeIcon ButtonIcon { get; set; }

        /// <summary>
        /// These defaults are set in the constructor, so values assigned by the caller afterwards,
        /// including through an object initialiser, replace them.
        /// </summary>
        public ButtonDropDown(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
            ButtonStyle = Button.ButtonStyle.Primary;
            ButtonIcon = LineAwesomeIcon.none;
            Size = Button.ButtonSize.Normal;
        }

        public ButtonDropDown(StringBuilder stringBuilder, string buttonText, ComponentAttributes attributes = null)
            : this(stringBuilder, attributes)
        {
            this.ButtonText = buttonText;
        }

        /// <summary>
        /// Writes the toggle button before base.PostInitialise, so it comes ahead of the menu
        /// container in the output. The button uses DropDownID as its id.
        /// </summary>
        protected override void PostInitialise()
        {
            using (Button button = new Button(internalStringBuilder,
                new ComponentAttributes(DropDownID, null, new string[] { "dropdown-toggle" })))
            {
                button.Type = Button.ButtonType.Button;
                button.Text = ButtonText;
                button.Icon = ButtonIcon;
                button.Size = Size;

                // SmallWidth comes from DropDownBase, and here it is applied only to the button,
                // not to the wrapper.
                if (SmallWidth)
                {
                    button.Attributes.AddClass("small-width");
                }

                // Each case maps to the Bootstrap class of the same name, lower-cased with
                // underscores turned into hyphens. For example, Outline_Danger becomes
                // btn-outline-danger.
                switch (ButtonStyle)
                {
                    case Button.ButtonStyle.Primary:
                        button.Attributes.AddClass("btn-primary");
                        break;
                    case Button.ButtonStyle.Secondary:
                        button.Attributes.AddClass("btn-secondary");
                        break;
                    case Button.ButtonStyle.Info:
                        button.Attributes.AddClass("btn-info");
                        break;
                    case Button.ButtonStyle.Success:
                        button.Attributes.AddClass("btn-success");
                        break;
                    case Button.ButtonStyle.Warning:
                        button.Attributes.AddClass("btn-warning");
                        break;
                    case Button.ButtonStyle.Danger:
                        button.Attributes.AddClass("btn-danger");
                        break;
                    case Button.ButtonStyle.Light:
                        button.Attributes.AddClass("btn-light");
                        break;
                    case Button.ButtonStyle.Dark:
                        button.Attributes.AddClass("btn-dark");
                        break;
                    case Button.ButtonStyle.Outline_Primary:
                        button.Attributes.AddClass("btn-outline-primary");
                        break;
                    case Button.ButtonStyle.Outline_Secondary:
                        button.Attributes.AddClass("btn-outline-secondary");
                        break;
                    case Button.ButtonStyle.Outline_Info:
                        button.Attributes.AddClass("btn-outline-info");
                        break;
                    case Button.ButtonStyle.Outline_Success:
                        button.Attributes.AddClass("btn-outline-success");
                        break;
                    case Button.ButtonStyle.Outline_Warning:
                        button.Attributes.AddClass("btn-outline-warning");
                        break;
                    case Button.ButtonStyle.Outline_Danger:
                        button.Attributes.AddClass("btn-outline-danger");
                        break;
                }

                // data-toggle=dropdown lets Bootstrap's script bind this button to the menu.
                // aria-expanded starts as false because the menu is rendered closed.
                button.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                button.Attributes.AddCustomAttribute("aria-haspopup", "true");
                button.Attributes.AddCustomAttribute("aria-expanded", "false");
            }

            base.PostInitialise();
        }

        /// <summary>
        /// Initialises on first use so the anchor is written inside the menu container.
        /// dropdown-item is added alongside whatever classes the caller's attributes already carry.
        /// </summary>
        public void AddMenuItem(string text, string href, LineAwesomeIcon icon, ComponentAttributes attributes = null)
        {
            if (!Initialised)
            {
                Initialise();
            }

            using (Anchor anchor = new Anchor(internalStringBuilder, attributes))
            {
                anchor.Attributes.AddClass("dropdown-item");
                anchor.HREF = href;
                anchor.Icon = icon;
                anchor.Append(text);
            }
        }

        /// <summary>
        /// Same as the overload above, and also sets a title on the anchor.
        /// </summary>
        public void AddMenuItem(string text, string href, LineAwesomeIcon icon, string title, ComponentAttributes attributes = null)
        {
            if (!Initialised)
            {
                Initialise();
            }

            using (Anchor anchor = new Anchor(internalStringBuilder, attributes))
            {
                anchor.Attributes.AddClass("dropdown-item");
                anchor.HREF = href;
                anchor.Icon = icon;
                anchor.Title = title;
                anchor.Append(text);
            }
        }

        protected override void PreClose()
        {
            base.PreClose();

            dropDownMenu.Dispose();
        }
    }
}
