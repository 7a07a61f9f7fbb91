-- Users holding permissions on the container with GUID $cguid, direct grants first.
-- Group rows are listed only when $includeGroups = 1 and rows added from a group only when
-- $includemembers = 1; with $includemembers = 1 each member of a granted group is also listed
-- with that group's permissions. $perm = 0 asks for no particular permission; $reqEmail = 1
-- keeps users with an email address only. Deleted or disabled containers give no rows.
SELECT User.UserID, User.Username, User.Domain, User.GUID, User.Email, User.DistinguishedName, User.Settings, User.Created, User.LastLogin, UserContainer.UserPermissions, 0 AS FromGroup
FROM UserContainer
JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID
JOIN User ON User.UserID = UserContainer.UserID
WHERE ADContainer.GUID = $cguid
    AND (ADContainer.State & $stateDeleted) <> $stateDeleted
    AND (ADContainer.State & $stateDisabled) <> $stateDisabled
    AND ( $includeGroups = 1 OR (User.Settings & $isgroup) <> $isgroup )
    AND ( $includemembers = 1 OR (User.Settings & $addedfromgroup) <> $addedfromgroup )
    AND ( $perm = 0 OR (UserContainer.UserPermissions & $perm) = $perm )
    AND ( $reqEmail = 0 OR COALESCE(User.Email, '') <> '' )
UNION ALL
SELECT Member.UserID, Member.Username, Member.Domain, Member.GUID, Member.Email, Member.DistinguishedName, Member.Settings, Member.Created, Member.LastLogin, UserContainer.UserPermissions, 1 AS FromGroup
FROM UserContainer
JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID
JOIN User AS GroupUser ON GroupUser.UserID = UserContainer.UserID
JOIN UserGroup ON UserGroup.GroupID = GroupUser.UserID
JOIN User AS Member ON Member.UserID = UserGroup.UserID
WHERE $includemembers = 1
    AND ADContainer.GUID = $cguid
    AND (ADContainer.State & $stateDeleted) <> $stateDeleted
    AND (ADContainer.State & $stateDisabled) <> $stateDisabled
    AND (GroupUser.Settings & $isgroup) = $isgroup
    AND ( $includeGroups = 1 OR (Member.Settings & $isgroup) <> $isgroup )
    AND ( $perm = 0 OR (UserContainer.UserPermissions & $perm) = $perm )
    AND ( $reqEmail = 0 OR COALESCE(Member.Email, '') <> '' )
ORDER BY FromGroup ASC, Username COLLATE NOCASE ASC, Domain ASC
