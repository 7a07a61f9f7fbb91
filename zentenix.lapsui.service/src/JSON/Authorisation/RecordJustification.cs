/*
 * Records that the user has given a justification for access to one or more computers.
 * ProcessPreAuthInputs fills two fields: the posted computer entries, taken from
 * ComputerPostInfoCache and limited to those marked JustificationRequired for this session's user,
 * and the justification text. Authorized rejects the call when those entries are missing or
 * malformed. LoadData relies on both fields. For each computer it writes a history entry,
 * registers the computer in a JustificationCache held in the session, and marks the entry
 * AccessGranted.
 */
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.History.Actions;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.SessionProperties;
using zentenix.lapsui.service.Utilities;
using zentenix.resourcemanager;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.Authorisation
{
    /// <summary>
    /// Checks the input and logs to history that a user will provide a justification for password access.
    /// </summary>
    [DResourceAttr("record-justification.json", 2, 1)]
    [DataContract]
    class RecordJustification : DynamicJSONResourceEx
    {
        /// <summary>
        /// Null means no text was posted or it was shorter than the configured minimum; LoadData
        /// decides whether null is acceptable.
        /// </summary>
        private string Justification = null;

        /// <summary>
        /// Set in ProcessPreAuthInputs and read by both Authorized and LoadData.
        /// </summary>
        private List<ComputerPostInfo> computerInfo = null;

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            computerInfo = ComputerPostInfoCache.GetByPostIds(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.JustificationRequired, Builder.Session.UserID);
            
            Justification = Builder.RequestData.GetString("j", null, Request.PostDataType.POST, FilterType.NewlinesAsHTML);
            if (Justification == null)
            {
                // Missing text leaves Justification null; the check happens later in LoadData.
                return;
            }

            if (Justification.Length > 1000)
            {
                // Text over 1000 characters is truncated, and the exclusive branch skips the
                // minimum check.
                Justification = Justification.Substring(0, 1000);
            }
            else if (Security.AuthorisationRequestMinChars > 0 && Justification.Length < Security.AuthorisationRequestMinChars)
            {
                // Text that is too short is turned into null rather than rejected here, so
                // LoadData reports it with the too-short message.
                Justification = null;
            }
        }

        /// <summary>
        /// Checks that valid computer information was supplied.
        /// </summary>
        /// <returns></returns>
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;            

            if(computerInfo == null || computerInfo.Count == 0)
            {
                Log.Write("No computers provided for authorisation request.", LogCat.WARN);
                return false;
            }

            foreach(var ci in computerInfo)
            {
                // Every entry needs a GUID. The container identifier may be blank only when the
                // ComputerGUIDOnly flag is set.
                if(string.IsNullOrWhiteSpace(ci.ComputerGUID))
                    return false;

                if (string.IsNullOrWhiteSpace(ci.ContainerIdentifier) && ((ci.Mode & ComputerPostInfo.RequestFlags.ComputerGUIDOnly) != ComputerPostInfo.RequestFlags.ComputerGUIDOnly))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Main logic.
        /// </summary>
        protected override void LoadData()
        {
            // Result stays false unless the whole loop completes.
            Result = false;

            // With no minimum configured, a null justification passes and is recorded as null.
            if (Security.AuthorisationRequestMinChars > 0 && string.IsNullOrWhiteSpace(Justification))
            {
                Message = string.Format(Builder.GetLanguageString("recordJustification_JSON_JustificationTooShort"), Security.AuthorisationRequestMinChars);
                return;
            }

            if(computerInfo == null || computerInfo.Count == 0)
            {
                Message = Builder.GetLanguageString("readPassword_NoComputerInformation");
                return;
            }

            foreach(var ci in computerInfo)
            {
                if((ci.Mode & ComputerPostInfo.RequestFlags.ComputerGUIDOnly) == ComputerPostInfo.RequestFlags.ComputerGUIDOnly)
                {
                    // GUID-only entries get this fixed label, which then serves as the container
                    // value in both the history entry and the cache key.
                    ci.ContainerIdentifier = "Microsoft Entra Self-Service";
                }
                
                new HLJustificationAction(Builder.Session.UserID, ci.ContainerIdentifier, ci.Hostname, Justification, (ci.Mode & ComputerPostInfo.RequestFlags.SelfServiceRequest) == ComputerPostInfo.RequestFlags.SelfServiceRequest, (ci.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest).Insert();

                // Add the computer to the cache so the access approval page 
                JustificationCache cache = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache", null);
                // The cache is created on first use and stored in the session, so later calls in
                // the same session add to the same cache.
                if (cache == null)
                {
                    cache = new JustificationCache();
                    Builder.Session.SetSessionProperty("justification-cache", cache);
                }
                cache.Register(ci.ContainerIdentifier, ci.ComputerGUID, (ci.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest);

                // Set only after the history entry and cache registration for this computer.
                ci.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
            }

            Result = true;
            Message = "OK";
        }
    }
}
