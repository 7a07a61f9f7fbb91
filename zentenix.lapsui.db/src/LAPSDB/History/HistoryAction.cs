using System;
using System.Diagnostics;

namespace zentenix.lapsui.db.LAPSDB.History
{
    /// <summary>
    /// Each category carries the translation key used to show its name. The key must match an entry
    /// in textTranslationTable.
    /// </summary>
    public enum HistoryActionCategory
    {
        /// <summary>
        /// Lookup value from the textTranslationTable:
        /// "historyLog_Category_Events"
        /// </summary>
        [HistoryActionCategoryAttr("historyLog_Category_Events")]
        Events,
        /// <summary>
        /// Serch textTranslationTable for value:
        /// "historyLog_Category_UserActions"
        /// </summary>
        [HistoryActionCategoryAttr("historyLog_Category_UserActions")]
        UserActions,
        /// <summary>
        /// Serch textTranslationTable for value:
        /// "historyLog_Category_Authorisation"
        /// </summary>
        [HistoryActionCategoryAttr("historyLog_Category_Authorisation")]
        Authorisation,
        /// <summary>
        /// Serch textTranslationTable for value:
        /// "historyLog_Category_Admin"
        /// </summary>
        [HistoryActionCategoryAttr("historyLog_Category_Admin")]
        Admin,
        /// <summary>
        /// Serch textTranslationTable for value:
        /// "historyLog_Category_Other"
        /// </summary>
        [HistoryActionCategoryAttr("historyLog_Category_Other")]
        Other
    }

    /// <summary>
    /// Each member holds its own single bit, from 1 up to 0x2000000, stored as Int64. The next new
    /// member should take the next unused bit, 0x4000000, so that no two actions share a value. The
    /// enum is not marked [Flags], so combining members does not produce a named value.
    /// </summary>
    public enum HistoryAction : Int64
    {
        /// <summary>
        /// Logged action: After reading the password for a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_ReadPassword", false)]
        Read = 1,
        /// <summary>
        /// Logged action: After requesting to read the password that is currently available to a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_RequestedPassword", false)]
        ReadRequest = 2,
        /// <summary>
        /// Logged action: After resetting (and reading) the password for a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_ResetPassword", false)]
        Reset = 4,
        /// <summary>
        /// Logged action: After requesting to have the password for a LAPS enabled computer to be reset and displayed.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_RequestedReset", false)]
        ResetRequest = 8,

        /// <summary>
        /// Logged action: Authorised a request to read the password for a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Authorisation, EventLogEntryType.Information, "historyLog_Action_AuthoriseRead", false)]
        AuthoriseRead = 16,
        /// <summary>
        /// Logged action: Authorised a request to reset the password for a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Authorisation, EventLogEntryType.Information, "historyLog_Action_AuthoriseReset", false)]
        AuthoriseReset = 32,

        /// <summary>
        /// Logged action: Updated the LAPSUI configuration.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Admin, EventLogEntryType.Information, "historyLog_Action_ModifiedConfig", false)]
        ModifyConfig = 64,
        /// <summary>
        /// Logged action: Updated the LAPSUI user management.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Admin, EventLogEntryType.Information, "historyLog_Action_AddUser", false)]
        AddUser = 128,
        /// <summary>
        /// Logged action: Updated the LAPSUI user management.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Admin, EventLogEntryType.Information, "historyLog_Action_RemovedUser", false)]
        RemoveUser = 256,

        /// <summary>
        /// Logged action: After loggin in LAPSUI.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.SuccessAudit, "historyLog_Action_LoggedIn", false)]
        Login = 512,
        /// <summary>
        /// Logged action: After loggin out LAPSUI.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_LoggedOut", false)]
        Logout = 1024,
        /// <summary>
        /// Logged action: Informational action.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Events, EventLogEntryType.Information, "historyLog_Action_Information", false)]
        Information = 2048,
        /// <summary>
        /// Logged action: After a security alert.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Events, EventLogEntryType.FailureAudit, "historyLog_Action_SecurityAlert", false)]
        Security = 4096,
        /// <summary>
        /// Logged action: Some error occurred when trying to perform an action.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Events, EventLogEntryType.Error, "historyLog_Action_Error", false)]
        Error = 8192,
        /// <summary>
        /// User generated events:
        /// Logged action: Someone performed a self service read.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_SelfServiceRead", false)]
        SelfServiceRead = 0x0000000000004000,

        /// <summary>
        /// Someone typed in the quicksearch and it was logged. Marked as hidden and logged as information.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_Search", false, Hidden = true)]
        Search = 0x0000000000008000,
        /// <summary>
        /// Denied action:
        /// Someone was denied the ability to read the LAPS password in their current permissions context.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Authorisation, EventLogEntryType.FailureAudit, "historyLog_Action_DeniedRead", false)]
        DenyRead = 0x0000000000010000,
        /// <summary>
        /// Denied action:
        /// Someone was denied the ability to expire the LAPS password in their current permissions context.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Authorisation, EventLogEntryType.FailureAudit, "historyLog_Action_DeniedReset", false)]
        DenyReset = 0x0000000000020000,


        /// <summary>
        /// Logged action: Edited a user profile.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Admin, EventLogEntryType.Information, "historyLog_Action_EditUser", false)]
        EditUser = 0x0000000000040000,
        /// <summary>
        /// Logged action: Saved information about a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_EditComputer", false)]
        SaveComputerInfo = 0x0000000000080000,

        /// <summary>
        /// User generated events:
        /// Logged action: Someone ran one of the computer management commands.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_ComputerManagement", false)]
        ComputerManagement = 0x0000000000100000,

        /// <summary>
        /// User generated events:
        /// Logged action: Someone read the bitlocker recovery key of a computer that they can manage.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_ReadBitlocker", false)]
        ReadBitlockerRecoveryKey = 0x0000000000200000,
        /// <summary>
        /// User generated events:
        /// Logged action: Someone read information about a LAPS enabled computer.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_ReadComputerInfo", false)]
        ReadComputerInfo = 0x0000000000400000,


        /// <summary>
        /// Informative:
        /// Logged action: Two factor authentication for a certain action failed.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.FailureAudit, "historyLog_Action_FailedTFA", false, Hidden = true)]
        FailedTwoFactorAuthentication = 0x0000000000800000,

        /// <summary>
        /// User generated events:
        /// Logged action: Someone provided a justification for their LAPS password access.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.UserActions, EventLogEntryType.Information, "historyLog_Action_Justification", false)]
        Justification = 0x0000000001000000,
        /// <summary>
        /// Logged action: A snapshot operation was performed.
        /// </summary>
        [HistoryActionAttr(HistoryActionCategory.Admin, EventLogEntryType.Information, "historyLog_Action_SnapshotOperation", false)]
        SnapshotOperation = 0x0000000002000000,

        /// <summary>
        /// Zero is reserved for "no action" and is not one of the bit values above. It has no
        /// HistoryActionAttr, so code that reads the attribute gets nothing for it.
        /// </summary>
        None = 0
    }
}
