using zentenix.http;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;
using static zentenix.lapsui.service.Utilities.ComputerPostInfo;
using History = zentenix.lapsui.db.LAPSDB.History;
using UserSettings = zentenix.lapsui.db.LAPSDB.UserSettings;

namespace zentenix.lapsui.service.JSON.Authorisation
{
    /// <summary>
    /// Used to raise an authorisation request for a specific computer.
    /// </summary>
    /// <remarks>
    /// Introduced for v2.1, based on JSON_RequestRecordAccess. 
    /// Did not integrate with RequestRecordAccess so that legacy clients can still function.
    /// </remarks>
    [DResourceAttr("request-auth.json", 2, 1)]
    [System.Runtime.Serialization.DataContract]
    class RequestAuthorisation : DynamicJSONResourceEx
    {        
        /// <summary>
        /// For v3.0, converted to type.
        /// </summary>
        private AuthorisationRequest.RequestType RequestType;
        /// <summary>
        /// From v3.0 onward, used to send the information about the computers requested.
        /// </summary>
        List<ComputerPostInfo> computerInfo;
        /// <summary>
        /// Null when blank or shorter than the configured minimum; otherwise at most 1000
        /// characters, as trimmed in ProcessPreAuthInputs.
        /// </summary>
        string Justification;

        /// <summary>
        /// Reads the computer list, justification and request type from the JSON post before
        /// authorisation runs, so Authorized can check them.
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            // Only computers whose password status is AuthorisationRequired for the session user
            // are returned; an empty or null list makes Authorized fail.
            computerInfo = ComputerPostInfoCache.GetByPostIds(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AuthorisationRequired, Builder.Session.UserID);
            Justification = Builder.RequestData.GetString("j", null, PostDataType.JSON, FilterType.Character, FilterFlags.Markup);
            // A missing "t" gives 0 and any text Enum.TryParse accepts is kept, so a number with
            // no named member is also stored as is; only a failed parse falls back to
            // ReadPassword.
            if (!Enum.TryParse(Builder.RequestData.GetInt32("t",0,PostDataType.JSON).ToString(), out RequestType))
            {
                RequestType = AuthorisationRequest.RequestType.ReadPassword;
            }
            // Make sure provided justification would be accepted
            if (string.IsNullOrWhiteSpace(Justification))
            {
                Justification = null;
            }
            else
            {
                // Over-long text is cut to 1000 characters, not rejected, so a 1500-character
                // justification is kept as its first 1000.
                if (Justification.Length > 1000)
                {
                    Justification = Justification.Substring(0, 1000);
                }
                else if (configuration.Security.AuthorisationRequestMinChars > 0 &&
                    Justification.Length < configuration.Security.AuthorisationRequestMinChars)
                {
                    // Too-short text is dropped to null rather than kept, so LoadData reports it
                    // as missing when a minimum is configured.
                    Justification = null;
                }                
            }
        }

        /// <summary>
        /// Add in additional security checks prior to providing a response to input requests.
        /// </summary>
        public override bool Authorized()
        {
            // Verify we have permission to use the API
            if (!base.Authorized())
            {
                return false;
            }
            // Do a verification of the provided ID information
            if(computerInfo == null || computerInfo.Count == 0)
            {
                Log.Write("No computers provided for authorisation request.", LogCat.Networking);
                return false;
            }
            // Any single bad computer rejects the whole request, even if the others are valid.
            foreach (var computer in computerInfo)
            {
                if (string.IsNullOrWhiteSpace(computer.ComputerGUID))
                {
                    Log.Write("Computer GUID not provided for authorisation request.", LogCat.Networking);
                    return false;
                }
                // The reset flag is set on each computer before the self-service check below, so
                // an expire request for a self-service computer is always refused.
                if(RequestType == AuthorisationRequest.RequestType.ExpirePassword)
                {
                    // Add the password reset flag in this scenario.
                    computer.Mode |= RequestFlags.PasswordResetRequest;
                }
                // Self-service may only read a password, never request a reset.
                if((computer.Mode & RequestFlags.SelfServiceRequest) == RequestFlags.SelfServiceRequest &&
                    (computer.Mode & RequestFlags.PasswordResetRequest) == RequestFlags.PasswordResetRequest)
                {
                    Log.Write("Self Service request for password reset is not allowed.", LogCat.Networking);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Once passed the API security checks, validate and dispatch the authorisation request.
        /// </summary>
        protected override void LoadData()
        {
            // Stays false unless at least one computer completes; it is set true per computer, so
            // a later failure that returns leaves the earlier success in place.
            Result = false;
            // Make sure we have provided a justification where required.
            if (configuration.Security.AuthorisationRequestMinChars > 0 && 
                string.IsNullOrWhiteSpace(Justification))
            {
                // Example: with a minimum of 20, a 12-character justification was nulled on input
                // and is reported here with the limit 20.
                Message = string.Format(Builder.GetLanguageString("recordJustification_JSON_JustificationTooShort"), configuration.Security.AuthorisationRequestMinChars);
                return;
            }
            // Keyed by the container GUID as posted, so several computers in one container cause
            // only one directory load.
            Dictionary<string, ADContainer> containerCache = new Dictionary<string, ADContainer>();
            // For each ComputerInfo in the list, find the relevant authorisers and raise the authorisation request. 
            foreach (ComputerPostInfo ci in computerInfo)
            {
                ADContainer container = null;
                List<long> authorisors = new List<long>();
                // Ensure we have a valid container(if just raising request by GUID)
                if(string.IsNullOrWhiteSpace(ci.ContainerIdentifier) && 
                    (ci.Mode & RequestFlags.ComputerGUIDOnly) == RequestFlags.ComputerGUIDOnly &&
                    (ci.Mode & RequestFlags.Entra) == RequestFlags.Entra)
                {
                    // in this use case, we want to manage their Entra Self Service.
                    // Get the raw Entra Self Service container ID
                    long rawcontainer = ADContainer.GetEntraSelfServiceContainerId();
                    // A zero or negative ID means no Entra self-service placeholder container
                    // exists; the whole request stops, including computers not yet handled.
                    if (rawcontainer <= 0)
                    {
                        Message = Builder.GetLanguageString("authorisationRequest_JSON_ContainerNotFound");
                        Log.Write("Failed to get Entra Self-Service placeholder container for authorisation operation.", LogCat.Networking);
                        return;
                    }
                    container = new ADContainer();
                    if (!container.LoadByID(rawcontainer))
                    {
                        Message = Builder.GetLanguageString("authorisationRequest_JSON_ContainerNotFound");
                        Log.Write("Failed to load Entra Self-Service placeholder container for authorisation operation.", LogCat.Networking);
                        return;
                    }
                    // Later steps look up authorisers and self-service settings by this GUID, so
                    // it must be set before them.
                    ci.ContainerIdentifier = container.GUID;
                }
                else
                {
                    // legacy check, should provide container
                    if (string.IsNullOrWhiteSpace(ci.ContainerIdentifier))
                    {
                        // Every non-Entra-GUID-only request must name a container; the first
                        // missing one ends the loop and skips the remaining computers.
                        Message = Builder.GetLanguageString("authorisationRequest_JSON_ContainerNotFound");
                        return;
                    }
                    // check the container cache to see if we've already loaded the authorising container.
                    if (containerCache.ContainsKey(ci.ContainerIdentifier))
                    {
                        container = containerCache[ci.ContainerIdentifier];
                    }
                    else
                    {
                        container = new ADContainer();
                        if (!container.LoadByGUID(ci.ContainerIdentifier))
                        {
                            Message = Builder.GetLanguageString("authorisationRequest_JSON_ContainerNotFound");
                            return;
                        }
                        // Cached by the original identifier; the Entra branch below then replaces
                        // ci.ContainerIdentifier with a path, which does not affect the cache key.
                        containerCache.Add(ci.ContainerIdentifier, container);
                    }
                    if (container.ContainerType == ADContainer.ContainerTypeValue.EntraGroup ||
                        container.ContainerType == ADContainer.ContainerTypeValue.EntraCollection)
                    {
                        // Find the actual entra object and provide the full container path as needed.
                        if (ci.TenantID <= 0)
                        {
                            // A tenant ID the client already supplied is kept; only a zero or
                            // negative one is looked up from the parent container.
                            ci.TenantID = EntraTenant.GetIdByVirtualContainerId(container.ParentID);
                        }
                        // Example: parent "TenantA", container "Laptops", host "PC01" gives
                        // "TenantA/Laptops/PC01" as the identifier for the permission lookup.
                        ci.ContainerIdentifier = ADContainer.GetContainerNameFromID(container.ParentID) + "/" +
                            ADContainer.GetContainerNameFromID(container.ContainerID) + "/" + ci.Hostname;
                    }
                }
                // If Self Service, do we have an explicit authoriser for this computer.
                //  If Password Reset, don't reset their password, just make sure authoriser raises request.
                if((ci.Mode & RequestFlags.Entra) != RequestFlags.Entra ||
                    (ci.Mode & RequestFlags.SelfServiceRequest) != RequestFlags.SelfServiceRequest)
                {
                    // Get the global authorisors for this container.
                    authorisors = UserContainer.GetUserPermissionsByContainer(ci.ContainerIdentifier, false, true,
                        (((ci.Mode & RequestFlags.SelfServiceRequest) == RequestFlags.SelfServiceRequest) ?
                            ContainerPermission.RequestAutoApprove : ContainerPermission.RequestAuthorise), true).Select(a => a.UserID).ToList();
                }
                // Self-service adds the per-computer authoriser and then the user's chosen
                // authoriser; either may add group members instead of the single user.
                if ((ci.Mode & RequestFlags.SelfServiceRequest) == RequestFlags.SelfServiceRequest)
                {
                    // Only useful for Self Service requests
                    if ((ci.Mode & RequestFlags.ComputerGUIDOnly) != RequestFlags.ComputerGUIDOnly)
                    {
                        // Skipped for GUID-only requests, which have no per-computer self-service
                        // record to match.
                        UserSettings.SelfService selfService = UserSettings.SelfService.GetSelfServiceComputerForUserWithContainerGUID(Builder.Session.UserID, ci.ComputerGUID, ci.ContainerIdentifier);
                        if (selfService != null && selfService.AuthoriserID > 0)
                        {
                            Log.Write("Authorisor for Self Service request: {0}.", LogCat.General, selfService.AuthoriserID);
                            // LAPSUI_1321: If the authoriser is checked for their group membership = itself, OR, if the authoriser is a group, add all its members.
                            User authoriserUser = new User();
                            if (authoriserUser.LoadByID(selfService.AuthoriserID))
                            {
                                // With NotifyGroupMembership set, the authoriser is treated as a
                                // group and all its members are notified instead of the
                                // authoriser.
                                if ((authoriserUser.Settings & User.UserSetting.IsGroup) == User.UserSetting.IsGroup)
                                {
                                    var authoriserGroupMembers = User.AllGroupMembers(authoriserUser.UserID);
                                    authorisors.AddRange(authoriserGroupMembers.Select(a => a.UserID).Distinct());
                                }
                                else
                                {
                                    authorisors.Add(authoriserUser.UserID);
                                }
                            }
                        }
                    }
                    // Get the user selected authoriser
                    long selfServiceAuth = UserSettings.SelfService.GetAuthorisorForSelfServiceUser(Builder.Session.UserID);
                    // Zero or less means the user has chosen no authoriser, and the list built so
                    // far is kept.
                    Log.Write("Managed-by Self Service Authorisor: {0}.", LogCat.General, selfServiceAuth);
                    if (selfServiceAuth > 0)
                    {
                        // Override the authorisor list, or add to it.
                        if (!configuration.Security.SelfServiceAuthorisorIsAdditive)
                        {
                            // When not additive, this user-chosen authoriser replaces everything
                            // found above, including the container and per-computer authorisers.
                            authorisors.Clear();
                        }
                        // LAPSUI_1321: If the authoriser is checked for their group membership = itself, OR, if the authoriser is a group, add all its members.
                        User authoriserUser = new User();
                        if (authoriserUser.LoadByID(selfServiceAuth))
                        {
                            if ((authoriserUser.Settings & User.UserSetting.IsGroup) == User.UserSetting.IsGroup)
                            {
                                var authoriserGroupMembers = User.AllGroupMembers(authoriserUser.UserID);
                                authorisors.AddRange(authoriserGroupMembers.Select(a => a.UserID).Distinct());
                            }
                            else
                            {
                                authorisors.Add(authoriserUser.UserID);
                            }

                        }
                    }
                }
                // Checked after both sources, so one missing authoriser fails the request and
                // skips the remaining computers.
                if (authorisors == null || authorisors.Count == 0)
                {
                    Message = Builder.GetLanguageString("authorisationRequest_JSON_NoAuthorisors");
                    return;
                }                                
                // ensure nobody else has a request already raised
                if (AuthorisationRequest.UserHasOutstandingRequest(Builder.Session.UserID, ci.ComputerGUID, RequestType))
                {
                    // Checks only the session user's own open requests for this computer and type;
                    // a match stops the whole loop.
                    Message = Builder.GetLanguageString("authorisationRequest_JSON_ExistingRequest");
                    return;
                }
                // For v3.0, update this behaviour to move to a method with only a single EXPIRE option
                AuthorisationRequest.RequestType reqType = AuthorisationRequest.RequestType.ReadPassword;                
                // The stored type comes from each computer's flags; the posted RequestType only
                // chooses the history action and the message.
                if ((ci.Mode & RequestFlags.SelfServiceRequest) == RequestFlags.SelfServiceRequest)
                {
                    if ((ci.Mode & RequestFlags.Entra) == RequestFlags.Entra)
                    {
                        reqType = AuthorisationRequest.RequestType.SelfServiceReadPasswordEntra;
                    }
                    else
                    {
                        reqType = AuthorisationRequest.RequestType.SelfServiceReadPassword;
                    }
                }
                else if ((ci.Mode & RequestFlags.PasswordResetRequest) == RequestFlags.PasswordResetRequest)
                {
                    // Expire Password - for v3.0, use this in limited use cases
                    reqType = AuthorisationRequest.RequestType.ExpirePassword;
                }

                // Raise an access request for this computer
                string distinguishedName = "CN=" + ci.Hostname + "," + container.DistinguishedName;
                // A null result is counted as a failure for this computer only; the loop goes on
                // with the next one.
                AuthorisationRequest req = AuthorisationRequest.Raise(reqType, Builder.Session.UserID, ci.Hostname,
                    distinguishedName, ci.ComputerGUID, container.ContainerID, Justification,
                    (ci.Mode & RequestFlags.ManagedBy) == RequestFlags.ManagedBy);
                if (req == null)
                {
                    Message = Builder.GetLanguageString("authorisationRequest_JSON_Failed");
                    // Message shows the failure, but a later success overwrites it and Result may
                    // still end true.
                    continue;
                }
                // Raise an audit trail event.
                if (RequestType == AuthorisationRequest.RequestType.ReadPassword || RequestType == AuthorisationRequest.RequestType.SelfServiceReadPassword)
                {
                    // The history line is chosen by the posted type; any type other than the two
                    // read types is logged as a reset request.
                    new LAPSDB.History.Actions.HLAuthorisationAction(LAPSDB.History.HistoryAction.ReadRequest, Builder.Session.UserID,
                    container.DistinguishedNameToPath(), ci.Hostname, req.Justification, RequestType == AuthorisationRequest.RequestType.SelfServiceReadPassword).Insert();
                }
                else
                {
                    new LAPSDB.History.Actions.HLAuthorisationAction(LAPSDB.History.HistoryAction.ResetRequest, Builder.Session.UserID,
                        container.DistinguishedNameToPath(), ci.Hostname, req.Justification).Insert();
                }
                // Dedupe the auth list, in case we have location, parent, group and setting or exceptions duplicated for a single authoriser
                authorisors = authorisors.Distinct().ToList();
                // Insert all of the authoriser requests
                foreach (long responder in authorisors)
                {
                    // One pending response row per authoriser; any of them can act on the request.
                    new AuthorisationResponse()
                    {
                        RequestID = req.RequestID,
                        ResponderID = responder
                    }.Insert();
                }
                // Send response!
                if (RequestType == AuthorisationRequest.RequestType.ReadPassword || RequestType == AuthorisationRequest.RequestType.SelfServiceReadPassword)
                {
                    Message = Builder.GetLanguageString("authorisationRequest_JSON_Success_Read");
                }
                else
                {
                    Message = Builder.GetLanguageString("authorisationRequest_JSON_Success_Expire");
                }
                // When several computers are posted, Message and Result describe the last one
                // processed.
                Result = true;
            }
        }
    }
}
