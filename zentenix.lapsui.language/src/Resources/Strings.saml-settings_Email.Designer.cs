namespace zentenix.lapsui.language.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal partial class Strings {
        
        internal static string saml_PostLogin_Redirect_Desc {
            get {
                return Strings.ResourceManager.GetString("saml_PostLogin_Redirect_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string saml_ServerCert {
            get {
                return Strings.ResourceManager.GetString("saml_ServerCert", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_Error_CertEx {
            get {
                return Strings.ResourceManager.GetString("samlConf_Error_CertEx", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_Error_ReadingCert {
            get {
                return Strings.ResourceManager.GetString("samlConf_Error_ReadingCert", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_IdP_Certificates {
            get {
                return Strings.ResourceManager.GetString("samlConf_IdP_Certificates", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_IdP_SSOnURL {
            get {
                return Strings.ResourceManager.GetString("samlConf_IdP_SSOnURL", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_IdP_SSOutURL {
            get {
                return Strings.ResourceManager.GetString("samlConf_IdP_SSOutURL", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_IdP_ValidUntil {
            get {
                return Strings.ResourceManager.GetString("samlConf_IdP_ValidUntil", Strings.resourceCulture);
            }
        }
        
        internal static string samlConf_SelectCert_Password {
            get {
                return Strings.ResourceManager.GetString("samlConf_SelectCert_Password", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_Cert_Expires {
            get {
                return Strings.ResourceManager.GetString("samlConfig_Cert_Expires", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_Cert_Store {
            get {
                return Strings.ResourceManager.GetString("samlConfig_Cert_Store", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_Cert_Subject {
            get {
                return Strings.ResourceManager.GetString("samlConfig_Cert_Subject", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_Cert_Thumbprint {
            get {
                return Strings.ResourceManager.GetString("samlConfig_Cert_Thumbprint", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_DebugMode {
            get {
                return Strings.ResourceManager.GetString("samlConfig_DebugMode", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_DebugMode_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_DebugMode_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_DeleteIdP {
            get {
                return Strings.ResourceManager.GetString("samlConfig_DeleteIdP", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_DeleteIdP_Failed {
            get {
                return Strings.ResourceManager.GetString("samlConfig_DeleteIdP_Failed", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_DeleteIdP_Success {
            get {
                return Strings.ResourceManager.GetString("samlConfig_DeleteIdP_Success", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_EmailMatching_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_EmailMatching_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_EmailMatching_h_IdP {
            get {
                return Strings.ResourceManager.GetString("samlConfig_EmailMatching_h_IdP", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_EmailMatching_h_RegexRule {
            get {
                return Strings.ResourceManager.GetString("samlConfig_EmailMatching_h_RegexRule", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_EnableSingleLogout {
            get {
                return Strings.ResourceManager.GetString("samlConfig_EnableSingleLogout", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_ForceAuthn {
            get {
                return Strings.ResourceManager.GetString("samlConfig_ForceAuthn", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_ForceAuthn_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_ForceAuthn_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_ForceAuthn_DoNotForce {
            get {
                return Strings.ResourceManager.GetString("samlConfig_ForceAuthn_DoNotForce", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_ForceAuthn_Force {
            get {
                return Strings.ResourceManager.GetString("samlConfig_ForceAuthn_Force", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPEmail_Modal_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPEmail_Modal_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPEmail_Modal_Title {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPEmail_Modal_Title", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPEmailAddress {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPEmailAddress", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_AutoUpdate {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_AutoUpdate", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_AutoUpdateFreq {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_AutoUpdateFreq", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_CertList {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_CertList", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_CertList_Add {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_CertList_Add", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_CertList_H_Certificate {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_CertList_H_Certificate", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_CertList_H_Expiry {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_CertList_H_Expiry", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_CertList_New {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_CertList_New", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_CertList_Remove {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_CertList_Remove", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_DisplayOrder {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_DisplayOrder", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_DisplayOrder_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_DisplayOrder_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_EntityID {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_EntityID", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_IdP_EntityID {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_IdP_EntityID", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_Insert {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_Insert", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_LastUpdated {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_LastUpdated", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_Modal_Title {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_Modal_Title", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_NoIdPsDefined {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_NoIdPsDefined", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_NoIdPsDefined_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_NoIdPsDefined_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_Toggle {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_Toggle", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPList_Unnamed {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPList_Unnamed", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPSelect_Modal_Title {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPSelect_Modal_Title", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPSelectionMode {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPSelectionMode", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPSelectionMode_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPSelectionMode_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPSelectionMode_Email {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPSelectionMode_Email", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPSelectionMode_Priority {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPSelectionMode_Priority", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_IdPSelectionMode_Selection {
            get {
                return Strings.ResourceManager.GetString("samlConfig_IdPSelectionMode_Selection", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_InvalidMetaDataURL {
            get {
                return Strings.ResourceManager.GetString("samlConfig_InvalidMetaDataURL", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_MetaDataRetrievalResult {
            get {
                return Strings.ResourceManager.GetString("samlConfig_MetaDataRetrievalResult", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_MissingData {
            get {
                return Strings.ResourceManager.GetString("samlConfig_MissingData", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_Modal_Title {
            get {
                return Strings.ResourceManager.GetString("samlConfig_Modal_Title", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_NoCert_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_NoCert_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_NoCert_Header {
            get {
                return Strings.ResourceManager.GetString("samlConfig_NoCert_Header", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_NoCertShowAll {
            get {
                return Strings.ResourceManager.GetString("samlConfig_NoCertShowAll", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_NoCertShowAll_Alt {
            get {
                return Strings.ResourceManager.GetString("samlConfig_NoCertShowAll_Alt", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_OperatingMode {
            get {
                return Strings.ResourceManager.GetString("samlConfig_OperatingMode", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_OperatingMode_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_OperatingMode_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_OperatingMode_Disabled {
            get {
                return Strings.ResourceManager.GetString("samlConfig_OperatingMode_Disabled", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_OperatingMode_Optional {
            get {
                return Strings.ResourceManager.GetString("samlConfig_OperatingMode_Optional", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_OperatingMode_Required {
            get {
                return Strings.ResourceManager.GetString("samlConfig_OperatingMode_Required", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveEmailRulesResult {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveEmailRulesResult", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveIdP_Exception {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveIdP_Exception", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveIdP_Success {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveIdP_Success", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveIdPEmail_Exception {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveIdPEmail_Exception", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveIdPEmail_IdPError {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveIdPEmail_IdPError", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveIdPEmail_RegexError {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveIdPEmail_RegexError", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SaveIdPResult {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SaveIdPResult", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SelectCert_Desc {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SelectCert_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfig_SelectCert_Header {
            get {
                return Strings.ResourceManager.GetString("samlConfig_SelectCert_Header", Strings.resourceCulture);
            }
        }
        
        internal static string samlConfigEmail_Modal_Title {
            get {
                return Strings.ResourceManager.GetString("samlConfigEmail_Modal_Title", Strings.resourceCulture);
            }
        }
        
        internal static string samlStatus_Disabled {
            get {
                return Strings.ResourceManager.GetString("samlStatus_Disabled", Strings.resourceCulture);
            }
        }
        
        internal static string samlStatus_Enabled_Optional {
            get {
                return Strings.ResourceManager.GetString("samlStatus_Enabled_Optional", Strings.resourceCulture);
            }
        }
        
        internal static string samlStatus_Enabled_Required {
            get {
                return Strings.ResourceManager.GetString("samlStatus_Enabled_Required", Strings.resourceCulture);
            }
        }
        
        internal static string samlStatus_IdP {
            get {
                return Strings.ResourceManager.GetString("samlStatus_IdP", Strings.resourceCulture);
            }
        }
        
        internal static string saveComputerInfo_Error_ComputerNotFound {
            get {
                return Strings.ResourceManager.GetString("saveComputerInfo_Error_ComputerNotFound", Strings.resourceCulture);
            }
        }
        
        internal static string saveComputerInfo_Error_ContainerNotFound {
            get {
                return Strings.ResourceManager.GetString("saveComputerInfo_Error_ContainerNotFound", Strings.resourceCulture);
            }
        }
        
        internal static string saveComputerInfo_Error_Exception {
            get {
                return Strings.ResourceManager.GetString("saveComputerInfo_Error_Exception", Strings.resourceCulture);
            }
        }
        
        internal static string saveComputerInfo_Error_Failed {
            get {
                return Strings.ResourceManager.GetString("saveComputerInfo_Error_Failed", Strings.resourceCulture);
            }
        }
        
        internal static string saveComputerInfo_Success {
            get {
                return Strings.ResourceManager.GetString("saveComputerInfo_Success", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ApplyToChildren_Desc {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ApplyToChildren_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ApplyToChildren_Title {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ApplyToChildren_Title", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_AreYouSure {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_AreYouSure", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_AreYouSure_Desc {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_AreYouSure_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ATCAdditive {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ATCAdditive", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ATCAdditive_Desc {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ATCAdditive_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ATCDoNotApply {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ATCDoNotApply", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ATCDoNotApply_Desc {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ATCDoNotApply_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ATRReplace {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ATRReplace", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ATRReplace_Desc {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ATRReplace_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ReplaceChildPermissions {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ReplaceChildPermissions", Strings.resourceCulture);
            }
        }
        
        internal static string saveContainerPermissions_ReplaceChildPermissionsDesc {
            get {
                return Strings.ResourceManager.GetString("saveContainerPermissions_ReplaceChildPermissionsDesc", Strings.resourceCulture);
            }
        }
        
        internal static string savePermissions_Title {
            get {
                return Strings.ResourceManager.GetString("savePermissions_Title", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_AccountUsed {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_AccountUsed", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Class {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Class", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Desc {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Desc2 {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Desc2", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_DN {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_DN", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_DN_Desc {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_DN_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_DN_Placeholder {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_DN_Placeholder", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_DNRequired {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_DNRequired", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_FailedReadObject {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_FailedReadObject", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_FailedToReadComputer {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_FailedToReadComputer", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Guid {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Guid", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_LAPSExpiry {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_LAPSExpiry", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_LAPSPassword {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_LAPSPassword", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_LAPSSource {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_LAPSSource", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_NoPermissions {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_NoPermissions", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_NoSchema {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_NoSchema", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_ObjectName {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_ObjectName", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Output_Empty {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Output_Empty", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Output_Header_Identity {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Output_Header_Identity", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Output_Header_Read {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Output_Header_Read", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Output_Header_Write {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Output_Header_Write", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Scan {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Scan", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Source_Legacy {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Source_Legacy", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Source_NA {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Source_NA", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Source_WindowsLAPS {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Source_WindowsLAPS", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_Source_WindowsLAPSEnc {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_Source_WindowsLAPSEnc", Strings.resourceCulture);
            }
        }
        
        internal static string section_LAPSDebug_UN_Desc {
            get {
                return Strings.ResourceManager.GetString("section_LAPSDebug_UN_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string sections_LAPSDebug_Results {
            get {
                return Strings.ResourceManager.GetString("sections_LAPSDebug_Results", Strings.resourceCulture);
            }
        }
        
        internal static string selectReport_Title {
            get {
                return Strings.ResourceManager.GetString("selectReport_Title", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Authoriser {
            get {
                return Strings.ResourceManager.GetString("selfService_Authoriser", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_AutoSuggest_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_AutoSuggest_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Computers {
            get {
                return Strings.ResourceManager.GetString("selfService_Computers", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Entra {
            get {
                return Strings.ResourceManager.GetString("selfService_Entra", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraDeviceID {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraDeviceID", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraDevices {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraDevices", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraDeviceSearch_NotFound {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraDeviceSearch_NotFound", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraDeviceSearch_Placeholder {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraDeviceSearch_Placeholder", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedJustification {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedJustification", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedJustification_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedJustification_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedNoAuth {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedNoAuth", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedNoAuth_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedNoAuth_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedNone {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedNone", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedNone_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedNone_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedReqAuth {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedReqAuth", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_EntraOwnedReqAuth_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_EntraOwnedReqAuth_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Expiry {
            get {
                return Strings.ResourceManager.GetString("selfService_Expiry", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Expiry_DateTime {
            get {
                return Strings.ResourceManager.GetString("selfService_Expiry_DateTime", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Expiry_DateTime_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_Expiry_DateTime_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_Expiry_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_Expiry_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_IncludeEntraOwned {
            get {
                return Strings.ResourceManager.GetString("selfService_IncludeEntraOwned", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_IncludeEntraOwned_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_IncludeEntraOwned_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_IncludeManagedBy {
            get {
                return Strings.ResourceManager.GetString("selfService_IncludeManagedBy", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_IncludeManagedBy_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_IncludeManagedBy_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedBy {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedBy", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByJustification {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByJustification", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByJustification_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByJustification_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByNoAuth {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByNoAuth", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByNoAuth_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByNoAuth_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByNone {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByNone", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByNone_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByNone_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByReqAuth {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByReqAuth", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_ManagedByReqAuth_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_ManagedByReqAuth_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_SpecificAuthoriser {
            get {
                return Strings.ResourceManager.GetString("selfService_SpecificAuthoriser", Strings.resourceCulture);
            }
        }
        
        internal static string selfService_SpecificAuthoriser_Desc {
            get {
                return Strings.ResourceManager.GetString("selfService_SpecificAuthoriser_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string selfServiceList_EntraTitle {
            get {
                return Strings.ResourceManager.GetString("selfServiceList_EntraTitle", Strings.resourceCulture);
            }
        }
        
        internal static string selfServiceList_ExpiresAt {
            get {
                return Strings.ResourceManager.GetString("selfServiceList_ExpiresAt", Strings.resourceCulture);
            }
        }
        
        internal static string selfServiceList_ManagedTitle {
            get {
                return Strings.ResourceManager.GetString("selfServiceList_ManagedTitle", Strings.resourceCulture);
            }
        }
        
        internal static string selfServiceList_NoComputers {
            get {
                return Strings.ResourceManager.GetString("selfServiceList_NoComputers", Strings.resourceCulture);
            }
        }
        
        internal static string selfServiceList_Title {
            get {
                return Strings.ResourceManager.GetString("selfServiceList_Title", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Credentials {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Credentials", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Credentials_Password {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Credentials_Password", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Credentials_Username {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Credentials_Username", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Desc_1 {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Desc_1", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Desc_2 {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Desc_2", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Desc_3 {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Desc_3", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Desc_4 {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Desc_4", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Desc_5 {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Desc_5", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_JSON_SettingsCleared {
            get {
                return Strings.ResourceManager.GetString("settings_Email_JSON_SettingsCleared", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_JSON_SettingsSaved {
            get {
                return Strings.ResourceManager.GetString("settings_Email_JSON_SettingsSaved", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_JSON_Test_Failed {
            get {
                return Strings.ResourceManager.GetString("settings_Email_JSON_Test_Failed", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_JSON_Test_InvalidEmail {
            get {
                return Strings.ResourceManager.GetString("settings_Email_JSON_Test_InvalidEmail", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_JSON_Test_NotEnabled {
            get {
                return Strings.ResourceManager.GetString("settings_Email_JSON_Test_NotEnabled", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_JSON_Test_Success {
            get {
                return Strings.ResourceManager.GetString("settings_Email_JSON_Test_Success", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_OVERLAPS_URL {
            get {
                return Strings.ResourceManager.GetString("settings_Email_OVERLAPS_URL", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_OVERLAPS_URL_Desc {
            get {
                return Strings.ResourceManager.GetString("settings_Email_OVERLAPS_URL_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Pickup_Desc {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Pickup_Desc", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_Pickup_Folder {
            get {
                return Strings.ResourceManager.GetString("settings_Email_Pickup_Folder", Strings.resourceCulture);
            }
        }
        
        internal static string settings_Email_PickupDir_Folder {
            get {
                return Strings.ResourceManager.GetString("settings_Email_PickupDir_Folder", Strings.resourceCulture);
            }
        }
    }
}
