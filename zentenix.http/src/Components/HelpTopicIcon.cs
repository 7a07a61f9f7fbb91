/*
 * A help link built on Anchor that opens in a new browsing context and carries the topic id in a
 * data-topic attribute, with the click-help class. When no Text is set, it ends with a
 * screen-reader span holding the title. E.g. title "Help" and topic "t1" give <a
 * class="click-help" href="#" title="Help" target="_blank" data-topic="t1" >icon<span
 * class="sr-only">Help</span></a>.
 */
using zentenix.http.Components.Icons;
using System.Text;

namespace zentenix.http.Components
{
    public class HelpTopicIcon : Anchor
    {
        private string _helpTopicId { get; set; }
        
        public bool LargeIcon { get; set; }

        public HelpTopicIcon(StringBuilder stringBuilder, string helpTopicId, string title, LineAwesomeIcon icon, ComponentAttributes attributes = null)
            : base(stringBuilder, attributes)
        {
            Icon = icon;
            _helpTopicId = helpTopicId;
            Target = AnchorTarget.Blank;
            HREF = "#";
            Title = title;
        }

        protected override void SetProperties()
        {
            base.SetProperties();
            
            this.Attributes.AddClass("click-help");
            this.Attributes.AddCustomAttribute("data-topic", _helpTopicId);

            if (LargeIcon)
                Attributes.AddClass("icon-large");
        }

        protected override void PreClose()
        {
            base.PreClose();

            if (string.IsNullOrWhiteSpace(Text))
            {
                internalStringBuilder.Append("<span class=\"sr-only\">" + Title + "</span>");
            }
        }
    }
}
