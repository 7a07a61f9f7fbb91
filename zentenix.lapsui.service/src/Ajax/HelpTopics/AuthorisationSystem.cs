/*
 * Help topic registered under the ID "authorisation". It shows a key icon and a localized title.
 * Its body is built from five localized strings, each looked up in the caller's language and
 * appended to the shared builder: one paragraph, a three-item unordered list, then a closing
 * paragraph.
 */
using zentenix.http.Components;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.system.Localization;
using System.Text;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    [HelpTopicAttr("authorisation")]
    internal class AuthorisationSystem : IHelpTopic
    {
        public LineAwesomeIcon Icon
        {
            get { return LineAwesomeIcon.Key; }
        }

        public void Title(StringBuilder stringBuilder, Language language)
        {
            stringBuilder.Append(language.GetString("help_Authorisation_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            // Each component writes into the same builder one after another, so the first
            // paragraph, the list and the last paragraph appear in this order.
            using (Paragraph paragraph = new Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_Authorisation_Body_1"));
            }

            using (ListUnordered list = new ListUnordered(stringBuilder, null))
            {
                list.AddItem(language.GetString("help_Authorisation_Body_2"));
                list.AddItem(language.GetString("help_Authorisation_Body_3"));
                list.AddItem(language.GetString("help_Authorisation_Body_4"));
            }

            using (Paragraph paragraph = new Paragraph(stringBuilder, null))
            {
                paragraph.Append(language.GetString("help_Authorisation_Body_5"));
            }
        }
    }
}
