/*
 * Serves the profile endpoints that turn a user's two-factor key on or off, or cancel a fresh one,
 * coordinating through two session flags. Both enable paths decode a base64 key from tfa-new-key
 * and store it on the user object with the configured algorithm, digit length and period. They
 * also clear tfa-passed, so the next code must be verified again. EnableTwoFactorAuth additionally
 * sets tfa-first-attempt to 1, and CancelTwoFactor works only while that flag is still 1, before
 * ProgressTFA clears it on a successful code. DisableTwoFactorAuth removes the key only after a
 * valid current code.
 */
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.TwoFactor;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace zentenix.lapsui.service.JSON.Profile
{
    [DResourceAttr("tfa-cancel.json", 2, 1)]
    [DataContract]
    internal class CancelTwoFactor : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            if (!base.Authorized()) return false;

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();
        }

        protected override void LoadData()
        {
            // Cancelling is refused unless the key was enabled in this session and not yet
            // confirmed; any other state, including a missing flag read as 0, gets the Invalid
            // message.
            if (Builder.Session.GetSessionProperty<int>("tfa-first-attempt", 0) != 1)
            {
                Result = false;
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Cancel_Invalid");
                return;
            }

            if (!UserObject.ClearTwoFactorKey())
            {
                Result = false;
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Cancel_Failed");
                return;
            }

            // With the key gone, both flags are cleared so the session no longer looks mid-setup
            // or verified.
            Builder.Session.ClearSessionProperty("tfa-first-attempt");
            Builder.Session.ClearSessionProperty("tfa-passed");

            Result = true;
            Message = "OK";
        }
    }

    [DResourceAttr("tfa-enable-pl.json", 2, 1)]
    [DataContract]
    internal class EnableTwoFactorAuthPreLogin : DynamicJSONResourceEx
    {
        public EnableTwoFactorAuthPreLogin() { }
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            _newKey = Builder.RequestData.GetString("tfa-new-key", null, Request.PostDataType.Standard, ExtensionMethods.FilterType.EncodeHTML, ExtensionMethods.FilterFlags.All);
            RequiresLoggedInUser = false;
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;

            // Unlike the logged-in variant, the user object may be absent here, and LoadData
            // dereferences it, so a missing user is refused.
            if (UserObject == null) return false;

            return true;
        }

        protected override void LoadData()
        {
            // This method uses a prefix request to enable 2FA for a user before ever being logged in
            if (UserObject.TwoFactorKey != null)
            {
                // An existing key is treated as success, so repeating the request does not replace
                // the key.
                Result = true;
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_AlreadyEnabled");
                return;
            }

            if (string.IsNullOrWhiteSpace(_newKey))
            {
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_InvalidKey");
                return;
            }

            try
            {
                // Convert.FromBase64String throws FormatException on malformed input, which the
                // catch turns into the InvalidKey message. SetTwoFactorKey takes no key argument,
                // so the decoded key is assigned to the user object first.
                UserObject.TwoFactorKey = Convert.FromBase64String(_newKey);
                if (!UserObject.SetTwoFactorKey((int)Security.TwoFactorAlgorithm, Security.TwoFactorCodeDigitLength, Security.TwoFactorPeriodLength))
                {
                    Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_SaveFailed");
                    return;
                }

                // Unlike EnableTwoFactorAuth, this path does not set tfa-first-attempt, so the
                // failure limit in ProgressTFA applies from the first code and CancelTwoFactor
                // will refuse.
                Builder.Session.ClearSessionProperty("tfa-passed");
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Enabled");
                Result = true;
            }
            catch (Exception ex)
            {
                Log.Write("User attempted to enable (enforced) 2FA but key could not be validated.", LogCat.Warning);
                Log.WriteException("Exception validating 2FA key.", ex);
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_InvalidKey");
            }
        }

        private string _newKey;
    }

    [DResourceAttr("tfa-disable.json", 2, 1)]
    [DataContract]
    internal class DisableTwoFactorAuth : DynamicJSONResourceEx
    {
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // The code comes either as one field or as six sitfa fields joined in order; integer
            // parsing means fields 4,0,7,1,2,9 give "407129".
            if (Builder.RequestData.ContainsKey("tfa-disable-code"))
            {
                _authToken = Builder.RequestData.GetInt32("code", 0, Request.PostDataType.Standard, true).ToString();
            }
            else if (Builder.RequestData.ContainsKey("sitfa-1"))
            {
                _authToken =
                    Builder.RequestData.GetInt32("sitfa-1", 0, Request.PostDataType.Standard, false).ToString()
                    + Builder.RequestData.GetInt32("sitfa-2", 0, Request.PostDataType.Standard, false).ToString()
                    + Builder.RequestData.GetInt32("sitfa-3", 0, Request.PostDataType.Standard, false).ToString()
                    + Builder.RequestData.GetInt32("sitfa-4", 0, Request.PostDataType.Standard, false).ToString()
                    + Builder.RequestData.GetInt32("sitfa-5", 0, Request.PostDataType.Standard, false).ToString()
                    + Builder.RequestData.GetInt32("sitfa-6", 0, Request.PostDataType.Standard, false).ToString();
            }
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;

            return true;
        }

        protected override void LoadData()
        {
            // With no key there is nothing to disable, so the request reports success with the
            // Disabled message.
            if (UserObject.TwoFactorKey == null)
            {
                Result = true;
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Disabled");
                return;
            }

            // An empty token here means neither input form was present, since both forms always
            // yield digits.
            if (string.IsNullOrWhiteSpace(_authToken))
            {
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_InvalidKey");
                return;
            }

            try
            {
                if (!GoogleAuthenticatorHandler.VerifyToken(UserObject.TwoFactorKey, _authToken, UserObject.UserID))
                {
                    Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_InvalidToken");
                    return;
                }

                // The in-memory key is cleared before ClearTwoFactorKey persists the change; a
                // wrong code returns earlier and leaves the key untouched.
                UserObject.TwoFactorKey = null;
                if (!UserObject.ClearTwoFactorKey())
                {
                    Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_SaveFailed");
                    return;
                }

                // tfa-passed is cleared after any change to the key, in both the enable and
                // disable paths.
                Builder.Session.ClearSessionProperty("tfa-passed");
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Disabled");
                Result = true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception attempting to disable 2FA.", ex);
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Error");
            }
        }

        private string _authToken;
    }

    [DResourceAttr("tfa-enable.json", 2, 1)]
    [DataContract]
    internal class EnableTwoFactorAuth : DynamicJSONResourceEx
    {
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            _newKey = Builder.RequestData.GetString("tfa-new-key", null, Request.PostDataType.Standard, ExtensionMethods.FilterType.EncodeHTML, ExtensionMethods.FilterFlags.All);
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;

            return true;
        }

        protected override void LoadData()
        {
            if (UserObject.TwoFactorKey != null)
            {
                Result = true;
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_AlreadyEnabled");
                return;
            }

            if (string.IsNullOrWhiteSpace(_newKey))
            {
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_InvalidKey");
                return;
            }

            try
            {
                // This follows the same decode-then-save sequence as the pre-login variant. A
                // malformed key lands in the catch, which logs a warning without the exception
                // details.
                UserObject.TwoFactorKey = Convert.FromBase64String(_newKey);
                if (!UserObject.SetTwoFactorKey((int)Security.TwoFactorAlgorithm, Security.TwoFactorCodeDigitLength, Security.TwoFactorPeriodLength))
                {
                    Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_SaveFailed");
                    return;
                }

                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_Enabled");
                Result = true;

                Builder.Session.ClearSessionProperty("tfa-passed");
                // Setting tfa-first-attempt to 1 lets CancelTwoFactor undo this key and makes
                // ProgressTFA skip its failure limit until the first code succeeds.
                Builder.Session.SetSessionProperty("tfa-first-attempt", 1);
            }
            catch (Exception)
            {
                Log.Write("User attempted to enable 2FA but key could not be validated.", LogCat.Warning);
                Message = Builder.GetLanguageString("settings_Profile_JSON_TwoFactor_InvalidKey");
            }
        }

        private string _newKey;
    }
}
