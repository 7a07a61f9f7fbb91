/*
 * Defines a help topic as an icon plus methods that write its title and body, in a given language,
 * into a supplied StringBuilder.
 */
using zentenix.http.Components.Icons;
using zentenix.system.Localization;
using System.Text;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    internal interface IHelpTopic
    {
        LineAwesomeIcon Icon { get; }
        void Title(StringBuilder stringBuilder, Language language);
        void Body(StringBuilder stringBuilder, Language language);
    }
}
