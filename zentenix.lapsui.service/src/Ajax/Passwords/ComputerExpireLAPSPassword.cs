/*
 * Renders a confirmation dialog for setting when a computer's LAPS password expires, and decides
 * whether the current user may open it. ProcessPreAuthInputs looks up the posted computer record
 * and stores it in computerInfo. Authorized then checks that record together with the user's
 * settings and container permissions. InitButtons adds the confirm button, and WriteBody emits the
 * hidden request fields and the date-time picker. WriteBody dereferences computerInfo, so it
 * depends on the lookup having returned a record.
 */
using System;
using System.DirectoryServices;
using System.Management;
using zentenix.http;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.lapsui.db;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.resourcemanager;

using Button = zentenix.http.Components.Forms.Button;
using UserObjectSetting = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Passwords
{
    [DResourceAttr("computer-reset.html", 1, 1)]
    class ComputerExpireLAPSPassword : DynamicBootstrapWindowEx
    {
        #region Members

        /// <summary>
        /// Filled by ProcessPreAuthInputs and null when the lookup finds nothing; Authorized and
        /// WriteBody both read it.
        /// </summary>
        private ComputerPostInfo computerInfo;

        #endregion

        #region Constructor

        // constructor
        public ComputerExpireLAPSPassword() : base("modal-laps-req-reset", false)
        {
        }

        #endregion

        #region Authorization

        public override void Initialize()
        {
            base.Initialize();
            this.Title = Builder.GetLanguageString("expireLAPS_Confirmation");
        }

        public override void ProcessPreAuthInputs()
        {
            // The lookup is keyed by the posted request data and also receives the AccessGranted
            // status and the current user's ID, so the record found is tied to this user.
            this.computerInfo = ComputerPostInfoCache.GetByPostId(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AccessGranted, UserObject.UserID, false);
        }

        public override bool Authorized()
        {
            if (false == base.Authorized())
            {
                return false;
            }

            if ( null == this.computerInfo )
            {
                return false;
            }

            // Rechecks the status on the returned record rather than relying on the filter passed
            // to the lookup.
            if (ComputerPostInfo.UserPasswordStatus.AccessGranted != this.computerInfo.UPStatus )
            {
                return false;
            }

            // Mask test: the mode only has to include the PasswordResetRequest bit, and other bits
            // may also be set.
            if ( ComputerPostInfo.RequestFlags.PasswordResetRequest != (this.computerInfo.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest))
            {
                return false;
            }

            // This runs before the admin check, so it applies to admins too. When the global
            // expiry setting is off, a user without the ExpireLAPS flag is refused.
            if ( ! ActiveDirectory.GlobalAllowExpiryTime && ((int)(UserObject.Settings & UserObjectSetting.ExpireLAPS)) != ((int)UserObjectSetting.ExpireLAPS) )
            {
                return false;
            }

            // if the user is admin then allow regardless of permissions
            if ( UserObject.UserIsAdmin())
            {
                return true;
            }

            // Non-admins pass if either bit 2 or bit 8 of the container permission is set. For
            // example, 10 (8|2) or 8 passes, while 4 fails.
            if ( ( ((long)this.computerInfo.UserContainerPermission) & 2L ) != 2L )
            {
                if ( ( ((long)this.computerInfo.UserContainerPermission) & 8L ) != 8L )
                {
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region Content

        protected override void InitButtons()
        {
            base.InitButtons();

            // Custom confirm button rendered in the danger style with a warning icon.
            Button button = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes("btn-conf-reset-pw-dt", "btn-conf-reset-pw-dt"));
            button.Type = Button.ButtonType.link;
            button.Text = Builder.GetLanguageString("action_Confirm");
            button.Icon = LineAwesomeIcon.solid_exclamation_triangle;
            button.Style = Button.ButtonStyle.danger;
            // Placed in the default submit slot, after the base buttons have been set up.
            this.SetButton(DynamicBootstrapWindowEx.ButtonSlot.DefaultSubmit, button);
        }

        protected override void WriteBody()
        {
            // The record's UniqueId goes back with the form so the submission refers to the same
            // record; tz is written with an empty value.
            base.AddHiddenInput("request", this.computerInfo.UniqueId, "clpw-request");
            base.AddHiddenInput("tz", "", "clpw-tz");

            using (zentenix.http.Components.Forms.FormGroup fg = new FormGroup(Builder.HTMLContent, null))
            {
                fg.AddLabel("clpw-date", Builder.GetLanguageString("expireLAPS_Confirmation_Title"), true);

                using (Input timeInput = new Input(Builder.HTMLContent, Input.InputType.DateTime, new zentenix.http.Components.ComponentAttributes("clpw-date", "clpw-date")))
                {
                    timeInput.Attributes.AddClass("text-center");
                    // Requires a four-digit year, then two-digit month and day separated by
                    // slashes, then a space and a two-digit hour and minute separated by a colon.
                    timeInput.Attributes.AddCustomAttribute("pattern", "\\d{4}/\\d{2}/\\d{2} \\d{2}:\\d{2}");

                    // The max date is the Unix epoch plus MaximumExpiryDays, the date picker's
                    // relative form (the page script adds its leading '+'): an offset from today,
                    // for example 30 days gives 1970/01/31.
                    DateTime dt = new DateTime(1970, 1, 1);
                    dt = dt.AddDays(ActiveDirectory.MaximumExpiryDays);
                    timeInput.Attributes.AddCustomAttribute("data-maxdate", dt.ToString("yyyy/MM/dd"));

                    // Maps the session language to the picker's code. Unlisted languages keep
                    // "en", en-GB stays regional, and the other listed languages are reduced to
                    // two letters.
                    string lang = "en";
                    switch (Builder.Session.Language.CurrentLanguage)
                    {
                        case "de-DE":
                            lang = "de";
                            break;
                        case "en-GB":
                            lang = "en-GB";
                            break;
                        case "en-US":
                            lang = "en";
                            break;
                        case "es-ES":
                            lang = "es";
                            break;
                        case "fr-FR":
                            lang = "fr";
                            break;
                        case "it-IT":
                            lang = "it";
                            break;
                    }

                    timeInput.Attributes.AddCustomAttribute("data-lang", lang);
                }

                // The note is appended inside the same form group, after the input.
                fg.AppendNote(Builder.GetLanguageString("expireLAPS_Confirmation_Time"));
            }
        }

        #endregion
    }
}
