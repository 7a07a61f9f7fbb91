/*
 * Defines the single-bit container permissions, the display groups they fall into, and named
 * combinations of them. Each single-bit ContainerPermission member carries a
 * GroupedContainerPermission attribute. That attribute gives a text key, a PermissionGroup, a
 * number, a string such as "la-eye" and flags such as RequiresAuthorisation or Advanced. Each
 * PermissionGroup member carries a ContainerPermissionAttribute of its own. Composite members OR
 * the bits together for any-bit or all-bit tests, and a long run of alias names maps further
 * spellings onto the same values.
 */
using zentenix.lapsui.db.common;
using System;

namespace zentenix.lapsui.db.LAPSDB.Links
{
    /// <summary>
    /// Display groups for permissions, each named by GroupedContainerPermission attributes below;
    /// the attribute's second argument counts 0 to 7 in step with the underlying values, and no
    /// permission in this file is filed under NotApplicable or Other.
    /// </summary>
    public enum PermissionGroup
    {
        /// <summary>
        /// Only member flagged Hidden, and the implicit value 0, so a default or unset
        /// PermissionGroup reads as NotApplicable.
        /// </summary>
        [ContainerPermissionAttribute("permissionCategory_NotApplicable", 0, "", ContainerPermissionAttribute.PermissionFlags.Hidden)]
        NotApplicable,
        [ContainerPermissionAttribute("permissionCategory_Read", 1, "", ContainerPermissionAttribute.PermissionFlags.None)]
        ReadPasswords,
        [ContainerPermissionAttribute("permissionCategory_Expire", 2, "", ContainerPermissionAttribute.PermissionFlags.None)]
        ExpirePasswords,
        [ContainerPermissionAttribute("permissionCategory_Authorisation", 3, "", ContainerPermissionAttribute.PermissionFlags.None)]
        Authorisation,
        [ContainerPermissionAttribute("permissionCategory_ComputerTools", 4, "", ContainerPermissionAttribute.PermissionFlags.None)]
        ComputerTools,
        [ContainerPermissionAttribute("permissionCategory_ComputerInfo", 5, "", ContainerPermissionAttribute.PermissionFlags.None)]
        ComputerInformation,
        [ContainerPermissionAttribute("permissionCategory_Bitlocker", 6, "", ContainerPermissionAttribute.PermissionFlags.None)]
        Bitlocker,
        /// <summary>
        /// This member is explicitly set to 7, one above the underlying value Bitlocker gets
        /// implicitly. Code that converts the integer 6 back to a group therefore gets only the
        /// Bitlocker name.
        /// </summary>
        [ContainerPermissionAttribute("permissionCategory_Other", 7, "", ContainerPermissionAttribute.PermissionFlags.None)]
        Other = 7,
    }


    /// <summary>
    /// Flags makes ToString list set members separated by commas; where several names share one
    /// value, as with the aliases below, which name appears is not guaranteed.
    /// </summary>
    [Flags]
    public enum ContainerPermission : Int64
    {
        /// <summary>
        /// Zero bits: x.HasFlag(None) is true for every x, so test for no permissions with value ==
        /// None.
        /// </summary>
        None                            = 0,

        /// <summary>
        /// The fifteen single-bit members use bits 0 to 14 each exactly once, though not in
        /// declaration order; a new permission would take 1 &lt;&lt; 15, because reusing a taken
        /// bit only makes another name for that permission.
        /// </summary>
        [GroupedContainerPermission("containerUsers_Permission_ReadPasswords", PermissionGroup.ReadPasswords, 1, "la-eye", ContainerPermissionAttribute.PermissionFlags.None)]
        ReadPasswords                   = 1 << 0,

        [GroupedContainerPermission("containerUsers_Permission_ReadPasswordWithAuth", PermissionGroup.ReadPasswords, 2, "la-eye", ContainerPermissionAttribute.PermissionFlags.RequiresAuthorisation)]
        ReadPasswordWithAuthorisation   = 1 << 2,
        /// <summary>
        /// This is bit 12. It is part of AnyReadPasswordPermission but not ContainerOpenPermissions.
        /// </summary>
        [GroupedContainerPermission("containerUsers_Permission_ReadPasswordWithJustification", PermissionGroup.ReadPasswords, 3, "la-eye", ContainerPermissionAttribute.PermissionFlags.RequiresJustification)]
        ReadPasswordWithJustification   = 1 << 12,

        [GroupedContainerPermission("containerUsers_Permission_ExpirePasswords", PermissionGroup.ExpirePasswords, 1, "la-redo-alt", ContainerPermissionAttribute.PermissionFlags.None)]
        ExpirePasswords                 = 1 << 1,

        [GroupedContainerPermission("containerUsers_Permission_ExpirePasswordWithAuth", PermissionGroup.ExpirePasswords, 2, "la-redo-alt", ContainerPermissionAttribute.PermissionFlags.RequiresAuthorisation)]
        ExpirePasswordWithAuthorisation = 1 << 3,

        /// <summary>
        /// Expire levels: bit 1 (2) direct, bit 3 (8) with authorisation, bit 14 (16384) with
        /// justification; unlike the read levels, no composite gathers all three.
        /// </summary>
        [GroupedContainerPermission("containerUsers_Permission_ExpirePasswordWithJust", PermissionGroup.ExpirePasswords, 2, "la-redo-alt", ContainerPermissionAttribute.PermissionFlags.RequiresJustification)]
        ExpirePasswordWithJustification = 1 << 14,

        /// <summary>
        /// AuthoriseRequests (16) and AuthoriseSelfServiceRequests (512) are separate bits;
        /// AUTHORISE_ALL sets both, and neither is part of Administrator.
        /// </summary>
        [GroupedContainerPermission("containerUsers_Permission_AuthoriseRequests", PermissionGroup.Authorisation, 1, "la-key", ContainerPermissionAttribute.PermissionFlags.None)]
        AuthoriseRequests               = 1 << 4,

        [GroupedContainerPermission("containerUsers_Permission_AuthoriseSelfServiceRequests", PermissionGroup.Authorisation, 2, "la-bolt", ContainerPermissionAttribute.PermissionFlags.None)]
        AuthoriseSelfServiceRequests    = 1 << 9,

        [GroupedContainerPermission("containerUsers_Permission_ReadComputerInfo", PermissionGroup.ComputerInformation, 1, "la-file-alt", ContainerPermissionAttribute.PermissionFlags.None)]
        ReadComputerInfo                = 1 << 5,

        [GroupedContainerPermission("containerUsers_Permission_WriteComputerInfo", PermissionGroup.ComputerInformation, 2, "la-edit", ContainerPermissionAttribute.PermissionFlags.None)]
        WriteComputerInfo               = 1 << 6,


        /// <summary>
        /// The four tools all carry the Advanced flag and together make ToolPermissions:
        /// 128|256|1024|2048 = 3456.
        /// </summary>
        [GroupedContainerPermission("computerManagement_Ping", PermissionGroup.ComputerTools, 1, "la-broadcast-tower", ContainerPermissionAttribute.PermissionFlags.Advanced)]
        Ping                            = 1 << 7,

        [GroupedContainerPermission("computerManagement_GPUpdate", PermissionGroup.ComputerTools, 2, "la-chevron-circle-up", ContainerPermissionAttribute.PermissionFlags.Advanced)]
        GPUpdate                        = 1 << 8,
        [GroupedContainerPermission("computerManagement_Restart", PermissionGroup.ComputerTools, 3, "la-undo", ContainerPermissionAttribute.PermissionFlags.Advanced)]
        RestartComputers                = 1 << 10,
        [GroupedContainerPermission("computerManagement_Shutdown", PermissionGroup.ComputerTools, 4, "la-chevron-down", ContainerPermissionAttribute.PermissionFlags.Advanced)]
        ShutdownComputers               = 1 << 11,


        /// <summary>
        /// Bit 13 (8192), filed under the Bitlocker group with the Advanced flag; only the
        /// Configure alias maps to it and no composite includes it.
        /// </summary>
        [GroupedContainerPermission("containerUsers_Permission_PerContainerPermissions", PermissionGroup.Bitlocker, 1, "la-exclamation-circle", ContainerPermissionAttribute.PermissionFlags.Advanced)]
        PermissionsManager              = 1 << 13,

        /// <summary>
        /// Worked value: 1|2|32|64|128|256|1024|2048 = 3555. It leaves out the authorisation and
        /// justification variants, both authorise bits and PermissionsManager, so
        /// HasFlag(Administrator) requires exactly these eight bits.
        /// </summary>
        Administrator                   = ReadPasswords | ExpirePasswords | ReadComputerInfo | WriteComputerInfo |
                                          Ping | GPUpdate | RestartComputers | ShutdownComputers,

        /// <summary>
        /// The computer management tools: <see cref="Ping"/>, <see cref="GPUpdate"/>, <see cref="RestartComputers"/> and <see cref="ShutdownComputers"/>
        /// </summary>
        ToolPermissions                 = Ping | GPUpdate | RestartComputers | ShutdownComputers,

        /// <summary>
        /// Worked value: 1|4|32|128|256|1024|2048 = 3493, with no expire or WriteComputerInfo bit;
        /// for ExpirePasswords alone, 2 &amp; 3493 = 0, so an any-bit test against this mask fails.
        /// </summary>
        ContainerOpenPermissions        = ReadPasswords | ReadPasswordWithAuthorisation | ReadComputerInfo | Ping | GPUpdate | RestartComputers | ShutdownComputers,

        /// <summary>
        /// Worked value: 1|4|4096 = 4101. Testing for any read right means checking (value &amp;
        /// AnyReadPasswordPermission) != 0; HasFlag would require all three bits.
        /// </summary>
        AnyReadPasswordPermission       = ReadPasswordWithAuthorisation | ReadPasswords | ReadPasswordWithJustification,

        // zentenix.lapsui.service's spellings
        PERM_READ = ReadPasswords, PERM_READ_WITHAUTH = ReadPasswordWithAuthorisation, PERM_READ_JUSTIFICATION = ReadPasswordWithJustification,
        /// <summary>
        /// Write spellings mean the expire bits: PERM_WRITE is 2, PERM_WRITE_WITHAUTH 8,
        /// PERM_WRITE_JUSTIFICATION 16384.
        /// </summary>
        PERM_WRITE = ExpirePasswords, PERM_WRITE_WITHAUTH = ExpirePasswordWithAuthorisation, PERM_WRITE_JUSTIFICATION = ExpirePasswordWithJustification,
        PERM_AUTH = AuthoriseRequests, PERM_AUTHSELFSERVICE = AuthoriseSelfServiceRequests, PERM_READINFO = ReadComputerInfo, PERM_WRITEINFO = WriteComputerInfo,
        /// <summary>
        /// Each alias shares its target's value, so Enum.Parse on any spelling yields the same
        /// bits; alias fields carry no attributes, so attribute lookups by field name find metadata
        /// only under the primary names.
        /// </summary>
        ReadPassword = ReadPasswords, PasswordRead = ReadPasswords, ViewPassword = ReadPasswords, ViewPasswords = ReadPasswords, ResetPassword = ExpirePasswords, MarkExpire = ExpirePasswords,
        PasswordReadWithAuthorisation = ReadPasswordWithAuthorisation, ReadAuthorisedPasswords = ReadPasswordWithAuthorisation, SubmitAuthRequest = ReadPasswordWithAuthorisation,
        AuthorisationForceReadPassword = ReadPasswordWithAuthorisation, AuthorisationForceResetPassword = ExpirePasswordWithAuthorisation,
        /// <summary>
        /// Justification spellings map to the justification bits: 4096 for the read forms, 16384
        /// for JustificationForceResetPassword.
        /// </summary>
        Justification = ReadPasswordWithJustification, RequirePrivilegedJustification = ReadPasswordWithJustification,
        JustificationForceReadPassword = ReadPasswordWithJustification, JustificationForceResetPassword = ExpirePasswordWithJustification,
        Authorise = AuthoriseRequests, AUTHORISE = AuthoriseRequests, Authorise_Password = AuthoriseRequests, RequestAuthorise = AuthoriseRequests,
        /// <summary>
        /// AUTHORISE_ALL is the only alias in this run that combines bits: 16|512 = 528.
        /// </summary>
        Self_Service_Authorise = AuthoriseSelfServiceRequests, RequestAutoApprove = AuthoriseSelfServiceRequests, AUTHORISE_ALL = AuthoriseRequests | AuthoriseSelfServiceRequests,
        EditComputerInfo = WriteComputerInfo, Restart = RestartComputers, Shutdown = ShutdownComputers,
        /// <summary>
        /// ReleasePassword is 8, expire with authorisation, and SelfMemberInfo is 64, the same bit
        /// as EditComputerInfo.
        /// </summary>
        ReadContainer = ReadComputerInfo, ReleasePassword = ExpirePasswordWithAuthorisation, ShowExtraInformation = ReadComputerInfo, SelfMemberInfo = WriteComputerInfo, // zentenix.lapsui.service AdvancedPermissions
        // zentenix.lapsui.service Ajax spellings (computer lists, info, authorisation views)
        All = Administrator, View = ReadComputerInfo, ViewBitLocker = ReadComputerInfo, RetrieveBitLocker = ReadComputerInfo, BitLockerRecoveryKeys = ReadComputerInfo,
        /// <summary>
        /// ViewLAPS, RetrieveLAPS and ListLAPS are only bit 0 (1), whereas AllLaps and the names
        /// after it refer forward to Read, 4101, covering all three read levels; C# accepts this
        /// forward reference because it forms no cycle.
        /// </summary>
        ViewLAPS = ReadPasswords, RetrieveLAPS = ReadPasswords, ListLAPS = ReadPasswords, AllLaps = Read, ViewAllLAPS = Read, OSRetrieval = Read, SharedRetrieval = Read,
        /// <summary>
        /// These history and log spellings add no bit of their own; each equals ReadPasswords, 1.
        /// </summary>
        ViewPasswordHistory = ReadPasswords, History = ReadPasswords, ViewRetrieveHistory = ReadPasswords, ViewRetrieveEvent = ReadPasswords, ViewLogs = ReadPasswords,
        /// <summary>
        /// HistoryNotify, Alert, Delegation and UnlockAccount equal Read (4101), Extend equals
        /// ExpirePasswords (2) and ManageSelfService equals 512.
        /// </summary>
        HistoryNotify = Read, Alert = Read, Delegation = Read, UnlockAccount = Read, Extend = ExpirePasswords, ManageSelfService = AuthoriseSelfServiceRequests,
        /// <summary>
        /// Deployment and ComputerManage are the whole tool set, 3456; Configure is
        /// PermissionsManager, 8192; Create and Delete both resolve to WriteComputerInfo, 64.
        /// </summary>
        Deployment = ToolPermissions, ComputerManage = ToolPermissions, Configure = PermissionsManager, Create = WriteComputerInfo, Delete = WriteComputerInfo,

        /// <summary>
        /// Any of the three read levels: direct, with authorisation, with justification.
        /// </summary>
        Read = ReadPasswords | ReadPasswordWithAuthorisation | ReadPasswordWithJustification
    }
}
