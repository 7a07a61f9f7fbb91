using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.activedirectory;
using zentenix.log;
using SQLRepo = zentenix.lapsui.db.common.SQLRepo;
using ADState = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer.ContainerState;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
    /// <summary>
    /// Specialised ADContainer that includes hierarchy navigation
    /// </summary>
    public class ADContainerTree : ADContainer
    {
        /// <summary>
        /// The parent in a current selected hierarchy
        /// </summary>
        public ADContainerTree Parent { get; set; } = null;
        /// <summary>
        /// Child ADContainers within the current hierarchy
        /// </summary>
        public List<ADContainerTree> Children { get; set; } = null;

        /// <summary>
        /// Recurse a provided tree to the log as a debug tool
        /// </summary>
        /// <param name="tree">Tree to recurse</param>
        /// <param name="depth">Don't override this</param>
        public static void DumpToLog(IReadOnlyList<ADContainerTree> tree, int depth = 0)
        {
            foreach (ADContainerTree c in tree)
            {
                // The composite-format width right-aligns the name, so the padding is indent minus
                // the name length. That is three spaces per depth level. For example, "Sales" at
                // depth 2 has width 11 and gets 6 leading spaces.
                int indent = c.Name.Length + (depth * 3);
                Log.Write($"{{0,{indent}}}", LogCat.Debug, c.Name);
                if (c.Children != null && c.Children.Count > 0)
                    DumpToLog(c.Children, (depth + 1));
            }
        }

        /// <summary>
        /// Processes a collection of ints into a named set of parameters, as well as manually producing the WHERE clause for the SQL
        /// </summary>
        /// <param name="entryPoints">Collection of ints to process</param>
        /// <param name="entryPointSQL">[out] Resulting Where clause</param>
        /// <param name="parameters">[out] Resulting dictionary of parameter values with key as the parameter name and value as the resulting integer</param>
        private static void EntryPointProcessor(IReadOnlyList<long> entryPoints, out string entryPointSQL, out Dictionary<string, object> parameters)
        {
            // Prepare output
            entryPointSQL = "";
            parameters = new Dictionary<string, object>();

            // Create the query as well as the parameters
            if (entryPoints == null || entryPoints.Count == 0 || ((entryPoints.Count == 1) && (entryPoints[0] == 0)))
            {
                entryPointSQL = "root.ParentID IS NULL ";
                return;
            }
            else if (entryPoints.Count == 1)
            { 
                entryPointSQL = "root.ContainerID = $entrypoint ";
                parameters.Add("$entrypoint", entryPoints[0]);
                return;
            }
            else
            {
                // For several IDs, one parameter is made per entry. For example, IDs {5, 9, 12}
                // give "root.ContainerID IN ( $ep0, $ep1, $ep2 ) ", with $ep0=5, $ep1=9 and
                // $ep2=12.
                entryPointSQL = "root.ContainerID IN ( ";
                for (int i = 0; i < entryPoints.Count; i++)
                {
                    if (i > 0)
                        entryPointSQL += ", ";
                    entryPointSQL += "$ep" + i.ToString();
                    parameters.Add("$ep" + i.ToString(), entryPoints[i]);
                }
                entryPointSQL += " ) ";
            }
        }
        
        /// <summary>
        /// Build selected container branch
        /// </summary>
        /// <param name="selectedContainer">Selected container</param>
        /// <param name="userId">User ID to restrict permissions</param>
        /// <param name="selectedBranchSQL">[out] Selected container CTE</param>
        /// <param name="parameters">[out] Selected container CTE parameters</param>
        private static void SelectedBranchBuilder(long selectedContainer, long userId, out string selectedBranchSQL, out Dictionary<string, object> parameters)
        {
            // Prepare output
            selectedBranchSQL = "";
            parameters = new Dictionary<string, object>();

            // Return if no selected container
            if (selectedContainer <= 0)
                return;

            // Select the branch back to the root
            IReadOnlyList<long> BranchIds = GetBranchIDsFromEntryPoint(selectedContainer, userId);
            // If the selected container is hidden, deleted, disabled or unreadable, the branch
            // yields no IDs. The output then stays empty, and the query runs with no
            // selected-branch restriction.
            if (BranchIds == null || BranchIds.Count == 0)
                return;

            // The list is comma-separated with no surrounding parentheses. The cached query text
            // must supply the "IN ( ... )" around the marker. The "$bp_" prefix keeps these names
            // apart from the "$ep" entry-point names in the same command.
            for (int i = 0; i < BranchIds.Count; i++)
            {
                if (i > 0)
                    selectedBranchSQL += ", ";
                selectedBranchSQL += "$bp_" + i.ToString();
                parameters.Add("$bp_" + i.ToString(), BranchIds[i]);
            }
        }

        /// <summary>
        /// Loads the entire tree for a user based on a specific depth and/or a selected container.  
        /// </summary>
        /// <param name="userId">User to load tree for - restricts access to specific (included) OUs.</param>
        /// <param name="maxDepth">Default 2, Maximum level to load containers to</param>
        /// <param name="selectedContainerId">Load only a limited subset of containers based on this container and maxDepth</param>
        /// <param name="entryPointId">Load a restricted tree based on an entry point - this uses the user to get permission to it.</param>
        public static IReadOnlyList<ADContainerTree> LoadTreeForUser(long userId, int maxDepth = 2, long selectedContainerId = 0, long entryPointId = 0)
        {
            // Prepare output
            List<ADContainerTree> Tree = null;
            List<ADContainerTree> retval;
            try
            {
                // Load all top level entry points for this user
                IReadOnlyList<long> entryPoints = null;
                // A positive entryPointId limits the search to entry points beneath that
                // container. Otherwise the user's entry points are searched from the root.
                if (entryPointId > 0)
                    entryPoints = FindUserEntryPointsFromStart(userId, entryPointId);
                else
                    entryPoints = FindUserEntryPointsRoot(userId);
                // An empty result comes from either no imported data or no permission assignments.
                // In both cases the caller gets an empty list, never null.
                if (entryPoints == null || entryPoints.Count == 0) // If we have no entry points an active DB has not been imported - or the user needs permissions assignments
                {
                    Log.Write("Could not find any valid Container entry points for the user ({0}, {1}).", LogCat.Debug, userId, entryPointId);
                    return new List<ADContainerTree>();
                }

                // Load containers for each entry point ( which all hopefully check out to this same user id permissions )
                Tree = UnifiedloadContainerTreeForUserOrGroup(userId, entryPoints, maxDepth, selectedContainerId);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception loading user tree.", ex);
                return new List<ADContainerTree>();
            }
            if (Tree == null || Tree.Count == 0)
            {
                Log.Write("Failed to load any tree entries for user ({0}, {1}).", LogCat.Debug, userId, entryPointId);
                return new List<ADContainerTree>();
            }

            // Prepare output
            retval = new List<ADContainerTree>();

            // We cycle through the list of items in Tree and pull out the results with a level of 0
            // These represent 'root' items - and then recursively populate the tree from this point onwards
            foreach (ADContainerTree Root in Tree.Where(c => c.Level == 0))
            {
                retval.Add(Root);
                Root.Parent = null; // Roots always have no parent
                Root.Children = new List<ADContainerTree>();
                PopulateTree(Tree, Root, 1);
            }

            // Dispose of the flat data set, we're now heirarchical.
            Tree.Clear();
            Tree = null;

            // Output the resulting tree
            return retval;
        }

        /// <summary>
        /// This is a unified processor to load containers from either a user or group entry point and maintain the resultant subtree.
        /// </summary>
        /// <param name="userId">The user ID </param>
        /// <param name="entryPoints">The collection of Container IDs entry points into the subtree</param>
        /// <param name="maxDepth">Maximum tree depth from entry points</param>
        /// <param name="selectedContainerId">Load only a limited subset of containers based on this container and maxDepth</param>
        private static List<ADContainerTree> UnifiedloadContainerTreeForUserOrGroup(long userId, IReadOnlyList<long> entryPoints, int maxDepth = 2, long selectedContainerId = 0)
        {
            // Process the entry point IDs into sql and a parameter list over a CTE list
            string entryPointSQL;
            Dictionary<string,object> entryPointParameters;
            EntryPointProcessor(entryPoints, out entryPointSQL, out entryPointParameters);

            // Process the selected container branch into sql and a parameter list
            string selectedBranchSQL = "";
            Dictionary<string, object> selectedBranchParameters = null;
            // The selected-branch restriction is only built for a positive ID. With no selection
            // the parameters stay null and the marker is replaced with an empty string.
            if (selectedContainerId > 0)
                SelectedBranchBuilder(selectedContainerId, userId, out selectedBranchSQL, out selectedBranchParameters);

            // Return results
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
                // This is a built query that works forwards from the CTE resource
                cmd.CommandText = SQLRepo.SQLRepoCache.GetCachedResource("Containers.UnifiedGetUserContainerTree.sql");
                // The markers are spliced into the cached query text as raw SQL. Only generated
                // parameter names ever go in, and the values travel as parameters. An empty
                // selectedBranchSQL removes the marker and leaves that part of the query empty.
                cmd.CommandText = cmd.CommandText.Replace("/*{ENTRYPOINTS}*/", entryPointSQL).Replace("/*{SELECTEDBRANCH}*/", selectedBranchSQL);
                // A userId of 0 is passed through AddNullableInt64. How that helper maps values is
                // decided there.
                DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$userid", userId);
                cmd.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                cmd.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                cmd.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);
                if ( entryPointParameters != null && entryPointParameters.Count > 0 )
                    foreach (var param in entryPointParameters)
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                if (selectedBranchParameters != null && selectedBranchParameters.Count > 0)
                    foreach (var param in selectedBranchParameters)
                        cmd.Parameters.AddWithValue(param.Key, param.Value);
                cmd.Parameters.AddWithValue("$maxlevel", maxDepth);
                // The three read flags are distinct bits, so their sum equals their bitwise OR.
                // The query tests "(perm & $permread) > 0", so holding any one of the read levels
                // is enough.
                cmd.Parameters.AddWithValue("$permread", (int)ContainerPermission.Read);

                // Read and output, and populate tree
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Prepare output
                    List<ADContainerTree> retval = new List<ADContainerTree>();

                    // Read the tree
                    while (reader.Read())
                    {
                        ADContainerTree container = new ADContainerTree
                        {
                            ContainerID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            ParentID = DatabaseHelpers.SafeGetInt64(reader, 1),
                            Name = DatabaseHelpers.SafeGetString(reader, 2),
                            DistinguishedName = DatabaseHelpers.SafeGetString(reader, 3),
                            DisplayName = DatabaseHelpers.SafeGetString(reader, 4),
                            GUID = DatabaseHelpers.SafeGetString(reader, 5),
                            ContainerType = (ContainerTypeValue)DatabaseHelpers.SafeGetInt64(reader, 6),
                            Level = DatabaseHelpers.SafeGetInt64(reader, 7)
                        };
                        retval.Add(container);
                    }
                    return retval;
                }
            }
        }


        /// <summary>
        /// Find all the entry points based on the user we're processing.
        /// </summary>
        /// <param name="userId">The user ID we're querying based on permissions.  This is the SQLite identifier, not the object SID.</param>
        private static IReadOnlyList<long> FindUserEntryPointsRoot(long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
                // This is a built query that works forwards from the CTE resource
                cmd.CommandText = SQLRepo.SQLRepoCache.GetCachedResource("Containers.LoadUserEntryPoints2.sql");
                DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$userId", userId);
                cmd.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                cmd.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                cmd.Parameters.AddWithValue("$permread", (int)ContainerPermission.Read);
                cmd.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);

                // Read and output, and populate tree
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Read the tree
                    List<long> retval = new List<long>();
                    while (reader.Read())
                    {
                        retval.Add(DatabaseHelpers.SafeGetInt64(reader, 0));
                    }
                    return retval;
                }
            }
        }


        /// <summary>
        /// Find all the entry points based on the user we're processing.
        /// </summary>
        /// <param name="userId">The user ID we're querying based on permissions.  This is the SQLite identifier, not the object SID.</param>
        /// <param name="entryPoint">Starting point from the SQLite identifier entry in the ADContainer table, not the object ID.</param>
        private static IReadOnlyList<long> FindUserEntryPointsFromStart(long userId, long entryPoint)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
                // This is a built query that works forwards from the CTE resource
                cmd.CommandText = SQLRepo.SQLRepoCache.GetCachedResource("Containers.LoadUserEntryPointsFromStart.sql");
                DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$userId", userId);
                cmd.Parameters.AddWithValue("$entryPoint", entryPoint);
                cmd.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                cmd.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                cmd.Parameters.AddWithValue("$permread", (int)ContainerPermission.Read);
                cmd.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);

                // Read and output, and populate tree
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Read the tree
                    List<long> retval = new List<long>();
                    while (reader.Read())
                    {
                        // Filter out our entry point
                        long val = DatabaseHelpers.SafeGetInt64(reader, 0);
                        // The starting container itself is excluded, so only the entry points
                        // beneath it are returned.
                        if (val != entryPoint)
                            retval.Add(val);
                    }
                    return retval;
                }
            }
        }

        /// <summary>
        /// Populate a tree full of ADContainerTree
        /// </summary>
        /// <param name="flatData">Tree flat data from Database</param>
        /// <param name="parent">Root node</param>
        /// <param name="currentLevel">Current level from root</param>
        private static void PopulateTree(List<ADContainerTree> flatData, ADContainerTree parent, int currentLevel = 1)
        {
            // Find children by matching the level and parent ID
            foreach (var item in flatData.Where(x => x.Level == currentLevel && x.ParentID == parent.ContainerID))
            {
                // Add the item to the parent's children
                item.Parent = parent;
                if (parent.Children == null)
                    parent.Children = new List<ADContainerTree>();
                parent.Children.Add(item);

                // Recursively populate the next level if there are more children
                if (flatData.Where(x => x.ParentID == item.ContainerID).Count() > 0)
                    PopulateTree(flatData, item, currentLevel + 1);
            }
        }

        /// <summary>
        /// Recursive loader of containers - useds a CTE in SQLite to load the branch from endpoint all the way up to the root - or selected root node - and its children
        /// </summary>
        /// <param name="endPointId">ADContainer.ContainerID to load from</param>
        /// <param name="useRootToEndOrder">True for Root->End in the return, false for End->Root in the return - root->End is nicer as it indicates the tree branch in the correct order</param>
        /// <param name="includeSiblings">Include siblings of each tree item - used in container selection UI.</param>
        /// <param name="userId">User ID to restrict permissions</param>
        /// <param name="userIsAdmin">Special case to load everything regardless</param>
        public static IReadOnlyList<ADContainerWithPermission> LoadBranchFromEndPoint(long endPointId, long userId, bool useRootToEndOrder = true, bool includeSiblings = false, bool userIsAdmin = false)
        {
            // Output
            List<ADContainerWithPermission> retval = new List<ADContainerWithPermission>();

            // We need quick lookup later
            Dictionary<long, int> containerIndex = new Dictionary<long, int>();

            // Return results
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            using (SQLiteCommand cmd1 = new SQLiteCommand(conn))
            {
                // Create and select a temporary table out so we can add to it later
                cmd1.CommandText = @"CREATE TEMPORARY TABLE tmpContainerTree (ContainerID INTEGER, ParentID INTEGER, Name VARCHAR(5000), DistinguishedName VARCHAR(5000), DisplayName VARCHAR(1000), GUID VARCHAR(64), ContainerType INTEGER, Level INTEGER, Permission INTEGER);
    WITH RECURSIVE cte(ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType, Level)
    AS (
        SELECT DISTINCT
            root.ContainerID, root.ParentID, root.Name, root.DistinguishedName, root.DisplayName, root.GUID, root.ContainerType, 0 AS Level
        FROM
            ADContainer root
        WHERE
            root.ContainerID = $endpoint 
            AND (root.UpdateSetID IS NULL OR root.UpdateSetID = 0)
            AND (root.State & $stateDeleted) <> $stateDeleted
            AND (root.State & $stateDisabled) <> $stateDisabled
            AND root.ContainerType <> $typeEntraSS
    UNION ALL
    SELECT DISTINCT 
            c.ContainerID, c.ParentID, c.Name, c.DistinguishedName, c.DisplayName, c.GUID, c.ContainerType, cte.Level + 1 AS Level
        FROM 
            ADContainer c
            INNER JOIN cte ON cte.parentid = c.ContainerID 
        WHERE
            (c.UpdateSetID IS NULL OR c.UpdateSetID = 0)
            AND (c.State & $stateDeleted) <> $stateDeleted
            AND (c.State & $stateDisabled) <> $stateDisabled
            AND c.ContainerType <> $typeEntraSS
    )
    INSERT INTO tmpContainerTree (ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType, Level, Permission)
    SELECT DISTINCT
        cte.ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType, Level,
        COALESCE(uc.UserPermissions, gc.UserPermissions, 0) AS permission
    FROM
        cte
        LEFT JOIN UserContainer AS uc ON uc.ContainerID = cte.ContainerID AND uc.UserID = $userid
        LEFT JOIN UserGroup ON UserGroup.UserID = $userid
        LEFT JOIN UserContainer AS gc ON gc.ContainerID = cte.ContainerID AND gc.UserID = UserGroup.GroupID;

    SELECT ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType, Level, Permission FROM tmpContainerTree ORDER BY Level ASC, COALESCE(DisplayName, Name) COLLATE NOCASE ASC;
    ";
                cmd1.Parameters.AddWithValue("$endpoint", endPointId);
                cmd1.Parameters.AddWithValue("$userid", userId);
                cmd1.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                cmd1.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                cmd1.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);                

                // Read and output, and populate tree
                using (SQLiteDataReader cmd1reader = cmd1.ExecuteReader())
                {
                    while (cmd1reader.Read())
                    {
                        ADContainerWithPermission container = new ADContainerWithPermission
                        {
                            ContainerID = DatabaseHelpers.SafeGetInt64(cmd1reader, 0),
                            ParentID = DatabaseHelpers.SafeGetInt64(cmd1reader, 1),
                            Name = DatabaseHelpers.SafeGetString(cmd1reader, 2),
                            DistinguishedName = DatabaseHelpers.SafeGetString(cmd1reader, 3),
                            DisplayName = DatabaseHelpers.SafeGetString(cmd1reader, 4),
                            GUID = DatabaseHelpers.SafeGetString(cmd1reader, 5),
                            ContainerType = (ContainerTypeValue)DatabaseHelpers.SafeGetInt64(cmd1reader, 6),
                            Level = DatabaseHelpers.SafeGetInt64(cmd1reader, 7),
                            UserPermission = (ContainerPermission)DatabaseHelpers.SafeGetInt64(cmd1reader, 8)
                        };

                        // Deduplication logic - for multiple tree branches from two different permissions paths
                        // eg a specific OU has a sibling with no permission and further down the tree is permitted parent node
                        // that sibling is included in the tree in this query but we don't need to display it - it's a duplicate of the parent result
                        // So we zap it on the fly in the query but add together the permissions in case.
                        if (containerIndex.ContainsKey(container.ContainerID))
                            retval[containerIndex[container.ContainerID]].UserPermission = retval[containerIndex[container.ContainerID]].UserPermission | container.UserPermission;
                        else
                        {
                            retval.Add(container);
                            containerIndex.Add(container.ContainerID, retval.Count - 1);
                        }
                    }
                    // The list is reversed only after every index has been recorded. The stored
                    // indices point into the pre-reverse order and are not used again after this
                    // step.
                    if (useRootToEndOrder)
                        retval.Reverse();
                }

                // Optionally load the container entries for the entire tree structure with siblings
                if (includeSiblings)
                {
                    using (SQLiteCommand cmd2 = new SQLiteCommand(conn))
                    {
                        // This returns every child of every container in the chain. Those already
                        // in the chain are filtered out below using containerIndex.
                        cmd2.CommandText = @"
SELECT DISTINCT 
    c.ContainerID, c.ParentID, c.Name, c.DistinguishedName, c.DisplayName, c.GUID, c.ContainerType, 
    COALESCE(uc.UserPermissions, gc.UserPermissions, 0) AS permission
FROM 
    ADContainer c
JOIN tmpContainerTree tct ON tct.ContainerID = c.ParentID
LEFT JOIN UserContainer AS uc ON uc.ContainerID = c.ContainerID AND uc.UserID = $userid
LEFT JOIN UserGroup ON UserGroup.UserID = $userid
LEFT JOIN UserContainer AS gc ON gc.ContainerID = c.ContainerID AND gc.UserID = UserGroup.GroupID
WHERE 
    (c.UpdateSetID IS NULL OR c.UpdateSetID = 0) 
    AND (c.State & $stateDeleted) <> $stateDeleted
    AND (c.State & $stateDisabled) <> $stateDisabled
    AND c.ContainerType <> $typeEntraSS
";
                        cmd2.Parameters.AddWithValue("$userid", userId);
                        cmd2.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                        cmd2.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                        cmd2.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);
                        using (SQLiteDataReader cmd2reader = cmd2.ExecuteReader())
                        {
                            List<ADContainerWithPermission> allContainers = new List<ADContainerWithPermission>();
                            while (cmd2reader.Read())
                            {
                                // Then load siblings
                                long parentId = DatabaseHelpers.SafeGetInt64(cmd2reader, 0);
                                ADContainerWithPermission container = new ADContainerWithPermission
                                {
                                    ContainerID = parentId,
                                    ParentID = DatabaseHelpers.SafeGetInt64(cmd2reader, 1),
                                    Name = DatabaseHelpers.SafeGetString(cmd2reader, 2),
                                    DistinguishedName = DatabaseHelpers.SafeGetString(cmd2reader, 3),
                                    DisplayName = DatabaseHelpers.SafeGetString(cmd2reader, 4),
                                    GUID = DatabaseHelpers.SafeGetString(cmd2reader, 5),
                                    ContainerType = (ContainerTypeValue)DatabaseHelpers.SafeGetInt64(cmd2reader, 6),
                                    UserPermission = (ContainerPermission)DatabaseHelpers.SafeGetInt64(cmd2reader, 7)
                                };
                                allContainers.Add(container);
                            }
                            foreach (ADContainerWithPermission container in retval)
                                container.Siblings = allContainers.Where(s => s.ParentID == container.ContainerID && !containerIndex.ContainsKey(s.ContainerID) && (userIsAdmin || ((s.UserPermission & ContainerPermission.Read) > 0))).OrderBy(s => s.DisplayName).ThenBy(s => s.Name).ToList();
                        }
                    }
                }

                
                // Cleanup
                containerIndex.Clear();
                containerIndex = null;

                // Return heirarchy
                return retval;
            }
        }

        /// <summary>
        /// Recursive tree loader - checks permissions for the user through the UserContainer linking table.  
        /// Users are not directly connected to ADContainers, only through this linking mechanism, which may be direct from the User or User's associated Group.
        /// Returns a list of containers with inherited permissions amalgamated from UserContainer or the User's Group within the same table
        /// </summary>
        /// <param name="parentId">The ADContainer ID of the parent of this tree system (the S in SELECT is for Self - it does not select the parent directly).</param>
        /// <param name="userId">User ID to restrict permissions</param>
        /// <param name="admin">Administrator's bypass this recursion security model - included for code completeness.</param>
        public static IReadOnlyList<ADContainerWithPermission> LoadChildren(long parentId, long userId, bool admin)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
                cmd.CommandText = @"SELECT DISTINCT
    adc.ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType,
	COALESCE(
        uc.UserPermissions,
		gc.UserPermissions,
        0 
	) AS permission
FROM
    ADContainer AS adc
    LEFT JOIN UserContainer AS uc ON uc.ContainerID = adc.ContainerID AND uc.UserID = $userid
    LEFT JOIN UserGroup ON UserGroup.UserID = $userid
    LEFT JOIN UserContainer AS gc ON gc.ContainerID = adc.ContainerID AND gc.UserID = UserGroup.GroupID
WHERE
    adc.ParentID = $parentId 
    AND ($admin = 1 OR (uc.UserPermissions & $permread) > 0 OR (gc.UserPermissions & $permread) > 0)
    AND (adc.UpdateSetID IS NULL OR adc.UpdateSetID = 0)
    AND (adc.State & $stateDeleted) <> $stateDeleted
    AND (adc.State & $stateDisabled) <> $stateDisabled
    AND adc.ContainerType <> $typeEntraSS
ORDER BY COALESCE(DisplayName, Name) COLLATE NOCASE ASC";
                cmd.Parameters.AddWithValue("$parentId", parentId);
                cmd.Parameters.AddWithValue("$userid", userId);
                cmd.Parameters.AddWithValue("$admin", admin ? 1 : 0);
                cmd.Parameters.AddWithValue("$permread", (int)ContainerPermission.Read);
                cmd.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                cmd.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                cmd.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);

                // Read and output, and populate tree
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Depuplicate Linked List
                    Dictionary<long, int> containerIndex = new Dictionary<long, int>();

                    // Prepare output
                    List<ADContainerWithPermission> retval = new List<ADContainerWithPermission>();
                    while (reader.Read())
                    {
                        ADContainerWithPermission container = new ADContainerWithPermission
                        {
                            ContainerID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            ParentID = DatabaseHelpers.SafeGetInt64(reader, 1),
                            Name = DatabaseHelpers.SafeGetString(reader, 2),
                            DistinguishedName = DatabaseHelpers.SafeGetString(reader, 3),
                            DisplayName = DatabaseHelpers.SafeGetString(reader, 4),
                            GUID = DatabaseHelpers.SafeGetString(reader, 5),
                            ContainerType = (ContainerTypeValue)DatabaseHelpers.SafeGetInt64(reader, 6),
                            UserPermission = (ContainerPermission)DatabaseHelpers.SafeGetInt64(reader, 7)
                        };

                        // Admin is always true permissions
                        if (admin)
                            container.UserPermission = ContainerPermission.Administrator;

                        // Deduplication logic - for multiple tree branches from two different permissions paths
                        // eg a specific OU has a sibling with no permission and further down the tree is permitted parent node
                        // that sibling is included in the tree in this query but we don't need to display it - it's a duplicate of the parent result
                        // So we zap it on the fly in the query but add together the permissions in case.
                        if (containerIndex.ContainsKey(container.ContainerID))
                            retval[containerIndex[container.ContainerID]].UserPermission = retval[containerIndex[container.ContainerID]].UserPermission | container.UserPermission;
                        else
                        {
                            retval.Add(container);
                            containerIndex.Add(container.ContainerID, retval.Count - 1);
                        }
                    }
                    containerIndex.Clear();
                    containerIndex = null;
                    return retval;
                }
            }
        }

        /// <summary>
        /// Recursive loader for a branch from a specified entry point into the tree.
        /// Provides a list of all ADContainer.ContainerIDs back up the tree to their root just from their indivudal ID at the entry point passed into this function. 
        /// </summary>
        /// <param name="endPointId">ADContainer.ID in ADContainer table where the recursion will end in a chain back to the root of the tree.</param>
        /// <param name="userId">User to bind entry point permissions.</param>
        private static IReadOnlyList<long> GetBranchIDsFromEntryPoint(long endPointId, long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            using (SQLiteCommand cmd = new SQLiteCommand(conn))
            {
                // This walks from the end point up to the root, then keeps only the nodes this
                // user or one of their groups can read. An unreadable ancestor is left out rather
                // than ending the chain. Results are ordered with the end point first.
                cmd.CommandText = @"WITH RECURSIVE cte(ContainerID, ParentID, Level) 
AS (
    SELECT DISTINCT root.ContainerID, root.ParentID, 0 AS Level FROM ADContainer root WHERE root.ContainerID = $endpoint 
    AND (root.UpdateSetID IS NULL OR root.UpdateSetID = 0)
    AND (root.State & $stateDeleted) <> $stateDeleted
    AND (root.State & $stateDisabled) <> $stateDisabled
    AND root.ContainerType <> $typeEntraSS
UNION ALL
SELECT DISTINCT c.ContainerID, c.ParentID, cte.Level + 1 AS Level FROM ADContainer c INNER JOIN cte ON cte.ParentID = c.ContainerID 
    WHERE (c.UpdateSetID IS NULL OR c.UpdateSetID = 0)
    AND (c.State & $stateDeleted) <> $stateDeleted
    AND (c.State & $stateDisabled) <> $stateDisabled
    AND c.ContainerType <> $typeEntraSS
)
SELECT DISTINCT cte.ContainerID, ParentID, Level FROM cte 
LEFT JOIN UserContainer AS uc ON uc.ContainerID = cte.ContainerID AND uc.UserID = $userid
LEFT JOIN UserGroup ON UserGroup.UserID = $userid
LEFT JOIN UserContainer AS gc ON gc.ContainerID = cte.ContainerID AND gc.UserID = UserGroup.GroupID
WHERE $userid IS NULL OR (uc.UserPermissions & $permread) > 0 OR (gc.UserPermissions & $permread) > 0
ORDER BY Level ASC";
                cmd.Parameters.AddWithValue("$endpoint", endPointId);
                // When the helper maps the value to NULL, "$userid IS NULL" turns off the
                // permission filter.
                DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$userid", userId);
                cmd.Parameters.AddWithValue("$permread", (int)ContainerPermission.Read);
                cmd.Parameters.AddWithValue("$stateDeleted", (int)ADState.Deleted);
                cmd.Parameters.AddWithValue("$stateDisabled", (int)ADState.ADDisabled);
                cmd.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSecuredSecrets);

                // Read and output, and populate tree
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // Prepare output
                    List<long> retval = new List<long>();
                    while (reader.Read())
                    {
                        retval.Add(DatabaseHelpers.SafeGetInt64(reader, 0));
                    }
                    return retval;
                }
            }
        }

        /// <summary>
        /// Writes the entire tree to the database - requires the Parent ADContainerTree.ContainerID be accurate for it to save the tree structure properly.
        /// </summary>
        /// <returns>Returns the number of elements imported.</returns>
        public int ImportStructure()
        {
            try
            {
                // The counter is passed by reference so every recursive level adds to one total.
                // On an exception the partial count is thrown away and 0 is returned, though rows
                // already inserted stay in place.
                int counter = 0;
                ImportIntoDB(ref counter);
                return counter;
            }
            catch(Exception ex)
            { 
                Log.WriteException("Exception importing Active Directory structure.", ex); 
                return 0;
            }
        }

        /// <summary>
        /// Recursive import call attached to the ADContainerTree class
        /// </summary>
        /// <param name="counter">Counter of items as it goes - used to calculate number of imports.</param>
        private void ImportIntoDB(ref int counter)
        {
            // Insert this container
            if ( Insert() )
            { 
                counter++;

                // Recurse from here if there are children
                if (Children != null && Children.Count > 0)
                { 
                    foreach (ADContainerTree child in Children)
                    {
                        // The child's ParentID is set only after Insert() has run, because
                        // this.ContainerID is read from the instance at that point. The order must
                        // stay this way.
                        child.ParentID = this.ContainerID;
                        child.ImportIntoDB(ref counter);
                    }
                }
            }
        }



    }


}
