namespace zentenix.lapsui.language.Resources {
    internal partial class Strings {
        
        internal static string help_Authorisation_Title {
            get {
                return ResourceManager.GetString("help_Authorisation_Title", resourceCulture);
            }
        }
        
        internal static string help_NoComputersSelected_Body_1 {
            get {
                return ResourceManager.GetString("help_NoComputersSelected_Body_1", resourceCulture);
            }
        }
        
        internal static string help_NoComputersSelected_Title {
            get {
                return ResourceManager.GetString("help_NoComputersSelected_Title", resourceCulture);
            }
        }
        
        internal static string help_NotificationSystem_Body_1 {
            get {
                return ResourceManager.GetString("help_NotificationSystem_Body_1", resourceCulture);
            }
        }
        
        internal static string help_NotificationSystem_Title {
            get {
                return ResourceManager.GetString("help_NotificationSystem_Title", resourceCulture);
            }
        }
        
        internal static string help_Password_Expired_Body_1 {
            get {
                return ResourceManager.GetString("help_Password_Expired_Body_1", resourceCulture);
            }
        }
        
        internal static string help_Password_Expired_Body_2 {
            get {
                return ResourceManager.GetString("help_Password_Expired_Body_2", resourceCulture);
            }
        }
        
        internal static string help_Password_Expired_Title {
            get {
                return ResourceManager.GetString("help_Password_Expired_Title", resourceCulture);
            }
        }
        
        internal static string help_PasswordNotSet_Body_1 {
            get {
                return ResourceManager.GetString("help_PasswordNotSet_Body_1", resourceCulture);
            }
        }
        
        internal static string help_PasswordNotSet_Body_2 {
            get {
                return ResourceManager.GetString("help_PasswordNotSet_Body_2", resourceCulture);
            }
        }
        
        internal static string help_PasswordNotSet_Title {
            get {
                return ResourceManager.GetString("help_PasswordNotSet_Title", resourceCulture);
            }
        }
        
        internal static string help_Title {
            get {
                return ResourceManager.GetString("help_Title", resourceCulture);
            }
        }
        
        internal static string help_UnknownTopic_Body_1 {
            get {
                return ResourceManager.GetString("help_UnknownTopic_Body_1", resourceCulture);
            }
        }
        
        internal static string help_UnknownTopic_Title {
            get {
                return ResourceManager.GetString("help_UnknownTopic_Title", resourceCulture);
            }
        }
        
        internal static string help_UserStatusIndicators_Title {
            get {
                return ResourceManager.GetString("help_UserStatusIndicators_Title", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_AddUser {
            get {
                return ResourceManager.GetString("historyLog_Action_AddUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_AuthoriseRead {
            get {
                return ResourceManager.GetString("historyLog_Action_AuthoriseRead", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_AuthoriseReset {
            get {
                return ResourceManager.GetString("historyLog_Action_AuthoriseReset", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_ComputerManagement {
            get {
                return ResourceManager.GetString("historyLog_Action_ComputerManagement", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_DeniedRead {
            get {
                return ResourceManager.GetString("historyLog_Action_DeniedRead", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_DeniedReset {
            get {
                return ResourceManager.GetString("historyLog_Action_DeniedReset", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_EditComputer {
            get {
                return ResourceManager.GetString("historyLog_Action_EditComputer", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_EditUser {
            get {
                return ResourceManager.GetString("historyLog_Action_EditUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_Error {
            get {
                return ResourceManager.GetString("historyLog_Action_Error", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_FailedTFA {
            get {
                return ResourceManager.GetString("historyLog_Action_FailedTFA", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_Information {
            get {
                return ResourceManager.GetString("historyLog_Action_Information", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_Justification {
            get {
                return ResourceManager.GetString("historyLog_Action_Justification", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_LoggedIn {
            get {
                return ResourceManager.GetString("historyLog_Action_LoggedIn", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_LoggedOut {
            get {
                return ResourceManager.GetString("historyLog_Action_LoggedOut", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_ModifiedConfig {
            get {
                return ResourceManager.GetString("historyLog_Action_ModifiedConfig", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_ReadBitlocker {
            get {
                return ResourceManager.GetString("historyLog_Action_ReadBitlocker", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_ReadComputerInfo {
            get {
                return ResourceManager.GetString("historyLog_Action_ReadComputerInfo", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_ReadPassword {
            get {
                return ResourceManager.GetString("historyLog_Action_ReadPassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_RemovedUser {
            get {
                return ResourceManager.GetString("historyLog_Action_RemovedUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_RequestedPassword {
            get {
                return ResourceManager.GetString("historyLog_Action_RequestedPassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_RequestedReset {
            get {
                return ResourceManager.GetString("historyLog_Action_RequestedReset", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_ResetPassword {
            get {
                return ResourceManager.GetString("historyLog_Action_ResetPassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_Search {
            get {
                return ResourceManager.GetString("historyLog_Action_Search", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_SecurityAlert {
            get {
                return ResourceManager.GetString("historyLog_Action_SecurityAlert", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_SelfServiceRead {
            get {
                return ResourceManager.GetString("historyLog_Action_SelfServiceRead", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_SnapshotOperation {
            get {
                return ResourceManager.GetString("historyLog_Action_SnapshotOperation", resourceCulture);
            }
        }
        
        internal static string historyLog_Action_Unknown {
            get {
                return ResourceManager.GetString("historyLog_Action_Unknown", resourceCulture);
            }
        }
        
        internal static string historyLog_Category_Admin {
            get {
                return ResourceManager.GetString("historyLog_Category_Admin", resourceCulture);
            }
        }
        
        internal static string historyLog_Category_Authorisation {
            get {
                return ResourceManager.GetString("historyLog_Category_Authorisation", resourceCulture);
            }
        }
        
        internal static string historyLog_Category_Events {
            get {
                return ResourceManager.GetString("historyLog_Category_Events", resourceCulture);
            }
        }
        
        internal static string historyLog_Category_Other {
            get {
                return ResourceManager.GetString("historyLog_Category_Other", resourceCulture);
            }
        }
        
        internal static string historyLog_Category_UserActions {
            get {
                return ResourceManager.GetString("historyLog_Category_UserActions", resourceCulture);
            }
        }
        
        internal static string historyLog_ComputerManagement_Result {
            get {
                return ResourceManager.GetString("historyLog_ComputerManagement_Result", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_AddGroup {
            get {
                return ResourceManager.GetString("historyLog_Event_AddGroup", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_AddUser {
            get {
                return ResourceManager.GetString("historyLog_Event_AddUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_AuthoriseRead {
            get {
                return ResourceManager.GetString("historyLog_Event_AuthoriseRead", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_AuthoriseRead_NoJust {
            get {
                return ResourceManager.GetString("historyLog_Event_AuthoriseRead_NoJust", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_AuthoriseReset {
            get {
                return ResourceManager.GetString("historyLog_Event_AuthoriseReset", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_AuthoriseReset_NoJust {
            get {
                return ResourceManager.GetString("historyLog_Event_AuthoriseReset_NoJust", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_AddAdmin {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_AddAdmin", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_AddGroup {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_AddGroup", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_AddUser {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_AddUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_DisableHTTPS {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_DisableHTTPS", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_DisableTFA {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_DisableTFA", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_EnableHTTPS {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_EnableHTTPS", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_ModifyUser {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_ModifyUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_RemoveAdmin {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_RemoveAdmin", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Cmd_RemoveUser {
            get {
                return ResourceManager.GetString("historyLog_Event_Cmd_RemoveUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_CMDenied {
            get {
                return ResourceManager.GetString("historyLog_Event_CMDenied", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_CMQueued {
            get {
                return ResourceManager.GetString("historyLog_Event_CMQueued", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_ActiveDirRefresh {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_ActiveDirRefresh", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_ClearedEmailSettings {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_ClearedEmailSettings", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_RemovedAllPermissions {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_RemovedAllPermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SAMLDeletedIdP {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SAMLDeletedIdP", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SAMLSavedIdP {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SAMLSavedIdP", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SavedContainerPermissions {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SavedContainerPermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SavedDisplayName {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SavedDisplayName", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SavedEmailSettings {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SavedEmailSettings", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SavedHostConfig {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SavedHostConfig", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SavedSAMLChanges {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SavedSAMLChanges", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_Config_SavedSiteConfig {
            get {
                return ResourceManager.GetString("historyLog_Event_Config_SavedSiteConfig", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_CreatedSnapshot {
            get {
                return ResourceManager.GetString("historyLog_Event_CreatedSnapshot", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DeletedSnapshot {
            get {
                return ResourceManager.GetString("historyLog_Event_DeletedSnapshot", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DenyRead {
            get {
                return ResourceManager.GetString("historyLog_Event_DenyRead", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DenyRead_NoJust {
            get {
                return ResourceManager.GetString("historyLog_Event_DenyRead_NoJust", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DenyReadBitlocker {
            get {
                return ResourceManager.GetString("historyLog_Event_DenyReadBitlocker", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DenyReset {
            get {
                return ResourceManager.GetString("historyLog_Event_DenyReset", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DenyReset_NoJust {
            get {
                return ResourceManager.GetString("historyLog_Event_DenyReset_NoJust", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_DenyWriteComp {
            get {
                return ResourceManager.GetString("historyLog_Event_DenyWriteComp", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_EditComputer {
            get {
                return ResourceManager.GetString("historyLog_Event_EditComputer", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_EditUser_ChangedRateLimit {
            get {
                return ResourceManager.GetString("historyLog_Event_EditUser_ChangedRateLimit", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_EditUser_DisableRateLimit {
            get {
                return ResourceManager.GetString("historyLog_Event_EditUser_DisableRateLimit", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_EditUser_EditUserPermissions {
            get {
                return ResourceManager.GetString("historyLog_Event_EditUser_EditUserPermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_EditUser_SelfService {
            get {
                return ResourceManager.GetString("historyLog_Event_EditUser_SelfService", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_EditUser_SelfService_ManagedBy {
            get {
                return ResourceManager.GetString("historyLog_Event_EditUser_SelfService_ManagedBy", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_FailedTFA {
            get {
                return ResourceManager.GetString("historyLog_Event_FailedTFA", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_ReadBitlocker {
            get {
                return ResourceManager.GetString("historyLog_Event_ReadBitlocker", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_ReadComputerInfo {
            get {
                return ResourceManager.GetString("historyLog_Event_ReadComputerInfo", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_ReadPassword {
            get {
                return ResourceManager.GetString("historyLog_Event_ReadPassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RemoveGroup {
            get {
                return ResourceManager.GetString("historyLog_Event_RemoveGroup", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RemoveUser {
            get {
                return ResourceManager.GetString("historyLog_Event_RemoveUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RequestPassword {
            get {
                return ResourceManager.GetString("historyLog_Event_RequestPassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RequestPassword_NoJust {
            get {
                return ResourceManager.GetString("historyLog_Event_RequestPassword_NoJust", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RequestReset {
            get {
                return ResourceManager.GetString("historyLog_Event_RequestReset", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RequestReset_NoJust {
            get {
                return ResourceManager.GetString("historyLog_Event_RequestReset_NoJust", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_ResetPassword {
            get {
                return ResourceManager.GetString("historyLog_Event_ResetPassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RestartService {
            get {
                return ResourceManager.GetString("historyLog_Event_RestartService", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_RestoredSnapshot {
            get {
                return ResourceManager.GetString("historyLog_Event_RestoredSnapshot", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_SelfServiceRead {
            get {
                return ResourceManager.GetString("historyLog_Event_SelfServiceRead", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_StartService {
            get {
                return ResourceManager.GetString("historyLog_Event_StartService", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_StopService {
            get {
                return ResourceManager.GetString("historyLog_Event_StopService", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_TFALimitExceeded {
            get {
                return ResourceManager.GetString("historyLog_Event_TFALimitExceeded", resourceCulture);
            }
        }

        internal static string historyLog_Event_User_Login {
            get {
                return ResourceManager.GetString("historyLog_Event_User_Login", resourceCulture);
            }
        }
        
        internal static string historyLog_Event_User_Logout {
            get {
                return ResourceManager.GetString("historyLog_Event_User_Logout", resourceCulture);
            }
        }
        
        internal static string historyLog_Info_FullGroupMembershipRefresh {
            get {
                return ResourceManager.GetString("historyLog_Info_FullGroupMembershipRefresh", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_Attempt_AddUser {
            get {
                return ResourceManager.GetString("historyLog_Security_Attempt_AddUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_Attempt_ReadComputerInfoNoPermission {
            get {
                return ResourceManager.GetString("historyLog_Security_Attempt_ReadComputerInfoNoPermission", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_Attempt_ReadPasswordNoPermission {
            get {
                return ResourceManager.GetString("historyLog_Security_Attempt_ReadPasswordNoPermission", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_Attempt_RemoveUser {
            get {
                return ResourceManager.GetString("historyLog_Security_Attempt_RemoveUser", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_Attempt_SelfServicePassword {
            get {
                return ResourceManager.GetString("historyLog_Security_Attempt_SelfServicePassword", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_Attempt_SendTestEmail {
            get {
                return ResourceManager.GetString("historyLog_Security_Attempt_SendTestEmail", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptAddUserToContainer {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptAddUserToContainer", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptDisableTFA {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptDisableTFA", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptEditAdvancedPermissions {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptEditAdvancedPermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptEditSelfService {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptEditSelfService", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptEditUserPermissions {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptEditUserPermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptToDeleteSnapshot {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptToDeleteSnapshot", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptToEditRateLimit {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptToEditRateLimit", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptToRestoreSnapshot {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptToRestoreSnapshot", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptToSavePermissions {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptToSavePermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_AttemptToSnapshotPermissions {
            get {
                return ResourceManager.GetString("historyLog_Security_AttemptToSnapshotPermissions", resourceCulture);
            }
        }
        
        internal static string historyLog_Security_ContainerDenied {
            get {
                return ResourceManager.GetString("historyLog_Security_ContainerDenied", resourceCulture);
            }
        }
        
        internal static string json_FailedToLoadUserAccount {
            get {
                return ResourceManager.GetString("json_FailedToLoadUserAccount", resourceCulture);
            }
        }
        
        internal static string justificationRequest_Title {
            get {
                return ResourceManager.GetString("justificationRequest_Title", resourceCulture);
            }
        }
        
        internal static string label_AnErrorOccurredRefreshPage {
            get {
                return ResourceManager.GetString("label_AnErrorOccurredRefreshPage", resourceCulture);
            }
        }
        
        internal static string label_AuthorisationRequired {
            get {
                return ResourceManager.GetString("label_AuthorisationRequired", resourceCulture);
            }
        }
        
        internal static string label_AuthorisationRequired_Short {
            get {
                return ResourceManager.GetString("label_AuthorisationRequired_Short", resourceCulture);
            }
        }
        
        internal static string label_Cancel {
            get {
                return ResourceManager.GetString("label_Cancel", resourceCulture);
            }
        }
        
        internal static string label_Clear {
            get {
                return ResourceManager.GetString("label_Clear", resourceCulture);
            }
        }
        
        internal static string label_ClearSetting {
            get {
                return ResourceManager.GetString("label_ClearSetting", resourceCulture);
            }
        }
        
        internal static string label_ClickToClose {
            get {
                return ResourceManager.GetString("label_ClickToClose", resourceCulture);
            }
        }
        
        internal static string label_ClickToEdit {
            get {
                return ResourceManager.GetString("label_ClickToEdit", resourceCulture);
            }
        }
        
        internal static string label_ComputerName {
            get {
                return ResourceManager.GetString("label_ComputerName", resourceCulture);
            }
        }
        
        internal static string label_ComputerNotFound {
            get {
                return ResourceManager.GetString("label_ComputerNotFound", resourceCulture);
            }
        }
        
        internal static string label_Confirm {
            get {
                return ResourceManager.GetString("label_Confirm", resourceCulture);
            }
        }
        
        internal static string label_ContainerNotFound {
            get {
                return ResourceManager.GetString("label_ContainerNotFound", resourceCulture);
            }
        }
        
        internal static string label_ContainerRenamedFrom {
            get {
                return ResourceManager.GetString("label_ContainerRenamedFrom", resourceCulture);
            }
        }
        
        internal static string label_Continue {
            get {
                return ResourceManager.GetString("label_Continue", resourceCulture);
            }
        }
        
        internal static string label_CopyToClipboard {
            get {
                return ResourceManager.GetString("label_CopyToClipboard", resourceCulture);
            }
        }
        
        internal static string label_Current {
            get {
                return ResourceManager.GetString("label_Current", resourceCulture);
            }
        }
        
        internal static string label_Description {
            get {
                return ResourceManager.GetString("label_Description", resourceCulture);
            }
        }
        
        internal static string label_Disabled {
            get {
                return ResourceManager.GetString("label_Disabled", resourceCulture);
            }
        }
        
        internal static string label_DisplayName {
            get {
                return ResourceManager.GetString("label_DisplayName", resourceCulture);
            }
        }
        
        internal static string label_Domain {
            get {
                return ResourceManager.GetString("label_Domain", resourceCulture);
            }
        }
        
        internal static string label_Enabled {
            get {
                return ResourceManager.GetString("label_Enabled", resourceCulture);
            }
        }
        
        internal static string label_Enforced {
            get {
                return ResourceManager.GetString("label_Enforced", resourceCulture);
            }
        }
        
        internal static string label_EntraDeviceSelfServiceEnabled {
            get {
                return ResourceManager.GetString("label_EntraDeviceSelfServiceEnabled", resourceCulture);
            }
        }
        
        internal static string label_EntraSelfServiceAuthoriserWarning {
            get {
                return ResourceManager.GetString("label_EntraSelfServiceAuthoriserWarning", resourceCulture);
            }
        }
        
        internal static string label_Expired {
            get {
                return ResourceManager.GetString("label_Expired", resourceCulture);
            }
        }
        
        internal static string label_Failed {
            get {
                return ResourceManager.GetString("label_Failed", resourceCulture);
            }
        }
        
        internal static string label_False {
            get {
                return ResourceManager.GetString("label_False", resourceCulture);
            }
        }
        
        internal static string label_Group {
            get {
                return ResourceManager.GetString("label_Group", resourceCulture);
            }
        }
        
        internal static string label_Hostname {
            get {
                return ResourceManager.GetString("label_Hostname", resourceCulture);
            }
        }
        
        internal static string label_Introduction {
            get {
                return ResourceManager.GetString("label_Introduction", resourceCulture);
            }
        }
        
        internal static string label_InvalidRequest {
            get {
                return ResourceManager.GetString("label_InvalidRequest", resourceCulture);
            }
        }
        
        internal static string label_InvalidRequest_CSRFFailed {
            get {
                return ResourceManager.GetString("label_InvalidRequest_CSRFFailed", resourceCulture);
            }
        }
        
        internal static string label_lastChanged {
            get {
                return ResourceManager.GetString("label_lastChanged", resourceCulture);
            }
        }
        
        internal static string label_LastUpdate {
            get {
                return ResourceManager.GetString("label_LastUpdate", resourceCulture);
            }
        }
        
        internal static string label_Login {
            get {
                return ResourceManager.GetString("label_Login", resourceCulture);
            }
        }
        
        internal static string label_More {
            get {
                return ResourceManager.GetString("label_More", resourceCulture);
            }
        }
        
        internal static string label_MoreThanXMins {
            get {
                return ResourceManager.GetString("label_MoreThanXMins", resourceCulture);
            }
        }
        
        internal static string label_MoreThanXMins_Desc {
            get {
                return ResourceManager.GetString("label_MoreThanXMins_Desc", resourceCulture);
            }
        }
        
        internal static string label_Name {
            get {
                return ResourceManager.GetString("label_Name", resourceCulture);
            }
        }
        
        internal static string label_NextPage {
            get {
                return ResourceManager.GetString("label_NextPage", resourceCulture);
            }
        }
        
        internal static string label_NoDomain {
            get {
                return ResourceManager.GetString("label_NoDomain", resourceCulture);
            }
        }
        
        internal static string label_None {
            get {
                return ResourceManager.GetString("label_None", resourceCulture);
            }
        }
        
        internal static string label_NoRecords {
            get {
                return ResourceManager.GetString("label_NoRecords", resourceCulture);
            }
        }
        
        internal static string label_NoResultsFound {
            get {
                return ResourceManager.GetString("label_NoResultsFound", resourceCulture);
            }
        }
        
        internal static string label_NotApplicable {
            get {
                return ResourceManager.GetString("label_NotApplicable", resourceCulture);
            }
        }
        
        internal static string label_NotSet {
            get {
                return ResourceManager.GetString("label_NotSet", resourceCulture);
            }
        }
        
        internal static string label_OpenSelectedContainer {
            get {
                return ResourceManager.GetString("label_OpenSelectedContainer", resourceCulture);
            }
        }
        
        internal static string label_Or {
            get {
                return ResourceManager.GetString("label_Or", resourceCulture);
            }
        }
        
        internal static string label_Password {
            get {
                return ResourceManager.GetString("label_Password", resourceCulture);
            }
        }
        
        internal static string label_Path {
            get {
                return ResourceManager.GetString("label_Path", resourceCulture);
            }
        }
        
        internal static string label_PermissionDenied {
            get {
                return ResourceManager.GetString("label_PermissionDenied", resourceCulture);
            }
        }
        
        internal static string label_PermissionDenied_NoAccessToResource {
            get {
                return ResourceManager.GetString("label_PermissionDenied_NoAccessToResource", resourceCulture);
            }
        }
        
        internal static string label_PermissionDenied_ToResource {
            get {
                return ResourceManager.GetString("label_PermissionDenied_ToResource", resourceCulture);
            }
        }
        
        internal static string label_PickupDropFolder {
            get {
                return ResourceManager.GetString("label_PickupDropFolder", resourceCulture);
            }
        }
        
        internal static string label_PleaseWait {
            get {
                return ResourceManager.GetString("label_PleaseWait", resourceCulture);
            }
        }
        
        internal static string label_Result {
            get {
                return ResourceManager.GetString("label_Result", resourceCulture);
            }
        }
        
        internal static string label_Search {
            get {
                return ResourceManager.GetString("label_Search", resourceCulture);
            }
        }
        
        internal static string label_Search_Inc_Desc {
            get {
                return ResourceManager.GetString("label_Search_Inc_Desc", resourceCulture);
            }
        }
        
        internal static string label_SearchAgain {
            get {
                return ResourceManager.GetString("label_SearchAgain", resourceCulture);
            }
        }
        
        internal static string label_SearchBy {
            get {
                return ResourceManager.GetString("label_SearchBy", resourceCulture);
            }
        }
        
        internal static string label_SelectAll {
            get {
                return ResourceManager.GetString("label_SelectAll", resourceCulture);
            }
        }
        
        internal static string label_SelectAllComputersInContainer {
            get {
                return ResourceManager.GetString("label_SelectAllComputersInContainer", resourceCulture);
            }
        }
        
        internal static string label_SelectAllNotifications {
            get {
                return ResourceManager.GetString("label_SelectAllNotifications", resourceCulture);
            }
        }
        
        internal static string label_SelectAllResults {
            get {
                return ResourceManager.GetString("label_SelectAllResults", resourceCulture);
            }
        }
        
        internal static string label_SelectAllUsers {
            get {
                return ResourceManager.GetString("label_SelectAllUsers", resourceCulture);
            }
        }
        
        internal static string label_SelectContainer {
            get {
                return ResourceManager.GetString("label_SelectContainer", resourceCulture);
            }
        }
        
        internal static string label_SelectedUsers {
            get {
                return ResourceManager.GetString("label_SelectedUsers", resourceCulture);
            }
        }
        
        internal static string label_SelectNone {
            get {
                return ResourceManager.GetString("label_SelectNone", resourceCulture);
            }
        }
        
        internal static string label_SelectThisComputer {
            get {
                return ResourceManager.GetString("label_SelectThisComputer", resourceCulture);
            }
        }
        
        internal static string label_SelectThisUser {
            get {
                return ResourceManager.GetString("label_SelectThisUser", resourceCulture);
            }
        }
        
        internal static string label_ShowInfoFor {
            get {
                return ResourceManager.GetString("label_ShowInfoFor", resourceCulture);
            }
        }
    }
}
