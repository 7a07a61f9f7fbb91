/*
 * Resolves imported user and computer rows against Active Directory and writes them into a local
 * SQLite database. Import runs in strict stages: it looks up every user, then every distinct
 * computer value, and it returns a failure result before touching the database if any lookup in a
 * stage fails. The lookups fill fields on the shared SelfServiceUser objects in place, and the
 * database stages read those fields back. All writes share one transaction, so user rows, the
 * optional sync deletes and the computer links are committed or rolled back together.
 */
using zentenix.log;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static impsscsv.SelfServiceUser;

namespace impsscsv
{
    class DataImporter
    {
        public Exception LastError { get; private set; }
        /// <summary>
        /// Chooses how each Computer value is searched for: by name, GUID or distinguished name.
        /// </summary>
        public ComputerIdentifierType ComputerIDType;
        /// <summary>
        /// Domain of this machine, used for rows whose Domain is blank; null when it could not be
        /// read.
        /// </summary>
        private string currentDomainName;
        /// <summary>
        /// When true, each imported user's existing self-service computers are deleted before the
        /// new ones are added.
        /// </summary>
        public bool SyncMode;
        /// <summary>
        /// The check results name the stage that stopped the import and whether every lookup in it
        /// failed or only some did.
        /// </summary>
        public enum ImportResult
        {
            AllUserChecksFailed,
            SomeUserChecksFailed,
            AllComputerChecksFailed,
            SomeComputerChecksFailed,
            AllSucceeded,
            DatabaseError,
        }
        public ImportResult Import(List<SelfServiceUser> selfServiceUsers, IProgress<ProgressMsg> progress)
        {
            // Must be set before CheckUsernames, which copies it into rows that have no domain.
            currentDomainName = GetDefaultDomainName();
            ImportResult usernameCheckResult = CheckUsernames(selfServiceUsers, progress);
            // A single failed user lookup ends the import here, with nothing written.
            if (usernameCheckResult != ImportResult.AllSucceeded) return usernameCheckResult;

            ImportResult ADComputerCheckResult = GetComputerGuids(selfServiceUsers, progress);
            if (ADComputerCheckResult != ImportResult.AllSucceeded) return ADComputerCheckResult;

            using (var connection = GetDatabaseConnection())
            {
                if (connection == null)
                {
                    Log.Write("Failed to connect to the database.", LogCat.Error);
                    return ImportResult.DatabaseError;
                }

                // Nothing below takes effect until Commit; an exception in any stage rolls back
                // every insert and delete made so far.
                using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        AddUsersToDatabase(selfServiceUsers, progress, connection, transaction);
                        // Runs after users are inserted and before computers are added, so each
                        // user's previous links are replaced rather than merged.
                        if (SyncMode) RemoveExistingSelfServiceComputersFromDatabase(selfServiceUsers, progress, connection, transaction);
                        AddSelfServiceComputersToDatabase(selfServiceUsers, progress, connection, transaction);

                        transaction.Commit();
                        return ImportResult.AllSucceeded;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception inserting users. Rolling back changes.", ex);
                        transaction.Rollback();
                        return ImportResult.DatabaseError;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the name of the domain this computer belongs to, or null when the lookup throws,
        /// for example on a machine that is not domain-joined.
        /// </summary>
        private string GetDefaultDomainName()
        {
            try
            {
                using (Domain domain = Domain.GetComputerDomain())
                {
                    return domain.Name;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a stage's counts to a result. Counts of 5 and 0 give AllSucceeded, 0 and 3 give an
        /// All…Failed value, and 4 and 1 give a Some…Failed value. An empty stage (0 and 0) counts
        /// as AllSucceeded.
        /// </summary>
        private ImportResult GetResult(int successCount, int failCount, bool userChecks)
        {
            if (failCount == 0) return ImportResult.AllSucceeded;
            if (successCount == 0 & userChecks) return ImportResult.AllUserChecksFailed;
            if (successCount == 0 & !userChecks) return ImportResult.AllComputerChecksFailed;
            if (userChecks) return ImportResult.SomeUserChecksFailed;
            return ImportResult.SomeComputerChecksFailed;
        }

        /// <summary>
        /// Looks up each row's username with up to eight lookups at once and stores the GUID and
        /// distinguished name of the matching user or group on the row. Rows that are not found
        /// keep their previous values.
        /// </summary>
        private ImportResult CheckUsernames(List<SelfServiceUser> selfServiceUsers, IProgress<ProgressMsg> progress)
        {
            if (progress != null) progress.Report(new ProgressMsg(0, "Checking user information..."));

            int successCount = 0;
            int failCount = 0;
            int searchProgress = 0;

            var options = new ParallelOptions { MaxDegreeOfParallelism = 8 };
            Parallel.ForEach(selfServiceUsers, options, user =>
            {
                // Fills a blank domain in place, so the row carries the default domain into the
                // later database insert.
                if (string.IsNullOrWhiteSpace(user.Domain)) user.Domain = currentDomainName;

                if (UserExistsInDomain(user.Domain, user.Username, out string guid, out string dn, out bool isGroup))
                {
                    user.FoundInActiveDirectory = true;
                    user.UserGUID = guid;
                    user.UserDistinguishedName = dn;
                    user.UserIsGroup = isGroup;
                    successCount++;
                }
                else failCount++;

                // The reported value is the number of rows handled so far, in completion order.
                searchProgress++;
                if (progress != null) progress.Report(new ProgressMsg(searchProgress, "Checking user information..."));
            });

            return GetResult(successCount, failCount, true);
        }

        /// <summary>
        /// Looks up each distinct Computer value once and then copies the result to every row
        /// naming that computer.
        /// </summary>
        private ImportResult GetComputerGuids(List<SelfServiceUser> selfServiceUsers, IProgress<ProgressMsg> progress)
        {
            // Grouping uses the exact string, so 'PC01' and 'pc01' are looked up separately. The
            // first row of each group stands for the group and receives the lookup result.
            List<SelfServiceUser> computers = (from c in selfServiceUsers group c by c.Computer into g select g.First()).ToList();

            if (progress != null) progress.Report(new ProgressMsg(0, "Looking up computers...", computers.Count));

            int successCount = 0;
            int failCount = 0;
            int searchProgress = 0;

            var options = new ParallelOptions { MaxDegreeOfParallelism = 8 };
            Parallel.ForEach(computers, options, computer =>
            {
                // Blank computers count as neither success nor failure, so a file with no
                // computers at all yields AllSucceeded.
                if (!string.IsNullOrWhiteSpace(computer.Computer))
                {
                    if (LookupADComputerGuid(computer.Computer, ComputerIDType, out string hostname, out string guid, out string containerDN))
                    {
                        if (!string.IsNullOrWhiteSpace(guid))
                        {
                            computer.ComputerGUID = guid;
                            computer.ComputerHostname = hostname;
                            computer.ComputerContainerDN = containerDN;
                            successCount++;
                        } else failCount++;
                    } else failCount++;

                    searchProgress++;
                    if (progress != null) progress.Report(new ProgressMsg(searchProgress, "Looking up computers..."));
                }
            });

            // Match up the hosts to their respective rows
            foreach (SelfServiceUser selfServiceUser in selfServiceUsers)
            {
                foreach (SelfServiceUser computer in computers)
                {
                    // Rows are matched ignoring case, and a result is copied only when all three
                    // fields are filled. Rows left blank are skipped later by
                    // AddSelfServiceComputersToDatabase.
                    if (!string.IsNullOrWhiteSpace(computer.ComputerHostname) && !string.IsNullOrWhiteSpace(computer.ComputerGUID) && !string.IsNullOrWhiteSpace(computer.ComputerContainerDN) && String.Compare(selfServiceUser.Computer, computer.Computer, true) == 0)
                    {
                        selfServiceUser.ComputerContainerDN = computer.ComputerContainerDN;
                        selfServiceUser.ComputerGUID = computer.ComputerGUID;
                        selfServiceUser.ComputerHostname = computer.ComputerHostname;
                    }
                }
            }

            return GetResult(successCount, failCount, false);
        }

        /// <summary>
        /// Finds a user by sAMAccountName; if none exists, it retries once with checkGroups set to
        /// find a group of that name instead. It returns the GUID in 'D' form (hyphenated hex), the
        /// distinguished name and whether a group matched. Any exception yields false.
        /// </summary>
        private bool UserExistsInDomain(string domain, string username, out string guid, out string distinguishedName, out bool isGroup, bool checkGroups = false)
        {        
            guid = null;
            distinguishedName = null;
            isGroup = false;

            if (string.IsNullOrWhiteSpace(username)) return false;

            try
            {
                // A null domain name leaves the choice of domain to PrincipalContext.
                if (string.IsNullOrWhiteSpace(domain))
                {
                    domain = null;
                    Log.Write("Checking user {0}.", LogCat.Debug, username);
                } else
                {
                    Log.Write("Checking user {0}\\{1}.", LogCat.Debug, domain, username);
                }

                using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, domain, null, ContextOptions.Negotiate))
                {
                    if (ctx == null)
                    {
                        Log.Write("Failed to connect to the user's domain.", LogCat.Error);
                        return false;
                    }

                    if (checkGroups)
                    {
                        using (GroupPrincipal group = GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username))
                        {
                            if (group == null)
                            {
                                Log.Write("Failed to locate the user as a group.", LogCat.Warning);
                                return false;
                            }
                            // The found group must carry exactly the requested sAMAccountName,
                            // compared without case.
                            if (string.Compare(username, group.SamAccountName, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                Log.Write("Group sAMAccountName mismatch: looked for '{0}', found '{1}'.", LogCat.Debug, username, group.SamAccountName);
                                return false;
                            }
                            if (!group.Guid.HasValue)
                            {
                                Log.Write("Group does not have a GUID or it could not be read.", LogCat.Warning);
                                return false;
                            }

                            Log.Write("Group located.", LogCat.Debug);
                            guid = group.Guid.Value.ToString("D");
                            distinguishedName = group.DistinguishedName;
                            isGroup = true;
                            return true;
                        }
                    }

                    using (UserPrincipal user = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, username))
                    {                        
                        if (user == null)
                        {
                            Log.Write("Failed to locate the user, checking for groups.", LogCat.Warning);
                            // The repeat call passes checkGroups as true, so it takes the group
                            // branch and cannot recurse again.
                            return UserExistsInDomain(domain, username, out guid, out distinguishedName, out isGroup, true);
                        }
                        // The found user must carry exactly the requested sAMAccountName, compared
                        // without case.
                        if (string.Compare(username, user.SamAccountName, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            Log.Write("User sAMAccountName mismatch: looked for '{0}', found '{1}'.", LogCat.Debug, username, user.SamAccountName);
                            return false;
                        }
                        if (!user.Guid.HasValue)
                        {
                            Log.Write("User does not have a GUID or it could not be read.", LogCat.Warning);
                            return false;
                        }
                        Log.Write("User located.", LogCat.Debug);
                        guid = user.Guid.Value.ToString("D");
                        distinguishedName = user.DistinguishedName;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception searching for user", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the container part of a computer's distinguished name, searching for 'cn=' from
        /// index 3 to skip the object's own leading 'CN='. 'CN=PC01,CN=Computers,DC=corp,DC=local'
        /// gives 'CN=Computers,DC=corp,DC=local', and 'CN=PC01,OU=Desks,DC=corp' gives
        /// 'OU=Desks,DC=corp'. Blank input, or input with no recognised part, gives null.
        /// </summary>
        private string StripComputerFromDN(string computerDN)
        {
            if (string.IsNullOrWhiteSpace(computerDN)) return null;
            if (computerDN.ToLowerInvariant().IndexOf("cn=", 3) >= 0) return computerDN.Substring(computerDN.ToLowerInvariant().IndexOf("cn=", 3));
            if (computerDN.ToLowerInvariant().IndexOf("ou=") >= 0) return computerDN.Substring(computerDN.ToLowerInvariant().IndexOf("ou="));
            if (computerDN.ToLowerInvariant().IndexOf("dc=") >= 0) return computerDN.Substring(computerDN.ToLowerInvariant().IndexOf("dc="));
            return null;
        }

        /// <summary>
        /// Finds a computer by the chosen identifier type and returns its name, its GUID in 'D'
        /// form and its container DN. Returns false when the value is blank, the computer is
        /// missing or has no GUID, or the search throws.
        /// </summary>
        private bool LookupADComputerGuid(string computer, ComputerIdentifierType identifier, out string hostname, out string guid, out string containerDN)
        {
            hostname = null; guid = null; containerDN = null;
            if (string.IsNullOrWhiteSpace(computer)) return false;

            try
            {
                Log.Write("Checking for computer {0}, identified by {1}.", LogCat.Debug, computer, identifier);

                // Here the domain is always left to PrincipalContext, whereas user lookups pass
                // each row's domain.
                using (PrincipalContext ctx = new PrincipalContext(ContextType.Domain, null, null, ContextOptions.Negotiate))
                {
                    if (ctx == null)
                    {
                        Log.Write("Failed to connect to the domain.", LogCat.Error);
                        return false;
                    }

                    // SamAccountName is used only when the identifier matches none of the three
                    // cases below.
                    IdentityType type = IdentityType.SamAccountName;
                    switch (identifier)
                    {
                        case ComputerIdentifierType.Hostname:
                            type = IdentityType.Name;
                            break;
                        case ComputerIdentifierType.GUID:
                            type = IdentityType.Guid;
                            break;
                        case ComputerIdentifierType.DistinguishedName:
                            type = IdentityType.DistinguishedName;
                            break;
                    }

                    using (ComputerPrincipal computerPrincipal = ComputerPrincipal.FindByIdentity(ctx, type, computer))
                    {
                        if (computerPrincipal == null)
                        {
                            Log.Write("Failed to locate the computer.", LogCat.Warning);
                            return false;
                        }
                        if (!computerPrincipal.Guid.HasValue)
                        {
                            Log.Write("Computer located, but failed to read its GUID.", LogCat.Warning);
                            return false;
                        }

                        Log.Write("Computer located, GUID confirmed as: {0}.", LogCat.Debug, computerPrincipal.Guid.Value.ToString("D"));
                        hostname = computerPrincipal.Name;
                        guid = computerPrincipal.Guid.Value.ToString("D");
                        // A null container DN still returns true and counts as a success, but
                        // GetComputerGuids then copies nothing to the matching rows.
                        containerDN = StripComputerFromDN(computerPrincipal.DistinguishedName);

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception searching for computer", ex);
                return false;
            }
        }

        /// <summary>
        /// Opens the database file at a fixed path under the machine-wide application data folder.
        /// Returns null when the file is missing and does not create it; the caller owns and
        /// disposes the connection.
        /// </summary>
        private System.Data.SQLite.SQLiteConnection GetDatabaseConnection()
        {
            string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS", "overlaps.sqlite");
            if (!System.IO.File.Exists(dbPath))
            {
                Log.Write("OVERLAPS database not found at: {0}", LogCat.Error, dbPath);
                return null;
            }

            // Foreign keys are enforced on this connection, so inserts must satisfy the schema's
            // references.
            var connection = new System.Data.SQLite.SQLiteConnection($"Data Source={dbPath};Version=3;Foreign Keys=true;Pooling=True;Max Pool Size=100;");
            connection.Open();

            return connection;
        }

        /// <summary>
        /// Inserts one User row per distinct user GUID; rows whose lookup failed have a null GUID
        /// and are dropped.
        /// </summary>
        private void AddUsersToDatabase(List<SelfServiceUser> selfServiceUsers, IProgress<ProgressMsg> progress, System.Data.SQLite.SQLiteConnection connection, System.Data.SQLite.SQLiteTransaction transaction)
        {
            if (selfServiceUsers == null || selfServiceUsers.Count == 0) return;

            // Keeps the first row for each GUID, so several rows for one account insert it only
            // once.
            List<SelfServiceUser> users = (from u in selfServiceUsers group u by u.UserGUID into g select g.First()).Where(u => u.UserGUID != null).ToList();
            if (progress != null) progress.Report(new ProgressMsg(0, $"Adding {users.Count} users to the database...", users.Count));

            int userInsertProgress = 0;
            foreach (SelfServiceUser user in users)
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand("", connection, transaction))
                {
                    Log.Write("Attempting to add user {0}\\{1} to the database (if they aren't already registered).", LogCat.Debug, user.Domain, user.Username);
                    // INSERT OR IGNORE skips rows that a constraint rejects, and ExecuteNonQuery
                    // then returns 0, which is logged as an existing user. The values are bound as
                    // parameters, not placed into the text.
                    cmd.CommandText = $"INSERT OR IGNORE INTO User (Username, Domain, GUID, DistinguishedName, Settings, Created) VALUES ($username, $domain, $guid, $dn, $settings, DATETIME('now'))";

                    // Settings stores 1 for a group and 0 for a user.
                    int groupFlag = 0;
                    if (user.UserIsGroup) groupFlag = 1;

                    cmd.Parameters.AddWithValue("$username", user.Username);
                    cmd.Parameters.AddWithValue("$domain", user.Domain);
                    cmd.Parameters.AddWithValue("$guid", user.UserGUID);
                    cmd.Parameters.AddWithValue("$dn", user.UserDistinguishedName);
                    cmd.Parameters.AddWithValue("$settings", groupFlag);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        Log.Write("Inserted user {0} into the database.", LogCat.Debug, user.Username);
                    } else
                    {
                        Log.Write("User {0} was not inserted - they may already exist.", LogCat.Debug, user.Username);
                    }

                    userInsertProgress++;
                    if (progress != null) progress.Report(new ProgressMsg(userInsertProgress, $"Added {userInsertProgress} users to the database...", users.Count));
                }
            }
        }

        /// <summary>
        /// Adds one SelfService row per input row whose computer lookup succeeded, linking it to
        /// the User row with the same GUID.
        /// </summary>
        private void AddSelfServiceComputersToDatabase(List<SelfServiceUser> selfServiceUsers, IProgress<ProgressMsg> progress, System.Data.SQLite.SQLiteConnection connection, System.Data.SQLite.SQLiteTransaction transaction)
        {
            if (selfServiceUsers == null || selfServiceUsers.Count == 0) return;

            if (progress != null) progress.Report(new ProgressMsg(0, $"Adding {selfServiceUsers.Count} self service computers to the database...", selfServiceUsers.Count));

            int sscInsertProgress = 0;
            foreach (SelfServiceUser user in selfServiceUsers)
            {
                // Skipped rows do not advance the progress count, so it can end below the reported
                // total.
                if (string.IsNullOrWhiteSpace(user.ComputerContainerDN) || string.IsNullOrWhiteSpace(user.ComputerGUID) || string.IsNullOrWhiteSpace(user.ComputerHostname))
                {
                    Log.Write("No computer details for user {0} computer {1}.", LogCat.Warning, user.Username, user.Computer);
                } else
                {
                    using (var cmd = new System.Data.SQLite.SQLiteCommand("", connection, transaction))
                    {
                        // The SELECT takes UserID from the User row inserted earlier in this
                        // transaction. If no User has this GUID, nothing is inserted and 0 is
                        // returned.
                        cmd.CommandText = "INSERT OR IGNORE INTO SelfService (UserID, Hostname, ContainerDistinguishedName, GUID, Options) SELECT UserID, $hostname, $containerdn, $compguid, 0 FROM User WHERE User.GUID = $userguid";
                        cmd.Parameters.AddWithValue("$userguid", user.UserGUID);
                        cmd.Parameters.AddWithValue("$hostname", user.ComputerHostname);
                        cmd.Parameters.AddWithValue("$containerdn", user.ComputerContainerDN);
                        cmd.Parameters.AddWithValue("$compguid", user.ComputerGUID);
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            Log.Write("Inserted self service computer {0} for user {1} into the database.", LogCat.Debug, user.ComputerHostname, user.Username);
                        } else
                        {
                            Log.Write("Self service computer {0} for user {1} was not inserted - they may already exist.", LogCat.Debug, user.ComputerHostname, user.Username);
                        }
                        sscInsertProgress++;
                        if (progress != null) progress.Report(new ProgressMsg(sscInsertProgress, $"Added {sscInsertProgress} self service computers to the database...", selfServiceUsers.Count));
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every SelfService row of each imported user, so after commit those users hold
        /// only the links this import adds.
        /// </summary>
        private void RemoveExistingSelfServiceComputersFromDatabase(List<SelfServiceUser> selfServiceUsers, IProgress<ProgressMsg> progress, System.Data.SQLite.SQLiteConnection connection, System.Data.SQLite.SQLiteTransaction transaction)
        {
            // Repeats the caller's SyncMode check, so calling this outside sync mode does nothing.
            if (!SyncMode) return;
            if (selfServiceUsers == null || selfServiceUsers.Count == 0) return;

            // Same deduplication as AddUsersToDatabase, so each user's rows are deleted once.
            List<SelfServiceUser> users = (from u in selfServiceUsers group u by u.UserGUID into g select g.First()).Where(u => u.UserGUID != null).ToList();
            if (progress != null) progress.Report(new ProgressMsg(0, $"Removing existing self service computers from {users.Count} users from the database...", users.Count));

            int userRemoveProgress = 0;
            foreach (SelfServiceUser user in users)
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand("", connection, transaction))
                {
                    Log.Write("Attempting to add user {0}\\{1} to the database (if they aren't already registered).", LogCat.Debug, user.Domain, user.Username);
                    // The subquery maps the directory GUID to local UserIDs; a user with no User
                    // row deletes nothing.
                    cmd.CommandText = $"DELETE FROM SelfService WHERE UserID IN (SELECT UserID FROM User WHERE GUID = $guid)";

                    cmd.Parameters.AddWithValue("$guid", user.UserGUID);

                    int deleted = cmd.ExecuteNonQuery();
                    if (deleted > 0)
                    {
                        Log.Write("Removed {0} self service computers from user {1}.", LogCat.Debug, deleted, user.Username);
                    } else
                    {
                        Log.Write("User {0} did not have any existing self service computers.", LogCat.Debug, user.Username);
                    }
                    userRemoveProgress++;
                    if (progress != null) progress.Report(new ProgressMsg(userRemoveProgress, $"Synced {userRemoveProgress} users...", users.Count));
                }
            }
        }
    }
}
