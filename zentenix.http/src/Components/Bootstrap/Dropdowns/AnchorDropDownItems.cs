using zentenix.http.Components.Icons;
using System.Linq;
using System.Net;
using System.Text;

namespace zentenix.http.Components.Bootstrap.Dropdowns
{
    /// <summary>
    /// Abstract base class for the components that comprise a Bootstrap Dropdown menu.
    /// </summary>
    public abstract class AnchorDropDownItem
    {
        /// <summary>
        /// The implementation for how each item will be rendered in HTML/Javascript.
        /// </summary>
        /// <param name="builder">StringBuilder reference where the HTML content will be appended to</param>
        /// <param name="active">Determines if the particular option is active or not</param>
        public abstract void GetItem(StringBuilder builder, bool active = false);
    }

    /// <summary>
    /// Represents a header in a Bootstrap Dropdown menu
    /// </summary>
    public class AnchorDropDownHeader : AnchorDropDownItem
    {
        /// <summary>
        /// The text displayed as the header of the given dropdown element
        /// </summary>
        public string HeaderText { get; set; }

        /// <summary>
        /// Renders the current dropdown header as HTML
        /// </summary>
        /// <param name="builder">builder to render to</param>
        /// <param name="active">irrelevant for this item type</param>
        public override void GetItem(StringBuilder builder, bool active = false)
        {
            // The header is an h6 because Bootstrap styles "dropdown-header" on that element. The
            // active flag is ignored.
            using (var h6 = new HeaderText(builder, 6, new ComponentAttributes(null, null, "dropdown-header")))
            {
                h6.Append(this.HeaderText);
            }
        }
    }

    /// <summary>
    /// Represents a horizontal rule in a Bootstrap Dropdown menu
    /// </summary>
    public class AnchorDropDownDivider : AnchorDropDownItem
    {
        /// <summary>
        /// Renders the current dropdown divider as HTML
        /// </summary>
        /// <param name="builder">Builder to render to</param>
        /// <param name="active">irrelevant for this item type</param>
        public override void GetItem(StringBuilder builder, bool active = false)
        {
            // A divider has no content, so the block stays empty and only the wrapper element with
            // the "dropdown-divider" class is written.
            using (var div = new Div(builder, new ComponentAttributes(null, null, "dropdown-divider")))
            {
            }
        }
    }

    /// <summary>
    /// Represents an anchor in a Bootstrap Dropdown menu
    /// </summary>
    public class AnchorDropDownAnchor : AnchorDropDownItem
    {
        /// <summary>
        /// The anchors HTML "href" value
        /// </summary>
        public string HREF { get; set; } = "#";

        /// <summary>
        /// The displayed value for the item
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// The HTML id value of the given anchor item
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// CSS classes that can be added to the given anchor item (seperate with a space)
        /// </summary>
        public string Classes { get; set; }

        /// <summary>
        /// Displays a Line-Awesome Icon to the left of the text
        /// </summary>
        public LineAwesomeIcon Icon { get; set; }

        /// <summary>
        /// Renders the current dropdown anchor as HTML
        /// </summary>
        /// <param name="builder">Builder to render to</param>
        /// <param name="active">Determines if the element is active or not</param>
        public override void GetItem(StringBuilder builder, bool active = false)
        {
            // A null Classes concatenates as empty. When inactive, the trailing spaces are
            // harmless because HTML splits class lists on whitespace. Example: Classes "x" and
            // active gives "dropdown-item ddi-anchor x active".
            using (var a = new Anchor(builder, new ComponentAttributes(ID, null, "dropdown-item ddi-anchor " + Classes + " " + (active ? "active" : ""))))
            {
                // HREF defaults to "#", so an anchor without a target stays on the current page.
                a.HREF = HREF;
                // A null Icon is passed on unchanged.
                a.Icon = this.Icon;

                // Only the label is HTML-encoded here, so text such as "A & B" renders literally.
                // The span lets CSS target the label apart from the icon.
                a.Append("<span class=\"dropdown-item-label\">" + WebUtility.HtmlEncode(Label) + "</span>");
            }
        }
    }

    /// <summary>
    /// Represents a checkbox in a Bootstrap Dropdown menu
    /// </summary>
    public class AnchorDropDownCheckBox : AnchorDropDownItem
    {
        /// <summary>
        /// Name element provided as part of POST-backs
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Value element provided as part of POST-backs
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Displayed value for the item
        /// </summary>
        public string Label { get; set; }

        /// <summary>
        /// Renders the current dropdown checkbox as HTML
        /// </summary>
        /// <param name="builder">Builder to render to</param>
        /// <param name="active">Determines if the checkbox is checked or not</param>
        public override void GetItem(StringBuilder builder, bool active = false)
        {
            // The checkbox is wrapped in a div rather than an anchor, so clicking it toggles the
            // input instead of following a link.
            using (var divdropdownitem = new Div(builder, new ComponentAttributes(null, null, "dropdown-item ddi-checkbox")))
            {
                // Browsers submit the name/value pair only while the box is checked, so an
                // unchecked item sends nothing on POST-back. WebUtility.HtmlEncode returns null
                // for null input, and C# concatenates null as empty, so a missing Name, Value or
                // Label yields empty text.
                divdropdownitem.Append("<input type=\"checkbox\" name=\"" + WebUtility.HtmlEncode(Name) + "\" value=\"" + WebUtility.HtmlEncode(Value) + "\" " + (active ? "checked" : "") + " />" +
                    "<label class=\"dropdown-item-label\">" + WebUtility.HtmlEncode(Label) + "</label>");
            }
        }
    }
}
