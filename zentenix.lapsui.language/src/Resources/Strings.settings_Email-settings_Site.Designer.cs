namespace zentenix.lapsui.language.Resources {
    internal partial class Strings {
        
        internal static string settings_Email_PickupDir_Folder_Desc {
            get {
                return ResourceManager.GetString("settings_Email_PickupDir_Folder_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_Address {
            get {
                return ResourceManager.GetString("settings_Email_Sender_Address", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_Address_Desc {
            get {
                return ResourceManager.GetString("settings_Email_Sender_Address_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_Credentials_Username_Desc {
            get {
                return ResourceManager.GetString("settings_Email_Sender_Credentials_Username_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_DisplayName {
            get {
                return ResourceManager.GetString("settings_Email_Sender_DisplayName", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_DisplayName_Desc {
            get {
                return ResourceManager.GetString("settings_Email_Sender_DisplayName_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_Options {
            get {
                return ResourceManager.GetString("settings_Email_Sender_Options", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_Recipients {
            get {
                return ResourceManager.GetString("settings_Email_Sender_Recipients", resourceCulture);
            }
        }
        
        internal static string settings_Email_Sender_Recipients_Desc {
            get {
                return ResourceManager.GetString("settings_Email_Sender_Recipients_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_Desc {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_Hostname {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_Hostname", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_Port {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_Port", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_Server {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_Server", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_SSL {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_SSL", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_SSL_Auto {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_SSL_Auto", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_SSL_None {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_SSL_None", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_SSL_SSLorTLS {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_SSL_SSLorTLS", resourceCulture);
            }
        }
        
        internal static string settings_Email_SMTP_SSL_TLSOnly {
            get {
                return ResourceManager.GetString("settings_Email_SMTP_SSL_TLSOnly", resourceCulture);
            }
        }
        
        internal static string settings_Email_Title {
            get {
                return ResourceManager.GetString("settings_Email_Title", resourceCulture);
            }
        }
        
        internal static string settings_Email_Warning {
            get {
                return ResourceManager.GetString("settings_Email_Warning", resourceCulture);
            }
        }
        
        internal static string settings_Email_WebsiteLink {
            get {
                return ResourceManager.GetString("settings_Email_WebsiteLink", resourceCulture);
            }
        }
        
        internal static string settings_Host_ActionRequired {
            get {
                return ResourceManager.GetString("settings_Host_ActionRequired", resourceCulture);
            }
        }
        
        internal static string settings_Host_ActionRequired_EnableSSL {
            get {
                return ResourceManager.GetString("settings_Host_ActionRequired_EnableSSL", resourceCulture);
            }
        }
        
        internal static string settings_Host_ActionRequired_MoreInfo {
            get {
                return ResourceManager.GetString("settings_Host_ActionRequired_MoreInfo", resourceCulture);
            }
        }
        
        internal static string settings_Host_ActionRequired_WildcardInUse {
            get {
                return ResourceManager.GetString("settings_Host_ActionRequired_WildcardInUse", resourceCulture);
            }
        }
        
        internal static string settings_Host_IP {
            get {
                return ResourceManager.GetString("settings_Host_IP", resourceCulture);
            }
        }
        
        internal static string settings_Host_IP_Desc {
            get {
                return ResourceManager.GetString("settings_Host_IP_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_IP_Listen {
            get {
                return ResourceManager.GetString("settings_Host_IP_Listen", resourceCulture);
            }
        }
        
        internal static string settings_Host_IP_Listen_All {
            get {
                return ResourceManager.GetString("settings_Host_IP_Listen_All", resourceCulture);
            }
        }
        
        internal static string settings_Host_IP_Listen_Warning {
            get {
                return ResourceManager.GetString("settings_Host_IP_Listen_Warning", resourceCulture);
            }
        }
        
        internal static string settings_Host_JSON_Failed {
            get {
                return ResourceManager.GetString("settings_Host_JSON_Failed", resourceCulture);
            }
        }
        
        internal static string settings_Host_JSON_SavedWithoutRestart {
            get {
                return ResourceManager.GetString("settings_Host_JSON_SavedWithoutRestart", resourceCulture);
            }
        }
        
        internal static string settings_Host_JSON_SavedWithRestart {
            get {
                return ResourceManager.GetString("settings_Host_JSON_SavedWithRestart", resourceCulture);
            }
        }
        
        internal static string settings_Host_Performance {
            get {
                return ResourceManager.GetString("settings_Host_Performance", resourceCulture);
            }
        }
        
        internal static string settings_Host_Performance_AjaxTimeout {
            get {
                return ResourceManager.GetString("settings_Host_Performance_AjaxTimeout", resourceCulture);
            }
        }
        
        internal static string settings_Host_Performance_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Performance_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_Performance_NumberOfThread {
            get {
                return ResourceManager.GetString("settings_Host_Performance_NumberOfThread", resourceCulture);
            }
        }
        
        internal static string settings_Host_Ports {
            get {
                return ResourceManager.GetString("settings_Host_Ports", resourceCulture);
            }
        }
        
        internal static string settings_Host_Ports_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Ports_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_Ports_HTTP {
            get {
                return ResourceManager.GetString("settings_Host_Ports_HTTP", resourceCulture);
            }
        }
        
        internal static string settings_Host_Ports_HTTPS {
            get {
                return ResourceManager.GetString("settings_Host_Ports_HTTPS", resourceCulture);
            }
        }
        
        internal static string settings_Host_Restart {
            get {
                return ResourceManager.GetString("settings_Host_Restart", resourceCulture);
            }
        }
        
        internal static string settings_Host_Restart_Control_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Restart_Control_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_Restart_Control_Label {
            get {
                return ResourceManager.GetString("settings_Host_Restart_Control_Label", resourceCulture);
            }
        }
        
        internal static string settings_Host_Restart_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Restart_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security {
            get {
                return ResourceManager.GetString("settings_Host_Security", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security_EnableHTTP {
            get {
                return ResourceManager.GetString("settings_Host_Security_EnableHTTP", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security_EnableHTTP_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Security_EnableHTTP_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security_EnableHTTPS {
            get {
                return ResourceManager.GetString("settings_Host_Security_EnableHTTPS", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security_EnableHTTPS_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Security_EnableHTTPS_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security_SessionTimeout {
            get {
                return ResourceManager.GetString("settings_Host_Security_SessionTimeout", resourceCulture);
            }
        }
        
        internal static string settings_Host_Security_SessionTimeout_Desc {
            get {
                return ResourceManager.GetString("settings_Host_Security_SessionTimeout_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Permissions_Desc {
            get {
                return ResourceManager.GetString("settings_Permissions_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Permissions_JSON_AuthUserRequired {
            get {
                return ResourceManager.GetString("settings_Permissions_JSON_AuthUserRequired", resourceCulture);
            }
        }
        
        internal static string settings_Permissions_JSON_Failed {
            get {
                return ResourceManager.GetString("settings_Permissions_JSON_Failed", resourceCulture);
            }
        }
        
        internal static string settings_Permissions_JSON_Success {
            get {
                return ResourceManager.GetString("settings_Permissions_JSON_Success", resourceCulture);
            }
        }
        
        internal static string settings_Permissions_NoActiveDirectory {
            get {
                return ResourceManager.GetString("settings_Permissions_NoActiveDirectory", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_AlreadyEnabled {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_AlreadyEnabled", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_Cancel_Failed {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_Cancel_Failed", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_Cancel_Invalid {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_Cancel_Invalid", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_Disabled {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_Disabled", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_Enabled {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_Enabled", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_Error {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_Error", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_InvalidKey {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_InvalidKey", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_InvalidToken {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_InvalidToken", resourceCulture);
            }
        }
        
        internal static string settings_Profile_JSON_TwoFactor_SaveFailed {
            get {
                return ResourceManager.GetString("settings_Profile_JSON_TwoFactor_SaveFailed", resourceCulture);
            }
        }
        
        internal static string settings_SelfService_Cleanup {
            get {
                return ResourceManager.GetString("settings_SelfService_Cleanup", resourceCulture);
            }
        }
        
        internal static string settings_SelfService_Cleanup_Desc {
            get {
                return ResourceManager.GetString("settings_SelfService_Cleanup_Desc", resourceCulture);
            }
        }
        
        internal static string settings_SelfService_Cleanup_Moved {
            get {
                return ResourceManager.GetString("settings_SelfService_Cleanup_Moved", resourceCulture);
            }
        }
        
        internal static string settings_SelfService_Cleanup_Renamed {
            get {
                return ResourceManager.GetString("settings_SelfService_Cleanup_Renamed", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Error_NoSessions {
            get {
                return ResourceManager.GetString("settings_Sessions_Error_NoSessions", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_IPAddr {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_IPAddr", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_Kerberos {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_Kerberos", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_Language {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_Language", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_LastSeen {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_LastSeen", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_SAML {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_SAML", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_Username {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_Username", resourceCulture);
            }
        }
        
        internal static string settings_Sessions_Header_WIA {
            get {
                return ResourceManager.GetString("settings_Sessions_Header_WIA", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir {
            get {
                return ResourceManager.GetString("settings_Site_ActDir", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Bitlocker {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Bitlocker", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Bitlocker_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Bitlocker_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_1_DirectorySearcher {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_1_DirectorySearcher", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_1_LDAP {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_1_LDAP", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_1_Principals {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_1_Principals", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_2_DirectorySearcher {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_2_DirectorySearcher", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_2_LDAP {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_2_LDAP", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_2_None {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_2_None", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_2_Principals {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_2_Principals", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Computers {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Computers", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Computers_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Computers_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Failover {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Failover", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_FirstPriority {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_FirstPriority", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Groups {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Groups", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Groups_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Groups_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Users {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Users", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Connectors_Users_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Connectors_Users_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_DC_Caching {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_DC_Caching", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_DC_Caching_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_DC_Caching_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_DCHealth {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_DCHealth", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_DCHealth_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_DCHealth_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_DCHealth_Startup {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_DCHealth_Startup", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_DCSettings {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_DCSettings", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Domains {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Domains", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Domains_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Domains_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Domains_Forest {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Domains_Forest", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Groups {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Groups", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Groups_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Groups_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Groups_HowFrequently {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Groups_HowFrequently", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_LAPS {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_LAPS", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_LAPS_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_LAPS_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_LAPS_Enable {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_LAPS_Enable", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_LAPS_Password {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_LAPS_Password", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_LAPS_Placeholder {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_LAPS_Placeholder", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_LAPS_Username {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_LAPS_Username", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MeasurePerf {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MeasurePerf", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MeasurePerf_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MeasurePerf_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MultiForest {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MultiForest", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MultiForest_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MultiForest_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MultiForest_Warning {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MultiForest_Warning", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MultiForest_Warning_1 {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MultiForest_Warning_1", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_MultiForest_Warning_2 {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_MultiForest_Warning_2", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_QueuedGroupRef {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_QueuedGroupRef", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_QueuedGroupRef_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_QueuedGroupRef_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Custom {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Custom", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Day {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Day", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Day_Overnight {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Day_Overnight", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Desc_NotUpdated {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Desc_NotUpdated", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Desc_Updated {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Desc_Updated", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Disabled {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Disabled", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_FiveMinutes {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_FiveMinutes", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Hour {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Hour", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_HowFrequently {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_HowFrequently", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Minute {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Minute", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Month {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Month", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_OnStartup {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_OnStartup", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_OnStartup_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_OnStartup_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_ScanNow {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_ScanNow", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_ScanNow_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_ScanNow_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_SixHours {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_SixHours", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_ThirtyMinutes {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_ThirtyMinutes", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_TwelveHours {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_TwelveHours", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Refresh_Week {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Refresh_Week", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_SearchLimit {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_SearchLimit", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_SearchLimit_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_SearchLimit_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Names {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Names", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Names_Destructive {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Names_Destructive", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Names_Destructive_Title {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Names_Destructive_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Names_Title {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Names_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Nightly {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Nightly", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Nightly_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Nightly_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Snapshots_Nightly_Title {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Snapshots_Nightly_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Workarounds {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Workarounds", resourceCulture);
            }
        }
        
        internal static string settings_Site_ActDir_Workarounds_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ActDir_Workarounds_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_AutoReset_0ToDisable {
            get {
                return ResourceManager.GetString("settings_Site_AutoReset_0ToDisable", resourceCulture);
            }
        }
        
        internal static string settings_Site_AutoReset_Browser_Label {
            get {
                return ResourceManager.GetString("settings_Site_AutoReset_Browser_Label", resourceCulture);
            }
        }
        
        internal static string settings_Site_AutoReset_Desc {
            get {
                return ResourceManager.GetString("settings_Site_AutoReset_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_AutoReset_Note {
            get {
                return ResourceManager.GetString("settings_Site_AutoReset_Note", resourceCulture);
            }
        }
        
        internal static string settings_Site_AutoReset_SelfService_Label {
            get {
                return ResourceManager.GetString("settings_Site_AutoReset_SelfService_Label", resourceCulture);
            }
        }
        
        internal static string settings_Site_AutoReset_Title {
            get {
                return ResourceManager.GetString("settings_Site_AutoReset_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance_1 {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance_1", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance_2 {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance_2", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance_3 {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance_3", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance_4 {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance_4", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance_5 {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance_5", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Performance_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Performance_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Address {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Address", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Address_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Address_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_EntryPoint {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_EntryPoint", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_EntryPoint_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_EntryPoint_Desc", resourceCulture);
            }
        }
    }
}
