namespace zentenix.lapsui.language.Resources {
    internal partial class Strings {
        
        internal static string settings_Site_ComputerManagement_Reporting_Frequency {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Frequency", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Frequency_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Frequency_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Max_Results {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Max_Results", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Selection {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Selection", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Selection_Expired {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Selection_Expired", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Reporting_Selection_None {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Reporting_Selection_None", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Settings {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Settings", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Tools {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Tools", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_Tools_Desc {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_Tools_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_UseLocalAdmin {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_UseLocalAdmin", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_UseLocalAdmin_Enabled {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_UseLocalAdmin_Enabled", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_UseLocalAdmin_Enabled_Title {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_UseLocalAdmin_Enabled_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_ComputerManagement_UseLocalAdmin_Name {
            get {
                return ResourceManager.GetString("settings_Site_ComputerManagement_UseLocalAdmin_Name", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Branding {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Branding", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Branding_Title {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Branding_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Branding_Title_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Branding_Title_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Branding_Title_Long {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Branding_Title_Long", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Branding_Title_Long_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Branding_Title_Long_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime_DateFormat {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime_DateFormat", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime_DateFormat_Custom {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime_DateFormat_Custom", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime_DateFormat_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime_DateFormat_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime_Example {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime_Example", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime_UseLocalTime {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime_UseLocalTime", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_DateTime_UseLocalTime_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_DateTime_UseLocalTime_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_PasswordDisplay {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_PasswordDisplay", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Phonetic_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Phonetic_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Phonetic_Disable {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Phonetic_Disable", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_Phonetic_Label {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_Phonetic_Label", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_SysLanguage {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_SysLanguage", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_SysLanguage_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_SysLanguage_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_UseLargePW {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_UseLargePW", resourceCulture);
            }
        }
        
        internal static string settings_Site_Customisation_UseLargePW_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Customisation_UseLargePW_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Debug {
            get {
                return ResourceManager.GetString("settings_Site_Debug", resourceCulture);
            }
        }
        
        internal static string settings_Site_GlobalResetDateTime_Desc {
            get {
                return ResourceManager.GetString("settings_Site_GlobalResetDateTime_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_GlobalResetDateTime_Max_Desc {
            get {
                return ResourceManager.GetString("settings_Site_GlobalResetDateTime_Max_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_GlobalResetDateTime_Max_Title {
            get {
                return ResourceManager.GetString("settings_Site_GlobalResetDateTime_Max_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_GlobalResetDateTime_Title {
            get {
                return ResourceManager.GetString("settings_Site_GlobalResetDateTime_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index {
            get {
                return ResourceManager.GetString("settings_Site_Index", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index_ActiveDirectory {
            get {
                return ResourceManager.GetString("settings_Site_Index_ActiveDirectory", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index_Customisation {
            get {
                return ResourceManager.GetString("settings_Site_Index_Customisation", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index_Logging {
            get {
                return ResourceManager.GetString("settings_Site_Index_Logging", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index_MicrosoftEntra {
            get {
                return ResourceManager.GetString("settings_Site_Index_MicrosoftEntra", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index_Reset {
            get {
                return ResourceManager.GetString("settings_Site_Index_Reset", resourceCulture);
            }
        }
        
        internal static string settings_Site_Index_Security {
            get {
                return ResourceManager.GetString("settings_Site_Index_Security", resourceCulture);
            }
        }
        
        internal static string settings_Site_JSON_Failed {
            get {
                return ResourceManager.GetString("settings_Site_JSON_Failed", resourceCulture);
            }
        }
        
        internal static string settings_Site_JSON_NoChange {
            get {
                return ResourceManager.GetString("settings_Site_JSON_NoChange", resourceCulture);
            }
        }
        
        internal static string settings_Site_JSON_Success {
            get {
                return ResourceManager.GetString("settings_Site_JSON_Success", resourceCulture);
            }
        }
        
        internal static string settings_Site_JSON_WithADRefresh_Failed {
            get {
                return ResourceManager.GetString("settings_Site_JSON_WithADRefresh_Failed", resourceCulture);
            }
        }
        
        internal static string settings_Site_JSON_WithADRefresh_NoChange {
            get {
                return ResourceManager.GetString("settings_Site_JSON_WithADRefresh_NoChange", resourceCulture);
            }
        }
        
        internal static string settings_Site_JSON_WithADRefresh_Success {
            get {
                return ResourceManager.GetString("settings_Site_JSON_WithADRefresh_Success", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence {
            get {
                return ResourceManager.GetString("settings_Site_Licence", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence_AppId {
            get {
                return ResourceManager.GetString("settings_Site_Licence_AppId", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence_AppId_Notes {
            get {
                return ResourceManager.GetString("settings_Site_Licence_AppId_Notes", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence_CRN {
            get {
                return ResourceManager.GetString("settings_Site_Licence_CRN", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence_Expiry {
            get {
                return ResourceManager.GetString("settings_Site_Licence_Expiry", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence_Refresh {
            get {
                return ResourceManager.GetString("settings_Site_Licence_Refresh", resourceCulture);
            }
        }
        
        internal static string settings_Site_Licence_Status {
            get {
                return ResourceManager.GetString("settings_Site_Licence_Status", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_Custom {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_Custom", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_Day {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_Day", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_FiveYears {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_FiveYears", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_Month {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_Month", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_SixMonths {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_SixMonths", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_ThreeMonths {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_ThreeMonths", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_TwoDays {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_TwoDays", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_TwoMonths {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_TwoMonths", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_TwoWeeks {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_TwoWeeks", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_TwoYears {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_TwoYears", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_Week {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_Week", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_History_MaxAge_Year {
            get {
                return ResourceManager.GetString("settings_Site_Logging_History_MaxAge_Year", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Critical {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Critical", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Debug {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Debug", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Info {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Info", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Note {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Note", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Process {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Process", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Verbose {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Verbose", resourceCulture);
            }
        }
        
        internal static string settings_Site_Logging_Level_Warning {
            get {
                return ResourceManager.GetString("settings_Site_Logging_Level_Warning", resourceCulture);
            }
        }
        
        internal static string settings_Site_Password_Cache {
            get {
                return ResourceManager.GetString("settings_Site_Password_Cache", resourceCulture);
            }
        }
        
        internal static string settings_Site_Password_Cache_Note {
            get {
                return ResourceManager.GetString("settings_Site_Password_Cache_Note", resourceCulture);
            }
        }
        
        internal static string settings_Site_Password_Cache_Schedule {
            get {
                return ResourceManager.GetString("settings_Site_Password_Cache_Schedule", resourceCulture);
            }
        }
        
        internal static string settings_Site_Password_Cache_Schedule_Running {
            get {
                return ResourceManager.GetString("settings_Site_Password_Cache_Schedule_Running", resourceCulture);
            }
        }
        
        internal static string settings_Site_Password_Cache_Schedule_Scheduled {
            get {
                return ResourceManager.GetString("settings_Site_Password_Cache_Schedule_Scheduled", resourceCulture);
            }
        }
        
        internal static string settings_Site_Password_Cache_Title {
            get {
                return ResourceManager.GetString("settings_Site_Password_Cache_Title", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_CC {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_CC", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_EmailFormat {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_EmailFormat", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_EmailFormat_Itemised {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_EmailFormat_Itemised", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_EmailFormat_Summary {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_EmailFormat_Summary", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_Expiry {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_Expiry", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_Expiry_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_Expiry_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_Justification_MinChars {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_Justification_MinChars", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_Justification_MinChars_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_Justification_MinChars_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_MaxAge {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_MaxAge", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_MaxAge_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_MaxAge_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_NoEmail {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_NoEmail", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_NoEmail_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_NoEmail_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_NoSelf {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_NoSelf", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_AuthRequests_NoSelf_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_AuthRequests_NoSelf_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_ContainerVisibility {
            get {
                return ResourceManager.GetString("settings_Site_Security_ContainerVisibility", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_ContainerVisibility_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_ContainerVisibility_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_ContainerVisibility_Label {
            get {
                return ResourceManager.GetString("settings_Site_Security_ContainerVisibility_Label", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_Encryption {
            get {
                return ResourceManager.GetString("settings_Site_Security_Encryption", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_EnforceWIA {
            get {
                return ResourceManager.GetString("settings_Site_Security_EnforceWIA", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_EnforceWIA_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_EnforceWIA_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_Notifications {
            get {
                return ResourceManager.GetString("settings_Site_Security_Notifications", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_NotificationsReqHistory_Desc {
            get {
                return ResourceManager.GetString("settings_Site_Security_NotificationsReqHistory_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_NotificationsReqHistory_Label {
            get {
                return ResourceManager.GetString("settings_Site_Security_NotificationsReqHistory_Label", resourceCulture);
            }
        }
        
        internal static string settings_Site_Security_UserLogin {
            get {
                return ResourceManager.GetString("settings_Site_Security_UserLogin", resourceCulture);
            }
        }
        
        internal static string settings_Site_WinEvtLog {
            get {
                return ResourceManager.GetString("settings_Site_WinEvtLog", resourceCulture);
            }
        }
        
        internal static string settings_Site_WinEvtLog_Desc {
            get {
                return ResourceManager.GetString("settings_Site_WinEvtLog_Desc", resourceCulture);
            }
        }
        
        internal static string settings_Users_DomainNotSpecified {
            get {
                return ResourceManager.GetString("settings_Users_DomainNotSpecified", resourceCulture);
            }
        }
        
        internal static string settings_Users_GroupNotFound {
            get {
                return ResourceManager.GetString("settings_Users_GroupNotFound", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_AlreadyExists {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_AlreadyExists", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_Exception {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_Exception", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_GroupAdded {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_GroupAdded", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_GroupFailed {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_GroupFailed", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_InvalidUsername {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_InvalidUsername", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_UserAdded {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_UserAdded", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_UserFailed {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_UserFailed", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_AddUser_UserNotFound {
            get {
                return ResourceManager.GetString("settings_Users_JSON_AddUser_UserNotFound", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_ExpiredAccountBypass_Disabled {
            get {
                return ResourceManager.GetString("settings_Users_JSON_ExpiredAccountBypass_Disabled", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_ExpiredAccountBypass_Enabled {
            get {
                return ResourceManager.GetString("settings_Users_JSON_ExpiredAccountBypass_Enabled", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_NoUsers {
            get {
                return ResourceManager.GetString("settings_Users_JSON_NoUsers", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RateLimit_Saved {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RateLimit_Saved", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_AlreadyRunning {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_AlreadyRunning", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_Async {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_Async", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_Completed {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_Completed", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_CompletedNoMembers {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_CompletedNoMembers", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_Exception {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_Exception", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_FailedToLoadGroup {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_FailedToLoadGroup", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_IDNotAGroup {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_IDNotAGroup", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_RefreshGroup_Init {
            get {
                return ResourceManager.GetString("settings_Users_JSON_RefreshGroup_Init", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_Remove_NoChange {
            get {
                return ResourceManager.GetString("settings_Users_JSON_Remove_NoChange", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_Remove_Success {
            get {
                return ResourceManager.GetString("settings_Users_JSON_Remove_Success", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_SaveAccessLevel_ChangesSaved {
            get {
                return ResourceManager.GetString("settings_Users_JSON_SaveAccessLevel_ChangesSaved", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_SaveAccessLevel_SomeNotChanged {
            get {
                return ResourceManager.GetString("settings_Users_JSON_SaveAccessLevel_SomeNotChanged", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_SelfService_NoChanges {
            get {
                return ResourceManager.GetString("settings_Users_JSON_SelfService_NoChanges", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_SelfService_Saved {
            get {
                return ResourceManager.GetString("settings_Users_JSON_SelfService_Saved", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_TwoFactor_AlreadyDisabled {
            get {
                return ResourceManager.GetString("settings_Users_JSON_TwoFactor_AlreadyDisabled", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_TwoFactor_Disabled {
            get {
                return ResourceManager.GetString("settings_Users_JSON_TwoFactor_Disabled", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_TwoFactor_FailedToDisable {
            get {
                return ResourceManager.GetString("settings_Users_JSON_TwoFactor_FailedToDisable", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_TwoFactor_NotGroups {
            get {
                return ResourceManager.GetString("settings_Users_JSON_TwoFactor_NotGroups", resourceCulture);
            }
        }
        
        internal static string settings_Users_JSON_User_Load_Failed {
            get {
                return ResourceManager.GetString("settings_Users_JSON_User_Load_Failed", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_BypassExpiredChecks {
            get {
                return ResourceManager.GetString("settings_Users_Label_BypassExpiredChecks", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_EditSelfService {
            get {
                return ResourceManager.GetString("settings_Users_Label_EditSelfService", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_EditSettings {
            get {
                return ResourceManager.GetString("settings_Users_Label_EditSettings", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_SelfService {
            get {
                return ResourceManager.GetString("settings_Users_Label_SelfService", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_TwoFactor {
            get {
                return ResourceManager.GetString("settings_Users_Label_TwoFactor", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_ViewHistory {
            get {
                return ResourceManager.GetString("settings_Users_Label_ViewHistory", resourceCulture);
            }
        }
        
        internal static string settings_Users_Label_ViewReports {
            get {
                return ResourceManager.GetString("settings_Users_Label_ViewReports", resourceCulture);
            }
        }
        
        internal static string settings_Users_MembersOfGroup {
            get {
                return ResourceManager.GetString("settings_Users_MembersOfGroup", resourceCulture);
            }
        }
        
        internal static string settings_Users_NoUsersFound {
            get {
                return ResourceManager.GetString("settings_Users_NoUsersFound", resourceCulture);
            }
        }
        
        internal static string settings_users_NoUsersFound_NotEnumerated {
            get {
                return ResourceManager.GetString("settings_users_NoUsersFound_NotEnumerated", resourceCulture);
            }
        }
        
        internal static string settings_users_NoUsersFound_ProblemOccurred {
            get {
                return ResourceManager.GetString("settings_users_NoUsersFound_ProblemOccurred", resourceCulture);
            }
        }
        
        internal static string settings_Users_RateLimits {
            get {
                return ResourceManager.GetString("settings_Users_RateLimits", resourceCulture);
            }
        }
        
        internal static string settings_Users_RefreshGroup {
            get {
                return ResourceManager.GetString("settings_Users_RefreshGroup", resourceCulture);
            }
        }
        
        internal static string settings_Users_SelfService {
            get {
                return ResourceManager.GetString("settings_Users_SelfService", resourceCulture);
            }
        }
        
        internal static string settings_Users_UserAccess {
            get {
                return ResourceManager.GetString("settings_Users_UserAccess", resourceCulture);
            }
        }
        
        internal static string settings_Users_ViewMembers {
            get {
                return ResourceManager.GetString("settings_Users_ViewMembers", resourceCulture);
            }
        }
        
        internal static string testSMTP_Address {
            get {
                return ResourceManager.GetString("testSMTP_Address", resourceCulture);
            }
        }
        
        internal static string testSMTP_Desc {
            get {
                return ResourceManager.GetString("testSMTP_Desc", resourceCulture);
            }
        }
        
        internal static string testSMTP_NotEnabled {
            get {
                return ResourceManager.GetString("testSMTP_NotEnabled", resourceCulture);
            }
        }
        
        internal static string testSMTP_Title {
            get {
                return ResourceManager.GetString("testSMTP_Title", resourceCulture);
            }
        }
        
        internal static string timeUnit_Days {
            get {
                return ResourceManager.GetString("timeUnit_Days", resourceCulture);
            }
        }
        
        internal static string timeUnit_Hours {
            get {
                return ResourceManager.GetString("timeUnit_Hours", resourceCulture);
            }
        }
        
        internal static string timeUnit_Minutes {
            get {
                return ResourceManager.GetString("timeUnit_Minutes", resourceCulture);
            }
        }
        
        internal static string treeview_ClickToOpen {
            get {
                return ResourceManager.GetString("treeview_ClickToOpen", resourceCulture);
            }
        }
        
        internal static string twoFactor_AuthCode {
            get {
                return ResourceManager.GetString("twoFactor_AuthCode", resourceCulture);
            }
        }
        
        internal static string twoFactor_ConfigurationError {
            get {
                return ResourceManager.GetString("twoFactor_ConfigurationError", resourceCulture);
            }
        }
    }
}
