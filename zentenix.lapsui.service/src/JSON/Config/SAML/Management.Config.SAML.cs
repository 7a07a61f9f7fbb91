/*
 * Serves two security-administrator JSON endpoints: one saves SAML settings into the shared
 * configuration.SAML object, and one checks a PEM public key. The save endpoint reads the form in
 * ProcessPostAuthInputs and then, in LoadData, writes each setting that differs from the current
 * value before logging a history entry. The verify endpoint reads the key from a JSON body and
 * returns its verified text, thumbprint and formatted expiry date only when verification succeeds
 * and yields an expiry.
 */
using System;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security;
using System.Runtime.Serialization;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.JSON.Config.SAML
{
    /// <summary>
    /// Applies the posted SAML form to configuration.SAML. No input is rejected, so the endpoint
    /// always reports success.
    /// </summary>
    [DResourceAttr(@"save-saml-settings.json", 2, 1)]
    [DataContract]
    internal class SaveSAMLSettings : DynamicJSONResourceEx
    {

        private string _entityId;
        private string _serverUrl;
        /// <summary>
        /// Defaults to Disabled when the mode field is missing.
        /// </summary>
        private configuration.SAML.SAMLOperatingMode _operatingMode;
        private bool _forceAuthN;
        private string _idpSelectionMethod;
        private bool _enableSLO;
        private bool _debugModeEnabled;

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (!UserObject.Settings.HasFlag(UserSettings.SecurityAdministrator))
            {
                return false;
            }

            return true;
        }
        
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            _entityId = base.Builder.RequestData.GetString("saml-conf-entid", null, Request.PostDataType.Multipart, FilterType.RemoveControl, FilterFlags.None);
            _serverUrl = base.Builder.RequestData.GetString("saml-conf-surl", null, Request.PostDataType.Multipart, FilterType.RemoveControl, FilterFlags.None);
            _operatingMode = base.Builder.RequestData.GetEnumFromInt("saml-conf-opmode", configuration.SAML.SAMLOperatingMode.Disabled, Request.PostDataType.Multipart);
            // Each boolean defaults to false when its field is missing, and LoadData writes it
            // back whenever it differs. An omitted field therefore turns that setting off.
            _forceAuthN = base.Builder.RequestData.GetBoolean("saml-conf-forceauthn", false, Request.PostDataType.Multipart);
            _idpSelectionMethod = base.Builder.RequestData.GetString("saml-conf-idp-selection-mode", null, Request.PostDataType.Multipart, FilterType.RemoveControl, FilterFlags.Hyphen);
            _enableSLO = base.Builder.RequestData.GetBoolean("saml-conf-enable-slo", false, Request.PostDataType.Multipart);
            _debugModeEnabled = base.Builder.RequestData.GetBoolean("saml-conf-debug-mode", false, Request.PostDataType.Multipart);
        }

        protected override void LoadData()
        {
            base.Result = false;

            // A blank entity id or server URL leaves the current value in place, so these two
            // settings cannot be cleared through this form.
            if (!_entityId.IsNullOrWhiteSpace() && _entityId != configuration.SAML.Issuer)
            {
                configuration.SAML.Issuer = _entityId;
            }

            if (!_serverUrl.IsNullOrWhiteSpace() && _serverUrl != configuration.SAML.ReturnUri)
            {
                configuration.SAML.ReturnUri = _serverUrl;
            }

            // The mode, ForceAuthn, single logout and debug settings are each assigned only when
            // the posted value differs from the stored one.
            if (configuration.SAML.OperatingMode != _operatingMode)
            {
                configuration.SAML.OperatingMode = _operatingMode;
            }

            if (configuration.SAML.ForceAuthn != _forceAuthN)
            {
                configuration.SAML.ForceAuthn = _forceAuthN;
            }

            // The text is mapped case-insensitively and written every time. Blank or "priority"
            // gives DefaultPriority, "select" or "SELECT" gives PromptUser, and any other text,
            // such as "app", gives AppSelects.
            if (string.IsNullOrWhiteSpace(_idpSelectionMethod) || string.Equals(_idpSelectionMethod, "priority", StringComparison.OrdinalIgnoreCase))
            {
                configuration.SAML.IdPSelectionMethod = configuration.SAMLEntities.IdPSelectionMethodValue.DefaultPriority;
            }
            else if (string.Equals(_idpSelectionMethod, "select", StringComparison.OrdinalIgnoreCase))
            {
                configuration.SAML.IdPSelectionMethod = configuration.SAMLEntities.IdPSelectionMethodValue.PromptUser;
            }
            else
            {
                configuration.SAML.IdPSelectionMethod = configuration.SAMLEntities.IdPSelectionMethodValue.AppSelects;
            }

            if (configuration.SAML.SingleLogoutEnabled != _enableSLO)
            {
                configuration.SAML.SingleLogoutEnabled = _enableSLO;
            }

            if (_debugModeEnabled != configuration.SAML.DebugModeEnabled)
            {
                configuration.SAML.DebugModeEnabled = _debugModeEnabled;
            }

            // History is logged on every save, even when nothing changed, and Result is then set
            // true because no failure path exists.
            db.LAPSDB.History.HistoryLog.ModifyConfig(base.Builder.Session.UserID,
                base.Builder.GetLanguageString("historyLog_Event_Config_SavedSAMLChanges", true));

            base.Result = true;
        }
    }

    /// <summary>
    /// Checks a posted PEM public key and returns its normalized text, thumbprint and expiry date.
    /// </summary>
    [DResourceAttr("verify-public-key.json", 2, 1)]
    [DataContract]
    internal class VerifyPublicKeyString : DynamicJSONResourceEx
    {
        /// <summary>
        /// Read from the JSON body field "pem", not from multipart form data.
        /// </summary>
        private string PublicKeyString;

        [DataMember]
        public string Thumbprint { get; private set; }

        [DataMember]
        public string VerifiedPublicKey { get; private set; }

        [DataMember]
        public string ExpiryDate { get; private set; }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (!UserObject.Settings.HasFlag(UserSettings.SecurityAdministrator))
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            PublicKeyString = base.Builder.RequestData.GetString("pem", null, Request.PostDataType.Json, FilterType.RemoveControl, FilterFlags.None);
        }

        protected override void LoadData()
        {
            base.Result = false;
            // The title is set before any check, so failure responses carry it too.
            base.Title = base.Builder.GetLanguageString("verifyPublicKeyResult_Title", false);

            if (string.IsNullOrWhiteSpace(PublicKeyString))
            {
                base.Message = base.Builder.GetLanguageString("verifyPublicKeyResult_NoCert");
                return;
            }
            
            // One call both validates the PEM and extracts its details through out parameters. A
            // false result gives the generic failure message.
            if (!PublicKeyInfrastructure.VerifyPemAndExtractDetails(PublicKeyString, out string verifiedPubKey, out string thumb, out DateTime? expired))
            {
                base.Message = base.Builder.GetLanguageString("verifyPublicKeyResult_Failed");
                return;
            }

            // A key that passes verification but has no expiry date is treated as a failure.
            if(!expired.HasValue)
            {
                base.Message = base.Builder.GetLanguageString("verifyPublicKeyResult_Failed");
                return;
            }

            // The output properties are set only here. On any failure they stay null in the
            // serialized response.
            base.Result = true;
            base.Message = "OK";
            VerifiedPublicKey = verifiedPubKey;
            Thumbprint = thumb;
            ExpiryDate = ConfigHelpers.ToFormattedDate(expired.Value);
        }
    }
}
