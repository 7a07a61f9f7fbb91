/*
 * Maps a history action to how it is displayed: its language string, a Bootstrap colour and up to
 * two Line Awesome icons. GetActionInfo looks the name up through HistoryActionHelper and the
 * given or system Language. A switch then sets the colour and icons, and ActionInfo's defaults
 * stay in place for anything a case does not set.
 */
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Utilities
{
    /// <summary>
    /// How a history action is shown: its name in the reader's language, and the colour and
    /// icons drawn beside it.
    /// </summary>
    public static class HistoryLogFormatting
    {
        public class ActionInfo
        {
            public string LanguageString { get; set; }
            /// <summary>
            /// Cases that set only an icon keep these defaults, so ModifyConfig, for example, shows
            /// in Secondary with la_cog and no second icon.
            /// </summary>
            public BootstrapColour Colour { get; set; } = BootstrapColour.Secondary;
            public LineAwesomeIcon PrimaryIcon { get; set; } = LineAwesomeIcon.None;
            public LineAwesomeIcon SecondaryIcon { get; set; } = LineAwesomeIcon.None;
        }

        /// <summary>
        /// Without a language the system language is used.
        /// </summary>
        public static ActionInfo GetActionInfo(HistoryAction action, Language language = null)
        {
            // Each call without a language builds a new Language for the system language code.
            if (language == null)
            {
                language = Language.GetSystemLanguage();
            }

            // An action string missing from the resources comes back as the key itself, because
            // Language.GetString falls back to the key.
            ActionInfo info = new ActionInfo()
            {
                LanguageString = language.GetString(HistoryActionHelper.ActionLanguageString(action))
            };

            // The primary icon marks the subject: eye for reading, redo for resetting and desktop
            // for computer actions. The secondary icon marks the outcome: question for a request,
            // check for an authorisation and times for a denial. Colour follows the same split,
            // with Info for requests, Success for authorisations and Danger for denials and
            // failures. DenyReset, for instance, gives Danger with la_redo and la_times.
            switch (action)
            {
                case HistoryAction.Read: info.Colour = BootstrapColour.Primary; info.PrimaryIcon = LineAwesomeIcon.la_eye; break;
                case HistoryAction.ReadRequest: info.Colour = BootstrapColour.Info; info.PrimaryIcon = LineAwesomeIcon.la_eye; info.SecondaryIcon = LineAwesomeIcon.la_question; break;
                case HistoryAction.Reset: info.Colour = BootstrapColour.Warning; info.PrimaryIcon = LineAwesomeIcon.la_redo; break;
                case HistoryAction.ResetRequest: info.Colour = BootstrapColour.Info; info.PrimaryIcon = LineAwesomeIcon.la_redo; info.SecondaryIcon = LineAwesomeIcon.la_question; break;
                case HistoryAction.AuthoriseRead: info.Colour = BootstrapColour.Success; info.PrimaryIcon = LineAwesomeIcon.la_eye; info.SecondaryIcon = LineAwesomeIcon.la_check; break;
                case HistoryAction.AuthoriseReset: info.Colour = BootstrapColour.Success; info.PrimaryIcon = LineAwesomeIcon.la_redo; info.SecondaryIcon = LineAwesomeIcon.la_check; break;
                case HistoryAction.DenyRead: info.Colour = BootstrapColour.Danger; info.PrimaryIcon = LineAwesomeIcon.la_eye; info.SecondaryIcon = LineAwesomeIcon.la_times; break;
                case HistoryAction.DenyReset: info.Colour = BootstrapColour.Danger; info.PrimaryIcon = LineAwesomeIcon.la_redo; info.SecondaryIcon = LineAwesomeIcon.la_times; break;
                case HistoryAction.ModifyConfig: info.PrimaryIcon = LineAwesomeIcon.la_cog; break;
                case HistoryAction.AddUser: info.PrimaryIcon = LineAwesomeIcon.la_user_plus; break;
                case HistoryAction.RemoveUser: info.PrimaryIcon = LineAwesomeIcon.la_user_times; break;
                case HistoryAction.EditUser: info.PrimaryIcon = LineAwesomeIcon.la_user_edit; break;
                case HistoryAction.Login: info.Colour = BootstrapColour.Success; info.PrimaryIcon = LineAwesomeIcon.la_sign_in_alt; break;
                case HistoryAction.Logout: info.PrimaryIcon = LineAwesomeIcon.la_sign_out_alt; break;
                case HistoryAction.Information: info.Colour = BootstrapColour.Info; info.PrimaryIcon = LineAwesomeIcon.la_info_circle; break;
                case HistoryAction.Security: info.Colour = BootstrapColour.Danger; info.PrimaryIcon = LineAwesomeIcon.la_shield_alt; break;
                case HistoryAction.Error: info.Colour = BootstrapColour.Danger; info.PrimaryIcon = LineAwesomeIcon.la_exclamation_triangle; break;
                case HistoryAction.SelfServiceRead: info.Colour = BootstrapColour.Primary; info.PrimaryIcon = LineAwesomeIcon.la_eye; info.SecondaryIcon = LineAwesomeIcon.la_user; break;
                case HistoryAction.Search: info.PrimaryIcon = LineAwesomeIcon.la_search; break;
                case HistoryAction.SaveComputerInfo: info.PrimaryIcon = LineAwesomeIcon.la_desktop; info.SecondaryIcon = LineAwesomeIcon.la_edit; break;
                case HistoryAction.ComputerManagement: info.PrimaryIcon = LineAwesomeIcon.la_desktop; info.SecondaryIcon = LineAwesomeIcon.la_cogs; break;
                // Reading a BitLocker recovery key shares the Primary colour of a password read,
                // but it has its own key icon and no second icon.
                case HistoryAction.ReadBitlockerRecoveryKey: info.Colour = BootstrapColour.Primary; info.PrimaryIcon = LineAwesomeIcon.la_key; break;
                case HistoryAction.ReadComputerInfo: info.PrimaryIcon = LineAwesomeIcon.la_desktop; info.SecondaryIcon = LineAwesomeIcon.la_info; break;
                // A failed second factor is drawn like a denial, in Danger with a cross beside the
                // fingerprint.
                case HistoryAction.FailedTwoFactorAuthentication: info.Colour = BootstrapColour.Danger; info.PrimaryIcon = LineAwesomeIcon.la_fingerprint; info.SecondaryIcon = LineAwesomeIcon.la_times; break;
                case HistoryAction.Justification: info.Colour = BootstrapColour.Info; info.PrimaryIcon = LineAwesomeIcon.la_comment_alt; break;
                case HistoryAction.SnapshotOperation: info.PrimaryIcon = LineAwesomeIcon.la_history; break;
                // Any HistoryAction value without a case of its own shows as Muted with a question
                // mark.
                default: info.Colour = BootstrapColour.Muted; info.PrimaryIcon = LineAwesomeIcon.la_question; break;
            }

            return info;
        }
    }
}
