/*
 * Renders an administrator-only table of the active user sessions that SessionManager returns, one
 * row per session. An empty or missing list produces a red error card instead of a table.
 */
using System.Collections.Generic;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.http.DResource;
using zentenix.resourcemanager;
using Icon = zentenix.http.Components.Icons.LineAwesomeIcon;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Other
{
    [DResourceAttr(AttrResourceName, 1, 1)]
    internal class SectionSessions : AjaxResource
    {
        private const string AttrResourceName = "config-sessions.html";

        public SectionSessions() { }

        /// <summary>
        /// Beyond the base check, this requires the Administrator user setting; every other user is
        /// refused.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized()) return false;
            if (!UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.Administrator)) return false;

            return true;
        }

        public override void BuildHTML()
        {
            IReadOnlyList<UserSession> sessions = SessionManager.GetActiveSessions();
            // Both null and an empty list count as no sessions, and the return skips the table
            // entirely.
            if (sessions == null || sessions.Count == 0)
            {
                using (Card c = new Card(Builder.HTMLContent, new ComponentAttributes(null, null, ["mb-4"])))
                {
                    c.SetColour(BootstrapColour.RedOrange, BootstrapColour.White);
                    c.Title = Builder.GetLanguageString("error_AnErrorOccurred");
                    c.AddParagraph(Builder.GetLanguageString("settings_Sessions_Error_NoSessions"));
                }
                return;
            }
            using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, ["site-settings-card box-shadow-soft"])))
            {
                using (Table t = new Table(Builder.HTMLContent))
                {
                    t.Responsive = true;
                    t.AddHeader(null, [
                        Builder.GetLanguageString("settings_Sessions_Header_Username"),
                        Builder.GetLanguageString("settings_Sessions_Header_LastSeen"),
                        Builder.GetLanguageString("settings_Sessions_Header_WIA"),
                        Builder.GetLanguageString("settings_Sessions_Header_Kerberos"),
                        Builder.GetLanguageString("settings_Sessions_Header_SAML"),
                        Builder.GetLanguageString("settings_Sessions_Header_IPAddr"),
                        Builder.GetLanguageString("settings_Sessions_Header_Language")
                        ]);
                    // Cells follow the header order: username, last request time, three yes/no
                    // icon cells for integrated authentication, Kerberos and SAML, then IP address
                    // and language.
                    foreach (UserSession us in sessions)
                    {
                        using (Row r = t.AddRow())
                        {
                            r.AddCell(us.FullUsername);
                            r.AddCell(ConfigHelpers.ToFormattedDateTime(us.LastRequest));
                            // Each flag picks the icon and its label text together: a check icon
                            // with Enabled or True, otherwise a cross with Disabled or False. The
                            // SAML cell is true only when AuthenticationMethod equals
                            // AuthenticationMethodTypes.SAML.
                            r.AddIconCell(us.UseIntegratedAuthentication ? Icon.LASquareCheckSolid : Icon.LATimesCircleSolid, BootstrapColour.White, us.UseIntegratedAuthentication ? Builder.GetLanguageString("label_Enabled") : Builder.GetLanguageString("label_Disabled"));
                            r.AddIconCell(us.IsUsingKerberos ? Icon.LASquareCheckSolid : Icon.LATimesCircleSolid, BootstrapColour.White, us.IsUsingKerberos ? Builder.GetLanguageString("label_True") : Builder.GetLanguageString("label_False"));
                            r.AddIconCell(us.AuthenticationMethod == AuthenticationMethodTypes.SAML ? Icon.LASquareCheckSolid : Icon.LATimesCircleSolid, BootstrapColour.White, us.AuthenticationMethod == AuthenticationMethodTypes.SAML ? Builder.GetLanguageString("label_True") : Builder.GetLanguageString("label_False"));
                            // A null IP address shows the literal text Unknown, which is not taken
                            // from the language strings.
                            r.AddCell(us.UserIPAddress ?? "Unknown");
                            r.AddCell(us.Language.CurrentLanguage);
                        }
                    }
                }
            }
        }
    }
}
