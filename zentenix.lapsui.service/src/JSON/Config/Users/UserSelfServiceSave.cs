/*
 * Replaces the self-service configuration for every user in the submitted batch. After checking
 * that the caller holds EditSettings or ManageSelfService, LoadData reads one shared set of
 * options: managed-by mode, Entra-owned mode, authoriser ID and expiry. For each user it deletes
 * the existing self-service rows and rewrites two groups of self-service setting flags. It then
 * inserts one SelfService row per user for each on-premises device that resolves in the directory
 * and for each well-formed Entra device entry. When an authoriser is given but no device was
 * accepted, it inserts a placeholder row instead; anySuccess picks the final message and foundSS
 * decides whether the placeholder is needed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.Localization;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.JSON.Config.Users
{
    [DResourceAttr("save-user-self-service.json", 2, 1)]
    [DataContract]
    internal class UserSelfServiceSave : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Either permission is enough; access is refused only when both EditSettings and
            // ManageSelfService are missing.
            if ((UserObject.Settings & User.UserSetting.EditSettings) != User.UserSetting.EditSettings && (UserObject.Settings & User.UserSetting.ManageSelfService) != User.UserSetting.ManageSelfService)
                return false;

            return true;
        }

        protected override void LoadData()
        {
            // Result stays false on the empty-list and exception returns; it is set true only
            // after all inserts have been attempted, even if every insert failed.
            Result = false;

            Log.Write("Editing User Self Service.", LogCat.Info);

            // The same validated list drives the flag updates, the device inserts and the
            // placeholder inserts, so every user in one request ends up with identical
            // self-service rows.
            var users = UserGroupAction.GetValidatedSubmittedUserList(Builder.RequestData);
            if (users == null || users.Count == 0)
            {
                Log.Write("No users submitted.", LogCat.Info);
                Message = Builder.GetLanguageString("settings_Users_JSON_NoUsers", false);
                return;
            }

            // Raised by any flag change or successful insert; it only chooses between the saved
            // and no-changes messages and never affects Result.
            bool anySuccess = false;

            // Self Service auth user ID
            short includeManaged = Builder.RequestData.GetInt16("self-serv-inc-managed", 0);
            // Copied onto every inserted row; a value above zero also triggers the placeholder row
            // when no device row is produced.
            long authid = Builder.RequestData.GetInt64("self-serv-auth-userid");
            string expiryDate = Builder.RequestData.GetString("self-serv-expiry");

            // Uses the same coding as includeManaged, applied to the Entra-owned flag group and
            // its two validation flags.
            short includeEntraOwned = Builder.RequestData.GetInt16("self-serv-inc-entra-owned", 0);

            DateTime? expiry = null;
            if (!string.IsNullOrWhiteSpace(expiryDate))
            {
                // The text must match yyyy/MM/dd HH:mm exactly; AssumeLocal reads it as server
                // local time, and ToUniversalTime then converts it so the rows store UTC.
                if (DateTime.TryParseExact(expiryDate, "yyyy/MM/dd HH:mm",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsedExpiry))
                {
                    expiry = parsedExpiry.ToUniversalTime();
                }
                else
                {
                    // An unparseable value does not stop the save; the rows are written with no
                    // expiry, the same as when the field is blank.
                    Log.Write("Failed to parse Self Service expiry datetime: '{0}'.",
                        LogCat.Error, expiryDate);

                    expiry = null;
                }
            }

            foreach (var user in users)
            {
                // Existing rows are removed before the new ones are inserted, so the request
                // replaces rather than merges; a user submitted with no devices and no authoriser
                // ends up with no self-service rows.
                SelfService.DeleteForUser(user.UserID);

                // An includeManaged value of 0 clears the managed-by flag and both validation
                // flags, but only for users that currently have the flag, so anySuccess is not
                // raised for users already clear. Negative values match neither branch and leave
                // the flags unchanged.
                if ((user.Settings & User.UserSetting.SelfServiceManagedBy) == User.UserSetting.SelfServiceManagedBy && includeManaged == 0)
                {
                    user.Settings &= ~User.UserSetting.SelfServiceManagedBy;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateAuth;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateJust;

                    user.UpdateSettings();
                    anySuccess = true;
                }
                else if (includeManaged > 0)
                {
                    // Both validation flags are cleared before one is re-added, so switching modes
                    // never leaves both set; for example, 3 on a user with ValidateAuth yields
                    // ManagedBy plus ValidateJust, and 2 yields ManagedBy alone.
                    user.Settings |= User.UserSetting.SelfServiceManagedBy;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateAuth;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateJust;

                    if (includeManaged == 1)
                        user.Settings |= User.UserSetting.SelfServiceValidateAuth;
                    else if (includeManaged == 3)
                        user.Settings |= User.UserSetting.SelfServiceValidateJust;

                    user.UpdateSettings();
                    anySuccess = true;
                }

                // This is evaluated independently of the managed-by block, so one user may have
                // UpdateSettings called twice in a single pass.
                if ((user.Settings & User.UserSetting.SelfServiceEntraOwned) == User.UserSetting.SelfServiceEntraOwned && includeEntraOwned == 0)
                {
                    user.Settings &= ~User.UserSetting.SelfServiceEntraOwned;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateEntraOwnedAuth;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateEntraOwnedJust;

                    user.UpdateSettings();
                    anySuccess = true;
                }
                else if (includeEntraOwned > 0)
                {
                    user.Settings |= User.UserSetting.SelfServiceEntraOwned;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateEntraOwnedAuth;
                    user.Settings &= ~User.UserSetting.SelfServiceValidateEntraOwnedJust;

                    if (includeEntraOwned == 1)
                        user.Settings |= User.UserSetting.SelfServiceValidateEntraOwnedAuth;
                    else if (includeEntraOwned == 3)
                        user.Settings |= User.UserSetting.SelfServiceValidateEntraOwnedJust;

                    user.UpdateSettings();
                    anySuccess = true;
                }
            }

            // Trim followed by Distinct collapses repeated or space-padded IDs into one entry, so
            // the same device is not inserted twice for a user.
            string[] selfServiceDevices = Builder.RequestData.GetArray("self-serv-id", filterType: FilterType.Text, filterFlags: FilterFlags.Trim);
            // The just and auth lists are later matched against entries of this list by exact
            // string equality, so all three lists go through the same HTML-encode filter.
            string[] entraDevices = Builder.RequestData.GetArray("self-serv-entra-device", filterType: FilterType.Text, filterFlags: FilterFlags.HTMLEncode);
            string[] entraDeviceJust = Builder.RequestData.GetArray("self-serv-entra-device-just", filterType: FilterType.Text, filterFlags: FilterFlags.HTMLEncode);
            string[] entraDeviceAuth = Builder.RequestData.GetArray("self-serv-entra-device-auth", filterType: FilterType.Text, filterFlags: FilterFlags.HTMLEncode);

            if (selfServiceDevices != null)
            {
                selfServiceDevices = selfServiceDevices.Distinct().ToArray();
            }

            if (entraDevices != null)
            {
                entraDevices = entraDevices.Distinct().ToArray();
                // The just and auth lists may be absent; the null-conditional keeps them null, and
                // the later Contains checks guard for that.
                entraDeviceJust = entraDeviceJust?.Distinct().ToArray();
                entraDeviceAuth = entraDeviceAuth?.Distinct().ToArray();
            }

            // Becomes true once any device, on-premises or Entra, has been accepted, even if its
            // inserts failed; it suppresses the placeholder row.
            bool foundSS = false;

            DomainQueryConfig config = configuration.ActiveDirectory.DomainComputerQueryConfig();
            if (selfServiceDevices != null && selfServiceDevices.Length > 0)
            {
                try
                {
                    foreach (var server in selfServiceDevices)
                    {
                        // Each device ID names its own group of form fields; for instance, ID abc
                        // reads self-serv-comps-abc-guid and self-serv-comps-abc-container, and an
                        // ID lacking either of these is skipped without a log entry.
                        string authName = $"self-serv-comps-{server}-auth";
                        string justName = $"self-serv-comps-{server}-just";
                        string guidName = $"self-serv-comps-{server}-guid";
                        string containerName = $"self-serv-comps-{server}-container";

                        if (Builder.RequestData.ContainsKey(guidName) && Builder.RequestData.ContainsKey(containerName))
                        {
                            SelfService newSelfService = new SelfService();
                            newSelfService.GUID = Builder.RequestData.GetString(guidName,
                                filterType: FilterType.Guid);
                            newSelfService.ContainerDistinguishedName = Builder.RequestData.GetString(containerName,
                                filterType: FilterType.Text);

                            // The auth field is checked first, so a device submitted with both
                            // auth and just set to 1 gets only AuthoriserValidated.
                            if (Builder.RequestData.GetInt32(authName, 0) == 1)
                            {
                                newSelfService.Options |= SelfService.SelfServiceOption.AuthoriserValidated;
                            }
                            else if (Builder.RequestData.GetInt32(justName, 0) == 1)
                            {
                                newSelfService.Options |= SelfService.SelfServiceOption.JustificationValidated;
                            }
                            newSelfService.AuthoriserID = authid;
                            newSelfService.Expiry = expiry;

                            // The directory lookup supplies the hostname stored on the row; a
                            // device that cannot be resolved is logged and gets no rows.
                            if (DomainComputer.GetComputerDetailsByGUID(newSelfService.GUID,
                                    newSelfService.ContainerDistinguishedName, out string hostname,
                                    out string containerInfo, config))
                            {
                                newSelfService.Hostname = hostname;

                                // One SelfService object is reused for every user with only UserID
                                // changed, so successive Insert calls write rows that differ only
                                // in their user.
                                foreach (var user in users)
                                {
                                    newSelfService.UserID = user.UserID;

                                    if (newSelfService.Insert())
                                    {
                                        anySuccess = true;

                                        HistoryLog.Insert(HistoryAction.ModifyConfig,
                                            Builder.Session.UserID,
                                            Language.GetSystemString("historyLog_Event_EditUser_SelfService"),
                                            user.Domain, user.Username, hostname);
                                    }
                                    else
                                    {
                                        Log.Write("Failed to insert Self-Service computer with GUID '{0}' for user '{1}\\{2}'.",
                                            LogCat.Error, newSelfService.GUID, user.Domain, user.Username);
                                    }
                                }

                                foundSS = true;
                            }
                            else
                            {
                                Log.Write("Failed to find Self-Service device with GUID '{0}' in container '{1}'.",
                                    LogCat.Error, newSelfService.GUID, newSelfService.ContainerDistinguishedName);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    // Any exception ends the request with Result still false; the deletions, flag
                    // updates and inserts made before it are not undone here.
                    Log.WriteException("Exception saving Self Service data.", exp);

                    Message = Builder.GetLanguageString("settings_Users_JSON_SelfService_Saved", false);
                    return;
                }
                finally
                {
                    config = null;
                }
            }

            if (entraDevices != null && entraDevices.Length > 0)
            {
                foreach (var ed in entraDevices)
                {
                    // Each Entra entry has the form tenant|guid|hostname; for example, 12|abc|PC01
                    // gives tenant 12, GUID abc and hostname PC01, and an entry with any other
                    // number of parts is skipped.
                    string[] splitter = ed.Split('|');
                    if (splitter == null || splitter.Length != 3)
                    {
                        Log.Write("Entra Self-Service Device List, Invalid device data: $entraDeviceC", LogCat.Warn);
                        continue;
                    }
                    if (!long.TryParse(splitter[0], out var tenantID))
                    {
                        Log.Write("Entra Self-Service Device List, Invalid Tenant information: $entraDeviceC", LogCat.Warn);
                        continue;
                    }

                    string guid = splitter[1];
                    string hostname = splitter[2];

                    // The tenant must be positive and both the GUID and hostname non-blank; a
                    // rejected entry is skipped and does not count toward foundSS.
                    if (tenantID <= 0 || string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(hostname))
                    {
                        Log.Write("Entra Self-Service Device List, Invalid Input: $entraDeviceC", LogCat.Warn);
                        continue;
                    }

                    SelfService newSelfService = new SelfService();
                    newSelfService.GUID = guid;
                    newSelfService.Hostname = hostname;
                    // Entra rows are not looked up in the directory, so a fixed marker string
                    // fills the container name and the parsed tenant ID is stored on the row.
                    newSelfService.ContainerDistinguishedName = "entra-self-service-device-placeholder-record";
                    newSelfService.AuthoriserID = authid;
                    newSelfService.Expiry = expiry;
                    newSelfService.TenantID = tenantID;

                    // Unlike on-premises devices, justification is checked before authoriser here,
                    // so an entry present in both lists gets only JustificationValidated.
                    if (entraDeviceJust != null && entraDeviceJust.Contains(ed))
                    {
                        newSelfService.Options |= SelfService.SelfServiceOption.JustificationValidated;
                    }
                    else if (entraDeviceAuth != null && entraDeviceAuth.Contains(ed))
                    {
                        newSelfService.Options |= SelfService.SelfServiceOption.AuthoriserValidated;
                    }

                    foreach (var user in users)
                    {
                        newSelfService.UserID = user.UserID;

                        if (newSelfService.Insert())
                        {
                            anySuccess = true;

                            HistoryLog.Insert(HistoryAction.ModifyConfig,
                                Builder.Session.UserID,
                                Language.GetSystemString("historyLog_Event_EditUser_SelfService"),
                                user.Domain, user.Username, hostname);
                        }
                        else
                        {
                            Log.Write("Failed to insert Entra Self-Service device with GUID '" + guid + "' for user '" + user.Domain + "\\" + user.Username + "'.",
                                LogCat.Error);
                        }
                    }

                    foundSS = true;
                }
            }

            // Create a dummy record so the authoriser can still be stored
            if (authid > 0)
            {
                // The placeholder carries the authoriser and expiry for each user when no device
                // was accepted, with a fresh GUID and marker strings in place of device data. One
                // GUID is shared by all users in the request, and no Options are set on it.
                if (!foundSS)
                {
                    SelfService dummyRecord = new SelfService();
                    dummyRecord.GUID = Guid.NewGuid().ToString();
                    dummyRecord.ContainerDistinguishedName = "managed-by-placeholder-record";
                    dummyRecord.Hostname = "managed-by-placeholder-record";
                    dummyRecord.AuthoriserID = authid;
                    dummyRecord.Expiry = expiry;

                    foreach (var user in users)
                    {
                        dummyRecord.UserID = user.UserID;

                        if (dummyRecord.Insert())
                        {
                            anySuccess = true;

                            HistoryLog.Insert(HistoryAction.ModifyConfig,
                                Builder.Session.UserID,
                                Language.GetSystemString("historyLog_Event_EditUser_SelfService_ManagedBy"),
                                user.Domain, user.Username);
                        }
                        else
                        {
                            Log.Write("Failed to insert dummy Self-Service record for distinct authoriser for user '{0}\\{1}'.",
                                LogCat.Error, user.Domain, user.Username);
                        }
                    }
                }
            }

            // This line is reached even when nothing was written; the two messages below are then
            // the only sign of whether anything changed.
            Result = true;

            if (anySuccess)
                Message = Builder.GetLanguageString("settings_Users_JSON_SelfService_Saved", false);
            else
                Message = Builder.GetLanguageString("settings_Users_JSON_SelfService_NoChanges", false);
        }
    }
}
