/*
 * Defines the kinds of item a dropdown menu can hold. Each kind writes its own markup into the
 * builder passed to GetItem, and the caller says whether it is the active item. Headers and
 * dividers only display, anchors link somewhere, checkbox and radio items emit raw input elements,
 * and hidden-value items carry a data-value for client script to read. ToString returns the label
 * or header text where the item has one.
 */
using System.Linq;
using System.Text;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;

namespace zentenix.http.Components.Bootstrap.Dropdowns
{
    public abstract class DropDownItem
    {
        public abstract void GetItem(StringBuilder builder, bool active = false);

        /// <summary>
        /// Calls object's own ToString, so a subclass with no override, such as the divider, shows
        /// its type name.
        /// </summary>
        public override string ToString() => base.ToString();
    }

    /// <summary>
    /// just a text heading
    /// </summary>
    public class DropDownHeader : DropDownItem
    {
        public string HeaderText { get; set; }

        public override void GetItem(StringBuilder builder, bool active = false)
        {
            using (var header = new HeaderText(builder, 6, new ComponentAttributes(classes: "dropdown-header")))
            {
                header.Append(HeaderText);
            }
        }

        public override string ToString() => HeaderText;
    }

    /// <summary>
    /// just a dropdown divider/seperator
    /// </summary>
    public class DropDownDivider : DropDownItem
    {
        public override void GetItem(StringBuilder builder, bool active = false)
        {
            using (var div = new Div(builder, new ComponentAttributes(classes: "dropdown-divider")))
            {
                
            }
        }
    }

    public class DropDownAnchor : DropDownItem
    {
        public string Label { get; set; }
        public string HREF { get; set; } = "#";
        public string Title { get; set; }
        /// <summary>
        /// ID reads and writes through Attributes, so replacing Attributes through the constructor
        /// or the setter also changes ID.
        /// </summary>
        public string ID { get => Attributes.ID; set => Attributes.ID = value; }
        public LineAwesomeIcon Icon { get; set; }
        public LineAwesomeBrand Brand { get; set; }
        public ComponentAttributes Attributes { get; set; } = new ComponentAttributes();

        public DropDownAnchor() { }
        public DropDownAnchor(ComponentAttributes attributes)
        {
            // A null argument keeps the default ComponentAttributes instance rather than leaving
            // Attributes null.
            if (attributes != null)
                Attributes = attributes;
        }

        

        public override string ToString() => Label;

        public override void GetItem(StringBuilder builder, bool active = false)
        {
            // Attributes has a public setter and may have been set to null after construction, so
            // it is rebuilt before use.
            if (Attributes == null)
                Attributes = new ComponentAttributes();
            Attributes.ID = ID;

            Attributes.AddClass("dropdown-item ddi-anchor " + (active ? "active" : ""));

            using (var anchor = new Anchor(builder, Attributes))
            {
                anchor.HREF = HREF;
                anchor.Title = Title;

                // Icon takes precedence: Brand is applied only when Icon is none.
                if (Icon != LineAwesomeIcon.none)
                    anchor.Icon = Icon;
                else if (Brand != LineAwesomeBrand.none)
                    anchor.Brand = Brand;

                // Label is inserted into the markup as is, so it may contain HTML.
                anchor.Append($"<span class=\"dropdown-item-label\">{Label}</span>");
            }
        }
    }

    public class DropDownCheckBox : DropDownItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Label { get; set; }

        public override void GetItem(StringBuilder builder, bool active = false)
        {
            using (var div = new Div(builder, new ComponentAttributes(classes: "dropdown-item ddi-checkbox")))
            {
                // The active flag adds the checked attribute, and Name, Value and Label are
                // concatenated into the markup unchanged.
                div.Append("<input type=\"checkbox\" name=\"" + Name + "\" value=\"" + Value + "\" " + (active ? "checked" : "") + " />" +
                    $"<label class=\"dropdown-item-label\">{Label}</label>"
                    );
            }
        }

        public override string ToString() => Label;
    }

    public class AnchorDropDownRadio : DropDownItem
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Label { get; set; }

        public override void GetItem(StringBuilder builder, bool active = false)
        {
            using (var div = new Div(builder, new ComponentAttributes(classes: "dropdown-item ddi-radio")))
            {
                // Uses the same layout as the checkbox item; radios that share one Name form a
                // group, so the browser keeps only one of them checked.
                div.Append("<input type=\"radio\" name=\"" + Name + "\" value=\"" + Value + "\" " + (active ? "checked" : "") + " />" +
                    $"<label class=\"dropdown-item-label\">{Label}</label>"
                    );
            }
        }

        public override string ToString() => Label;
    }

    /// <summary>
    /// this will not do anything by itself, you have to add an event listener to check the value of the anchor
    /// when it's clicked
    /// </summary>
    public class AnchorDropDownHiddenValue : DropDownItem
    {
        public string Label { get; set; }
        public string Value { get; set; }
        public LineAwesomeIcon Icon { get; set; }

        public override void GetItem(StringBuilder builder, bool active = false)
        {
            using (var anchor = new Anchor(builder, new ComponentAttributes(classes: "dropdown-item ddi-hidden")))
            {
                anchor.HREF = "#";
                anchor.Icon = Icon;

                if (active)
                    anchor.Attributes.AddClass("active");

                // Client script reads data-value on click, and AnchorDropDown copies the same
                // Value into its hidden input for the selected item.
                anchor.Attributes.AddCustomAttribute("data-value", Value);

                anchor.Append($"<span class=\"dropdown-item-label\">{Label}</span>");
            }
        }

        public override string ToString() => Label;
    }
}
