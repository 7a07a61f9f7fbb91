/*
 * Manages which Active Directory users and groups are stored in the service database, and which
 * computers each user may reach through Self-Service, by resolving names against the directory and
 * writing User and SelfService records. The single-entry adds (AddUser, AddGroup and one
 * AddUserFullDetails overload) all end in addUser, which matches an existing record by GUID and
 * either inserts or updates it, writing a history entry on success. Bulk imports clamp a batch
 * size, split the list and hand each batch to an overload that validates the rows and calls an
 * UpsertBatch method, reporting progress through the Message event. Removal, two-factor and
 * administrator changes find the stored record by name, asking Active Directory for the domain
 * when none is given. They write history only after the database call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.activedirectory.Groups;
using zentenix.activedirectory.LDAP;
using zentenix.activedirectory.Users;
using zentenix.log;
using zentenix.lapsui.configuration;
using Configuration = zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Utilities
{
    /// <summary>
    /// Holds no state besides the Message event, so one instance can run calls in any order. The
    /// add and Self-Service methods log and rethrow unexpected exceptions, while user removal,
    /// two-factor and administrator changes log them and return false.
    /// </summary>
    public class UserManagement
    {

        public delegate void MessageHandler(string message);
        /// <summary>
        /// Carries progress text from the bulk import paths. It is raised synchronously on the
        /// calling thread, and the text is dropped when nobody subscribes.
        /// </summary>
        public event MessageHandler? Message;

        public UserManagement()
        {
        }

        private void SendMessage(string message)
        {
            if (Message != null)
                Message(message);
        }

        /// <summary>
        /// Resolves a name to an Active Directory user and stores it through addUser. When no user
        /// matches and tryGroupIfNotFound is set, the already split name and domain go to AddGroup
        /// instead. A false result comes only from addUser's checks or a failed database write;
        /// lookup failures throw after being logged.
        /// </summary>
        public bool AddUser(string username, bool administrator = false, bool tryGroupIfNotFound = true)
        {
            Log.Write("AddUser({0}, {1}, {2})", LogCat.Info, username, administrator, tryGroupIfNotFound);
            DomainQueryConfig config = Configuration.ActiveDirectory.DomainUserQueryConfig();
            string? domain = null;
            try
            {
                // Replaces username with its name part and sets domain from the combined input;
                // domain starts as null and reaches FindUser in whatever state SplitUsername
                // leaves it.
                username.SplitUsername(ref domain, ref username);
                DomainUser? user = DomainUser.FindUser(domain, username, config);
                if (user == null)
                {
                    if (tryGroupIfNotFound == true)
                        return AddGroup(username, administrator, domain);
                    throw new KeyNotFoundException($"The username {domain}/{username} could not be found in Active Directory.");
                }
                // The stored name and domain are taken from the directory object rather than from
                // the caller's input.
                return addUser(user.Name, user.Domain, user.GUID, administrator, false, user.DistinguishedName);
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the exception reaches the caller and is also kept
                // in the log.
                Log.WriteException("Exception adding user.", ex);
                throw;
            }
            finally
            {
                config = null!;
            }
        }

        /// <summary>
        /// Looks up a group with the group query settings and stores it with isGroup set, which
        /// gives a new record the GroupMembersAreAdmins flag in addUser. The name is split only
        /// when no domain is passed in.
        /// </summary>
        public bool AddGroup(string groupName, bool administrator = false, string? domain = null)
        {
            DomainQueryConfig config = Configuration.ActiveDirectory.DomainGroupQueryConfig();
            try
            {
                if (string.IsNullOrWhiteSpace(domain) == true)
                    groupName.SplitUsername(ref domain, ref groupName);
                DomainGroup? group = DomainGroup.FindGroup(domain, groupName, config);
                if (group == null)
                    throw new KeyNotFoundException($"The user or group name {domain}/{groupName} could not be found in Active Directory.");
                return addUser(group.Name, group.Domain, group.GUID, administrator, true, group.DistinguishedName);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception adding group.", ex);
                throw;
            }
            finally
            {
                config = null!;
            }
        }

        /// <summary>
        /// Stores an entry without querying Active Directory. The domain and common name are
        /// derived from the distinguished name, and the GUID is rewritten in the hyphenated D form,
        /// so '{0F8FAD5B-D9CB-469F-A165-70867728950E}' becomes
        /// '0f8fad5b-d9cb-469f-a165-70867728950e'.
        /// </summary>
        public bool AddUserFullDetails(bool isGroup, string distinguishedName, string guid, bool administrator)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName) == true)
                throw new ArgumentNullException(nameof(distinguishedName));
            if (string.IsNullOrWhiteSpace(guid) == true)
                throw new ArgumentNullException(nameof(guid));
            try
            {
                guid = Guid.Parse(guid).ToString("D");
            }
            catch (FormatException)
            {
                // The FormatException is replaced rather than wrapped, so its message does not
                // reach the caller.
                throw new ArgumentException("The specified GUID is invalid.");
            }
            string? domain = DomainHelper.DistinguishedNameToDomainName(distinguishedName);
            string? commonName = DomainHelper.DistinguishedNameToCommonName(distinguishedName);
            // If DomainHelper yields null for either part, addUser's empty checks log the problem
            // and return false instead of throwing.
            return addUser(commonName!, domain!, guid, administrator, isGroup, distinguishedName);
        }

        /// <summary>
        /// Input row for bulk import. Only DistinguishedName, Guid, Administrator and IsGroup are
        /// read. Domain and Username are overwritten from the distinguished name during import.
        /// </summary>
        public class UserDetails
        {
            public string? Domain { get; set; }
            public string? Username { get; set; }
            public string? DistinguishedName { get; set; }
            public string? Guid { get; set;  }
            public bool Administrator { get; set; }
            public bool IsGroup { get; set; }
        }

        /// <summary>
        /// Clamps the batch size so that values below 1 become 50 and values above 100 become 100.
        /// For example, 0 becomes 50 and 250 becomes 100. A list no larger than the batch, such as
        /// 100 rows at size 100, goes through in one call because the test is less-or-equal.
        /// </summary>
        public bool AddUserFullDetails(List<UserDetails> userDetails, int batchSize)
        {
            if (batchSize < 1)
                batchSize = 50;
            else if (batchSize > 100)
                batchSize = 100; // do not exceed 100 since this query includes a potentially very long string of distinguished names. beyond 100, may break the sql command length limit
            if (userDetails.Count <= batchSize)
            {
                SendMessage($"AddFullDetails userDetails size {userDetails.Count} < {batchSize}. Doing it in one operation.");
                return AddUserFullDetails(userDetails);
            }
            // Batches are written one after another. A failing batch stops the loop, but batches
            // already written stay in the database.
            List<List<UserDetails>> split = userDetails.Split(batchSize);
            SendMessage($"AddUserFullDetails split {userDetails.Count} into {split.Count} batches.");
            for (int i = 0; i < split.Count; i++)
            {
                SendMessage($"Batch {i}.");
                if (AddUserFullDetails(split[i]) == false)
                {
                    SendMessage("Batch failed, aborting.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Every row is checked before anything is written, because UpsertBatch runs only after the
        /// loop. One bad GUID or missing domain throws and leaves the whole list unsaved. Rows with
        /// no distinguished name or no derivable common name are skipped silently.
        /// </summary>
        public bool AddUserFullDetails(List<UserDetails> userDetails)
        {
            List<User> users = new List<User>();
            foreach (UserDetails ud in userDetails)
            {
                if (string.IsNullOrWhiteSpace(ud.DistinguishedName) == true)
                    continue;
                // This changes the caller's UserDetails objects, so after the call they carry the
                // derived Domain and Username and the normalised Guid.
                ud.Domain = DomainHelper.DistinguishedNameToDomainName(ud.DistinguishedName);
                ud.Username = DomainHelper.DistinguishedNameToCommonName(ud.DistinguishedName);
                if (string.IsNullOrWhiteSpace(ud.Domain) == true)
                    throw new ArgumentNullException("Domain for user " + ud.Username + " cannot be empty.");
                if (string.IsNullOrWhiteSpace(ud.Username) == true)
                    continue; // if username is empty skip this item, no exception
                if (string.IsNullOrWhiteSpace(ud.Guid) == true)
                    throw new ArgumentNullException("Guid for user " + ud.Username + " cannot be empty.");
                try
                {
                    // Normalising to the D form stores differently formatted spellings of the same
                    // GUID identically.
                    Guid g = Guid.Parse(ud.Guid);
                    ud.Guid = g.ToString("D");
                }
                catch (FormatException)
                {
                    throw new ArgumentException("The specified GUID for user " + ud.Username + " is invalid.");
                }
                User user = new User
                {
                    Domain = ud.Domain,
                    Username = ud.Username,
                    DistinguishedName = ud.DistinguishedName,
                    GUID = ud.Guid,
                    Settings = User.UserSetting.Default
                };
                // These flag rules match addUser: an administrator gets the Administrator flags, and
                // a group marks its members as admins.
                if (ud.Administrator == true)
                    user.Settings |= User.UserSetting.Administrator;
                if (ud.IsGroup == true)
                    user.Settings |= User.UserSetting.GroupMembersAreAdmins;
                SendMessage($"Adding user {ud.Domain}\\{ud.Username}");
                users.Add(user);
            }
            // An empty list is still passed to UpsertBatch, for example when every row was
            // skipped.
            return User.UpsertBatch(users);
        }

        /// <summary>
        /// Fetches the computer's GUID from Active Directory by its distinguished name and discards
        /// the other outputs. It then hands off to the overload that writes the record.
        /// </summary>
        public bool AddSelfServiceComputer(string username, string computerDn, bool requiresAuthorisation = false, bool requiresJustification = false)
        {
            DomainQueryConfig config = Configuration.ActiveDirectory.DomainComputerQueryConfig(false);
            try
            {
                DomainComputer.GetComputerDetailsByDistinguishedName(computerDn, out string? _, out string? computerGuid, out string? _, config);
                return AddSelfServiceComputer(username, computerDn, computerGuid!, requiresAuthorisation, requiresJustification);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception adding Self-Service computer {0} to user {1}.", ex, computerDn, username);
                throw;
            }
            finally
            {
                config = null!;
            }
        }

        /// <summary>
        /// Input row for bulk Self-Service import. UserDistinguishedName must match a user already
        /// in the database, because the bulk path looks up the user ID by it.
        /// </summary>
        public class SelfServiceComputerImportData
        {
            public string? UserDistinguishedName { get; set; }
            public string? ComputerDistinguishedName { get; set; }
            public string? ComputerGuid { get; set; }
            public bool RequiresJustification { get; set; }
            public bool RequiresAuthorisation { get; set; }
        }

        /// <summary>
        /// Null or empty input returns true before any clamping. The batch size follows the same 1
        /// to 100 clamp as AddUserFullDetails. The first failing batch stops the loop, and earlier
        /// batches stay written.
        /// </summary>
        public bool AddSelfServiceComputers(List<SelfServiceComputerImportData> ssData, int batchSize)
        {
            if (ssData is null || ssData.Count == 0)
                return true;
            if (batchSize < 1)
                batchSize = 50;
            else if (batchSize > 100)
                batchSize = 100; // do not exceed 100 since this query includes a potentially very long string of distinguished names. beyond 100, may break the sql command length limit
            if (ssData.Count <= batchSize)
            {
                SendMessage($"AddSelfServiceComputers count {ssData.Count} < {batchSize}");
                return AddSelfServiceComputers(ssData);
            }
            List<List<SelfServiceComputerImportData>> split = ssData.Split(batchSize);
            SendMessage($"AddSelfServiceComputers split into {split.Count}.");
            for (int i = 0; i < split.Count; i++)
            {
                SendMessage($"Batch {i}");
                if (AddSelfServiceComputers(split[i]) == false)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Collects database IDs for the distinct user DNs, comparing them case-insensitively. The
        /// result dictionary uses the default case-sensitive comparer, and Add throws if two
        /// returned keys are equal.
        /// </summary>
        private IReadOnlyDictionary<string, long> BatchGetUserIDs(List<SelfServiceComputerImportData> ssData)
        {
            if (ssData is null || ssData.Count == 0)
                return new Dictionary<string, long>();
            // Duplicates are removed before querying, so 450 rows that name 3 users query only 3
            // DNs, in a single chunk of up to 200.
            List<List<string>> split = ssData.Select(u => u.UserDistinguishedName!).Distinct(StringComparer.OrdinalIgnoreCase).ToList().Split(200);
            Dictionary<string, long> results = new Dictionary<string, long>();
            for (int i = 0; i < split.Count; i++)
            {
                foreach (KeyValuePair<string, long> result in User.GetUserIdsByDistinguishedName(split[i]))
                {
                    results.Add(result.Key, result.Value);
                }
            }
            return results;
        }

        /// <summary>
        /// Builds one SelfService row per input, skipping rows whose computer DN yields no common
        /// name or parent container. It returns true for empty input but false when every row was
        /// skipped, so a caller sees the same result for all-skipped rows as for a failed upsert.
        /// </summary>
        public bool AddSelfServiceComputers(List<SelfServiceComputerImportData> ssData)
        {
            if (ssData is null || ssData.Count == 0)
                return true;
            IReadOnlyDictionary<string, long> userIDs = BatchGetUserIDs(ssData);
            List<SelfService> items = new List<SelfService>();
            foreach (var sdi in ssData)
            {
                string? computerName = DomainHelper.DistinguishedNameToCommonName(sdi.ComputerDistinguishedName!);
                if (string.IsNullOrWhiteSpace(computerName) == true)
                    continue;
                string? container = DomainHelper.GetParentDistinguishedName(sdi.ComputerDistinguishedName!);
                if (string.IsNullOrWhiteSpace(container) == true)
                    continue;
                SendMessage(computerName + " => " + container);
                SelfService.SelfServiceOption ops = SelfService.SelfServiceOption.None;
                // Authorisation takes precedence. With both flags set only RequiresAuthorisation
                // is stored, and justification is recorded only when authorisation is off.
                if (sdi.RequiresAuthorisation == true)
                    ops |= SelfService.SelfServiceOption.RequiresAuthorisation;
                else if (sdi.RequiresJustification == true)
                    ops |= SelfService.SelfServiceOption.RequiresJustification;
                // The user ID is looked up with the lower-cased DN, so the entry is found only
                // when BatchGetUserIDs returned that exact lower-case key. A user missing from the
                // result throws KeyNotFoundException and aborts the whole batch. Every imported
                // row gets AuthoriserID 0 and a null Expiry.
                items.Add(new SelfService() { UserID = userIDs[sdi.UserDistinguishedName!.ToLowerInvariant()], Hostname = computerName!, ContainerDistinguishedName = container!, GUID = sdi.ComputerGuid!, Options = ops, AuthoriserID = 0, Expiry = null });
            }
            if (items.Count == 0)
                return false;
            return SelfService.UpsertBatch(items);
        }

        /// <summary>
        /// Writes one Self-Service record for a user already in the database. A missing user, a DN
        /// whose first element is not CN, or an empty common name is logged and returns false.
        /// Unexpected exceptions are logged and rethrown.
        /// </summary>
        public bool AddSelfServiceComputer(string username, string computerDn, string computerGuid, bool requiresAuthorisation = false, bool requiresJustification = false)
        {
            string? domain = null;
            try
            {
                username.SplitUsername(ref domain, ref username);
                User? user = User.FindUser(domain, username, true, true);
                if (user == null)
                {
                    Log.Write("Failed to add Self-Service to user {0}\\{1}: user not found in the database.", LogCat.Failure, domain, username);
                    return false;
                }
                LdapPath ldapPath = new LdapPath(computerDn);
                // Only a DN whose first path element has the CN prefix is accepted. That element's
                // name becomes the hostname, and the parent path, as a string, becomes the
                // container.
                if (ldapPath.Path[0].Prefix != DistinguishedNameElementPrefix.CN)
                {
                    Log.Write("Computer distinguished name {0} does not have a CN component.", LogCat.Failure, computerDn);
                    return false;
                }
                string commonName = ldapPath.Path[0].Name;
                string? container = ldapPath.Path.GetParent().ToString();
                if (string.IsNullOrWhiteSpace(commonName) == true)
                {
                    Log.Write("Failed to get the device common name from the distinguished name {0}.", LogCat.Failure, computerDn);
                    return false;
                }
                SelfService ss = new SelfService();
                ss.UserID = user.UserID;
                ss.Hostname = commonName;
                ss.ContainerDistinguishedName = container!;
                ss.GUID = computerGuid;
                // Uses the same authorisation-over-justification precedence as the bulk import.
                if (requiresAuthorisation == true)
                    ss.Options |= SelfService.SelfServiceOption.RequiresAuthorisation;
                else if (requiresJustification == true)
                    ss.Options |= SelfService.SelfServiceOption.RequiresJustification;
                // Writes through Insert rather than UpsertBatch; a false result is logged and
                // returned.
                if (ss.Insert() == false)
                {
                    Log.Write("Failed to insert a Self-Service record for user {0} to computer {1}.", LogCat.Failure, username, computerDn);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                Log.WriteException("Exception adding Self-Service computer {0} to {1}.", e, computerDn, username);
                throw;
            }
        }

        /// <summary>
        /// Without a computer DN, the user's entries are deleted through DeleteForUser. With one,
        /// the entry is matched only by user ID and the DN's common name, so the container part of
        /// the DN plays no part in the match.
        /// </summary>
        public bool RemoveSelfServiceComputer(string username, string? computerDn = null)
        {
            string? domain = null;
            try
            {
                username.SplitUsername(ref domain, ref username);
                User? user = User.FindUser(domain, username, true, true);
                if (user == null)
                {
                    Log.Write("Failed to remove Self-Service computer from user {0}: user not found in the database.", LogCat.Failure);
                    return false;
                }
                if (string.IsNullOrWhiteSpace(computerDn) == true)
                    return SelfService.DeleteForUser(user.UserID);
                LdapPath ldapPath = new LdapPath(computerDn);
                if (ldapPath.Path[0].Prefix != DistinguishedNameElementPrefix.CN)
                {
                    Log.Write("Computer distinguished name {0} does not have a CN component.", LogCat.Failure, computerDn);
                    return false;
                }
                string commonName = ldapPath.Path[0].Name;
                return SelfService.Delete(user.UserID, commonName);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception removing Self-Service computer {0} from {1}.", e, computerDn ?? "<Not Specified>", username);
                throw;
            }
        }

        /// <summary>
        /// Finds the domain for a bare name by querying Active Directory with a null domain, first
        /// as a user and then, with the group query settings, as a group. Any failure, including no
        /// match, is logged and yields null, which callers pass on to User.FindUser.
        /// </summary>
        private string? getUserDomain(string username)
        {
            DomainQueryConfig config = Configuration.ActiveDirectory.DomainUserQueryConfig();
            try
            {
                string? domain = null;
                DomainUser? user = DomainUser.FindUser(domain, username, config);
                if (user == null)
                {
                    config = Configuration.ActiveDirectory.DomainGroupQueryConfig();
                    DomainGroup? group = DomainGroup.FindGroup(domain, username, config);
                    if (group == null)
                        throw new KeyNotFoundException($"A user or group with the name {domain}/{username} could not be found in Active Directory.");
                    domain = group.Domain;
                }
                else
                    domain = user.Domain;
                return domain;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting user domain.", ex);
                return null;
            }
            finally
            {
                config = null!;
            }
        }

        /// <summary>
        /// SplitUsername runs outside the try, so an exception there reaches the caller. Every
        /// failure after it is logged and reported as false, including a user missing from the
        /// database.
        /// </summary>
        public bool RemoveUser(string username)
        {
            string? domain = null;
            username.SplitUsername(ref domain, ref username);
            try
            {
                // A name without a domain costs an Active Directory lookup before the database is
                // searched.
                if (string.IsNullOrWhiteSpace(domain))
                    domain = getUserDomain(username);
                User? user = User.FindUser(domain!, username, false, true, false);
                if (user == null)
                    throw new KeyNotFoundException(string.Format("The username {0}/{1} could not be found in the database.", domain, username));
                // The history entry is written only after a successful delete.
                // Environment.UserName records the operating-system account running this process.
                if (user.Delete() == true)
                {
                    HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_RemoveUser"), domain, username, Environment.UserName));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception removing user.", ex);
                return false;
            }
        }

        /// <summary>
        /// Works like the name-based overload but loads the record by ID, so no Active Directory
        /// query is made. An unknown ID is logged and returns false.
        /// </summary>
        public bool RemoveUser(long userId)
        {
            try
            {
                User user = new User();
                if (user.LoadByID(userId) == false)
                    throw new KeyNotFoundException(string.Format("The user with ID {0} could not be found in the database.", userId));
                if (user.Delete() == true)
                {
                    HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_RemoveUser"), user.Domain, user.Username, Environment.UserName));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception removing user.", ex);
                return false;
            }
        }

        /// <summary>
        /// Shared storing step for all single-entry adds. An empty name, domain or GUID is logged
        /// and returns false. The record is matched by GUID, not by name, so an account with a new
        /// name or DN updates its existing row instead of creating a second one.
        /// </summary>
        private bool addUser(string username, string domain, string guid, bool administrator, bool isGroup, string? distinguishedName = null)
        {
            if (string.IsNullOrWhiteSpace(username) == true)
            {
                Log.Write("Username cannot be empty.", LogCat.Failure);
                return false;
            }
            if (string.IsNullOrWhiteSpace(domain) == true)
            {
                Log.Write("Domain cannot be empty.", LogCat.Failure);
                return false;
            }
            if (string.IsNullOrWhiteSpace(guid) == true)
            {
                Log.Write("GUID cannot be empty.", LogCat.Failure);
                return false;
            }
            User? user = User.FindUserOrGroupByGUID(guid, true);
            if (user == null)
            {
                user = new User();
                user.Domain = domain;
                user.Username = username;
                user.GUID = guid;
                user.DistinguishedName = distinguishedName;
                user.Settings = User.UserSetting.Default;
                // Created is set only when a new row is made, and it is stored in UTC.
                user.Created = DateTime.UtcNow;
                if (administrator == true)
                    user.Settings |= User.UserSetting.Administrator;
                if (isGroup == true)
                    user.Settings |= User.UserSetting.GroupMembersAreAdmins;
                if (user.Insert() == true)
                {
                    if (isGroup == true)
                        HistoryLog.InsertWithNoUser(HistoryAction.AddUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_AddGroup"), domain, username, Environment.UserName));
                    else
                        HistoryLog.InsertWithNoUser(HistoryAction.AddUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_AddUser"), domain, username, Environment.UserName));
                    return true;
                }
                Log.Write("Failed to insert new using with username {0}.", LogCat.Failure, username);
                return false;
            }
            else
            {
                // Name, domain and DN are overwritten with the caller's values, so passing a null
                // distinguishedName clears a stored one.
                if (user.Domain != domain)
                    user.Domain = domain;
                if (user.Username != username)
                    user.Username = username;
                if (user.DistinguishedName != distinguishedName)
                    user.DistinguishedName = distinguishedName;
                // The Administrator flags are always set or cleared together.
                // Re-adding an existing entry without administrator therefore revokes rights it
                // already had.
                if (administrator == true)
                    user.Settings |= User.UserSetting.Administrator;
                else
                    user.Settings &= ~(User.UserSetting.Administrator);
                // isGroup is not read on this path, so GroupMembersAreAdmins on an existing row is
                // neither added nor removed. The history entry is ModifyUser whether or not the
                // entry is a group.
                if (user.Update() == true)
                {
                    HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_ModifyUser"), domain, username, Environment.UserName));
                    return true;
                }
                Log.Write("Failed to update details of user {0}.", LogCat.Failure, username);
                return false;
            }
        }

        /// <summary>
        /// Lists explicit entries as domain/name, two tab characters and tags. For example, a group
        /// with the Administrator flag becomes 'CORP/Helpdesk' followed by ' [Group] [Edit
        /// Settings]'. Errors are logged and return an empty list, the same result as having no
        /// entries.
        /// </summary>
        public IReadOnlyList<string> GetUsers()
        {
            try
            {
                IReadOnlyList<User> users = User.AllExplicitUsers();
                if (users == null || users.Count == 0)
                    return new List<string>();
                List<string> usernames = new List<string>();
                foreach (User user in users)
                {
                    usernames.Add($"{user.Domain}/{user.Username}\t\t{(user.Settings.HasFlag(User.UserSetting.GroupMembersAreAdmins) == true ? " [Group]" : "")}{(user.Settings.HasFlag(User.UserSetting.Administrator) == true ? " [Edit Settings]" : "")}");
                }                
                return usernames;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting users.", ex);
                return new List<string>();
            }
        }

        /// <summary>
        /// Flat view of a stored entry. IsGroup mirrors the GroupMembersAreAdmins flag and IsAdmin
        /// mirrors the Administrator flag.
        /// </summary>
        public class UserInfo
        {
            public long UserID;
            public string? Domain;
            public string? Username;
            public bool IsGroup;
            public bool IsAdmin;
            public bool TwoFactorEnabled;

            /// <summary>
            /// Appends a bracketed tag list after one tab only when a flag is set. Group plus admin
            /// gives 'CORP/Helpdesk' then '[Group, Admin]', admin alone gives '[Admin]', and with
            /// neither flag only 'CORP/Helpdesk' is returned.
            /// </summary>
            public override string ToString()
            {
                string str = Domain + "/" + Username;
                if (IsGroup == true || IsAdmin == true)
                {
                    str += "\t[";
                    if (IsGroup == true)
                        str += "Group" + (IsAdmin == true ? ", " : "");
                    if (IsAdmin == true)
                        str += "Admin";
                    str += "]";
                }
                return str;
            }
        }

        /// <summary>
        /// Maps every row returned by User.All to a UserInfo. TwoFactorEnabled is true whenever a
        /// two-factor key is stored, whatever its content. Errors are logged and return an empty
        /// list.
        /// </summary>
        public IReadOnlyList<UserInfo> GetUserDetails()
        {
            try
            {
                IReadOnlyList<User> users = User.All(true, false, true);
                if (users == null || users.Count == 0)
                    return new List<UserInfo>();
                List<UserInfo> infos = new List<UserInfo>();
                foreach (User user in users)
                {
                    infos.Add(new UserInfo() { UserID = user.UserID, Domain = user.Domain, Username = user.Username, IsGroup = user.Settings.HasFlag(User.UserSetting.GroupMembersAreAdmins), IsAdmin = user.Settings.HasFlag(User.UserSetting.Administrator), TwoFactorEnabled = user.TwoFactorKey != null });
                }
                return infos;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting users.", ex);
                return new List<UserInfo>();
            }
        }

        /// <summary>
        /// Unlike RemoveUser, the split happens inside the try, so every failure is logged and
        /// returns false. The in-memory key is cleared first and ClearTwoFactorKey then does the
        /// database write. History is added only when that write succeeds.
        /// </summary>
        public bool DisableTwoFactor(string username)
        {
            string? domain = null;
            try
            {
                username.SplitUsername(ref domain, ref username);
                if (string.IsNullOrWhiteSpace(domain) == true)
                    domain = getUserDomain(username);
                User? user = User.FindUser(domain!, username, true, false, false);
                if (user == null)
                    throw new KeyNotFoundException(string.Format("The username {0}/{1} could not be found in the database.", domain, username));
                user.TwoFactorKey = null;
                if (user.ClearTwoFactorKey() == true)
                {
                    HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_DisableTFA"), domain, username, Environment.UserName));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception disabling TwoFactor.", ex);
                return false;
            }
        }

        /// <summary>
        /// ID-based variant that skips the name split and the Active Directory lookup. An unknown
        /// ID is logged and returns false.
        /// </summary>
        public bool DisableTwoFactor(long userId)
        {
            try
            {
                User user = new User();
                if (user.LoadByID(userId) == false)
                    throw new KeyNotFoundException(string.Format("The user with ID {0} could not be found in the database.", userId));
                user.TwoFactorKey = null;
                if (user.ClearTwoFactorKey() == true)
                {
                    HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_DisableTFA"), user.Domain, user.Username, Environment.UserName));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception disabling TwoFactor.", ex);
                return false;
            }
        }

        /// <summary>
        /// Changes only the Administrator flag of a stored entry. The history entry records the
        /// requested state, so granting rights to an entry that already has them still logs an
        /// AddAdmin event.
        /// </summary>
        public bool ChangeAdministrator(string username, bool administrator)
        {
            string? domain = null;
            username.SplitUsername(ref domain, ref username);
            try
            {
                if (string.IsNullOrWhiteSpace(domain) == true)
                    domain = getUserDomain(username);
                User? user = User.FindUser(domain!, username, false, false, false);
                if (user == null)
                    throw new KeyNotFoundException(string.Format("The username {0}/{1} could not be found in the database.", domain, username));
                // The Administrator flags are toggled together, and all other settings are kept
                // unchanged.
                user.Settings = administrator ? (user.Settings | User.UserSetting.Administrator) : (user.Settings & ~(User.UserSetting.Administrator));
                if (user.Update() == true)
                {
                    if (administrator == true)
                        HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_AddAdmin"), domain, username, Environment.UserName));
                    else
                        HistoryLog.InsertWithNoUser(HistoryAction.EditUser, string.Format(Language.GetSystemString("historyLog_Event_Cmd_RemoveAdmin"), domain, username, Environment.UserName));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception changing administrator.", ex);
                return false;
            }
        }
    }
}
