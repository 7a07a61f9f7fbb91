namespace zentenix.lapsui.language.Resources {
    internal partial class Strings {
        
        internal static string twoFactor_CustomAuthenticator {
            get {
                return ResourceManager.GetString("twoFactor_CustomAuthenticator", resourceCulture);
            }
        }
        
        internal static string twoFactor_CustomAuthenticator_AppleURL {
            get {
                return ResourceManager.GetString("twoFactor_CustomAuthenticator_AppleURL", resourceCulture);
            }
        }
        
        internal static string twoFactor_CustomAuthenticator_Desc {
            get {
                return ResourceManager.GetString("twoFactor_CustomAuthenticator_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_CustomAuthenticator_GoogleURL {
            get {
                return ResourceManager.GetString("twoFactor_CustomAuthenticator_GoogleURL", resourceCulture);
            }
        }
        
        internal static string twoFactor_CustomAuthenticator_Name {
            get {
                return ResourceManager.GetString("twoFactor_CustomAuthenticator_Name", resourceCulture);
            }
        }
        
        internal static string twoFactor_CustomAuthenticator_Name_Desc {
            get {
                return ResourceManager.GetString("twoFactor_CustomAuthenticator_Name_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_Enforce {
            get {
                return ResourceManager.GetString("twoFactor_Enforce", resourceCulture);
            }
        }
        
        internal static string twoFactor_Enforce_Desc {
            get {
                return ResourceManager.GetString("twoFactor_Enforce_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_Enforced {
            get {
                return ResourceManager.GetString("twoFactor_Enforced", resourceCulture);
            }
        }
        
        internal static string twoFactor_IdentifiedAs {
            get {
                return ResourceManager.GetString("twoFactor_IdentifiedAs", resourceCulture);
            }
        }
        
        internal static string twoFactor_Identifier {
            get {
                return ResourceManager.GetString("twoFactor_Identifier", resourceCulture);
            }
        }
        
        internal static string twoFactor_Identifier_Desc {
            get {
                return ResourceManager.GetString("twoFactor_Identifier_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_Login_Desc {
            get {
                return ResourceManager.GetString("twoFactor_Login_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_MaxCacheAge {
            get {
                return ResourceManager.GetString("twoFactor_MaxCacheAge", resourceCulture);
            }
        }
        
        internal static string twoFactor_MaxCacheAge_Desc {
            get {
                return ResourceManager.GetString("twoFactor_MaxCacheAge_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_NetworkDelay {
            get {
                return ResourceManager.GetString("twoFactor_NetworkDelay", resourceCulture);
            }
        }
        
        internal static string twoFactor_NetworkDelay_Desc {
            get {
                return ResourceManager.GetString("twoFactor_NetworkDelay_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_NoAuthenticator {
            get {
                return ResourceManager.GetString("twoFactor_NoAuthenticator", resourceCulture);
            }
        }
        
        internal static string twoFactor_RecommendedAuthenticators {
            get {
                return ResourceManager.GetString("twoFactor_RecommendedAuthenticators", resourceCulture);
            }
        }
        
        internal static string twoFactor_RecommendedAuthenticators_Desc {
            get {
                return ResourceManager.GetString("twoFactor_RecommendedAuthenticators_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_RememberDevice {
            get {
                return ResourceManager.GetString("twoFactor_RememberDevice", resourceCulture);
            }
        }
        
        internal static string twoFactor_RememberDevice_Desc {
            get {
                return ResourceManager.GetString("twoFactor_RememberDevice_Desc", resourceCulture);
            }
        }
        
        internal static string twoFactor_RememberDevice_Desc_1 {
            get {
                return ResourceManager.GetString("twoFactor_RememberDevice_Desc_1", resourceCulture);
            }
        }
        
        internal static string twoFactor_Settings {
            get {
                return ResourceManager.GetString("twoFactor_Settings", resourceCulture);
            }
        }
        
        internal static string twoFactor_Title {
            get {
                return ResourceManager.GetString("twoFactor_Title", resourceCulture);
            }
        }
        
        internal static string twoFactor_Token {
            get {
                return ResourceManager.GetString("twoFactor_Token", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_Activate {
            get {
                return ResourceManager.GetString("twoFactorQRCode_Activate", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_Enforced {
            get {
                return ResourceManager.GetString("twoFactorQRCode_Enforced", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_ManualCode {
            get {
                return ResourceManager.GetString("twoFactorQRCode_ManualCode", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_QRCode {
            get {
                return ResourceManager.GetString("twoFactorQRCode_QRCode", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_QRCode_Google {
            get {
                return ResourceManager.GetString("twoFactorQRCode_QRCode_Google", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_ScanQRCodeOrEnterKey {
            get {
                return ResourceManager.GetString("twoFactorQRCode_ScanQRCodeOrEnterKey", resourceCulture);
            }
        }
        
        internal static string twoFactorQRCode_Title {
            get {
                return ResourceManager.GetString("twoFactorQRCode_Title", resourceCulture);
            }
        }
        
        internal static string userContainerStatus_OOM_AuthDenied {
            get {
                return ResourceManager.GetString("userContainerStatus_OOM_AuthDenied", resourceCulture);
            }
        }
        
        internal static string userContainerStatus_OOM_AuthPending {
            get {
                return ResourceManager.GetString("userContainerStatus_OOM_AuthPending", resourceCulture);
            }
        }
        
        internal static string userContainerStatus_OOM_AuthRequired {
            get {
                return ResourceManager.GetString("userContainerStatus_OOM_AuthRequired", resourceCulture);
            }
        }
        
        internal static string userContainerStatus_OOM_JustRequired {
            get {
                return ResourceManager.GetString("userContainerStatus_OOM_JustRequired", resourceCulture);
            }
        }
        
        internal static string userContainerStatus_OOM_PermissionDenied {
            get {
                return ResourceManager.GetString("userContainerStatus_OOM_PermissionDenied", resourceCulture);
            }
        }
        
        internal static string userContainerStatus_Title {
            get {
                return ResourceManager.GetString("userContainerStatus_Title", resourceCulture);
            }
        }
        
        internal static string userPermissions_AddUser_Status_Exists_Message {
            get {
                return ResourceManager.GetString("userPermissions_AddUser_Status_Exists_Message", resourceCulture);
            }
        }
        
        internal static string userPermissions_AddUser_Status_Exists_Title {
            get {
                return ResourceManager.GetString("userPermissions_AddUser_Status_Exists_Title", resourceCulture);
            }
        }
        
        internal static string userPermissions_AddUser_Status_Invalid_Message {
            get {
                return ResourceManager.GetString("userPermissions_AddUser_Status_Invalid_Message", resourceCulture);
            }
        }
        
        internal static string userPermissions_AddUser_Status_Invalid_Title {
            get {
                return ResourceManager.GetString("userPermissions_AddUser_Status_Invalid_Title", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowBrowsing {
            get {
                return ResourceManager.GetString("userPermissions_AllowBrowsing", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowBrowsing_Desc {
            get {
                return ResourceManager.GetString("userPermissions_AllowBrowsing_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowBrowsing_Desc_New {
            get {
                return ResourceManager.GetString("userPermissions_AllowBrowsing_Desc_New", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowBrowsing_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_AllowBrowsing_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowBrowsing_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_AllowBrowsing_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowViewDeleted {
            get {
                return ResourceManager.GetString("userPermissions_AllowViewDeleted", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowViewDeleted_Desc {
            get {
                return ResourceManager.GetString("userPermissions_AllowViewDeleted_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowViewDeleted_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_AllowViewDeleted_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_AllowViewDeleted_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_AllowViewDeleted_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService_Desc {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService_Multi_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService_Multi_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService_Multi_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService_Multi_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSelfService_Multi_NoChange {
            get {
                return ResourceManager.GetString("userPermissions_EditSelfService_Multi_NoChange", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Allowed {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Allowed", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Desc {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Multi_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Multi_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Multi_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Multi_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_Multi_NoChange {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_Multi_NoChange", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_NoChange {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_NoChange", resourceCulture);
            }
        }
        
        internal static string userPermissions_EditSettings_NotAllowed {
            get {
                return ResourceManager.GetString("userPermissions_EditSettings_NotAllowed", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime_Desc {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime_Multi_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime_Multi_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime_Multi_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime_Multi_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ExpireDateTime_Multi_NoChange {
            get {
                return ResourceManager.GetString("userPermissions_ExpireDateTime_Multi_NoChange", resourceCulture);
            }
        }
        
        internal static string userPermissions_SiteSection {
            get {
                return ResourceManager.GetString("userPermissions_SiteSection", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory_Desc {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory_Multi_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory_Multi_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory_Multi_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory_Multi_Enabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewHistory_Multi_NoChange {
            get {
                return ResourceManager.GetString("userPermissions_ViewHistory_Multi_NoChange", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewReports {
            get {
                return ResourceManager.GetString("userPermissions_ViewReports", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewReports_Desc {
            get {
                return ResourceManager.GetString("userPermissions_ViewReports_Desc", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewReports_Disabled {
            get {
                return ResourceManager.GetString("userPermissions_ViewReports_Disabled", resourceCulture);
            }
        }
        
        internal static string userPermissions_ViewReports_Enabled {
            get {
                return ResourceManager.GetString("userPermissions_ViewReports_Enabled", resourceCulture);
            }
        }
        
        internal static string verifyPublicKeyResult_Failed {
            get {
                return ResourceManager.GetString("verifyPublicKeyResult_Failed", resourceCulture);
            }
        }
        
        internal static string verifyPublicKeyResult_NoCert {
            get {
                return ResourceManager.GetString("verifyPublicKeyResult_NoCert", resourceCulture);
            }
        }
        
        internal static string verifyPublicKeyResult_Title {
            get {
                return ResourceManager.GetString("verifyPublicKeyResult_Title", resourceCulture);
            }
        }
    }
}
