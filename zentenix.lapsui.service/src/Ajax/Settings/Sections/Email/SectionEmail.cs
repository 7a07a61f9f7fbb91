/*
 * Serves the email settings page, limits it to users who hold the settings permission, and applies
 * the posted service choice. Authorized runs the base check first and then tests the user's flags.
 * ProcessPostAuthInputs maps the posted service string onto Email.Service, which the build and
 * section parts of this class read to decide what to render.
 */
using System.Text;
using System.Web;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;
using zentenix.system;
using Button = zentenix.http.Components.Forms.Button;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Email
{
	using Email = zentenix.lapsui.configuration.Email;

	[DResourceAttr("config-email.html", 1, 1)]
	internal partial class SectionEmail : AjaxResource
	{
		/// <summary>
		/// Put into the password input in place of the stored SMTP password, so the real password
		/// is never written into the page.
		/// </summary>
		internal const string SMTP_PASSWORD_PLACEHOLDER = "!#!SMTPPasswordPlaceholderDONOTCHANGE!#!";

		public SectionEmail()
		{
		}


        #region Authorised
        /// <summary>
        /// Access needs both the base check and the Settings permission flag.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized()) return false;
            // All bits of the Settings flag must be present. For example, if the user's flags lack
            // any bit of Settings, the AND result differs from Settings and access is refused.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.Settings) != LAPSDB.ActiveDirectory.User.UserSetting.Settings) return false;
            return true;
        }
        #endregion

        #region Submit button request methods
        /// <summary>
        /// Only the service type is read from the posted data here; other posted fields are left
        /// unread by this method.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // Base processing runs before the service value is applied.
            base.ProcessPostAuthInputs();

            // Get Service Option
            string emailService = this.Builder.RequestData.GetString("service");
            // A missing, empty or whitespace-only value leaves the current service unchanged.
            if (string.IsNullOrWhiteSpace(emailService)) return;

            // The accepted strings are the values that addServiceRadio gives the three radios:
            // "disabled", "smtp" and "pickup".
            switch (emailService)
            {
                case "disabled":
                    Email.Service = Email.EmailServiceType.Disabled;
                    break;
                case "smtp":
                    Email.Service = Email.EmailServiceType.SMTP;
                    break;
                case "pickup":
                    Email.Service = Email.EmailServiceType.PickupDropFolder;
                    break;
                // Any other string also leaves the current service unchanged.
                default:
                    return;
            }
        }
        #endregion
    }
}
