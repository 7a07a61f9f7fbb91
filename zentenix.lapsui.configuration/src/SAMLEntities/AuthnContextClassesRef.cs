using System.Collections.Generic;

namespace zentenix.lapsui.configuration.SAMLEntities
{
    /// <summary>
    /// AuthnContextClassesRef definitions
    /// </summary>
    public static class AuthnContextClassesRef
    {
        /// <summary>
        /// Default value key
        /// </summary>
        public const string DEFAULT_VALUE_KEY = "Password Protected Transport";

        /// <summary>
        /// AuthnContextClassesRef definitions
        /// </summary>
        public static readonly Dictionary<string, string> Classes = new Dictionary<string, string>
        {
            {"Internet Protocol (IP)", "urn:oasis:names:tc:SAML:2.0:ac:classes:InternetProtocol"},
            {"Internet Protocol Password (IP Password)", "urn:oasis:names:tc:SAML:2.0:ac:classes:InternetProtocolPassword"},
            {"Kerberos", "urn:oasis:names:tc:SAML:2.0:ac:classes:Kerberos"},
            {"Mobile One-Factor Unregistered", "urn:oasis:names:tc:SAML:2.0:ac:classes:MobileOneFactorUnregistered"},
            {"Mobile Two-Factor Unregistered", "urn:oasis:names:tc:SAML:2.0:ac:classes:MobileTwoFactorUnregistered"},
            {"Mobile One-Factor Contract", "urn:oasis:names:tc:SAML:2.0:ac:classes:MobileOneFactorContract"},
            {"Mobile Two-Factor Contract", "urn:oasis:names:tc:SAML:2.0:ac:classes:MobileTwoFactorContract"},
            {"Password", "urn:oasis:names:tc:SAML:2.0:ac:classes:Password"},
            {"Password Protected Transport", "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport"},
            {"Previous Session", "urn:oasis:names:tc:SAML:2.0:ac:classes:PreviousSession"},
            {"X.509 Public Key Infrastructure (X509)", "urn:oasis:names:tc:SAML:2.0:ac:classes:X509"},
            {"PGP", "urn:oasis:names:tc:SAML:2.0:ac:classes:PGP"},
            {"Secure Remote Password (SRP)", "urn:oasis:names:tc:SAML:2.0:ac:classes:SecureRemotePassword"},
            {"Spoke Authentication", "urn:oasis:names:tc:SAML:2.0:ac:classes:Spoke"},
            {"Time Sync Token", "urn:oasis:names:tc:SAML:2.0:ac:classes:TimeSyncToken"},
            {"Unspecified", "urn:oasis:names:tc:SAML:2.0:ac:classes:unspecified"},
            {"Windows Authentication", "urn:federation:authentication:windows"},
            {"Federated Identity", "urn:oasis:names:tc:SAML:2.0:ac:classes:FederatedIdentity"},
        };
    }
}
