/*
 * Renders the signed-in user's profile page and saves its settings form. ProcessPostAuthInputs
 * reads the posted settings fields, rewrites the flag bits in UserObject.Settings and then calls
 * Update. BuildHTML writes the navbar and four card sections (language, two-factor, settings,
 * notifications) into one StringBuilder and places the result at the template's content marker.
 * The settings form and its handler share field names (cb-ui-mode, cb-remember-container,
 * cb-pu-major, cb-pu-minor, sub-settings) and the UIModeValues numbers, so a change on one side
 * must be matched on the other. Each section method appends to the builder it is given, so the
 * call order in BuildHTML is the page order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;
using static zentenix.system.Localization.Language;
using Div = zentenix.http.Components.Div;
using Form = zentenix.http.Components.Forms.Form;
using HeaderText = zentenix.http.Components.HeaderText;
using Label = zentenix.http.Components.Forms.Label;
using Paragraph = zentenix.http.Components.Paragraph;
using Select = zentenix.http.Components.Forms.Select;
using Table = zentenix.http.Components.Table.Table;

namespace zentenix.lapsui.service.Pages
{
    [DResourceAttr("profile.html", 1, 1)]
    internal class Profile : TemplatePage
    {
        /// <summary>
        /// The page's markup is not a full document: it goes into the index.html template, and
        /// BuildHTML hands it to AddPageSection under that template's &lt;!--CONTENT--&gt; marker.
        /// </summary>
        public Profile() : base() => TemplateName = "index.html";

        public override void Initialize()
        {
            base.Initialize();
            // The title uses the same language key as the page heading in BuildHTML, so the two
            // always read the same.
            PageTitle = Builder.GetLanguageString("pages_Profile_Title");
        }

        public override void ProcessPostAuthInputs()
        {
            // Only a post carrying the sub-settings key, which the save button in settingsSection
            // submits, changes anything here; any other post leaves the user's settings untouched
            // in this method.
            if (Builder.RequestData.ContainsKey("sub-settings"))
            {
                // Each checkbox maps to one flag: a posted value of 1 sets the bit and anything
                // else clears it. An unchecked box that sends nothing or another value therefore
                // turns the setting off rather than leaving it as it was.
                if (Builder.RequestData.GetInt16("cb-remember-container") == 1)
                    UserObject.Settings |= User.UserSetting.RememberContainer;
                else
                    UserObject.Settings &= ~User.UserSetting.RememberContainer;

                if (Builder.RequestData.GetInt16("cb-pu-major") == 1)
                    UserObject.Settings |= User.UserSetting.NotificationsMajor;
                else
                    UserObject.Settings &= ~User.UserSetting.NotificationsMajor;

                if (Builder.RequestData.GetInt16("cb-pu-minor") == 1)
                    UserObject.Settings |= User.UserSetting.NotificationsMinor;
                else
                    UserObject.Settings &= ~User.UserSetting.NotificationsMinor;

                // All three mode bits are cleared before one is set, so the stored value holds at
                // most one mode. Without this, switching from Dark to Light would leave both bits
                // set, and settingsSection, which tests Light first, would keep showing Light even
                // after a later switch back to Dark.
                UserObject.Settings &= ~User.UserSetting.UIModeLight;
                UserObject.Settings &= ~User.UserSetting.UIModeDark;
                UserObject.Settings &= ~User.UserSetting.UIModeHighContrast;

                // A missing or unparsable value falls back to Automatic. Automatic, and any value
                // not matched by a case, sets no mode bit, so with the clearing above it is stored
                // as all three bits off. Example: posting 2 clears the bits and then sets only
                // UIModeDark.
                switch (Builder.RequestData.GetEnumFromInt<UIModeValues>("cb-ui-mode", UIModeValues.Automatic))
                {
                    case UIModeValues.Light:
                        UserObject.Settings |= User.UserSetting.UIModeLight;
                        break;
                    case UIModeValues.Dark:
                        UserObject.Settings |= User.UserSetting.UIModeDark;
                        break;
                    case UIModeValues.HighContast:
                        UserObject.Settings |= User.UserSetting.UIModeHighContrast;
                        break;
                }

                // Saves the settings once, after every flag has been adjusted; the in-memory
                // UserObject already holds the new bits that settingsSection reads when it renders
                // the form.
                UserObject.Update();
            }
        }

        public override void BuildHTML()
        {
            StringBuilder sb = new StringBuilder();

            // The navbar writes its own markup; the empty block only disposes it, and
            // MainNavbar.Pages.Profile tells it which entry this page is.
            using (new MainNavbar(sb,
                Builder.Session, UserObject,
                MainNavbar.Pages.Profile
            )) { }

            // Everything written inside this block is wrapped by the Main component, so the
            // sections below appear in the order they are called.
            using (new Main(sb, new ComponentAttributes(subClasses: new string[] { "container page-container box-shadow" })))
            {
                using (new HeaderText(sb, 1))
                    sb.Append($"<i class=\"la la-address-card text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Title")}");

                languageSection(sb);
                tfaSection(sb);
                settingsSection(sb);
                notificationsSection(sb);
            }

            // The collected markup fills the <!--CONTENT--> marker of the index.html template set
            // in the constructor.
            AddPageSection("<!--CONTENT-->", sb.ToString(), true);
        }

        private void languageSection(StringBuilder htmlBuilder)
        {
            // Choosing a language is only offered when more than one is available. With zero or
            // one language the notice is shown and the form is still drawn, but with its group,
            // list and button disabled.
            IReadOnlyList<LanguageInfo> availableLanguages = zentenix.system.Localization.Language.AvailableLanguages();

            bool enabled = false;

            if (availableLanguages.Count > 1)
                enabled = true;

            using (Card card = new Card(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "box-shadow-soft" })))
            {
                card.Initialise();

                using (new HeaderText(htmlBuilder, 3))
                    htmlBuilder.Append($"<i class=\"la la-globe text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Language_Title")}");

                if (!enabled)
                    using (Paragraph paragraph = new Paragraph(htmlBuilder))
                        paragraph.Append(Builder.GetLanguageString("pages_Profile_Language_NoLanguagesAvailable"));

                using (Form form = new Form(htmlBuilder, new FormAttributes("prof-language-form")))
                {
                    form.Initialise();

                    // The second argument is enabled == false, which is true exactly when
                    // switching is unavailable.
                    using (new FormGroup(htmlBuilder, enabled == false))
                    {
                        using (Label label = new Label(htmlBuilder, "prof-language"))
                            label.Append(Builder.GetLanguageString("pages_Profile_Language_Title"));

                        using (Select select = new Select(htmlBuilder, new ComponentAttributes("prof-language", "prof-language")))
                        {
                            if (!enabled)
                                select.Disabled();

                            // Marks the current session language as selected using a
                            // case-insensitive code comparison, so en-GB and en-gb match. If no
                            // code matches, this loop marks no item as selected.
                            foreach (LanguageInfo language in availableLanguages)
                                select.AddItem(language.Code, language.Name, string.Compare(language.Code, Builder.Session.Language.CurrentLanguage, true) == 0);
                        }

                        using (SmallNote note = new SmallNote(htmlBuilder))
                            note.Append(Builder.GetLanguageString("pages_Profile_Language_Corrections"));
                    }

                    using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "form-buttons form-buttons-right" })))
                    using (Button button = new Button(htmlBuilder))
                    {
                        button.Icon = LineAwesomeIcon.Check;
                        button.Style = Button.ButtonStyle.Primary;
                        button.Text = Builder.GetLanguageString("button_SetLanguage");
                        button.Type = Button.ButtonType.Submit;

                        // The submit button is disabled together with the list, so the form cannot
                        // be sent when there is nothing to choose.
                        if (!enabled)
                            button.Attributes.Disable();
                    }
                }
            }
        }

        private void tfaSection(StringBuilder htmlBuilder)
        {
            using (Card card = new Card(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "box-shadow-soft" })))
            {
                card.Initialise();

                using (new HeaderText(htmlBuilder, 3))
                    htmlBuilder.Append($"<i class=\"la la-shield-alt text-primary\"></i> {Builder.GetLanguageString("pages_Profile_TwoFactor_Title")}");

                using (HeaderText header = new HeaderText(htmlBuilder, 6, new ComponentAttributes(subClasses: new string[] { "text-danger" })))
                    header.Append(Builder.GetLanguageString("pages_Profile_TwoFactor_Requirements"));

                // Unlike the language and notifications forms, this form has no id; its submit
                // button is identified as prof-tfa-submit.
                using (Form form = new Form(htmlBuilder))
                {
                    form.Initialise();

                    // Two-factor counts as set up when the user has a stored key. The policy flag
                    // is read separately, and the two combine to decide the status line and the
                    // button below.
                    bool enabled = UserObject.TwoFactorKey != null;
                    bool enforced = Security.EnforceTwoFactorAuthentication;

                    using (new Paragraph(htmlBuilder))
                        htmlBuilder.Append(Builder.GetLanguageString("pages_Profile_TwoFactor_Desc"));

                    using (new HeaderText(htmlBuilder, 5))
                    {
                        LineAwesomeIcon icon = LineAwesomeIcon.Ban;
                        string text = Builder.GetLanguageString("label_Disabled");

                        // The label and icon follow the order Enforced, then Enabled, then
                        // Disabled, but the colour depends only on enabled. Example: enforced with
                        // no key yet shows Enforced in the warning colour; enforced with a key
                        // shows Enforced in the success colour.
                        if (enforced)
                        {
                            icon = LineAwesomeIcon.UserLock;
                            text = Builder.GetLanguageString("label_Enforced");
                        }
                        else if (enabled)
                        {
                            icon = LineAwesomeIcon.ShieldAltFull;
                            text = Builder.GetLanguageString("label_Enabled");
                        }

                        htmlBuilder.AppendFormat("{0} <span class=\"text-{1}\">{2} {3}</span>",
                            Builder.GetLanguageString("pages_Profile_TwoFactor_Status"),
                            enabled ? "success" : "warning",
                            LineAwesome.ToItalic(icon), text
                        );
                    }

                    // Under enforcement an extra paragraph explaining the policy follows the
                    // status line.
                    if (enforced)
                        using (Paragraph paragraph = new Paragraph(htmlBuilder))
                            paragraph.Append(Builder.GetLanguageString("twoFactor_Enforced"));

                    using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "form-buttons form-buttons-right" })))
                    {
                        using (Button button = new Button(htmlBuilder, new ComponentAttributes("prof-tfa-submit", "prof-tfa-submit")))
                        {
                            button.Type = Button.ButtonType.Submit;

                            // The one submit button carries value 1 (enable) when no key exists
                            // and 2 (disable) when one does, so the receiving side can tell the
                            // action from the value of prof-tfa-submit.
                            if (!enabled)
                            {
                                button.Style = Button.ButtonStyle.Primary;
                                button.Icon = LineAwesomeIcon.UserPlus;
                                button.Text = Builder.GetLanguageString("pages_Profile_TwoFactor_Enable");
                                button.Value = "1";
                            }
                            else
                            {
                                button.Style = Button.ButtonStyle.Danger;
                                button.Icon = LineAwesomeIcon.UserTimes;
                                button.Text = Builder.GetLanguageString("pages_Profile_TwoFactor_Disable");
                                button.Value = "2";
                            }

                            // Under enforcement the button is disabled in either state, so from
                            // here the user can neither remove a key nor start enrolling.
                            if (enforced)
                                button.Attributes.Disable();

                            button.Initialise();
                        }
                    }

                    if (enabled)
                    {
                        // The remembered-device block is built only when a key exists. The expiry
                        // is looked up for this session's user ID and signature, together with the
                        // configured maximum cache days. A null result means this device is not
                        // remembered, and the block is skipped.
                        DateTime? rememberedExpiry = TwoFactorDeviceCache.GetRegistrationExpiry(Builder.Session.UserID, Builder.Session.UserSignature, Security.MaxTwoFactorAuthenticationCacheDays);

                        if (rememberedExpiry != null)
                        {
                            htmlBuilder.Append("<hr>");

                            using (HeaderText header = new HeaderText(htmlBuilder, 5))
                                header.Append(Builder.GetLanguageString("pages_Profile_TwoFactor_DeviceRemembered"));

                            // The language string is a format string; its first placeholder
                            // receives the expiry as formatted by ToFormattedDateTime(true).
                            using (Paragraph paragraph = new Paragraph(htmlBuilder))
                                paragraph.AppendFormat(Builder.GetLanguageString("pages_Profile_TwoFactor_DeviceRemembered_Desc"), rememberedExpiry.Value.ToFormattedDateTime(true));

                            using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "form-buttons form-buttons-right" })))
                            using (Button button = new Button(htmlBuilder, new ComponentAttributes("prof-tfa-forget", "prof-tfa-forget")))
                            {
                                // This is a plain button rather than a submit button, so clicking
                                // it does not post the surrounding form by itself; it is
                                // identified as prof-tfa-forget.
                                button.Type = Button.ButtonType.Button;
                                button.Style = Button.ButtonStyle.DangerOutline;
                                button.Icon = LineAwesomeIcon.Eraser;
                                button.Text = Builder.GetLanguageString("pages_Profile_TwoFactor_DeviceRemembered_Forget");
                                button.Initialise();
                            }
                        }
                    }

                    // The download help is shown only when at least one authenticator is
                    // configured; with an empty list nothing below is written.
                    List<Security.AuthenticatorDetails> authenticators = Security.GetAuthenticators();

                    if (authenticators.Count > 0)
                    {
                        using (Collapse collapse = new Collapse(htmlBuilder, LineAwesomeIcon.Download, Builder.GetLanguageString("pages_Profile_TwoFactor_DownloadAuthenticator")) 
                               { 
                                   ButtonBlock = true, ButtonStyle = Button.ButtonStyle.Info, ButtonTextLeft = true, ButtonClass = "mt-4" 
                               })
                        {
                            collapse.Initialise();

                            using (Paragraph paragraph = new Paragraph(htmlBuilder)) 
                                paragraph.Append(Builder.GetLanguageString("pages_Profile_TwoFactor_DownloadAuthenticator_Desc"));

                            // Each authenticator gets a heading with its name, followed by one row
                            // that holds its store cards.
                            foreach (Security.AuthenticatorDetails authenticator in authenticators)
                            {
                                using (HeaderText header = new HeaderText(htmlBuilder, 4))
                                    header.Append(authenticator.Name);

                                using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "row justify-content-around" })))
                                {
                                    // A store card is drawn only for a URL that is not blank or
                                    // whitespace, so an authenticator may show two, one or no
                                    // cards under its name.
                                    if (!string.IsNullOrWhiteSpace(authenticator.URLApple))
                                    {
                                        using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "card" })))
                                        {
                                            // The QR container is written without content. The
                                            // store URL goes into its data-key attribute, and the
                                            // authenticator and store names go into its title.
                                            using (DivDeferred qrCode = new DivDeferred(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "card-img-top qr-code-container" })))
                                            {
                                                qrCode.Attributes.Title = $"{authenticator.Name} (Apple App Store)";
                                                qrCode.Attributes.AddCustomAttribute("data-key", authenticator.URLApple);
                                            }
                                            
                                            using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "card-body text-center" })))
                                                using (Anchor anchor = new Anchor(htmlBuilder, authenticator.URLApple))
                                                {
                                                    // The link opens the store page with a blank target,
                                                    // i.e. in a new window or tab.
                                                    anchor.Target = Anchor.AnchorTarget.Blank;
                                                    anchor.Icon = LineAwesomeIcon.Download;
                                                    anchor.Append(Builder.GetLanguageString("pages_Profile_TwoFactor_AppStore"));
                                                }
                                        }
                                    }

                                    // Same layout as the Apple card, using the Google URL, title
                                    // and label instead.
                                    if (!string.IsNullOrWhiteSpace(authenticator.URLGoogle))
                                    {
                                        using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "card" })))
                                        {
                                            using (DivDeferred qrCode = new DivDeferred(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "card-img-top qr-code-container" })))
                                            {
                                                qrCode.Attributes.Title = $"{authenticator.Name} (Google Play Store)";
                                                qrCode.Attributes.AddCustomAttribute("data-key", authenticator.URLGoogle);
                                            }

                                            using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "card-body text-center" })))
                                                using (Anchor anchor = new Anchor(htmlBuilder, authenticator.URLGoogle))
                                                {
                                                    anchor.Target = Anchor.AnchorTarget.Blank;
                                                    anchor.Icon = LineAwesomeIcon.Download;
                                                    anchor.Append(Builder.GetLanguageString("pages_Profile_TwoFactor_PlayStore"));
                                                }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void settingsSection(StringBuilder htmlBuilder)
        {
            using (Card card = new Card(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "box-shadow-soft" })))
            {
                card.Initialise();

                // The language, two-factor, settings and notifications sections each wrap their
                // content in a separate Form.
                using (Form form = new Form(htmlBuilder))
                {
                    form.Initialise();

                    using (new HeaderText(htmlBuilder, 3))
                        htmlBuilder.Append($"<i class=\"la la-gears text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Settings")}");

                    using (Card modeCard = new Card(htmlBuilder))
                    {
                        modeCard.Initialise();

                        using (Label label = new Label(htmlBuilder, "cb-ui-mode"))
                        {
                            label.Required();
                            label.Append(Builder.GetLanguageString("pages_Profile_Settings_UIMode"));
                        }

                        using (Select select = new Select(htmlBuilder, new ComponentAttributes("cb-ui-mode", "cb-ui-mode")))
                        {
                            select.Required();

                            // Rebuilds the selected mode from the stored bits with the precedence
                            // Light, then Dark, then High contrast, so if more than one bit were
                            // set the first match wins. No bit set means Automatic.
                            UIModeValues uiMode = UIModeValues.Automatic;

                            if ((UserObject.Settings & User.UserSetting.UIModeLight) == User.UserSetting.UIModeLight)
                                uiMode = UIModeValues.Light;
                            else if ((UserObject.Settings & User.UserSetting.UIModeDark) == User.UserSetting.UIModeDark)
                                uiMode = UIModeValues.Dark;
                            else if ((UserObject.Settings & User.UserSetting.UIModeHighContrast) == User.UserSetting.UIModeHighContrast)
                                uiMode = UIModeValues.HighContast;

                            // Each option value is a UIModeValues number as text, which
                            // ProcessPostAuthInputs parses back with GetEnumFromInt. Exactly one
                            // of the four options matches uiMode and is marked selected.
                            select.AddItem(((int) UIModeValues.Automatic).ToString(), Builder.GetLanguageString("pages_Profile_Settings_UIMode_Auto"), uiMode == UIModeValues.Automatic);
                            select.AddItem(((int) UIModeValues.Light).ToString(), Builder.GetLanguageString("pages_Profile_Settings_UIMode_Light"), uiMode == UIModeValues.Light);
                            select.AddItem(((int) UIModeValues.Dark).ToString(), Builder.GetLanguageString("pages_Profile_Settings_UIMode_Dark"), uiMode == UIModeValues.Dark);
                            select.AddItem(((int) UIModeValues.HighContast).ToString(), Builder.GetLanguageString("pages_Profile_Settings_UIMode_HighContrast"), uiMode == UIModeValues.HighContast);
                        }
                    }

                    using (Card containerCard = new Card(htmlBuilder))
                    {
                        containerCard.Initialise();

                        // The checkbox names match the keys read in ProcessPostAuthInputs, and
                        // each box starts checked when its flag bit is set in the stored settings.
                        using (new Checkbox(htmlBuilder, new ComponentAttributes(null, "cb-remember-container"))
                               { Checked = (UserObject.Settings & User.UserSetting.RememberContainer) == User.UserSetting.RememberContainer, Label = Builder.GetLanguageString("pages_Profile_Settings_RememberContainer"), Subtitle = Builder.GetLanguageString("pages_Profile_Settings_RememberContainer_Desc") })
                        { }
                    }

                    // This heading is inside the settings form, so the two notification checkboxes
                    // below are saved by the same button as the mode and container options.
                    using (new HeaderText(htmlBuilder, 5, new ComponentAttributes(subClasses: new string[] { "mt-2" })))
                        htmlBuilder.Append($"<i class=\"la la-user text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Update_Notifications")}");

                    using (Card notificationsCard = new Card(htmlBuilder))
                    {
                        notificationsCard.Initialise();

                        using (new Checkbox(htmlBuilder, new ComponentAttributes(null, "cb-pu-major"))
                               { Checked = (UserObject.Settings & User.UserSetting.NotificationsMajor) == User.UserSetting.NotificationsMajor, Label = Builder.GetLanguageString("pages_Profile_Settings_Notifications_Major"), Subtitle = Builder.GetLanguageString("pages_Profile_Settings_Notifications_Major_Desc") })
                        { }
                        using (new Checkbox(htmlBuilder, new ComponentAttributes(null, "cb-pu-minor"))
                               { Checked = (UserObject.Settings & User.UserSetting.NotificationsMinor) == User.UserSetting.NotificationsMinor, Label = Builder.GetLanguageString("pages_Profile_Settings_Notifications_Minor"), Subtitle = Builder.GetLanguageString("pages_Profile_Settings_Notifications_Minor_Desc") })
                        { }
                    }

                    using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "form-buttons form-buttons-right" })))
                    using (Button button = new Button(htmlBuilder, new ComponentAttributes(null, "sub-settings")))
                    {
                        button.Type = Button.ButtonType.Submit;
                        button.Style = Button.ButtonStyle.Primary;
                        button.Text = Builder.GetLanguageString("button_SaveChanges");
                        button.Icon = LineAwesomeIcon.Save;
                        // On post, the handler only checks that the sub-settings key is present;
                        // it does not compare this value.
                        button.Value = "1";
                    }
                }
            }
        }

        private void notificationsSection(StringBuilder htmlBuilder)
        {
            using (Card card = new Card(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "box-shadow-soft" })))
            {
                card.Initialise();

                using (Form form = new Form(htmlBuilder, new FormAttributes("prof-notifications-form")))
                {
                    form.Initialise();

                    using (new HeaderText(htmlBuilder, 3))
                        htmlBuilder.Append($"<i class=\"la la-bell text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Notifications")}");

                    using (new HeaderText(htmlBuilder, 5, new ComponentAttributes(subClasses: new string[] { "mt-2" })))
                        htmlBuilder.Append($"<i class=\"la la-user text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Notifications_My")}");

                    // Lists the containers this user is subscribed to. The header's select-all box
                    // is plain markup identified by its class.
                    using (Table table = new Table(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "selectable" }))
                    { IncludeOverlay = true, Responsive = true})
                    {
                        using (Row tr = table.AddHeader())
                        {
                            tr.AddCell($"<input type=\"checkbox\" class=\"select-all\" title=\"{Builder.GetLanguageString("label_SelectAllNotifications")}\" />");
                            tr.AddCell(Builder.GetLanguageString("label_Path"));
                        }

                        // Subscriptions are loaded by the user's ID, and a null result is handled
                        // the same way as an empty list.
                        IReadOnlyList<Notifications> notifications = Notifications.Load(UserObject.UserID);

                        if (notifications == null || notifications.Count == 0)
                        {
                            // With nothing to list, three empty two-cell rows keep the table's
                            // shape. The message is written to the table's OverlayBuilder rather
                            // than to htmlBuilder, and DisplayOverlay switches the overlay on.
                            table.DisplayOverlay = true;
                            table.AddEmptyRows(3, 2);

                            using (new Div(table.OverlayBuilder, new ComponentAttributes(subClasses: new string[] { "text-center text-info" })))
                            {
                                using (HeaderText header = new HeaderText(table.OverlayBuilder, 2))
                                    header.Append(Builder.GetLanguageString("pages_Profile_NoNotifications"));

                                using (Paragraph paragraph = new Paragraph(table.OverlayBuilder))
                                    paragraph.Append(Builder.GetLanguageString("pages_Profile_NoNotifications_Desc"));
                            }
                        }
                        else
                        {
                            foreach (Notifications notification in notifications)
                            {
                                using (Row tr = table.AddRow())
                                {
                                    // Each row's checkbox is named pnotf-select and carries the
                                    // container ID, so checked rows post the IDs of those
                                    // containers.
                                    tr.AddCheckbox("pnotf-select", notification.ContainerID);
                                    tr.AddCell(notification.ContainerPath);
                                }
                            }
                        }
                    }

                    using (new HeaderText(htmlBuilder, 5))
                        htmlBuilder.Append($"<i class=\"la la-plus text-primary\"></i> {Builder.GetLanguageString("pages_Profile_Notifications_Other")}");

                    using (Table table = new Table(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "selectable" }))
                    { IncludeOverlay = true, Responsive = true })
                    {
                        using (Row tr = table.AddHeader())
                        {
                            tr.AddCell($"<input type=\"checkbox\" class=\"select-all\" title=\"{Builder.GetLanguageString("label_SelectAllNotifications")}\" />");
                            tr.AddCell(Builder.GetLanguageString("label_Path"));
                            tr.AddCell(Builder.GetLanguageString("pages_Profile_Notifications_Owner"));
                        }

                        // Lists subscriptions in which this user's email is an additional
                        // recipient, with the subscribing user in a third column. The rows use the
                        // name pnotf-add-select, so selections from the two tables stay apart in
                        // the post.
                        IReadOnlyList<Notifications> notificationsOther = Notifications.LoadForAdditionalRecipient(UserObject.Email, 0);

                        if (notificationsOther == null || notificationsOther.Count == 0)
                        {
                            table.DisplayOverlay = true;
                            // Three empty rows of three cells match this table's three header
                            // columns.
                            table.AddEmptyRows(3, 3);

                            using (new Div(table.OverlayBuilder, new ComponentAttributes(subClasses: new string[] { "text-center text-info" })))
                            {
                                using (HeaderText header = new HeaderText(table.OverlayBuilder, 2))
                                    header.Append(Builder.GetLanguageString("pages_Profile_NoNotifications"));

                                using (Paragraph paragraph = new Paragraph(table.OverlayBuilder))
                                    paragraph.Append(Builder.GetLanguageString("pages_Profile_NoNotifications_Desc"));
                            }
                        }
                        else
                        {
                            foreach (Notifications notification in notificationsOther)
                            {
                                using (Row tr = table.AddRow())
                                {
                                    tr.AddCheckbox("pnotf-add-select", notification.ContainerID);
                                    tr.AddCell(notification.ContainerPath);
                                    tr.AddCell(notification.SubscribedUser);
                                }
                            }
                        }
                    }

                    // Both tables are inside this one form, so the single sub-notifications button
                    // submits the checked rows of both together.
                    using (new Div(htmlBuilder, new ComponentAttributes(subClasses: new string[] { "form-buttons form-buttons-right" })))
                    using (Button button = new Button(htmlBuilder, new ComponentAttributes(null, "sub-notifications")))
                    {
                        button.Type = Button.ButtonType.Submit;
                        button.Style = Button.ButtonStyle.Danger;
                        button.Text = Builder.GetLanguageString("button_DeleteSubscriptions");
                        button.Icon = LineAwesomeIcon.Eraser;
                        button.Value = "1";
                    }
                }
            }
        }

        /// <summary>
        /// These numbers appear only as option values in the settings form's mode list; the stored
        /// state uses the separate User.UserSetting flags. Changing a number alters the mapping
        /// between the list and ProcessPostAuthInputs, which both read this enum, so the two sides
        /// stay consistent.
        /// </summary>
        private enum UIModeValues
        {
            Automatic = 0,
            Light = 1,
            Dark = 2,
            HighContast = 3
        }
    }
}
