namespace zentenix.lapsui.language.Resources {
    internal partial class Strings {
        
        internal static string label_ShowPassword {
            get {
                return ResourceManager.GetString("label_ShowPassword", resourceCulture);
            }
        }
        
        internal static string label_ShowPasswordFor {
            get {
                return ResourceManager.GetString("label_ShowPasswordFor", resourceCulture);
            }
        }
        
        internal static string label_SMTP {
            get {
                return ResourceManager.GetString("label_SMTP", resourceCulture);
            }
        }
        
        internal static string label_SpecialSettings {
            get {
                return ResourceManager.GetString("label_SpecialSettings", resourceCulture);
            }
        }
        
        internal static string label_StartAfter {
            get {
                return ResourceManager.GetString("label_StartAfter", resourceCulture);
            }
        }
        
        internal static string label_StartDate {
            get {
                return ResourceManager.GetString("label_StartDate", resourceCulture);
            }
        }
        
        internal static string label_Success {
            get {
                return ResourceManager.GetString("label_Success", resourceCulture);
            }
        }
        
        internal static string label_TaskType {
            get {
                return ResourceManager.GetString("label_TaskType", resourceCulture);
            }
        }
        
        internal static string label_True {
            get {
                return ResourceManager.GetString("label_True", resourceCulture);
            }
        }
        
        internal static string label_Unknown {
            get {
                return ResourceManager.GetString("label_Unknown", resourceCulture);
            }
        }
        
        internal static string label_UnknownAction {
            get {
                return ResourceManager.GetString("label_UnknownAction", resourceCulture);
            }
        }
        
        internal static string label_UnknownCategory {
            get {
                return ResourceManager.GetString("label_UnknownCategory", resourceCulture);
            }
        }
        
        internal static string label_User {
            get {
                return ResourceManager.GetString("label_User", resourceCulture);
            }
        }
        
        internal static string label_UserGroup {
            get {
                return ResourceManager.GetString("label_UserGroup", resourceCulture);
            }
        }
        
        internal static string label_Username {
            get {
                return ResourceManager.GetString("label_Username", resourceCulture);
            }
        }
        
        internal static string label_whenCreated {
            get {
                return ResourceManager.GetString("label_whenCreated", resourceCulture);
            }
        }
        
        internal static string licence_NoFiles {
            get {
                return ResourceManager.GetString("licence_NoFiles", resourceCulture);
            }
        }
        
        internal static string licence_NoValidFile {
            get {
                return ResourceManager.GetString("licence_NoValidFile", resourceCulture);
            }
        }
        
        internal static string login_Default_Login_Domain {
            get {
                return ResourceManager.GetString("login_Default_Login_Domain", resourceCulture);
            }
        }
        
        internal static string login_Default_Login_Domain_Desc {
            get {
                return ResourceManager.GetString("login_Default_Login_Domain_Desc", resourceCulture);
            }
        }
        
        internal static string login_Default_Login_Domain_NotSet {
            get {
                return ResourceManager.GetString("login_Default_Login_Domain_NotSet", resourceCulture);
            }
        }
        
        internal static string login_Failed_Exception {
            get {
                return ResourceManager.GetString("login_Failed_Exception", resourceCulture);
            }
        }
        
        internal static string login_Failed_Generic {
            get {
                return ResourceManager.GetString("login_Failed_Generic", resourceCulture);
            }
        }
        
        internal static string login_Failed_RateLimit {
            get {
                return ResourceManager.GetString("login_Failed_RateLimit", resourceCulture);
            }
        }
        
        internal static string login_Failed_Unauthorised {
            get {
                return ResourceManager.GetString("login_Failed_Unauthorised", resourceCulture);
            }
        }
        
        internal static string login_Required {
            get {
                return ResourceManager.GetString("login_Required", resourceCulture);
            }
        }
        
        internal static string login_SAML_Status {
            get {
                return ResourceManager.GetString("login_SAML_Status", resourceCulture);
            }
        }
        
        internal static string login_Settings {
            get {
                return ResourceManager.GetString("login_Settings", resourceCulture);
            }
        }
        
        internal static string login_Show_Form_Option {
            get {
                return ResourceManager.GetString("login_Show_Form_Option", resourceCulture);
            }
        }
        
        internal static string login_Show_Form_Option_Desc {
            get {
                return ResourceManager.GetString("login_Show_Form_Option_Desc", resourceCulture);
            }
        }
        
        internal static string login_Show_WIA_Option {
            get {
                return ResourceManager.GetString("login_Show_WIA_Option", resourceCulture);
            }
        }
        
        internal static string login_TFA_Confirmed {
            get {
                return ResourceManager.GetString("login_TFA_Confirmed", resourceCulture);
            }
        }
        
        internal static string login_TFA_InvalidToken {
            get {
                return ResourceManager.GetString("login_TFA_InvalidToken", resourceCulture);
            }
        }
        
        internal static string login_TFA_NotEnabled {
            get {
                return ResourceManager.GetString("login_TFA_NotEnabled", resourceCulture);
            }
        }
        
        internal static string login_TFA_NoToken {
            get {
                return ResourceManager.GetString("login_TFA_NoToken", resourceCulture);
            }
        }
        
        internal static string login_TFA_SystemError {
            get {
                return ResourceManager.GetString("login_TFA_SystemError", resourceCulture);
            }
        }
        
        internal static string login_TFA_TFALimitExceeded {
            get {
                return ResourceManager.GetString("login_TFA_TFALimitExceeded", resourceCulture);
            }
        }
        
        internal static string login_Title {
            get {
                return ResourceManager.GetString("login_Title", resourceCulture);
            }
        }
        
        internal static string login_UseSAML {
            get {
                return ResourceManager.GetString("login_UseSAML", resourceCulture);
            }
        }
        
        internal static string login_UseWIA {
            get {
                return ResourceManager.GetString("login_UseWIA", resourceCulture);
            }
        }
        
        internal static string navbar_ToggleControls {
            get {
                return ResourceManager.GetString("navbar_ToggleControls", resourceCulture);
            }
        }
        
        internal static string navbar_ToggleNavigation {
            get {
                return ResourceManager.GetString("navbar_ToggleNavigation", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Authorisation {
            get {
                return ResourceManager.GetString("navigation_Menu_Authorisation", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Authorisation_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Authorisation_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Browser {
            get {
                return ResourceManager.GetString("navigation_Menu_Browser", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Browser_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Browser_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Computers {
            get {
                return ResourceManager.GetString("navigation_Menu_Computers", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Computers_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Computers_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Config {
            get {
                return ResourceManager.GetString("navigation_Menu_Config", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Config_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Config_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_History {
            get {
                return ResourceManager.GetString("navigation_Menu_History", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_History_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_History_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Logout {
            get {
                return ResourceManager.GetString("navigation_Menu_Logout", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Management {
            get {
                return ResourceManager.GetString("navigation_Menu_Management", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Management_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Management_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Profile {
            get {
                return ResourceManager.GetString("navigation_Menu_Profile", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Profile_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Profile_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Reports {
            get {
                return ResourceManager.GetString("navigation_Menu_Reports", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Reports_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Reports_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Search {
            get {
                return ResourceManager.GetString("navigation_Menu_Search", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Search_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_Search_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_SelfService {
            get {
                return ResourceManager.GetString("navigation_Menu_SelfService", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_SelfService_Desc {
            get {
                return ResourceManager.GetString("navigation_Menu_SelfService_Desc", resourceCulture);
            }
        }
        
        internal static string navigation_Menu_Trial {
            get {
                return ResourceManager.GetString("navigation_Menu_Trial", resourceCulture);
            }
        }
        
        internal static string newJustification_Reeset_Request_Justification {
            get {
                return ResourceManager.GetString("newJustification_Reeset_Request_Justification", resourceCulture);
            }
        }
        
        internal static string newJustification_Request_Justification {
            get {
                return ResourceManager.GetString("newJustification_Request_Justification", resourceCulture);
            }
        }
        
        internal static string notifications_ApplyToAllChildren {
            get {
                return ResourceManager.GetString("notifications_ApplyToAllChildren", resourceCulture);
            }
        }
        
        internal static string notifications_ApplyToAllChildren_Desc {
            get {
                return ResourceManager.GetString("notifications_ApplyToAllChildren_Desc", resourceCulture);
            }
        }
        
        internal static string notifications_CCAddr {
            get {
                return ResourceManager.GetString("notifications_CCAddr", resourceCulture);
            }
        }
        
        internal static string notifications_CCAddr_Desc {
            get {
                return ResourceManager.GetString("notifications_CCAddr_Desc", resourceCulture);
            }
        }
        
        internal static string notifications_Desc {
            get {
                return ResourceManager.GetString("notifications_Desc", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_Failed {
            get {
                return ResourceManager.GetString("notifications_JSON_Failed", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_InvalidContainer {
            get {
                return ResourceManager.GetString("notifications_JSON_InvalidContainer", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_NoEmailAddress {
            get {
                return ResourceManager.GetString("notifications_JSON_NoEmailAddress", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_NoNotifications {
            get {
                return ResourceManager.GetString("notifications_JSON_NoNotifications", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_NoNotificationsRemoved {
            get {
                return ResourceManager.GetString("notifications_JSON_NoNotificationsRemoved", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_NotificationsRemoved {
            get {
                return ResourceManager.GetString("notifications_JSON_NotificationsRemoved", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_Removed {
            get {
                return ResourceManager.GetString("notifications_JSON_Removed", resourceCulture);
            }
        }
        
        internal static string notifications_JSON_Saved {
            get {
                return ResourceManager.GetString("notifications_JSON_Saved", resourceCulture);
            }
        }
        
        internal static string notifications_MaxFrequency {
            get {
                return ResourceManager.GetString("notifications_MaxFrequency", resourceCulture);
            }
        }
        
        internal static string notifications_MaxFrequency_Desc {
            get {
                return ResourceManager.GetString("notifications_MaxFrequency_Desc", resourceCulture);
            }
        }
        
        internal static string notifications_NoEmailAddress {
            get {
                return ResourceManager.GetString("notifications_NoEmailAddress", resourceCulture);
            }
        }
        
        internal static string notifications_NotifyOnRead_Desc {
            get {
                return ResourceManager.GetString("notifications_NotifyOnRead_Desc", resourceCulture);
            }
        }
        
        internal static string notifications_NotifyOnRead_Label {
            get {
                return ResourceManager.GetString("notifications_NotifyOnRead_Label", resourceCulture);
            }
        }
        
        internal static string notifications_NotifyOnReset_Desc {
            get {
                return ResourceManager.GetString("notifications_NotifyOnReset_Desc", resourceCulture);
            }
        }
        
        internal static string notifications_NotifyOnReset_Label {
            get {
                return ResourceManager.GetString("notifications_NotifyOnReset_Label", resourceCulture);
            }
        }
        
        internal static string notifications_Title {
            get {
                return ResourceManager.GetString("notifications_Title", resourceCulture);
            }
        }
        
        internal static string page_Home_Expiry {
            get {
                return ResourceManager.GetString("page_Home_Expiry", resourceCulture);
            }
        }
        
        internal static string page_Home_Password {
            get {
                return ResourceManager.GetString("page_Home_Password", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_AuthoriseDenyRequests {
            get {
                return ResourceManager.GetString("pages_Authorisation_AuthoriseDenyRequests", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_CancelRequests {
            get {
                return ResourceManager.GetString("pages_Authorisation_CancelRequests", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Input_FailedToUpdate {
            get {
                return ResourceManager.GetString("pages_Authorisation_Input_FailedToUpdate", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Input_FailedToUpdateSome {
            get {
                return ResourceManager.GetString("pages_Authorisation_Input_FailedToUpdateSome", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Input_Updated {
            get {
                return ResourceManager.GetString("pages_Authorisation_Input_Updated", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Title {
            get {
                return ResourceManager.GetString("pages_Authorisation_Title", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Title_History {
            get {
                return ResourceManager.GetString("pages_Authorisation_Title_History", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Title_MyRequests {
            get {
                return ResourceManager.GetString("pages_Authorisation_Title_MyRequests", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Title_PendingRequests {
            get {
                return ResourceManager.GetString("pages_Authorisation_Title_PendingRequests", resourceCulture);
            }
        }
        
        internal static string pages_Authorisation_Title_Trial {
            get {
                return ResourceManager.GetString("pages_Authorisation_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_Backup {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_Backup", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_Backup_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_Backup_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_DirectorySearcher {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_DirectorySearcher", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_LDAP {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_LDAP", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_None {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_None", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_Principals {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_Principals", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Connector_Title {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Connector_Title", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Credentials {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Credentials", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Credentials_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Credentials_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DC_Enabled {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DC_Enabled", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DC_GC {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DC_GC", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DC_Name {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DC_Name", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DC_RO {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DC_RO", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DC_Site {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DC_Site", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DCList {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DCList", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DomainStatus {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DomainStatus", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DomainStatus_Disabled {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DomainStatus_Disabled", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DomainStatus_Enabled {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DomainStatus_Enabled", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_DomainStatus_NotFound {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_DomainStatus_NotFound", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_EnableSSL {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_EnableSSL", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Password {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Password", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Port_Title {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Port_Title", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Ports_GC {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Ports_GC", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Ports_GCS {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Ports_GCS", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Ports_LDAP {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Ports_LDAP", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Ports_LDAPS {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Ports_LDAPS", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_CachePasswords {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_CachePasswords", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_CachePasswords_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_CachePasswords_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_Monitor {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_Monitor", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_Monitor_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_Monitor_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq_1h {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq_1h", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq_1m {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq_1m", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq_1w {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq_1w", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq_24h {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq_24h", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Settings_ScanFreq_Disabled {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Settings_ScanFreq_Disabled", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_SettingsFor {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_SettingsFor", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_ActDir_Username {
            get {
                return ResourceManager.GetString("pages_Config_Section_ActDir_Username", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Email {
            get {
                return ResourceManager.GetString("pages_Config_Section_Email", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Email_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_Email_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Email_Long {
            get {
                return ResourceManager.GetString("pages_Config_Section_Email_Long", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Host {
            get {
                return ResourceManager.GetString("pages_Config_Section_Host", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Host_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_Host_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Host_Long {
            get {
                return ResourceManager.GetString("pages_Config_Section_Host_Long", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_LAPSDebug {
            get {
                return ResourceManager.GetString("pages_Config_Section_LAPSDebug", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_LAPSDebug_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_LAPSDebug_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Permissions {
            get {
                return ResourceManager.GetString("pages_Config_Section_Permissions", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Permissions_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_Permissions_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Sessions {
            get {
                return ResourceManager.GetString("pages_Config_Section_Sessions", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Sessions_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_Sessions_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Sessions_Long {
            get {
                return ResourceManager.GetString("pages_Config_Section_Sessions_Long", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Settings {
            get {
                return ResourceManager.GetString("pages_Config_Section_Settings", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Settings_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_Settings_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_Settings_Long {
            get {
                return ResourceManager.GetString("pages_Config_Section_Settings_Long", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_UsersAndGroups {
            get {
                return ResourceManager.GetString("pages_Config_Section_UsersAndGroups", resourceCulture);
            }
        }
        
        internal static string pages_Config_Section_UsersAndGroups_Desc {
            get {
                return ResourceManager.GetString("pages_Config_Section_UsersAndGroups_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Config_Title {
            get {
                return ResourceManager.GetString("pages_Config_Title", resourceCulture);
            }
        }
        
        internal static string pages_Config_Title_Trial {
            get {
                return ResourceManager.GetString("pages_Config_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_History_ActionsDropdown {
            get {
                return ResourceManager.GetString("pages_History_ActionsDropdown", resourceCulture);
            }
        }
        
        internal static string pages_History_Filter_Date {
            get {
                return ResourceManager.GetString("pages_History_Filter_Date", resourceCulture);
            }
        }
        
        internal static string pages_History_Filter_Search {
            get {
                return ResourceManager.GetString("pages_History_Filter_Search", resourceCulture);
            }
        }
        
        internal static string pages_History_NoHistoryData {
            get {
                return ResourceManager.GetString("pages_History_NoHistoryData", resourceCulture);
            }
        }
        
        internal static string pages_History_TableHeader_Action {
            get {
                return ResourceManager.GetString("pages_History_TableHeader_Action", resourceCulture);
            }
        }
        
        internal static string pages_History_TableHeader_IP {
            get {
                return ResourceManager.GetString("pages_History_TableHeader_IP", resourceCulture);
            }
        }
        
        internal static string pages_History_TableHeader_Message {
            get {
                return ResourceManager.GetString("pages_History_TableHeader_Message", resourceCulture);
            }
        }
        
        internal static string pages_History_TableHeader_Time {
            get {
                return ResourceManager.GetString("pages_History_TableHeader_Time", resourceCulture);
            }
        }
        
        internal static string pages_History_TableHeader_User {
            get {
                return ResourceManager.GetString("pages_History_TableHeader_User", resourceCulture);
            }
        }
        
        internal static string pages_History_Title {
            get {
                return ResourceManager.GetString("pages_History_Title", resourceCulture);
            }
        }
        
        internal static string pages_History_Title_Trial {
            get {
                return ResourceManager.GetString("pages_History_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_Home_NoAccess {
            get {
                return ResourceManager.GetString("pages_Home_NoAccess", resourceCulture);
            }
        }
        
        internal static string pages_Home_NoAccess_Desc {
            get {
                return ResourceManager.GetString("pages_Home_NoAccess_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Home_PermissionDenied {
            get {
                return ResourceManager.GetString("pages_Home_PermissionDenied", resourceCulture);
            }
        }
        
        internal static string pages_Home_PermissionDenied_Desc {
            get {
                return ResourceManager.GetString("pages_Home_PermissionDenied_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Home_Title {
            get {
                return ResourceManager.GetString("pages_Home_Title", resourceCulture);
            }
        }
        
        internal static string pages_Home_Title_Trial {
            get {
                return ResourceManager.GetString("pages_Home_Title_Trial", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_Desc {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_Desc", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_GoToDownloads {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_GoToDownloads", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_Head {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_Head", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_NoFileFound {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_NoFileFound", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_NoValidFiles {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_NoValidFiles", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_ProblemOccurred {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_ProblemOccurred", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_RefreshSuccess_ReturnHome {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_RefreshSuccess_ReturnHome", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_RequestLicence_Button {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_RequestLicence_Button", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_RequestLicence_Crn_Label {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_RequestLicence_Crn_Label", resourceCulture);
            }
        }
        
        internal static string pages_LicenceRequired_Title {
            get {
                return ResourceManager.GetString("pages_LicenceRequired_Title", resourceCulture);
            }
        }
        
        internal static string pages_Login_LogonTo {
            get {
                return ResourceManager.GetString("pages_Login_LogonTo", resourceCulture);
            }
        }
        
        internal static string pages_Login_NoUsers_Desc {
            get {
                return ResourceManager.GetString("pages_Login_NoUsers_Desc", resourceCulture);
            }
        }
        
        internal static string pages_Login_NoUsers_Title {
            get {
                return ResourceManager.GetString("pages_Login_NoUsers_Title", resourceCulture);
            }
        }
        
        internal static string pages_Login_Title {
            get {
                return ResourceManager.GetString("pages_Login_Title", resourceCulture);
            }
        }
    }
}
