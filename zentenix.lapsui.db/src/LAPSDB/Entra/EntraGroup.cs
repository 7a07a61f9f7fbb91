using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.db.LAPSDB.Entra
{
    /// <summary>
    /// Provides methods to manage a cache of a tenant's Entra groups.  Groups are stored
    /// in the abstract container table <see cref="ADContainer"/>.
    /// </summary>
    public class EntraGroup
    {

        /// <summary>
        /// The number of groups to update at the same time
        /// </summary>
        private const int UPDATE_BATCH_SIZE = 50;

        /// <summary>
        /// Preferable use a lock-object for performance reasons
        /// </summary>
        private static readonly object _lockObject = new object();
        /// <summary>
        /// Refresh the groups associated with an Entra tenant using the provided information.
        /// </summary>
        /// <param name="tenantDbId">TID for the tenant</param>
        /// <param name="entraGroups">Group data to use to update</param>
        public static void RefreshGroups(long tenantDbId, ADContainer.ContainerState defaultState, IReadOnlyList<ADContainer> entraGroups)
        {
            // get tenant information
            var tenant = EntraTenant.GetById(tenantDbId);
            // The tenant's virtual container ID is the parent key for every row touched below, so
            // a missing tenant must stop the refresh before any transaction starts.
            if (null == tenant)
            {
                throw new ArgumentException($"A tenant with ID {tenantDbId} could not be located in the database.");
            }

            #region Prepare transaction for updates

            // start lock to ensure that collisions do not occur
            lock (_lockObject)
            {
                // The static lock only serializes refreshes within this process; the serializable
                // transaction covers the database work itself.
                using (var conn = DatabaseSettings.GetConnection())
                using (SQLiteTransaction txn = conn.BeginTransaction(IsolationLevel.Serializable))
                {
                    bool commit = false;
                    try
                    {
                        // first, initiate the process
                        initiateUpdateOperation(conn, txn, tenant.VirtualContainerID);
                        // create temporary table to populate adcontainer
                        createTemporaryTable(conn, txn);

                        // if there aren't any groups to update, just move along to cleaning up the mess
                        if (null != entraGroups && entraGroups.Count > 0)
                        {
                            // if there are few enough objects, just send them all together
                            if (entraGroups.Count <= UPDATE_BATCH_SIZE)
                            {
                                // A batch is capped at 50 rows, so each multi-row insert uses at
                                // most 150 parameters.
                                RefreshGroupsBatch(conn, txn, tenant.VirtualContainerID, defaultState, entraGroups);
                            }
                            else
                            {
                                // work in batches
                                foreach (var batch in entraGroups.Split(UPDATE_BATCH_SIZE))
                                {
                                    // For example, 120 groups become batches of 50, 50 and 20,
                                    // each merged in the same transaction.
                                    RefreshGroupsBatch(conn, txn, tenant.VirtualContainerID, defaultState, batch);
                                }
                            }
                        }


                        // cleanup time, update all the old legacy objects
                        markLegacyContainersAsDeleted(conn, txn, tenant.VirtualContainerID);
                        // toss out the rejects whose safe period has elapsed
                        deletedRemovedContainers(conn, txn, tenant.VirtualContainerID);
                        commit = true;


                        // Returning here does not skip the finally block, so the commit below
                        // still runs after all steps above have succeeded.
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and swallowed, so callers get no signal that the
                        // refresh failed; the whole refresh, including every batch already merged,
                        // is rolled back together.
                        Log.WriteException("Exception refreshing Entra group batch.", ex);
                        txn.Rollback();
                        return;
                    }
                    finally
                    {
                        if (commit)
                        {
                            // Commit happens only when every step reached the flag; on failure the
                            // catch has already rolled back, so the flag keeps the finally block
                            // from committing a rolled-back transaction.
                            txn.Commit();
                        }
                    }
                    #endregion
                }
            }
        }
        /// <summary>
        /// Update AD containers for a batch of groups using a temporary table
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        /// <param name="tenantVcId">Entra tenant virtual container id</param>
        /// <param name="entraGroups">List of Entra group objects to update.</param>
        private static void RefreshGroupsBatch(SQLiteConnection connection, SQLiteTransaction transaction, long tenantVcId, ADContainer.ContainerState defaultState, IReadOnlyList<ADContainer> entraGroups)
        {
            // An empty batch would build an INSERT with no VALUES rows, which is invalid SQL, so
            // it is skipped.
            if (null == entraGroups || 0 == entraGroups.Count)
            {
                return;
            }

            // next, populate the table with data from the list of groups
            populateTemporaryTable(connection, transaction, entraGroups);
            // perform the merge... this will insert and update depending on whether
            // records already exist officially
            mergeTemporaryTable(connection, transaction, tenantVcId, defaultState);
            // clear the temporary table in preparation for the next round
            clearTemporaryTable(connection, transaction);
        }
        /// <summary>
        /// Create a temporary table in memory that has the same structure as the official table.
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        private static void createTemporaryTable(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var cmd = new SQLiteCommand("", connection, transaction))
            {
                // The table lives in the connection's temp schema and is never dropped here; it
                // disappears when the connection closes. Creating it a second time on the same
                // connection would fail because there is no IF NOT EXISTS.
                cmd.CommandText =
                    "CREATE TEMPORARY TABLE tmpEntraGroupUpdate " +
                    "( Name, GUID, DistinguishedName)";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Add containers to the temporary table in a bulk insert operation.
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        /// <param name="entraGroups">List of Entra group objects to update.</param>
        private static void populateTemporaryTable(SQLiteConnection connection, SQLiteTransaction transaction, IReadOnlyList<ADContainer> entraGroups)
        {
            using (var cmd = new SQLiteCommand("", connection, transaction))
            {
                // One INSERT carries all rows of the batch, with numbered parameters per row, for
                // example "($name0, $guid0, $dn0) , ($name1, $guid1, $dn1)" for two groups.
                cmd.CommandText = "INSERT INTO tmpEntraGroupUpdate (Name, GUID, DistinguishedName) VALUES ";
                for (int i = 0; i < entraGroups.Count; i++)
                {
                    if (i > 0) { cmd.CommandText += ", "; }
                    cmd.CommandText += string.Format(
                        "($name{0}, $guid{1}, $dn{2}) ",
                        i, i, i
                    );
                    // DisplayName goes into the temporary Name column, which the merge writes to
                    // ADContainer.DisplayName.
                    cmd.Parameters.AddWithValue(string.Format("$name{0}", i), entraGroups[i].DisplayName); //.net4.7.2 doesn't tolerate ?? well
                    cmd.Parameters.AddWithValue(string.Format("$guid{0}", i), entraGroups[i].GUID);
                    cmd.Parameters.AddWithValue(string.Format("$dn{0}", i), entraGroups[i].DistinguishedName);
                }
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Empty the temporary table to prepare it for the next round of updates.
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        private static void clearTemporaryTable(SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var cmd = new SQLiteCommand("", connection, transaction))
            {
                // The temporary table must be emptied between batches, otherwise the next merge
                // would re-insert rows from earlier batches.
                cmd.CommandText = "DELETE FROM tmpEntraGroupUpdate";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Merge the updated information with the records contained in the main table.
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        /// <param name="tenantVcId">Entra tenant virtual container id</param>
        private static void mergeTemporaryTable(SQLiteConnection connection, SQLiteTransaction transaction, long tenantVcId, ADContainer.ContainerState defaultState = ADContainer.ContainerState.Disabled)
        {
            using (var cmd = new SQLiteCommand("", connection, transaction))
            {
                // New rows get the default state; existing rows, matched on GUID, keep their state
                // bits except to-be-deleted and deleted, which are cleared, so an enabled or
                // disabled choice survives a refresh. Name is set to the GUID in both paths.
                cmd.CommandText =
                    "INSERT INTO ADContainer (ParentID, Name, DisplayName, GUID, DistinguishedName, Path," +
                    " ContainerType, State, LastUpdate) " +
                    "SELECT $tenantVcId, tmpt.GUID, tmpt.Name, tmpt.GUID, tmpt.DistinguishedName, tmpt.DistinguishedName," +
                    " $typeEG, $stateDefault, DATETIME('now') " +
                    "FROM tmpEntraGroupUpdate AS tmpt " +
                    "WHERE true " +      // <------------------------------ SQLite bug work-around: https://www.sqlite.org/lang_UPSERT.html 2.2
                    "ON CONFLICT (GUID) DO UPDATE SET Name = excluded.GUID, DisplayName = excluded.DisplayName, " +
                    "DistinguishedName = excluded.DistinguishedName, Path = excluded.DistinguishedName, State = (State & ~$stateTbd &~$stateDeleted), LastUpdate = excluded.LastUpdate ";
                cmd.Parameters.AddWithValue("$tenantVcId", tenantVcId);
                cmd.Parameters.AddWithValue("$typeEG", (int)ADContainer.ContainerTypeValue.EntraGroup);
                cmd.Parameters.AddWithValue("$stateDefault", (int)defaultState);
                cmd.Parameters.AddWithValue("$stateTbd", (int)ADContainer.ContainerState.ToBeDeleted);
                cmd.Parameters.AddWithValue("$stateDeleted", (int)ADContainer.ContainerState.Deleted);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Mark all legacy Entra containers with a "to be deleted" state
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        /// <param name="tenantVcId">Entra tenant virtual container id</param>
        /// <returns>Number of records affected</returns>
        private static int initiateUpdateOperation(SQLiteConnection connection, SQLiteTransaction transaction, long tenantVcId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("", connection, transaction))
            {
                // The flag is OR-ed in so the other state bits, such as disabled, stay intact for
                // containers that reappear.
                cmd.CommandText = "UPDATE ADContainer SET State = State | $toBeRemoved " +
                    "WHERE ParentID = $tenantVcId AND (ContainerType = $typeentragroup OR ContainerType = $typeentraadmin )";
                cmd.Parameters.AddWithValue("$tenantVcId", tenantVcId);
                cmd.Parameters.AddWithValue("$toBeRemoved", (int)ADContainer.ContainerState.ToBeDeleted);
                cmd.Parameters.AddWithValue("$typeentragroup", (int)ADContainer.ContainerTypeValue.EntraGroup);
                cmd.Parameters.AddWithValue("$typeentraadmin", (int)ADContainer.ContainerTypeValue.EntraAdminUnit);
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Mark all AD Containers that remained flagged as "to be removed" as "deleted" because new data has been 
        /// applied that did not contain that container
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        /// <param name="tenantVcId">Entra tenant virtual container id</param>
        /// <returns>Number of records affected</returns>
        private static int markLegacyContainersAsDeleted(SQLiteConnection connection, SQLiteTransaction transaction, long tenantVcId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("", connection, transaction))
            {
                // State is overwritten with the deleted value alone, dropping any other bits,
                // which the purge step relies on by testing State for equality.
                cmd.CommandText =
                    "UPDATE ADContainer SET State = $deleted WHERE (State & $toBeRemoved) = $toBeRemoved AND " +
                    "ParentID = $tenantVcId AND ( ContainerType = $typeentragroup OR ContainerType = $typeentraadmin )";
                cmd.Parameters.AddWithValue("$tenantVcId", tenantVcId);
                cmd.Parameters.AddWithValue("$deleted", (int)ADContainer.ContainerState.Deleted);
                cmd.Parameters.AddWithValue("$toBeRemoved", (int)ADContainer.ContainerState.ToBeDeleted);
                cmd.Parameters.AddWithValue("$typeentragroup", (int)ADContainer.ContainerTypeValue.EntraGroup);
                cmd.Parameters.AddWithValue("$typeentraadmin", (int)ADContainer.ContainerTypeValue.EntraAdminUnit);
                return cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Actually delete records that have been marked as "deleted" through this process, but toss them out after they hang around for a while.
        /// </summary>
        /// <param name="connection">DB connection to use</param>
        /// <param name="transaction">Transaction to use for updates</param>
        /// <param name="tenantVcId">Entra tenant virtual container id</param>
        /// <param name="safePeriodHours">Hours to keep around entries that recently disappeared</param>
        /// <returns>Number of records deleted</returns>
        private static int deletedRemovedContainers(SQLiteConnection connection, SQLiteTransaction transaction, long tenantVcId, int safePeriodHours = 168)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("", connection, transaction))
            {
                // deletes records flagged as deleted and whose last update has elapsed the safe time period... 
                // this is to give enough time to replicate the deletion to other servers / clients..., 
                // hopefully they will have all received the "deleted" flag in the mean time
                cmd.CommandText =
                    "DELETE FROM ADContainer WHERE State = $deleted AND " +
                    "ParentID = $tenantVcId AND LastUpdate < $cutoff " +
                    "AND ( ContainerType = $typeentragroup OR ContainerType = $typeentraadmin )";
                cmd.Parameters.AddWithValue("$tenantVcId", tenantVcId);
                cmd.Parameters.AddWithValue("$deleted", (int)ADContainer.ContainerState.Deleted);
                // Uses local time; for example, running at noon on a given day with 168 hours
                // gives a cutoff of noon seven days earlier.
                var cutoff = DateTime.Now - new TimeSpan(safePeriodHours, 0, 0);
                cmd.Parameters.AddWithValue("$cutoff", DatabaseSettings.DateTimeToDBString(cutoff));
                cmd.Parameters.AddWithValue("$typeentragroup", (int)ADContainer.ContainerTypeValue.EntraGroup);
                cmd.Parameters.AddWithValue("$typeentraadmin", (int)ADContainer.ContainerTypeValue.EntraAdminUnit);

                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Get all groups known to a tenant database id
        /// </summary>
        /// <param name="tenantVcId">Tenant database id for group cache</param>
        /// <returns>List of abstract containers for each group</returns>
        public static IReadOnlyList<ADContainer> GetAllGroups(long tenantVcId, bool includeDisabled = false)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText =
                        "SELECT ContainerID, Name, DisplayName, GUID, DistinguishedName, ContainerType, State FROM ADContainer " +
                        "WHERE ParentID = $tenantId AND ( ContainerType = $typegroup OR ContainerType = $typeadminunit ) " +
                        "AND (State & $stateDeleted) <> $stateDeleted AND ($incdis = 1 OR (State & $stateDisabled) <> $stateDisabled) " +
                        "ORDER BY DisplayName ASC";
                    cmd.Parameters.AddWithValue("$tenantId", tenantVcId);
                    cmd.Parameters.AddWithValue("$typegroup", (int)ADContainer.ContainerTypeValue.EntraGroup);
                    cmd.Parameters.AddWithValue("$typeadminunit", (int)ADContainer.ContainerTypeValue.EntraAdminUnit);
                    cmd.Parameters.AddWithValue("$stateDeleted", (int)ADContainer.ContainerState.Deleted);
                    cmd.Parameters.AddWithValue("$incdis", (includeDisabled) ? 1 : 0);
                    cmd.Parameters.AddWithValue("$stateDisabled", (int)ADContainer.ContainerState.Disabled);
                    using (var reader = cmd.ExecuteReader())
                    {
                        var groups = new List<ADContainer>();
                        while (reader.Read())
                        {
                            groups.Add(new ADContainer()
                            {
                                ContainerID = reader.SafeGetInt64(0),
                                ParentID = tenantVcId,
                                Name = reader.SafeGetString(1),
                                DisplayName = reader.SafeGetString(2),
                                GUID = reader.SafeGetString(3),
                                DistinguishedName = reader.SafeGetString(4),
                                ContainerType = (ADContainer.ContainerTypeValue)(int)reader.SafeGetInt64(5),
                                State = (ADContainer.ContainerState)(int)reader.SafeGetInt64(6)
                            });
                        }
                        return groups;
                    }
                }
            }
        }

        /// <summary>
        /// Get groups known to a tenant database id.
        /// </summary>
        /// <param name="tenantVcId">Tenant database id for group cache</param>
        /// <param name="start">Start index of first group to include in results</param>
        /// <param name="limit">Maximum number of items to return</param>
        /// <returns>List of abstract containers for each group</returns>
        public static IReadOnlyList<ADContainer> GetGroups(long tenantVcId, bool includeDisabled = false, long start = 0, int limit = 100, string search = null)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText =
                        "SELECT ContainerID, Name, DisplayName, GUID, DistinguishedName, ContainerType, State FROM ADContainer " +
                        "WHERE ParentID = $tenantId AND ( ContainerType = $typegroup OR ContainerType = $typeadminunit ) " +
                        "AND (State & $stateDeleted) <> $stateDeleted AND ($incdis = 1 OR (State & $stateDisabled) <> $stateDisabled) " +
                        "AND ( $search IS NULL OR DisplayName LIKE $search ESCAPE '\\' ) " +
                        "ORDER BY DisplayName ASC LIMIT $offset, $limit ";
                    cmd.Parameters.AddWithValue("$tenantId", tenantVcId);
                    cmd.Parameters.AddWithValue("$typegroup", (int)ADContainer.ContainerTypeValue.EntraGroup);
                    cmd.Parameters.AddWithValue("$typeadminunit", (int)ADContainer.ContainerTypeValue.EntraAdminUnit);
                    cmd.Parameters.AddWithValue("$stateDeleted", (int)ADContainer.ContainerState.Deleted);
                    cmd.Parameters.AddWithValue("$incdis", (includeDisabled) ? 1 : 0);
                    cmd.Parameters.AddWithValue("$stateDisabled", (int)ADContainer.ContainerState.Disabled);
                    cmd.Parameters.AddWithValue("$offset", start);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    if (string.IsNullOrWhiteSpace(search))
                    {
                        search = null;
                    }
                    else
                    {
                        // escape special characters.. ugh
                        // https://www.sqlite.org/lang_expr.html escape characters
                        search = search.Replace("\\", "\\\\");
                        search = search.Replace("%", "\\%");
                        search = search.Replace("_", "\\_");
                        // will be the closing %
                        search = "%" + search + "%";
                    }
                    cmd.Parameters.AddWithValue("$search", search);
                    using (var reader = cmd.ExecuteReader())
                    {
                        var groups = new List<ADContainer>();
                        while (reader.Read())
                        {
                            groups.Add(new ADContainer()
                            {
                                ContainerID = reader.SafeGetInt64(0),
                                ParentID = tenantVcId,
                                Name = reader.SafeGetString(1),
                                DisplayName = reader.SafeGetString(2),
                                GUID = reader.SafeGetString(3),
                                DistinguishedName = reader.SafeGetString(4),
                                ContainerType = (ADContainer.ContainerTypeValue)(int)reader.SafeGetInt64(5),
                                State = (ADContainer.ContainerState)(int)reader.SafeGetInt64(6)
                            });
                        }
                        return groups;
                    }
                }
            }
        }


        /// <summary>
        /// Count groups known to a tenant database id.
        /// </summary>
        /// <param name="tenantVcId">Tenant database id for group cache</param>
        /// <returns>Number of groups matching the criteria</returns>
        public static long CountGroups(long tenantVcId, bool includeDisabled = false, string search = null)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText =
                        "SELECT COUNT(ContainerID) FROM ADContainer " +
                        "WHERE ParentID = $tenantId AND ( ContainerType = $typegroup OR ContainerType = $typeadminunit ) " +
                        "AND (State & $stateDeleted) <> $stateDeleted AND ($incdis = 1 OR (State & $stateDisabled) <> $stateDisabled) " +
                        "AND ( $search IS NULL OR DisplayName LIKE $search ESCAPE '\\' ) ";
                    cmd.Parameters.AddWithValue("$tenantId", tenantVcId);
                    cmd.Parameters.AddWithValue("$typegroup", (int)ADContainer.ContainerTypeValue.EntraGroup);
                    cmd.Parameters.AddWithValue("$typeadminunit", (int)ADContainer.ContainerTypeValue.EntraAdminUnit);
                    cmd.Parameters.AddWithValue("$stateDeleted", (int)ADContainer.ContainerState.Deleted);
                    cmd.Parameters.AddWithValue("$incdis", (includeDisabled) ? 1 : 0);
                    cmd.Parameters.AddWithValue("$stateDisabled", (int)ADContainer.ContainerState.Disabled);

                    if (string.IsNullOrWhiteSpace(search))
                    {
                        search = null;
                    }
                    else
                    {
                        // escape special characters.. ugh
                        // https://www.sqlite.org/lang_expr.html escape characters
                        search = search.Replace("\\", "\\\\");
                        search = search.Replace("%", "\\%");
                        search = search.Replace("_", "\\_");
                        // will be the closing %
                        search = "%" + search + "%";
                    }
                    cmd.Parameters.AddWithValue("$search", search);
                    // COUNT always returns one row, read back as a 64-bit integer.
                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Get the Tenant ID for a specific group
        /// </summary>
        /// <param name="groupVcId">Group's virtual container ID</param>
        /// <returns>Integer corresponding to the group's tenant, 0 if no tenant</returns>
        public static long GetGroupTenantDbId(long groupVcId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Only rows of the Entra group type match, so an admin unit ID yields the same
                    // result as an unknown ID.
                    cmd.CommandText =
                        "SELECT TID FROM EntraTenant JOIN ADContainer AS adcgvc ON adcgvc.ParentID = EntraTenant.VirtualContainerID " +
                        "WHERE adcgvc.ContainerID = $groupvcid AND adcgvc.ContainerType = $entragroup LIMIT 0,1";
                    cmd.Parameters.AddWithValue("$groupvcid", groupVcId);
                    cmd.Parameters.AddWithValue("$entragroup", (long)ADContainer.ContainerTypeValue.EntraGroup);
                    // Per the method's documentation, 0 is returned when no row matches.
                    return cmd.ExecuteInt64();
                }
            }
        }

        /// <summary>
        /// Enable specific groups.
        /// </summary>
        /// <param name="tenantVcId">Tenant virtual container id.</param>
        /// <param name="groupContainerIds">Container ids of groups to be enabled.</param>
        public static void EnableGroups(long tenantVcId, long[] groupContainerIds)
        {
            if (null == groupContainerIds || 0 == groupContainerIds.Length)
            {
                return;
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    // One numbered parameter per ID, for example "IN ($cid_0,$cid_1)" for two IDs.
                    // Matching on ParentID means IDs that belong to another tenant are silently
                    // left unchanged.
                    cmd.CommandText = "UPDATE ADContainer SET State = State & ~$disabled WHERE ParentID = $tenantId AND ContainerID IN (";
                    for (int i = 0; i < groupContainerIds.Length; i++)
                    {
                        if (0 < i) { cmd.CommandText += ","; }
                        var paramtext = "$cid_" + i;
                        cmd.Parameters.AddWithValue(paramtext, groupContainerIds[i]);
                        cmd.CommandText += paramtext;
                    }
                    cmd.CommandText += ")";
                    cmd.Parameters.AddWithValue("$tenantId", tenantVcId);
                    cmd.Parameters.AddWithValue("$disabled", (int)ADContainer.ContainerState.Disabled);
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Disable specific groups.
        /// </summary>
        /// <param name="tenantVcId">Tenant virtual container id.</param>
        /// <param name="groupContainerIds">Container ids of groups to be disabled.</param>
        public static void DisableGroups(long tenantVcId, long[] groupContainerIds)
        {
            if (null == groupContainerIds || 0 == groupContainerIds.Length)
            {
                return;
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    // Setting the bit leaves every other state bit unchanged; a disabled group is
                    // still refreshed, but it is hidden by default from the queries above.
                    cmd.CommandText = "UPDATE ADContainer SET State = State | $disabled WHERE ParentID = $tenantId AND ContainerID IN (";
                    for (int i = 0; i < groupContainerIds.Length; i++)
                    {
                        if (0 < i) { cmd.CommandText += ","; }
                        var paramtext = "$cid_" + i;
                        cmd.Parameters.AddWithValue(paramtext, groupContainerIds[i]);
                        cmd.CommandText += paramtext;
                    }
                    cmd.CommandText += ")";
                    cmd.Parameters.AddWithValue("$tenantId", tenantVcId);
                    cmd.Parameters.AddWithValue("$disabled", (int)ADContainer.ContainerState.Disabled);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
