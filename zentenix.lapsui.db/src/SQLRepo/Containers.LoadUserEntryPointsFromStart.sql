-- Entry points of user $userId below container $entryPoint: walking down from its children, the
-- first visible container on each path that the user can read, directly or through a group, is an
-- entry point and the walk stops there. With $userId NULL these are the visible children.
WITH RECURSIVE below(ContainerID, Readable)
AS (
    SELECT
        c.ContainerID,
        CASE WHEN $userId IS NULL OR EXISTS (
            SELECT 1 FROM UserContainer AS uc LEFT JOIN UserGroup AS ug ON ug.GroupID = uc.UserID AND ug.UserID = $userId
            WHERE uc.ContainerID = c.ContainerID AND ( uc.UserID = $userId OR ug.UserID = $userId ) AND (uc.UserPermissions & $permread) > 0
        ) THEN 1 ELSE 0 END
    FROM
        ADContainer c
    WHERE
        c.ParentID = $entryPoint
        AND (c.UpdateSetID IS NULL OR c.UpdateSetID = 0)
        AND (c.State & $stateDeleted) <> $stateDeleted
        AND (c.State & $stateDisabled) <> $stateDisabled
        AND c.ContainerType <> $typeEntraSS
UNION ALL
    SELECT
        c.ContainerID,
        CASE WHEN EXISTS (
            SELECT 1 FROM UserContainer AS uc LEFT JOIN UserGroup AS ug ON ug.GroupID = uc.UserID AND ug.UserID = $userId
            WHERE uc.ContainerID = c.ContainerID AND ( uc.UserID = $userId OR ug.UserID = $userId ) AND (uc.UserPermissions & $permread) > 0
        ) THEN 1 ELSE 0 END
    FROM
        ADContainer c
        INNER JOIN below ON below.ContainerID = c.ParentID
    WHERE
        below.Readable = 0
        AND (c.UpdateSetID IS NULL OR c.UpdateSetID = 0)
        AND (c.State & $stateDeleted) <> $stateDeleted
        AND (c.State & $stateDisabled) <> $stateDisabled
        AND c.ContainerType <> $typeEntraSS
)
SELECT ContainerID FROM below WHERE Readable = 1 ORDER BY ContainerID ASC
