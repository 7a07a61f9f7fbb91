/*
 * Renders a dropdown toggled by a Bootstrap button, building on DropDownBase the same way the
 * anchor variant does. The constructors default the style to Primary, the icon to none and the
 * size to Normal, and the text overload adds only ButtonText. PostInitialise writes the button
 * into the shared internalStringBuilder, maps ButtonStyle to one btn-* class and then hands over
 * to the base. PreClose lets the base finish and then disposes the base's dropDownMenu.
 */
using System;
using System.Text;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Dropdowns
{
    public class ButtonDropDown : DropDownBase
    {
        public string ButtonText { get; set; }
        public Button.ButtonStyle ButtonStyle { get; set; }
        public Button.ButtonSize Size { get; set; }
        public LineAwesomeIcon ButtonIcon { get; set; }

        public ButtonDropDown(StringBuilder stringBuilder, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            // The text overload chains through this constructor, so it gets these defaults as
            // well.
            ButtonStyle = Button.ButtonStyle.Primary;
            ButtonIcon = LineAwesomeIcon.none;
            Size = Button.ButtonSize.Normal;
        }

        public ButtonDropDown(StringBuilder stringBuilder, string buttonText, ComponentAttributes attributes = null) : this(stringBuilder, attributes)
        {
            ButtonText = buttonText;
        }

        protected override void PostInitialise()
        {
            // The button carries DropDownID as its element ID. It is disposed at the end of the
            // using block, before base.PostInitialise writes anything further.
            using (var btn = new Button(internalStringBuilder, new ComponentAttributes(DropDownID, classes: "dropdown-toggle")))
            {
                btn.Type = Button.ButtonType.Button;
                btn.Text = ButtonText;
                btn.Icon = ButtonIcon;
                btn.Size = Size;

                // SmallWidth comes from DropDownBase; here it only adds the extra class to the
                // toggle button.
                if (SmallWidth)
                    btn.Attributes.AddClass("small-width");

                // Each style maps to exactly one Bootstrap class; for example, Outline_Danger
                // becomes "btn-outline-danger". A style value with no case below leaves the button
                // with no btn-* colour class.
                switch (ButtonStyle)
                {
                    case Button.ButtonStyle.Primary:
                        {
                            btn.Attributes.AddClass("btn-primary");
                            break;
                        }
                    case Button.ButtonStyle.Secondary:
                        {
                            btn.Attributes.AddClass("btn-secondary");
                            break;
                        }
                    case Button.ButtonStyle.Info:
                        {
                            btn.Attributes.AddClass("btn-info");
                            break;
                        }
                    case Button.ButtonStyle.Success:
                        {
                            btn.Attributes.AddClass("btn-success");
                            break;
                        }
                    case Button.ButtonStyle.Warning:
                        {
                            btn.Attributes.AddClass("btn-warning");
                            break;
                        }
                    case Button.ButtonStyle.Danger:
                        {
                            btn.Attributes.AddClass("btn-danger");
                            break;
                        }
                    case Button.ButtonStyle.Light:
                        {
                            btn.Attributes.AddClass("btn-light");
                            break;
                        }
                    case Button.ButtonStyle.Dark:
                        {
                            btn.Attributes.AddClass("btn-dark");
                            break;
                        }
                    case Button.ButtonStyle.Link:
                        {
                            btn.Attributes.AddClass("btn-link");
                            break;
                        }
                    case Button.ButtonStyle.Outline_Primary:
                        {
                            btn.Attributes.AddClass("btn-outline-primary");
                            break;
                        }
                    case Button.ButtonStyle.Outline_Secondary:
                        {
                            btn.Attributes.AddClass("btn-outline-secondary");
                            break;
                        }
                    case Button.ButtonStyle.Outline_Info:
                        {
                            btn.Attributes.AddClass("btn-outline-info");
                            break;
                        }
                    case Button.ButtonStyle.Outline_Success:
                        {
                            btn.Attributes.AddClass("btn-outline-success");
                            break;
                        }
                    case Button.ButtonStyle.Outline_Warning:
                        {
                            btn.Attributes.AddClass("btn-outline-warning");
                            break;
                        }
                    case Button.ButtonStyle.Outline_Danger:
                        {
                            btn.Attributes.AddClass("btn-outline-danger");
                            break;
                        }
                }

                // These attributes let Bootstrap's dropdown script bind the button as the menu
                // toggle and start it in the collapsed accessibility state.
                btn.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                btn.Attributes.AddCustomAttribute("aria-haspopup", "true");
                btn.Attributes.AddCustomAttribute("aria-expanded", "false");
            }



            base.PostInitialise();
        }

        protected override void PreClose()
        {
            // base.PreClose runs first, so whatever the base writes at close comes before
            // dropDownMenu is disposed.
            base.PreClose();

            dropDownMenu.Dispose();
        }
    }
}
