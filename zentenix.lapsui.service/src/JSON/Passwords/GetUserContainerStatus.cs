/*
 * Works out, for each computer in a request, whether the session user may read or reset its
 * password now or must first give a justification or get authorisation, and returns one numeric
 * status per computer as JSON. ProcessPreAuthInputs builds the computerInfo list from
 * single-computer fields, from parallel arrays, or from previously posted IDs. Authorized rejects
 * the request when that list is empty. LoadData then checks the rate limit once and runs GetStatus
 * on each entry. GetStatus branches to the Entra self-service, read or reset checks, which write
 * UPStatus and Mode flags back onto each ComputerPostInfo. Container permissions are memoised per
 * container for the life of the instance.
 */
using zentenix.activedirectory.Computers;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.entra;
using zentenix.lapsui.service;
using zentenix.lapsui.service.SessionProperties;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.Passwords
{
    [DResourceAttr("getucstat.json", 2, 1)]
    [DataContract]
    class GetUserContainerStatus : JSON.DynamicJSONResourceEx
    {
        #region Json Fields

        /// <summary>
        /// Set to true only when LoadData stops at the rate limit. In that case ComputerStatuses
        /// stays as the empty list from its initialiser, and Result is still true, so clients must
        /// read this flag to tell a throttled reply from an empty one.
        /// </summary>
        [DataMember]
        public bool UserRateLimitExceeded { get; set; } = false;

        /// <summary>
        /// Holds one entry per ComputerPostInfo, in the order of computerInfo. LoadData replaces
        /// the list before it fills it, so entries from an earlier LoadData call on the same
        /// instance are not kept.
        /// </summary>
        [DataMember]
        public List<ComputerResponse> ComputerStatuses { get; set; } = new List<ComputerResponse>();

        /// <summary>
        /// Serialised shape of one computer's result. It holds only the identifiers and the final
        /// status, not the permissions or Mode flags worked out along the way.
        /// </summary>
        [DataContract]
        public class ComputerResponse
        {
            [DataMember]
            public string ComputerGUID { get; set; }
            [DataMember]
            public int UPStatus { get; set; }
            [DataMember]
            public string RequestId { get; set; }
        }

        #endregion
        #region Private Variables

        /// <summary>
        /// Stays null until ProcessPreAuthInputs fills it. Authorized treats null and empty the
        /// same way, and LoadData enumerates it without a null check, so it relies on that earlier
        /// rejection.
        /// </summary>
        private List<ComputerPostInfo> computerInfo;
        /// <summary>
        /// Keyed by container GUID string. The key is always a GUID because GetStatus converts DN
        /// identifiers before the lookup. Each container's permissions are fetched once per
        /// instance, for example ten computers spread over two containers cause only two permission
        /// queries.
        /// </summary>
        Dictionary<string, ContainerPermission> _containerPermissionCache = new Dictionary<string, ContainerPermission>();
        #endregion
        #region Constuctor

        #endregion
        #region ProcessInputs

        /// <summary>
        /// Creates the list on first use so the batch path can append many entries through repeated
        /// calls. Each entry comes from ComputerPostInfoCache.New for the session user, which ties
        /// the entry to that user and supplies the UniqueId later returned as RequestId.
        /// </summary>
        private void processComputerInput(ComputerPostInfo.RequestFlags mode, string computerHostname, string computerGuid, string containerGuid)
        {
            if (computerInfo == null)
                computerInfo = new List<ComputerPostInfo>();
            var ComputerInfoObject = ComputerPostInfoCache.New(Builder.Session.UserID);
            ComputerInfoObject.Hostname = computerHostname;
            ComputerInfoObject.ComputerGUID = computerGuid;
            ComputerInfoObject.ContainerIdentifier = containerGuid;
            ComputerInfoObject.Mode = mode;
            computerInfo.Add(ComputerInfoObject);
        }

        public override void ProcessPreAuthInputs()
        {
            // The base inputs are processed first so that Builder.Session is ready before this
            // method reads UserID.
            base.ProcessPreAuthInputs();
            // Three input shapes are accepted, in this order of precedence: all four
            // single-computer keys, then all four plural array keys, then a fallback to computer
            // entries already posted by ID. A request with some but not all keys of a shape falls
            // through to the next shape.
            if (Builder.RequestData.ContainsKey("container") && Builder.RequestData.ContainsKey("hostname") && Builder.RequestData.ContainsKey("computer") && Builder.RequestData.ContainsKey("mode"))
            {
                // When mode is missing or unreadable it defaults to ContainerGUID_ComputerGUID, so
                // the container value is then filtered as a GUID.
                ComputerPostInfo.RequestFlags mode = (ComputerPostInfo.RequestFlags)Builder.RequestData.GetEnumFromInt<ComputerPostInfo.RequestFlags>("mode", ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID);
                var computerHostname = Builder.RequestData.GetString("hostname", "", Request.PostDataType.Post, ExtensionMethods.FilterType.Hostname);
                var computerGuid = Builder.RequestData.GetString("computer", "", Request.PostDataType.Post, ExtensionMethods.FilterType.BaseGUID);
                var containerIdentifier = "";
                // The GUID flag is tested before the DN flag. A mode with both bits set is
                // therefore treated as a GUID, and the DN conversion is skipped.
                if ((mode & ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID) == ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID)
                {
                    containerIdentifier = Builder.RequestData.GetString("container", "", Request.PostDataType.Post, ExtensionMethods.FilterType.BaseGUID);
                }
                else if ((mode & ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID) == ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID)
                {
                    containerIdentifier = Builder.RequestData.GetString("container", "", Request.PostDataType.Post, ExtensionMethods.FilterType.DistinguishedName);
                    // Replaces the DN with the container's GUID, so permissions are later looked
                    // up and cached by GUID, the same key used on every other path.
                    containerIdentifier = ADContainer.GetContainerGUIDFromDistinguishedName(containerIdentifier);
                    // downgrade the mode to ContainerGUID_ComputerGUID as we've converted the container DN to a container GUID.
                    mode &= ~ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID;
                    // With the DN bit cleared, GetStatus does not try to convert this value a
                    // second time, because it only converts when ContainerDN_ComputerGUID is still
                    // set.
                    mode |= ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;
                }
                processComputerInput(mode, computerHostname, computerGuid, containerIdentifier);
            }
            else if (Builder.RequestData.ContainsKey("containers") && Builder.RequestData.ContainsKey("hostnames") && Builder.RequestData.ContainsKey("computers") && Builder.RequestData.ContainsKey("modes"))
            {
                // Each array index describes one computer, so modes[i], computers[i],
                // containers[i] and hostnames[i] must all refer to the same machine.
                var modes = Builder.RequestData.GetIntArray("modes", Request.PostDataType.Post);
                var computerGuids = Builder.RequestData.GetArray("computers", Request.PostDataType.Post, ExtensionMethods.FilterType.BaseGUID);
                var containerIdentifiers = Builder.RequestData.GetArray("containers", Request.PostDataType.Post, ExtensionMethods.FilterType.DistinguishedName);
                var computerHostnames = Builder.RequestData.GetArray("hostnames", Request.PostDataType.Post, ExtensionMethods.FilterType.Hostname);
                // When the lengths differ, nothing is added and computerInfo stays null.
                // Authorized then fails with the "no computers selected" message. For example,
                // three modes with two hostnames produce no entries at all.
                if (modes.Length != computerGuids.Length || modes.Length != containerIdentifiers.Length || modes.Length != computerHostnames.Length)
                {
                    Log.Write("Mismatched input arrays for computer information.", LogCat.DEBUG);
                    return;
                }
                for (int i = 0; i < modes.Length; i++)
                {
                    // An entry whose mode does not parse is skipped, and the loop moves on to the
                    // next index without adding anything for it.
                    if (Enum.TryParse(modes[i].ToString(), out ComputerPostInfo.RequestFlags parsedMode))
                    {
                        var mode = (ComputerPostInfo.RequestFlags)modes[i];
                        var containerIdentifier = "";
                        if ((mode & ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID) == ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID)
                        {
                            // In GUID mode the array value is used as given, even though the
                            // containers array was read with the DistinguishedName filter.
                            containerIdentifier = containerIdentifiers[i];
                        }
                        else if ((mode & ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID) == ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID)
                        {
                            containerIdentifier = containerIdentifiers[i];
                            // Same conversion as the single-computer path. The mode is then
                            // rewritten so that GetStatus treats the stored identifier as a GUID.
                            containerIdentifier = ADContainer.GetContainerGUIDFromDistinguishedName(containerIdentifier);
                            // downgrade the mode to ContainerGUID_ComputerGUID as we've converted the container DN to a container GUID.
                            mode &= ~ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID;
                            mode |= ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;
                        }
                        processComputerInput(mode, computerHostnames[i], computerGuids[i], containerIdentifier);
                    }
                }
            }
            else
            {
                // Fallback when no explicit computer fields are present. Entries are loaded by the
                // IDs in the request for the session user, with their status reset to NotSpecified
                // so that GetStatus computes it again.
                computerInfo = ComputerPostInfoCache.GetByPostIds(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.NotSpecified, Builder.Session.UserID);
            }
        }
        #endregion
        #region Methods
        #region Checkers

        /// <summary>
        /// Runs after ProcessPreAuthInputs, because it judges the list that method built. A base
        /// refusal is returned unchanged, before the computer list is even checked.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized()) return false;
            if (computerInfo == null || computerInfo.Count == 0)
            {
                Log.Write("Password requested without computer or container information.", LogCat.DEBUG);
                // Title and Message are set here so the refusal reaches the client with a readable
                // explanation and not just a failed authorisation.
                Title = Builder.GetLanguageString("userContainerStatus_Title");
                Message = Builder.GetLanguageString("help_NoComputersSelected_Body_1");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Registers one GetPassword attempt for the session user, once per LoadData call, however
        /// many computers the batch holds. It returns true with localised title and message when
        /// the limit is hit, and false with both outputs left null otherwise.
        /// </summary>
        private bool RateLimitExceeded(out string message, out string title)
        {
            title = null;
            message = null;
            var wait = TimeSpan.Zero;
            if (RateLimitRegister.Register(Builder.Session.UserID, RateLimit.RateLimitType.GetPassword, out wait) == RateLimitRegister.RegisterReturn.RateLimitExceeded)
            {
                title = Builder.GetLanguageString("passwordRead_JSON_RateLimit_Exceeded");
                message = Builder.GetLanguageString("passwordRead_RateLimit_Exceeded");
                // A zero or negative wait adds no suffix, so the message then only says the limit
                // was exceeded.
                if (wait != TimeSpan.Zero && wait.TotalMilliseconds > 0)
                {
                    // The suffix is chosen by the largest non-zero unit. For example, a wait of 1
                    // day 2 hours uses WaitDays, 3 hours 10 minutes uses WaitHours, and 45 minutes
                    // or 30 seconds uses WaitMinutes. The whole TimeSpan is passed as {0}, so the
                    // format string picks out which parts to show.
                    if (wait.Days > 0)
                    {
                        message += " " + string.Format(Builder.GetLanguageString("passwordRead_RateLimit_WaitDays"), wait);
                    }
                    else if (wait.Hours > 0)
                    {
                        message += " " + string.Format(Builder.GetLanguageString("passwordRead_RateLimit_WaitHours"), wait);
                    }
                    else
                    {
                        message += " " + string.Format(Builder.GetLanguageString("passwordRead_RateLimit_WaitMinutes"), wait);
                    }
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Internal outcome of an authorisation request. AuthResultStatusToUserPasswordStatus maps
        /// it onto the public status enum.
        /// </summary>
        private enum AuthRequestStatus
        {
            NotFound = 0,
            Pending = 1,
            Authorised = 2,
            Denied = 3
        }

        /// <summary>
        /// Resets the request ID and the response count first, so a reused ComputerPostInfo never
        /// carries values from an earlier check. The request type is then worked out from Mode, the
        /// matching request is fetched, and its responses are reduced to one status. Callers must
        /// set any PasswordResetRequest, SelfServiceRequest or Entra bits on Mode before calling,
        /// because these choose the request type. Reset takes precedence over self-service, and
        /// Entra only matters together with self-service.
        /// </summary>
        private void GetAuthorisationStatus(ComputerPostInfo computer)
        {
            var authStatus = AuthRequestStatus.NotFound;
            // Set the default authorisation request ID to 0
            computer.AuthorisationRequestID = 0;
            // Set the default number of authorisation responses to 0
            computer.HasAuthorisationResponses = 0;
            // Determine the type of authorisation request based on the mode
            var requestType = AuthorisationRequest.RequestType.UserRead;
            
            // Check if the mode indicates a password reset request
            if ((computer.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest)
                requestType = AuthorisationRequest.RequestType.UserReset;
            // Check if the mode indicates a self-service request
            else if ((computer.Mode & ComputerPostInfo.RequestFlags.SelfServiceRequest) == ComputerPostInfo.RequestFlags.SelfServiceRequest)
            {
                // If the request is for Entra, set the type accordingly
                if ((computer.Mode & ComputerPostInfo.RequestFlags.Entra) == ComputerPostInfo.RequestFlags.Entra)
                    requestType = AuthorisationRequest.RequestType.EntraSelfService;
                // Otherwise, set it to self-service
                else
                    requestType = AuthorisationRequest.RequestType.SelfService;
            }

            // Try to get the authorisation request for the user and computer
            var auth = AuthorisationRequest.GetForComputer(Builder.Session.UserID, computer.ComputerGUID, true, requestType);
            // If no authorisation request is found, set status to NotFound
            if (auth == null)
                authStatus = AuthRequestStatus.NotFound;

            // If an authorisation request is found
            else
            {      
                // Store the authorisation request ID
                computer.AuthorisationRequestID = auth.RequestID;
                
                // Check if there are any responses to the authorisation request
                if (auth.Responses != null && auth.Responses.Count > 0)
                {
                    // This count includes neutral and unprocessed responses.
                    // HasAuthorisationResponses counts only allow and deny responses.
                    Log.Write("User has received {0} responses for authorisation.", LogCat.SECURITY, new object[] { auth.Responses.Count });
                    // A single deny outweighs any number of allows. For example, responses Allow,
                    // Deny and Neutral give HasAuthorisationResponses = 2 and the status Denied,
                    // which maps to AuthorisationDenied.
                    bool approved = false;
                    bool denied = false;
                    
                    // Loop through each response to the authorisation request
                    foreach (var response in auth.Responses)
                    {
                        // Skip responses that are neutral or not processed
                        if (response.ResponseStatus == AuthorisationResponse.Status.NotProcessed || response.ResponseStatus == AuthorisationResponse.Status.Neutral)
                            continue;

                        // If the response indicates approval, mark as approved
                        if (response.ResponseStatus == AuthorisationResponse.Status.AuthorisedAllow)
                        {
                            approved = true;
                            
                            // Increment the count of authorisation responses
                            computer.HasAuthorisationResponses = computer.HasAuthorisationResponses + 1;
                        }
                        // If the response indicates denial, mark as denied
                        else if (response.ResponseStatus == AuthorisationResponse.Status.AuthorisedDeny)
                        {
                            denied = true;
                            
                            // Increment the count of authorisation responses
                            computer.HasAuthorisationResponses++;
                        }
                    }
                    // If access was denied, set status to Denied
                    if (denied)
                        authStatus = AuthRequestStatus.Denied;
                    // If access was approved, set status to Authorised
                    else if (approved)
                        authStatus = AuthRequestStatus.Authorised;
                    // If every response is neutral or not yet processed, the request is still pending
                    else
                        authStatus = AuthRequestStatus.Pending;
                }
                // If there are no responses, set the status to Pending
                else
                    authStatus = AuthRequestStatus.Pending;
            }
            // Convert the authorisation status to a user password status
            computer.UPStatus = AuthResultStatusToUserPasswordStatus(authStatus);
        }

        /// <summary>
        /// NotFound maps to AuthorisationRequired, meaning the user still has to raise a request.
        /// Error is returned only for a value outside the four named members.
        /// </summary>
        private ComputerPostInfo.UserPasswordStatus AuthResultStatusToUserPasswordStatus(AuthRequestStatus authStatus)
        {
            switch (authStatus)
            {
                case AuthRequestStatus.Authorised:
                    return ComputerPostInfo.UserPasswordStatus.AccessGranted;
                case AuthRequestStatus.Pending:
                    return ComputerPostInfo.UserPasswordStatus.AuthorisationPending;
                case AuthRequestStatus.Denied:
                    return ComputerPostInfo.UserPasswordStatus.AuthorisationDenied;
                case AuthRequestStatus.NotFound:
                    return ComputerPostInfo.UserPasswordStatus.AuthorisationRequired;
                default:
                    return ComputerPostInfo.UserPasswordStatus.Error;
            }
        }

        /// <summary>
        /// Scans every Entra tenant and returns on the first device owned by the user whose
        /// identifier matches ComputerGUID. As a side effect it stores that tenant on
        /// computerInfo.TenantID. It returns false if no connector can be obtained, no tenant lists
        /// owned devices, or no identifier matches.
        /// </summary>
        private bool IsEntraDeviceOwnedByUser(ComputerPostInfo computerInfo)
        {
            foreach (var tenant in EntraTenant.GetAllTenants())
            {
                var connector = EntraConnector.GetConnector<EntraDevicesConnector>(tenant.TID) as EntraDevicesConnector;
                if (connector == null)
                {
                    Log.Write("Failed to get an Entra Connector for tenant " + tenant.TenantID + ".", LogCat.DEBUG);
                    continue;
                }
                List<EntraDeviceItem> ownedDevices;
                // The object ID is preferred for the owned-device query, and the email address is
                // used only when the object ID is blank or whitespace.
                if (string.IsNullOrWhiteSpace(UserObject.ObjectID))
                {
                    Log.Write("Using the user's email address to get owned devices as their Object ID is not populated.", LogCat.INFO);
                    ownedDevices = connector.GetOwnedDevices(UserObject.Email, GlobalEntraSettings.OnlyShowWindowsDevices);
                }
                else
                {
                    Log.Write("Using the user's Object ID to get owned devices.", LogCat.INFO);
                    ownedDevices = connector.GetOwnedDevices(UserObject.ObjectID, GlobalEntraSettings.OnlyShowWindowsDevices);
                }
                if (ownedDevices == null || ownedDevices.Count == 0)
                {
                    Log.Write("No owned devices found for user " + UserObject.Email + " on Tenant " + tenant.TenantID + ".", LogCat.INFO);
                    continue;
                }
                foreach (var device in ownedDevices)
                {
                    // This global setting decides which device identifier ComputerGUID is compared
                    // against: DeviceId when true, the directory object ID otherwise. The
                    // comparison ignores case in both branches.
                    if (GlobalEntraSettings.UseDeviceIdForLocalCreds)
                    {
                        if (!string.Equals(device.DeviceId, computerInfo.ComputerGUID, StringComparison.OrdinalIgnoreCase))
                            continue;
                        Log.Write("User " + UserObject.Username + " is listed as the owner of device " + device.DeviceId + " on tenant " + tenant.TenantID + " based on its Device ID.", LogCat.INFO);
                        computerInfo.TenantID = tenant.TID;
                        return true;
                    }
                    else
                    {
                        if (!string.Equals(device.ID, computerInfo.ComputerGUID, StringComparison.OrdinalIgnoreCase))
                            continue;
                        Log.Write("User " + UserObject.Username + " is listed as the owner of device " + device.ID + " on tenant " + tenant.TenantID + " based on its Object ID.", LogCat.INFO);
                        computerInfo.TenantID = tenant.TID;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Covers Entra devices requested through self-service. An explicit self-service
        /// registration is checked first, then device ownership combined with the user's settings.
        /// When the user owns the device but has none of the three owned-device settings, UPStatus
        /// is not assigned here and keeps the PermissionDenied value that GetStatus set.
        /// </summary>
        private void GetStatusEntraSelfService(ComputerPostInfo computer)
        {
            // Check if the mode indicates a password reset request and return permission denied if true
            if ((computer.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest)
            {
                // Reset is never offered on this path: any request carrying the reset bit ends as
                // PermissionDenied before any lookup.
                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.PermissionDenied;
                return;
            }
            // Set the mode to indicate a self-service request and that it's for Entra
            computer.Mode |= ComputerPostInfo.RequestFlags.SelfServiceRequest;
            // Both flags must be set before GetAuthorisationStatus is called so that the
            // EntraSelfService request type is chosen.
            computer.Mode |= ComputerPostInfo.RequestFlags.Entra;
            // Check if the user has specific permissions for this computer and container
            var ssuser = SelfService.GetSelfServiceComputerForUserWithContainerGUID(Builder.Session.UserID, computer.ComputerGUID, "entra-self-service-device-placeholder-record", false);
            if (ssuser != null)
            {
                // The tenant is taken from the registration itself here, whereas the ownership
                // path gets it from the tenant scan in IsEntraDeviceOwnedByUser.
                computer.TenantID = ssuser.TenantID;

                // Check if the self-service user requires authorisation
                if ((ssuser.Options & SelfService.SelfServiceOption.RequiresAuthorisation) == SelfService.SelfServiceOption.RequiresAuthorisation)
                {
                    Log.Write("Self-Service user requires authorisation.", LogCat.SECURITY);
                    GetAuthorisationStatus(computer);
                }
                // Check if the self-service user requires justification
                else if ((ssuser.Options & SelfService.SelfServiceOption.RequiresJustification) == SelfService.SelfServiceOption.RequiresJustification)
                {
                    // The justification cache lives on the session. Without it no justification
                    // has been recorded, so justification is required.
                    var jc = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                    // If there's no justification cache, set the status to JustificationRequired
                    if (jc == null)
                    {
                        computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                    }
                    // If there's a justification cache, check if the computer is registered
                    else
                    {
                        if (!jc.IsRegistered(computer.ContainerIdentifier, computer.ComputerGUID))
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                        else
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                    }
                }
                // If no authorisation or justification is required, grant access
                else
                {
                    Log.Write("Entra Self-Service user does not require authorisation.", LogCat.SECURITY);
                    computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                }
            }
            else
            {
                // Without a registration, ownership is the only other route. When it fails the
                // result is PermissionDenied and the user's settings are never consulted.
                if (!IsEntraDeviceOwnedByUser(computer))
                {
                    // If the user is not the owner of the device, return permission denied
                    computer.UPStatus = ComputerPostInfo.UserPasswordStatus.PermissionDenied;
                    return;
                }
                // If the user has "Self Service Required Authorisation" setting, get the authorisation status for the Entra device
                if ((UserObject.Settings & User.UserSetting.SelfServiceEntraOwnedWithAuth) == User.UserSetting.SelfServiceEntraOwnedWithAuth)
                {
                    GetAuthorisationStatus(computer);
                }
                // If the user has "Self Service Required Justification" setting, check the justification cache
                else if ((UserObject.Settings & User.UserSetting.SelfServiceEntraOwnedWithJustification) == User.UserSetting.SelfServiceEntraOwnedWithJustification)
                {
                    var jc = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                    // If there's no justification cache, set the status to JustificationRequired
                    if (jc == null)
                    {
                        computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                    }
                    // If there's a justification cache, check if the computer is registered
                    else
                    {
                        if (!jc.IsRegistered(computer.ContainerIdentifier, computer.ComputerGUID))
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                        else
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                    }
                }
                // If the user has "Self Service Respect Managed By" setting, grant access to the owned device
                else if ((UserObject.Settings & User.UserSetting.SelfServiceEntraOwned) == User.UserSetting.SelfServiceEntraOwned)
                {
                    computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                }
            }
        }

        /// <summary>
        /// Handles read requests once the container permission has been loaded. A
        /// forced-authorisation grant wins over a plain read grant. Without a read grant, non-Entra
        /// computers fall back to a self-service registration, and then to ManagedBy. Any case not
        /// matched, including Entra computers without a read grant, leaves the PermissionDenied
        /// value set by GetStatus.
        /// </summary>
        private void GetStatusReadPasswordRequest(ComputerPostInfo computer)
        {
            // Check if the user has specific read password permission for this computer and container
            if (computer.UserContainerPermission.IsGranted(ContainerPermission.AuthorisationForceReadPassword))
            {
                // The reset bit is not set on this path, so the request type becomes UserRead, or
                // SelfService if an earlier step set that flag.
                GetAuthorisationStatus(computer);
                return;
            }
            // If read permission is granted, determine if justification or authorisation is needed
            if (computer.UserContainerPermission.IsGranted(ContainerPermission.ReadPassword))
            {
                // IsSet is used here for the justification flag, while the grants above are tested
                // with IsGranted.
                if (computer.UserContainerPermission.IsSet(ContainerPermission.JustificationForceReadPassword))
                {
                    var jc = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                    // If there's no justification cache, set the status to JustificationRequired
                    if (jc == null)
                        computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                    // If there's a justification cache, check if the computer is registered
                    else
                    {
                        // The justification is looked up by container and computer pair, so a
                        // justification given for one computer does not cover another computer in
                        // the same container.
                        if (!jc.IsRegistered(computer.ContainerIdentifier, computer.ComputerGUID))
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                        else
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                    }
                }
                else
                {
                    computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                }
            }
            else if ((computer.Mode & ComputerPostInfo.RequestFlags.Entra) != ComputerPostInfo.RequestFlags.Entra)
            {
                // Check if the computer object is registered as a Self-Service request
                var ssuser = SelfService.GetSelfServiceComputerForUserWithContainerGUID(Builder.Session.UserID, computer.ComputerGUID, computer.ContainerIdentifier, false);
                // If it is, check the options and determine if it requires authorisation or justification
                if (ssuser != null)
                {
                    Log.Write("User is registered as a Self-Service user for this computer.", LogCat.SECURITY);
                    // Marking the request as self-service before any authorisation lookup makes
                    // GetAuthorisationStatus look for a SelfService request and not a UserRead
                    // one.
                    computer.Mode |= ComputerPostInfo.RequestFlags.SelfServiceRequest;
                    // Check if the self-service user requires authorisation
                    if ((ssuser.Options & SelfService.SelfServiceOption.RequiresAuthorisation) == SelfService.SelfServiceOption.RequiresAuthorisation)
                    {
                        Log.Write("Self-Service user requires authorisation.", LogCat.SECURITY);
                        GetAuthorisationStatus(computer);
                    }
                    // Check if the self-service user requires justification
                    else if ((ssuser.Options & SelfService.SelfServiceOption.RequiresJustification) == SelfService.SelfServiceOption.RequiresJustification)
                    {
                        var jc = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                        // If there's no justification cache, set the status to JustificationRequired
                        if (jc == null)
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                        // If there's a justification cache, check if the computer is registered
                        else
                        {
                            if (!jc.IsRegistered(computer.ContainerIdentifier, computer.ComputerGUID))
                                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                            else
                                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                        }
                    }
                    // If no authorisation or justification is required, grant access
                    else
                    {
                        Log.Write("Self-Service user does not require authorisation.", LogCat.SECURITY);
                        computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                    }
                }
                // If no specific permission or self-service registration is found, check if managed by
                else if ((UserObject.Settings & User.UserSetting.SelfServiceManagedBy) == User.UserSetting.SelfServiceManagedBy
                    && DomainComputer.IsComputerManagedByUser(computer.ComputerGUID, UserObject.DistinguishedName, ActiveDirectory.DomainComputerQueryConfig(true)))
                {
                    Log.Write("User is the registered ManagedBy user for this computer and has Self Service Managed By enabled.", LogCat.SECURITY);
                    computer.Mode |= ComputerPostInfo.RequestFlags.SelfServiceRequest;
                    // The ManagedBy flag is recorded on the entry together with
                    // SelfServiceRequest, so it stays on the entry after this check.
                    computer.Mode |= ComputerPostInfo.RequestFlags.ManagedBy;
                    // Check if the Managed By account requires authorisation
                    if ((UserObject.Settings & User.UserSetting.SelfServiceManagedByWithAuth) == User.UserSetting.SelfServiceManagedByWithAuth)
                    {
                        Log.Write("Self-Service user requires authorisation.", LogCat.SECURITY);
                        GetAuthorisationStatus(computer);
                    }
                    // Check if the Managed By account requires justification
                    else if ((UserObject.Settings & User.UserSetting.SelfServiceManagedByJustification) == User.UserSetting.SelfServiceManagedByJustification)
                    {
                        var jc = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                        // If there's no justification cache, set the status to JustificationRequired
                        if (jc == null)
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                        // If there's a justification cache, check if the computer is registered
                        else 
                        {
                            if (!jc.IsRegistered(computer.ContainerIdentifier, computer.ComputerGUID))
                                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                            else
                                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                        }
                    }
                    // If no authorisation or justification is required, grant access
                    else
                    {
                        Log.Write("Self-Service user does not require authorisation.", LogCat.SECURITY);
                        computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                    }
                }
            }
        }

        /// <summary>
        /// Handles reset requests with no self-service or ManagedBy fallback: without a
        /// forced-authorisation or reset grant the result is PermissionDenied. The reset bit is
        /// added to Mode before GetAuthorisationStatus runs so that the UserReset request type is
        /// used.
        /// </summary>
        private void GetStatusResetPasswordRequest(ComputerPostInfo computer)
        {
            // Check if the user has specific reset password permission for this computer and container
            if (computer.UserContainerPermission.IsGranted(ContainerPermission.AuthorisationForceResetPassword))
            {
                // Set the mode to indicate a password reset request
                computer.Mode |= ComputerPostInfo.RequestFlags.PasswordResetRequest;
                GetAuthorisationStatus(computer);
            }
            // If reset permission is granted, determine if justification or authorisation is needed
            else if (computer.UserContainerPermission.IsGranted(ContainerPermission.ResetPassword))
            {
                // Set the mode to indicate a password reset request
                computer.Mode |= ComputerPostInfo.RequestFlags.PasswordResetRequest;
                if (computer.UserContainerPermission.IsSet(ContainerPermission.JustificationForceResetPassword))
                {
                    var jc = Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                    // If there's no justification cache, set the status to JustificationRequired
                    if (jc == null)
                        computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                    // If there's a justification cache, check if the computer is registered
                    else
                    {
                        // The third argument true sets this check apart from the read-path
                        // justification checks, which call IsRegistered with two arguments.
                        if (!jc.IsRegistered(computer.ContainerIdentifier, computer.ComputerGUID, true))
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.JustificationRequired;
                        else
                            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                    }
                }
                else
                {
                    computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                }
                        
            }
            else
            {
                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.PermissionDenied;
            }
        }

        /// <summary>
        /// PermissionDenied is set first as the default, so every branch below that does not assign
        /// a status leaves the computer denied. Administrators get immediate access with fixed
        /// read, info and reset bits. Everyone else starts from no permissions, which keeps
        /// permissions from an earlier check of the same entry from being reused.
        /// </summary>
        private void GetStatus(ComputerPostInfo computer)
        {
            computer.UPStatus = ComputerPostInfo.UserPasswordStatus.PermissionDenied;
            // Check if the user is an admin and grant access if true
            if (UserObject.UserIsAdmin())
            {
                computer.UPStatus = ComputerPostInfo.UserPasswordStatus.AccessGranted;
                // Set the container permission for the admin user
                computer.UserContainerPermission = ContainerPermission.ReadComputerInfo | ContainerPermission.ReadPassword | ContainerPermission.ResetPassword;
                return;
            }
            computer.UserContainerPermission = ContainerPermission.None;
            // If this is an Entra Self-Service request, use the Entra Self Service method.
            if ((computer.Mode & ComputerPostInfo.RequestFlags.Entra) == ComputerPostInfo.RequestFlags.Entra
                && (computer.Mode & ComputerPostInfo.RequestFlags.SelfServiceRequest) == ComputerPostInfo.RequestFlags.SelfServiceRequest)
            {
                GetStatusEntraSelfService(computer);
            }
            // Check if the computer is within a container we know about.
            else if (!String.IsNullOrWhiteSpace(computer.ContainerIdentifier))
            {
                if ((computer.Mode & ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID) == ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID)
                {
                    // This matters mainly for entries loaded from earlier posts, since the direct
                    // input paths already convert DNs. If the conversion gives a blank GUID, the
                    // method returns with the status still PermissionDenied.
                    computer.ContainerIdentifier = ADContainer.GetContainerGUIDFromDistinguishedName(computer.ContainerIdentifier);
                    if (String.IsNullOrWhiteSpace(computer.ContainerIdentifier))
                        return;
                    // Update the mode to indicate we only have the GUID and not the DN
                    computer.Mode &= ~ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID;
                    computer.Mode |= ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;
                }
                // Get the container permission for this user
                if (_containerPermissionCache.ContainsKey(computer.ContainerIdentifier))
                {
                    computer.UserContainerPermission = _containerPermissionCache[computer.ContainerIdentifier];
                }
                else
                {
                    computer.UserContainerPermission = UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, computer.ContainerIdentifier);
                    _containerPermissionCache.Add(computer.ContainerIdentifier, computer.UserContainerPermission);
                }
                // If this is a read password request, use the read password method
                if ((computer.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) != ComputerPostInfo.RequestFlags.PasswordResetRequest)
                    GetStatusReadPasswordRequest(computer);
                // Otherwise, use the reset password method (more locked down).
                else
                    GetStatusResetPasswordRequest(computer);
            }
        }

        /// <summary>
        /// The defaults Result = true and Message = "OK" stay in place unless the rate limit, a
        /// single-computer status, a batch summary or an exception overwrites them. The rate limit
        /// is checked before any status is computed, so a throttled call does no permission
        /// lookups.
        /// </summary>
        protected override void LoadData()
        {
            Result = true;
            Message = "OK";
            try
            {
                string rlMessage;
                string rlTitle;
                if (RateLimitExceeded(out rlMessage, out rlTitle))
                {
                    Title = rlTitle;
                    Message = rlMessage;
                    UserRateLimitExceeded = true;
                    return;
                }
                // The response keeps the order of computerInfo, and every entry gets a response,
                // whatever its status.
                ComputerStatuses = new List<ComputerResponse>();
                foreach (var cpi in computerInfo)
                {
                    GetStatus(cpi);
                    ComputerStatuses.Add(new ComputerResponse()
                    {
                        ComputerGUID = cpi.ComputerGUID,
                        UPStatus = (int)cpi.UPStatus,
                        RequestId = cpi.UniqueId
                    });
                }
                // A lone computer gets a specific title and message only for Pending, Error and
                // PermissionDenied. Granted, authorisation-required, denied and
                // justification-required results keep "OK", and the client is left to act on the
                // numeric UPStatus.
                if (computerInfo.Count == 1)
                {
                    // We're only checking a single computer...
                    var upStatus = computerInfo[0].UPStatus;
                    switch (upStatus)
                    {
                        case ComputerPostInfo.UserPasswordStatus.AccessGranted:
                        case ComputerPostInfo.UserPasswordStatus.AuthorisationRequired:
                        case ComputerPostInfo.UserPasswordStatus.AuthorisationDenied:
                        case ComputerPostInfo.UserPasswordStatus.JustificationRequired:
                            break;
                        case ComputerPostInfo.UserPasswordStatus.AuthorisationPending:
                            Title = Builder.GetLanguageString("authorisationRequest_Status_Pending");
                            Message = Builder.GetLanguageString("passwordRead_Request_NotYetAuthorised");
                            break;
                        case ComputerPostInfo.UserPasswordStatus.Error:
                            Title = Builder.GetLanguageString("label_PermissionDenied");
                            Message = Builder.GetLanguageString("error_SystemError");
                            break;
                        case ComputerPostInfo.UserPasswordStatus.PermissionDenied:
                            Title = Builder.GetLanguageString("label_PermissionDenied");
                            Message = Builder.GetLanguageString("label_PermissionDenied_NoAccessToResource");
                            break;
                    }
                }
                else
                {
                    // The set removes repeated messages, case-insensitively. For example, five
                    // pending computers and two denied ones produce just two paragraphs.
                    // AccessGranted and Error add nothing, so a batch in which every computer is
                    // granted keeps the "OK" message.
                    var messages = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var cpi in computerInfo)
                    {
                        switch (cpi.UPStatus)
                        {
                            case ComputerPostInfo.UserPasswordStatus.AuthorisationDenied:
                                messages.Add("<p>" + Builder.GetLanguageString("userContainerStatus_OOM_AuthDenied") + "</p>");
                                break;
                            case ComputerPostInfo.UserPasswordStatus.AuthorisationPending:
                                messages.Add("<p>" + Builder.GetLanguageString("userContainerStatus_OOM_AuthPending") + "</p>");
                                break;
                            case ComputerPostInfo.UserPasswordStatus.AuthorisationRequired:
                                messages.Add("<p>" + Builder.GetLanguageString("userContainerStatus_OOM_AuthRequired") + "</p>");
                                break;
                            case ComputerPostInfo.UserPasswordStatus.JustificationRequired:
                                messages.Add("<p>" + Builder.GetLanguageString("userContainerStatus_OOM_JustRequired") + "</p>");
                                break;
                            case ComputerPostInfo.UserPasswordStatus.PermissionDenied:
                                messages.Add("<p>" + Builder.GetLanguageString("userContainerStatus_OOM_PermissionDenied") + "</p>");
                                break;
                        }
                    }
                    if (messages.Count > 0)
                    {
                        Title = Builder.GetLanguageString("userContainerStatus_Title");
                        // The message is built from HTML paragraph fragments joined by spaces, so
                        // the client must render it as markup.
                        Message = String.Join(" ", messages);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the status checks turns the whole reply into a system error.
                // Responses already added to ComputerStatuses before the failure are kept.
                Log.WriteException("Exception checking User Password Status.", e);
                Result = false;
                Message = Builder.GetLanguageString("error_SystemError");
            }
        }
        #endregion
        #endregion
    }
}
