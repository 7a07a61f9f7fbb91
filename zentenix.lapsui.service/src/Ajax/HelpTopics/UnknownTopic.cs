/*
 * Fallback help topic with a question-mark icon and one localized paragraph. It has no
 * HelpTopicAttr, so the modal's attribute lookup never picks it by ID; the modal returns it for a
 * blank or unmatched topic.
 */
using zentenix.http.Components.Icons;
using zentenix.system.Localization;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    internal class UnknownTopic : IHelpTopic
    {        
        public LineAwesomeIcon Icon
        {
            get { return LineAwesomeIcon.Question; }
        }        
        
        public void Title(StringBuilder stringBuilder, Language language)
        {            
            stringBuilder.Append(language.GetString("help_UnknownTopic_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            using (http.Components.Paragraph paragraph = new http.Components.Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_UnknownTopic_Body_1"));
            }
        }
    }
}
