/*
 * A link with class title-help and href "#". Its title attribute holds the help text shown on
 * hover, and its body is the content text. E.g. content "C" and title "T" give <a title="T"
 * class="title-help" href="#" >C</a>.
 */
using System.Text;

namespace zentenix.http.Components
{
    /// <summary>
    /// Displays help text on mouse hover of text
    /// </summary>
    public class TextHoverHelp : HTMLComponent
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

        private string ContentText;

        public TextHoverHelp(StringBuilder stringBuilder, string contentText, string titleText, ComponentAttributes attributes = null)
            :base(stringBuilder, attributes)
        {
            ContentText = contentText;
            // Title must be set before Initialise, because the attribute set refuses changes once
            // it has been written.
            this.Attributes.Title = titleText;

            this.Initialise();
        }

        protected override void SetProperties()
        {
            this.Attributes.AddClass("title-help");
            this.Attributes.AddCustomAttribute("href", "#");

            base.SetProperties();
        }

        protected override void PreClose()
        {
            // Written just before the closing tag, so anything the caller appends comes before the
            // content text.
            if (!string.IsNullOrWhiteSpace(ContentText))
                this.internalStringBuilder.Append(ContentText);

            base.PreClose();
        }
    }
}
