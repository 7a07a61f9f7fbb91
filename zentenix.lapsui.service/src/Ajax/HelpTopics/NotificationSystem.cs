/*
 * Help topic under the ID "notifications" with a bell icon. Title appends one localized string and
 * Body wraps another in a single paragraph, both in the language the caller passes.
 */
using zentenix.http.Components;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.system.Localization;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    [HelpTopicAttr("notifications")]
    internal class NotificationSystem : IHelpTopic
    {
        public LineAwesomeIcon Icon
        {
            get { return LineAwesomeIcon.Bell; }
        }

        public void Title(StringBuilder stringBuilder, Language language)
        {
            stringBuilder.Append(language.GetString("help_NotificationSystem_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            // The string key is the only content here, so the text shown comes entirely from the
            // language resources.
            using (Paragraph paragraph = new Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_NotificationSystem_Body_1"));
            }

        }
    }
}
