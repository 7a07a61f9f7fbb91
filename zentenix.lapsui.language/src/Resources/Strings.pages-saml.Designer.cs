namespace zentenix.lapsui.language.Resources {
    internal partial class Strings {
        
        internal static string pages_Login_Title_Trial {
            get {
                return ResourceManager.GetString("pages_Login_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_Management_NoManagementRecords {
            get {
                return ResourceManager.GetString("pages_Management_NoManagementRecords", resourceCulture);
            }
        }
        
        internal static string pages_Management_Title {
            get {
                return ResourceManager.GetString("pages_Management_Title", resourceCulture);
            }
        }
        
        internal static string pages_Management_Title_Trial {
            get {
                return ResourceManager.GetString("pages_Management_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_PasswordHistory_Title {
            get {
                return ResourceManager.GetString("pages_PasswordHistory_Title", resourceCulture);
            }
        }
        
        internal static string pages_Profile_InvalidLanguage {
            get {
                return ResourceManager.GetString("pages_Profile_InvalidLanguage", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Language_Corrections {
            get {
                return ResourceManager.GetString("pages_Profile_Language_Corrections", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Language_NoLanguagesAvailable {
            get {
                return ResourceManager.GetString("pages_Profile_Language_NoLanguagesAvailable", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Language_Title {
            get {
                return ResourceManager.GetString("pages_Profile_Language_Title", resourceCulture);
            }
        }
        
        internal static string pages_Profile_LanguageChanged {
            get {
                return ResourceManager.GetString("pages_Profile_LanguageChanged", resourceCulture);
            }
        }
        
        internal static string pages_Profile_NoNotifications {
            get {
                return ResourceManager.GetString("pages_Profile_NoNotifications", resourceCulture);
            }
        }
        
        internal static string pages_Profile_NoNotifications_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_NoNotifications_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Notifications {
            get {
                return ResourceManager.GetString("pages_Profile_Notifications", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Notifications_My {
            get {
                return ResourceManager.GetString("pages_Profile_Notifications_My", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Notifications_Other {
            get {
                return ResourceManager.GetString("pages_Profile_Notifications_Other", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Notifications_Owner {
            get {
                return ResourceManager.GetString("pages_Profile_Notifications_Owner", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings {
            get {
                return ResourceManager.GetString("pages_Profile_Settings", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_Notifications_Major {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_Notifications_Major", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_Notifications_Major_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_Notifications_Major_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_Notifications_Minor {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_Notifications_Minor", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_Notifications_Minor_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_Notifications_Minor_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_RememberContainer {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_RememberContainer", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_RememberContainer_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_RememberContainer_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_UIMode {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_UIMode", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_UIMode_Auto {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_UIMode_Auto", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_UIMode_Dark {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_UIMode_Dark", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_UIMode_HighContrast {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_UIMode_HighContrast", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Settings_UIMode_Light {
            get {
                return ResourceManager.GetString("pages_Profile_Settings_UIMode_Light", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Title {
            get {
                return ResourceManager.GetString("pages_Profile_Title", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Title_Trial {
            get {
                return ResourceManager.GetString("pages_Profile_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_AppStore {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_AppStore", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_DeviceRemembered {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_DeviceRemembered", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_DeviceRemembered_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_DeviceRemembered_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_DeviceRemembered_Forget {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_DeviceRemembered_Forget", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_Disable {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_Disable", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_DownloadAuthenticator {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_DownloadAuthenticator", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_DownloadAuthenticator_Desc {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_DownloadAuthenticator_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_Enable {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_Enable", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_PlayStore {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_PlayStore", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_Requirements {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_Requirements", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_Status {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_Status", resourceCulture);
            }
        }
        
        internal static string pages_Profile_TwoFactor_Title {
            get {
                return ResourceManager.GetString("pages_Profile_TwoFactor_Title", resourceCulture);
            }
        }
        
        internal static string pages_Profile_Update_Notifications {
            get {
                return ResourceManager.GetString("pages_Profile_Update_Notifications", resourceCulture);
            }
        }
        
        internal static string pages_Reports_Title {
            get {
                return ResourceManager.GetString("pages_Reports_Title", resourceCulture);
            }
        }
        
        internal static string pages_SAMLForm_Title {
            get {
                return ResourceManager.GetString("pages_SAMLForm_Title", resourceCulture);
            }
        }
        
        internal static string pages_SelfService_Title {
            get {
                return ResourceManager.GetString("pages_SelfService_Title", resourceCulture);
            }
        }
        
        internal static string pages_SelfService_Title_Trial {
            get {
                return ResourceManager.GetString("pages_SelfService_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_Template_UpdateAvailable {
            get {
                return ResourceManager.GetString("pages_Template_UpdateAvailable", resourceCulture);
            }
        }
        
        internal static string pages_Template_UpdateAvailable_Title {
            get {
                return ResourceManager.GetString("pages_Template_UpdateAvailable_Title", resourceCulture);
            }
        }
        
        internal static string pages_Template_Version {
            get {
                return ResourceManager.GetString("pages_Template_Version", resourceCulture);
            }
        }
        
        internal static string pages_TFA_Title {
            get {
                return ResourceManager.GetString("pages_TFA_Title", resourceCulture);
            }
        }
        
        internal static string pages_TFA_Title_Trial {
            get {
                return ResourceManager.GetString("pages_TFA_Title_Trial", resourceCulture);
            }
        }
        
        internal static string passwordHistory_AuthorisationRequired {
            get {
                return ResourceManager.GetString("passwordHistory_AuthorisationRequired", resourceCulture);
            }
        }
        
        internal static string passwordHistory_AuthorisationRequired_Desc {
            get {
                return ResourceManager.GetString("passwordHistory_AuthorisationRequired_Desc", resourceCulture);
            }
        }
        
        internal static string passwordHistory_Date_Tooltip {
            get {
                return ResourceManager.GetString("passwordHistory_Date_Tooltip", resourceCulture);
            }
        }
        
        internal static string passwordHistory_EndDate {
            get {
                return ResourceManager.GetString("passwordHistory_EndDate", resourceCulture);
            }
        }
        
        internal static string passwordHistory_InvalidRequest {
            get {
                return ResourceManager.GetString("passwordHistory_InvalidRequest", resourceCulture);
            }
        }
        
        internal static string passwordHistory_InvalidRequest_Desc {
            get {
                return ResourceManager.GetString("passwordHistory_InvalidRequest_Desc", resourceCulture);
            }
        }
        
        internal static string passwordHistory_StartDate {
            get {
                return ResourceManager.GetString("passwordHistory_StartDate", resourceCulture);
            }
        }
        
        internal static string passwordRead_AccountName {
            get {
                return ResourceManager.GetString("passwordRead_AccountName", resourceCulture);
            }
        }
        
        internal static string passwordRead_ComputerNotFound {
            get {
                return ResourceManager.GetString("passwordRead_ComputerNotFound", resourceCulture);
            }
        }
        
        internal static string passwordRead_ContainerNotFound {
            get {
                return ResourceManager.GetString("passwordRead_ContainerNotFound", resourceCulture);
            }
        }
        
        internal static string passwordRead_CopyToClipboard {
            get {
                return ResourceManager.GetString("passwordRead_CopyToClipboard", resourceCulture);
            }
        }
        
        internal static string passwordRead_CurrentPassword {
            get {
                return ResourceManager.GetString("passwordRead_CurrentPassword", resourceCulture);
            }
        }
        
        internal static string passwordRead_EmptyPassword {
            get {
                return ResourceManager.GetString("passwordRead_EmptyPassword", resourceCulture);
            }
        }
        
        internal static string passwordRead_EntraTenantNoneFound {
            get {
                return ResourceManager.GetString("passwordRead_EntraTenantNoneFound", resourceCulture);
            }
        }
        
        internal static string passwordRead_EntraTenantNotFound {
            get {
                return ResourceManager.GetString("passwordRead_EntraTenantNotFound", resourceCulture);
            }
        }
        
        internal static string passwordRead_History {
            get {
                return ResourceManager.GetString("passwordRead_History", resourceCulture);
            }
        }
        
        internal static string passwordRead_History_Date {
            get {
                return ResourceManager.GetString("passwordRead_History_Date", resourceCulture);
            }
        }
        
        internal static string passwordRead_History_NoHistory {
            get {
                return ResourceManager.GetString("passwordRead_History_NoHistory", resourceCulture);
            }
        }
        
        internal static string passwordRead_History_Password {
            get {
                return ResourceManager.GetString("passwordRead_History_Password", resourceCulture);
            }
        }
        
        internal static string passwordRead_JSON_PasswordExpired {
            get {
                return ResourceManager.GetString("passwordRead_JSON_PasswordExpired", resourceCulture);
            }
        }
        
        internal static string passwordRead_JSON_RateLimit_Exceeded {
            get {
                return ResourceManager.GetString("passwordRead_JSON_RateLimit_Exceeded", resourceCulture);
            }
        }
        
        internal static string passwordRead_PasswordAlreadyExpired {
            get {
                return ResourceManager.GetString("passwordRead_PasswordAlreadyExpired", resourceCulture);
            }
        }
        
        internal static string passwordRead_PasswordExpiredAt {
            get {
                return ResourceManager.GetString("passwordRead_PasswordExpiredAt", resourceCulture);
            }
        }
        
        internal static string passwordRead_PasswordNotFound_1 {
            get {
                return ResourceManager.GetString("passwordRead_PasswordNotFound_1", resourceCulture);
            }
        }
        
        internal static string passwordRead_PasswordNotFound_2 {
            get {
                return ResourceManager.GetString("passwordRead_PasswordNotFound_2", resourceCulture);
            }
        }
        
        internal static string passwordRead_PasswordWillExpireAt {
            get {
                return ResourceManager.GetString("passwordRead_PasswordWillExpireAt", resourceCulture);
            }
        }
        
        internal static string passwordRead_Phonetic {
            get {
                return ResourceManager.GetString("passwordRead_Phonetic", resourceCulture);
            }
        }
        
        internal static string passwordRead_PlainText {
            get {
                return ResourceManager.GetString("passwordRead_PlainText", resourceCulture);
            }
        }
        
        internal static string passwordRead_RateLimit_Exceeded {
            get {
                return ResourceManager.GetString("passwordRead_RateLimit_Exceeded", resourceCulture);
            }
        }
        
        internal static string passwordRead_RateLimit_WaitDays {
            get {
                return ResourceManager.GetString("passwordRead_RateLimit_WaitDays", resourceCulture);
            }
        }
        
        internal static string passwordRead_RateLimit_WaitHours {
            get {
                return ResourceManager.GetString("passwordRead_RateLimit_WaitHours", resourceCulture);
            }
        }
        
        internal static string passwordRead_RateLimit_WaitMinutes {
            get {
                return ResourceManager.GetString("passwordRead_RateLimit_WaitMinutes", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Authorisation_Expired {
            get {
                return ResourceManager.GetString("passwordRead_Request_Authorisation_Expired", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Authorisation_WillExpire {
            get {
                return ResourceManager.GetString("passwordRead_Request_Authorisation_WillExpire", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Authorised {
            get {
                return ResourceManager.GetString("passwordRead_Request_Authorised", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Authorised_WithJustification {
            get {
                return ResourceManager.GetString("passwordRead_Request_Authorised_WithJustification", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Denied {
            get {
                return ResourceManager.GetString("passwordRead_Request_Denied", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Denied_WithJustification {
            get {
                return ResourceManager.GetString("passwordRead_Request_Denied_WithJustification", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Desc {
            get {
                return ResourceManager.GetString("passwordRead_Request_Desc", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Desc_2 {
            get {
                return ResourceManager.GetString("passwordRead_Request_Desc_2", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Justification {
            get {
                return ResourceManager.GetString("passwordRead_Request_Justification", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_NotYetAuthorised {
            get {
                return ResourceManager.GetString("passwordRead_Request_NotYetAuthorised", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_Responses {
            get {
                return ResourceManager.GetString("passwordRead_Request_Responses", resourceCulture);
            }
        }
        
        internal static string passwordRead_Request_ViewRequests {
            get {
                return ResourceManager.GetString("passwordRead_Request_ViewRequests", resourceCulture);
            }
        }
        
        internal static string passwordRead_Trial {
            get {
                return ResourceManager.GetString("passwordRead_Trial", resourceCulture);
            }
        }
        
        internal static string passwordReset_JSON_ComputerContainerNotFound {
            get {
                return ResourceManager.GetString("passwordReset_JSON_ComputerContainerNotFound", resourceCulture);
            }
        }
        
        internal static string passwordReset_JSON_ComputerNotFound {
            get {
                return ResourceManager.GetString("passwordReset_JSON_ComputerNotFound", resourceCulture);
            }
        }
        
        internal static string passwordReset_JSON_Failed {
            get {
                return ResourceManager.GetString("passwordReset_JSON_Failed", resourceCulture);
            }
        }
        
        internal static string passwordReset_JSON_Success {
            get {
                return ResourceManager.GetString("passwordReset_JSON_Success", resourceCulture);
            }
        }
        
        internal static string passwordReset_JSON_Success_DateTime {
            get {
                return ResourceManager.GetString("passwordReset_JSON_Success_DateTime", resourceCulture);
            }
        }
        
        internal static string passwordReset_RateLimit_Exceeded {
            get {
                return ResourceManager.GetString("passwordReset_RateLimit_Exceeded", resourceCulture);
            }
        }
        
        internal static string passwordReset_Request_Desc {
            get {
                return ResourceManager.GetString("passwordReset_Request_Desc", resourceCulture);
            }
        }
        
        internal static string passwordReset_Request_Desc_2 {
            get {
                return ResourceManager.GetString("passwordReset_Request_Desc_2", resourceCulture);
            }
        }
        
        internal static string passwordReset_Request_Justification {
            get {
                return ResourceManager.GetString("passwordReset_Request_Justification", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_Allow {
            get {
                return ResourceManager.GetString("permissions_Advanced_Allow", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_GroupOrUserNames {
            get {
                return ResourceManager.GetString("permissions_Advanced_GroupOrUserNames", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_NoContainer {
            get {
                return ResourceManager.GetString("permissions_Advanced_NoContainer", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_Permissions {
            get {
                return ResourceManager.GetString("permissions_Advanced_Permissions", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_SectionAuth {
            get {
                return ResourceManager.GetString("permissions_Advanced_SectionAuth", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_SectionCMT {
            get {
                return ResourceManager.GetString("permissions_Advanced_SectionCMT", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_SectionCompInfo {
            get {
                return ResourceManager.GetString("permissions_Advanced_SectionCompInfo", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_SectionExpire {
            get {
                return ResourceManager.GetString("permissions_Advanced_SectionExpire", resourceCulture);
            }
        }
        
        internal static string permissions_Advanced_SectionRead {
            get {
                return ResourceManager.GetString("permissions_Advanced_SectionRead", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Auto {
            get {
                return ResourceManager.GetString("permissionSnapshots_Auto", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Conf_Delete {
            get {
                return ResourceManager.GetString("permissionSnapshots_Conf_Delete", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Conf_Restore {
            get {
                return ResourceManager.GetString("permissionSnapshots_Conf_Restore", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Conf_Title {
            get {
                return ResourceManager.GetString("permissionSnapshots_Conf_Title", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_CreateFailed {
            get {
                return ResourceManager.GetString("permissionSnapshots_CreateFailed", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_CreateSuccess {
            get {
                return ResourceManager.GetString("permissionSnapshots_CreateSuccess", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_delete {
            get {
                return ResourceManager.GetString("permissionSnapshots_delete", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_DeleteFailed {
            get {
                return ResourceManager.GetString("permissionSnapshots_DeleteFailed", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_DeleteSuccess {
            get {
                return ResourceManager.GetString("permissionSnapshots_DeleteSuccess", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Desc {
            get {
                return ResourceManager.GetString("permissionSnapshots_Desc", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Name {
            get {
                return ResourceManager.GetString("permissionSnapshots_Name", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Name_Default {
            get {
                return ResourceManager.GetString("permissionSnapshots_Name_Default", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_new {
            get {
                return ResourceManager.GetString("permissionSnapshots_new", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_NoSnapshots {
            get {
                return ResourceManager.GetString("permissionSnapshots_NoSnapshots", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_NotFound {
            get {
                return ResourceManager.GetString("permissionSnapshots_NotFound", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_restore {
            get {
                return ResourceManager.GetString("permissionSnapshots_restore", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_RestoreFailed {
            get {
                return ResourceManager.GetString("permissionSnapshots_RestoreFailed", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_RestoreSuccess {
            get {
                return ResourceManager.GetString("permissionSnapshots_RestoreSuccess", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Snapshots {
            get {
                return ResourceManager.GetString("permissionSnapshots_Snapshots", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Title {
            get {
                return ResourceManager.GetString("permissionSnapshots_Title", resourceCulture);
            }
        }
        
        internal static string permissionSnapshots_Warning {
            get {
                return ResourceManager.GetString("permissionSnapshots_Warning", resourceCulture);
            }
        }
        
        internal static string programUpdate_UpdateAvailable {
            get {
                return ResourceManager.GetString("programUpdate_UpdateAvailable", resourceCulture);
            }
        }
        
        internal static string programUpdate_UpdateAvailable_Desc {
            get {
                return ResourceManager.GetString("programUpdate_UpdateAvailable_Desc", resourceCulture);
            }
        }
        
        internal static string rateLimit_EnableOnRequests {
            get {
                return ResourceManager.GetString("rateLimit_EnableOnRequests", resourceCulture);
            }
        }
        
        internal static string rateLimit_EnableOnRequests_Desc {
            get {
                return ResourceManager.GetString("rateLimit_EnableOnRequests_Desc", resourceCulture);
            }
        }
        
        internal static string rateLimit_EnableOnResets {
            get {
                return ResourceManager.GetString("rateLimit_EnableOnResets", resourceCulture);
            }
        }
        
        internal static string rateLimit_EnableOnResets_Desc {
            get {
                return ResourceManager.GetString("rateLimit_EnableOnResets_Desc", resourceCulture);
            }
        }
        
        internal static string rateLimit_Every {
            get {
                return ResourceManager.GetString("rateLimit_Every", resourceCulture);
            }
        }
        
        internal static string rateLimit_MaximumRequests {
            get {
                return ResourceManager.GetString("rateLimit_MaximumRequests", resourceCulture);
            }
        }
        
        internal static string rateLimit_MaximumResets {
            get {
                return ResourceManager.GetString("rateLimit_MaximumResets", resourceCulture);
            }
        }
        
        internal static string rateLimit_PasswordRequests {
            get {
                return ResourceManager.GetString("rateLimit_PasswordRequests", resourceCulture);
            }
        }
        
        internal static string rateLimit_PasswordResets {
            get {
                return ResourceManager.GetString("rateLimit_PasswordResets", resourceCulture);
            }
        }
        
        internal static string rateLimit_Period {
            get {
                return ResourceManager.GetString("rateLimit_Period", resourceCulture);
            }
        }
        
        internal static string readPassword_NoComputerInformation {
            get {
                return ResourceManager.GetString("readPassword_NoComputerInformation", resourceCulture);
            }
        }
        
        internal static string readPasswordJustification_JSON_ComputerNotFound {
            get {
                return ResourceManager.GetString("readPasswordJustification_JSON_ComputerNotFound", resourceCulture);
            }
        }
        
        internal static string readPasswordJustification_JSON_ContainerNotFound {
            get {
                return ResourceManager.GetString("readPasswordJustification_JSON_ContainerNotFound", resourceCulture);
            }
        }
        
        internal static string readPasswordJustification_JSON_EntraTenantNotFound {
            get {
                return ResourceManager.GetString("readPasswordJustification_JSON_EntraTenantNotFound", resourceCulture);
            }
        }
        
        internal static string readPasswordJustification_JSON_Regular {
            get {
                return ResourceManager.GetString("readPasswordJustification_JSON_Regular", resourceCulture);
            }
        }
        
        internal static string readPasswordJustification_JSON_SelfService {
            get {
                return ResourceManager.GetString("readPasswordJustification_JSON_SelfService", resourceCulture);
            }
        }
        
        internal static string recordJustification_JSON_JustificationTooShort {
            get {
                return ResourceManager.GetString("recordJustification_JSON_JustificationTooShort", resourceCulture);
            }
        }
        
        internal static string refreshLicence_AppIdRequired {
            get {
                return ResourceManager.GetString("refreshLicence_AppIdRequired", resourceCulture);
            }
        }
        
        internal static string refreshLicence_CRNRequired {
            get {
                return ResourceManager.GetString("refreshLicence_CRNRequired", resourceCulture);
            }
        }
        
        internal static string refreshLicence_Failed {
            get {
                return ResourceManager.GetString("refreshLicence_Failed", resourceCulture);
            }
        }
        
        internal static string refreshLicence_Initialised {
            get {
                return ResourceManager.GetString("refreshLicence_Initialised", resourceCulture);
            }
        }
        
        internal static string refreshLicence_Title {
            get {
                return ResourceManager.GetString("refreshLicence_Title", resourceCulture);
            }
        }
        
        internal static string removeUser_AreYouSure {
            get {
                return ResourceManager.GetString("removeUser_AreYouSure", resourceCulture);
            }
        }
        
        internal static string removeUser_Title {
            get {
                return ResourceManager.GetString("removeUser_Title", resourceCulture);
            }
        }
        
        internal static string removeUser_UnableToRemove {
            get {
                return ResourceManager.GetString("removeUser_UnableToRemove", resourceCulture);
            }
        }
        
        internal static string renameContainer_Desc {
            get {
                return ResourceManager.GetString("renameContainer_Desc", resourceCulture);
            }
        }
        
        internal static string renameContainer_JSON_Failed {
            get {
                return ResourceManager.GetString("renameContainer_JSON_Failed", resourceCulture);
            }
        }
        
        internal static string renameContainer_JSON_Saved {
            get {
                return ResourceManager.GetString("renameContainer_JSON_Saved", resourceCulture);
            }
        }
        
        internal static string renameContainer_Note {
            get {
                return ResourceManager.GetString("renameContainer_Note", resourceCulture);
            }
        }
        
        internal static string renameContainer_Title {
            get {
                return ResourceManager.GetString("renameContainer_Title", resourceCulture);
            }
        }
        
        internal static string report_ComputerWithExpiredLAPS_Name {
            get {
                return ResourceManager.GetString("report_ComputerWithExpiredLAPS_Name", resourceCulture);
            }
        }
        
        internal static string report_ComputerWithNoLAPS_Name {
            get {
                return ResourceManager.GetString("report_ComputerWithNoLAPS_Name", resourceCulture);
            }
        }
        
        internal static string report_PasswordHistory_Name {
            get {
                return ResourceManager.GetString("report_PasswordHistory_Name", resourceCulture);
            }
        }
        
        internal static string report_ReadAuthorisationRequests_Name {
            get {
                return ResourceManager.GetString("report_ReadAuthorisationRequests_Name", resourceCulture);
            }
        }
        
        internal static string report_ReadJustification_Name {
            get {
                return ResourceManager.GetString("report_ReadJustification_Name", resourceCulture);
            }
        }
        
        internal static string requestReset_Title {
            get {
                return ResourceManager.GetString("requestReset_Title", resourceCulture);
            }
        }
        
        internal static string saml_ConfigureIdp {
            get {
                return ResourceManager.GetString("saml_ConfigureIdp", resourceCulture);
            }
        }
        
        internal static string saml_ConfigureNow {
            get {
                return ResourceManager.GetString("saml_ConfigureNow", resourceCulture);
            }
        }
        
        internal static string saml_EntityID {
            get {
                return ResourceManager.GetString("saml_EntityID", resourceCulture);
            }
        }
        
        internal static string saml_EntityID_Desc {
            get {
                return ResourceManager.GetString("saml_EntityID_Desc", resourceCulture);
            }
        }
        
        internal static string saml_HostURL {
            get {
                return ResourceManager.GetString("saml_HostURL", resourceCulture);
            }
        }
        
        internal static string saml_HostURL_Desc {
            get {
                return ResourceManager.GetString("saml_HostURL_Desc", resourceCulture);
            }
        }
        
        internal static string saml_IdPDetails {
            get {
                return ResourceManager.GetString("saml_IdPDetails", resourceCulture);
            }
        }
        
        internal static string saml_IdPMeta_Context {
            get {
                return ResourceManager.GetString("saml_IdPMeta_Context", resourceCulture);
            }
        }
        
        internal static string saml_IdPMeta_Context_Desc {
            get {
                return ResourceManager.GetString("saml_IdPMeta_Context_Desc", resourceCulture);
            }
        }
        
        internal static string saml_IdPMeta_ContextClassComp {
            get {
                return ResourceManager.GetString("saml_IdPMeta_ContextClassComp", resourceCulture);
            }
        }
        
        internal static string saml_IdPMeta_ContextClassComp_Desc {
            get {
                return ResourceManager.GetString("saml_IdPMeta_ContextClassComp_Desc", resourceCulture);
            }
        }
        
        internal static string saml_IdPMeta_URL {
            get {
                return ResourceManager.GetString("saml_IdPMeta_URL", resourceCulture);
            }
        }
        
        internal static string saml_IdPMeta_URL_Desc {
            get {
                return ResourceManager.GetString("saml_IdPMeta_URL_Desc", resourceCulture);
            }
        }
        
        internal static string saml_OVERLAPS_Metadata {
            get {
                return ResourceManager.GetString("saml_OVERLAPS_Metadata", resourceCulture);
            }
        }
        
        internal static string saml_OVERLAPS_Metadata_Desc {
            get {
                return ResourceManager.GetString("saml_OVERLAPS_Metadata_Desc", resourceCulture);
            }
        }
        
        internal static string saml_OVERLAPS_Metadata_NotEnoughInfo {
            get {
                return ResourceManager.GetString("saml_OVERLAPS_Metadata_NotEnoughInfo", resourceCulture);
            }
        }
        
        internal static string saml_PostLogin_Redirect {
            get {
                return ResourceManager.GetString("saml_PostLogin_Redirect", resourceCulture);
            }
        }
    }
}
