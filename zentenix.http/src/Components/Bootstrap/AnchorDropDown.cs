/*
 * Renders a dropdown whose toggle is a plain link and whose menu holds links, checkboxes or radio
 * buttons, all written into the shared StringBuilder. DropDownBase supplies the wrapper div and
 * the deferred menu container. This class adds wrapper classes in SetProperties and writes the
 * toggle anchor in PostInitialise ahead of the menu. Each Add method then appends one entry inside
 * that menu, initialising the component on first use so no explicit Initialise call is needed. The
 * Content mode decides which of the link, checkbox or radio methods may be called, and the other
 * two of those throw.
 */
using zentenix.http.Components.Icons;
using System.Net;
using System.Text;

namespace zentenix.http.Components.Bootstrap
{
    public class AnchorDropDown : DropDownBase
    {
        /// <summary>
        /// Decides which item method is allowed. Links is the default because it is the first
        /// member, so a dropdown built without setting Content accepts AddMenuItem but rejects
        /// checkboxes and radios.
        /// </summary>
        public enum ContentType
        {
            Links,
            Checkboxes,
            RadioButtons
        }

        public string AnchorText { get; set; }

        /// <summary>
        /// When true, SetProperties adds the small class to the wrapper div.
        /// </summary>
        public bool Small { get; set; }

        public ContentType Content { get; set; }

        public AnchorDropDown(StringBuilder stringBuilder, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
        }

        public AnchorDropDown(StringBuilder stringBuilder, string anchorText, ComponentAttributes attributes = null)
            : this(stringBuilder, attributes)
        {
            this.AnchorText = anchorText;
        }

        /// <summary>
        /// Runs after the base has added the direction classes. Links adds no content class, so
        /// only checkbox and radio dropdowns get an extra marker class.
        /// </summary>
        protected override void SetProperties()
        {
            base.SetProperties();

            Attributes.AddClass("dropdown-link");

            if (Small)
            {
                Attributes.AddClass("small");
            }

            switch (Content)
            {
                case ContentType.Checkboxes:
                    Attributes.AddClass("dropdown-checkboxes");
                    break;
                case ContentType.RadioButtons:
                    Attributes.AddClass("dropdown-radio");
                    break;
            }
        }

        /// <summary>
        /// Writes the toggle link before calling the base, so in the output it comes ahead of the
        /// menu container that base.PostInitialise opens. The link points at # and uses DropDownID
        /// as its id. data-toggle=dropdown is the attribute Bootstrap's script uses to bind the
        /// toggle to its menu.
        /// </summary>
        protected override void PostInitialise()
        {
            using (Anchor anchor = new Anchor(internalStringBuilder,
                "#", new ComponentAttributes(DropDownID, null, new string[] { "dropdown-toggle" })))
            {
                anchor.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                anchor.Attributes.AddCustomAttribute("aria-haspopup", "true");
                anchor.Attributes.AddCustomAttribute("aria-expanded", "false");
                anchor.Append(AnchorText);
            }

            base.PostInitialise();
        }

        public void AddMenuItem(string text, string href, LineAwesomeIcon icon = LineAwesomeIcon.none)
        {
            // Initialising on first use opens the wrapper and the menu container, so the anchor
            // below is written inside the menu.
            if (!Initialised)
            {
                Initialise();
            }

            // The mode check runs after initialisation, so a rejected call has still opened the
            // component.
            if (Content != ContentType.Links)
            {
                throw new System.InvalidCastException("Cannot add menu links to non-link dropdown.");
            }

            using (Anchor anchor = new Anchor(internalStringBuilder,
                new ComponentAttributes(attributeClasses: new string[] { "dropdown-item" })))
            {
                anchor.HREF = href;
                anchor.Icon = icon;
                anchor.Append(text);
            }
        }

        /// <summary>
        /// Same as the overload above, but also sets an id and extra classes. Classes is joined
        /// after a space, so "active" gives "dropdown-item active", while a null classes gives
        /// "dropdown-item " with a trailing space.
        /// </summary>
        public void AddMenuItem(string text, string href, string id, string classes, LineAwesomeIcon icon = LineAwesomeIcon.none)
        {
            if (!Initialised)
            {
                Initialise();
            }

            if (Content != ContentType.Links)
            {
                throw new System.InvalidCastException("Cannot add menu links to non-link dropdown.");
            }

            using (Anchor anchor = new Anchor(internalStringBuilder,
                new ComponentAttributes(id, null,
                new string[] { "dropdown-item " + classes })))
            {
                anchor.HREF = href;
                anchor.Icon = icon;
                anchor.Append(text);
            }
        }

        public void AddCheckbox(string text, string name, string value, bool isChecked = false)
        {
            if (!Initialised)
            {
                Initialise();
            }

            // The checkbox and radio methods each accept only their own mode and throw
            // InvalidCastException otherwise.
            if (Content != ContentType.Checkboxes)
            {
                throw new System.InvalidCastException("Cannot add checkbox links to non-checkbox dropdown.");
            }

            using (Div div = new Div(internalStringBuilder,
                new ComponentAttributes(attributeClasses: new string[] { "dropdown-item" })))
            {
                // The output order of the placeholders is name, value, checked, then text. For
                // text "A&B", name "f", value "1" and isChecked true, this writes <input
                // type="checkbox" name="f" value="1" checked /><label>A&amp;B</label>.
                div.AppendFormat("<input type=\"checkbox\" name=\"{0}\" value=\"{1}\" {3} /><label>{2}</label>",
                    WebUtility.HtmlEncode(name), WebUtility.HtmlEncode(value), WebUtility.HtmlEncode(text), isChecked ? "checked" : "");
            }
        }

        public void AddRadioButton(string text, string name, string value, bool isChecked = false)
        {
            if (!Initialised)
            {
                Initialise();
            }
            
            if (Content != ContentType.RadioButtons)
            {
                throw new System.InvalidCastException("Cannot add radio links to non-radio dropdown.");
            }

            using (Div div = new Div(internalStringBuilder,
                new ComponentAttributes(attributeClasses: new string[] { "dropdown-item" })))
            {
                // Same layout as AddCheckbox. Radios that share one name form a single group in
                // the browser, so pass the same name for mutually exclusive choices.
                div.AppendFormat("<input type=\"radio\" name=\"{0}\" value=\"{1}\" {3} /><label>{2}</label>",
                    WebUtility.HtmlEncode(name), WebUtility.HtmlEncode(value), WebUtility.HtmlEncode(text), isChecked ? "checked" : "");
            }
        }

        /// <summary>
        /// Allowed in every Content mode. Nothing is appended inside the block, so the output is a
        /// div carrying only the dropdown-divider class.
        /// </summary>
        public void AddDivider()
        {
            if (!Initialised)
            {
                Initialise();
            }

            using (new Div(internalStringBuilder,
                new ComponentAttributes(attributeClasses: new string[] { "dropdown-divider" })))
            {

            }
        }

        public void AddHeader(string headerText)
        {
            if (!Initialised)
            {
                Initialise();
            }

            // Allowed in every Content mode. The text goes inside a HeaderText built with 6 and
            // the dropdown-header class.
            using (HeaderText header = new HeaderText(internalStringBuilder, 6,
                new ComponentAttributes(attributeClasses: new string[] { "dropdown-header" })))
            {
                header.Append(headerText);
            }
        }

        protected override void PreClose()
        {
            base.PreClose();

            dropDownMenu.Dispose();
        }
    }
}
