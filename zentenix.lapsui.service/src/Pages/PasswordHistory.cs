/*
 * Serves a page listing the cached password-change history of one computer in one container, gated
 * by container permissions, self-service rules, an approval workflow and an optional written
 * justification. The container and computer GUIDs arrive as query values c and d. Authorized
 * chooses the access route and stores the permission and self-service state in fields, which
 * ProcessPostAuthInputs, recordJustification and BuildHTML then read. BuildHTML confirms the
 * computer belongs to the container and resolves the approval and justification state; only then
 * does it render a date-range form, a paged history table and pagination links. A session
 * timestamp keyed on the container and computer pair lets repeat views within a short window skip
 * the approval and justification checks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using zentenix.http.Components.Forms;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.http.Components.Icons;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.entra;
using zentenix.lapsui.service.SessionProperties;
using zentenix.log;
using zentenix.lapsui.configuration;
using zentenix.system;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.Pages
{
    /// <summary>
    /// The resource name is the same URL that the justification form and the pagination links
    /// target, so both come back to this page.
    /// </summary>
    [DResourceAttr("passwordhistory.html", 1, 1)]
    class PasswordHistory : TemplatePage
    {
        /// <summary>
        /// Page output is rendered into the index.html template; BuildHTML supplies its markup as
        /// the CONTENT section of that template.
        /// </summary>
        public PasswordHistory() : base()
        {
            TemplateName = "index.html";
        }

        /// <summary>
        /// Query value c. It is used as given in permission lookups, session keys and generated
        /// HTML, and together with ComputerGuid it identifies one viewing context.
        /// </summary>
        private string ContainerGuid = null;
        /// <summary>
        /// Query value d, the computer whose history is shown; it is also the fallback name in
        /// justification log entries.
        /// </summary>
        private string ComputerGuid = null;
        /// <summary>
        /// Loaded in ProcessPostAuthInputs and set to null when LoadByGUID fails. A null value
        /// makes CheckContainerInformation reject the request, and recordJustification then uses
        /// the database cache.
        /// </summary>
        private ADContainer Container = null;
        /// <summary>
        /// Set by Authorized, either from the database or to a fixed pair of flags.
        /// authorisationRequired and JustificationRequired read it.
        /// </summary>
        private ContainerPermission UserPermission;
        /// <summary>
        /// Non-null only when Authorized granted access through a self-service record;
        /// authorisationRequired then uses that record's options instead of container permissions.
        /// </summary>
        private SelfService SelfServiceComputer;
        /// <summary>
        /// True when access came through the AD manager attribute; authorisationRequired then uses
        /// the user's SelfServiceManagedByWithAuth setting.
        /// </summary>
        private bool ManagedByAccess = false;
        /// <summary>
        /// Lower bound passed to the history queries. ProcessPostAuthInputs always assigns it,
        /// either from the start query value or from the computed default.
        /// </summary>
        private DateTime StartDate = DateTime.MinValue;
        /// <summary>
        /// Optional upper bound. Null means no end was given; it is then passed as null to the
        /// history queries and left out of pagination links.
        /// </summary>
        private DateTime? EndDate = null;
        /// <summary>
        /// Page size. Whenever ProcessPreAuthInputs runs, it overwrites this value from the results
        /// query value, with a default of 50.
        /// </summary>
        private int MaxResults = 20;
        /// <summary>
        /// Zero-based offset into the history, taken from query value index. Only offset 0 lets the
        /// first row be marked as current.
        /// </summary>
        private int StartIndex = 0;
        /// <summary>
        /// Together with CurrentPassword, filled as out parameters by CheckContainerInformation
        /// when the computer is found in an AD container.
        /// </summary>
        private DateTime CurrentExpiry = DateTime.MinValue;
        private string CurrentPassword = null;
        /// <summary>
        /// Set on both self-service routes. It selects the self-service wording in the
        /// justification log entry and the m value in the generated forms.
        /// </summary>
        private bool IsSelfServiceRequest = false;

        /// <summary>
        /// Window, in seconds, during which alreadyAuthorised accepts the timestamp written by
        /// registerAuthorisation.
        /// </summary>
        private const int JUSTIFICATION_CACHE_EXPIRY_SECONDS = 60;

        /// <summary>
        /// Outcome of authorisationRequired. NotRequired also covers an approved request, and
        /// Denied covers any request whose responses yield no approval.
        /// </summary>
        private enum AuthorisationStatus
        {
            Required,
            Pending,
            NotRequired,
            Denied
        }

        /// <summary>
        /// Reads the identifiers and paging values before authentication so that Authorized can use
        /// ContainerGuid and ComputerGuid. A missing index gives 0 and a missing results value
        /// gives 50.
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            this.ContainerGuid = this.Builder.RequestData.GetString("c");
            this.ComputerGuid = this.Builder.RequestData.GetString("d");
            this.StartIndex = this.Builder.RequestData.GetInt32("index", 0);
            this.MaxResults = this.Builder.RequestData.GetInt32("results", 50);
        }

        /// <summary>
        /// Session key for the short-lived authorisation timestamp. Because both GUIDs are part of
        /// the key, a pass for one computer under one container does not carry over to another
        /// pair.
        /// </summary>
        private string getStaticAuthorisationKey()
        {
            return "SAK|" + this.ContainerGuid + "|" + this.ComputerGuid;
        }

        /// <summary>
        /// Treats the pair as authorised if registerAuthorisation stored a timestamp less than the
        /// window ago. Example: stored 45 seconds ago gives true. Stored 65 seconds ago exceeds the
        /// 60-second window, so the key is cleared and BuildHTML runs the full checks again.
        /// </summary>
        private bool alreadyAuthorised()
        {
            string key = this.getStaticAuthorisationKey();
            // A missing property reads as 0, meaning no timestamp was ever registered for this
            // pair.
            long ticks = this.Builder.Session.GetSessionProperty<long>(key, 0);
            if (ticks == 0)
                return false;
            DateTime now = DateTime.UtcNow;
            // The stored ticks come from DateTime.UtcNow.Ticks, so subtracting them from UtcNow
            // measures the elapsed time on the same clock.
            DateTime authTime = new DateTime(ticks);
            if ((now - authTime) > TimeSpan.FromSeconds(PasswordHistory.JUSTIFICATION_CACHE_EXPIRY_SECONDS))
            {
                // Authorisation has expired. Remove it.
                this.Builder.Session.ClearSessionProperty(key);
                return false;
            }
            // Still within the cache expiry period, so no new authorisation is needed.
            return true;
        }

        /// <summary>
        /// BuildHTML calls this each time the checks pass or are skipped, so every view inside the
        /// window restarts it and continuous viewing keeps the pair authorised.
        /// </summary>
        private void registerAuthorisation()
        {
            string key = this.getStaticAuthorisationKey();
            this.Builder.Session.SetSessionProperty(key, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Decides whether the user may open the page at all and records which route granted
        /// access. The routes are tried in order: authorisation-only users, container
        /// ReadPasswords, container ReadAuthorisedPasswords, a self-service record, then AD manager
        /// with the SelfServiceManagedBy setting. Returns false when no route applies, including
        /// when either GUID is blank for the later routes.
        /// </summary>
        public override bool Authorized()
        {
            // Check if the user is logged on.
            if (base.Authorized() == false)
                return false;

            // This route returns before the GUID check. Its fixed flags include
            // ReadAuthorisedPasswords but not ReadPasswords, so authorisationRequired always
            // demands an approval for these users. The flags also lack
            // RequirePrivilegedJustification, so JustificationRequired never asks them for a
            // justification.
            if ((this.UserObject.Settings & User.UserSetting.AllPasswordRequestsRequireAuthorization) == User.UserSetting.AllPasswordRequestsRequireAuthorization)
            {
                // A user with this setting must be able to access any container, so in this case the UserPermission is not read from the database, and access is always allowed.
                this.UserPermission = ContainerPermission.ReadComputerInfo | ContainerPermission.ReadAuthorisedPasswords;
                return true;
            }

            // Check remaining query string properties
            if (string.IsNullOrWhiteSpace(this.ContainerGuid) || string.IsNullOrWhiteSpace(this.ComputerGuid))
                return false;

            // Check permissions to read password history
            this.UserPermission = UserContainer.GetUserPermissionsByContainerGuid(this.UserObject.UserID, this.ContainerGuid);

            // First check regular permissions: Read passwords, or read authorised passwords, don't specifically require the device to exist in the container.
            if ((this.UserPermission & ContainerPermission.ReadPasswords) == ContainerPermission.ReadPasswords)
                return true;
            // ReadAuthorisedPasswords alone grants access here. authorisationRequired() then
            // requires authorisation for it.
            if ((this.UserPermission & ContainerPermission.ReadAuthorisedPasswords) == ContainerPermission.ReadAuthorisedPasswords)
                return true;

            // Secondly, if this is a self-service computer, allow authorisation.
            this.SelfServiceComputer = SelfService.GetSelfServiceComputerForUserWithContainerGUID(this.Builder.Session.UserID, this.ComputerGuid, this.ContainerGuid);
            // The self-service lookup uses the session's UserID with both GUIDs. UserPermission
            // keeps the database value read above, so a self-service user can still be asked for a
            // justification if that value contains RequirePrivilegedJustification.
            if (this.SelfServiceComputer != null)
            {
                Log.Write("This is a Self Service computer for this user.");
                this.IsSelfServiceRequest = true;
                return true;
            }

            // Thirdly, see if the computer is managed by this user, and if that user has Self Service computer access within their management (i.e. the device isn't in the deleted devices folder).
            if ((this.UserObject.Settings & User.UserSetting.SelfServiceManagedBy) == User.UserSetting.SelfServiceManagedBy && DomainComputer.IsComputerManagedByUser(this.ComputerGuid, this.UserObject.DistinguishedName, ActiveDirectory.DomainComputerQueryConfig()))
            {
                // Reached only when the SelfServiceManagedBy bit is set and AD reports the user's
                // distinguished name as the computer's manager. The setting is tested first, so
                // without it AD is not queried.
                Log.Write("User is listed as the manager of this computer in AD, and has the Self Service Managed By setting.");
                this.ManagedByAccess = true;
                this.IsSelfServiceRequest = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs after Authorized. It loads the container, stores a posted justification and
        /// resolves the date range. recordJustification reads IsSelfServiceRequest, which only
        /// Authorized sets.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            // A failed load leaves Container null. CheckContainerInformation then rejects the
            // request, and recordJustification falls back to the device cache.
            this.Container = new ADContainer();
            if (!this.Container.LoadByGUID(this.ContainerGuid, false, false))
                this.Container = null;

            // The key is the textarea name from ShowJustificationForm, so submitting that form
            // records the justification before BuildHTML evaluates JustificationRequired on the
            // same request.
            if (this.Builder.RequestData.ContainsKey("clpw-cjr-j"))
                this.recordJustification();

            // Calculate default start date.
            DateTime defaultStart = DateTime.UtcNow.AddDays(0 - (ActiveDirectory.CacheDevicePasswords + 1)).ToStartOfDay();

            // Start date specified in query.
            DateTime? start = this.Builder.RequestData.GetDateTime("start", defaultStart, "yyyy-MM-dd");

            // End date specified in query.
            DateTime? end = this.Builder.RequestData.GetDateTime("end", null, "yyyy-MM-dd");

            // Check validity of input parameters
            if (start.HasValue)
                this.StartDate = start.Value;
            else
                this.StartDate = defaultStart;

            // By this point StartDate is either the parsed start value or, when the query yields
            // none, the default: UtcNow moved back CacheDevicePasswords + 1 days and passed
            // through ToStartOfDay. With a value of 30, that is the day 31 days ago. The end value
            // has no default and stays null when not given.
            if (end.HasValue)
                this.EndDate = end.Value;
            else
                this.EndDate = null;

            // A reversed range is swapped rather than rejected. Example: a start 5 days ago and an
            // end 9 days ago become a start 9 days ago and an end 5 days ago.
            if (this.EndDate != null && this.EndDate.Value < this.StartDate)
            {
                DateTime storeStart = this.EndDate.Value;
                this.EndDate = this.StartDate;
                this.StartDate = storeStart;
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            // The title comes from the language table; BuildHTML shows the same string as the page
            // heading.
            this.PageTitle = this.Builder.GetLanguageString("pages_PasswordHistory_Title");
        }

        /// <summary>
        /// Writes the posted justification to the history log under a computer name. It then
        /// registers the container and computer pair in the session justification cache, so
        /// JustificationRequired stops asking for it.
        /// </summary>
        private void recordJustification()
        {
            string distinguishedName = null;
            // The GUID is the starting value and the fallback name if every lookup fails.
            string computerName = this.ComputerGuid;

            // Get the computer name.
            string justification = this.Builder.RequestData.GetString("clpw-cjr-j", null, Request.PostDataType.Form, FilterType.PrintableAsciiExtendedSafe, FilterFlags.Trim);
            // Only AD containers are queried live. Entra and virtual containers, and a null
            // Container, all take the last cached device information.
            if (this.Container != null && this.Container.ContainerType == ADContainer.ContainerTypeValue.ActiveDirectory)
            {
                // Container is a domain - query active directory
                DomainQueryConfig config = ActiveDirectory.DomainComputerQueryConfig();
                try
                {
                    // Lookup order: first the details by GUID under the container's distinguished
                    // name. If that fails and ComputerExists also reports false, the database
                    // cache supplies the name. If the details call fails but the computer still
                    // exists, the name is whatever that call left, and the whitespace check below
                    // may replace it with the GUID.
                    string containerDn = ADContainer.GetContainerDistinguishedNameFromGUID(this.ContainerGuid);
                    string foundDistinguishedName = null;
                    if (!DomainComputer.GetComputerDetailsByGUID(this.ComputerGuid, containerDn, out computerName, out foundDistinguishedName, config) && !DomainComputer.ComputerExists(this.ComputerGuid, this.ContainerGuid, config))
                    {
                        // Computer object unavailable. Fall back to the database cache.
                        DeviceCache.GetLastKnownDeviceInformation(this.ComputerGuid, out computerName, out containerDn);
                    }
                }
                catch (Exception e)
                {
                    // Lookup errors are logged and not rethrown, so the justification is still
                    // recorded under whatever name remains.
                    Log.WriteException("Exception getting computer details from GUID {0} (container {1}).", e, this.ComputerGuid, this.ContainerGuid);
                }
                finally
                {
                    config = null;
                }
            }
            else
            {
                // Container is an Entra ID virtual container - query database cache
                DeviceCache.GetLastKnownDeviceInformation(this.ComputerGuid, out computerName, out distinguishedName);
            }

            // Any lookup that yields no usable name falls back to the GUID, so the log entry still
            // identifies the computer.
            if (string.IsNullOrWhiteSpace(computerName))
            {
                Log.Write("Failed to locate computer information for Justification Request.", LogCat.ActiveDirectory);
                computerName = this.ComputerGuid;
            }

            // The self-service and regular entries differ only in the language string used as the
            // entry description.
            if (this.IsSelfServiceRequest)
                HistoryLog.Insert(HistoryAction.Justification, this.Builder.Session.UserID, this.Builder.GetLanguageString("readPasswordJustification_JSON_SelfService"), computerName, justification);
            else
                HistoryLog.Insert(HistoryAction.Justification, this.Builder.Session.UserID, this.Builder.GetLanguageString("readPasswordJustification_JSON_Regular"), computerName, justification);

            // Record the justification as cache against the user for 60 seconds, so the ReadPassword page doesn't require the same justification.
            JustificationCache cache = this.Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
            // The cache is created and stored in the session only when absent.
            // JustificationRequired reads the same justification-cache key.
            if (cache == null)
            {
                cache = new JustificationCache();
                this.Builder.Session.SetSessionProperty("justification-cache", cache); // Save the cache against the session
            }

            // Registering the pair here is exactly what JustificationRequired tests with
            // IsRegistered.
            cache.Register(this.ContainerGuid, this.ComputerGuid);
        }

        /// <summary>
        /// Returns true only when the computer belongs to the loaded container, or, for AD, when
        /// the computer no longer exists and the user may view deleted computers. BuildHTML calls
        /// it before the approval checks, and any false result shows the invalid-request message.
        /// </summary>
        private bool CheckContainerInformation()
        {
            // This function confirms that the specified container GUID is in fact related to the computer GUID.
            // This function is executed before any authentication tests - no pre-existing authorisation is considered yet.

            if (this.Container == null)
                return false;

            if (this.Container.ContainerType == ADContainer.ContainerTypeValue.ActiveDirectory)
            {
                // Container is an AD domain container.
                // Query Active Directory for the Computer, and the Container.
                DomainQueryConfig config = ActiveDirectory.DomainComputerQueryConfig();
                try
                {
                    // A single AD query both proves membership under the container's distinguished
                    // name and fills CurrentPassword and CurrentExpiry.
                    if (!DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(this.ComputerGuid, this.Container.DistinguishedName, out _, out _, out this.CurrentPassword, out this.CurrentExpiry, config))
                    {
                        // Computer not found within selected container.
                        // Check if the computer still exists at all (in an unknown container).
                        if (!DomainComputer.ComputerExists(this.ComputerGuid, this.Container.DistinguishedName, config))
                        {
                            // The computer object has been deleted.
                            // In this case the ReadPassword page will allow the user to request information about the deleted device.
                            // Check if the user has permission to get information about deleted devices.
                            if ((this.UserObject.Settings & User.UserSetting.ViewPasswordHistoryOfDeletedComputers) == User.UserSetting.ViewPasswordHistoryOfDeletedComputers)
                            {
                                // User is allowed to view information about deleted computers
                                Log.Write("The computer with GUID {0} no longer exists in AD, but the user has permission to view deleted device password information.", LogCat.View, this.ComputerGuid);
                                // A deleted computer is admitted only with the
                                // ViewPasswordHistoryOfDeletedComputers setting; BuildHTML then
                                // reads its history from the device cache as usual.
                                return true;
                            }
                            else
                            {
                                // User does not have access to info about deleted computers
                                Log.Write("The computer with GUID {0} no longer exists in AD, and the user doesn't have permission to view deleted device password information.", LogCat.View, this.ComputerGuid);
                                return false;
                            }
                        }
                        else
                        {
                            // The computer exists, but not under this container, so the GUID pair
                            // does not match.
                            return false;
                        }
                    }
                    else
                    {
                        // Computer found in selected container
                        return true;
                    }
                }
                catch (Exception e)
                {
                    // Any AD error rejects the request and is logged only at debug level.
                    Log.WriteDebugException("Exception checking computer container information.", e);
                    return false;
                }
            }
            else if (this.Container.ContainerType == ADContainer.ContainerTypeValue.Virtual)
            {
                // Orphaned computer entry - do not permit
                return false;
            }
            else
            {
                // For the remaining container type, the container's parent ID identifies an Entra
                // tenant. A tenant ID of 0 or less rejects the request.
                long tenantId = EntraTenant.GetIdByVirtualContainerId(this.Container.ParentID);
                if (tenantId <= 0)
                    return false;

                // Membership is decided by the tenant's groups connector, passing the container's
                // GUID and the computer GUID. This branch has no try/catch, so connector errors
                // reach BuildHTML's outer handler.
                EntraGroupsConnector connector = (EntraGroupsConnector)EntraConnector.GetConnector<EntraGroupsConnector>(tenantId);
                return connector.GroupContainsDevice(this.Container.GUID, this.ComputerGuid);
            }
        }

        /// <summary>
        /// Chooses the request type from the access route and returns NotRequired when that route
        /// needs no approval. Otherwise it reads the user's existing authorisation request for this
        /// computer. It throws AccessViolationException when regular permissions include neither
        /// ReadPasswords nor ReadAuthorisedPasswords; BuildHTML catches that and shows a
        /// permission-denied message.
        /// </summary>
        private AuthorisationStatus authorisationRequired()
        {
            AuthorisationRequest.RequestType reqType = AuthorisationRequest.RequestType.ReadPassword;
            // Authorized sets at most one of SelfServiceComputer and ManagedByAccess, and only
            // when container permissions did not already grant access, so these branches never
            // overlap.
            if (this.SelfServiceComputer != null)
            {
                if ((this.SelfServiceComputer.Options & SelfService.SelfServiceOption.RequiresAuthorisation) == SelfService.SelfServiceOption.RequiresAuthorisation)
                {
                    // Authorisation required for self-service computer password requests
                    reqType = AuthorisationRequest.RequestType.SelfServiceRequest;
                }
                else
                {
                    // Authorisation not required
                    return AuthorisationStatus.NotRequired;
                }
            }
            else if (this.ManagedByAccess)
            {
                if ((this.UserObject.Settings & User.UserSetting.SelfServiceManagedByWithAuth) == User.UserSetting.SelfServiceManagedByWithAuth)
                {
                    // Authorisation required for self-service access on computers that are managed by this account
                    reqType = AuthorisationRequest.RequestType.SelfServiceRequest;
                }
                else
                {
                    // Authorisation not required
                    return AuthorisationStatus.NotRequired;
                }
            }
            else
            {
                // Not self-service (i.e. regular permissions)
                if ((this.UserPermission & ContainerPermission.ReadPasswords) == ContainerPermission.ReadPasswords)
                {
                    // Authorisation not required
                    return AuthorisationStatus.NotRequired;
                }
                else if ((this.UserPermission & ContainerPermission.ReadAuthorisedPasswords) != ContainerPermission.ReadAuthorisedPasswords)
                {
                    Log.Write("User does not have permission to access the computer resource: {0}", LogCat.Error, this.ComputerGuid);
                    throw new System.AccessViolationException("Permission denied to computer resource.");
                }
            }

            // Authorisation is required.
            Log.Write("User {0} requires authorisation to read this computer's password: {1}", LogCat.Security, this.Builder.Session.UserID, this.ComputerGuid);

            // Next query if they already have a request.
            AuthorisationRequest request = AuthorisationRequest.GetForComputer(this.Builder.Session.UserID, this.ComputerGuid, true, reqType);
            // The request lookup is keyed by user, computer and request type, so a self-service
            // request and a regular request are tracked separately.
            if (request == null)
            {
                //No request or response. Authorisation is required.
                Log.Write("User has not yet requested authorisation.", LogCat.Security);
                return AuthorisationStatus.Required;
            }
            else
            {
                // Authorisation requested.
                // Check for responses.
                if (request.Responses != null && request.Responses.Count > 0)
                {
                    // We only reach this point if we have pre-existing responses.
                    Log.Write("User has received {0} responses for authorisation.", LogCat.Security, request.Responses.Count);
                    // Responses still Pending or RequestSent are ignored, and any Denied overrides
                    // every approval. Example: Approved, Approved, Denied gives Denied. A
                    // non-empty list holding only Pending or RequestSent responses sets neither
                    // flag and also returns Denied, not Pending.
                    bool anyApproved = false;
                    bool anyDenied = false;
                    foreach (AuthorisationResponse response in request.Responses)
                    {
                        if (response.ResponseStatus != AuthorisationResponse.Status.Pending && response.ResponseStatus != AuthorisationResponse.Status.RequestSent)
                        {
                            // Check for denied or approved
                            if (response.ResponseStatus == AuthorisationResponse.Status.Approved)
                            {
                                // This response has been approved
                                anyApproved = true;
                            }
                            else if (response.ResponseStatus == AuthorisationResponse.Status.Denied)
                            {
                                // This response has been denied. No matter what other's say, this is counted as a ban/denied response.
                                anyDenied = true;
                            }
                        }
                    }

                    // Whenever responses exist, the request's expiry is extended by
                    // Security.RequestAuthorisationExpiresAfterMins before the result is returned,
                    // whatever that result is.
                    if (anyDenied)
                        anyApproved = false;

                    // There are responses.
                    // Update request to prolong expiry.
                    request.UpdateExpiry(Security.RequestAuthorisationExpiresAfterMins);

                    // Check if we are approved or denied.
                    if (anyApproved)
                    {
                        // We are approved.
                        return AuthorisationStatus.NotRequired;
                    }
                    else
                    {
                        // We are not approved.
                        return AuthorisationStatus.Denied;
                    }
                }
                else
                {
                    // There are no responses, but there was a prior request.
                    return AuthorisationStatus.Pending;
                }
            }
        }

        /// <summary>
        /// Asks for a justification only when the container permissions include
        /// RequirePrivilegedJustification and the session cache has no registration for this pair.
        /// A missing cache counts as unregistered.
        /// </summary>
        private bool JustificationRequired()
        {
            // Check if the user has permission to display a password with justification.
            if ((this.UserPermission & ContainerPermission.RequirePrivilegedJustification) == ContainerPermission.RequirePrivilegedJustification)
            {
                JustificationCache cache = this.Builder.Session.GetSessionProperty<JustificationCache>("justification-cache");
                if (cache == null)
                {
                    // No cache exists. A justification is required.
                    return true;
                }

                if (!cache.IsRegistered(this.ContainerGuid, this.ComputerGuid))
                {
                    // The justification has not been cached; a justification is required.
                    return true;
                }
            }

            // A justification is not required.
            return false;
        }

        /// <summary>
        /// Renders the approval request form, used for both the Required and Denied outcomes so
        /// that a denied user can submit a new request. It submits by GET to reports.html with the
        /// c, d and m values plus the justification textarea named j.
        /// </summary>
        private void ShowAuthorisationForm(StringBuilder htmlBuilder)
        {
            using (Form form = new Form(htmlBuilder, new FormAttributes("passhist-authorisation-form", null, "reports.html")))
            {
                form.Method = Form.PostMethod.Get;
                form.Initialise();
                Input.Hidden(htmlBuilder, "c", "", this.ContainerGuid);
                Input.Hidden(htmlBuilder, "d", "", this.ComputerGuid);
                Input.Hidden(htmlBuilder, "m", "", this.IsSelfServiceRequest ? "1" : "0");

                using (Div authDescDiv = new Div(htmlBuilder))
                {
                    authDescDiv.Append("<p>" + this.Builder.GetLanguageString("passwordRead_Request_Desc") + "</p>");
                    authDescDiv.Append("<p>" + this.Builder.GetLanguageString("passwordRead_Request_Desc_2") + "</p>");
                }

                using (FormGroup fg = new FormGroup(htmlBuilder))
                {
                    // The label target matches the textarea id clph-ar-j, while the field itself
                    // is submitted under the name j.
                    fg.AddLabel("clph-ar-j", this.Builder.GetLanguageString("passwordRead_Request_Justification"));
                    fg.Initialise();
                    using (TextArea ta = new TextArea(htmlBuilder, new ComponentAttributes("clph-ar-j", "j")))
                    {
                        ta.MaxLength = 500;
                    }
                }

                using (Div buttonBox = new Div(htmlBuilder, new ComponentAttributes(null, null, "text-right")))
                {
                    using (Button btnSubmit = new Button(htmlBuilder, new ComponentAttributes("btn-ph-reqauth")))
                    {
                        btnSubmit.Type = Button.ButtonType.Submit;
                        btnSubmit.Attributes.Name = "btn-reqauth";
                        btnSubmit.Text = this.Builder.GetLanguageString("button_RequestAuthorisation");
                        btnSubmit.Icon = LineAwesomeIcon.History;
                        btnSubmit.Style = Button.ButtonStyle.Action;
                    }
                }
            }
        }

        /// <summary>
        /// Renders the justification form, which posts back to this page. Its textarea name,
        /// clpw-cjr-j, is the key ProcessPostAuthInputs looks for before calling
        /// recordJustification, so the two names must stay identical.
        /// </summary>
        private void ShowJustificationForm(StringBuilder htmlBuilder)
        {
            using (Form form = new Form(htmlBuilder, new FormAttributes("passhist-justification-form", null, "passwordhistory.html")))
            {
                form.Method = Form.PostMethod.Post;
                form.Initialise();
                Input.Hidden(htmlBuilder, "c", "", this.ContainerGuid);
                Input.Hidden(htmlBuilder, "d", "", this.ComputerGuid);
                Input.Hidden(htmlBuilder, "m", "", this.IsSelfServiceRequest ? "1" : "0");

                using (FormGroup fg = new FormGroup(htmlBuilder, new ComponentAttributes(null, null, "mt-0")))
                {
                    fg.AddLabel("clpw-cjr-j", this.Builder.GetLanguageString("newJustification_Request_Justification"), true);
                    fg.Initialise();
                    // The id and name are both clpw-cjr-j: the label targets the id, and
                    // recordJustification reads the posted value by name.
                    using (TextArea ta = new TextArea(htmlBuilder, new ComponentAttributes("clpw-cjr-j", "clpw-cjr-j")))
                    {
                        ta.MaxLength = 500;
                        ta.Required();
                    }
                }

                using (Div buttonBox = new Div(htmlBuilder, new ComponentAttributes(null, null, "text-right")))
                {
                    using (Button btnSubmit = new Button(htmlBuilder, new ComponentAttributes("btn-ph-reqauth")))
                    {
                        btnSubmit.Type = Button.ButtonType.Submit;
                        btnSubmit.Attributes.Name = "btn-reqjust"; // Posting this causes the POST section to check for the justification.
                        btnSubmit.Text = this.Builder.GetLanguageString("button_RecordJustification");
                        btnSubmit.Icon = LineAwesomeIcon.History;
                        btnSubmit.Style = Button.ButtonStyle.Action;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the whole page body and hands it to the template. The finally block adds the
        /// CONTENT section after any return or exception, and each early return inside the using
        /// blocks still disposes the open components.
        /// </summary>
        public override void BuildHTML()
        {
            StringBuilder htmlBuilder = new StringBuilder();
            try
            {
                // The block body is empty; the navbar is written by the component itself, with
                // Browse as the active page.
                using (MainNavbar navBar = new MainNavbar(htmlBuilder, this.Builder.Session, this.UserObject, MainNavbar.Pages.Browse))
                {
                }

                using (Main main = new Main(htmlBuilder, new ComponentAttributes(null, null, "container page-container box-shadow")))
                {
                    using (HeaderText h1 = new HeaderText(htmlBuilder, 1))
                    {
                        h1.Append("<i class=\"la la-history text-primary\"></i> " + this.Builder.GetLanguageString("pages_PasswordHistory_Title"));
                    }

                    using (Card rpCard = new Card(htmlBuilder))
                    {
                        // The gate order matters. Container membership is checked first, then the
                        // approval status unless the session timestamp is fresh, then the
                        // justification. Each failing gate writes its message and returns before
                        // the date form or the table.
                        rpCard.Initialise();
                        // First check list of devices to ensure this device still resides within the container.

                        if (!this.CheckContainerInformation())
                        {
                            // Not in container
                            using (HeaderText hInvalidRequest = new HeaderText(htmlBuilder, 3))
                            {
                                hInvalidRequest.Append(this.Builder.GetLanguageString("passwordHistory_InvalidRequest"));
                            }

                            using (Paragraph pInvalidInputs = new Paragraph(htmlBuilder))
                            {
                                pInvalidInputs.Append(this.Builder.GetLanguageString("passwordHistory_InvalidRequest_Desc"));
                            }

                            return;
                        }

                        // Handle permissions for regular, or self-service
                        try
                        {
                            // A fresh timestamp from registerAuthorisation skips both the approval
                            // and the justification checks for this pair.
                            if (!this.alreadyAuthorised())
                            {
                                AuthorisationStatus authStatus = this.authorisationRequired();
                                // Denied shows the denial heading plus a new request form, Pending
                                // shows only a waiting message, and Required shows the request
                                // form. NotRequired falls through to the justification check.
                                if (authStatus == AuthorisationStatus.Denied)
                                {
                                    // Authorisation Denied
                                    using (HeaderText hAuthorisation = new HeaderText(htmlBuilder, 3))
                                    {
                                        hAuthorisation.Append(this.Builder.GetLanguageString("passwordRead_Request_Denied"));
                                    }

                                    this.ShowAuthorisationForm(htmlBuilder);
                                    return;
                                }
                                else if (authStatus == AuthorisationStatus.Pending)
                                {
                                    using (HeaderText hAuthorisation = new HeaderText(htmlBuilder, 3))
                                    {
                                        hAuthorisation.Append(this.Builder.GetLanguageString("passwordHistory_AuthorisationRequired"));
                                    }

                                    using (Paragraph pInvalidInputs = new Paragraph(htmlBuilder))
                                    {
                                        pInvalidInputs.Append(this.Builder.GetLanguageString("passwordHistory_AuthorisationRequired_Desc"));
                                    }
                                    return;
                                }
                                else if (authStatus == AuthorisationStatus.Required)
                                {
                                    this.ShowAuthorisationForm(htmlBuilder);
                                    return;
                                }

                                // Check if the user needs to provide a justification, then check if they have.
                                if (this.JustificationRequired())
                                {
                                    // We need the user to enter a justification.
                                    this.ShowJustificationForm(htmlBuilder);
                                    return;
                                }
                            }
                        }
                        catch (System.AccessViolationException)
                        {
                            // This exception should only be caused by the authorisation process when permission to the resource is denied.
                            using (Paragraph pAuthDeniedDeniedMessage = new Paragraph(htmlBuilder))
                            {
                                // authorisationRequired throws this when the user's container
                                // permissions grant no password reading on the regular route.
                                pAuthDeniedDeniedMessage.Append(this.Builder.GetLanguageString("label_PermissionDenied_NoAccessToResource"));
                            }
                            return;
                        }

                        // Register that the authorisation request took place, so the authorisation responses are cached for a short time.
                        this.registerAuthorisation();


                        // The date-range form sends c and d as hidden fields along with the dates,
                        // so the request keeps the same computer and container. The values are
                        // HTML-encoded because they come straight from the query.
                        using (Form frmRef = new Form(htmlBuilder, new FormAttributes(null, null, null, "form-inline align-items-end pb-4")))
                        {
                            frmRef.Method = Form.PostMethod.Post;
                            frmRef.Initialise();

                            // Next we output the reference information form.
                            frmRef.Append("<input type=\"hidden\" name=\"c\" value=\"" + System.Net.WebUtility.HtmlEncode(this.ContainerGuid) + "\">");
                            frmRef.Append("<input type=\"hidden\" name=\"d\" value=\"" + System.Net.WebUtility.HtmlEncode(this.ComputerGuid) + "\">");

                            using (FormGroup fgStart = new FormGroup(htmlBuilder))
                            {
                                using (Label lStart = new Label(htmlBuilder, "ph-start"))
                                {
                                    lStart.Required();
                                    lStart.Append(this.Builder.GetLanguageString("passwordHistory_StartDate"));
                                }
                                using (Input inStart = new Input(htmlBuilder, Input.InputType.Date, new ComponentAttributes("ph-start", "start")))
                                {
                                    inStart.Required();
                                    // The start picker allows dates from CacheDevicePasswords + 1
                                    // days back up to today, the same offset used for the default
                                    // start. These bounds are HTML attributes only;
                                    // ProcessPostAuthInputs does not clamp the posted start value
                                    // to them.
                                    DateTime minDate = DateTime.UtcNow.AddDays(0 - (ActiveDirectory.CacheDevicePasswords + 1));
                                    inStart.Attributes.AddCustomAttribute("min", minDate.ToString("yyyy-MM-dd"));
                                    inStart.Attributes.AddCustomAttribute("max", DateTime.UtcNow.ToString("yyyy-MM-dd"));
                                    inStart.Value = this.StartDate.ToString("yyyy-MM-dd");
                                }
                            }

                            using (FormGroup fgEnd = new FormGroup(htmlBuilder))
                            {
                                using (Label lEnd = new Label(htmlBuilder, "ph-end"))
                                {
                                    lEnd.Append(this.Builder.GetLanguageString("passwordHistory_EndDate"));
                                }
                                using (Input inEnd = new Input(htmlBuilder, Input.InputType.Date, new ComponentAttributes("ph-end", "end")))
                                {
                                    // The end picker's minimum is one day later than the start
                                    // picker's, CacheDevicePasswords days back. The end field is
                                    // optional and stays blank when EndDate is null.
                                    DateTime minDate = DateTime.UtcNow.AddDays(0 - (ActiveDirectory.CacheDevicePasswords));
                                    inEnd.Attributes.AddCustomAttribute("min", minDate.ToString("yyyy-MM-dd"));
                                    inEnd.Attributes.AddCustomAttribute("max", DateTime.UtcNow.ToString("yyyy-MM-dd"));
                                    if (this.EndDate.HasValue)
                                        inEnd.Value = this.EndDate.Value.ToString("yyyy-MM-dd");
                                }
                            }

                            using (Button btnRefresh = new Button(htmlBuilder))
                            {
                                btnRefresh.Type = Button.ButtonType.Submit;
                                btnRefresh.Style = Button.ButtonStyle.Action;
                                btnRefresh.Icon = LineAwesomeIcon.Redo;
                                btnRefresh.Text = this.Builder.GetLanguageString("button_Refresh");
                            }
                        }

                        // Now display the table containing history
                        long historyCount = DeviceCache.CountDeviceHistory(this.ComputerGuid, this.StartDate, this.EndDate);
                        // The count and the page use the same computer and date range. The count
                        // drives pagination, while the page is fetched from StartIndex with
                        // MaxResults as the limit.
                        IReadOnlyList<DeviceCache> history = DeviceCache.GetDeviceHistory(this.ComputerGuid, this.StartDate, this.EndDate, this.StartIndex, this.MaxResults);

                        // Logging both the returned and total counts with the offset records
                        // exactly which slice of the history was shown.
                        Log.Write($"Password history for computer {this.ComputerGuid} in container {this.ContainerGuid}. Retrieved {history.Count} of {historyCount} entries (starting at {this.StartIndex}).");
                        using (Table ps = new Table(htmlBuilder, new ComponentAttributes(null, null, "table-2-col-50")))
                        {
                            ps.IncludeOverlay = true;
                            using (Row rtmp = ps.AddHeader())
                            {
                                using (Cell ct = rtmp.InitialiseCell())
                                {
                                    ct.Append(this.Builder.GetLanguageString("passwordRead_History_Date"));
                                    using (ToolTip tipDate = new ToolTip(htmlBuilder, new ComponentAttributes(null, null, "ml-2")))
                                    {
                                        tipDate.Icon = LineAwesomeIcon.InfoCircle;
                                        tipDate.ToolTipText = this.Builder.GetLanguageString("passwordHistory_Date_Tooltip");
                                    }
                                }
                                using (Cell ct = rtmp.InitialiseCell())
                                {
                                    ct.Append(this.Builder.GetLanguageString("passwordRead_History_Password"));
                                }
                            }

                            if (history.Count > 0)
                            {
                                for (int i = 0; i < history.Count; i++)
                                {
                                    Row row = ps.AddRow();
                                    // Only the first row of the first page is labelled current, so
                                    // later pages never show that label. That row is also marked
                                    // expired when its timestamp lies in the past, compared in UTC
                                    // before conversion to local time for display.
                                    if (this.StartIndex == 0 && i == 0)
                                    {
                                        // First row
                                        row.AddCell(history[i].Timestamp.ToLocalTime().ToFormattedDateTime(true) + " <span class=\"text-small text-primary\">" + this.Builder.GetLanguageString("label_Current") + "</span>" + (history[i].Timestamp < DateTime.UtcNow ? " <span class=\"text-small text-danger\">(" + this.Builder.GetLanguageString("label_Expired") + ")</span>" : ""));
                                        // The password cell shows the passwordRead_Trial language
                                        // string in every row; the history entries supply only the
                                        // timestamp.
                                        row.AddCell(this.Builder.GetLanguageString("passwordRead_Trial"), new ComponentAttributes(null, null, "password-font"));
                                    }
                                    else
                                    {
                                        row.AddCell(history[i].Timestamp.ToLocalTime().ToFormattedDateTime(true));
                                        row.AddCell(this.Builder.GetLanguageString("passwordRead_Trial"), new ComponentAttributes(null, null, "password-font"));
                                    }
                                }
                            }
                            else
                            {
                                // With no rows, three empty two-column rows keep the table's
                                // shape, and an overlay shows the no-history message.
                                ps.AddEmptyRows(3, 2);
                                ps.DisplayOverlay = true;
                                using (Div overlayDiv = new Div(ps.OverlayBuilder, new ComponentAttributes(null, null, "text-center")))
                                {
                                    using (HeaderText overlayText = new HeaderText(ps.OverlayBuilder, 2))
                                    {
                                        overlayText.Append(this.Builder.GetLanguageString("passwordRead_History_NoHistory"));
                                    }
                                }
                            }
                        }

                        // Pagination appears only when more entries exist than were returned.
                        // Example: 120 entries, results 50 and index 0 give 50 rows plus links. An
                        // index past the end returns 0 rows while the count is still positive, so
                        // both the empty overlay and the links are shown.
                        if (historyCount > history.Count)
                        {
                            // Pagination
                            using (Pagination passwordHistoryPagination = new Pagination(htmlBuilder, this.StartIndex, this.MaxResults, historyCount))
                            {
                                // The start and limit names match the index and results values
                                // that ProcessPreAuthInputs reads. c, d, start and end are carried
                                // along so the next page keeps the same computer and date range.
                                passwordHistoryPagination.StartProperty = "index";
                                passwordHistoryPagination.LimitProperty = "results";
                                passwordHistoryPagination.Align = Alignment.Center;
                                passwordHistoryPagination.PageURL = "passwordhistory.html";
                                passwordHistoryPagination.AddProperty("c", this.ContainerGuid);
                                passwordHistoryPagination.AddProperty("d", this.ComputerGuid);
                                passwordHistoryPagination.AddProperty("start", this.StartDate.ToString("yyyy-MM-dd"));
                                // The end value is added only when set, so a link never sends an
                                // empty end value.
                                if (this.EndDate != null)
                                    passwordHistoryPagination.AddProperty("end", ((DateTime)this.EndDate).ToString("yyyy-MM-dd"));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown; the partially built markup is still emitted
                // by the finally block.
                Log.WriteException("Exception in Password History page.", e);
            }
            finally
            {
                this.AddPageSection("<!--CONTENT-->", htmlBuilder.ToString(), true);
            }
        }
    }
}
