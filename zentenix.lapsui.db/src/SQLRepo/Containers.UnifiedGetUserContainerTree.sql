-- Container tree of user $userid from the entry points spliced in at ENTRYPOINTS (level 0): the
-- children the user can read, directly or through a group, down to level $maxlevel - 1, and
-- further below every container whose ID is spliced in at SELECTEDBRANCH. With $userid NULL every
-- visible child is read.
WITH RECURSIVE cte(ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType, Level)
AS (
    SELECT
        root.ContainerID, root.ParentID, root.Name, root.DistinguishedName, root.DisplayName, root.GUID, root.ContainerType, 0 AS Level
    FROM
        ADContainer root
    WHERE
        /*{ENTRYPOINTS}*/
        AND (root.UpdateSetID IS NULL OR root.UpdateSetID = 0)
        AND (root.State & $stateDeleted) <> $stateDeleted
        AND (root.State & $stateDisabled) <> $stateDisabled
        AND root.ContainerType <> $typeEntraSS
UNION
    SELECT
        c.ContainerID, c.ParentID, c.Name, c.DistinguishedName, c.DisplayName, c.GUID, c.ContainerType, cte.Level + 1 AS Level
    FROM
        ADContainer c
        INNER JOIN cte ON cte.ContainerID = c.ParentID
    WHERE
        ( cte.Level + 1 < $maxlevel OR cte.ContainerID IN ( /*{SELECTEDBRANCH}*/ ) )
        AND (c.UpdateSetID IS NULL OR c.UpdateSetID = 0)
        AND (c.State & $stateDeleted) <> $stateDeleted
        AND (c.State & $stateDisabled) <> $stateDisabled
        AND c.ContainerType <> $typeEntraSS
        AND ( $userid IS NULL OR EXISTS (
            SELECT 1 FROM UserContainer AS uc LEFT JOIN UserGroup AS ug ON ug.GroupID = uc.UserID AND ug.UserID = $userid
            WHERE uc.ContainerID = c.ContainerID AND ( uc.UserID = $userid OR ug.UserID = $userid ) AND (uc.UserPermissions & $permread) > 0
        ) )
)
SELECT ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType, Level FROM cte
ORDER BY Level ASC, COALESCE(DisplayName, Name) COLLATE NOCASE ASC
