using System;
using System.Collections.Generic;
using System.Data.SQLite;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.Management
{
    [DatabaseAttr(3, 3)]
    public class ComputerManagementData : IDatabaseTable
    {
        /// <summary>
        /// Container permission mask required to read computer management data
        /// </summary>
        private const long ReadPermissions = 3493;

        #region Database Initialisation
        
        /// <summary>
        /// Create this database table
        /// </summary>
        /// <param name="connection">Database connection object</param>
        public void CreateTable(SQLiteConnection connection)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(connection))
			{
				// Deleting a user, sequence or container row cascades to its tasks here, as long
				// as SQLite foreign key enforcement is on for the connection. The three indexes
				// back the UserID and ContainerID joins used by the listing queries. New tables
				// are created directly at the version 3 layout.
				cmd.CommandText = "CREATE TABLE IF NOT EXISTS ComputerManagementData (CMDID INTEGER PRIMARY KEY AUTOINCREMENT, UserID INTEGER NOT NULL, Status INTEGER NOT NULL, SequenceID INTEGER NULL, BatchGUID VARCHAR(64) NULL, ComputerGUID VARCHAR(64) NULL, ContainerID INTEGER NOT NULL, TaskTypeID VARCHAR(64) NOT NULL, TaskData VARCHAR(2000), DateCreated DATETIME NOT NULL, StartAfter DATETIME NOT NULL, LastUpdate DATETIME NOT NULL, FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, FOREIGN KEY (SequenceID) REFERENCES ComputerManagementSequence (SequenceID) ON DELETE CASCADE, FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE ); CREATE INDEX idx_cmd_userid ON ComputerManagementData(UserID); CREATE INDEX idx_cmd_seqid ON ComputerManagementData(SequenceID); CREATE INDEX idx_cmd_contid ON ComputerManagementData(ContainerID); ";
				cmd.ExecuteNonQuery();
			}
		}

        /// <summary>
        /// Upgrades this database table from the current version to the specified version
        /// </summary>
        /// <param name="connection">Database connection object</param>
        /// <param name="currentVersion">Current table version</param>
        /// <param name="newVersion">New table version</param>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Upgrades are cumulative: a table at version 1 gets the column added and then the
            // indexes created. The column is added as nullable because existing rows have no value
            // for it.
            if(currentVersion < 2)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE ComputerManagementData ADD COLUMN TaskTypeID VARCHAR(64) NULL";
                    cmd.ExecuteNonQuery();
                }
            }
            // The indexes added here match those in CreateTable, so an upgraded table ends up with
            // the same indexes as a new one.
            if (currentVersion < 3)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_cmd_userid ON ComputerManagementData(UserID); CREATE INDEX idx_cmd_seqid ON ComputerManagementData(SequenceID); CREATE INDEX idx_cmd_contid ON ComputerManagementData(ContainerID); ";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion Database Initialisation
        
        /// <summary>
        /// Status of a computer management task
        /// </summary>
        public enum ComputerManagementTaskStatus
        {
            /// <summary>
            /// These values are stored as integers in the Status column. Reordering or inserting
            /// members would change the meaning of existing rows. None (0) is the "no filter" value
            /// in the query methods.
            /// </summary>
            None,
            Queued,
            InProgress,
            Completed,
            All = None, Success = Completed // zentenix.lapsui.service Ajax spellings
        }

        #region Fields/Properties
        
        /// <summary>
        /// Auto-assigned database ID field
        /// </summary>
        public long CMDID { get; set; }

        /// <summary>
        /// User ID of the user that initiated this management action
        /// </summary>
        public long UserID { get; set; }
        
        /// <summary>
        /// Status of this task
        /// </summary>
        public ComputerManagementTaskStatus Status { get; set; } = ComputerManagementTaskStatus.Queued;

        /// <summary>
        /// Batch GUID in which this task is grouped in
        /// </summary>
        public string BatchGUID { get; set; }

        /// <summary>
        /// GUID of the computer managed by this task
        /// </summary>
        public string ComputerGUID { get; set; }

        /// <summary>
        /// ID of the container this computer is currently a member of
        /// </summary>
        public long ContainerID { get; set; }

        /// <summary>
        /// GUID of the task type
        /// </summary>
        public string TaskTypeID { get; set; }

        /// <summary>
        /// Data for this task in JSON, which can be read by the computer if necessary
        /// </summary>
        public string TaskData { get; set; }

        /// <summary>
        /// Date and time in UTC time when this action was initiated
        /// </summary>
        public DateTime DateCreated { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Date and time in UTC time after which this action should be executed
        /// </summary>
        public DateTime StartAfter { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Last time the task entry was modified (such as when it went from Queued to InProgress)
        /// </summary>
        public DateTime LastUpdate { get; set; } = DateTime.UtcNow;
        #endregion Fields/Properties

        /// <summary>
        /// User Domain
        /// </summary>
        public string UserDomain;

        /// <summary>
        /// Username
        /// </summary>
        public string Username;

        #region Modifiers

        /// <summary>
        /// Clear all queued or In Progress records from the computer management queue. Completed records are not removed
        /// </summary>
        /// <returns>Number of records that were removed</returns>
        public static int ClearQueue()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Completed rows are kept. Only Queued and InProgress rows are deleted, and
                    // the count of deleted rows is returned.
                    cmd.CommandText = "DELETE FROM ComputerManagementData WHERE (Status = $statQueued OR Status = $statInProgress)";
                    cmd.Parameters.AddWithValue("$statQueued", (long)ComputerManagementTaskStatus.Queued);
                    cmd.Parameters.AddWithValue("$statInProgress", (long)ComputerManagementTaskStatus.InProgress);

					return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Enqueue this managment task in the task queue
        /// </summary>
        /// <returns>True if the task was enqueued, false if not</returns>
        public bool Enqueue()
        {
			// Status, BatchGUID and the creation timestamps are reset whatever the caller set, so
			// a reused object is always inserted as a fresh queued task. StartAfter is kept, so
			// the caller can defer execution.
			this.Status = ComputerManagementTaskStatus.Queued;

            this.BatchGUID = null;
            this.DateCreated = DateTime.UtcNow;
            this.LastUpdate = DateTime.UtcNow;

            // Validation runs before any connection is opened, so an invalid task never reaches
            // the database. Missing values throw NullReferenceException rather than
            // ArgumentException, and callers catching by type must expect that.
            if (string.IsNullOrWhiteSpace(this.TaskTypeID))
            {
                throw new NullReferenceException("TaskTypeID must be defined.");
            }
            if (string.IsNullOrWhiteSpace(this.TaskData))
            {
                throw new NullReferenceException("TaskData must be defined.");
            }
            if (string.IsNullOrWhiteSpace(this.ComputerGUID))
            {
                throw new NullReferenceException("Computer GUID must be defined.");
            }
            // Zero or a negative value is rejected. The container ID must refer to an existing
            // ADContainer row for the insert to satisfy the foreign key.
            if (this.ContainerID <= 0)
            {
                throw new NullReferenceException("Container ID must be specified.");
            }
            

            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "INSERT INTO ComputerManagementData (UserID, Status, BatchGUID, ComputerGUID, ContainerID, TaskTypeID, TaskData, DateCreated, StartAfter, LastUpdate) VALUES ($userid, $status, $batchguid, $compguid, $containerid, $taskid, $taskdata, $created, $startafter, $lastupdate) ";

                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$status", (long)Status);
                    cmd.Parameters.AddWithValue("$batchguid", BatchGUID);
                    cmd.Parameters.AddWithValue("$compguid", ComputerGUID);
                    cmd.Parameters.AddWithValue("$containerid", ContainerID);
                    cmd.Parameters.AddWithValue("$taskid", TaskTypeID);
                    cmd.Parameters.AddWithValue("$taskdata", TaskData);
                    // Dates go through the shared DB string conversion so they compare
                    // consistently with the other stored dates.
                    cmd.Parameters.AddWithValue("$created", DatabaseSettings.DateTimeToDBString(DateCreated));
                    cmd.Parameters.AddWithValue("$startafter", DatabaseSettings.DateTimeToDBString(StartAfter));
                    cmd.Parameters.AddWithValue("$lastupdate", DatabaseSettings.DateTimeToDBString(LastUpdate));

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        // LastInsertRowId is read on the same connection that ran the insert,
                        // which gives the ID of this row.
                        CMDID = conn.LastInsertRowId;
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Create a batch ID GUID and assign it to the first X queued actions that are due, where X is up to the
        /// specified number. The assigned tasks are set to InProgress.
        /// </summary>
		/// <param name="maxTasksInBatch">Maximum number of tasks that this batch should hold</param>
        /// <returns>GUID of the batch if this operation succeeds, null if it fails.</returns>
        public static string CreateBatch(int maxTasksInBatch)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Claiming happens in a single UPDATE, so a row either gets this batch GUID or
                    // keeps its Queued state. The subquery picks the earliest due StartAfter first
                    // and takes at most maxTasksInBatch rows. Rows that already carry a BatchGUID,
                    // or that are not yet due, are left alone.
                    cmd.CommandText = "UPDATE ComputerManagementData SET BatchGUID = $guid, Status = $inprogress, LastUpdate = DATETIME('now') WHERE CMDID IN ( SELECT CMDID FROM ComputerManagementData WHERE Status = $queued AND BatchGUID IS NULL AND StartAfter < DATETIME('now') ORDER BY StartAfter ASC LIMIT $limit ) ";
                    string guidStr = Guid.NewGuid().ToString("D");
                    cmd.Parameters.AddWithValue("$guid", guidStr);
                    cmd.Parameters.AddWithValue("$inprogress", (long)ComputerManagementTaskStatus.InProgress);
                    cmd.Parameters.AddWithValue("$queued", (long)ComputerManagementTaskStatus.Queued);
                    cmd.Parameters.AddWithValue("$limit", maxTasksInBatch);
                    // If no row was claimed, null is returned, so a caller never receives the GUID
                    // of an empty batch.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return guidStr;
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// Update a task with a new status
        /// </summary>
        /// <param name="cmdid">Computer management task ID to update</param>
        /// <param name="status">New status for this task</param>
        /// <param name="taskData">Task data for this operation</param>
        /// <returns>True if the update was successful, false if not</returns>
        public static bool UpdateTask(long cmdid, ComputerManagementTaskStatus status, string taskData)
        {
            // InProgress is set only by CreateBatch, and None is used as the "any status" filter
            // value. This method therefore accepts only Queued, for a retry, or Completed.
            if(status == ComputerManagementTaskStatus.None || status == ComputerManagementTaskStatus.InProgress)
            {
                throw new ArgumentException("Status cannot be updated to None or InProgress with this method.");
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Clearing BatchGUID detaches the task from its batch. A later
                    // ReturnRemainingToQueue for the same batch then leaves this task untouched.
                    cmd.CommandText = "UPDATE ComputerManagementData SET BatchGUID = NULL, Status = $newstatus, TaskData = $taskData, LastUpdate = DATETIME('now') WHERE CMDID = $cmdid";
                    cmd.Parameters.AddWithValue("$cmdid", cmdid);
                    cmd.Parameters.AddWithValue("$newstatus", (long)status);
                    cmd.Parameters.AddWithValue("$taskData", taskData);
                    return (cmd.ExecuteNonQuery() > 0);
                }
            }
        }

        /// <summary>
        /// Returns remaining tasks in this batch to the queue
        /// </summary>
        /// <param name="batchGuid">GUID of the batch that has tasks that must be returned to the queue</param>
        /// <returns>True if the operation succeeded, false if not</returns>
        public static bool ReturnRemainingToQueue(string batchGuid)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Only tasks still carrying this batch GUID are reset to Queued. LastUpdate is
                    // not changed here. The method returns false when no task remained in the
                    // batch.
                    cmd.CommandText = "UPDATE ComputerManagementData SET BatchGUID = NULL, Status = $queued WHERE BatchGUID = $batchGuid";
                    cmd.Parameters.AddWithValue("$batchGuid", batchGuid);
                    cmd.Parameters.AddWithValue("$queued", (long)ComputerManagementTaskStatus.Queued);
                    return (cmd.ExecuteNonQuery() > 0);
                }
            }
        }

        /// <summary>
        /// Remove old management tasks from the queue after a certain period. To avoid clients repeatedly doing some (apparently) wrong management task, items in the queue should be removed
        /// if they have an actual problem (and require human intervention)
        /// </summary>
        /// <param name="status">Status of this task. To remove records of all types, specify ComputerManagementTaskStatus.None</param>
        /// <param name="maxAgeInMinutes">Maximum number of minutes this entry should be left in the queue</param>
        public static long RemoveAged(ComputerManagementTaskStatus status, long maxAgeInMinutes)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // A $status of 0 (None) matches every status. The cutoff is computed in UTC:
                    // maxAgeInMinutes = 60 at 12:00 UTC removes rows with LastUpdate before 11:00
                    // UTC. The return value is the number of deleted rows.
                    cmd.CommandText = "DELETE FROM ComputerManagementData WHERE ($status = 0 OR Status = $status) AND LastUpdate < $cutoff";
                    DateTime d = DateTime.UtcNow.AddMinutes(-maxAgeInMinutes);
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    cmd.Parameters.AddWithValue("$cutoff", DatabaseSettings.DateTimeToDBString(d));
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        #endregion Modifiers

        #region Data Collection

        /// <summary>
        /// Get the batch of tasks that was pulled from the queue and assigned a batch ID that matches the one provided
        /// </summary>
        /// <param name="batchGuid">Batch GUID that was pulled from the queue earlier</param>
        /// <returns>Collection of queue items which can be returned to the client for processing</returns>
        public static IReadOnlyList<ComputerManagementData> GetBatch(string batchGuid)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT CMDID, UserID, Status, BatchGUID, ComputerGUID, ContainerID, TaskTypeID, TaskData, DateCreated, StartAfter, LastUpdate FROM ComputerManagementData WHERE BatchGUID = $guid ORDER BY StartAfter ASC ";
                    cmd.Parameters.AddWithValue("$guid", batchGuid);
                    cmd.Parameters.AddWithValue("$queued", (long)ComputerManagementTaskStatus.Queued);
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<ComputerManagementData> ret = new List<ComputerManagementData>();
                        while (reader.Read())
                        {
                            // The date columns are NOT NULL in the schema, which is what the
                            // .Value reads rely on.
                            ret.Add(new ComputerManagementData()
                            {
                                CMDID = reader.SafeGetInt64("CMDID"),
                                UserID = reader.SafeGetInt64("UserID"),
                                Status = (ComputerManagementTaskStatus)reader.SafeGetInt64("Status"),
                                BatchGUID = reader.SafeGetString("BatchGUID"),
                                ComputerGUID = reader.SafeGetString("ComputerGUID"),
                                ContainerID = reader.SafeGetInt64("ContainerID"),
                                TaskTypeID = reader.SafeGetString("TaskTypeID"),
                                TaskData = reader.SafeGetString("TaskData"),
                                DateCreated = reader.SafeGetDateTime("DateCreated").Value,
                                StartAfter = reader.SafeGetDateTime("StartAfter").Value,
                                LastUpdate = reader.SafeGetDateTime("LastUpdate").Value
                            });
                        }
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Count filtered records
        /// </summary>
        /// <param name="userId">User ID who requested this operation</param>
        /// <param name="status">Filter for task status. Task data of all statuses can be fetched if None is specified (default).</param>
        /// <returns>Rows matching the specified criteria</returns>
        public static long CountForUser(long userId, ComputerManagementTaskStatus status, string search = null)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // A task is counted when its container grants any bit of ReadPermissions,
                    // either to the user directly or to a group containing the user, and the task
                    // was created by that user. COUNT(DISTINCT) stops a task being counted twice
                    // when several permission rows match.
                    cmd.CommandText = "SELECT COUNT(DISTINCT CMDID) FROM ComputerManagementData AS cmd JOIN UserContainer AS uc ON uc.ContainerID = cmd.ContainerID LEFT JOIN UserGroup AS ug ON ug.GroupID = uc.UserID AND ug.UserID = $userid WHERE cmd.UserID = $userid AND (uc.UserPermissions & $permread) > 0 AND ( uc.UserID = $userid OR ug.UserID = $userid ) AND ( $status = 0 OR cmd.Status = $status ) AND ( $search IS NULL OR TaskTypeID = $search OR TaskData LIKE $lsearch ) ORDER BY cmd.StartAfter ASC";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    cmd.Parameters.AddWithValue("$permread", ReadPermissions);
                    cmd.Parameters.AddWithValue("$search", search);
                    string lsearch = null;
                    // A null search disables the filter. A whitespace-only search leaves $lsearch
                    // null, so only an exact TaskTypeID match can hit. Otherwise the text is
                    // wrapped for a substring match: "abc" becomes "%abc%".
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        lsearch = "%" + search + "%";
                    }
                    cmd.Parameters.AddWithValue("$lsearch", lsearch);
                    return cmd.ExecuteInt64();
                }
            }
        }

        /// <summary>
        /// Get all entries matching the specified filter, ordered by date descending
        /// </summary>
        /// <param name="userId">User ID who requested this operation</param>
        /// <param name="status">Filter for task status. Task data of all statuses can be fetched if None is specified (default).</param>
		/// <param name="start">The start index for pagination (zero-based)</param>
		/// <param name="limit">The maximum number of items to retrieve per page</param>
        /// <returns>Rows matching the specified criteria</returns>
        public static IReadOnlyList<ComputerManagementData> GetForUser(long userId, ComputerManagementTaskStatus status, int start, int limit, string search = null)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Read permission may come from the user's own container entry (uc) or from
                    // any group the user belongs to (gc). DISTINCT removes the duplicate rows that
                    // several group memberships produce. "LIMIT $start, $limit" is offset then
                    // count: start 40 and limit 20 return rows 41 to 60 in StartAfter descending
                    // order.
                    cmd.CommandText = "SELECT DISTINCT CMDID, cmd.UserID, cmd.Status, cmd.BatchGUID, cmd.ComputerGUID, cmd.ContainerID, cmd.TaskData, cmd.DateCreated, cmd.StartAfter, cmd.LastUpdate, cmduser.Domain, cmduser.Username FROM ComputerManagementData AS cmd LEFT JOIN User AS cmduser ON cmduser.UserID = cmd.UserID LEFT JOIN UserContainer uc ON uc.UserID = cmd.UserID AND uc.ContainerID = cmd.ContainerID LEFT JOIN UserGroup ON UserGroup.UserID = cmd.UserID LEFT JOIN UserContainer gc ON gc.UserID = UserGroup.GroupID AND gc.ContainerID = cmd.ContainerID WHERE cmd.UserID = $userid AND ( (uc.UserPermissions & $permread) > 0 OR (gc.UserPermissions & $permread) > 0 ) AND ( $status = 0 OR cmd.Status = $status ) AND ( $search IS NULL OR TaskTypeID = $search OR TaskData LIKE $lsearch ) ORDER BY cmd.StartAfter DESC LIMIT $start, $limit ";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    cmd.Parameters.AddWithValue("$start", start);
					cmd.Parameters.AddWithValue("$limit", limit);
                    cmd.Parameters.AddWithValue("$search", search);
                    string lsearch = null;
                    // Same search rule as the count: null means no filter, and non-blank text
                    // becomes a "%text%" substring match.
                    if(!string.IsNullOrWhiteSpace(search))
                    {
                        lsearch = "%" + search + "%";
                    }
                    cmd.Parameters.AddWithValue("$lsearch", lsearch);
                    cmd.Parameters.AddWithValue("$permread", ReadPermissions);
                    using(SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<ComputerManagementData> ret = new List<ComputerManagementData>();
                        while(reader.Read())
                        {
                            // UserDomain and Username are filled from the joined User row and are
                            // null when no such row exists.
                            ret.Add(new ComputerManagementData()
                            {
                                CMDID = reader.SafeGetInt64("CMDID"),
                                UserID = reader.SafeGetInt64("UserID"),
                                Status = (ComputerManagementTaskStatus)reader.SafeGetInt64("Status"),
                                BatchGUID = reader.SafeGetString("BatchGUID"),
                                ComputerGUID = reader.SafeGetString("ComputerGUID"),
                                ContainerID = reader.SafeGetInt64("ContainerID"),
                                TaskData = reader.SafeGetString("TaskData"),
                                DateCreated = reader.SafeGetDateTime("DateCreated").Value,
                                StartAfter = reader.SafeGetDateTime("StartAfter").Value,
                                LastUpdate = reader.SafeGetDateTime("LastUpdate").Value,
                                UserDomain = reader.SafeGetString("Domain"),
                                Username = reader.SafeGetString("Username")
                            });
                        }
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Get the task results for a specific set of computers, ordered by date descending. This is used to quickly retrieve results to update a specific UI
        /// </summary>
        /// <param name="userId">User ID who requested this operation</param>
        /// <param name="status">Filter for task status. Task data of all statuses can be fetched if None is specified (default).</param>
        /// <param name="taskTypeId">Optional task type to filter by</param>
        /// <param name="computerGuids">Computer GUIDs</param>
        /// <returns>Rows matching the specified criteria</returns>
        public static IReadOnlyList<ComputerManagementData> GetForUser(long userId, ComputerManagementTaskStatus status, string taskTypeId, string[] computerGuids)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    Dictionary<string, string> usedParameters = new Dictionary<string, string>();
                    List<string> conditions = new List<string>();
                    // At most the first 200 array entries are considered, keeping the number of
                    // bound parameters well below the SQLite limit. Blank and repeated GUIDs are
                    // skipped. Keys use the array index, so gaps are possible: ["a", "", "a", "b"]
                    // binds only $cguid_0 = "a" and $cguid_3 = "b".
                    for(int i = 0; (i < computerGuids.Length && i < 200); ++i) //Maximum number of parameters in an SQLite query is 1000 - stay within the limit
                    {
                        if(!string.IsNullOrWhiteSpace(computerGuids[i]) && !usedParameters.ContainsValue(computerGuids[i]))
                        {
                            usedParameters.Add("$cguid_" + i.ToString(), computerGuids[i]);
                            conditions.Add("cmd.ComputerGUID = $cguid_" + i.ToString());
                        }
                    }
                    // If no usable GUID was given, an empty list is returned without touching the
                    // database.
                    if (conditions.Count == 0)
                    {
                        return new List<ComputerManagementData>();
                    }

                    // Permission is checked only through the task user's own container entry, not
                    // through groups. Conditions are added from the fixed "$cguid_N" names built
                    // above, and the GUID values are bound as parameters.
                    cmd.CommandText = "SELECT CMDID, cmd.UserID, cmd.Status, cmd.BatchGUID, cmd.ComputerGUID, cmd.ContainerID, cmd.TaskData, cmd.DateCreated, cmd.StartAfter, cmd.LastUpdate FROM ComputerManagementData AS cmd JOIN UserContainer ON UserContainer.UserID = cmd.UserID AND UserContainer.ContainerID = cmd.ContainerID WHERE cmd.UserID = $userid AND (UserContainer.UserPermissions & $permread) > 0 AND ( $status = 0 OR cmd.Status = $status ) AND ( $taskid IS NULL OR TaskTypeID = $taskid ) AND ( ";

                    cmd.CommandText += string.Join(" OR ", conditions);

                    cmd.CommandText += ") ORDER BY cmd.StartAfter DESC LIMIT 0, $limit ";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    // The row limit is the length of the input array, not the number of conditions
                    // built. With 250 GUIDs passed, only the first 200 are matched, but up to 250
                    // rows may come back. A computer with several tasks can therefore fill more
                    // than one slot.
                    cmd.Parameters.AddWithValue("$limit", computerGuids.Length);
                    cmd.Parameters.AddWithValue("$taskid", taskTypeId);
                    foreach (KeyValuePair<string, string> kvp in usedParameters)
                    {
                        cmd.Parameters.AddWithValue(kvp.Key, kvp.Value);
                    }
                    cmd.Parameters.AddWithValue("$permread", ReadPermissions);
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<ComputerManagementData> ret = new List<ComputerManagementData>();
                        while (reader.Read())
                        {
                            ret.Add(new ComputerManagementData()
                            {
                                CMDID = reader.SafeGetInt64("CMDID"),
                                UserID = reader.SafeGetInt64("UserID"),
                                Status = (ComputerManagementTaskStatus)reader.SafeGetInt64("Status"),
                                BatchGUID = reader.SafeGetString("BatchGUID"),
                                ComputerGUID = reader.SafeGetString("ComputerGUID"),
                                ContainerID = reader.SafeGetInt64("ContainerID"),
                                TaskData = reader.SafeGetString("TaskData"),
                                DateCreated = reader.SafeGetDateTime("DateCreated").Value,
                                StartAfter = reader.SafeGetDateTime("StartAfter").Value,
                                LastUpdate = reader.SafeGetDateTime("LastUpdate").Value
                            });
                        }
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Count all entries matching the specified filter
        /// </summary>
        /// <param name="status">Filter for task status. Task data of all statuses can be fetched if None is specified (default).</param>
		/// <param name="search">Search text to filter records by (optional)</param>
		/// <param name="userId">Optional user ID to limit records to</param>
        /// <returns>Number of rows matching the specified criteria</returns>
        public static long CountForAdmin(ComputerManagementTaskStatus status, string search = null, long userId = 0)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // A null $userid disables the user filter. Status 0 (None) matches every
                    // status. The search rule is the same as in the user methods.
                    cmd.CommandText = "SELECT COUNT(CMDID) FROM ComputerManagementData AS cmd WHERE ( $userid IS NULL OR cmd.UserID = $userid ) AND ( $status = 0 OR cmd.Status = $status ) AND ( $search IS NULL OR TaskTypeID = $search OR TaskData LIKE $lsearch ) ORDER BY cmd.StartAfter ASC";
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    cmd.Parameters.AddWithValue("$search", search);
                    DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$userid", userId);
                    string lsearch = null;
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        lsearch = "%" + search + "%";
                    }
                    cmd.Parameters.AddWithValue("$lsearch", lsearch);
                    return cmd.ExecuteInt64();
                }
            }
        }
        
        /// <summary>
        /// Get all entries matching the specified filter, ordered by date descending
        /// </summary>
        /// <param name="status">Filter for task status. Task data of all statuses can be fetched if None is specified (default).</param>
		/// <param name="start">The start index for pagination (zero-based)</param>
		/// <param name="limit">The maximum number of items to retrieve per page</param>
		/// <param name="search">Search text to filter records by (optional)</param>
		/// <param name="userId">Optional user ID to limit records to</param>
        /// <returns>Rows matching the specified criteria</returns>
        public static IReadOnlyList<ComputerManagementData> GetForAdmin(ComputerManagementTaskStatus status, int start, int limit, string search = null, long userId = 0)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The LEFT JOIN keeps tasks whose user row is missing, and their Domain and
                    // Username come back null. No container permission is checked in the admin
                    // listing. LIMIT is offset then count.
                    cmd.CommandText = "SELECT CMDID, cmd.UserID, cmd.Status, cmd.BatchGUID, cmd.ComputerGUID, cmd.ContainerID, cmd.TaskData, cmd.DateCreated, cmd.StartAfter, cmd.LastUpdate, User.Domain, User.Username FROM ComputerManagementData AS cmd LEFT JOIN User ON User.UserID = cmd.UserID WHERE ( $userid IS NULL OR cmd.UserID = $userid ) AND ( $status = 0 OR cmd.Status = $status ) AND ( $search IS NULL OR TaskTypeID = $search OR TaskData LIKE $lsearch ) ORDER BY cmd.StartAfter DESC LIMIT $start, $limit ";
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    cmd.Parameters.AddWithValue("$search", search);
                    DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$userid", userId);
                    string lsearch = null;
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        lsearch = "%" + search + "%";
                    }
                    cmd.Parameters.AddWithValue("$lsearch", lsearch);
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<ComputerManagementData> ret = new List<ComputerManagementData>();
                        while (reader.Read())
                        {
                            ret.Add(new ComputerManagementData()
                            {
                                CMDID = reader.SafeGetInt64("CMDID"),
                                UserID = reader.SafeGetInt64("UserID"),
                                Status = (ComputerManagementTaskStatus)reader.SafeGetInt64("Status"),
                                BatchGUID = reader.SafeGetString("BatchGUID"),
                                ComputerGUID = reader.SafeGetString("ComputerGUID"),
                                ContainerID = reader.SafeGetInt64("ContainerID"),
                                TaskData = reader.SafeGetString("TaskData"),
                                DateCreated = reader.SafeGetDateTime("DateCreated").Value,
                                StartAfter = reader.SafeGetDateTime("StartAfter").Value,
                                LastUpdate = reader.SafeGetDateTime("LastUpdate").Value,
                                UserDomain = reader.SafeGetString("Domain"),
                                Username = reader.SafeGetString("Username")
                            });
                        }
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Get the task results for a specific set of computers, ordered by date descending. This is used to quickly retrieve results to update a specific UI
        /// </summary>
        /// <param name="status">Filter for task status. Task data of all statuses can be fetched if None is specified (default).</param>
        /// <param name="taskTypeId">Optional task type to filter by</param>
        /// <param name="computerGuids">Computer GUIDs</param>
        /// <returns>Rows matching the specified criteria</returns>
        public static IReadOnlyList<ComputerManagementData> GetForAdmin(ComputerManagementTaskStatus status, string taskTypeId, string[] computerGuids)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    Dictionary<string, string> usedParameters = new Dictionary<string, string>();
                    List<string> conditions = new List<string>();
                    // Same rule as the user overload: only the first 200 entries are used, and
                    // blank or repeated GUIDs are dropped. Parameter names keep the original array
                    // index.
                    for (int i = 0; (i < computerGuids.Length && i < 200); ++i) //Maximum number of parameters in an SQLite query is 1000 - stay within the limit
                    {
                        if (!string.IsNullOrWhiteSpace(computerGuids[i]) && !usedParameters.ContainsValue(computerGuids[i]))
                        {
                            usedParameters.Add("$cguid_" + i.ToString(), computerGuids[i]);
                            conditions.Add("cmd.ComputerGUID = $cguid_" + i.ToString());
                        }
                    }
                    // An empty list is returned without running a query when no usable GUID was
                    // given.
                    if (conditions.Count == 0)
                    {
                        return new List<ComputerManagementData>();
                    }

                    // The admin variant applies no container permission join; only the status,
                    // task type and GUID filters apply.
                    cmd.CommandText = "SELECT CMDID, cmd.UserID, cmd.Status, cmd.BatchGUID, cmd.ComputerGUID, cmd.ContainerID, cmd.TaskData, cmd.DateCreated, cmd.StartAfter, cmd.LastUpdate FROM ComputerManagementData AS cmd WHERE ( $status = 0 OR cmd.Status = $status ) AND ( $taskid IS NULL OR TaskTypeID = $taskid ) AND ( ";

                    cmd.CommandText += string.Join(" OR ", conditions);

                    cmd.CommandText += ") ORDER BY cmd.StartAfter DESC LIMIT 0, $limit ";
                    cmd.Parameters.AddWithValue("$taskid", taskTypeId);
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    // As in the user overload, the limit is the input array length rather than the
                    // number of distinct GUIDs.
                    cmd.Parameters.AddWithValue("$limit", computerGuids.Length);
                    foreach (KeyValuePair<string, string> kvp in usedParameters)
                    {
                        cmd.Parameters.AddWithValue(kvp.Key, kvp.Value);
                    }
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<ComputerManagementData> ret = new List<ComputerManagementData>();
                        while (reader.Read())
                        {
                            ret.Add(new ComputerManagementData()
                            {
                                CMDID = reader.SafeGetInt64("CMDID"),
                                UserID = reader.SafeGetInt64("UserID"),
                                Status = (ComputerManagementTaskStatus)reader.SafeGetInt64("Status"),
                                BatchGUID = reader.SafeGetString("BatchGUID"),
                                ComputerGUID = reader.SafeGetString("ComputerGUID"),
                                ContainerID = reader.SafeGetInt64("ContainerID"),
                                TaskData = reader.SafeGetString("TaskData"),
                                DateCreated = reader.SafeGetDateTime("DateCreated").Value,
                                StartAfter = reader.SafeGetDateTime("StartAfter").Value,
                                LastUpdate = reader.SafeGetDateTime("LastUpdate").Value
                            });
                        }
                        return ret;
                    }
                }
            }
        }


        /// <summary>
        /// Get the total number of tasks in queued and InProgress state
        /// </summary>
        public static long GetPendingAndActiveCount()
        {
            // Counts everything not Completed, across all users and containers.
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT COUNT(CMDID) FROM ComputerManagementData AS cmd WHERE cmd.Status = $statqueued OR cmd.Status = $statinprog ";
                    cmd.Parameters.AddWithValue("$statqueued", (short)ComputerManagementTaskStatus.Queued);
                    cmd.Parameters.AddWithValue("$statinprog", (short)ComputerManagementTaskStatus.InProgress);
                    return cmd.ExecuteInt64();
                }
            }
        }
        
        /// <summary>
        /// Get the most recently updated task of the specified type for a Computer GUID
        /// </summary>
        public static ComputerManagementData GetLastTaskResultForComputer(string taskTypeGuid, ComputerManagementTaskStatus status, string computerGuid)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Newest by LastUpdate wins, so a task that was updated later is returned even
                    // if it was created earlier. Status 0 (None) matches any status. Both the GUID
                    // and the task type must match exactly.
                    cmd.CommandText = "SELECT CMDID, cmd.UserID, cmd.Status, cmd.BatchGUID, cmd.ComputerGUID, cmd.ContainerID, cmd.TaskTypeID, cmd.TaskData, cmd.DateCreated, cmd.StartAfter, cmd.LastUpdate FROM ComputerManagementData AS cmd WHERE ( $status = 0 OR cmd.Status = $status ) AND ComputerGUID = $guid AND TaskTypeID = $tasktype ORDER BY cmd.LastUpdate DESC LIMIT 0, 1 ";
                    cmd.Parameters.AddWithValue("$status", (long)status);
                    cmd.Parameters.AddWithValue("$guid", computerGuid);
                    cmd.Parameters.AddWithValue("$tasktype", taskTypeGuid);
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        // No matching task gives null instead of an empty object.
                        if (!reader.Read())
                        {
                            return null;
                        }
                        return new ComputerManagementData()
                        {
                            CMDID = reader.SafeGetInt64("CMDID"),
                            UserID = reader.SafeGetInt64("UserID"),
                            Status = (ComputerManagementTaskStatus)reader.SafeGetInt64("Status"),
                            BatchGUID = reader.SafeGetString("BatchGUID"),
                            ComputerGUID = reader.SafeGetString("ComputerGUID"),
                            ContainerID = reader.SafeGetInt64("ContainerID"),
                            TaskData = reader.SafeGetString("TaskData"),
                            DateCreated = reader.SafeGetDateTime("DateCreated").Value,
                            StartAfter = reader.SafeGetDateTime("StartAfter").Value,
                            LastUpdate = reader.SafeGetDateTime("LastUpdate").Value
                        };
                    }
                }
            }
        }

        #endregion Data Collection
    }
}
