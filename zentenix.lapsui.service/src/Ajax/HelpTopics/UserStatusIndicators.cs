/*
 * Supplies the help topic registered under "userstatusindicators": a question-mark icon, a
 * localized title and a body. The body is a table that pairs each user-status icon with its
 * localized settings label. Title and Body append into the caller's StringBuilder rather than
 * returning strings.
 */
using System.Text;

using zentenix.http.Components;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;

using zentenix.system.Localization;

namespace zentenix.lapsui.service.Ajax.HelpTopics
{
    [HelpTopicAttr("userstatusindicators")]
    class UserStatusIndicators : IHelpTopic
    {
        public LineAwesomeIcon Icon
        {
            get
            {
                return LineAwesomeIcon.QuestionCircle;
            }
        }

        public void Title(StringBuilder stringBuilder, Language language)
        {
            stringBuilder.Append(language.GetString("help_UserStatusIndicators_Title"));
        }

        public void Body(StringBuilder stringBuilder, Language language)
        {
            // The table writes into the same builder that Body receives, so the rows must be added
            // inside this using block.
            using (Table fontIconsTable = new Table(stringBuilder, null))
            {
                // Each row pairs italic icon markup with its label and a trailing period. The rows
                // appear in the order they are added.
                fontIconsTable.AddRow(LineAwesome.ToItalic(LineAwesomeIcon.FingerprintSolid), language.GetString("settings_Users_Label_TwoFactor") + ".");
                fontIconsTable.AddRow(LineAwesome.ToItalic(LineAwesomeIcon.Pen), language.GetString("settings_Users_Label_EditSettings") + ".");
                fontIconsTable.AddRow(LineAwesome.ToItalic(LineAwesomeIcon.UserCog), language.GetString("settings_Users_Label_EditSelfService") + ".");
                fontIconsTable.AddRow(LineAwesome.ToItalic(LineAwesomeIcon.History), language.GetString("settings_Users_Label_ViewHistory") + ".");
                fontIconsTable.AddRow(LineAwesome.ToItalic(LineAwesomeIcon.UserClock), language.GetString("settings_Users_Label_SelfService") + ".");
                fontIconsTable.AddRow(LineAwesome.ToItalic(LineAwesomeIcon.CitadelSolid), language.GetString("settings_Users_Label_BypassExpiredChecks") + ".");
            }
        }
    }
}
