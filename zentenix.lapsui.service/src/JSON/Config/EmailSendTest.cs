/*
 * Handles a JSON request that sends a test email to an address taken from the request and reports
 * the outcome as a localized message. Authorized admits only users whose settings include the
 * SettingsHost flag. ProcessPostAuthInputs reads the address into _emailAddress, and LoadData
 * later sends to it. LoadData stops early with Result false when the email service is None or the
 * address is blank.
 */
using System;
using System.Text;
using zentenix.log;
using System.ServiceProcess;
using System.Runtime.Serialization;
using zentenix.system;
using zentenix.resourcemanager;
using zentenix.http;

using zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.JSON.Config
{
    [DResourceAttr("email-send-test.json")]
    [DataContract()]
    class EmailSendTest : DynamicJSONResourceEx
    {
        private string _emailAddress;

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            _emailAddress = Builder.RequestData.GetString("inp-test-email");
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Only the SettingsHost bit is tested; other bits in Settings have no effect, so a
            // user holding only other flags is refused.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SettingsHost) != LAPSDB.ActiveDirectory.User.UserSetting.SettingsHost)
                return false;

            return true;
        }

        protected override void LoadData()
        {
            // Result starts false so that every early return below reports failure.
            Result = false;

            // Email not enabled
            if (configuration.Email.Service == configuration.Email.EmailServiceType.None)
            {
                Message = Builder.GetLanguageString("settings_Email_JSON_Test_NotEnabled");
                return;
            }

            // Invalid Email
            if (String.IsNullOrWhiteSpace(_emailAddress))
            {
                Message = Builder.GetLanguageString("settings_Email_JSON_Test_InvalidEmail");
                return;
            }


            // Create the Test Email
            var email = new zentenix.lapsui.service.Email.EmailSettingsTest(Builder.Session.Language);
            email.AddRecipient(_emailAddress);

            try
            {
                // A false return from Send and a thrown exception both end as failure; only the
                // exception path appends the exception text in parentheses.
                if (email.Send() == false)
                {
                    Message = Builder.GetLanguageString("settings_Email_JSON_Test_Failed");
                    return;
                }

                Result = true;
                Message = Builder.GetLanguageString("settings_Email_JSON_Test_Success");
            }
            catch (Exception ex)
            {
                Result = false;
                Message = Builder.GetLanguageString("settings_Email_JSON_Test_Failed") + " (" + ex.Message + ")";
            }
        }
    }
}
