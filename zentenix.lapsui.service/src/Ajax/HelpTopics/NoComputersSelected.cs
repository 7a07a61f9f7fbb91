/*
 * Help topic under the ID "nocomputers" with a warning-triangle icon. Title appends one localized
 * string, and Body wraps one more localized string in a single paragraph. Both are looked up in
 * the given language and written into the builder the caller passes in.
 */
using zentenix.http.Components.Icons;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB;
using zentenix.system.Localization;
using System.Text;
using System.Linq;
using zentenix.http.Components;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    [HelpTopicAttr("nocomputers")]
    internal class NoComputersSelected : IHelpTopic
    {      
        public LineAwesomeIcon Icon
        {
            get { return LineAwesomeIcon.ExclamationTriangle; }
        }        
        
        public void Title(StringBuilder stringBuilder, Language language)
        {            
            stringBuilder.Append(language.GetString("help_NoComputersSelected_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            // A single paragraph, written directly into the shared builder.
            using (http.Components.Paragraph paragraph = new http.Components.Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_NoComputersSelected_Body_1"));
            }
        }
    }
}
