/*
 * Keeps the security settings as static properties. Each property is backed by a private
 * config-property holder that caches a value stored in SystemSettings under the "Security"
 * section. On first read, a getter loads its key and uses the holder's DefaultValue when nothing
 * comes back, then keeps serving the cached copy. A setter updates the cache and writes the value
 * back under the same key. SetDefaults registers holder defaults against those same key strings,
 * so a key must match in the getter, the setter and SetDefaults. GetAuthenticators turns the
 * stored authenticator flags, plus an optional custom entry, into a display list.
 */
using zentenix.lapsui.db.common.Settings;
using System;
using System.Collections.Generic;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Every member is static, so all callers in the process share the cached values held in the
    /// fields below; there is no per-instance state to create or dispose.
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// Per-setting caches. Each holder is built with the fallback that the matching getter
        /// passes to SystemSettings when its key has no stored value. Boolean and string holders
        /// take only that default.
        /// </summary>
        private static BooleanConfigProperty _showWIALoginOption = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _enforceWIA = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _showLoginForm = new BooleanConfigProperty(true);
        /// <summary>
        /// Integer holders take the default followed by two further figures. Here the default is 0
        /// and the figures are 0 and 24 * 60 * 30, which evaluates to 43200; the same 43200 upper
        /// figure recurs in both authorisation holders below.
        /// </summary>
        private static Int32ConfigProperty _autoResetAfterAccess = new Int32ConfigProperty(0, 0, 24 * 60 * 30);
        private static Int32ConfigProperty _autoResetAfterAccessSelfService = new Int32ConfigProperty(0, 0, 24 * 60 * 30);
        private static BooleanConfigProperty _hideBreadcrumbsOnPermissionDenied = new BooleanConfigProperty(false);
        /// <summary>
        /// Default 24 * 60 = 1440, with the same 0 and 43200 figures. The property reads this one
        /// under the AuthorisationExpiry key, not under a name matching the field.
        /// </summary>
        private static Int32ConfigProperty _requestAuthorisationExpiresAfterMins = new Int32ConfigProperty(24 * 60, 0, 24 * 60 * 30);
        private static Int32ConfigProperty _authorisationRequestMaxAgeMins = new Int32ConfigProperty(24 * 60, 0, 24 * 60 * 30);
        private static BooleanConfigProperty _pendingAuthorisationRequestsExpire = new BooleanConfigProperty(false);
        /// <summary>
        /// Starts as null. The setter also turns blank input into null, so a missing copy address
        /// is held as null rather than as an empty string.
        /// </summary>
        private static StringConfigProperty _sendACopyOfAuthRequestToAddress = new StringConfigProperty(null);
        private static BooleanConfigProperty _preventEmailsToAuthorisors = new BooleanConfigProperty(false);
        /// <summary>
        /// The default Summary has value 0, which it shares with the VanillaHTML alias declared in
        /// the enum at the end of the class.
        /// </summary>
        private static EnumConfigProperty<AuthorisationEmailFormatType> _authorisationEmailFormat = new EnumConfigProperty<AuthorisationEmailFormatType>(AuthorisationEmailFormatType.Summary);
        private static Int32ConfigProperty _authorisationRequestMinChars = new Int32ConfigProperty(0, 0, 1000);
        private static BooleanConfigProperty _selfServiceAuthorisorIsAdditive = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _viewHistoryRequiredForNotifications = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _mfaDebugModeEnabled = new BooleanConfigProperty(false);


        /// <summary>
        /// Fallback identifier string, read and written under the TwoFactorIdentifier key.
        /// </summary>
        private static StringConfigProperty _googleAuthenticationIdentifier = new StringConfigProperty("OVERLAPS");
        private static BooleanConfigProperty _enforceTwoFactorAuthentication = new BooleanConfigProperty(false);
        private static Int32ConfigProperty _maxTwoFactorAuthenticationFails = new Int32ConfigProperty(5, 0, 10000);
        /// <summary>
        /// Default 30 with a lower figure of 1, unlike the other two-factor integers whose lower
        /// figure is 0; the upper figure is 24 * 60 = 1440.
        /// </summary>
        private static Int32ConfigProperty _maxTwoFactorAuthenticationPeriodMins = new Int32ConfigProperty(30, 1, 24 * 60);
        /// <summary>
        /// Uses TFA_CACHE_MAXIMUM_DAYS before its declaration. This compiles because a const is a
        /// compile-time value and not a field initialised in textual order. The upper figure here
        /// is therefore 365.
        /// </summary>
        private static Int32ConfigProperty _maxTwoFactorAuthenticationCacheDays = new Int32ConfigProperty(30, 0, TFA_CACHE_MAXIMUM_DAYS);
        private static Int32ConfigProperty _twoFactorNetworkDelayPrevious = new Int32ConfigProperty(0, 0, 10);
        private static Int32ConfigProperty _twoFactorNetworkDelayFuture = new Int32ConfigProperty(0, 0, 10);
        private static BooleanConfigProperty _twoFactorDenyDuplicates = new BooleanConfigProperty(true);
        private static EnumConfigProperty<TwoFactoryAlgorithmType> _twoFactorAlgorithm = new EnumConfigProperty<TwoFactoryAlgorithmType>(TwoFactoryAlgorithmType.Sha1);
        /// <summary>
        /// Default 6 with figures 6 and 12, so the default sits at the low end. The period holder
        /// after it uses 30 with figures 10 and 5 * 60 = 300.
        /// </summary>
        private static Int32ConfigProperty _twoFactorCodeDigitLength = new Int32ConfigProperty(6, 6, 12);
        private static Int32ConfigProperty _twoFactorPeriodLength = new Int32ConfigProperty(30, 10, 5 * 60);

        /// <summary>
        /// Public, so other code can use the same 365 ceiling that the cache-days holder is built
        /// with.
        /// </summary>
        public const int TFA_CACHE_MAXIMUM_DAYS = 365;

        /// <summary>
        /// Plain data carrier returned by GetAuthenticators: a display name and two store links. In
        /// the custom entry either link may be null or blank, because only one of them needs to be
        /// non-blank for that entry to be produced.
        /// </summary>
        public class AuthenticatorDetails
        {
            public string Name;
            public string URLApple;
            public string URLGoogle;
        }

        /// <summary>
        /// The default combines GoogleAuthenticator (0x01) and MicrosoftAuthenticator (0x04) into
        /// 5. This setting is read and written as an int, not through the enum overloads the other
        /// enum settings use.
        /// </summary>
        private static EnumConfigProperty<AuthenticatorApps> _displayAuthenticatorApps = new EnumConfigProperty<AuthenticatorApps>(AuthenticatorApps.GoogleAuthenticator | AuthenticatorApps.MicrosoftAuthenticator);
        private static StringConfigProperty _customAuthenticatorName = new StringConfigProperty(null);
        private static StringConfigProperty _customAuthenticatorURLApple = new StringConfigProperty(null);
        private static StringConfigProperty _customAuthenticatorURLGoogle = new StringConfigProperty(null);
        /// <summary>
        /// Starts as null. Like the copy address, its setter collapses blank input to null.
        /// </summary>
        private static StringConfigProperty _defaultLoginDomain = new StringConfigProperty(null);

        /// <summary>
        /// Declared apart from the other holders but handled the same way, and it has its own entry
        /// in SetDefaults.
        /// </summary>
        private static BooleanConfigProperty _allowLogoff = new BooleanConfigProperty(true);
        /// <summary>
        /// Every property below follows the same lazy pattern. The first read checks HasValue,
        /// loads from SystemSettings with DefaultValue as the fallback and caches the result. Later
        /// reads return the cached value without touching SystemSettings.
        /// </summary>
        public static bool AllowLogoff
        {
            get
            {
                if (!_allowLogoff.HasValue) _allowLogoff.Value = SystemSettings.GetBoolean("Security", "AllowLogoff", _allowLogoff.DefaultValue);
                return _allowLogoff.Value;
            }
            set
            {
                // The cache is assigned before persisting, and the value written is read back from
                // the holder rather than taken from the argument. Whatever the holder does on
                // assignment is therefore what gets stored, and the in-memory value has already
                // changed if SetValue throws.
                _allowLogoff.Value = value;
                SystemSettings.SetValue("Security", "AllowLogoff", _allowLogoff.Value);
            }
        }

        /// <summary>
        /// Key EnforceWIA, default false. Like every setter here, this one persists immediately,
        /// with no batching or separate save step.
        /// </summary>
        public static bool EnforceWIA
        {
            get
            {
                if (!_enforceWIA.HasValue) _enforceWIA.Value = SystemSettings.GetBoolean("Security", "EnforceWIA", _enforceWIA.DefaultValue);
                return _enforceWIA.Value;
            }
            set
            {
                _enforceWIA.Value = value;
                SystemSettings.SetValue("Security", "EnforceWIA", _enforceWIA.Value);
            }
        }

        /// <summary>
        /// Key ShowWIALoginOption, default true.
        /// </summary>
        public static bool ShowWIALoginOption
        {
            get
            {
                if (!_showWIALoginOption.HasValue) _showWIALoginOption.Value = SystemSettings.GetBoolean("Security", "ShowWIALoginOption", _showWIALoginOption.DefaultValue);
                return _showWIALoginOption.Value;
            }
            set
            {
                _showWIALoginOption.Value = value;
                SystemSettings.SetValue("Security", "ShowWIALoginOption", _showWIALoginOption.Value);
            }
        }

        /// <summary>
        /// Key ShowLoginForm, default true.
        /// </summary>
        public static bool ShowLoginForm
        {
            get
            {
                if (!_showLoginForm.HasValue) _showLoginForm.Value = SystemSettings.GetBoolean("Security", "ShowLoginForm", _showLoginForm.DefaultValue);
                return _showLoginForm.Value;
            }
            set
            {
                _showLoginForm.Value = value;
                SystemSettings.SetValue("Security", "ShowLoginForm", _showLoginForm.Value);
            }
        }

        /// <summary>
        /// Stored under AutoResetAfterAccessMins, which differs from the property name. Renaming
        /// the property is harmless, but changing the string would read a different stored entry
        /// and fall back to 0.
        /// </summary>
        public static int AutoResetAfterAccess
        {
            get
            {
                if (!_autoResetAfterAccess.HasValue) _autoResetAfterAccess.Value = SystemSettings.GetInt32("Security", "AutoResetAfterAccessMins", _autoResetAfterAccess.DefaultValue);
                return _autoResetAfterAccess.Value;
            }
            set
            {
                _autoResetAfterAccess.Value = value;
                SystemSettings.SetValue("Security", "AutoResetAfterAccessMins", _autoResetAfterAccess.Value);
            }
        }

        /// <summary>
        /// Key AutoResetAfterSelfService, which leaves out the word Access that appears in both the
        /// property and field names; SetDefaults uses the same shortened string.
        /// </summary>
        public static int AutoResetAfterAccessSelfService
        {
            get
            {
                if (!_autoResetAfterAccessSelfService.HasValue) _autoResetAfterAccessSelfService.Value = SystemSettings.GetInt32("Security", "AutoResetAfterSelfService", _autoResetAfterAccessSelfService.DefaultValue);
                return _autoResetAfterAccessSelfService.Value;
            }
            set
            {
                _autoResetAfterAccessSelfService.Value = value;
                SystemSettings.SetValue("Security", "AutoResetAfterSelfService", _autoResetAfterAccessSelfService.Value);
            }
        }

        /// <summary>
        /// Key HideBreadcrumbs, shorter than the property name; SetDefaults must keep the same
        /// string.
        /// </summary>
        public static bool HideBreadcrumbsOnPermissionDenied
        {
            get
            {
                if (!_hideBreadcrumbsOnPermissionDenied.HasValue) _hideBreadcrumbsOnPermissionDenied.Value = SystemSettings.GetBoolean("Security", "HideBreadcrumbs", _hideBreadcrumbsOnPermissionDenied.DefaultValue);
                return _hideBreadcrumbsOnPermissionDenied.Value;
            }
            set
            {
                _hideBreadcrumbsOnPermissionDenied.Value = value;
                SystemSettings.SetValue("Security", "HideBreadcrumbs", _hideBreadcrumbsOnPermissionDenied.Value);
            }
        }

        /// <summary>
        /// Key AuthorisationExpiry; the fallback is the holder default of 1440.
        /// </summary>
        public static int RequestAuthorisationExpiresAfterMins
        {
            get
            {
                if (!_requestAuthorisationExpiresAfterMins.HasValue) _requestAuthorisationExpiresAfterMins.Value = SystemSettings.GetInt32("Security", "AuthorisationExpiry", _requestAuthorisationExpiresAfterMins.DefaultValue);
                return _requestAuthorisationExpiresAfterMins.Value;
            }
            set
            {
                _requestAuthorisationExpiresAfterMins.Value = value;
                SystemSettings.SetValue("Security", "AuthorisationExpiry", _requestAuthorisationExpiresAfterMins.Value);
            }
        }

        /// <summary>
        /// Key AuthorisationRequestMaxAge, without the Mins suffix the property carries; default
        /// 1440.
        /// </summary>
        public static int AuthorisationRequestMaxAgeMins
        {
            get
            {
                if (!_authorisationRequestMaxAgeMins.HasValue) _authorisationRequestMaxAgeMins.Value = SystemSettings.GetInt32("Security", "AuthorisationRequestMaxAge", _authorisationRequestMaxAgeMins.DefaultValue);
                return _authorisationRequestMaxAgeMins.Value;
            }
            set
            {
                _authorisationRequestMaxAgeMins.Value = value;
                SystemSettings.SetValue("Security", "AuthorisationRequestMaxAge", _authorisationRequestMaxAgeMins.Value);
            }
        }

       

        /// <summary>
        /// Key PendingAuthorisationRequestsExpire, default false.
        /// </summary>
        public static bool PendingAuthorisationRequestsExpire
        {
            get
            {
                if (!_pendingAuthorisationRequestsExpire.HasValue) _pendingAuthorisationRequestsExpire.Value = SystemSettings.GetBoolean("Security", "PendingAuthorisationRequestsExpire", _pendingAuthorisationRequestsExpire.DefaultValue);
                return _pendingAuthorisationRequestsExpire.Value;
            }
            set
            {
                _pendingAuthorisationRequestsExpire.Value = value;
                SystemSettings.SetValue("Security", "PendingAuthorisationRequestsExpire", _pendingAuthorisationRequestsExpire.Value);
            }
        }

        /// <summary>
        /// The getter passes a literal null instead of the holder's DefaultValue. Both are null
        /// now, but changing the holder's default would change what SetDefaults registers and not
        /// this fallback.
        /// </summary>
        public static string SendACopyOfAuthRequestToAddress
        {
            get
            {
                if (!_sendACopyOfAuthRequestToAddress.HasValue) _sendACopyOfAuthRequestToAddress.Value = SystemSettings.GetString("Security", "CopyAuthRequestAddress", null);
                return _sendACopyOfAuthRequestToAddress.Value;
            }
            set
            {
                _sendACopyOfAuthRequestToAddress.Value = value;
                // Empty or whitespace-only input, for example "   ", becomes null in both the
                // cache and the store, so a blank address is never persisted as text.
                if (string.IsNullOrWhiteSpace(_sendACopyOfAuthRequestToAddress.Value)) _sendACopyOfAuthRequestToAddress.Value = null;
                SystemSettings.SetValue("Security", "CopyAuthRequestAddress", _sendACopyOfAuthRequestToAddress.Value);
            }
        }

        /// <summary>
        /// The getter falls back to a literal false rather than DefaultValue. The two agree now,
        /// but they are separate values that must be kept in step by hand.
        /// </summary>
        public static bool PreventEmailsToAuthorisors
        {
            get
            {
                if (!_preventEmailsToAuthorisors.HasValue) _preventEmailsToAuthorisors.Value = SystemSettings.GetBoolean("Security", "PreventEmailsToAuthorisors", false);
                return _preventEmailsToAuthorisors.Value;
            }
            set
            {
                _preventEmailsToAuthorisors.Value = value;
                SystemSettings.SetValue("Security", "PreventEmailsToAuthorisors", _preventEmailsToAuthorisors.Value);
            }
        }

        /// <summary>
        /// Uses the generic enum accessors on SystemSettings; how the enum is written and parsed is
        /// up to SystemSettings.
        /// </summary>
        public static AuthorisationEmailFormatType AuthorisationEmailFormat
        {
            get
            {
                if (!_authorisationEmailFormat.HasValue) _authorisationEmailFormat.Value = SystemSettings.GetEnum<AuthorisationEmailFormatType>("Security", "AuthorisationEmailFormat", _authorisationEmailFormat.DefaultValue);
                return _authorisationEmailFormat.Value;
            }
            set
            {
                _authorisationEmailFormat.Value = value;
                SystemSettings.SetValue("Security", "AuthorisationEmailFormat", _authorisationEmailFormat.Value);
            }
        }

        /// <summary>
        /// Key AuthorisationRequestMinChars, default 0, with figures 0 and 1000 on the holder.
        /// </summary>
        public static int AuthorisationRequestMinChars
        {
            get
            {
                if (!_authorisationRequestMinChars.HasValue) _authorisationRequestMinChars.Value = SystemSettings.GetInt32("Security", "AuthorisationRequestMinChars", _authorisationRequestMinChars.DefaultValue);
                return _authorisationRequestMinChars.Value;
            }
            set
            {
                _authorisationRequestMinChars.Value = value;
                SystemSettings.SetValue("Security", "AuthorisationRequestMinChars", _authorisationRequestMinChars.Value);
            }
        }

        /// <summary>
        /// Key SelfServiceAuthorisorIsAdditive, default true.
        /// </summary>
        public static bool SelfServiceAuthorisorIsAdditive
        {
            get
            {
                if (!_selfServiceAuthorisorIsAdditive.HasValue) _selfServiceAuthorisorIsAdditive.Value = SystemSettings.GetBoolean("Security", "SelfServiceAuthorisorIsAdditive", _selfServiceAuthorisorIsAdditive.DefaultValue);
                return _selfServiceAuthorisorIsAdditive.Value;
            }
            set
            {
                _selfServiceAuthorisorIsAdditive.Value = value;
                SystemSettings.SetValue("Security", "SelfServiceAuthorisorIsAdditive", _selfServiceAuthorisorIsAdditive.Value);
            }
        }

        /// <summary>
        /// Key TwoFactorIdentifier; the fallback is the holder's default identifier string.
        /// </summary>
        public static string GoogleAuthenticationIdentifier
        {
            get
            {
                if (!_googleAuthenticationIdentifier.HasValue) _googleAuthenticationIdentifier.Value = SystemSettings.GetString("Security", "TwoFactorIdentifier", _googleAuthenticationIdentifier.DefaultValue);
                return _googleAuthenticationIdentifier.Value;
            }
            set
            {
                _googleAuthenticationIdentifier.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorIdentifier", _googleAuthenticationIdentifier.Value);
            }
        }

        /// <summary>
        /// Key EnforceTwoFactor, shorter than the property name.
        /// </summary>
        public static bool EnforceTwoFactorAuthentication
        {
            get
            {
                if (!_enforceTwoFactorAuthentication.HasValue) _enforceTwoFactorAuthentication.Value = SystemSettings.GetBoolean("Security", "EnforceTwoFactor", _enforceTwoFactorAuthentication.DefaultValue);
                return _enforceTwoFactorAuthentication.Value;
            }
            set
            {
                _enforceTwoFactorAuthentication.Value = value;
                SystemSettings.SetValue("Security", "EnforceTwoFactor", _enforceTwoFactorAuthentication.Value);
            }
        }

        /// <summary>
        /// Key ViewHistoryRequiredForNotifications, default false.
        /// </summary>
        public static bool ViewHistoryRequiredForNotifications
        {
            get
            {
                if (!_viewHistoryRequiredForNotifications.HasValue) _viewHistoryRequiredForNotifications.Value = SystemSettings.GetBoolean("Security", "ViewHistoryRequiredForNotifications", _viewHistoryRequiredForNotifications.DefaultValue);
                return _viewHistoryRequiredForNotifications.Value;
            }
            set
            {
                _viewHistoryRequiredForNotifications.Value = value;
                SystemSettings.SetValue("Security", "ViewHistoryRequiredForNotifications", _viewHistoryRequiredForNotifications.Value);
            }
        }

        /// <summary>
        /// Key MFADebugModeEnabled, default false.
        /// </summary>
        public static bool MFADebugModeEnabled
        {
            get
            {
                if (!_mfaDebugModeEnabled.HasValue) _mfaDebugModeEnabled.Value = SystemSettings.GetBoolean("Security", "MFADebugModeEnabled", _mfaDebugModeEnabled.DefaultValue);
                return _mfaDebugModeEnabled.Value;
            }
            set
            {
                _mfaDebugModeEnabled.Value = value;
                SystemSettings.SetValue("Security", "MFADebugModeEnabled", _mfaDebugModeEnabled.Value);
            }
        }


        /// <summary>
        /// Key MaxTwoFactorAuthenticationFails, default 5, with holder figures 0 and 10000.
        /// </summary>
        public static int MaxTwoFactorAuthenticationFails
        {
            get
            {
                if (!_maxTwoFactorAuthenticationFails.HasValue) _maxTwoFactorAuthenticationFails.Value = SystemSettings.GetInt32("Security", "MaxTwoFactorAuthenticationFails", _maxTwoFactorAuthenticationFails.DefaultValue);
                return _maxTwoFactorAuthenticationFails.Value;
            }
            set
            {
                _maxTwoFactorAuthenticationFails.Value = value;
                SystemSettings.SetValue("Security", "MaxTwoFactorAuthenticationFails", _maxTwoFactorAuthenticationFails.Value);
            }
        }

        /// <summary>
        /// Default 30 from the holder built with figures 1 and 1440.
        /// </summary>
        public static int MaxTwoFactorAuthenticationPeriodMins
        {
            get
            {
                if (!_maxTwoFactorAuthenticationPeriodMins.HasValue) _maxTwoFactorAuthenticationPeriodMins.Value = SystemSettings.GetInt32("Security", "MaxTwoFactorAuthenticationPeriodMins", _maxTwoFactorAuthenticationPeriodMins.DefaultValue);
                return _maxTwoFactorAuthenticationPeriodMins.Value;
            }
            set
            {
                _maxTwoFactorAuthenticationPeriodMins.Value = value;
                SystemSettings.SetValue("Security", "MaxTwoFactorAuthenticationPeriodMins", _maxTwoFactorAuthenticationPeriodMins.Value);
            }
        }

        /// <summary>
        /// Default 30 days; its holder's upper figure is tied to TFA_CACHE_MAXIMUM_DAYS, so
        /// changing that constant moves this bound as well.
        /// </summary>
        public static int MaxTwoFactorAuthenticationCacheDays
        {
            get
            {
                if (!_maxTwoFactorAuthenticationCacheDays.HasValue) _maxTwoFactorAuthenticationCacheDays.Value = SystemSettings.GetInt32("Security", "MaxTwoFactorAuthenticationCacheDays", _maxTwoFactorAuthenticationCacheDays.DefaultValue);
                return _maxTwoFactorAuthenticationCacheDays.Value;
            }
            set
            {
                _maxTwoFactorAuthenticationCacheDays.Value = value;
                SystemSettings.SetValue("Security", "MaxTwoFactorAuthenticationCacheDays", _maxTwoFactorAuthenticationCacheDays.Value);
            }
        }

        /// <summary>
        /// Key TwoFactorNetworkDelayPrevious, default 0, with holder figures 0 and 10; it is paired
        /// with the Future setting below.
        /// </summary>
        public static int TwoFactorNetworkDelayPrevious
        {
            get
            {
                if (!_twoFactorNetworkDelayPrevious.HasValue) _twoFactorNetworkDelayPrevious.Value = SystemSettings.GetInt32("Security", "TwoFactorNetworkDelayPrevious", _twoFactorNetworkDelayPrevious.DefaultValue);
                return _twoFactorNetworkDelayPrevious.Value;
            }
            set
            {
                _twoFactorNetworkDelayPrevious.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorNetworkDelayPrevious", _twoFactorNetworkDelayPrevious.Value);
            }
        }

        /// <summary>
        /// Key TwoFactorNetworkDelayFuture, same default and figures as the Previous setting.
        /// </summary>
        public static int TwoFactorNetworkDelayFuture
        {
            get
            {
                if (!_twoFactorNetworkDelayFuture.HasValue) _twoFactorNetworkDelayFuture.Value = SystemSettings.GetInt32("Security", "TwoFactorNetworkDelayFuture", _twoFactorNetworkDelayFuture.DefaultValue);
                return _twoFactorNetworkDelayFuture.Value;
            }
            set
            {
                _twoFactorNetworkDelayFuture.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorNetworkDelayFuture", _twoFactorNetworkDelayFuture.Value);
            }
        }

        /// <summary>
        /// The property is spelled TwoFactoryDenyDuplicates, but the key is
        /// TwoFactorDenyDuplicateCodes; callers use the property name, and the store uses the key.
        /// </summary>
        public static bool TwoFactoryDenyDuplicates
        {
            get
            {
                if (!_twoFactorDenyDuplicates.HasValue) _twoFactorDenyDuplicates.Value = SystemSettings.GetBoolean("Security", "TwoFactorDenyDuplicateCodes", _twoFactorDenyDuplicates.DefaultValue);
                return _twoFactorDenyDuplicates.Value;
            }
            set
            {
                _twoFactorDenyDuplicates.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorDenyDuplicateCodes", _twoFactorDenyDuplicates.Value);
            }
        }

        /// <summary>
        /// Default Sha1 (value 0). The upper-case aliases in TwoFactoryAlgorithmType carry the same
        /// values, so either spelling assigns the same setting.
        /// </summary>
        public static TwoFactoryAlgorithmType TwoFactorAlgorithm
        {
            get
            {
                if (!_twoFactorAlgorithm.HasValue) _twoFactorAlgorithm.Value = SystemSettings.GetEnum<TwoFactoryAlgorithmType>("Security", "TwoFactorAlgorithm", _twoFactorAlgorithm.DefaultValue);
                return _twoFactorAlgorithm.Value;
            }
            set
            {
                _twoFactorAlgorithm.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorAlgorithm", _twoFactorAlgorithm.Value);
            }
        }


        /// <summary>
        /// Default 6 digits, from the holder built with figures 6 and 12.
        /// </summary>
        public static int TwoFactorCodeDigitLength
        {
            get
            {
                if (!_twoFactorCodeDigitLength.HasValue) _twoFactorCodeDigitLength.Value = SystemSettings.GetInt32("Security", "TwoFactorCodeDigitLength", _twoFactorCodeDigitLength.DefaultValue);
                return _twoFactorCodeDigitLength.Value;
            }
            set
            {
                _twoFactorCodeDigitLength.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorCodeDigitLength", _twoFactorCodeDigitLength.Value);
            }
        }

        /// <summary>
        /// Default 30, from the holder built with figures 10 and 300.
        /// </summary>
        public static int TwoFactorPeriodLength
        {
            get
            {
                if (!_twoFactorPeriodLength.HasValue) _twoFactorPeriodLength.Value = SystemSettings.GetInt32("Security", "TwoFactorPeriodLength", _twoFactorPeriodLength.DefaultValue);
                return _twoFactorPeriodLength.Value;
            }
            set
            {
                _twoFactorPeriodLength.Value = value;
                SystemSettings.SetValue("Security", "TwoFactorPeriodLength", _twoFactorPeriodLength.Value);
            }
        }

        /// <summary>
        /// Read as Int32 and cast back to the flags type, so any bit combination comes back
        /// unchanged, including bits with no named member. For example, a stored 12 yields
        /// MicrosoftAuthenticator | SophosAuthenticator.
        /// </summary>
        public static AuthenticatorApps DisplayAuthenticatorApps
        {
            get
            {
                if (!_displayAuthenticatorApps.HasValue) _displayAuthenticatorApps.Value = (AuthenticatorApps)SystemSettings.GetInt32("Security", "DisplayAuthenticatorApps", (int)_displayAuthenticatorApps.DefaultValue);
                return _displayAuthenticatorApps.Value;
            }
            set
            {
                _displayAuthenticatorApps.Value = value;
                // Cast to int so the stored form matches what the getter reads and what
                // SetDefaults registers.
                SystemSettings.SetValue("Security", "DisplayAuthenticatorApps", (int)_displayAuthenticatorApps.Value);
            }
        }

        /// <summary>
        /// Unlike the copy address and login domain, the custom authenticator setters keep blank
        /// strings as given. GetAuthenticators checks IsNullOrWhiteSpace, so a blank value only
        /// suppresses the custom entry.
        /// </summary>
        public static string CustomAuthenticatorName
        {
            get
            {
                if (!_customAuthenticatorName.HasValue) _customAuthenticatorName.Value = SystemSettings.GetString("Security", "CustomAuthenticatorName", _customAuthenticatorName.DefaultValue);
                return _customAuthenticatorName.Value;
            }
            set
            {
                _customAuthenticatorName.Value = value;
                SystemSettings.SetValue("Security", "CustomAuthenticatorName", _customAuthenticatorName.Value);
            }
        }

        /// <summary>
        /// Link used as URLApple on the custom entry; it is enough on its own, with the name, to
        /// produce that entry.
        /// </summary>
        public static string CustomAuthenticatorURL_Apple
        {
            get
            {
                if (!_customAuthenticatorURLApple.HasValue) _customAuthenticatorURLApple.Value = SystemSettings.GetString("Security", "CustomAuthenticatorURLApple", _customAuthenticatorURLApple.DefaultValue);
                return _customAuthenticatorURLApple.Value;
            }
            set
            {
                _customAuthenticatorURLApple.Value = value;
                SystemSettings.SetValue("Security", "CustomAuthenticatorURLApple", _customAuthenticatorURLApple.Value);
            }
        }

        /// <summary>
        /// Link used as URLGoogle on the custom entry; it is likewise enough on its own, with the
        /// name.
        /// </summary>
        public static string CustomAuthenticatorURL_Google
        {
            get
            {
                if (!_customAuthenticatorURLGoogle.HasValue) _customAuthenticatorURLGoogle.Value = SystemSettings.GetString("Security", "CustomAuthenticatorURLGoogle", _customAuthenticatorURLGoogle.DefaultValue);
                return _customAuthenticatorURLGoogle.Value;
            }
            set
            {
                _customAuthenticatorURLGoogle.Value = value;
                SystemSettings.SetValue("Security", "CustomAuthenticatorURLGoogle", _customAuthenticatorURLGoogle.Value);
            }
        }

        public static string DefaultLoginDomain
        {
            get
            {
                if (!_defaultLoginDomain.HasValue) _defaultLoginDomain.Value = SystemSettings.GetString("Security", "DefaultLoginDomain", _defaultLoginDomain.DefaultValue);
                return _defaultLoginDomain.Value;
            }
            set
            {
                _defaultLoginDomain.Value = value;
                // Same normalisation as the copy address: empty or whitespace-only input is cached
                // and stored as null.
                if (string.IsNullOrWhiteSpace(_defaultLoginDomain.Value)) _defaultLoginDomain.Value = null;
                SystemSettings.SetValue("Security", "DefaultLoginDomain", _defaultLoginDomain.Value);
            }
        }

        /// <summary>
        /// Registers holder defaults under the exact key strings the properties use, so each
        /// SetDefault line must change together with its property when a key is renamed. What
        /// SetDefault does when a value is already stored is decided by SystemSettings.
        /// </summary>
        public static void SetDefaults()
        {
            SystemSettings.SetDefault("Security", "EnforceWIA", _enforceWIA.DefaultValue);
            SystemSettings.SetDefault("Security", "ShowWIALoginOption", _showWIALoginOption.DefaultValue);
            SystemSettings.SetDefault("Security", "ShowLoginForm", _showLoginForm.DefaultValue);
            SystemSettings.SetDefault("Security", "AutoResetAfterAccessMins", _autoResetAfterAccess.DefaultValue);
            SystemSettings.SetDefault("Security", "AutoResetAfterSelfService", _autoResetAfterAccessSelfService.DefaultValue);
            SystemSettings.SetDefault("Security", "HideBreadcrumbs", _hideBreadcrumbsOnPermissionDenied.DefaultValue);
            SystemSettings.SetDefault("Security", "AuthorisationExpiry", _requestAuthorisationExpiresAfterMins.DefaultValue);
            SystemSettings.SetDefault("Security", "AuthorisationRequestMaxAge", _authorisationRequestMaxAgeMins.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorIdentifier", _googleAuthenticationIdentifier.DefaultValue);
            SystemSettings.SetDefault("Security", "EnforceTwoFactor", _enforceTwoFactorAuthentication.DefaultValue);
            SystemSettings.SetDefault("Security", "ViewHistoryRequiredForNotifications", _viewHistoryRequiredForNotifications.DefaultValue);
            SystemSettings.SetDefault("Security", "MFADebugModeEnabled", _mfaDebugModeEnabled.DefaultValue);
            SystemSettings.SetDefault("Security", "MaxTwoFactorAuthenticationFails", _maxTwoFactorAuthenticationFails.DefaultValue);
            SystemSettings.SetDefault("Security", "MaxTwoFactorAuthenticationPeriodMins", _maxTwoFactorAuthenticationPeriodMins.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorNetworkDelayPrevious", _twoFactorNetworkDelayPrevious.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorNetworkDelayFuture", _twoFactorNetworkDelayFuture.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorDenyDuplicateCodes", _twoFactorDenyDuplicates.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorAlgorithm", _twoFactorAlgorithm.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorCodeDigitLength", _twoFactorCodeDigitLength.DefaultValue);
            SystemSettings.SetDefault("Security", "TwoFactorPeriodLength", _twoFactorPeriodLength.DefaultValue);
            SystemSettings.SetDefault("Security", "CopyAuthRequestAddress", _sendACopyOfAuthRequestToAddress.DefaultValue);
            SystemSettings.SetDefault("Security", "PreventEmailsToAuthorisors", _preventEmailsToAuthorisors.DefaultValue);
            SystemSettings.SetDefault("Security", "AuthorisationEmailFormat", _authorisationEmailFormat.DefaultValue);
            // Cast to int, matching the int reads and writes of DisplayAuthenticatorApps; the
            // other enum defaults are passed as enums.
            SystemSettings.SetDefault("Security", "DisplayAuthenticatorApps", (int)_displayAuthenticatorApps.DefaultValue);
            SystemSettings.SetDefault("Security", "CustomAuthenticatorName", _customAuthenticatorName.DefaultValue);
            SystemSettings.SetDefault("Security", "CustomAuthenticatorURLApple", _customAuthenticatorURLApple.DefaultValue);
            SystemSettings.SetDefault("Security", "CustomAuthenticatorURLGoogle", _customAuthenticatorURLGoogle.DefaultValue);
            SystemSettings.SetDefault("Security", "DefaultLoginDomain", _defaultLoginDomain.DefaultValue);
            SystemSettings.SetDefault("Security", "AllowLogoff", _allowLogoff.DefaultValue);
            SystemSettings.SetDefault("Security", "AuthorisationRequestMinChars", _authorisationRequestMinChars.DefaultValue);
            SystemSettings.SetDefault("Security", "PendingAuthorisationRequestsExpire", _pendingAuthorisationRequestsExpire.DefaultValue);
            SystemSettings.SetDefault("Security", "SelfServiceAuthorisorIsAdditive", _selfServiceAuthorisorIsAdditive.DefaultValue);
        }

        public static void ApplyUpdates(int newVersion)
        {
        }

        /// <summary>
        /// Builds a new list on every call. Each built-in flag is tested with (flags &amp; f) == f,
        /// and entries are appended in a fixed order that is not flag-value order:
        /// GoogleAuthenticator, MicrosoftAuthenticator, LastPassAuthenticator, then
        /// SophosAuthenticator. With the default 5, the first two tests pass and the others fail.
        /// </summary>
        public static List<AuthenticatorDetails> GetAuthenticators()
        {
            List<AuthenticatorDetails> authenticators = new List<AuthenticatorDetails>();
            // DisplayAuthenticatorApps is read through the property on each test. Only the first
            // read can reach SystemSettings; the later ones return the cached value.
            if ((DisplayAuthenticatorApps & AuthenticatorApps.GoogleAuthenticator) == AuthenticatorApps.GoogleAuthenticator) authenticators.Add(new AuthenticatorDetails() { Name = "Google Authenticator", URLApple = "https://apps.apple.com/us/app/google-authenticator/id388497605", URLGoogle = "https://play.google.com/store/apps/details?id=com.google.android.apps.authenticator2" });
            if ((DisplayAuthenticatorApps & AuthenticatorApps.MicrosoftAuthenticator) == AuthenticatorApps.MicrosoftAuthenticator) authenticators.Add(new AuthenticatorDetails() { Name = "Microsoft Authenticator", URLApple = "https://apps.apple.com/gb/app/microsoft-authenticator/id983156458", URLGoogle = "https://play.google.com/store/apps/details?id=com.azure.authenticator" });
            // LastPassAuthenticator is bit 0x02 but is tested third, after the 0x04 bit, so list
            // order does not follow bit order.
            if ((DisplayAuthenticatorApps & AuthenticatorApps.LastPassAuthenticator) == AuthenticatorApps.LastPassAuthenticator) authenticators.Add(new AuthenticatorDetails() { Name = "LastPass Authenticator", URLApple = "https://apps.apple.com/us/app/lastpass-authenticator/id1079110004", URLGoogle = "https://play.google.com/store/apps/details?id=com.lastpass.authenticator" });
            if ((DisplayAuthenticatorApps & AuthenticatorApps.SophosAuthenticator) == AuthenticatorApps.SophosAuthenticator) authenticators.Add(new AuthenticatorDetails() { Name = "Sophos Authenticator", URLApple = "https://apps.apple.com/us/app/sophos-authenticator/id864224575", URLGoogle = "https://play.google.com/store/apps/details?id=com.sophos.sophtoken" });
            // The custom entry always goes last. It needs a non-blank name plus at least one
            // non-blank link, and both links are copied as they are. For example, a name with only
            // the Apple link set still gives an entry whose URLGoogle holds whatever the custom
            // Google setting contains, possibly null.
            if (!string.IsNullOrWhiteSpace(CustomAuthenticatorName) && (!string.IsNullOrWhiteSpace(CustomAuthenticatorURL_Google) || !string.IsNullOrWhiteSpace(CustomAuthenticatorURL_Apple))) authenticators.Add(new AuthenticatorDetails() { Name = CustomAuthenticatorName, URLApple = CustomAuthenticatorURL_Apple, URLGoogle = CustomAuthenticatorURL_Google });
            // A stored value of 0 (None) with no qualifying custom entry returns an empty list,
            // not null.
            return authenticators;
        }

        /// <summary>
        /// VanillaHTML is an alias of Summary, so both names are value 0 and compare equal;
        /// Itemised is 1. Because two names share 0, the name that ToString returns for 0 should
        /// not be relied on.
        /// </summary>
        public enum AuthorisationEmailFormatType
        {
            Summary,
            Itemised,
            VanillaHTML = Summary
        }

        /// <summary>
        /// The upper-case names alias the mixed-case ones: Sha1 and SHA1 are 0, Sha256 and SHA256
        /// are 1, Sha512 and SHA512 are 2.
        /// </summary>
        public enum TwoFactoryAlgorithmType
        {
            Sha1,
            Sha256,
            Sha512,
            SHA1 = Sha1, SHA256 = Sha256, SHA512 = Sha512
        }

        /// <summary>
        /// Each app has its own bit, so selections combine with |. For example,
        /// LastPassAuthenticator | SophosAuthenticator = 0x02 | 0x08 = 10. The short names reuse
        /// the long names' bits and add no new choices.
        /// </summary>
        [Flags]
        public enum AuthenticatorApps
        {
            /// <summary>
            /// None is 0, so testing it with (flags &amp; None) == None always succeeds;
            /// GetAuthenticators tests only the four app bits.
            /// </summary>
            None = 0,
            GoogleAuthenticator = 0x01,
            LastPassAuthenticator = 0x02,
            MicrosoftAuthenticator = 0x04,
            SophosAuthenticator = 0x08,
            LastPass = LastPassAuthenticator, Microsoft = MicrosoftAuthenticator, Sophos = SophosAuthenticator
        }
    }
}
