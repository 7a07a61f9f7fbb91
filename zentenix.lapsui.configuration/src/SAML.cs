using zentenix.log;
using zentenix.system;
using zentenix.system.Data;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.common.Settings;
using zentenix.lapsui.db.LAPSDB.Settings;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace zentenix.lapsui.configuration
{
    public static class SAML
    {
        #region Constants

        public const string SAML_METADATA_URL = "saml-metadata.xml";
        public const string SAML_RESPONSE_PAGE_GET = "saml-get.html";
        public const string SAML_RESPONSE_PAGE_POST = "saml-post.html";
        public const string SAML_RESPONSE_KEY = "saml";
        public const string SAML_LOGOUT_PAGE = "?logout=1";
        public const string SAML_LOGOUT_RESULT_PAGE = "saml-logout.html";
        public const string SAML_RESPONSE_KEY_NAME = "SAMLResponse";

        #endregion

        #region Enumerations

        public enum SAMLOperatingMode
        {
            Disabled = 0,
            Optional,
            Required,
            Closed = Required
        }

        public class IdentityProviderInfo
        {
            public readonly string ID;
            public readonly string Name;
            public readonly string Description;

            public IdentityProviderInfo(string iD, string name, string description)
            {
                ID = iD;
                Name = name;
                Description = description;
            }
        }

        #endregion

        #region Internal properties

        #region Configuration Digest Members

        private static StringConfigProperty _issuer = new StringConfigProperty(null);
        private static StringConfigProperty _returnUri = new StringConfigProperty(null);
        private static StringConfigProperty _version = new StringConfigProperty("2.0");

        private static CertificateInformation _cachedServerCertificateInfo = null;

        private static EnumConfigProperty<IdPSelectionMethodValue> _idPSelectionMethod = new EnumConfigProperty<IdPSelectionMethodValue>(IdPSelectionMethodValue.Priority);
        
        private static BooleanConfigProperty _debugModeEnabled = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _singleLogoutEnabled = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _singleLogoutRequired = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _verifyAuthnResponseMatchesRequestId = new BooleanConfigProperty(true);

        #endregion

        private static bool _idPEmailSelectionLoaded { get; set; } = false;
        private static List<IdentityProvider> _identityProviders { get; set; }
        private static Dictionary<string, string> _idPEmailSelection { get; set; }

        /// <summary>
        /// Assertion IDs seen recently, kept for 20 minutes. A replayed assertion is caught only
        /// while its ID is still in this list.
        /// </summary>
        private static TimedList<string> _assertionIdCache = new TimedList<string>(new TimeSpan(0, 20, 0));

        #endregion

        #region External properties

        private static readonly object _lockObject = new object();

        /// <summary>
        /// Like the other settings, the value is read from the store once and then cached. The
        /// setter updates both the cache and the store.
        /// </summary>
        public static SAMLOperatingMode OperatingMode
        {
            get
            {
                if (!_operatingMode.HasValue)
                    _operatingMode.Value = SystemSettings.GetEnum("SAML", "OperatingMode", _operatingMode.DefaultValue);

                return _operatingMode.Value;
            }
            set
            {
                _operatingMode.Value = value;
                SystemSettings.SetValue("SAML", "OperatingMode", _operatingMode.Value);
            }
        }

        private static EnumConfigProperty<SAMLOperatingMode> _operatingMode = new EnumConfigProperty<SAMLOperatingMode>(SAMLOperatingMode.Disabled);

        public static bool DumpConfigurationToLog
        {
            get
            {
                if (!_dumpConfigurationToLog.HasValue)
                    _dumpConfigurationToLog.Value = SystemSettings.GetBoolean("SAML", "DumpConfigurationToLog", _dumpConfigurationToLog.DefaultValue);

                return _dumpConfigurationToLog.Value;
            }
            set
            {
                _dumpConfigurationToLog.Value = value;
                SystemSettings.SetValue("SAML", "DumpConfigurationToLog", _dumpConfigurationToLog.Value);
            }
        }

        private static BooleanConfigProperty _dumpConfigurationToLog = new BooleanConfigProperty(false);

        public static bool IncludeKeyInfoName
        {
            get
            {
                if (!_includeKeyInfoName.HasValue)
                    _includeKeyInfoName.Value = SystemSettings.GetBoolean("SAML", "IncludeKeyInfoName", _includeKeyInfoName.DefaultValue);

                return _includeKeyInfoName.Value;
            }
            set
            {
                _includeKeyInfoName.Value = value;
                SystemSettings.SetValue("SAML", "IncludeKeyInfoName", _includeKeyInfoName.Value);
            }
        }

        private static BooleanConfigProperty _includeKeyInfoName = new BooleanConfigProperty(false);

        public static bool ForceAuthn
        {
            get
            {
                if (!_forceAuthn.HasValue)
                    _forceAuthn.Value = SystemSettings.GetBoolean("SAML", "ForceAuthn", _forceAuthn.DefaultValue);

                return _forceAuthn.Value;
            }
            set
            {
                _forceAuthn.Value = value;
                SystemSettings.SetValue("SAML", "ForceAuthn", _forceAuthn.Value);
            }
        }

        private static BooleanConfigProperty _forceAuthn = new BooleanConfigProperty(false);

        public static bool VerifyAuthnContext
        {
            get
            {
                if (!_verifyAuthnContext.HasValue)
                    _verifyAuthnContext.Value = SystemSettings.GetBoolean("SAML", "VerifyAuthnContext", _verifyAuthnContext.DefaultValue);

                return _verifyAuthnContext.Value;
            }
            set
            {
                _verifyAuthnContext.Value = value;
                SystemSettings.SetValue("SAML", "VerifyAuthnContext", _verifyAuthnContext.Value);
            }
        }

        private static BooleanConfigProperty _verifyAuthnContext = new BooleanConfigProperty(true);

        public static bool RejectAuthnUnspecifiedContext
        {
            get
            {
                if (!_rejectAuthnUnspecifiedContext.HasValue)
                    _rejectAuthnUnspecifiedContext.Value = SystemSettings.GetBoolean("SAML", "RejectAuthnUnspecifiedContext", _rejectAuthnUnspecifiedContext.DefaultValue);

                return _rejectAuthnUnspecifiedContext.Value;
            }
            set
            {
                _rejectAuthnUnspecifiedContext.Value = value;
                SystemSettings.SetValue("SAML", "RejectAuthnUnspecifiedContext", _rejectAuthnUnspecifiedContext.Value);
            }
        }

        private static BooleanConfigProperty _rejectAuthnUnspecifiedContext = new BooleanConfigProperty(true);

        public static string Issuer
        {
            get
            {
                if (!_issuer.HasValue)
                    _issuer.Value = SystemSettings.GetString("SAML", "Issuer", _issuer.DefaultValue);

                return _issuer.Value;
            }
            set
            {
                _issuer.Value = value;
                SystemSettings.SetValue("SAML", "Issuer", _issuer.Value);
            }
        }

        public static string ReturnUri
        {
            get
            {
                if (!_returnUri.HasValue)
                    _returnUri.Value = SystemSettings.GetString("SAML", "ReturnUri", _returnUri.DefaultValue);

                return _returnUri.Value;
            }
            set
            {
                _returnUri.Value = value;

                if (_returnUri.Value != null)
                {
                    _returnUri.Value = _returnUri.Value.Trim();
                    if (_returnUri.Value.EndsWith("/"))
                        _returnUri.Value = _returnUri.Value.Substring(0, _returnUri.Value.Length - 1);
                }

                SystemSettings.SetValue("SAML", "ReturnUri", _returnUri.Value);
            }
        }

        public static Uri ReturnUriAsUri
        {
            get
            {
                return new Uri(ReturnUri);
            }
        }

        public static string SAMLResponsePageGet
        {
            get
            {
                return ReturnUri + "/" + SAML_RESPONSE_PAGE_GET;
            }
        }

        public static string SAMLResponsePagePost
        {
            get
            {
                return ReturnUri + "/" + SAML_RESPONSE_PAGE_POST;
            }
        }

        public static string SAMLLogOutPage
        {
            get
            {
                return ReturnUri + "/" + SAML_LOGOUT_PAGE;
            }
        }

        public static string SAMLMetadataPage
        {
            get
            {
                return ReturnUri + "/" + SAML_METADATA_URL;
            }
        }

        public static string Version
        {
            get
            {
                if (!_version.HasValue)
                    _version.Value = SystemSettings.GetString("SAML", "Version", _version.DefaultValue);

                return _version.Value;
            }
            set
            {
                _version.Value = value;
                SystemSettings.SetValue("SAML", "Version", _version.Value);
            }
        }

        /// <summary>
        /// Returns null while no certificate is stored. A null cache makes each read go back to the
        /// settings store until a value is set.
        /// </summary>
        public static CertificateInformation ServerSigningCertificateInfo
        {
            get
            {
                if (_cachedServerCertificateInfo == null)
                {
                    string jsonCert = SystemSettings.GetString("SAML", "LocalServerSigningCert", null);
                    if (!string.IsNullOrWhiteSpace(jsonCert))
                        _cachedServerCertificateInfo = CertificateInformation.Deserialize(jsonCert);
                }

                return _cachedServerCertificateInfo;
            }
            set
            {
                _cachedServerCertificateInfo = value;

                string jsonCert = CertificateInformation.Serialize(_cachedServerCertificateInfo);
                SystemSettings.SetValue("SAML", "LocalServerSigningCert", jsonCert);
            }
        }

        public static IdPSelectionMethodValue IdPSelectionMethod
        {
            get
            {
                if (!_idPSelectionMethod.HasValue)
                    _idPSelectionMethod.Value = SystemSettings.GetEnum("SAML", "IdPSelectionMethod", _idPSelectionMethod.DefaultValue);

                return _idPSelectionMethod.Value;
            }
            set
            {
                _idPSelectionMethod.Value = value;
                SystemSettings.SetValue("SAML", "IdPSelectionMethod", _idPSelectionMethod.Value);
            }
        }

        public static bool DebugModeEnabled
        {
            get
            {
                if (!_debugModeEnabled.HasValue)
                    _debugModeEnabled.Value = SystemSettings.GetBoolean("SAML", "DebugModeEnabled", _debugModeEnabled.DefaultValue);

                return _debugModeEnabled.Value;
            }
            set
            {
                _debugModeEnabled.Value = value;
                SystemSettings.SetValue("SAML", "DebugModeEnabled", _debugModeEnabled.Value);
            }
        }

        public static bool SingleLogoutEnabled
        {
            get
            {
                if (!_singleLogoutEnabled.HasValue)
                    _singleLogoutEnabled.Value = SystemSettings.GetBoolean("SAML", "SingleLogoutEnabled", _singleLogoutEnabled.DefaultValue);

                return _singleLogoutEnabled.Value;
            }
            set
            {
                _singleLogoutEnabled.Value = value;
                SystemSettings.SetValue("SAML", "SingleLogoutEnabled", _singleLogoutEnabled.Value);
            }
        }

        public static bool SingleLogoutRequired
        {
            get
            {
                if (!_singleLogoutRequired.HasValue)
                    _singleLogoutRequired.Value = SystemSettings.GetBoolean("SAML", "SingleLogoutRequired", _singleLogoutRequired.DefaultValue);

                return _singleLogoutRequired.Value;
            }
            set
            {
                _singleLogoutRequired.Value = value;
                SystemSettings.SetValue("SAML", "SingleLogoutRequired", _singleLogoutRequired.Value);
            }
        }

        public static bool VerifyAuthnResponseMatchesRequestId
        {
            get
            {
                if (!_verifyAuthnResponseMatchesRequestId.HasValue)
                    _verifyAuthnResponseMatchesRequestId.Value = SystemSettings.GetBoolean("SAML", "VerifyAuthnResponseMatchesRequestId", _verifyAuthnResponseMatchesRequestId.DefaultValue);

                return _verifyAuthnResponseMatchesRequestId.Value;
            }
            set
            {
                _verifyAuthnResponseMatchesRequestId.Value = value;
                SystemSettings.SetValue("SAML", "VerifyAuthnResponseMatchesRequestId", _verifyAuthnResponseMatchesRequestId.Value);
            }
        }

        #endregion

        /// <summary>
        /// Writes nothing unless debug mode is on and SAML is not disabled. Calling it loads
        /// providers and matching rules if they are not yet cached.
        /// </summary>
        public static void Dump()
        {
            if (!DebugModeEnabled)
                return;

            if (OperatingMode == SAMLOperatingMode.Disabled)
            {
                Log.Write("SAML configuration dump cancelled as it is not enabled.", LogCat.Trace);
                return;
            }

            if (_identityProviders == null)
                LoadIdentityProviders();


            StringBuilder sb = new StringBuilder();
            sb.AppendLine(" ");
            sb.AppendLine("===== SAML Configuration Data Start =====");
            sb.AppendLine("Operating Mode: " + OperatingMode.ToString());
            sb.AppendLine(String.Format("Force Authn: {0}", ForceAuthn));
            sb.AppendLine("Issuer: " + Issuer);
            sb.AppendLine("Return URI: " + ReturnUri);
            sb.AppendLine("Version: " + Version);
            sb.AppendLine("Identity Providers:");
            if (_identityProviders == null || _identityProviders.Count == 0)
            {
                sb.AppendLine("    No Identity Providers defined.");
            }
            else
            {
                foreach (IdentityProvider p in _identityProviders)
                    foreach (string s in p.Dump())
                        sb.AppendLine(s);
            }

            // IdP email matching patterns
            LoadIdPMatchingRules();
            if (_idPEmailSelection != null && _idPEmailSelection.Count > 0)
            {
                sb.AppendLine("Email to IdP Matching Rules:");
                foreach (KeyValuePair<string, string> kvp in _idPEmailSelection)
                {
                    sb.AppendLine("    " + kvp.Key + " => " + kvp.Value);
                }
            }

            sb.AppendLine("===== SAML Configuration Data End =====");
            Log.Write(sb.ToString(), LogCat.Trace);
        }

        /// <summary>
        /// Rebuilds the list from the store and silently drops entries whose XML does not parse. An
        /// empty store leaves an empty list rather than null.
        /// </summary>
        public static void LoadIdentityProviders()
        {
            lock (_lockObject)
            {
                IReadOnlyList<string> rawIdPs = SystemSettings.GetArrayValues("SAML", "IdentityProvider");
                _identityProviders = new List<IdentityProvider>();

                if (rawIdPs != null && rawIdPs.Count > 0)
                {
                    foreach (string xml in rawIdPs)
                    {
                        IdentityProvider provider = IdentityProvider.FromXml(xml);
                        if (provider != null)
                            _identityProviders.Add(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the list first if it is null, then replaces it with a new list ordered by
        /// DisplayOrder.
        /// </summary>
        public static void SortIdentityProviders()
        {
            lock (_lockObject)
            {
                if (_identityProviders == null)
                    LoadIdentityProviders();

                _identityProviders = _identityProviders
                        .OrderBy(x => x.DisplayOrder)
                        .ToList();
            }
        }

        /// <summary>
        /// Skipped providers are only logged. When several providers share the ID, the one with the
        /// lowest DisplayOrder wins.
        /// </summary>
        private static IdentityProvider GetIdentityProviderById(string idpId, bool skipValidityTests, bool forLogout)
        {
            if (_identityProviders == null)
                LoadIdentityProviders();

            if (_identityProviders == null || _identityProviders.Count == 0)
            {
                Log.Write("GetIdentityProviderById(" + idpId + ") - No Identity Providers Defined.", LogCat.Error);
                return null;
            }

            List<IdentityProvider> matches = new List<IdentityProvider>();
            foreach (IdentityProvider p in _identityProviders)
                if (string.Equals(p.ID, idpId, StringComparison.OrdinalIgnoreCase))
                {
                    if (!skipValidityTests)
                    {
                        if (!p.EntityDescriptorIsDefined())
                        {
                            Log.Write("No IdP match for " + p.Name + ": No Entity Ddescriptor defined.", LogCat.Trace);
                            continue;
                        }

                        // Sign-in requires an enabled sign-on endpoint, while logout requires an
                        // enabled logout endpoint instead.
                        if (!forLogout && !p.HasAtLeastOneEnabledSignOnEndpoint())
                        {
                            Log.Write("No IdP match for " + p.Name + ": No Single Sign-on Endpoint defined.", LogCat.Trace);
                            continue;
                        }

                        if (forLogout && !p.HasAtLeastOneEnabledLogOutEndpoint())
                        {
                            Log.Write("No IdP match for " + p.Name + ": No Single Sign-out Endpoint defined.", LogCat.Trace);
                            continue;
                        }
                    }

                    Log.Write("Found IdP match: " + p.Name, LogCat.Trace);
                    matches.Add(p);
                }

            if (matches.Count == 0)
            {
                Log.Write("No matching IdPs found.", LogCat.Trace);
                return null;
            }

            return matches
                    .OrderBy(x => x.DisplayOrder)
                    .First();
        }

        private static IdentityProvider GetIdentityProviderByEmail(string email, bool skipValidityTests, bool forLogout)
        {
            LoadIdPMatchingRules();

            // The first pattern that matches decides the provider. If that provider then fails its
            // validity tests, the result is null and later rules are not tried.
            foreach (KeyValuePair<string, string> kvp in _idPEmailSelection)
            {
                try
                {
                    if (Regex.IsMatch(email, kvp.Key))
                    {
                        return GetIdentityProviderById(kvp.Value, skipValidityTests, forLogout);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Regex exception in IdP email matching process for " + email + " => " + kvp.Key + " (" + kvp.Value + ").", ex);
                }
            }

            Log.Write("The email address did not pattern match to and IdP servers: " + email, LogCat.Trace);
            return null;
        }

        /// <summary>
        /// Relies on the caller having loaded _identityProviders, which GetIdentityProvider does
        /// under the lock.
        /// </summary>
        private static IdentityProvider GetDefaultIdentityProvider(bool skipValidityTests, bool forLogout)
        {
            List<IdentityProvider> matches = new List<IdentityProvider>();
            foreach (IdentityProvider p in _identityProviders)
            {
                if (!skipValidityTests)
                {
                    if (!p.EntityDescriptorIsDefined())
                    {
                        Log.Write("No IdP match for " + p.Name + ": No Entity Ddescriptor defined.", LogCat.Trace);
                        continue;
                    }

                    if (!forLogout && !p.HasAtLeastOneEnabledSignOnEndpoint())
                    {
                        Log.Write("No IdP match for " + p.Name + ": No Single Sign-on Endpoint defined.", LogCat.Trace);
                        continue;
                    }

                    if (forLogout && !p.HasAtLeastOneEnabledLogOutEndpoint())
                    {
                        Log.Write("No IdP match for " + p.Name + ": No Single Sign-out Endpoint defined.", LogCat.Trace);
                        continue;
                    }
                }

                Log.Write("Found IdP match: " + p.Name, LogCat.Trace);
                matches.Add(p);
            }

            if (matches.Count == 0)
            {
                Log.Write("No valid IdPs found.", LogCat.Trace);
                return null;
            }

            return matches
                    .OrderBy(x => x.DisplayOrder)
                    .First();
        }

        /// <summary>
        /// Resolution order is an explicit ID, then the e-mail matching rules, then the valid
        /// provider with the lowest DisplayOrder. If failOverToPriorityIfNotFound is false, a miss
        /// at the first step that was attempted returns null and no later step is tried.
        /// </summary>
        public static IdentityProvider GetIdentityProvider(
                                            string idPId = null,
                                            string email = null,
                                            bool failOverToPriorityIfNotFound = true,
                                            bool skipValidityTests = false,
                                            bool forLogout = false
                    )
        {
            lock (_lockObject)
            {
                if (_identityProviders == null)
                    LoadIdentityProviders();

                if (_identityProviders == null || _identityProviders.Count == 0)
                {
                    Log.Write("GetIdentityProvider(" + idPId + ", " + email + ") - No Identity Providers Defined.", LogCat.Error);
                    return null;
                }

                if (!string.IsNullOrWhiteSpace(idPId))
                {
                    Log.Write("GetIdentityProvider by ID: " + idPId, LogCat.Trace);
                    IdentityProvider matchById = GetIdentityProviderById(idPId, skipValidityTests, forLogout);

                    if (matchById != null)
                    {
                        Log.Write("Found Identity Provider " + matchById.Name, LogCat.Trace);
                        return matchById;
                    }

                    if (!failOverToPriorityIfNotFound)
                        return null;
                }

                if (!string.IsNullOrWhiteSpace(email))
                {
                    Log.Write("GetIdentityProvider by Email matching: " + email, LogCat.Trace);
                    IdentityProvider matchByEmail = GetIdentityProviderByEmail(email, skipValidityTests, forLogout);

                    if (matchByEmail != null)
                        return matchByEmail;

                    if (!failOverToPriorityIfNotFound)
                        return null;
                }

                return GetDefaultIdentityProvider(skipValidityTests, forLogout);
            }
        }

        public static bool DeleteIdentityProvider(string idPId)
        {
            lock (_lockObject)
            {
                if (_identityProviders == null)
                    LoadIdentityProviders();

                if (_identityProviders == null || _identityProviders.Count == 0)
                    return false;

                int index = _identityProviders
                                    .FindIndex(
                                        x => string.Equals(x.ID,
                                                            idPId,
                                                            StringComparison.OrdinalIgnoreCase)
                                              );

                if (index < 0)
                    return false;

                // Matching rules that point at the deleted provider are removed and saved before
                // the provider is removed. This keeps any rule from referring to a missing ID.
                LoadIdPMatchingRules();
                if (_idPEmailSelection != null && _idPEmailSelection.Count > 0)
                {
                    List<string> keys = _idPEmailSelection
                                                .Where(x => string.Equals(x.Value, idPId, StringComparison.OrdinalIgnoreCase))
                                                .Select(x => x.Key)
                                                .ToList();

                    if (keys.Count > 0)
                    {
                        foreach (string k in keys)
                            _idPEmailSelection.Remove(k);

                        SaveIdpMatchingRulesToDatabase();
                    }
                }

                _identityProviders.RemoveAt(index);
                // This re-sorts by DisplayOrder and rewrites the whole stored provider list.
                SaveIdentityProviders();

                return true;
            }
        }

        /// <summary>
        /// Lists only providers that have an entity descriptor, loading the provider list first if
        /// needed.
        /// </summary>
        public static IReadOnlyList<IdentityProviderInfo> GetAvailableIdentityProviders()
        {
            lock (_lockObject)
            {
                if (_identityProviders == null)
                    LoadIdentityProviders();

                List<IdentityProviderInfo> internals = new List<IdentityProviderInfo>();

                for (int i = 0; i < _identityProviders.Count; i++)
                    if (_identityProviders[i].EntityDescriptorIsDefined())
                        internals.Add(new IdentityProviderInfo(_identityProviders[i].ID,
                                                                _identityProviders[i].Name,
                                                                _identityProviders[i].Description)
                                        );

                return internals;
            }
        }

        /// <summary>
        /// Returns the live list, not a snapshot, so later changes made under the lock are visible
        /// to the caller.
        /// </summary>
        public static IReadOnlyList<IdentityProvider> GetAllIdentityProviders()
        {
            lock (_lockObject)
            {
                if (_identityProviders == null)
                    LoadIdentityProviders();

                return _identityProviders;
            }
        }

        public static int IdentityProviderCount
        {
            get
            {
                lock (_lockObject)
                {
                    if (_identityProviders == null)
                        LoadIdentityProviders();

                    if (_identityProviders == null || _identityProviders.Count == 0)
                        return 0;

                    return _identityProviders.Count;
                }
            }
        }

        /// <summary>
        /// A null idPId gathers certificates from every provider. Otherwise the ID is compared
        /// case-insensitively.
        /// </summary>
        public static IReadOnlyList<X509Certificate2> GetAllIdPCertificates(string idPId = null)
        {
            lock (_lockObject)
            {
                if (_identityProviders == null)
                    LoadIdentityProviders();

                List<X509Certificate2> certificates = new List<X509Certificate2>();

                if (_identityProviders == null)
                    return certificates;

                foreach (IdentityProvider idp in _identityProviders)
                {
                    if (idPId == null || string.Compare(idPId, idp.ID, true) == 0)
                    {
                        EntityDescriptor dsc = idp.GetEntityDescriptor();
                        if (dsc != null && dsc.IdPSsoDescriptor.SigningCertificates != null &&
                            dsc.IdPSsoDescriptor.SigningCertificates.Count() > 0)
                        {
                            certificates.AddRange(dsc.IdPSsoDescriptor.SigningCertificates);
                        }
                    }
                }

                return certificates;
            }
        }

        /// <summary>
        /// Changes only the in-memory list; SaveIdentityProviders must be called to persist it.
        /// Names are compared case-insensitively. When throwOnDuplicate is false, the provider is
        /// added even if the name already exists.
        /// </summary>
        public static bool AddIdentityProvider(IdentityProvider provider, bool throwOnDuplicate = true)
        {
            lock (_lockObject)
            {
                if (provider == null)
                    throw new ArgumentNullException(nameof(provider));

                if (_identityProviders == null)
                    LoadIdentityProviders();

                if (_identityProviders == null)
                    _identityProviders = new List<IdentityProvider>();

                if (_identityProviders
                        .Where(x => string.Compare(x.Name, provider.Name, true) == 0)
                        .Any())
                {
                    if (throwOnDuplicate)
                        throw new ArgumentException("An IdP with the name " + provider.Name + " already exists.");
                }

                _identityProviders.Add(provider);

                return true;
            }
        }

        /// <summary>
        /// The lock is re-entrant, so the nested lock in SortIdentityProviders does not block.
        /// Providers are stored in DisplayOrder order, one XML value per entry.
        /// </summary>
        public static void SaveIdentityProviders()
        {
            lock (_lockObject)
            {
                SortIdentityProviders();

                List<string> list = new List<string>();
                foreach (IdentityProvider p in _identityProviders)
                {
                    list.Add(p.ToXml());
                }

                SystemSettings.SetValue("SAML", "IdentityProvider", list.ToArray());
            }
        }

        /// <summary>
        /// Stored under the key "ProtectCertificatesInMemory", not under the property name.
        /// </summary>
        public static bool ProtectPrivateKeyInMemory
        {
            get
            {
                if (!_protectPrivateKeyInMemory.HasValue)
                    _protectPrivateKeyInMemory.Value = SystemSettings.GetBoolean("SAML", "ProtectCertificatesInMemory", _protectPrivateKeyInMemory.DefaultValue);

                return _protectPrivateKeyInMemory.Value;
            }
            set
            {
                _protectPrivateKeyInMemory.Value = value;
                SystemSettings.SetValue("SAML", "ProtectCertificatesInMemory", _protectPrivateKeyInMemory.Value);
            }
        }

        private static BooleanConfigProperty _protectPrivateKeyInMemory = new BooleanConfigProperty(false);

        /// <summary>
        /// Registers the default for every setting key. The identity provider list and matching
        /// rules are not covered here.
        /// </summary>
        public static void SetDefaults()
        {
            SystemSettings.SetDefault<SAMLOperatingMode>("SAML", "OperatingMode", _operatingMode.DefaultValue);

            SystemSettings.SetDefault(   "SAML", "ForceAuthn", _forceAuthn.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "Issuer", _issuer.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "ReturnUri", _returnUri.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "Version", _version.DefaultValue);

            // Declared as a string variable so that the string overload of SetDefault is chosen
            // for a null default.
            string v = null;
            SystemSettings.SetDefault(   "SAML", "LocalServerSigningCert", v);

            SystemSettings.SetDefault<IdPSelectionMethodValue>(   "SAML", "IdPSelectionMethod", _idPSelectionMethod.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "DebugModeEnabled", _debugModeEnabled.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "VerifyAuthnContext", _verifyAuthnContext.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "RejectAuthnUnspecifiedContext", _rejectAuthnUnspecifiedContext.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "ProtectCertificatesInMemory", _protectPrivateKeyInMemory.DefaultValue);
            
            SystemSettings.SetDefault(   "SAML", "SingleLogoutEnabled", _singleLogoutEnabled.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "SingleLogoutRequired", _singleLogoutRequired.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "VerifyAuthnResponseMatchesRequestId", _verifyAuthnResponseMatchesRequestId.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "DumpConfigurationToLog", _dumpConfigurationToLog.DefaultValue);
            SystemSettings.SetDefault(   "SAML", "IncludeKeyInfoName", _includeKeyInfoName.DefaultValue);
        }

        #region IdP Matching Rules

        /// <summary>
        /// Looks in the in-memory list, loading it first if needed. Returns null for an unknown ID.
        /// </summary>
        public static string GetIdPName(string id)
        {
            IdentityProvider idp = GetAllIdentityProviders()
                                        .Where(x => string.Equals(x.ID, id, StringComparison.OrdinalIgnoreCase))
                                        .FirstOrDefault();

            return idp != null ? idp.Name : null;
        }

        /// <summary>
        /// Rules are read from the database only once per process. Later changes reach this cache
        /// only through SaveIdPMatchingRules or DeleteIdentityProvider. A repeated pattern would
        /// make Dictionary.Add throw.
        /// </summary>
        private static void LoadIdPMatchingRules()
        {
            if (_idPEmailSelectionLoaded)
                return;

            _idPEmailSelection = new Dictionary<string, string>();
            IReadOnlyList<IdPMatchingRule> idps = IdPMatchingRule.GetRules();
            foreach (IdPMatchingRule r in idps)
            {
                _idPEmailSelection.Add(r.RegexPattern, r.IdPID);
            }

            _idPEmailSelectionLoaded = true;
        }

        /// <summary>
        /// Writes every cached rule as an add or update of a pattern-to-IdP pair.
        /// </summary>
        private static void SaveIdpMatchingRulesToDatabase()
        {
            List<IdPMatchingRule> rules = new List<IdPMatchingRule>();
            foreach (KeyValuePair<string, string> kvp in _idPEmailSelection)
            {
                rules.Add(new IdPMatchingRule()
                {
                    RegexPattern = kvp.Key,
                    IdPID = kvp.Value
                });
            }

            IdPMatchingRule.AddOrUpdateRules(rules);
        }

        public static IReadOnlyDictionary<string, string> GetIdPMatchingRules()
        {
            LoadIdPMatchingRules();

            return _idPEmailSelection;
        }

        /// <summary>
        /// Every pattern is test-compiled against a sample address, and its IdP ID must name a
        /// stored provider, the list being loaded first if needed. Any failure is rethrown as an
        /// ArgumentException carrying the pattern. A null or empty input stores an empty rule set,
        /// which removes all rules.
        /// </summary>
        public static void SaveIdPMatchingRules(Dictionary<string, string> rules)
        {
            if (rules != null && rules.Count > 0)
            {
                foreach (KeyValuePair<string, string> rule in rules)
                {
                    try
                    {
                        Regex.IsMatch("example@contoso.com", rule.Key);
                        if (!GetAllIdentityProviders().Any(x => string.Equals(x.ID, rule.Value, StringComparison.OrdinalIgnoreCase)))
                            throw new IndexOutOfRangeException(rule.Key);
                    }
                    catch (Exception)
                    {
                        throw new ArgumentException(rule.Key);
                    }
                }
            }
            else
            {
                rules = new Dictionary<string, string>();
            }

            // The caller's dictionary becomes the live cache itself, not a copy of it.
            _idPEmailSelection = rules;

            SaveIdpMatchingRulesToDatabase();
        }

        #endregion

        /// <summary>
        /// Metadata needs an issuer, a return URI and a stored server certificate. Missing any of
        /// them hides it.
        /// </summary>
        public static bool CanShowMetadata()
        {
            bool show = true;

            if (string.IsNullOrWhiteSpace(Issuer))
                show = false;

            if (string.IsNullOrWhiteSpace(ReturnUri))
                show = false;

            if (ServerSigningCertificateInfo == null)
            {
                show = false;
            }
            else
            {
                if (ServerSigningCertificateInfo.Certificate == null)
                    show = false;
            }

            return show;
        }

        /// <summary>
        /// These are the settings shared by every request, response and metadata configuration.
        /// Each caller adds its own endpoints and certificates.
        /// </summary>
        private static Saml2Configuration GetCommonConfig()
        {
            Saml2Configuration config = new Saml2Configuration()
            {
                Issuer = Issuer,
                AuthnResponseSignType = ITfoxtec.Identity.Saml2.Saml2AuthnResponseSignTypes.SignAssertionAndResponse,
                CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.PeerOrChainTrust,
                SignatureAlgorithm = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256"
            };
            // Assertions must name ReturnUri as their audience, so it has to match exactly what
            // the IdP is configured with, including having no trailing slash.
            config.AllowedAudienceUris.Add(ReturnUri);

            return config;
        }

        /// <summary>
        /// Writes certificate subjects and thumbprints, never key material, at trace level.
        /// </summary>
        private static void DumpConfig(Saml2Configuration config, string identifier)
        {
            Log.Write("SAML Config Dump for " + identifier + ":", LogCat.Trace);

            // General configuration
            Log.Write("    Issuer = " + config.Issuer + ",", LogCat.Trace);
            Log.Write("    AllowedIssuer: " + config.AllowedIssuer + ",", LogCat.Trace);
            Log.Write($"    AuthnResponseSignType = {config.AuthnResponseSignType},", LogCat.Trace);
            Log.Write($"    CertificateValidationMode = {config.CertificateValidationMode},", LogCat.Trace);
            Log.Write("    SignatureAlgorithm = " + config.SignatureAlgorithm, LogCat.Trace);
            Log.Write("    EncryptionAlgorithm = " + config.EncryptionAlgorithm, LogCat.Trace);
            Log.Write("    KeyEncryptionAlgorithm = " + config.KeyEncryptionAlgorithm, LogCat.Trace);
            Log.Write("    XmlCanonicalizationMethod = " + config.XmlCanonicalizationMethod, LogCat.Trace);

            // Validation settings
            if (config.SignatureValidationAlgorithms != null && config.SignatureValidationAlgorithms.Count > 0)
                Log.Write("    SignatureValidationAlgorithms: " + string.Join(", ", config.SignatureValidationAlgorithms), LogCat.Trace);
            else
                Log.Write("    SignatureValidationAlgorithms: none (SignatureAlgorithm will be used)", LogCat.Trace);

            if (config.XmlCanonicalizationValidationMethods != null && config.XmlCanonicalizationValidationMethods.Count > 0)
                Log.Write("    XmlCanonicalizationValidationMethods: " + string.Join(", ", config.XmlCanonicalizationValidationMethods), LogCat.Trace);
            else
                Log.Write("    XmlCanonicalizationValidationMethods: none (XmlCanonicalizationMethod will be used)", LogCat.Trace);

            // Security-related URIs and certificates
            Log.Write("    Allowed Audience URIs: " + string.Join(", ", config.AllowedAudienceUris), LogCat.Trace);

            if (config.SigningCertificate != null)
                Log.Write("    Signing Certificate: Subject = " + config.SigningCertificate.Subject + ", Thumbprint = " + config.SigningCertificate.Thumbprint, LogCat.Trace);
            else
                Log.Write("    Signing Certificate: none", LogCat.Trace);

            if (config.DecryptionCertificates != null && config.DecryptionCertificates.Count > 0)
            {
                foreach (X509Certificate2 cert in config.DecryptionCertificates)
                    Log.Write("    Decryption Certificate: Subject = " + cert.Subject + ", Thumbprint = " + cert.Thumbprint, LogCat.Trace);
            }
            else
            {
                Log.Write("    Decryption Certificates: none", LogCat.Trace);
            }

            if (config.EncryptionCertificate != null)
                Log.Write("    EncryptionCertificate: Subject = " + config.EncryptionCertificate?.Subject + ", Thumbprint = " + config.EncryptionCertificate?.Thumbprint, LogCat.Trace);
            else
                Log.Write("    EncryptionCertificate: none", LogCat.Trace);

            if (config.SignatureValidationCertificates != null && config.SignatureValidationCertificates.Count > 0)
            {
                foreach (X509Certificate2 cert in config.SignatureValidationCertificates)
                    Log.Write("    Signature Validation Certificate: Subject = " + cert.Subject + ", Thumbprint = " + cert.Thumbprint, LogCat.Trace);
            }
            else
                Log.Write("    Signature Validation Certificates: none", LogCat.Trace);

            // Other flags
            Log.Write($"    RevocationMode: {config.RevocationMode}", LogCat.Trace);
            Log.Write($"    SignAuthnRequest: {config.SignAuthnRequest}", LogCat.Trace);
            Log.Write($"    IncludeKeyInfoName: {config.IncludeKeyInfoName}", LogCat.Trace);

            // Endpoints
            Log.Write($"    SingleSignOnDestination = {config.SingleSignOnDestination},", LogCat.Trace);
            Log.Write($"    SingleLogoutDestination = {config.SingleLogoutDestination},", LogCat.Trace);
        }

        /// <summary>
        /// Metadata is signed only when the private key loads. Use CanShowMetadata first, because
        /// this dereferences ServerSigningCertificateInfo.
        /// </summary>
        public static Saml2Configuration GetMetadataConfig()
        {
            Saml2Configuration config = GetCommonConfig();

            X509Certificate2 signingCert = ServerSigningCertificateInfo.LoadAsPrivateKey();
            if (signingCert != null)
                config.SigningCertificate = signingCert;

            return config;
        }

        public static Saml2Configuration GetRedirectRequestConfig(string idpId, string email, bool forLogout, out IdentityProvider selectedIdP)
        {
            Saml2Configuration config = GetCommonConfig();

            // Figure out the IDP, partially for the SSO URL
            selectedIdP = GetIdentityProvider(idpId, email, true, false, forLogout);
            if (selectedIdP == null)
            {
                Log.Write("SAML GetRedirectRequestConfig failed as no matching IdP could be found: ID = " + idpId + ", Email = " + email + ", For logout = " + forLogout + ".", LogCat.Error);
                throw new NullReferenceException("No valid IdP could be found.");
            }

            EntityDescriptor descriptor = selectedIdP.GetEntityDescriptor();
            if (descriptor == null)
                throw new NullReferenceException("The entity descriptor for the IdP was null.");

            if (descriptor.IdPSsoDescriptor.SingleSignOnServices != null && descriptor.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
            {
                foreach (SingleSignOnService sso in descriptor.IdPSsoDescriptor.SingleSignOnServices)
                {
                    // If several services share this binding, the last one listed becomes the
                    // destination.
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", sso.Binding.ToString(), true) == 0)
                        config.SingleSignOnDestination = sso.Location;
                }
            }

            if (descriptor.IdPSsoDescriptor.SingleLogoutServices != null && descriptor.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
            {
                foreach (SingleLogoutService slo in descriptor.IdPSsoDescriptor.SingleLogoutServices)
                {
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", slo.Binding.ToString(), true) == 0)
                        config.SingleLogoutDestination = slo.Location;
                }
            }

            // Sign the request
            X509Certificate2 signingCert = ServerSigningCertificateInfo?.LoadAsPrivateKey();
            // The request is signed only when the server key can be loaded with its private key.
            // Otherwise it is sent unsigned.
            if (signingCert != null)
            {
                config.SignAuthnRequest = true;
                config.SigningCertificate = signingCert;
            }

            if (DumpConfigurationToLog)
                DumpConfig(config, "SAML Redirect Request");

            return config;
        }

        /// <summary>
        /// Because failover is on, an unknown ID or unmatched e-mail falls back to the default
        /// provider.
        /// </summary>
        public static Saml2Configuration GetRedirectResponseConfig(string idpId, string email, out IdentityProvider selectedIdP)
        {
            Saml2Configuration config = GetCommonConfig();

            // Figure out the IDP, partially for the SSO URL
            selectedIdP = GetIdentityProvider(idpId, email, true);
            if (selectedIdP == null)
                throw new NullReferenceException("No valid IdP could be found.");

            EntityDescriptor descriptor = selectedIdP.GetEntityDescriptor();
            if (descriptor == null)
                throw new NullReferenceException("The entity descriptor for the IdP was null.");

            Log.Write($"Certificate Validation Mode: {config.CertificateValidationMode}", LogCat.Trace);

            // Signing Certificate - defined by idp
            config.AllowedIssuer = descriptor.EntityId;
            if (descriptor.IdPSsoDescriptor.SigningCertificates != null && descriptor.IdPSsoDescriptor.SigningCertificates.Count() > 0)
            {
                foreach (X509Certificate2 cert in descriptor.IdPSsoDescriptor.SigningCertificates)
                {
                    Log.Write("Adding IdP signing certificate from the entity descriptor: " + cert.Subject + " (" + cert.Thumbprint + ")", LogCat.Trace);
                    config.SignatureValidationCertificates.Add(cert);
                }
            }
            else
            {
                Log.Write("No IdP signing certificates were found in the entity descriptor.", LogCat.Error);
            }

            // Figure out the IDP's SSO URL
            if (descriptor.IdPSsoDescriptor.SingleSignOnServices != null && descriptor.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
            {
                foreach (SingleSignOnService sso in descriptor.IdPSsoDescriptor.SingleSignOnServices)
                {
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", sso.Binding.ToString(), true) == 0)
                        config.SingleSignOnDestination = sso.Location;
                }
            }

            // Figure out the IDP's logout URL
            if (descriptor.IdPSsoDescriptor.SingleLogoutServices != null && descriptor.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
            {
                foreach (SingleLogoutService slo in descriptor.IdPSsoDescriptor.SingleLogoutServices)
                {
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", slo.Binding.ToString(), true) == 0)
                        config.SingleLogoutDestination = slo.Location;
                }
            }

            // Load the server's private key so we can decrypt the response
            X509Certificate2 decryptionCert = ServerSigningCertificateInfo?.LoadAsPrivateKey();
            if (decryptionCert != null)
                config.DecryptionCertificates = new List<X509Certificate2>() { decryptionCert };

            // This is set only on response configurations. Request configurations keep the library
            // default.
            config.IncludeKeyInfoName = IncludeKeyInfoName;

            if (DumpConfigurationToLog)
                DumpConfig(config, "SAML Redirect Response");

            return config;
        }

        public static Saml2Configuration GetPOSTRequestConfig(string idpId, string email, bool forLogout, out IdentityProvider selectedIdP)
        {
            Saml2Configuration config = GetCommonConfig();

            // Figure out the IDP, partially for the SSO URL
            selectedIdP = GetIdentityProvider(idpId, email, true, false, forLogout);
            if (selectedIdP == null)
            {
                Log.Write("SAML GetPOSTRequestConfig failed as no matching IdP could be found: ID = " + idpId + ", Email = " + email + ", For logout = " + forLogout + ".", LogCat.Error);
                throw new NullReferenceException("No valid IdP could be found.");
            }

            EntityDescriptor descriptor = selectedIdP.GetEntityDescriptor();
            if (descriptor == null)
                throw new NullReferenceException("The entity descriptor for the IdP was null.");

            if (descriptor.IdPSsoDescriptor.SingleSignOnServices != null && descriptor.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
            {
                foreach (SingleSignOnService sso in descriptor.IdPSsoDescriptor.SingleSignOnServices)
                {
                    // Here the HTTP-POST binding endpoints are chosen instead of HTTP-Redirect. As
                    // before, the last matching entry wins.
                    if (string.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", sso.Binding.ToString(), StringComparison.OrdinalIgnoreCase))
                        config.SingleSignOnDestination = sso.Location;
                }
            }

            if (descriptor.IdPSsoDescriptor.SingleLogoutServices != null && descriptor.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
            {
                foreach (SingleLogoutService slo in descriptor.IdPSsoDescriptor.SingleLogoutServices)
                {
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", slo.Binding.ToString(), true) == 0)
                        config.SingleLogoutDestination = slo.Location;
                }
            }

            // Sign the request
            X509Certificate2 signingCert = ServerSigningCertificateInfo?.LoadAsPrivateKey();
            if (signingCert != null)
            {
                config.SignAuthnRequest = true;
                config.SigningCertificate = signingCert;
            }

            if (DumpConfigurationToLog)
                DumpConfig(config, "SAML POST Request");

            return config;
        }

        /// <summary>
        /// Selection here is by ID only, with failover to the default provider.
        /// </summary>
        public static Saml2Configuration GetPOSTResponseConfig(string idpId, out IdentityProvider selectedIdP)
        {
            Saml2Configuration config = GetCommonConfig();

            // Figure out the IDP, partially for the SSO URL
            selectedIdP = GetIdentityProvider(idpId, null, true);
            if (selectedIdP == null)
                throw new NullReferenceException("No valid IdP could be found.");

            EntityDescriptor descriptor = selectedIdP.GetEntityDescriptor();
            if (descriptor == null)
                throw new NullReferenceException("The entity descriptor for the IdP was null.");

            Log.Write($"Certificate Validation Mode: {config.CertificateValidationMode}", LogCat.Trace);

            // Signing Certificate - defined by idp
            config.AllowedIssuer = descriptor.EntityId;
            if (descriptor.IdPSsoDescriptor.SigningCertificates != null && descriptor.IdPSsoDescriptor.SigningCertificates.Count() > 0)
            {
                foreach (X509Certificate2 cert in descriptor.IdPSsoDescriptor.SigningCertificates)
                {
                    Log.Write("Adding IdP signing certificate from the entity descriptor: " + cert.Subject + " (" + cert.Thumbprint + ")", LogCat.Trace);
                    config.SignatureValidationCertificates.Add(cert);
                }
            }
            else
            {
                Log.Write("No IdP signing certificates were found in the entity descriptor.", LogCat.Error);
            }

            // Figure out the IDP's SSO URL
            if (descriptor.IdPSsoDescriptor.SingleSignOnServices != null && descriptor.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
            {
                foreach (SingleSignOnService sso in descriptor.IdPSsoDescriptor.SingleSignOnServices)
                {
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", sso.Binding.ToString(), true) == 0)
                        config.SingleSignOnDestination = sso.Location;
                }
            }

            // Figure out the IDP's logout URL
            if (descriptor.IdPSsoDescriptor.SingleLogoutServices != null && descriptor.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
            {
                foreach (SingleLogoutService slo in descriptor.IdPSsoDescriptor.SingleLogoutServices)
                {
                    if (string.Compare("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", slo.Binding.ToString(), true) == 0)
                        config.SingleLogoutDestination = slo.Location;
                }
            }

            // Load the server's private key so we can decrypt the response
            X509Certificate2 decryptionCert = ServerSigningCertificateInfo?.LoadAsPrivateKey();
            if (decryptionCert != null)
                config.DecryptionCertificates = new List<X509Certificate2>() { decryptionCert };

            config.IncludeKeyInfoName = IncludeKeyInfoName;

            if (DumpConfigurationToLog)
                DumpConfig(config, "SAML POST Response");

            return config;
        }

        /// <summary>
        /// Blank or whitespace IDs are reported as unused, so they are never treated as a replay.
        /// Any other ID counts as used only while it is still held in the 20-minute cache.
        /// </summary>
        public static bool HasAssertionBeenUsed(string assertionId)
        {
            if (string.IsNullOrWhiteSpace(assertionId))
                return false;

            if (_assertionIdCache.Contains(assertionId))
                return true;

            return false;
        }

        public static void AddAssertionToCache(string assertionId)
        {
            _assertionIdCache.Add(assertionId);
        }

    }
}
