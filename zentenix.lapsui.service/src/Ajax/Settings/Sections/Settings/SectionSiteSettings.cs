/*
 * Renders the site-wide settings form as HTML for users who may edit settings. Authorized admits a
 * request only when the base check passes and the user carries the EditSettings flag. BuildHTML
 * then writes eight cards in a fixed order into the shared Builder.HTMLContent buffer. Each card
 * is opened by AddSectionAnchor, filled by one section method and, apart from the index card,
 * closed by addSubmitRevertButtons. The section methods keep no state of their own: they read
 * current values from static configuration classes such as Security, ActiveDirectory, LogSettings,
 * Customisation, ComputerManagement and Worker, and turn each into a pre-filled input, checkbox or
 * select.
 */
using zentenix.activedirectory;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap.Dropdowns;
using zentenix.http.Components.Forms;
using Forms = zentenix.http.Components.Forms;
using static zentenix.http.Components.Forms.Button;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service.Ajax.Settings.EntraSettings;
using zentenix.lapsui.service.Config.Licencing;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using AuthenticatorApps = zentenix.lapsui.configuration.Security.AuthenticatorApps;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Settings
{
    using SAML = zentenix.lapsui.configuration.SAML;
    [DResourceAttr("config-sitesettings.html")]
    internal class SectionSiteSettings : AjaxResource
    {
        /// <summary>
        /// Written as the value of the stored-password field in sectionActiveDirectory whenever a
        /// password is already saved, so the saved password itself is never placed in the page. The
        /// field then holds this text rather than the real password, so a value equal to this
        /// constant coming back from the form is simply the field as the page drew it. The constant
        /// is public, so code outside this class can refer to the same text.
        /// </summary>
        public const string LAPS_PASSWORD_PLACEHOLDER = "This is a placeholder for the LAPS Password field";

        /// <summary>
        /// Key for the overnight daily choice in the directory refresh list. It sits directly after
        /// 1440, the plain daily interval, and differs from every other key in that dictionary, so
        /// both daily options exist as separate select values. Because options are selected by
        /// comparing the shown minutes with each key, a stored interval that works out to exactly
        /// 1441 minutes is shown as the overnight choice.
        /// </summary>
        public const int AD_UPDATE_INTERVAL_24_OVERNIGHT = 1441;

        /// <summary>
        /// Option value of the "not set" entry in the default login domain select. It is a fixed
        /// non-empty token, so choosing "not set" still posts a value, one kept apart from the
        /// domain names that make up the other options. The entry is pre-selected whenever
        /// Security.DefaultLoginDomain is null, empty or whitespace.
        /// </summary>
        public const string DEFAULT_LOGIN_DOMAIN_NOT_SET = "OVERLAPSDLDNOTSET";

        /// <summary>
        /// Nothing is set up here; every value shown is read from configuration while BuildHTML
        /// runs, so each render reflects the settings current at that moment.
        /// </summary>
        public SectionSiteSettings()
        { }

        /// <summary>
        /// Grants access only when both checks succeed. The flag test masks UserObject.Settings
        /// with EditSettings and compares the result with EditSettings, so other flags the user
        /// holds neither help nor hinder. With Settings equal to EditSettings combined with some
        /// other flag, the mask leaves EditSettings and the page is allowed; with Settings holding
        /// only that other flag, the mask yields something other than EditSettings and the request
        /// is refused.
        /// </summary>
        public override bool Authorized()
        {
            // The base check runs first and returns early, so the user's settings flags are only
            // examined for a request it has already approved.
            if (!base.Authorized())
                return (false);
            if ((UserObject.Settings & User.UserSetting.EditSettings) != User.UserSetting.EditSettings)
                return (false);
            return (true);
        }

        /// <summary>
        /// Writes an anchor with no content that marks the start of a card. Its ComponentAttributes
        /// carry the given name, which is what the "#pagetop" link targets. Every anchor gets the
        /// page-anchor class; data-icon and data-icon-source are added only for non-blank
        /// arguments, so the "pagetop" call emits neither and only the "entra" card passes a
        /// source.
        /// </summary>
        private void AddSectionAnchor(string name, string icon = null, string iconSource = null)
        {
            using (Anchor a = new Anchor(Builder.HTMLContent, new ComponentAttributes(name)))
            {
                // The page-anchor class is shared by all eight anchors BuildHTML writes, so the
                // section starts can be found together by that one class.
                a.Attributes.AddClass("page-anchor");
                if (!string.IsNullOrWhiteSpace(icon))
                    a.Attributes.AddCustomAttribute("data-icon", icon);
                if (!string.IsNullOrWhiteSpace(iconSource))
                    a.Attributes.AddCustomAttribute("data-icon-source", iconSource);
                a.Initialise();
            }
        }

        /// <summary>
        /// Fixes the order of cards on the page: index, security, password reset, logging,
        /// directory, tenant list, customisation and management. Each card is a Div with the same
        /// site-settings-card classes, an anchor named for the section, then the section's content.
        /// The anchor named "pagetop" must stay in the first card, because every back-to-top link
        /// written by addSubmitRevertButtons points at "#pagetop".
        /// </summary>
        public override void BuildHTML()
        {
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("pagetop");
                // The index card gets the dropdown but no button row, so it has no save, revert or
                // back-to-top controls.
                indexDropdown();
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("security", "la-lock");
                sectionSecurity();                
                addSubmitRevertButtons();
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("autoreset", "la-refresh");
                sectionPasswordReset();                
                addSubmitRevertButtons();
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("logging", "la-history");
                sectionLogging();
                addSubmitRevertButtons();
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("activedirectory", "la-book");
                sectionActiveDirectory();
                addSubmitRevertButtons();
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                // The third argument "lab" becomes data-icon-source; this is the only card with a
                // different icon source, matching the lab class prefix used on this card's heading
                // in sectionEntra.
                AddSectionAnchor("entra", "la-microsoft", "lab");
                sectionEntra();
                // Only the back-to-top link is drawn: showSubmit and showRevert are false, so this
                // card, whose body comes from TenantList, gets neither a save button nor the
                // revert link.
                addSubmitRevertButtons(true, false, false);
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("customisation", "la-flag-o");
                sectionCustomisation();
                addSubmitRevertButtons();
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "site-settings-card box-shadow-soft")))
            {
                AddSectionAnchor("management", "la-desktop");
                sectionManagement();
                addSubmitRevertButtons();
            }
        }

        /// <summary>
        /// Emits the index dropdown with id config-index-nav, labelled from settings_Site_Index,
        /// using the compass icon and link styling with Sorted set. No entries are added in this
        /// method; it only configures the button.
        /// </summary>
        private void indexDropdown()
        {
            using (ButtonDropDown dd = new ButtonDropDown(Builder.HTMLContent, Builder.GetLanguageString("settings_Site_Index"), new ComponentAttributes("config-index-nav")))
            {
                dd.ButtonIcon = LineAwesomeIcon.la_compass;
                dd.ButtonStyle = ButtonStyle.Link;
                dd.Sorted = true;
            }
        }

        /// <summary>
        /// Closing row shared by the cards. All three parts are shown by default. When all three
        /// flags are false, the method returns before anything is written, so not even the
        /// separating rule appears. Otherwise a rule and a flex container are written, and each
        /// enabled part is added in the fixed order back-to-top, save, revert.
        /// </summary>
        private void addSubmitRevertButtons(bool showBackToTop = true, bool showSubmit = true, bool showRevert = true)
        {
            if (!showBackToTop && !showSubmit && !showRevert)
                return;
            // The rule is written straight into the buffer ahead of the flex container, separating
            // the card's content from its buttons whenever at least one part is shown.
            Builder.HTMLContent.Append("<hr>");
            using (Div ac = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "form-buttons d-flex")))
            {
                if (showBackToTop)
                {
                    using (Anchor a = new Anchor(Builder.HTMLContent, "#pagetop", null))
                    {
                        // In the Bootstrap flex row, mr-auto gives the back-to-top link all the
                        // spare space on its right, pushing the save and revert controls to the
                        // far end.
                        a.Attributes.AddClass("btn btn-outline-info mr-auto");
                        a.Icon = LineAwesomeIcon.la_arrow_up;
                        a.Append(Builder.GetLanguageString("button_BackToTop"));
                    }
                }
                if (showSubmit)
                {
                    // A submit-type button, so clicking it makes the browser post the enclosing
                    // form; this class renders the button but creates no form element of its own.
                    using (Forms.Button bs = new Forms.Button(Builder.HTMLContent))
                    {
                        bs.Type = ButtonType.Submit;
                        bs.Text = Builder.GetLanguageString("button_SaveChanges");
                        bs.Icon = LineAwesomeIcon.la_save;
                        bs.Style = ButtonStyle.Primary;
                        bs.Attributes.AddClass("mr-1");
                    }
                }
                if (showRevert)
                {
                    using (Anchor a = new Anchor(Builder.HTMLContent, new ComponentAttributes(null, null, "btn btn-outline-secondary")))
                    {
                        // Reverting is a plain link to config.html?section=site: following it
                        // reloads the site section from the saved configuration. Edits not yet
                        // submitted are dropped, and no save request is made.
                        a.HREF = "config.html?section=site";
                        a.Title = Builder.GetLanguageString("button_SettingsUndo_Title");
                        a.Icon = LineAwesomeIcon.la_undo;
                        a.Append(Builder.GetLanguageString("button_SettingsUndo"));
                    }
                }
            }
        }

        private void horizontalRule()
        {
            Builder.HTMLContent.Append("<hr />");
        }

        /// <summary>
        /// Level-4 heading with the config-section class. The icon string is placed directly into
        /// the class attribute of an i element, with text-primary appended, and the title follows
        /// as markup; both are concatenated as given. Only sectionSecurity uses this helper and
        /// SectionSubHeader; the other sections build the same kind of heading inline.
        /// </summary>
        private void SectionHeader(string icon, string title)
        {
            using (HeaderText a = new HeaderText(Builder.HTMLContent, 4, new ComponentAttributes(null, null, "config-section")))
            {
                a.Append("<i class=\"" + icon + " text-primary\"></i> " + title);
            }
        }

        /// <summary>
        /// Same as SectionHeader but one level lower (h5) and with the config-sub-section class, so
        /// a card can hold sub-headings under its section heading.
        /// </summary>
        private void SectionSubHeader(string icon, string title)
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5, new ComponentAttributes(null, null, "config-sub-section")))
            {
                ht.Append("<i class=\"" + icon + " text-primary\"></i> " + title);
            }
        }

        /// <summary>
        /// Builds the security card in this order: container visibility, notification access,
        /// authorisation requests, two-factor settings, login settings, self-service cleanup and
        /// SAML status. Most values come from Security. The self-authorising and cleanup boxes read
        /// UserSettings, the authenticator flags are read through the fully qualified configuration
        /// class, and the default-domain list queries ActiveDirectory for its domains.
        /// </summary>
        private void sectionSecurity()
        {
            SectionHeader("la la-lock", Builder.GetLanguageString("settings_Site_Index_Security"));
            SectionSubHeader("la la-eye", Builder.GetLanguageString("settings_Site_Security_ContainerVisibility"));
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-hidebread", "ss-hidebread")))
            {
                cb.Label = Builder.GetLanguageString("settings_Site_Security_ContainerVisibility_Label");
                // Pre-checked from Security.HideBreadcrumbsOnPermissionDenied. Under standard HTML
                // form rules an unticked box is absent from the post, so for this and every other
                // checkbox here the receiving side sees only whether the box was ticked.
                cb.Checked = Security.HideBreadcrumbsOnPermissionDenied;
                cb.AppendNote(Builder.GetLanguageString("settings_Site_Security_ContainerVisibility_Desc"));
            }
            horizontalRule();
            // This and the later sub-headings in the card are built inline with HeaderText level 5
            // rather than through SectionSubHeader, so they carry neither the config-sub-section
            // class nor text-primary on their icons.
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-history\"></i>" + Builder.GetLanguageString("settings_Site_Security_Notifications"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-notreqhist", "ss-notreqhist")))
            {
                cb.Label = Builder.GetLanguageString("settings_Site_Security_NotificationsReqHistory_Label");
                cb.Checked = Security.ViewHistoryRequiredForNotifications;
                cb.AppendNote(Builder.GetLanguageString("settings_Site_Security_NotificationsReqHistory_Desc"));
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-check\"></i>" + Builder.GetLanguageString("settings_Site_Security_AuthRequests"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-authexp"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_Expiry"));
                }
                // The number input is given bounds of 0 to 43200; read as minutes, as the property
                // name suggests, 43200 is 30 days (43200 / 60 / 24). The shown value is
                // Security.RequestAuthorisationExpiresAfterMins as text, and both the label and
                // the input are marked required.
                using (Input i = Input.Number(Builder.HTMLContent, 0, 43200, new ComponentAttributes("ss-authexp", "ss-authexp")))
                {
                    i.Required();
                    i.Value = Security.RequestAuthorisationExpiresAfterMins.ToString();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_Expiry_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-authmaxage"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_MaxAge"));
                }
                // Same 43200 upper bound as the expiry field, but the lower bound is 10 rather
                // than 0, so a maximum age below ten lies outside the range given to this input.
                using (Input i = Input.Number(Builder.HTMLContent, 10, 43200, new ComponentAttributes("ss-authmaxage", "ss-authmaxage")))
                {
                    i.Required();
                    i.Value = Security.AuthorisationRequestMaxAgeMins.ToString();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_MaxAge_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-copyauthemail"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_CC"));
                }
                // Optional text field with no required marker; a null
                // Security.SendACopyOfAuthRequestToAddress is shown as an empty box instead of
                // passing null to Value.
                using (Input i = Input.Text(Builder.HTMLContent, new ComponentAttributes("ss-copyauthemail", "ss-copyauthemail")))
                {
                    i.Value = Security.SendACopyOfAuthRequestToAddress ?? "";
                }
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-auth-premail", "ss-auth-premail")))
            {
                cb.Checked = Security.PreventEmailsToAuthorisors;
                cb.Label = Builder.GetLanguageString("settings_Site_Security_AuthRequests_NoEmail");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_Security_AuthRequests_NoEmail_Desc"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-auth-noself", "ss-auth-noself")))
            {
                // Reads UserSettings rather than Security, although it sits among the
                // authorisation request options.
                cb.Checked = UserSettings.PreventSelfAuthorising;
                cb.Label = Builder.GetLanguageString("settings_Site_Security_AuthRequests_NoSelf");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_Security_AuthRequests_NoSelf_Desc"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-auth-email-format"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_EmailFormat"));
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-auth-email-format", "ss-auth-email-format")))
                {
                    s.Required();
                    // Option values are the fixed integers 0 and 1, each marked selected by
                    // comparing Security.AuthorisationEmailFormat with its enum member. If the
                    // stored format is neither Summary nor Itemised, no option is marked, and a
                    // browser then shows the first option, Summary.
                    s.AddItem(0, Builder.GetLanguageString("settings_Site_Security_AuthRequests_EmailFormat_Summary"), Security.AuthorisationEmailFormat == Security.AuthorisationEmailFormatType.Summary);
                    s.AddItem(1, Builder.GetLanguageString("settings_Site_Security_AuthRequests_EmailFormat_Itemised"), Security.AuthorisationEmailFormat == Security.AuthorisationEmailFormatType.Itemised);
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-auth-min-chars"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_Justification_MinChars"));
                }
                // Minimum justification length, bounded 0 to 1000 and prefilled from
                // Security.AuthorisationRequestMinChars; 0 is within range.
                using (Input i = Input.Number(Builder.HTMLContent, 0, 1000, new ComponentAttributes("ss-auth-min-chars", "ss-auth-min-chars")))
                {
                    i.Required();
                    i.Value = Security.AuthorisationRequestMinChars.ToString();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Security_AuthRequests_Justification_MinChars_Desc"));
                }
            }            
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-id-card-o\"></i>" + Builder.GetLanguageString("twoFactor_Settings"));
            }

            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-tfa-ident"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("twoFactor_Identifier"));
                }
                using (Input i = Input.Text(Builder.HTMLContent, 0, 100, new ComponentAttributes("ss-tfa-ident", "ss-tfa-ident")))
                {
                    i.Required();
                    // The placeholder is set only when no identifier is stored, so a saved
                    // identifier replaces the hint. Value is assigned in both cases, after the
                    // placeholder decision.
                    if (string.IsNullOrWhiteSpace(Security.GoogleAuthenticationIdentifier))
                        i.Placeholder = "OVERLAPS";
                    i.Value = Security.GoogleAuthenticationIdentifier;
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("twoFactor_Identifier_Desc"));
                }
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-tfa-enforce", "ss-tfa-enforce")))
            {
                cb.Checked = Security.EnforceTwoFactorAuthentication;
                cb.Label = Builder.GetLanguageString("twoFactor_Enforce");
                cb.AppendNote(Builder.GetLanguageString("twoFactor_Enforce_Desc"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-tfa-maxcacheage"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("twoFactor_MaxCacheAge"));
                }
                // Bounded 0 to 90 and filled from Security.MaxTwoFactorAuthenticationCacheDays;
                // unlike the earlier fields, Value is assigned here before Required.
                using (Input i = Input.Number(Builder.HTMLContent, 0, 90, new ComponentAttributes("ss-tfa-maxcacheage", "ss-tfa-maxcacheage")))
                {
                    i.Value = Security.MaxTwoFactorAuthenticationCacheDays.ToString();
                    i.Required();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("twoFactor_MaxCacheAge_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-tfa-networkdelay"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("twoFactor_NetworkDelay"));
                }
                // Only 0 to 3 is within bounds, filled from
                // Security.TwoFactorNetworkDelayPrevious.
                using (Input i = Input.Number(Builder.HTMLContent, 0, 3, new ComponentAttributes("ss-tfa-networkdelay", "ss-tfa-networkdelay")))
                {
                    i.Value = Security.TwoFactorNetworkDelayPrevious.ToString();
                    i.Required();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("twoFactor_NetworkDelay_Desc"));
                }
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 6))
            {
                ht.Append(Builder.GetLanguageString("twoFactor_RecommendedAuthenticators"));
                ht.AppendNote(Builder.GetLanguageString("twoFactor_RecommendedAuthenticators_Desc"));
            }
            // Four boxes, one per flag of Security.DisplayAuthenticatorApps. Each masks the stored
            // value with its own flag, so any combination is shown as stored, including none or
            // all four. With the stored value equal to the first and third flags combined, only
            // the first and third boxes are ticked. Their labels are fixed text rather than
            // language strings.
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "config-auth-list")))
            {
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-tfa-auth-google", "ss-tfa-auth-google")))
                {
                    cb.Checked = (zentenix.lapsui.configuration.Security.DisplayAuthenticatorApps & AuthenticatorApps.GoogleAuthenticator) == AuthenticatorApps.GoogleAuthenticator;
                    cb.Label = "Google Authenticator";
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-tfa-auth-lastpass", "ss-tfa-auth-lastpass")))
                {
                    cb.Checked = (zentenix.lapsui.configuration.Security.DisplayAuthenticatorApps & AuthenticatorApps.LastPassAuthenticator) == AuthenticatorApps.LastPassAuthenticator;
                    cb.Label = "LastPass Authenticator";
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-tfa-auth-microsoft", "ss-tfa-auth-microsoft")))
                {
                    cb.Checked = (zentenix.lapsui.configuration.Security.DisplayAuthenticatorApps & AuthenticatorApps.MicrosoftAuthenticator) == AuthenticatorApps.MicrosoftAuthenticator;
                    cb.Label = "Microsoft Authenticator";
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-tfa-auth-sophos", "ss-tfa-auth-sophos")))
                {
                    cb.Checked = (zentenix.lapsui.configuration.Security.DisplayAuthenticatorApps & AuthenticatorApps.SophosAuthenticator) == AuthenticatorApps.SophosAuthenticator;
                    cb.Label = "Sophos Authenticator";
                }
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 6))
            {
                ht.Append(Builder.GetLanguageString("twoFactor_CustomAuthenticator"));
                ht.AppendNote(Builder.GetLanguageString("twoFactor_CustomAuthenticator_Desc"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-tfa-auth-cust-name"))
                {
                    l.Append(Builder.GetLanguageString("twoFactor_CustomAuthenticator_Name"));
                    l.AppendNote(Builder.GetLanguageString("twoFactor_CustomAuthenticator_Name_Desc"));
                }
                // The three custom authenticator fields are optional plain text inputs built with
                // the general Input constructor; each null setting is turned into an empty string
                // before it is shown.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-tfa-auth-cust-name", "ss-tfa-auth-cust-name")))
                {
                    i.Value = Security.CustomAuthenticatorName ?? "";
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-tfa-auth-cust-apple-url"))
                {
                    l.Append(Builder.GetLanguageString("twoFactor_CustomAuthenticator_AppleURL"));
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-tfa-auth-cust-apple-url", "ss-tfa-auth-cust-apple-url")))
                {
                    i.Value = Security.CustomAuthenticatorURL_Apple ?? "";
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-tfa-auth-cust-google-url"))
                {
                    l.Append(Builder.GetLanguageString("twoFactor_CustomAuthenticator_GoogleURL"));
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-tfa-auth-cust-google-url", "ss-tfa-auth-cust-google-url")))
                {
                    i.Value = Security.CustomAuthenticatorURL_Google ?? "";
                }
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-sign-in-alt\"></i>" + Builder.GetLanguageString("login_Settings"));
            }


            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-login-default-domain"))
                {
                    l.Append(Builder.GetLanguageString("login_Default_Login_Domain"));
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-login-default-domain", "ss-login-default-domain")))
                {
                    // Domains come from the cached list for the user query configuration, widened
                    // across forests when EnableMultiForestAuthentication is set. With fewer than
                    // two domains there is nothing to choose between, so the select is disabled.
                    // Browsers leave disabled controls out of a form post, so in that case no
                    // default-domain value is submitted from here.
                    IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(ActiveDirectory.DomainUserQueryConfig(true), ActiveDirectory.EnableMultiForestAuthentication, false);
                    string dd = Security.DefaultLoginDomain;
                    if (domains.Count < 2)
                        s.Disabled();
                    // The "not set" entry is always first and is selected when no default is
                    // stored.
                    s.AddItem(DEFAULT_LOGIN_DOMAIN_NOT_SET, Builder.GetLanguageString("login_Default_Login_Domain_NotSet"), string.IsNullOrWhiteSpace(dd));
                    foreach(DomainInfo di in domains)
                    {
                        bool selected = false;
                        // Domain names are matched ignoring case, so a stored "dom1" selects the
                        // entry "DOM1". A stored name matching no listed domain leaves every
                        // option unselected, including "not set" because the stored name is not
                        // blank, and the browser then shows the first entry.
                        if ((!string.IsNullOrWhiteSpace(dd)) && (string.Compare(dd, di.Name, true) == 0))
                            selected = true;
                        s.AddItem(di.Name, di.Name, selected);
                    }
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("login_Default_Login_Domain_Desc"));
                }
            }

            // Pre-checked from Security.ShowLoginForm; the ss-login-show-wia box below mirrors
            // Security.ShowWIALoginOption and has no explanatory note.
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-login-show-form", "ss-login-show-form")))
            {
                cb.Checked = Security.ShowLoginForm;
                cb.Label = Builder.GetLanguageString("login_Show_Form_Option");
                cb.AppendNote(Builder.GetLanguageString("login_Show_Form_Option_Desc"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-login-show-wia", "ss-login-show-wia")))
            {
                cb.Checked = Security.ShowWIALoginOption;
                cb.Label = Builder.GetLanguageString("login_Show_WIA_Option");
            }


            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-broom\"></i>" + Builder.GetLanguageString("settings_SelfService_Cleanup"));
            }
            // Explanatory note only, indented with mx-4; the cleanup controls follow in the radio
            // group.
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "mx-4")))
            {
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_SelfService_Cleanup_Desc"));
                }
            }
            // Although wrapped in a RadioGroup, the two controls are checkboxes with separate
            // names, each testing its own flag of UserSettings.SelfServiceCleanupMode, so both,
            // either or neither can be ticked.
            using (RadioGroup rg = new RadioGroup(Builder.HTMLContent))
            {
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-self-service-cleanup-moved", "ss-self-service-cleanup-moved")))
                {
                    cb.Checked = (UserSettings.SelfServiceCleanupMode & UserSettings.SelfServiceCleanupModeValue.Moved) == UserSettings.SelfServiceCleanupModeValue.Moved;
                    cb.Label = Builder.GetLanguageString("settings_SelfService_Cleanup_Moved");
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-self-service-cleanup-renamed", "ss-self-service-cleanup-renamed")))
                {
                    cb.Checked = (UserSettings.SelfServiceCleanupMode & UserSettings.SelfServiceCleanupModeValue.Renamed) == UserSettings.SelfServiceCleanupModeValue.Renamed;
                    cb.Label = Builder.GetLanguageString("settings_SelfService_Cleanup_Renamed");
                }

            }


            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-shield-alt\"></i> SAML");
            }
            // Status line for SAML: the label is followed by one coloured span chosen from the
            // operating mode, warning colour for Disabled and success colour for Optional or
            // Required. A mode matching none of the three leaves only the label and its colon.
            using (Paragraph p = new Paragraph(Builder.HTMLContent))
            {
                p.Append(Builder.GetLanguageString("login_SAML_Status") + ": ");
                if(SAML.OperatingMode == SAML.SAMLOperatingMode.Disabled)
                    p.Append("<span class=\"text-warning\">" + Builder.GetLanguageString("samlStatus_Disabled") + "</span>");
                else if (SAML.OperatingMode == SAML.SAMLOperatingMode.Optional)
                    p.Append("<span class=\"text-success\">" + Builder.GetLanguageString("samlStatus_Enabled_Optional") + "</span>");
                else if (SAML.OperatingMode == SAML.SAMLOperatingMode.Required)
                    p.Append("<span class=\"text-success\">" + Builder.GetLanguageString("samlStatus_Enabled_Required") + "</span>");
            }
            // Three centred action buttons of type Button, which do not submit the form when
            // clicked; they differ only in id, icon and text, and nothing in this method attaches
            // behaviour to them.
            using (Flex fd = new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Center, Flex.FlexItemAlignment.Center))
            {
                using (Forms.Button b = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("saml-conf-enable-saml")))
                {
                    b.Type = ButtonType.Button;
                    b.Icon = LineAwesomeIcon.la_project_diagram;
                    b.Style = ButtonStyle.Secondary;
                    b.Text = Builder.GetLanguageString("saml_ConfigureNow");
                }
                using (Forms.Button c = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("saml-conf-idp-config")))
                {
                    c.Type = ButtonType.Button;
                    c.Icon = LineAwesomeIcon.la_file_contract;
                    c.Style = ButtonStyle.Secondary;
                    c.Text = Builder.GetLanguageString("saml_ConfigureIdp");
                }
                using (Forms.Button c = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("saml-conf-idp-email")))
                {
                    c.Type = ButtonType.Button;
                    c.Icon = LineAwesomeIcon.la_envelope;
                    c.Style = ButtonStyle.Secondary;
                    c.Text = Builder.GetLanguageString("samlConfigEmail_Modal_Title");
                }
            }
        }

        /// <summary>
        /// Builds the password-reset card: two automatic-reset counters, then the global expiry
        /// date option and its day limit. Values come from Security and ActiveDirectory.
        /// </summary>
        private void sectionPasswordReset()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append("<i class=\"la la-refresh text-primary\"></i> " + Builder.GetLanguageString("settings_Site_Index_Reset"));
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-refresh text-primary\"></i> " + Builder.GetLanguageString("settings_Site_AutoReset_Title"));
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "mx-4")))
            {
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_AutoReset_Desc"));
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_AutoReset_Note"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-auto-reset"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_AutoReset_Browser_Label"));
                }
                // The saved Security.AutoResetAfterAccess is passed through the constructor rather
                // than Value. No min or max is given to this number input; the note below tells
                // the user that 0 turns the reset off.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, Security.AutoResetAfterAccess.ToString(), new ComponentAttributes("ss-auto-reset", "ss-auto-reset")))
                {
                    i.Required();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_AutoReset_0ToDisable"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-auto-reset-ss"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_AutoReset_SelfService_Label"));
                }
                // Same arrangement for self-service access, read from
                // Security.AutoResetAfterAccessSelfService, with the same note about 0.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, Security.AutoResetAfterAccessSelfService.ToString(), new ComponentAttributes("ss-auto-reset-ss", "ss-auto-reset-ss")))
                {
                    i.Required();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_AutoReset_0ToDisable"));
                }
            }

            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-calendar text-primary\"></i> " + Builder.GetLanguageString("settings_Site_GlobalResetDateTime_Title"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-reset-datetime", "ss-reset-datetime")))
            {
                // The checkbox reads ActiveDirectory.GlobalAllowExpiryTime even though it sits in
                // the password-reset card.
                cb.Checked = ActiveDirectory.GlobalAllowExpiryTime;
                cb.Label = Builder.GetLanguageString("settings_Site_GlobalResetDateTime_Desc");
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-reset-maxage"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_GlobalResetDateTime_Max_Title"));
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("ss-reset-maxage", "ss-reset-maxage")))
                {
                    i.Required();
                    // The min attribute of 1 makes 0 or a negative value fail the browser's
                    // constraint validation before submit; no max is set, and the value comes from
                    // ActiveDirectory.MaximumExpiryDays.
                    i.Attributes.AddCustomAttribute("min", "1");
                    i.Value = ActiveDirectory.MaximumExpiryDays.ToString();
                    i.AppendNote(Builder.GetLanguageString("settings_Site_GlobalResetDateTime_Max_Desc"));
                }
            }
            
        }

        /// <summary>
        /// Builds the logging card: log level, history file age, a checkbox list of history actions
        /// for the Windows event log, and the device-password cache with an optional schedule
        /// button.
        /// </summary>
        private void sectionLogging()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append("<i class=\"la la-history text-primary\"></i> " + Builder.GetLanguageString("settings_Site_Index_Logging"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-loglevel"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_Logging_Level"));
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-loglevel", "ss-loglevel")))
                {
                    s.Required();
                    // Each option's value is the LogCat member's integer as a string, and the one
                    // equal to the current LogSettings.LogLevel is marked selected. The six levels
                    // are written from Debug to Critical; a level not among them leaves nothing
                    // selected.
                    LogCat l = LogSettings.LogLevel;
                    s.AddItem(((int)LogCat.Debug).ToString(), Builder.GetLanguageString("settings_Site_Logging_Level_Debug"), l == LogCat.Debug);
                    s.AddItem(((int)LogCat.Verbose).ToString(), Builder.GetLanguageString("settings_Site_Logging_Level_Verbose"), l == LogCat.Verbose);
                    s.AddItem(((int)LogCat.Info).ToString(), Builder.GetLanguageString("settings_Site_Logging_Level_Info"), l == LogCat.Info);
                    s.AddItem(((int)LogCat.Process).ToString(), Builder.GetLanguageString("settings_Site_Logging_Level_Process"), l == LogCat.Process);
                    s.AddItem(((int)LogCat.Warning).ToString(), Builder.GetLanguageString("settings_Site_Logging_Level_Warning"), l == LogCat.Warning);
                    s.AddItem(((int)LogCat.Critical).ToString(), Builder.GetLanguageString("settings_Site_Logging_Level_Critical"), l == LogCat.Critical);
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Logging_Level_Note"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent, new ComponentAttributes(null, null, "form-group")))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-history"))
                {
                    l.Required();
                    // The label is a format string filled with the current HistoryFileMaxAgeDays,
                    // so the saved number appears in the label as well as in the selection.
                    l.AppendFormat(Builder.GetLanguageString("settings_Site_Logging_History_MaxAge"), LogSettings.HistoryFileMaxAgeDays);
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-history", "ss-history")))
                {
                    s.Required();
                    Dictionary<int, string> timeFrames = new Dictionary<int, string>()
                    {
                        { 1, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_Day")},
                        { 2, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_TwoDays")},
                        { 7, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_Week")},
                        { 14, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_TwoWeeks")},
                        { 30, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_Month")},
                        { 60, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_TwoMonths")},
                        { 90, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_ThreeMonths")},
                        { 180, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_SixMonths")},
                        { 365, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_Year")},
                        { 730, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_TwoYears")},
                        { 1825, Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_FiveYears")}
                    };
                    // Each preset becomes an option whose value is its number of days, selected
                    // when it equals the saved age.
                    foreach (KeyValuePair<int, string> t in timeFrames)
                    {
                        s.AddItem(t.Key.ToString(), t.Value, t.Key == LogSettings.HistoryFileMaxAgeDays);
                    }
                    // A saved age outside the presets gets one extra option carrying that number,
                    // marked selected and labelled through the Custom format string. With 45 days
                    // saved, no preset matches, so a "45" entry is appended and chosen; with 30
                    // saved, the 30-day preset is chosen and nothing is appended.
                    if (!timeFrames.ContainsKey(LogSettings.HistoryFileMaxAgeDays))
                        s.AddItem(LogSettings.HistoryFileMaxAgeDays.ToString(), string.Format(Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_Custom"), LogSettings.HistoryFileMaxAgeDays), true);
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Logging_History_MaxAge_Desc"));
                }
            }
            using (Div d = new Div(Builder.HTMLContent))
            {
                using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
                {
                    ht.Append("<i class=\"la la-file-alt\"></i>" + Builder.GetLanguageString("settings_Site_WinEvtLog"));
                }
                using (Div dd = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "mx-4")))
                {
                    using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                    {
                        sn.Append(Builder.GetLanguageString("settings_Site_WinEvtLog_Desc"));
                    }
                    using (Div dn = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-small mt-4")))
                    {
                        // Select-all and select-none links with href "#"; they carry only the
                        // wevtlog-act class plus wevtlog-all or wevtlog-none, so what they do is
                        // left to page script keyed on those classes.
                        dn.Append("<a href=\"#\" class=\"wevtlog-act wevtlog-all\">" + Builder.GetLanguageString("label_SelectAll") + "</a> | <a href=\"#\" class=\"wevtlog-act wevtlog-none\">" + Builder.GetLanguageString("label_SelectNone") + "</a>");
                    }
                    // Actions grouped by category with ByCategory(false); each category becomes a
                    // winevt-list block headed by its category language string, holding one
                    // checkbox per action.
                    IReadOnlyDictionary<HistoryActionCategory, List<HistoryAction>> categories = HistoryActionHelper.ByCategory(false);
                    foreach (KeyValuePair<HistoryActionCategory, List<HistoryAction>> c in categories)
                    {
                        using (Div dl = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "winevt-list")))
                        {
                            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 7))
                            {
                                ht.Append(Builder.GetLanguageString(HistoryActionHelper.CategoryLanguageString(c.Key)));
                            }
                            using (Div e = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "winevt-items")))
                            {
                                foreach (HistoryAction ha in c.Value)
                                {
                                    // The action's display text is looked up in the session's
                                    // language. An action whose text is blank, or equals "Unknown"
                                    // in any letter case, is skipped and only logged at Debug
                                    // level with its numeric value, so it never gets a checkbox.
                                    zentenix.lapsui.service.Utilities.HistoryLogFormatting.ActionInfo hai = zentenix.lapsui.service.Utilities.HistoryLogFormatting.GetActionInfo(ha, Builder.Session.Language);
                                    if (string.IsNullOrWhiteSpace(hai.LanguageString) || string.Compare(hai.LanguageString, "Unknown", true) == 0)
                                    {
                                        Log.Write("History action unknown value: {0}", LogCat.Debug, (long)ha);
                                        continue;
                                    }
                                    // Every action checkbox shares the name ss-winevt and has no
                                    // id; its value is the action as an integer, so the post
                                    // carries one ss-winevt value per ticked box. The box is
                                    // ticked when all bits of the action are present in
                                    // LogSettings.LogActionsToWindowsEventLog: with the setting
                                    // 0b0110, an action of 0b0100 masks to itself and is ticked,
                                    // while 0b1000 masks to zero and stays clear.
                                    using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, "ss-winevt")))
                                    {
                                        cb.Label = hai.LanguageString;
                                        cb.Value = ((int)ha).ToString();
                                        if ((LogSettings.LogActionsToWindowsEventLog & ha) == ha)
                                            cb.Checked = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            using (Div d = new Div(Builder.HTMLContent))
            {
                using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
                {
                    ht.Append("<i class=\"la la-history\"></i>" + Builder.GetLanguageString("settings_Site_Password_Cache_Title"));
                }
                using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                {
                    using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-pass-cache"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("settings_Site_Password_Cache"));
                    }
                    // Bounded 0 to 3650 through plain min and max attributes and filled from
                    // ActiveDirectory.CacheDevicePasswords.
                    using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("ss-pass-cache", "ss-pass-cache")))
                    {
                        i.Required();
                        int mins = ActiveDirectory.CacheDevicePasswords;
                        i.Value = mins.ToString();
                        i.Attributes.AddCustomAttribute("min", "0");
                        i.Attributes.AddCustomAttribute("max", "3650");
                    }
                    using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                    {
                        sn.Append(Builder.GetLanguageString("settings_Site_Password_Cache_Note"));
                    }
                }
                // The schedule button appears only when the saved cache value is above zero. It
                // follows the stored setting, not the number currently typed above, so raising the
                // value from 0 shows the button only once the form is saved and the page is drawn
                // again.
                if (ActiveDirectory.CacheDevicePasswords > 0)
                {
                    using (Flex d1 = new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Left, Flex.FlexItemAlignment.Center))
                    {
                        using (Forms.Button b1 = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("ss-pass-cache-now")))
                        {
                            b1.Icon = LineAwesomeIcon.la_clock;
                            b1.Style = ButtonStyle.Link;
                            b1.Type = ButtonType.Button;
                            b1.Text = Builder.GetLanguageString("settings_Site_Password_Cache_Schedule");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the directory card: structure refresh, group refresh, per-domain enablement
        /// across forests, LDAP credentials, connector priorities, snapshots, domain controller
        /// options, and the workaround switches including the computer search limit.
        /// </summary>
        private void sectionActiveDirectory()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append("<i class=\"la la-book text-primary\"></i> " + Builder.GetLanguageString("settings_Site_Index_ActiveDirectory"));
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-sitemap\"></i>" + Builder.GetLanguageString("settings_Site_ActDir"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                // Stored as seconds, shown as whole minutes by integer division: 3600 seconds
                // becomes 60, and 90 seconds truncates to 1.
                int dd = ActiveDirectory.UpdateFrequencyInSeconds / 60;
                bool overnight = ActiveDirectory.OnlyUpdateOvernight;
                // When the worker's internal structure update is switched off, the shown interval
                // is forced to 0. This selects the Disabled entry and puts 0 in the label,
                // whatever UpdateFrequencyInSeconds holds.
                if (zentenix.lapsui.configuration.Worker.DisableInternalActiveDirectoryStructureUpdate)
                    dd = 0;
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-adupd"))
                {
                    l.Required();
                    l.AppendFormat(Builder.GetLanguageString("settings_Site_ActDir_Refresh_HowFrequently"), dd);
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-adupd", "ss-adupd")))
                {
                    s.Required();
                    // Preset minutes mapped to their language strings. 0 is the Disabled entry,
                    // and AD_UPDATE_INTERVAL_24_OVERNIGHT gives the overnight daily choice its own
                    // key beside 1440.
                    Dictionary<int, string> d = new Dictionary<int, string>()
                    {
                        { 0, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Disabled")},
                        { 1, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Minute")},
                        { 5, Builder.GetLanguageString("settings_Site_ActDir_Refresh_FiveMinutes")},
                        { 30, Builder.GetLanguageString("settings_Site_ActDir_Refresh_ThirtyMinutes")},
                        { 60, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Hour")},
                        { 360, Builder.GetLanguageString("settings_Site_ActDir_Refresh_SixHours")},
                        { 720, Builder.GetLanguageString("settings_Site_ActDir_Refresh_TwelveHours")},
                        { 1440, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Day")},
                        { AD_UPDATE_INTERVAL_24_OVERNIGHT, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Day_Overnight")},
                        { 10080, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Week")},
                        { 40320, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Month")}
                    };
                    foreach (KeyValuePair<int, string> t in d)
                    {
                        s.AddItem(t.Key.ToString(), t.Value, dd == t.Key);
                    }
                    // As in the logging card, an interval outside the presets is added as a
                    // selected custom entry: 7200 seconds gives 120 minutes, matches no key, and
                    // produces a "120" option marked selected.
                    if (!d.ContainsKey(dd))
                        s.AddItem(dd.ToString(), string.Format(Builder.GetLanguageString("settings_Site_ActDir_Refresh_Custom"), dd), true);
                }

                // LastUpdate is shown as stored unless Customisation.LocalTime is set. In that
                // case it is converted with ToLocalTime, which returns a value of Local kind
                // unchanged and treats one of Unspecified kind as UTC.
                DateTime dt = ActiveDirectory.LastUpdate;
                if (Customisation.LocalTime)
                    dt = dt.ToLocalTime();
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.AppendFormat(Builder.GetLanguageString("settings_Site_ActDir_Refresh_Desc_Updated"), dt);
                }
            }
            // Ticked only when ActiveDirectory.UpdateOnServiceStart is true; otherwise the box
            // keeps its default state.
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-startscan", "ss-startscan")))
            {
                if (ActiveDirectory.UpdateOnServiceStart)
                {
                    cb.Checked = true;
                }
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_Refresh_OnStartup");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_Refresh_OnStartup_Desc"));
            }
            // The scan-now box takes no stored value, so it is drawn unticked on every render; the
            // third ComponentAttributes argument adds the text-warning class.
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-rescan", "ss-rescan", "text-warning")))
            {
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_Refresh_ScanNow");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_Refresh_ScanNow_Desc"));
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-group\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_Groups"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                // Group interval, also converted from seconds to whole minutes by integer
                // division. Unlike the structure list there is no 0 entry, so a stored 0 falls
                // through to a custom option labelled with 0.
                int gg = ActiveDirectory.GroupUpdateFrequencyInSeconds / 60;
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-groupupd"))
                {
                    l.Required();
                    l.AppendFormat(Builder.GetLanguageString("settings_Site_ActDir_Groups_HowFrequently"), gg);
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-groupupd", "ss-groupupd")))
                {
                    s.Required();
                    Dictionary<int, string> d = new Dictionary<int, string>()
                    {
                        { 1, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Minute")},
                        { 5, Builder.GetLanguageString("settings_Site_ActDir_Refresh_FiveMinutes")},
                        { 30, Builder.GetLanguageString("settings_Site_ActDir_Refresh_ThirtyMinutes")},
                        { 60, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Hour")},
                        { 360, Builder.GetLanguageString("settings_Site_ActDir_Refresh_SixHours")},
                        { 720, Builder.GetLanguageString("settings_Site_ActDir_Refresh_TwelveHours")},
                        { 1440, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Day")},
                        { 10080, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Week")},
                        { 40320, Builder.GetLanguageString("settings_Site_ActDir_Refresh_Month")}
                    };
                    foreach (KeyValuePair<int, string> t in d)
                    {
                        s.AddItem(t.Key.ToString(), t.Value, gg == t.Key);
                    }
                    if (!d.ContainsKey(gg))
                        s.AddItem(gg.ToString(), string.Format(Builder.GetLanguageString("settings_Site_ActDir_Refresh_Custom"), gg), true);
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Groups_Desc"));
                }
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-queuedgroupref", "ss-queuedgroupref")))
            {
                if (ActiveDirectory.QueuedGroupMembersCheckEnabled)
                {
                    cb.Checked = true;
                }
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_QueuedGroupRef");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_QueuedGroupRef_Desc"));
            }
            horizontalRule();
            // forests
            IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(ActiveDirectory.ForestQueryConfig(true), true, true);
            // The domain table is only drawn when the forest-wide cached query returns more than
            // one domain. With a single domain the whole block, heading included, is skipped, and
            // no cb-domain-en[] values are posted.
            if (domains.Count > 1)
            {
                // Sorting by forest name before GroupBy puts the forests in name order, because
                // GroupBy yields groups in the order their first element appears. OrderBy is
                // stable, so domains inside one forest keep the order GetCachedDomains returned.
                var forests = domains.OrderBy(k => k.ForestName).GroupBy(k => k.ForestName);
                List<string> enabledDomains = ActiveDirectory.EnabledDomains;
                using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
                {
                    ht.Append("<i class=\"la la-sitemap\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_Domains"));
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "mb-4")))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Domains_Desc"));
                }
                foreach (var forest in forests)
                {
                    using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
                    {
                        ht.Append(Builder.GetLanguageString("settings_Site_ActDir_Domains_Forest") + " " + forest.Key);
                    }
                    using (Table t = new Table(Builder.HTMLContent))
                    {
                        foreach (DomainInfo domain in forest)
                        {
                            using (Row r = t.AddRow())
                            {
                                // The first cell is the domain name, with " (Root)" appended for
                                // the forest root.
                                r.AddCell(domain.Name + (domain.IsRoot ? " (Root)" : ""));
                                using (Cell c = r.InitialiseCell(new ComponentAttributes(null, null, "w-50")))
                                {
                                    c.Initialise();
                                    // One select per domain, all named cb-domain-en[] and without
                                    // ids. Each option value joins the domain GUID with "-1" for
                                    // enabled or "-0" for disabled, so the posted list holds one
                                    // GUID-and-state pair per domain. The root domain's select
                                    // gets the read-only attribute.
                                    using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes(null, "cb-domain-en[]")))
                                    {
                                        if (domain.IsRoot)
                                            s.Attributes.ReadOnly();
                                        // With no saved list, every domain shows as enabled.
                                        // Otherwise a domain is enabled only when its GUID is in
                                        // ActiveDirectory.EnabledDomains, so a domain missing from
                                        // a saved list shows as disabled.
                                        bool enabled = (enabledDomains == null || enabledDomains.Contains(domain.GUID));
                                        s.AddItem(domain.GUID + "-1", Builder.GetLanguageString("label_Enabled"), enabled);
                                        s.AddItem(domain.GUID + "-0", Builder.GetLanguageString("label_Disabled"), !enabled);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-key\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_LAPS"));
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes("lapsu-container")))
            {
                using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "mb-4")))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ActDir_LAPS_Desc"));
                }
                // Both stay null unless credentials are stored; username == null is then passed to
                // each FormGroup below and also disables the two fields.
                string username = null, password = null;
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-ad-lapsu-enabled", "ss-ad-lapsu-enabled")))
                {
                    cb.Label = Builder.GetLanguageString("settings_Site_ActDir_LAPS_Enable");
                    cb.Value = "1";
                    // Credentials are fetched only after LDAPCredentialsSet reports them present.
                    // The box carries the value "1", so when ticked it posts ss-ad-lapsu-enabled
                    // with that value.
                    if (ActiveDirectory.LDAPCredentialsSet())
                    {
                        cb.Checked = true;
                        ActiveDirectory.GetLDAPCredentials(out username, out password);
                    }
                }
                using (FormGroup fg = new FormGroup(Builder.HTMLContent, username == null, new ComponentAttributes("fg-ad-lapsu")))
                {
                    using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-lapsu"))
                    {
                        l.Append(Builder.GetLanguageString("settings_Site_ActDir_LAPS_Username"));
                    }
                    // The stored username is shown as is, or as an empty box when none exists. The
                    // field is disabled when no credentials are stored and is then left out of the
                    // post like any disabled control. Both credential fields use the OTC
                    // autocomplete value.
                    using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, username ?? "", new ComponentAttributes("ss-ad-lapsu", "ss-ad-lapsu")))
                    {
                        i.Autocomplete = AutoCompleteValues.OTC;
                        i.Placeholder = Builder.GetLanguageString("settings_Site_ActDir_LAPS_Placeholder");
                        if (username == null)
                            i.Disabled();
                    }
                }
                using (FormGroup fg = new FormGroup(Builder.HTMLContent, username == null, new ComponentAttributes("fg-ad-lapsp")))
                {
                    using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-lapsp"))
                    {
                        l.Append(Builder.GetLanguageString("settings_Site_ActDir_LAPS_Password"));
                    }
                    // The saved password is never written into the page: a stored non-blank
                    // password is represented by LAPS_PASSWORD_PLACEHOLDER and a blank one by an
                    // empty value, so even the length shown in the field comes from the constant.
                    using (Input i = new Input(Builder.HTMLContent, Input.InputType.Password, string.IsNullOrWhiteSpace(password) ? "" : LAPS_PASSWORD_PLACEHOLDER, new ComponentAttributes("ss-ad-lapsp", "ss-ad-lapsp")))
                    {
                        i.Autocomplete = AutoCompleteValues.OTC;
                        i.Placeholder = Builder.GetLanguageString("settings_Site_ActDir_LAPS_Placeholder");
                        if (username == null)
                            i.Disabled();
                    }
                }
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-group\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_Connectors"));
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "mb-4")))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Desc"));
            }
            // The three flag sets are read once and reused by the user, group and computer selects
            // below.
            DomainFlags userFlags = ActiveDirectory.UserFlags, groupFlags = ActiveDirectory.GroupFlags, computerFlags = ActiveDirectory.ComputerFlags;
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 6, new ComponentAttributes(null, null, "pl-4")))
            {
                ht.Append("<i class=\"la la-user text-primary\"></i> " + Builder.GetLanguageString("settings_Site_ActDir_Connectors_Users"));
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "pl-4")))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Users_Desc"));
            }
            // Users get a flex row split into two half-width columns, with the first-priority
            // connector on the left and the fail-over choice on the right; groups and computers
            // below repeat this layout.
            using (Flex f = new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Around))
            {
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "w-50")))
                {
                    using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                    {
                        using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-conn-user-first"))
                        {
                            l.Required();
                            l.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_FirstPriority"));
                        }
                        using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-conn-user-first", "ss-ad-conn-user-first")))
                        {
                            s.Required();
                            // Option values are the DomainFlags members as integers, and an option
                            // is marked selected when its flag is present in userFlags. This
                            // select offers the three primary connectors.
                            s.AddItem((int)DomainFlags.UseLDAP, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_LDAP"), (userFlags & DomainFlags.UseLDAP) == DomainFlags.UseLDAP);
                            s.AddItem((int)DomainFlags.UseDirectorySearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_DirectorySearcher"), (userFlags & DomainFlags.UseDirectorySearcher) == DomainFlags.UseDirectorySearcher);
                            s.AddItem((int)DomainFlags.UsePrincipalSearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_Principals"), (userFlags & DomainFlags.UsePrincipalSearcher) == DomainFlags.UsePrincipalSearcher);
                        }
                    }
                }
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "w-50")))
                {
                    using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                    {
                        using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-conn-user-backup"))
                        {
                            l.Required();
                            l.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Failover"));
                        }
                        using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-conn-user-backup", "ss-ad-conn-user-backup")))
                        {
                            s.Required();
                            // The fail-over select starts with a "none" entry whose value is
                            // DomainFlags.Null, followed by the three FailUse flags, each again
                            // marked by masking userFlags.
                            s.AddItem((int)DomainFlags.Null, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_None"), (userFlags & DomainFlags.Null) == DomainFlags.Null);
                            s.AddItem((int)DomainFlags.FailUseLDAP, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_LDAP"), (userFlags & DomainFlags.FailUseLDAP) == DomainFlags.FailUseLDAP);
                            s.AddItem((int)DomainFlags.FailUseDirectorySearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_DirectorySearcher"), (userFlags & DomainFlags.FailUseDirectorySearcher) == DomainFlags.FailUseDirectorySearcher);
                            s.AddItem((int)DomainFlags.FailUsePrincipalSearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_Principals"), (userFlags & DomainFlags.FailUsePrincipalSearcher) == DomainFlags.FailUsePrincipalSearcher);
                        }
                    }
                }
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 6, new ComponentAttributes(null, null, "pl-4")))
            {
                ht.Append("<i class=\"la la-group text-primary\"></i> " + Builder.GetLanguageString("settings_Site_ActDir_Connectors_Groups"));
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "pl-4")))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Groups_Desc"));
            }
            using (Flex f = new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Around))
            {
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "w-50")))
                {
                    using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                    {
                        using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-conn-group-first"))
                        {
                            l.Required();
                            l.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_FirstPriority"));
                        }
                        using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-conn-group-first", "ss-ad-conn-group-first")))
                        {
                            s.Required();
                            // Same pair of selects as for users, driven by groupFlags and named
                            // with "group".
                            s.AddItem((int)DomainFlags.UseLDAP, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_LDAP"), (groupFlags & DomainFlags.UseLDAP) == DomainFlags.UseLDAP);
                            s.AddItem((int)DomainFlags.UseDirectorySearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_DirectorySearcher"), (groupFlags & DomainFlags.UseDirectorySearcher) == DomainFlags.UseDirectorySearcher);
                            s.AddItem((int)DomainFlags.UsePrincipalSearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_Principals"), (groupFlags & DomainFlags.UsePrincipalSearcher) == DomainFlags.UsePrincipalSearcher);
                        }
                    }
                }
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "w-50")))
                {
                    using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                    {
                        using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-conn-group-backup"))
                        {
                            l.Required();
                            l.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Failover"));
                        }
                        using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-conn-group-backup", "ss-ad-conn-group-backup")))
                        {
                            s.Required();
                            s.AddItem((int)DomainFlags.Null, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_None"), (groupFlags & DomainFlags.Null) == DomainFlags.Null);
                            s.AddItem((int)DomainFlags.FailUseLDAP, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_LDAP"), (groupFlags & DomainFlags.FailUseLDAP) == DomainFlags.FailUseLDAP);
                            s.AddItem((int)DomainFlags.FailUseDirectorySearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_DirectorySearcher"), (groupFlags & DomainFlags.FailUseDirectorySearcher) == DomainFlags.FailUseDirectorySearcher);
                            s.AddItem((int)DomainFlags.FailUsePrincipalSearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_Principals"), (groupFlags & DomainFlags.FailUsePrincipalSearcher) == DomainFlags.FailUsePrincipalSearcher);
                        }
                    }
                }
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 6, new ComponentAttributes(null, null, "pl-4")))
            {
                ht.Append("<i class=\"la la-desktop text-primary\"></i> " + Builder.GetLanguageString("settings_Site_ActDir_Connectors_Computers"));
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "pl-4")))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Computers_Desc"));
            }
            using (Flex f = new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Around))
            {
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "w-50")))
                {
                    using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                    {
                        using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-conn-computer-first"))
                        {
                            l.Required();
                            l.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_FirstPriority"));
                        }
                        using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-conn-computer-first", "ss-ad-conn-computer-first")))
                        {
                            s.Required();
                            // Same pair again for computers, driven by computerFlags and named
                            // with "computer".
                            s.AddItem((int)DomainFlags.UseLDAP, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_LDAP"), (computerFlags & DomainFlags.UseLDAP) == DomainFlags.UseLDAP);
                            s.AddItem((int)DomainFlags.UseDirectorySearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_DirectorySearcher"), (computerFlags & DomainFlags.UseDirectorySearcher) == DomainFlags.UseDirectorySearcher);
                            s.AddItem((int)DomainFlags.UsePrincipalSearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_1_Principals"), (computerFlags & DomainFlags.UsePrincipalSearcher) == DomainFlags.UsePrincipalSearcher);
                        }
                    }
                }
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "w-50")))
                {
                    using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                    {
                        using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-conn-computer-backup"))
                        {
                            l.Required();
                            l.Append(Builder.GetLanguageString("settings_Site_ActDir_Connectors_Failover"));
                        }
                        using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-conn-computer-backup", "ss-ad-conn-computer-backup")))
                        {
                            s.Required();
                            s.AddItem((int)DomainFlags.Null, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_None"), (computerFlags & DomainFlags.Null) == DomainFlags.Null);
                            s.AddItem((int)DomainFlags.FailUseLDAP, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_LDAP"), (computerFlags & DomainFlags.FailUseLDAP) == DomainFlags.FailUseLDAP);
                            s.AddItem((int)DomainFlags.FailUseDirectorySearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_DirectorySearcher"), (computerFlags & DomainFlags.FailUseDirectorySearcher) == DomainFlags.FailUseDirectorySearcher);
                            s.AddItem((int)DomainFlags.FailUsePrincipalSearcher, Builder.GetLanguageString("settings_Site_ActDir_Connectors_2_Principals"), (computerFlags & DomainFlags.FailUsePrincipalSearcher) == DomainFlags.FailUsePrincipalSearcher);
                        }
                    }
                }
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-camera\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_Snapshots"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-snap-names", "ss-snap-names")))
            {
                // The three snapshot checkboxes mirror ActiveDirectory settings for display-name
                // snapshots, destructive restore of those names, and nightly container snapshots.
                cb.Checked = ActiveDirectory.SnapshotContainerDisplayNames;
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Names_Title");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Names"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-snap-destr", "ss-snap-destr")))
            {
                cb.Checked = ActiveDirectory.RestoreContainerDisplayNamesDestructively;
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Names_Destructive_Title");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Names_Destructive"));
            }

            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-snap-nightly", "ss-snap-nightly")))
            {
                cb.Checked = ActiveDirectory.SnapshotContainersOvernight;
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Nightly_Title");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Nightly"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-snap-nightly-age"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_ActDir_Snapshots_Nightly_Desc"));
                }
                // Age limit for automatic snapshots, bounded 0 to 365 and filled from
                // ActiveDirectory.AutomaticSnapshotMaxAgeDays.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("ss-snap-nightly-age", "ss-snap-nightly-age")))
                {
                    i.Required();
                    i.Attributes.AddCustomAttribute("min", "0");
                    i.Attributes.AddCustomAttribute("max", "365");
                    i.Value = ActiveDirectory.AutomaticSnapshotMaxAgeDays.ToString();
                }
            }

            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-server\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_DCSettings"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-ad-dc-caching", "ss-ad-dc-caching")))
            {
                cb.Checked = ActiveDirectory.EnableDCCaching;
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_DC_Caching");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_DC_Caching_Desc"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-ad-dc-health"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_ActDir_DCHealth"));
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-ad-dc-health", "ss-ad-dc-health")))
                {
                    // Three states with their enum integers as option values; the selected one
                    // equals ActiveDirectory.EnableDCHealthCheck. The third state,
                    // DCHealthCheck_LogOnly, is labelled with the
                    // settings_Site_ActDir_DCHealth_Startup string.
                    s.AddItem((int)ActiveDirectory.DCHealthCheckStatus.DCHealthCheck_Disabled, Builder.GetLanguageString("label_Disabled"), ActiveDirectory.EnableDCHealthCheck == ActiveDirectory.DCHealthCheckStatus.DCHealthCheck_Disabled);
                    s.AddItem((int)ActiveDirectory.DCHealthCheckStatus.DCHealthCheck_Enabled, Builder.GetLanguageString("label_Enabled"), ActiveDirectory.EnableDCHealthCheck == ActiveDirectory.DCHealthCheckStatus.DCHealthCheck_Enabled);
                    s.AddItem((int)ActiveDirectory.DCHealthCheckStatus.DCHealthCheck_LogOnly, Builder.GetLanguageString("settings_Site_ActDir_DCHealth_Startup"), ActiveDirectory.EnableDCHealthCheck == ActiveDirectory.DCHealthCheckStatus.DCHealthCheck_LogOnly);
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ActDir_DCHealth_Desc"));
                }
            }

            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-tools\"></i>" + Builder.GetLanguageString("settings_Site_ActDir_Workarounds"));
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent, new ComponentAttributes(null, null, "mx-4")))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_ActDir_Workarounds_Desc"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-multi-forest", "ss-multi-forest")))
            {
                cb.Checked = ActiveDirectory.EnableMultiForestAuthentication;
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_MultiForest");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_MultiForest_Desc"));
                // The warning text and its two-item list are written inside the checkbox's using
                // block, after its note, so they come out as part of that checkbox's content.
                using (Span s = new Span(Builder.HTMLContent, new ComponentAttributes(null, null, "text-small text-muted d-block")))
                {
                    s.Append(Builder.GetLanguageString("settings_Site_ActDir_MultiForest_Warning"));
                    using (ListUnordered ul = new ListUnordered(Builder.HTMLContent))
                    {
                        ul.AddItem(Builder.GetLanguageString("settings_Site_ActDir_MultiForest_Warning_1"));
                        ul.AddItem(Builder.GetLanguageString("settings_Site_ActDir_MultiForest_Warning_2"));
                    }
                }
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-measureperf", "ss-measureperf")))
            {
                // Ticked only when ActiveDirectory.MeasurePerformance is set; the next box does
                // the same for AllowUsersToReadBitlockerRecoveryKey.
                if (ActiveDirectory.MeasurePerformance)
                {
                    cb.Checked = true;
                }
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_MeasurePerf");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_MeasurePerf_Desc"));
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-bitlocker", "ss-bitlocker")))
            {
                if (ActiveDirectory.AllowUsersToReadBitlockerRecoveryKey)
                {
                    cb.Checked = true;
                }
                cb.Label = Builder.GetLanguageString("settings_Site_ActDir_Bitlocker");
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ActDir_Bitlocker_Desc"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-search-limit"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_ActDir_SearchLimit"));
                }
                // Container id for the saved search limit, 0 when none is set. A non-blank
                // LimitComputerSearchOU is resolved to an id through its distinguished name.
                long id = 0;
                if (!string.IsNullOrWhiteSpace(ActiveDirectory.LimitComputerSearchOU))
                {
                    id = ADContainer.GetContainerIDFromDistinguishedName(ActiveDirectory.LimitComputerSearchOU);
                }
                // The hidden input carries the id, and the read-only text box beside it shows the
                // distinguished name. The Browse button points at both through data-idtarget and
                // data-dntarget and passes the current id in data-c.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("ss-search-limit-id", "ss-search-limit-id")))
                {
                    i.Value = id.ToString();
                }
                using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group")))
                {
                    using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-search-limit", null)))
                    {
                        i.Placeholder = Builder.GetLanguageString("label_NotSet");
                        // The name is displayed only when it resolved to a positive id. A saved
                        // distinguished name that resolves to 0 leaves the box empty with the "not
                        // set" placeholder, and the hidden field also holds 0.
                        if (id > 0)
                            i.Value = ActiveDirectory.LimitComputerSearchOU;
                        i.ReadOnly();
                    }
                    using (Div o = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group-append")))
                    {
                        using (Forms.Button b = new Forms.Button(Builder.HTMLContent, new ComponentAttributes(null, null, "launch-container-select")))
                        {
                            b.Icon = LineAwesomeIcon.la_eye;
                            b.Style = ButtonStyle.Link;
                            b.Text = Builder.GetLanguageString("button_Browse");
                            b.Type = ButtonType.Button;
                            b.Attributes.AddCustomAttribute("data-c", id.ToString());
                            b.Attributes.AddCustomAttribute("data-idtarget", "#ss-search-limit-id");
                            b.Attributes.AddCustomAttribute("data-dntarget", "#ss-search-limit");
                        }
                        // The clear button has only an id and no data attributes; as a plain
                        // Button type, clicking it does not submit the form.
                        using (Forms.Button b = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("ss-search-limit-clear", null)))
                        {
                            b.Icon = LineAwesomeIcon.la_eraser;
                            b.Style = ButtonStyle.Danger;
                            b.Text = Builder.GetLanguageString("label_ClearSetting");
                            b.Type = ButtonType.Button;
                        }
                    }
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ActDir_SearchLimit_Desc"));
                }
            }
        }

        /// <summary>
        /// Delegates the card body to a separate TenantList resource. A fresh instance has its CSRF
        /// requirement disabled, is initialised with this page's session and request data, and its
        /// Build result is appended into the div, so the tenant list is rendered inside this page.
        /// </summary>
        private void sectionEntra()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4, new ComponentAttributes("config-section-entra")))
            {
                ht.Append("<i class=\"lab la-microsoft text-primary\"></i> " + Builder.GetLanguageString("settings_Site_Index_MicrosoftEntra"));
            }
            using (Div d = new Div(Builder.HTMLContent, new ComponentAttributes("config-section-entra-tenant-list")))
            {
                TenantList dp = new TenantList();
                // The CSRF requirement is turned off before InitializeBuilder and Build run; the
                // instance is used only for this one call.
                dp.DisableCSRFRequirement();
                dp.InitializeBuilder(Builder.Session, Builder.RequestData);
                d.Append(dp.Build());
            }
        }

        private void sectionCustomisation()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append("<i class=\"la la-flag-o text-primary\"></i> " + Builder.GetLanguageString("settings_Site_Index_Customisation"));
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-signature\"></i>" + Builder.GetLanguageString("settings_Site_Customisation_Branding"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent, new ComponentAttributes(null, null, "form-group")))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-title"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_Customisation_Branding_Title"));
                }
                // Short title, limited to 50 characters through maxlength, with null shown as
                // empty; the placeholder attribute supplies the hint shown while the box is blank.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, Customisation.ShortPageTitle ?? "", new ComponentAttributes("ss-title", "ss-title")))
                {
                    i.Attributes.AddCustomAttribute("placeholder", "OVERLAPS Pro");
                    i.Attributes.AddCustomAttribute("maxlength", "50");
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Customisation_Branding_Title_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-title-long"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_Customisation_Branding_Title_Long"));
                }
                // Long title, same pattern with a 200-character limit.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, Customisation.LongPageTitle ?? "", new ComponentAttributes("ss-title-long", "ss-title-long")))
                {
                    i.Attributes.AddCustomAttribute("placeholder", "OVERLAPS Pro for Microsoft LAPS");
                    i.Attributes.AddCustomAttribute("maxlength", "200");
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Customisation_Branding_Title_Long_Desc"));
                }
            }

            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-phone\"></i>" + Builder.GetLanguageString("settings_Site_Customisation_PasswordDisplay"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-phonetic"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_Customisation_Phonetic_Label"));
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-phonetic", "ss-phonetic")))
                {
                    // "none" stands for no phonetic alphabet and is selected when the saved set is
                    // blank. The other entries compare with the saved name exactly, letter case
                    // included, so a name differing only in case, or one no longer offered,
                    // selects nothing and the browser shows "none".
                    s.AddItem("none", Builder.GetLanguageString("settings_Site_Customisation_Phonetic_Disable"), string.IsNullOrWhiteSpace(Customisation.PhoneticAlphabetSet));
                    IReadOnlyList<string> phonet = Customisation.GetPhoneticAlphabetList();
                    foreach (string s1 in phonet)
                    {
                        s.AddItem(s1, s1, Customisation.PhoneticAlphabetSet == s1);
                    }
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Customisation_Phonetic_Desc"));
                }
            }
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-large-pw", "ss-large-pw")))
            {
                cb.Label = Builder.GetLanguageString("settings_Site_Customisation_UseLargePW");
                // This checkbox uses Subtitle for its description instead of AppendNote.
                cb.Subtitle = Builder.GetLanguageString("settings_Site_Customisation_UseLargePW_Desc");
                cb.Checked = Customisation.UseLargePasswordModal;
            }

            // The system language selector appears only when more than one language is available;
            // with one, the whole block including its rule is skipped and ss-sys-language is not
            // posted.
            IReadOnlyList<Language.LanguageInfo> lis = Language.AvailableLanguages();
            if (lis.Count > 1)
            {
                horizontalRule();
                using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
                {
                    ht.Append("<i class=\"la la-language\"></i>" + Builder.GetLanguageString("settings_Site_Customisation_SysLanguage"));
                }
                using (FormGroup fg = new FormGroup(Builder.HTMLContent))
                {
                    using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-sys-language"))
                    {
                        l.Required();
                        l.Append(Builder.GetLanguageString("settings_Site_Customisation_SysLanguage_Desc"));
                    }
                    using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-sys-language", "ss-sys-language")))
                    {
                        // Options are language codes with display names; the one exactly equal to
                        // the current system language code is selected.
                        string current = Language.GetCurrentSystemLanguage();
                        foreach (Language.LanguageInfo li in lis)
                        {
                            s.AddItem(li.Code, li.Name, current == li.Code);
                        }
                    }
                }
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-calendar\"></i>" + Builder.GetLanguageString("settings_Site_Customisation_DateTime"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-date-format"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_Customisation_DateTime_DateFormat"));
                }
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-date-format", "ss-date-format")))
                {
                    // Each built-in format is offered with an example. A saved format that is not
                    // built in adds a selected "custom" entry whose label includes the saved
                    // format; its value is the word "custom", not the format itself, unlike the
                    // custom entries in the logging and directory lists.
                    string select_format = Customisation.DateFormat;
                    bool selected_installed = false;
                    IReadOnlyList<string> dateFormats = Customisation.GetBuiltInDateFormats();
                    foreach (string dateFormat in dateFormats)
                    {
                        // DateTime.Now is formatted with the server's clock and current culture,
                        // so the example shows the server's time, not the viewer's.
                        string example = DateTime.Now.ToString(dateFormat);
                        s.AddItem(dateFormat, dateFormat + " (" + Builder.GetLanguageString("settings_Site_Customisation_DateTime_Example") + " " + example + ")", Customisation.DateFormat == dateFormat);
                        // selected_installed records whether any built-in format matched, which
                        // decides whether the custom entry is needed.
                        if (Customisation.DateFormat == dateFormat)
                            selected_installed = true;
                    }
                    if (!selected_installed)
                        s.AddItem("custom", string.Format(Builder.GetLanguageString("settings_Site_Customisation_DateTime_DateFormat_Custom"), Customisation.DateFormat), true);
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_Customisation_DateTime_DateFormat_Desc"));
                }
            }

            // Named ss-date-local-time with no id; pre-checked from Customisation.IsLocalTime.
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, "ss-date-local-time")))
            {
                cb.Label = Builder.GetLanguageString("settings_Site_Customisation_DateTime_UseLocalTime");
                cb.Checked = Customisation.IsLocalTime;
                cb.AppendNote(Builder.GetLanguageString("settings_Site_Customisation_DateTime_UseLocalTime_Desc"));
            }

        }

        /// <summary>
        /// Builds the management card: worker thread count, local administrator use, one checkbox
        /// per management task, and the report emailer options read from Worker.
        /// </summary>
        private void sectionManagement()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append("<i class=\"la la-desktop text-primary\"></i> " + Builder.GetLanguageString("pages_Management_Title"));
            }
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-cog\"></i>" + Builder.GetLanguageString("settings_Site_ComputerManagement_Settings"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent, new ComponentAttributes(null, null, "form-group")))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-cmg-maxthreads"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Performance"));
                }
                // Five fixed thread counts from 64 down to 4, each selected when equal to
                // ComputerManagement.MaxThreads; any other saved count leaves none selected, and
                // no custom entry is added.
                int mtc = ComputerManagement.MaxThreads;
                using (Select s = new Select(Builder.HTMLContent, new ComponentAttributes("ss-cmg-maxthreads", "ss-cmg-maxthreads")))
                {
                    s.Required();
                    // Initialise is called here before any option is added, which no other select
                    // in this class does.
                    s.Initialise();
                    s.AddItem("64", Builder.GetLanguageString("settings_Site_ComputerManagement_Performance_1"), mtc == 64);
                    s.AddItem("32", Builder.GetLanguageString("settings_Site_ComputerManagement_Performance_2"), mtc == 32);
                    s.AddItem("16", Builder.GetLanguageString("settings_Site_ComputerManagement_Performance_3"), mtc == 16);
                    s.AddItem("8", Builder.GetLanguageString("settings_Site_ComputerManagement_Performance_4"), mtc == 8);
                    s.AddItem("4", Builder.GetLanguageString("settings_Site_ComputerManagement_Performance_5"), mtc == 4);
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Performance_Desc"));
                }
            }

            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-desktop\"></i>" + Builder.GetLanguageString("settings_Site_ComputerManagement_UseLocalAdmin"));
            }
            // The checkbox has a name only and mirrors
            // ComputerManagement.UseLocalAdminCredentials; the username field below is marked
            // required and filled from ComputerManagement.LocalAdminUsername.
            using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, "ss-cmt-localadmin")))
            {
                cb.Label = Builder.GetLanguageString("settings_Site_ComputerManagement_UseLocalAdmin_Enabled_Title");
                cb.Checked = ComputerManagement.UseLocalAdminCredentials;
                cb.AppendNote(Builder.GetLanguageString("settings_Site_ComputerManagement_UseLocalAdmin_Enabled"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-cmt-localadmin-name"))
                {
                    l.Required();
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_UseLocalAdmin_Name"));
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-cmt-localadmin-name", "ss-cmt-localadmin-name")))
                {
                    i.Required();
                    i.Value = ComputerManagement.LocalAdminUsername;
                }
            }
            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append("<i class=\"la la-wrench\"></i>" + Builder.GetLanguageString("settings_Site_ComputerManagement_Tools"));
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Tools_Desc"));
            }
            // One checkbox per known management task, named "ss-" plus the task's NameString
            // lowered with ToLowerInvariant, so the name does not depend on server culture:
            // "cmt_Example" gives "ss-cmt_example". The label and note are looked up from
            // NameString and SettingsString, and the tick comes from TaskIsEnabled on the task
            // GUID.
            IReadOnlyList<ComputerManagementTask.CMTInfo> cmtasks = ComputerManagementTask.GetAllTasks();
            foreach (ComputerManagementTask.CMTInfo cmti in cmtasks)
            {
                bool enabled = ComputerManagement.TaskIsEnabled(cmti.GUID);
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null, "ss-" + cmti.NameString.ToLowerInvariant())))
                {
                    cb.Label = Builder.GetLanguageString(cmti.NameString);
                    cb.Checked = enabled;
                    cb.AppendNote(Builder.GetLanguageString(cmti.SettingsString));
                }
            }

            horizontalRule();
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 5))
            {
                ht.Append(LineAwesome.ToItalic(LineAwesomeIcon.la_file_export) + " " + Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting"));
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-report-entry-point"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_EntryPoint"));
                }

                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-report-entry-point", "ss-report-entry-point")))
                {
                    i.Value = Worker.ReportEmailerEntryPoint;
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_EntryPoint_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-report-frequency"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Frequency"));
                }
                // Check frequency, bounded 0 to 50000 and filled from
                // Worker.ReportEmailerCheckFrequencyMins.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("ss-report-frequency", "ss-report-frequency")))
                {
                    i.Attributes.AddCustomAttribute("min", "0");
                    i.Attributes.AddCustomAttribute("max", "50000");
                    i.Value = Worker.ReportEmailerCheckFrequencyMins.ToString();
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Frequency_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                // The label has no target id because it heads a group of four checkboxes rather
                // than a single control.
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Selection"));
                }
                // The four report choices share the name ss-report-selection and differ by id.
                // Each value is one ReportEmailerReportSelect flag as an integer, and each box is
                // ticked when that flag is present in Worker.ReportEmailReports, so the post
                // carries one value per ticked box.
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-report-selection-1", "ss-report-selection")))
                {
                    cb.Label = Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Selection_Expired");
                    cb.Value = ((int)Worker.ReportEmailerReportSelect.OnlyExpiredPasswords).ToString();
                    cb.Checked = (Worker.ReportEmailReports & Worker.ReportEmailerReportSelect.OnlyExpiredPasswords) == Worker.ReportEmailerReportSelect.OnlyExpiredPasswords;
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-report-selection-2", "ss-report-selection")))
                {
                    cb.Label = Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Selection_None");
                    cb.Value = ((int)Worker.ReportEmailerReportSelect.NoEmails).ToString();
                    cb.Checked = (Worker.ReportEmailReports & Worker.ReportEmailerReportSelect.NoEmails) == Worker.ReportEmailerReportSelect.NoEmails;
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-report-selection-3", "ss-report-selection")))
                {
                    cb.Label = Builder.GetLanguageString("report_ReadJustification_Name");
                    cb.Value = ((int)Worker.ReportEmailerReportSelect.UnreadJustifications).ToString();
                    cb.Checked = (Worker.ReportEmailReports & Worker.ReportEmailerReportSelect.UnreadJustifications) == Worker.ReportEmailerReportSelect.UnreadJustifications;
                }
                using (Checkbox cb = new Checkbox(Builder.HTMLContent, new ComponentAttributes("ss-report-selection-4", "ss-report-selection")))
                {
                    cb.Label = Builder.GetLanguageString("report_ReadAuthorisationRequests_Name");
                    cb.Value = ((int)Worker.ReportEmailerReportSelect.UnreadAuthorisationRequests).ToString();
                    cb.Checked = (Worker.ReportEmailReports & Worker.ReportEmailerReportSelect.UnreadAuthorisationRequests) == Worker.ReportEmailerReportSelect.UnreadAuthorisationRequests;
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-report-address"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Address"));
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes("ss-report-address", "ss-report-address")))
                {
                    // Recipient addresses are shown as stored in Worker.ReportEmailerToAddresses,
                    // all in one text field.
                    i.Value = Worker.ReportEmailerToAddresses;
                }
                using (SmallNote sn = new SmallNote(Builder.HTMLContent))
                {
                    sn.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Address_Desc"));
                }
            }
            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-report-max-results"))
                {
                    l.Append(Builder.GetLanguageString("settings_Site_ComputerManagement_Reporting_Max_Results"));
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Number, new ComponentAttributes("ss-report-max-results", "ss-report-max-results")))
                {
                    // Result cap, bounded 10 to 50000 and filled from
                    // Worker.ReportEmailMaxResults.
                    i.Attributes.AddCustomAttribute("min", "10");
                    i.Attributes.AddCustomAttribute("max", "50000");
                    i.Value = Worker.ReportEmailMaxResults.ToString();
                }
            }
        }

        /// <summary>
        /// Builds a licence block: a status row, an expiry row for Licence4 licences, two masked
        /// fields with show toggles for the customer reference and install key, and a refresh
        /// button.
        /// </summary>
        private void sectionLicence()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append(LineAwesome.ToItalic(LineAwesomeIcon.la_key) + " " + Builder.GetLanguageString("settings_Site_Licence"));
            }
            using (Table t = new Table(Builder.HTMLContent))
            {
                using (Row r = t.AddRow())
                {
                    r.AddHeaderCell(Builder.GetLanguageString("settings_Site_Licence_Status"));
                    // The status text starts as the Unknown label and is replaced only in the
                    // cases below.
                    string i = Builder.GetLanguageString("label_Unknown");
                    // The expired case comes first and applies when the current licence is a
                    // Licence4 whose Expiry is earlier than the current UTC time. A Licence4
                    // without Expiry or expiring later, and any other licence, goes on to the
                    // status switch.
                    if ((LicenceBase.CurrentLicence != null) && (LicenceBase.CurrentLicence is Licence4) && (LicenceBase.CurrentLicence as Licence4).Expiry.HasValue && ((LicenceBase.CurrentLicence as Licence4).Expiry.Value < DateTime.UtcNow))
                    {
                        i = Builder.GetLanguageString("<i class=\"text-danger\">" + Builder.GetLanguageString("label_Expired") + "</i>");
                    }
                    else
                    {
                        // Only the two failure results change the text; Valid, and any result not
                        // listed, keep the text set above.
                        switch (LicenceBase.LicenceStatus)
                        {
                            case LicenceBase.LICENSE_RESULT.NoValidFileFound:
                                i = Builder.GetLanguageString("<i class=\"text-danger\">" + Builder.GetLanguageString("licence_NoValidFile") + "</i>");
                                break;
                            case LicenceBase.LICENSE_RESULT.NoLicenseFiles:
                                i = Builder.GetLanguageString("<i class=\"text-danger\">" + Builder.GetLanguageString("licence_NoFiles") + "</i>");
                                break;
                            case LicenceBase.LICENSE_RESULT.Valid:
                                break;
                        }
                    }
                    r.AddCell(i);
                }
                // The expiry row appears only for a Licence4, so other licence types show the
                // status row alone.
                if ((LicenceBase.CurrentLicence != null) && (LicenceBase.CurrentLicence is Licence4))
                {
                    using (Row r = t.AddRow())
                    {
                        r.AddHeaderCell(Builder.GetLanguageString("settings_Site_Licence_Expiry"));
                        if (LicenceBase.CurrentLicence == null)
                        {
                            r.AddCell(Builder.GetLanguageString("label_NotSet"));
                        }
                        else
                        {
                            // The expiry date is formatted by ConfigHelpers.ToFormattedDate,
                            // falling back to the not-set label when that returns null.
                            r.AddCell(ConfigHelpers.ToFormattedDate((LicenceBase.CurrentLicence as Licence4).Expiry.Value) ?? Builder.GetLanguageString("label_NotSet"));
                        }
                    }
                }
            }
            using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-licence-crn"))
            {
                l.Append(Builder.GetLanguageString("settings_Site_Licence_CRN"));
            }
            using (InputGroup ig = new InputGroup(Builder.HTMLContent))
            {
                ig.SetAutoCompleteToOTCOnPasswordFields = true;
                // The customer reference goes into a password-type input, masked until the toggle
                // is used; it is an empty string when there is no licence or the reference is
                // blank.
                string v = LicenceBase.CurrentLicence == null ? "" : LicenceBase.CurrentLicence.CustomerReference;
                if (string.IsNullOrWhiteSpace(v))
                    v = "";
                ig.AddInput(v, Input.InputType.Password, new ComponentAttributes("ss-licence-crn", "ss-licence-crn"));
                // The toggle is built with no content target and handed to the input group through
                // AddAppendButton. Its data-target selector names the input by id, and its text is
                // kept for screen readers while only the icon shows.
                using (zentenix.http.Components.Forms.Button b = new zentenix.http.Components.Forms.Button(null, new ComponentAttributes(null, null, "show-password-toggle")))
                {
                    b.Text = Builder.GetLanguageString("label_ShowPassword");
                    b.Type = ButtonType.Button;
                    b.Style = ButtonStyle.Link;
                    b.Icon = LineAwesomeIcon.la_eye_slash;
                    b.IconOnly = true;
                    b.TextForScreenReadersOnly = true;
                    b.Attributes.AddCustomAttribute("data-target", "#ss-licence-crn");
                    ig.AddAppendButton(b);
                }
            }
            using (Forms.Label l = new Forms.Label(Builder.HTMLContent, "ss-licence-appid"))
            {
                l.Append(Builder.GetLanguageString("settings_Site_Licence_AppId"));
            }
            using (InputGroup ig = new InputGroup(Builder.HTMLContent))
            {
                ig.SetAutoCompleteToOTCOnPasswordFields = true;
                // Same masked arrangement for the install key, with the toggle aimed at
                // #ss-licence-appid.
                string v = LicenceBase.CurrentLicence == null ? "" : LicenceBase.CurrentLicence.InstallKey;
                if (string.IsNullOrWhiteSpace(v))
                    v = "";
                ig.AddInput(v, Input.InputType.Password, new ComponentAttributes("ss-licence-appid", "ss-licence-appid"));
                using (zentenix.http.Components.Forms.Button b = new zentenix.http.Components.Forms.Button(null, new ComponentAttributes(null, null, "show-password-toggle")))
                {
                    b.Text = Builder.GetLanguageString("label_ShowPassword");
                    b.Type = ButtonType.Button;
                    b.Style = ButtonStyle.Link;
                    b.Icon = LineAwesomeIcon.la_eye_slash;
                    b.IconOnly = true;
                    b.TextForScreenReadersOnly = true;
                    b.Attributes.AddCustomAttribute("data-target", "#ss-licence-appid");
                    ig.AddAppendButton(b);
                }
            }
            using (SmallNote sn = new SmallNote(Builder.HTMLContent))
            {
                sn.Append(Builder.GetLanguageString("settings_Site_Licence_AppId_Notes"));
            }
            using (Flex f = new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Left, Flex.FlexItemAlignment.Center))
            {
                using (Forms.Button b = new Forms.Button(Builder.HTMLContent, new ComponentAttributes("ss-licence-refresh", null)))
                {
                    b.Icon = LineAwesomeIcon.la_clock;
                    b.Style = ButtonStyle.Link;
                    b.Type = ButtonType.Button;
                    b.Text = Builder.GetLanguageString("settings_Site_Licence_Refresh");
                    // The refresh button is disabled when the current licence is a Licence4
                    // carrying the ReadOnly flag; with any other licence type, or none, it stays
                    // enabled.
                    if ((LicenceBase.CurrentLicence != null) && (LicenceBase.CurrentLicence is Licence4))
                    {
                        if (((LicenceBase.CurrentLicence as Licence4).Flags & Licence4.LICENCE_FLAGS.ReadOnly) == Licence4.LICENCE_FLAGS.ReadOnly)
                            b.Attributes.Disable();
                    }
                }
            }
        }

        /// <summary>
        /// Writes only the heading of a debug section; no controls follow it.
        /// </summary>
        private void sectionDebug()
        {
            using (HeaderText ht = new HeaderText(Builder.HTMLContent, 4))
            {
                ht.Append(LineAwesome.ToItalic(LineAwesomeIcon.la_bug) + " " + Builder.GetLanguageString("settings_Site_Debug"));
            }
        }

    }
}
