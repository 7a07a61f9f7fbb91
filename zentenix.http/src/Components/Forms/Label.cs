/*
 * Writes a label element, optionally tied to a form control through the for attribute, and opens
 * it at construction. Calling Required at any point before disposal adds an asterisk and
 * screen-reader text, which are written just before the closing tag.
 */
using zentenix.http.Components.Icons;
using System.Text;

namespace zentenix.http.Components.Forms
{
    public class Label : HTMLComponent
    {
        private bool _required;

        public override string ComponentTag => "label";

        protected override bool DeferredInit => true;

        public override bool HasClosingTag => true;

        public Label(StringBuilder stringBuilder, string forId = null, ComponentAttributes attributes = null) : base(stringBuilder, attributes)
        {
            // The for attribute is left out when forId is null or whitespace.
            if (!string.IsNullOrWhiteSpace(forId))
            {
                Attributes.AddCustomAttribute("for", forId);
            }

            Initialise();
        }

        public void Required() => _required = true;

        protected override void PreClose()
        {
            base.PreClose();

            if (_required)
            {
                internalStringBuilder.Append("<span class=\"required\" title=\"Required field\">*</span><span class=\"sr-only\">(required)</span>");
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
