/*
 * Saves the rules that map email-matching regular expressions to identity provider IDs, for users
 * with the Admin bit only. ProcessPostAuthInputs pairs two parallel form arrays by position into a
 * dictionary. LoadData passes that dictionary to SaveIdPMatchingRules, with separate messages for
 * argument errors, index errors and other failures.
 */
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.Config.SAML
{
    [DResourceAttr("save-saml-idp-email-rules.json", 2, 1)]
    [DataContract]
    class SaveIdPEmailRules : DynamicJSONResourceEx
    {
        /// <summary>
        /// Maps each regular expression to an IdP ID. It stays null when either array is missing or
        /// empty, and LoadData passes that null to the save as it is.
        /// </summary>
        private Dictionary<string, string> _rules;
        /// <summary>
        /// Set false when the two arrays differ in length, so LoadData refuses to save.
        /// </summary>
        private bool _validData = true;

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }
            if ((((int)this.UserObject.Settings) & (int)LAPSDB.ActiveDirectory.User.UserSetting.Admin) != (int)LAPSDB.ActiveDirectory.User.UserSetting.Admin)
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // The expressions are read unfiltered; the IdP IDs pass the Guid filter.
            string[] regexs = Builder.RequestData.GetArray("saml-conf-emt-rx");
            string[] idps = Builder.RequestData.GetArray("saml-conf-emt-idp", zentenix.http.Request.PostDataType.URL, zentenix.system.ExtensionMethods.FilterType.Guid, zentenix.system.ExtensionMethods.FilterFlags.None);

            if (regexs == null || regexs.Length == 0 || idps == null || idps.Length == 0)
            {
                //leave _rules undefined, as there's nothing there to save.
                return;
            }

            if (regexs.Length != idps.Length)
            {
                _validData = false;
                return;
            }

            _rules = new Dictionary<string, string>();
            for(int i = 0; i < regexs.Length; i++)
            {
                // For a duplicate expression the first pair wins: ["a","a"] with [id1,id2] keeps a
                // → id1.
                if(!_rules.ContainsKey(regexs[i]))
                {
                    _rules.Add(regexs[i], idps[i]);
                }
            }
        }

        protected override void LoadData()
        {
            this.Result = false;
            base.Title = this.Builder.GetLanguageString("samlConfig_SaveEmailRulesResult");

            // Mismatched arrays end here with the IdP error message, and nothing is saved.
            if (!_validData)
            {
                base.Result = false;
                base.Message = this.Builder.GetLanguageString("samlConfig_SaveIdPEmail_IdPError", false);
                return;
            }

            try
            {
                // An ArgumentException from the save is reported with the regex-error message and
                // an IndexOutOfRangeException with the IdP-error message. Any other exception gets
                // the general message, each followed by the exception text.
                configuration.SAML.SaveIdPMatchingRules(this._rules);
                base.Result = true;
                base.Message = "OK";
            }
            catch (ArgumentException ex)
            {
                log.Log.WriteException("Exception saving Identity Provider email rules.", ex);
                base.Result = false;
                base.Message = this.Builder.GetLanguageString("samlConfig_SaveIdPEmail_RegexError", false) + ex.Message;
            }
            catch (IndexOutOfRangeException ex)
            {
                log.Log.WriteException("Exception saving Identity Provider email rules.", ex);
                base.Result = false;
                base.Message = this.Builder.GetLanguageString("samlConfig_SaveIdPEmail_IdPError", false) + ex.Message;
            }
            catch (Exception ex)
            {
                log.Log.WriteException("Exception saving Identity Provider email rules.", ex);
                base.Result = false;
                base.Message = this.Builder.GetLanguageString("samlConfig_SaveIdPEmail_Exception", false) + ex.Message;
            }
        }
    }
}
