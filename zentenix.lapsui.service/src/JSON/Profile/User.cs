/*
 * Two profile endpoints live here. SetLanguage switches the session's language and saves it on the
 * user, and TwoFactorForgetDevice removes this session's entry from the remembered-device cache
 * that ProgressTFA adds to.
 */
using zentenix.http;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.TwoFactor;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.Localization;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace zentenix.lapsui.service.JSON.Profile
{
    [DResourceAttr("set-language.json", 2, 1)]
    [DataContract]
    internal class SetLanguage : DynamicJSONResourceEx
    {
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;

            return true;
        }

        protected override void LoadData()
        {
            // The "l" value is trimmed and HTML-stripped before being matched against the
            // available languages.
            string language = Builder.RequestData.GetString("l", null, Request.PostDataType.Standard, ExtensionMethods.FilterType.TrimAll|ExtensionMethods.FilterType.StripHTML, ExtensionMethods.FilterFlags.SQL);
            // GetAvailableLanguageCode returns the accepted code, or an empty value for unsupported
            // input, which is rejected below.
            language = Language.GetAvailableLanguageCode(language);

            if (string.IsNullOrWhiteSpace(language))
            {
                Message = Builder.GetLanguageString("pages_Profile_InvalidLanguage");
                return;
            }

            // Choosing the current language succeeds with no message and skips the database write.
            if (language == Builder.Session.Language.CurrentLanguage)
            {
                Result = true;
                return;
            }

            // The session language changes first, then the same code is stored on the user and
            // saved with Update so it persists beyond the session.
            Builder.Session.Language.SetLanguage(language);

            UserObject.LanguageCode = language;
            UserObject.Update();

            Result = true;
            Message = Builder.GetLanguageString("pages_Profile_LanguageChanged");
        }
    }

    [DResourceAttr("forget-tfa.json", 2, 1)]
    [DataContract]
    internal class TwoFactorForgetDevice : DynamicJSONResourceEx
    {
        protected override void LoadData()
        {
            // Unregistering uses the same session user ID and signature pair that registration
            // used, so it matches the entry created for this session's device.
            TwoFactorDeviceCache.UnRegister(Builder.Session.UserID, Builder.Session.UserSignature);
            Result = true;
            Message = "OK";
        }
    }
}
