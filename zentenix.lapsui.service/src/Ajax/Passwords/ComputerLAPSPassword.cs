/*
 * Builds the modal that reads a computer's LAPS password from Active Directory or from Microsoft
 * Entra, chosen by the flags in the posted ComputerPostInfo. That post info is loaded in
 * ProcessPreAuthInputs, and both Authorized and InitButtons rely on it. InitButtons may add a
 * bottom-left expire button, which WriteBody later disables or removes. WriteBody fills the shared
 * Hostname, AccountName, Password and Expiry fields through out parameters, then records the read
 * in history and may cache it. For AD reads it can also schedule an automatic reset, before
 * rendering the tabs, the history table and the expiry line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.http.Components.Table;
using zentenix.http.Components.Forms;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Components.Icons;
using zentenix.log;

using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.configuration;
using zentenix.lapsui.entra;
using zentenix.lapsui.service.Utilities;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Ajax.Passwords
{
    /// <summary>
    /// Registers this window as the dynamic resource computer-lpass.html.
    /// </summary>
    [DResourceAttr("computer-lpass.html", 1, 1)]
    class ComputerLAPSPassword : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Entra requests have no AD container path, so this name stands in for the container
        /// DistinguishedName and for the history log's container.
        /// </summary>
        private const string ENTRA_SELF_SERVICE_VIRTUAL_CONTAINER_NAME = "Microsoft Entra Self-Service";

        /// <summary>
        /// Starts at MinValue and is set by the read. A successful automatic reset later overwrites
        /// it with UtcNow plus the offset.
        /// </summary>
        DateTime Expiry = DateTime.MinValue;

        /// <summary>
        /// Loaded only for AD self-service requests. When it is non-null, the self-service reset
        /// offset is used instead of the normal one.
        /// </summary>
        db.LAPSDB.UserSettings.SelfService SelfServiceComputer;

        StringBuilder notificationMessages = new StringBuilder();

        bool ManagedByAccess;
        bool OwnerAccess;

        /// <summary>
        /// These three fields are filled through out parameters by GetPasswordFromAD or
        /// GetPasswordFromEntra in WriteBody.
        /// </summary>
        string Hostname;
        string AccountName;
        string Password;

        /// <summary>
        /// Null when no cached post info matches. Authorized then fails, and InitButtons adds no
        /// button.
        /// </summary>
        ComputerPostInfo computerInfo;

        AuthorisationRequest.RequestType authReqType;

        public ComputerLAPSPassword() : base("modal-laps-comp", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("computerLAPS_Title");
            if (Customisation.UseLargePasswordModal)
            {
                LargeModal = true;
            }
        }

        public override void ProcessPreAuthInputs()
        {
            // Passes the request data, the AccessGranted status and the session user to the cache
            // lookup. Authorized reads the result, so this must run before it.
            computerInfo = ComputerPostInfoCache.GetByPostId(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AccessGranted, Builder.Session.UserID, false);
        }

        public override bool Authorized()
        {
            // The base check runs first so that a missing or expired session is logged separately
            // from a bad request.
            if (!base.Authorized())
            {
                Log.Write("Permission denied to LAPS password dialog: not logged in or session timed out.", LogCat.INFO);
                return false;
            }

            if (computerInfo == null)
            {
                Log.Write("Computer LAPS Password modal called without computer information in the request.", LogCat.ERROR);
                return false;
            }

            // The expire button built in InitButtons posts the same post info with
            // PasswordResetRequest added. That flag keeps a reset post from opening this read
            // dialog.
            if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest)
            {
                Log.Write("Permission denied to LAPS password dialog: request is for a password reset, not a read. Computer: {0}, User: {1}.", LogCat.ERROR, new object[] { computerInfo.ComputerGUID, computerInfo.UserID });
                return false;
            }

            // A request whose status is not AccessGranted is refused without a log entry.
            if (computerInfo.UPStatus != ComputerPostInfo.UserPasswordStatus.AccessGranted)
            {
                return false;
            }

            return true;
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            if (computerInfo == null)
            {
                return;
            }

            // Entra devices get no expire button, because the expiry path here uses only AD calls.
            if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra) == ComputerPostInfo.RequestFlags.Entra)
            {
                return;
            }

            // The user's container permission needs at least one of the two expire bits. With
            // neither bit set, both masked values differ from their flags and the method returns
            // before building the button.
            if (((long)computerInfo.UserContainerPermission & (long)LAPSDB.Links.ContainerPermission.ExpirePasswords) != (long)LAPSDB.Links.ContainerPermission.ExpirePasswords
                && ((long)computerInfo.UserContainerPermission & (long)LAPSDB.Links.ContainerPermission.ExpirePasswordWithAuthorisation) != (long)LAPSDB.Links.ContainerPermission.ExpirePasswordWithAuthorisation)
            {
                return;
            }

            string resetPasswordId = "btn-reset-pw";
            string resetPasswordText = Builder.GetLanguageString("button_ExpirePassword");

            // Allowing an expiry time, either globally or by user setting, changes only the button
            // ID to btn-reset-pw-dt. The text stays the same.
            if (ActiveDirectory.GlobalAllowExpiryTime || ((UserObject.Settings & User.UserSetting.AllowExpiryTime) == User.UserSetting.AllowExpiryTime))
            {
                resetPasswordId = "btn-reset-pw-dt";
                resetPasswordText = Builder.GetLanguageString("button_ExpirePassword");
            }

            Button expireButton = new Button(Builder.HTMLContent, new ComponentAttributes(resetPasswordId, resetPasswordId))
            {
                Type = Button.ButtonType.Button,
                Text = resetPasswordText,
                Icon = LineAwesomeIcon.Sync,
                Style = Button.ButtonStyle.Outline_Primary
            };
            // The container identifier and hostname are HTML-encoded for use as attribute values.
            // The GUID is written unchanged.
            expireButton.Attributes.AddCustomAttribute("data-container", computerInfo.ContainerIdentifier.HTMLEncode());
            expireButton.Attributes.AddCustomAttribute("data-computer", computerInfo.ComputerGUID);
            expireButton.Attributes.AddCustomAttribute("data-hostname", computerInfo.Hostname.HTMLEncode());
            // Copies the request's flags and adds the reset flag. For example, SelfServiceRequest
            // becomes SelfServiceRequest|PasswordResetRequest, which is posted as its integer
            // value in data-mode.
            ComputerPostInfo.RequestFlags resetModeFlags = computerInfo.Mode;
            resetModeFlags |= ComputerPostInfo.RequestFlags.PasswordResetRequest;
            expireButton.Attributes.AddCustomAttribute("data-mode", ((int)resetModeFlags).ToString());

            // The bottom-left slot is the one that disableExpireButton and removeExpireButton look
            // up later.
            SetButton(DynamicBootstrapWindow.ButtonSlot.Bottom_Left, expireButton);
        }

        /// <summary>
        /// Looks up the computer by GUID under the container's distinguished name. The out values
        /// are set to empty strings and MinValue first, so a caller sees defined values even when
        /// the lookup fails or throws. Exceptions are logged with the container GUID and returned
        /// as false.
        /// </summary>
        internal static bool GetPasswordFromAD(ADContainer container, string computerGuid, out string hostname, out string accountName, out string password, out DateTime expiry)
        {
            hostname = "";
            accountName = "";
            password = "";
            expiry = DateTime.MinValue;

            DomainQueryConfig domainQueryConfig = ActiveDirectory.DomainComputerQueryConfig();
            try
            {
                if (DomainComputer.GetComputerLAPSPasswordAndExpiryByPath(computerGuid, container.DistinguishedName, out hostname, out accountName, out password, out expiry, domainQueryConfig))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting details of computer with GUID {0} in container {1}.", ex, new object[] { computerGuid, container.GUID });
                return false;
            }
            finally
            {
                domainQueryConfig = null;
            }
        }

        /// <summary>
        /// Reads a device's Entra credentials for a tenant given by its database ID. It returns
        /// false if there is no connector, no device data or an exception. It returns true even
        /// when no credentials come back, leaving credentials as an empty list, so callers must
        /// check Count before indexing.
        /// </summary>
        internal static bool GetPasswordFromEntra(long groupTenantDbId, string deviceId, out string hostname, out DateTime? nextExpiry, out IReadOnlyList<EntraDeviceCredentialsItem> credentials)
        {
            hostname = "";
            nextExpiry = null;
            credentials = new List<EntraDeviceCredentialsItem>();

            try
            {
                EntraConnector connector = EntraConnector.GetConnector<EntraConnector>(groupTenantDbId);

                if (connector == null)
                {
                    Log.Write($"Failed to get Entra Connector to tenant with ID {groupTenantDbId}.", LogCat.ERROR);
                    return false;
                }

                // The global property-list and expand settings are copied onto the connector
                // before GetDeviceCredentials, so that request is made with them.
                connector.LocalCredentialsExplicitPropertyList = GlobalEntraSettings.LocalCredentialsExplicitPropertyList;
                connector.LocalCredentialsExpand = GlobalEntraSettings.LocalCredentialsExpand;
                connector.LocalCredentialsExpandExplicit = GlobalEntraSettings.LocalCredentialsExpandExplicit;

                EntraDeviceCredentials deviceInfo = connector.GetDeviceCredentials(deviceId, deviceId);
                if (deviceInfo == null)
                {
                    Log.Write("No device information returned from Entra for device " + deviceId + ".", LogCat.WARNING);
                    return false;
                }

                hostname = deviceInfo.Hostname;
                nextExpiry = deviceInfo.RefreshDateTime;
                // The empty list from the start is kept when Entra returns null or no items, so
                // credentials is never null here.
                if (deviceInfo.Credentials != null && deviceInfo.Credentials.Count > 0)
                {
                    credentials = deviceInfo.Credentials;
                }
                else
                {
                    Log.Write("No device credentials returned from Entra for device " + deviceId + ".", LogCat.WARNING);
                }

                // A missing credential list is only logged as a warning, and the read still
                // reports success.
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting Entra Device credentials.", ex);
                return false;
            }
        }

        /// <summary>
        /// Resolves the tenant from the container's Entra group and refuses devices outside that
        /// container before delegating to the tenant-ID overload. Any exception is logged and
        /// turned into false.
        /// </summary>
        internal static bool GetPasswordFromEntra(ADContainer container, string deviceId, out string hostname, out DateTime? nextExpiry, out IReadOnlyList<EntraDeviceCredentialsItem> credentials)
        {
            hostname = "";
            nextExpiry = null;
            credentials = new List<EntraDeviceCredentialsItem>();

            try
            {
                long entraTenantDbId = EntraGroup.GetGroupTenantDbId(container.ContainerID);
                // Zero or a negative ID means no tenant is linked to the container's group.
                if (entraTenantDbId <= 0)
                {
                    Log.Write($"Entra Tenant not found for container {container.DistinguishedName}.", LogCat.ERROR);
                    return false;
                }

                // A device outside the posted group is not read.
                if (!DeviceInContainer(entraTenantDbId, container, deviceId))
                {
                    return false;
                }

                return GetPasswordFromEntra(entraTenantDbId, deviceId, out hostname, out nextExpiry, out credentials);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting Entra Device credentials.", ex);
                return false;
            }
        }

        /// <summary>
        /// True unless the container is an Entra group of which the device (by object ID or device
        /// ID, as the group's list gives it) is not a member.
        /// </summary>
        internal static bool DeviceInContainer(long tenantDbId, ADContainer container, string deviceId)
        {
            // The || short-circuits, so for a container of any other type this returns true
            // without fetching a connector. For an Entra group, the posted ID matches if it equals
            // either the member's ID or its DeviceId, ignoring case.
            return container.ContainerType != ADContainer.ContainerTypeValue.EntraGroup ||
                ((EntraGroupsConnector)EntraConnector.GetConnector<EntraGroupsConnector>(tenantDbId)).GetGroupDevices(container.GUID, null, false)
                    .Any(m => deviceId.Equals(m.ID, StringComparison.InvariantCultureIgnoreCase) || deviceId.Equals(m.DeviceId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Keeps the expire button visible but disabled, with the reason as its title tooltip. It
        /// does nothing when InitButtons added no button.
        /// </summary>
        private void disableExpireButton(string reason)
        {
            if (Buttons.ContainsKey(ButtonSlot.Bottom_Left))
            {
                Buttons[ButtonSlot.Bottom_Left].Attributes.Disable();
                Buttons[ButtonSlot.Bottom_Left].Attributes.Title = reason;
            }
        }

        /// <summary>
        /// Used after a body error, so the dialog no longer offers to expire a password it could
        /// not show.
        /// </summary>
        private void removeExpireButton()
        {
            if (Buttons.ContainsKey(ButtonSlot.Bottom_Left))
            {
                ClearButton(ButtonSlot.Bottom_Left);
            }
        }

        protected override void WriteBody()
        {
            try
            {
                ADContainer container = new ADContainer();
                // With ComputerGUIDOnly set, the container is not loaded and stays a new
                // ADContainer. Its ContainerID then gates the tenant fallback, notifications and
                // caching further down.
                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.ComputerGUIDOnly) != ComputerPostInfo.RequestFlags.ComputerGUIDOnly && !container.LoadByGUID(computerInfo.ContainerIdentifier, false))
                {
                    throw new LanguageException("passwordRead_ContainerNotFound");
                }

                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra) == ComputerPostInfo.RequestFlags.Entra)
                {
                    container.DistinguishedName = ENTRA_SELF_SERVICE_VIRTUAL_CONTAINER_NAME;
                }

                // Starts as an empty list so the later Count checks also work for AD reads, which
                // never fill it.
                IReadOnlyList<EntraDeviceCredentialsItem> entraDeviceCreds = new List<EntraDeviceCredentialsItem>();

                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra) == ComputerPostInfo.RequestFlags.Entra)
                {
                    // A missing tenant is resolved in order. If exactly one tenant exists, it is
                    // used. Otherwise the tenant is taken from the loaded container's group.
                    // Otherwise the read fails as self-service with no tenant.
                    if (computerInfo.TenantID <= 0)
                    {
                        Log.Write("Entra tenant isn't set for Entra device " + computerInfo.Hostname + ". Checking if we can use a default value.", LogCat.INFO);
                        if (EntraTenant.CountTenants() == 1)
                        {
                            // CountTenants returned 1, so FirstOrDefault yields that tenant. A TID
                            // of zero or less is still treated as no tenant.
                            computerInfo.TenantID = EntraTenant.GetAllTenants().FirstOrDefault().TID;

                            if (computerInfo.TenantID > 0)
                            {
                                Log.Write($"Using tenant with ID {computerInfo.TenantID}.", LogCat.INFO);
                            }
                            else
                            {
                                Log.Write("No Entra Tenants found.", LogCat.INFO);
                                throw new LanguageException("passwordRead_EntraTenantNoneFound");
                            }
                        }
                        else if (container.ContainerID > 0)
                        {
                            computerInfo.TenantID = EntraGroup.GetGroupTenantDbId(container.ContainerID);
                            if (computerInfo.TenantID <= 0)
                            {
                                Log.Write($"Entra Tenant not found for container {container.DistinguishedName}.", LogCat.ERROR);
                                throw new LanguageException("passwordRead_EntraTenantNotFound", container.DistinguishedName);
                            }
                        }
                        else
                        {
                            Log.Write($"Entra Tenant not found for Self-Service owned device.", LogCat.ERROR);
                            throw new LanguageException("passwordRead_EntraTenantNotFound", "Self-Service");
                        }
                    }

                    // A device outside the posted group is not read.
                    if (!DeviceInContainer(computerInfo.TenantID, container, computerInfo.ComputerGUID))
                    {
                        throw new LanguageException("passwordRead_ComputerNotFound");
                    }

                    DateTime? nextExpiry = null;
                    // Only the first credential supplies the account and password. Expiry prefers
                    // Entra's refresh time and otherwise falls back to that credential's backup
                    // time.
                    if (GetPasswordFromEntra(computerInfo.TenantID, computerInfo.ComputerGUID, out Hostname, out nextExpiry, out entraDeviceCreds))
                    {
                        if (entraDeviceCreds != null && entraDeviceCreds.Count > 0)
                        {
                            AccountName = entraDeviceCreds[0].AccountName;
                            Password = entraDeviceCreds[0].ReadPassword(GlobalEntraSettings.PasswordCharacterEncoding);
                            Expiry = nextExpiry.HasValue ? nextExpiry.Value : entraDeviceCreds[0].BackupDateTime;
                        }
                    }
                    else
                    {
                        throw new LanguageException("passwordRead_ComputerNotFound");
                    }
                }
                else
                {
                    // The AD read writes straight into the shared fields. A false result means the
                    // computer was not found under the container.
                    if (!GetPasswordFromAD(container, computerInfo.ComputerGUID, out Hostname, out AccountName, out Password, out Expiry))
                    {
                        throw new LanguageException("passwordRead_ComputerNotFound");
                    }
                }

                // An empty or whitespace password first adds the explanatory paragraph. The
                // exception then adds the second paragraph and removes the expire button.
                if (string.IsNullOrWhiteSpace(Password))
                {
                    AddParagraph(Builder.GetLanguageString("passwordRead_PasswordNotFound_1"));
                    throw new LanguageException("passwordRead_PasswordNotFound_2");
                }

                // Entra reads are logged against the virtual container name. AD reads are logged
                // against the container path and also send a notification, but only when the
                // container has a database ID.
                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra) == ComputerPostInfo.RequestFlags.Entra)
                {
                    HistoryLog.Insert(HistoryAction.Read, Builder.Session.UserID, Language.GetSystemString("historyLog_Event_ReadPassword"), Hostname, ENTRA_SELF_SERVICE_VIRTUAL_CONTAINER_NAME);
                }
                else
                {
                    HistoryLog.Insert(HistoryAction.Read, Builder.Session.UserID, Language.GetSystemString("historyLog_Event_ReadPassword"), Hostname, container.DistinguishedNameToPath());

                    if (container != null && container.ContainerID > 0)
                    {
                        NotificationAction.Read(Builder.Session.UserID, container.ContainerID, Hostname);
                    }
                }

                // Caching needs the setting enabled and a container with a database ID, so a
                // request without a loaded container is never cached.
                if (ActiveDirectory.CacheDevicePasswords > 0 && container.ContainerID > 0)
                {
                    DeviceCache.Insert(computerInfo.ComputerGUID, Expiry, Password, Hostname, container.DistinguishedName);
                }

                // Automatic reset is done only for AD computers, because it uses DomainComputer
                // calls.
                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.Entra) != ComputerPostInfo.RequestFlags.Entra)
                {
                    // A self-service owner's read takes the self-service offset.
                    if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.SelfServiceRequest) == ComputerPostInfo.RequestFlags.SelfServiceRequest)
                    {
                        SelfServiceComputer = db.LAPSDB.UserSettings.SelfService.GetSelfServiceComputerForUserWithContainerGUID(Builder.Session.UserID, computerInfo.ComputerGUID, container.GUID);
                    }
                    // The offset is in minutes, as AddMinutes below shows. For example, with an
                    // offset of 60, a successful expire sets Expiry to UtcNow plus 60 minutes, and
                    // the expiry line shows that time. Zero or less skips the reset.
                    int expiryOffset = (SelfServiceComputer == null) ? Security.AutoResetAfterAccess : Security.AutoResetAfterAccessSelfService;
                    if (expiryOffset > 0)
                    {
                        DomainQueryConfig domainQueryConfig = ActiveDirectory.DomainComputerQueryConfig();
                        try
                        {
                            string computerDistinguishedName;
                            string computerSAMAccountName;
                            if (DomainComputer.GetComputerDetailsByGUID(computerInfo.ComputerGUID, container.DistinguishedName, out computerDistinguishedName, out computerSAMAccountName, domainQueryConfig))
                            {
                                // The password is expired through the sAMAccountName found by
                                // GUID. Any failure is only logged, and the dialog still renders
                                // with the expiry from the read.
                                if (DomainComputer.ExpireComputerPassword(computerSAMAccountName, expiryOffset, domainQueryConfig))
                                {
                                    Log.Write($"Computer {computerSAMAccountName} automatic password reset scheduled for {expiryOffset} minutes.", LogCat.WARNING);
                                    Expiry = DateTime.UtcNow.AddMinutes(expiryOffset);
                                }
                                else
                                {
                                    Log.Write($"Computer {computerSAMAccountName} failed automatic password reset.", LogCat.ERROR);
                                }
                            }
                            else
                            {
                                Log.Write("Failed to find computer to schedule automatic password reset.", LogCat.ERROR);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception performing automatic password expiration.", ex);
                        }
                        finally
                        {
                            domainQueryConfig = null;
                        }
                    }
                }

                // A history tab is shown when device caching is on, even if the cache is empty, or
                // when Entra returned credentials.
                bool includeHistory = false;

                IReadOnlyList<DeviceCache> passwordHistory = new List<DeviceCache>();
                if (ActiveDirectory.CacheDevicePasswords > 0)
                {
                    // Fetches up to five cached entries. The customisation flag decides whether
                    // the current password is among them.
                    passwordHistory = DeviceCache.GetDeviceHistory(computerInfo.ComputerGUID, 5, Customisation.ShowCurrentPasswordInModalHistory);
                    includeHistory = true;
                }
                else if (entraDeviceCreds.Count > 0)
                {
                    includeHistory = true;
                }

                if (!string.IsNullOrWhiteSpace(Customisation.CustomMessagePasswordModal))
                {
                    AddParagraph(Customisation.CustomMessagePasswordModal.HTMLEncode());
                }

                // Without an account name, one paragraph with a margin names the host. With one,
                // the host line loses its margin so the bold account name sits directly below it.
                if (string.IsNullOrWhiteSpace(AccountName))
                {
                    AddParagraph(Builder.GetLanguageString("passwordRead_CurrentPassword"), Hostname.HTMLEncode());
                }
                else
                {
                    AddParagraphNoMargin(Builder.GetLanguageString("passwordRead_CurrentPassword"), Hostname.HTMLEncode());
                    AddParagraph(Builder.GetLanguageString("passwordRead_AccountName"), "<strong>" + AccountName.HTMLEncode() + "</strong>");
                }

                using (Div paneContainer = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "tab-card")))
                {
                    // The tab strip is written only when there is more than the plain-text pane.
                    // The panes themselves are always written below.
                    if (Customisation.PhoneticAlphabet != null || includeHistory)
                    {
                        using (TabControl tabs = new TabControl(Builder.HTMLContent, new ComponentAttributes("tab-admin-pass")))
                        {
                            tabs.AddPreLoadedTab(null, "pane-admin-pass", LineAwesomeIcon.Key, true, Builder.GetLanguageString("passwordRead_PlainText"));
                            if (Customisation.PhoneticAlphabet != null)
                            {
                                tabs.AddPreLoadedTab(null, "pane-phonetic", LineAwesomeIcon.BookOpen, false, Builder.GetLanguageString("passwordRead_Phonetic"));
                            }
                            if (includeHistory)
                            {
                                tabs.AddPreLoadedTab(null, "pane-historic", LineAwesomeIcon.History, false, Builder.GetLanguageString("passwordRead_History"));
                            }
                        }
                    }

                    // This localized string is the text placed in the password div, the clipboard
                    // attribute, the phonetic pane and every history cell.
                    string passwordTrialString = Builder.GetLanguageString("passwordRead_Trial");

                    using (TabContent contents = new TabContent(Builder.HTMLContent, new ComponentAttributes(null, null, "password-container box-shadow mb-1")))
                    {
                        using (contents.AddPane("pane-admin-pass", true))
                        {
                            using (Div admPassword = new Div(Builder.HTMLContent, new ComponentAttributes("admin-pass", null, "password")))
                            {
                                admPassword.Append(passwordTrialString);
                            }

                            using (Anchor copyToClipboard = new Anchor(Builder.HTMLContent, "#", LineAwesomeIcon.Clipboard, new ComponentAttributes(null, null, "btn btn-sm btn-block copy-to-clip")))
                            {
                                // The clipboard control targets the admin-pass div and also
                                // carries the same text in data-clipboard-text.
                                copyToClipboard.Attributes.AddCustomAttribute("data-clipboard-target", "#admin-pass");
                                copyToClipboard.Attributes.AddCustomAttribute("data-clipboard-text", passwordTrialString);
                                copyToClipboard.Append(Builder.GetLanguageString("passwordRead_CopyToClipboard"));
                            }
                        }

                        if (Customisation.PhoneticAlphabet != null)
                        {
                            using (contents.AddPane("pane-phonetic", false))
                            {
                                using (Div phoneticTitle = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-center h5 pt-3 pb-3 password")))
                                {
                                    phoneticTitle.Append(passwordTrialString);
                                }

                                using (Div phonetic = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "phonetic-password")))
                                {
                                    // The phonetic pane is built from the localized string again,
                                    // through PasswordToPhonetic.
                                    phonetic.Append(PasswordToPhonetic(Builder.GetLanguageString("passwordRead_Trial")));
                                }
                            }
                        }
                        
                        if (includeHistory)
                        {
                            using (contents.AddPane("pane-historic", false))
                            {
                                using (Table table = new Table(Builder.HTMLContent))
                                {
                                    table.IncludeOverlay = true;
                                    table.OverlayClass = "password-history-list";
                                    table.AddHeader(null, Builder.GetLanguageString("passwordRead_History_Date"), Builder.GetLanguageString("passwordRead_History_Password"));

                                    // Entra credentials take precedence over cached history. Each
                                    // one gives a row dated by its backup time in local time.
                                    if (entraDeviceCreds.Count > 0)
                                    {
                                        foreach(EntraDeviceCredentialsItem credential in entraDeviceCreds)
                                        {
                                            Row tableRow = table.AddRow();
                                            tableRow.AddCell(ConfigHelpers.ToFormattedDateTime(credential.BackupDateTime.ToLocalTime(), true));
                                            tableRow.AddCell(passwordTrialString, new ComponentAttributes(null, null, "password-font"));
                                        }
                                    }
                                    else if (passwordHistory.Count > 0)
                                    {
                                        foreach (DeviceCache dc in passwordHistory)
                                        {
                                            Row tableRow = table.AddRow();
                                            tableRow.AddCell(ConfigHelpers.ToFormattedDateTime(dc.Timestamp.ToLocalTime(), true));
                                            tableRow.AddCell(passwordTrialString, new ComponentAttributes(null, null, "password-font"));
                                        }
                                    }
                                    else
                                    {
                                        // With nothing to list, placeholder rows are written and
                                        // the overlay shows the no-history heading over them.
                                        table.AddEmptyRows(3, 2);

                                        table.DisplayOverlay = true;

                                        using (Div overlayContainer = new Div(table.OverlayBuilder, new ComponentAttributes(null, null, "text-center")))
                                        {
                                            using (HeaderText noHistoryText = new HeaderText(table.OverlayBuilder, 2))
                                            {
                                                noHistoryText.Append(Builder.GetLanguageString("passwordRead_History_NoHistory"));
                                            }
                                        }
                                    }
                                }

                                // The More link is shown only for cached history. It carries the
                                // container identifier and device GUID in the query string.
                                if (passwordHistory.Count > 0)
                                {
                                    using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-right text-small")))
                                    {
                                        using (Anchor moreAnchor = new Anchor(Builder.HTMLContent, "passwordhistory.html?c=" + computerInfo.ContainerIdentifier + "&d=" + computerInfo.ComputerGUID))
                                        {
                                            moreAnchor.Text = Builder.GetLanguageString("label_More") + "...";
                                        }
                                    }
                                }
                            }
                        }
                    }

                    using (DivDeferred expiryDeferred = new DivDeferred(Builder.HTMLContent, new ComponentAttributes(null, null, "password-expiry")))
                    {
                        // An expiry in the past, including MinValue, marks the line as expired and
                        // disables the expire button with a reason. An expired password then
                        // cannot be expired again from here.
                        if (Expiry < DateTime.UtcNow)
                        {
                            expiryDeferred.Attributes.AddClass("expired");
                            if (Buttons.ContainsKey(ButtonSlot.Bottom_Left) && Buttons[ButtonSlot.Bottom_Left] != null)
                            {
                                disableExpireButton(Builder.GetLanguageString("passwordRead_PasswordAlreadyExpired"));
                            }
                            expiryDeferred.AppendFormat(Builder.GetLanguageString("passwordRead_PasswordExpiredAt"), ConfigHelpers.ToFormattedDateTime(Expiry, true));
                        }
                        else
                        {
                            expiryDeferred.AppendFormat(Builder.GetLanguageString("passwordRead_PasswordWillExpireAt"), ConfigHelpers.ToFormattedDateTime(Expiry, true));
                        }
                    }
                }
            }
            catch (LanguageException ex)
            {
                // Localized errors are shown as a paragraph. The expire button is removed in both
                // catch branches, so it never appears next to an error.
                AddParagraph(ex.GetLanguageString(Builder));
                removeExpireButton();
            }
            catch (Exception ex)
            {
                // Other exceptions are logged in full, and only their HTML-encoded message is
                // shown.
                Log.WriteException("Exception writing body of ComputerLAPSPassword modal.", ex);
                AddParagraph(Builder.GetLanguageString("error_AnErrorOccurredContext"), ex.Message.HTMLEncode());
                removeExpireButton();
            }
        }

        /// <summary>
        /// Returns null when no phonetic alphabet is configured. Each character is lowercased for
        /// the lookup, and an uppercase one is tagged "upper". A character outside a–z that has an
        /// entry is tagged "nonalpha". A character with no entry is emitted as is inside a span.
        /// For example, with entries for 'a' and 'b' only, "Ab7" gives spans with classes "match
        /// upper" and "match", followed by a plain span holding 7.
        /// </summary>
        public static string PasswordToPhonetic(string password)
        {
            if (Customisation.PhoneticAlphabet == null)
            {
                return null;
            }

            StringBuilder ret = new StringBuilder();
            foreach (char c in password)
            {
                bool isUpper = false;
                char keyVal = c;
                if (Char.IsUpper(keyVal))
                {
                    isUpper = true;
                    keyVal = Char.ToLower(keyVal);
                }

                bool isNonAlpha = true;
                if (keyVal >= 'a' && keyVal <= 'z')
                {
                    isNonAlpha = false;
                }

                if (Customisation.PhoneticAlphabet.ContainsKey(keyVal))
                {
                    ret.AppendFormat("<span class=\"match{0}{1}\">{2}</span>", isUpper ? " upper" : "", isNonAlpha ? " nonalpha" : "", Customisation.PhoneticAlphabet[keyVal]);
                }
                else
                {
                    if (isUpper)
                    {
                        ret.Append("<span class=\"upper\">" + c + "</span>");
                    }
                    else
                    {
                        ret.Append("<span>" + c + "</span>");
                    }
                }
            }

            return ret.ToString();
        }
    }
}
