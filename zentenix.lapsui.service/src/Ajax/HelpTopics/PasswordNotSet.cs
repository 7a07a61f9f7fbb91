/*
 * Two help topics share this file: "notset" covers a password that has not been set, and "expired"
 * covers one that has expired. Each returns its own icon, appends a localized title, and writes
 * two localized paragraphs in a fixed order into the builder the caller supplies.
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
    [HelpTopicAttr("notset")]
    internal class PasswordNotSet : IHelpTopic
    {      
        public LineAwesomeIcon Icon
        {
            get { return LineAwesomeIcon.MinusCircle; }
        }        
        
        public void Title(StringBuilder stringBuilder, Language language)
        {            
            stringBuilder.Append(language.GetString("help_PasswordNotSet_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            // Two separate Paragraph blocks produce two paragraphs, with the first string key
            // written before the second.
            using (http.Components.Paragraph paragraph = new http.Components.Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_PasswordNotSet_Body_1"));
            }
            using (http.Components.Paragraph paragraph = new http.Components.Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_PasswordNotSet_Body_2"));
            }
        }
    }

    /// <summary>
    /// The help modal picks this topic when the requested value is "expired" in any letter case.
    /// </summary>
    [HelpTopicAttr("expired")]
    internal class ExpiredPassword : IHelpTopic
    {             
        public LineAwesomeIcon Icon
        {
            // Solid variant of the warning triangle, so it looks different from the icon of the
            // no-computers topic.
            get { return LineAwesomeIcon.ExclamationTriangleSolid; }
        }        
        
        public void Title(StringBuilder stringBuilder, Language language)
        {            
            stringBuilder.Append(language.GetString("help_Password_Expired_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            // Same two-paragraph layout as the not-set topic, using the expired-password string
            // keys.
            using (http.Components.Paragraph paragraph = new http.Components.Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_Password_Expired_Body_1"));
            }
            using (http.Components.Paragraph paragraph = new http.Components.Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_Password_Expired_Body_2"));
            }
        }

       
    }
}
