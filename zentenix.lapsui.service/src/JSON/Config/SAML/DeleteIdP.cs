/*
 * Handles the JSON request that removes a SAML identity provider: access needs base authorization
 * plus the SecurityAdministrator flag, the provider ID is read from the "idpid" field through the
 * GUID filter, and LoadData reports the outcome through Result, Title and Message, writing a
 * config history entry only when the deletion succeeds.
 */
using System.Runtime.Serialization;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config.SAML
{
    [DResourceAttr("delete-saml-idp.json", 2, 1)]
    [DataContract]
    internal class DeleteIdP : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Only security administrators may remove an identity provider.
            if ((UserObject.Settings & db.LAPSDB.ActiveDirectory.User.UserSetting.SecurityAdministrator) != db.LAPSDB.ActiveDirectory.User.UserSetting.SecurityAdministrator)
                return false;

            return true;
        }

        private string IdPID;

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // A blank or whitespace value here makes LoadData stop before any deletion is
            // attempted.
            IdPID = Builder.RequestData.GetString("idpid", filterType: FilterType.Guid);
        }

        protected override void LoadData()
        {
            // Result starts false, so the missing-ID and failed-delete paths both report failure
            // without setting it again.
            Result = false;
            Title = Builder.GetLanguageString("samlConfig_DeleteIdP");

            if (string.IsNullOrWhiteSpace(IdPID))
            {
                Message = Builder.GetLanguageString("samlConfig_MissingData");
                return;
            }

            if (configuration.SAML.DeleteIdentityProvider(IdPID))
            {
                Result = true;

                Message = Builder.GetLanguageString("samlConfig_DeleteIdP_Success");

                HistoryLog.ModifyConfig(Builder.Session.UserID,
                    Builder.GetLanguageString("historyLog_Event_Config_SAMLDeletedIdP", true));

                return;
            }

            Message = Builder.GetLanguageString("samlConfig_DeleteIdP_Failed");
        }
    }
}
