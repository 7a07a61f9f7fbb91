/*
 * Verifies a submitted two-factor code for the session's user and records the outcome.
 * ProcessPostAuthInputs gathers the code and the remember-device choice into private fields.
 * LoadData then checks them, applies a failure limit counted from the history log, and verifies
 * the code against the user's stored key; on success it marks the session with tfa-passed. Failed
 * attempts are written to the history log, which is what the limit counts, and a successful
 * attempt deletes hidden failure entries.
 */
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.TwoFactor;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace zentenix.lapsui.service.JSON.Login
{
    [DResourceAttr("process-tfa.json", 2, 1)]
    [DataContract]
    internal class ProgressTFA : DynamicJSONResourceEx
    {
        public override void ProcessPostAuthInputs()
        {
            if (Builder.RequestData.ContainsKey("code"))
            {
                // A single "code" field takes priority; it is trimmed and stripped of HTML before
                // use.
                _tfaCode = Builder.RequestData.GetString("code", null, Request.PostDataType.Standard, ExtensionMethods.FilterType.TrimAll | ExtensionMethods.FilterType.StripHTML, ExtensionMethods.FilterFlags.HTML);
            }
            else if (Builder.RequestData.ContainsKey("sitfa-1"))
            {
                // Otherwise the code arrives as six separate fields, each read as an integer and
                // concatenated in order. Values 1,2,3,4,5,6 give "123456", and a missing field
                // contributes "0", so this path never yields an empty string.
                _tfaCode =
                    Builder.RequestData.GetInt32("sitfa-1", 0).ToString()
                    + Builder.RequestData.GetInt32("sitfa-2", 0).ToString()
                    + Builder.RequestData.GetInt32("sitfa-3", 0).ToString()
                    + Builder.RequestData.GetInt32("sitfa-4", 0).ToString()
                    + Builder.RequestData.GetInt32("sitfa-5", 0).ToString()
                    + Builder.RequestData.GetInt32("sitfa-6", 0).ToString();
            }

            // Remembering the device is honoured only when device caching is configured for at
            // least one day, and the flag is true only for the value 1.
            if (Builder.RequestData.ContainsKey("remember") && Security.MaxTwoFactorAuthenticationCacheDays > 0)
            {
                _rememberDevice = Builder.RequestData.GetInt16("remember", 0) == 1;
            }
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;

            return true;
        }

        protected override void LoadData()
        {

            if (string.IsNullOrWhiteSpace(_tfaCode))
            {
                Message = Builder.GetLanguageString("login_TFA_NoToken");
                Result = false;
                return;
            }

            if (UserObject.TwoFactorKey == null)
            {
                Message = Builder.GetLanguageString("login_TFA_NotEnabled");
                Result = false;
                return;
            }

            // The limit is skipped when no maximum is configured, or while the session still
            // carries tfa-first-attempt from just enabling the key. Example: a maximum of 5 in 15
            // minutes rejects once 5 failures have been logged since now minus 15 minutes.
            if (Security.MaxTwoFactorAuthenticationFails > 0 && Builder.Session.GetSessionProperty<int>("tfa-first-attempt", 0) == 0)
            {
                if (HistoryLog.CountEntriesForUser(UserObject.UserID, DateTime.UtcNow.AddMinutes(0 - Security.MaxTwoFactorAuthenticationPeriodMins), HistoryAction.FailedTwoFactorAuthentication) >= Security.MaxTwoFactorAuthenticationFails)
                {
                    Log.Write("User exceeded the maximum number of Two Factor Authentication attempts in a specified time (Maximum {0} in {1} minutes).", LogCat.Warning, Security.MaxTwoFactorAuthenticationFails, Security.MaxTwoFactorAuthenticationPeriodMins);
                    HistoryLog.Insert(HistoryAction.FailedTwoFactorAuthentication, UserObject.UserID, Builder.GetLanguageString("historyLog_Event_TFALimitExceeded"));
                    Message = string.Format(Builder.GetLanguageString("login_TFA_TFALimitExceeded"), Security.MaxTwoFactorAuthenticationPeriodMins);
                    Builder.Session.Reset();
                    // Rejected is serialized, letting the response distinguish a lockout, which
                    // also reset the session above, from an ordinary invalid code.
                    Rejected = true;
                    return;
                }
            }

            try
            {
                if (!GoogleAuthenticatorHandler.VerifyToken(UserObject.TwoFactorKey, _tfaCode, UserObject.UserID))
                {
                    // This entry feeds the failure count above on later attempts.
                    HistoryLog.Insert(HistoryAction.FailedTwoFactorAuthentication, UserObject.UserID, Builder.GetLanguageString("historyLog_Event_FailedTFA"));
                    Log.Write("Supplied TFA code does not match the one generated by the server.", LogCat.Debug);
                    Message = Builder.GetLanguageString("login_TFA_InvalidToken");
                    if (Security.MFADebugModeEnabled) GoogleAuthenticatorHandler.DumpSettings();
                    return;
                }

                Log.Write("TFA code has been authenticated by the server.");
                Message = Builder.GetLanguageString("login_TFA_Confirmed");
                Result = true;

                Builder.Session.SetSessionProperty("tfa-passed", "1");
                Builder.Session.ClearSessionProperty("tfa-first-attempt");
                // Clearing tfa-first-attempt ends the state that skipped the limit and that
                // CancelTwoFactor depends on. The device cache entry is keyed by the session's
                // user ID and signature.
                if (_rememberDevice) TwoFactorDeviceCache.Register(Builder.Session.UserID, Builder.Session.UserSignature);

                HistoryLog.DeleteHiddenStatusEntries(UserObject.UserID, HistoryAction.FailedTwoFactorAuthentication);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception processing user TFA login attempt.", ex);
                Message = Builder.GetLanguageString("login_TFA_SystemError");
            }
        }

        #region Private

        private string _tfaCode;
        private bool _rememberDevice;

        #endregion

        #region Properties

        [DataMember]
        public bool Rejected{ get; set; }

        #endregion
    }
}
