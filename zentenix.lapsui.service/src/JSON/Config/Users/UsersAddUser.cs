/*
 * Adds a user or group to the application's own user table from the add-user form, and only
 * callers with EditSettings may use it. ProcessPostAuthInputs runs first and stores the source
 * type, name, domain, GUID and six permission choices in fields. LoadData then refuses names that
 * already match an entry, and either resolves the name in Active Directory as a user, falling back
 * to a group, or builds an Entra user directly from the submitted values. ApplySettings turns the
 * permission choices into setting flags on every insert and update path. Each successful write
 * also adds a history entry.
 */
using System;
using System.Runtime.Serialization;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.activedirectory.Groups;
using zentenix.activedirectory.Users;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service.Management;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.Localization;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config.Users
{
    [DResourceAttr("save-user-add-user.json", 2, 1)]
    [DataContract]
    internal class UsersAddUser : DynamicJSONResourceEx
    {
        /// <summary>
        /// Chosen from the num-source field; ActiveDirectory is used when the field is missing or
        /// its value is not recognised.
        /// </summary>
        private enum UserType
        {
            ActiveDirectory,
            Entra,
            Local
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if ((UserObject.Settings & User.UserSetting.EditSettings) != User.UserSetting.EditSettings)
                return false;

            return true;
        }

        /// <summary>
        /// These fields are filled in by ProcessPostAuthInputs and read by LoadData and
        /// ApplySettings, so it must run before either of them.
        /// </summary>
        private string domain;
        private string username;
        private string guid;
        private UserType userType;
        private bool viewHistory;
        private bool viewReports;
        private bool editSettings;
        private bool editSelfService;
        private bool expireDT;
        private bool allowBrowsing;

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // Resolve user source type
            userType = UserType.ActiveDirectory;
            // Matching is case-insensitive through ToLowerInvariant, and each type accepts two
            // spellings; for example, AzureAD becomes Entra, and anything unlisted, such as a
            // blank value, falls back to ActiveDirectory.
            if (Builder.RequestData.ContainsKey("num-source"))
            {
                switch (Builder.RequestData.GetString("num-source", "ad").ToLowerInvariant())
                {
                    case "ad":
                    case "activedirectory":
                        userType = UserType.ActiveDirectory;
                        break;
                    case "entra":
                    case "azuread":
                        userType = UserType.Entra;
                        break;
                    case "local":
                    case "localsystem":
                        userType = UserType.Local;
                        break;
                    default:
                        userType = UserType.ActiveDirectory;
                        break;
                }
            }
            
            // num-username is tried first, then aas-unman; if both are blank the method returns
            // with a message set, leaving domain, guid and the permission fields at their
            // defaults.
            username = Builder.RequestData.GetString("num-username");
            if (string.IsNullOrWhiteSpace(username))
            {
                username = Builder.RequestData.GetString("aas-unman");
                if (string.IsNullOrWhiteSpace(username))
                {
                    Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_InvalidUsername", false);
                    return;
                }
            }

            // Only Active Directory names go through SplitUsername; for Entra the domain comes
            // solely from num-domain and stays null when that field is blank or absent.
            if (userType == UserType.ActiveDirectory)
            {
                // Detect user/domain if supplied
                domain = null;
                username.SplitUsername(out domain, out username);
            }

            // A non-blank num-domain overrides any domain SplitUsername produced; unlike the
            // username, it is HTML-encoded.
            if (Builder.RequestData.ContainsKey("num-domain"))
            {
                string domainIn = Builder.RequestData.GetString("num-domain", flags: FilterFlags.HTMLEncode);
                if (!string.IsNullOrWhiteSpace(domainIn))
                {
                    domain = domainIn;
                }
            }

            // Only the Entra branch uses this value; Active Directory records take their GUID from
            // the directory lookup instead.
            guid = Builder.RequestData.GetString("num-guid", filterType: FilterType.Guid);

            // Each permission is on only when its field is exactly 1; a missing field or any other
            // value leaves it off.
            viewHistory = Builder.RequestData.GetInt32("num-history", 0) == 1;
            viewReports = Builder.RequestData.GetInt32("num-reports", 0) == 1;
            editSettings = Builder.RequestData.GetInt32("num-edit-settings", 0) == 1;
            editSelfService = Builder.RequestData.GetInt32("num-edit-selfservice", 0) == 1;

            expireDT = Builder.RequestData.GetInt32("num-expiredt", 0) == 1;
            allowBrowsing = Builder.RequestData.GetInt32("num-allow-browsing", 0) == 1;
        }

        /// <summary>
        /// Sets or clears each of the six permission flags from the form while keeping every other
        /// bit as passed in, such as IsGroup, EntraUser or EditSelfService, which is separate from
        /// ManageSelfService.
        /// </summary>
        private User.UserSetting ApplySettings(User.UserSetting existingSettings)
        {
            // Apply User Settings..
            User.UserSetting settings = existingSettings;

            if (viewHistory) settings |= User.UserSetting.History;
            else settings &= ~User.UserSetting.History;

            if (viewReports) settings |= User.UserSetting.ReportAccess;
            else settings &= ~User.UserSetting.ReportAccess;

            if (editSettings) settings |= User.UserSetting.EditSettings;
            else settings &= ~User.UserSetting.EditSettings;

            if (editSelfService) settings |= User.UserSetting.ManageSelfService;
            else settings &= ~User.UserSetting.ManageSelfService;

            if (expireDT) settings |= User.UserSetting.ExpirePWDTs;
            else settings &= ~User.UserSetting.ExpirePWDTs;

            // Browsing is the one inverted choice, because allowing it clears LDAPSearchDisabled;
            // for example, starting from EditSelfService with only viewHistory chosen gives
            // EditSelfService, History and LDAPSearchDisabled.
            if (allowBrowsing) settings &= ~User.UserSetting.LDAPSearchDisabled;
            else settings |= User.UserSetting.LDAPSearchDisabled;
            
            return settings;
        }

        protected override void LoadData()
        {
            Result = false;

            // Any existing match stops the add here, before any directory lookup.
            if (User.FindUser(domain, username, false, true, true) != null)
            {
                Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_AlreadyExists", false);
                return;
            }

            try
            {
                if (userType == UserType.ActiveDirectory)
                {
                    DomainQueryConfig config = configuration.ActiveDirectory.DomainUserQueryConfig();

                    Log.Write("Attempting to locate domain user {0}\\{1}...",
                        LogCat.Info, domain, username);
                        
                    // The user lookup runs first; only when it returns null is the same name tried
                    // as a group, using the group query configuration.
                    DomainUser user = DomainUser.FindUser(domain, username, config);

                    if (user == null)
                    {
                        config = configuration.ActiveDirectory.DomainGroupQueryConfig();

                        Log.Write("Domain user not found. Checking groups...", 
                            LogCat.Info);

                        // This won't be a user, lets check for a group with that name..
                        DomainGroup group = DomainGroup.FindGroup(domain, username, config);

                        if (group == null)
                        {
                            Log.Write("Domain group not found.", 
                                LogCat.Info);

                            // The message template gets the domain and username as its two format
                            // arguments.
                            Message = string.Format(Builder.GetLanguageString("settings_Users_JSON_AddUser_UserNotFound", false), domain, username);
                            return;
                        }

                        Log.Write("Domain group {0}\\{1} found at {2}.",
                            LogCat.Info, domain, group.Name, group.DistinguishedName);

                        User ngUser = new User();
                        ngUser.Username = group.Name;
                        ngUser.Domain = domain;
                        ngUser.GUID = group.GUID;
                        ngUser.DistinguishedName = group.DistinguishedName;
                        // A new group starts with EditSelfService and IsGroup; ApplySettings then
                        // adds the chosen permissions and keeps both of those flags.
                        ngUser.Settings = User.UserSetting.EditSelfService | User.UserSetting.IsGroup;

                        // Apply Settings..
                        ngUser.Settings = ApplySettings(ngUser.Settings);

                        if (ngUser.Insert())
                        {
                            // Inserting a group triggers a group refresh through ManagementWorker;
                            // the user insert paths below do not.
                            ManagementWorker.TriggerGroupRefresh("A new group was added.");

                            Log.Write("Added new group with name '{0}/{1}'.",
                                LogCat.SchemaChange, ngUser.Domain, ngUser.Username);

                            HistoryLog.Insert(HistoryAction.ModifyConfig,
                                Builder.Session.UserID,
                                Language.GetSystemString("historyLog_Event_AddGroup"),
                                ngUser.Domain, ngUser.Username);

                            Result = true;
                            Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_GroupAdded", false);
                            return;
                        }

                        Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_GroupFailed", false);
                        return;
                    }

                    Log.Write("Found domain user {0}\\{1} at {2}.",
                        LogCat.Info, domain, user.Name, user.DistinguishedName);

                    // A blank domain is taken from the directory result, so the second lookup and
                    // the stored record both use the domain the directory reports.
                    if (string.IsNullOrWhiteSpace(domain))
                    {
                        domain = user.Domain;
                    }

                    // This lookup passes different arguments from the duplicate check above and
                    // can return a record that check did not find; a record found here is updated
                    // in place rather than inserted again.
                    User tUser = User.FindUser(domain, username, true);
                    if (tUser == null)
                    {
                        tUser = new User();
                        tUser.Username = user.Name;
                        tUser.Domain = domain;
                        tUser.GUID = user.GUID;
                        // New users start with EditSelfService only and then receive the chosen
                        // permissions through ApplySettings.
                        tUser.Settings = User.UserSetting.EditSelfService;
                        tUser.DistinguishedName = user.DistinguishedName;
                        tUser.Email = user.Email;
                        tUser.DisplayName = user.DisplayName;

                        // Apply Settings..
                        tUser.Settings = ApplySettings(tUser.Settings);

                        if (tUser.Insert())
                        {
                            Log.Write("Added new user with username '{0}/{1}'.",
                                LogCat.SchemaChange, tUser.Domain, tUser.Username);

                            HistoryLog.Insert(HistoryAction.ModifyConfig,
                                Builder.Session.UserID,
                                Language.GetSystemString("historyLog_Event_AddUser"),
                                tUser.Domain, tUser.Username);

                            Result = true;
                            Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_UserAdded", false);
                            return;
                        }

                        Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_UserFailed", false);
                        return;
                    }
                    
                    // The existing record gets fresh directory details and loses AddedFromGroup,
                    // so it is kept as an explicit entry; its permissions are replaced by the
                    // form's choices while its other flags remain.
                    tUser.GUID = user.GUID;
                    tUser.DistinguishedName = user.DistinguishedName;
                    tUser.Email = user.Email;
                    tUser.DisplayName = user.DisplayName;

                    // Apply Settings..
                    tUser.Settings &= ~User.UserSetting.AddedFromGroup;
                    tUser.Settings = ApplySettings(tUser.Settings);

                    if (tUser.Update())
                    {
                        Log.Write("Added an existing group member as an explicit user with username '{0}/{1}'.",
                            LogCat.SchemaChange, tUser.Domain, tUser.Username);

                        HistoryLog.Insert(HistoryAction.ModifyConfig,
                            Builder.Session.UserID,
                            Language.GetSystemString("historyLog_Event_AddUser"),
                            tUser.Domain, tUser.Username);

                        Result = true;
                        Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_UserAdded", false);
                        return;
                    }

                    Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_UserFailed", false);
                }
                else if (userType == UserType.Entra)
                {
                    // Entra users are not checked against any directory: the submitted name fills
                    // the username, distinguished name, email and display name alike, and the
                    // record is always a new insert with EntraUser set.
                    User user = new User();
                    user.Username = username;
                    user.Domain = domain;
                    user.GUID = guid;
                    user.Settings = User.UserSetting.EditSelfService | User.UserSetting.EntraUser;
                    user.DistinguishedName = username;
                    user.Email = username;
                    user.DisplayName = username;

                    // Apply settings..
                    user.Settings = ApplySettings(user.Settings);

                    if (user.Insert())
                    {
                        Log.Write("Added new Entra user with username '{0}/{1}'.",
                            LogCat.SchemaChange, user.Domain, user.Username);

                        HistoryLog.Insert(HistoryAction.ModifyConfig,
                            Builder.Session.UserID,
                            Language.GetSystemString("historyLog_Event_AddUser"),
                            user.Domain, user.Username);

                        Result = true;
                        Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_UserAdded", false);
                        return;
                    }

                    Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_UserFailed", false);
                }
            }
            catch (DomainException exp)
            {
                // Only DomainException is caught here; any other exception leaves this method.
                Log.WriteException("Error when saving new user.", exp);

                Result = false;
                Message = Builder.GetLanguageString("settings_Users_JSON_AddUser_Exception", false);
            }
        }
    }
}
