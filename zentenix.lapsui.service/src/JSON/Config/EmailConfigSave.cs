/*
 * Saves the email delivery settings from a form post, or wipes the server and credential settings,
 * and answers with a localised JSON status. The request first passes an administrator-only check.
 * LoadData then either clears the SMTP credentials, SMTP server and pickup folder, or reads the
 * form fields and writes them to the shared Email, EmailSMTP and EmailPUDF settings. Which service
 * block runs depends on the "ems-service" value. Both paths write a history log entry under the
 * session's user ID and set Result to true.
 */
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using System.Runtime.Serialization;
using zentenix.lapsui.service.JSON;
using httpserver = zentenix.http;
using EM = zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config
{
    using Email = zentenix.lapsui.configuration.Email;
    // Get /api/v1/config/save-email-config.json

    [DResourceAttr("save-email-config.json", 2, 1)]
    [DataContract]
    internal class EmailConfigSave: DynamicJSONResourceEx
    {
        /// <summary>
        /// Access needs both the base checks and the Administrator bit in the user's settings
        /// flags; other bits in the flags are ignored by the mask.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if ((base.UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator)
                return false;

            return true;
        }

        protected override void LoadData()
        {
            base.Result = false;

            // Only the presence of "emsclear" matters, not its value. This path leaves
            // Email.Service and the common sender fields unchanged and clears only the server,
            // credential and pickup folder settings.
            if (base.Builder.RequestData.ContainsKey("emsclear"))
            {
                EmailSMTP.ClearSMTPCredentials();
                EmailSMTP.SMTPServer = null;

                EmailPUDF.PickupDirectoryFolder = null;


                HistoryLog.ModifyConfig(base.Builder.Session.UserID, base.Builder.GetLanguageString("historyLog_Event_Config_ClearedEmailSettings", true));
                base.Message = base.Builder.GetLanguageString("settings_Email_JSON_SettingsCleared");
                base.Result = true;
            }
            else
            {
                // The service value defaults to "disabled" and is lowercased, so a missing field
                // or "SMTP" compare as "disabled" and "smtp" in the checks below.
                string ems_service = base.Builder.RequestData.GetString("ems-service", "disabled", httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD, EM.FilterFlags.RESULT_LOWERCASE);
                string ems_url = base.Builder.RequestData.GetString("ems-url", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.URL);
                string ems_ef = base.Builder.RequestData.GetString("ems-from-email", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.EMAIL_ADDRESS);
                string ems_fn = base.Builder.RequestData.GetString("ems-from-name", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD, EM.FilterFlags.PRESERVE_SPACES);
                string ems_dom = base.Builder.RequestData.GetString("ems-recip-domains", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALLOW_ONLY);

                // Set overall email options.
                Email.WebsiteURL = ems_url;
                Email.FromEmail = ems_ef;
                Email.FromName = ems_fn;
                // Recipient domains are written only for an enabled service, so saving with the
                // service disabled keeps whatever domain list was stored before.
                if (ems_service != "disabled")
                {
                    Email.AuthorisedRecipientDomains = ems_dom;
                }

                // Configure services...
                if (ems_service == "disabled")
                    Email.Service = Email.EmailServiceType.DISABLED;
                else if (ems_service == "smtp")
                {
                    // Every SMTP field below is written when this branch runs; a missing host is
                    // stored as null rather than keeping the previous server.
                    Email.Service = Email.EmailServiceType.SMTP;

                    // Set SMTP specific options
                    string ems_host = base.Builder.RequestData.GetString("ems-host", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD);
                    // The stored port is kept when the request has no ems-port value.
                    int ems_port = base.Builder.RequestData.GetInt32("ems-port", EmailSMTP.SMTPPort);
                    string ems_ssl = base.Builder.RequestData.GetString("ems-ssl", "auto", httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD, EM.FilterFlags.RESULT_LOWERCASE);
                    string ems_smtp_u = base.Builder.RequestData.GetString("ems-smtp-u", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD);
                    string ems_smtp_p = base.Builder.RequestData.GetString("ems-smtp-p", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD);
                    EmailSMTP.SMTPServer = ems_host;
                    EmailSMTP.SMTPPort = ems_port;
                    // The value defaults to "auto"; a value that matches none of the four cases
                    // leaves the stored encryption method as it was.
                    switch (ems_ssl)
                    {
                        case "auto":
                            EmailSMTP.ConnectionEncryption = EmailSMTP.EncryptionMethod.AUTO;
                            break;

                        case "sslortls":
                            EmailSMTP.ConnectionEncryption = EmailSMTP.EncryptionMethod.ENCRYPT;
                            break;

                        case "tlsonly":
                            EmailSMTP.ConnectionEncryption = EmailSMTP.EncryptionMethod.TLS;
                            break;

                        case "none":
                            EmailSMTP.ConnectionEncryption = EmailSMTP.EncryptionMethod.UNENCRYPTED;
                            break;
                    }

                    // Credentials are set only when both the username and the password are
                    // non-blank; if either is blank, both are cleared.
                    if (!string.IsNullOrWhiteSpace(ems_smtp_u) && !string.IsNullOrWhiteSpace(ems_smtp_p))
                    {
                        // The literal placeholder is never handed on as a password; null is passed
                        // to SetSMTPCredentials in its place.
                        if (ems_smtp_p == "!#!SMTPPasswordPlaceholderDONOTCHANGE!#!")
                        {
                            ems_smtp_p = null;
                        }

                        EmailSMTP.SetSMTPCredentials(ems_smtp_u, ems_smtp_p);
                    }
                    else
                    {
                        EmailSMTP.ClearSMTPCredentials();
                    }
                }
                else if (ems_service == "pickup")
                {
                    // The folder is written even when the field is missing, in which case null is
                    // stored.
                    string ems_pudf = base.Builder.RequestData.GetString("ems-pickup-dir", null, httpserver.Request.PostDataType.FORM_URLENCODED, EM.FilterType.ALPHA_NUMERIC_STD);

                    Email.Service = Email.EmailServiceType.PUDF;
                    EmailPUDF.PickupDirectoryFolder = ems_pudf;
                }

                // Reached for any service value, including one matching none of the three
                // branches; then Email.Service keeps its stored value while the common fields
                // above are still written.
                HistoryLog.ModifyConfig(base.Builder.Session.UserID, base.Builder.GetLanguageString("historyLog_Event_Config_SavedEmailSettings", true));
                base.Message = base.Builder.GetLanguageString("settings_Email_JSON_SettingsSaved");
                base.Result = true;
            }
        }

    }
}
