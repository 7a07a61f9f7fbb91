/*
 * Provides time-based one-time password support through OtpNet: it creates 20-byte secrets, builds
 * the provisioning URI and a grouped Base32 code for enrolling an authenticator app, and checks
 * submitted codes. Settings come from global Security configuration, but VerifyToken lets a user's
 * stored algorithm, digit count and period override them. When duplicate denial is on, accepted
 * codes are remembered per user in the static _tokenRegistry, so the same code for the same time
 * step is refused on a second use.
 */
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.log;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using zentenix.system.Data;

namespace zentenix.lapsui.service.TwoFactor
{
    class GoogleAuthenticatorHandler
    {
        /// <summary>
        /// Maps a user ID to the token|time-step strings already accepted for that user; shared by
        /// all calls and filled only when duplicate denial is enabled.
        /// </summary>
        private static TimedDictionary<long, List<string>> _tokenRegistry = new TimedDictionary<long, List<string>>();

        private const string DEFAULT_IDENTIFIER = "OVERLAPS";
        private const string COMPANY = "Int64 Software";

        /// <summary>
        /// Logs the global two-factor settings at Info level; per-user overrides applied in
        /// VerifyToken are not shown.
        /// </summary>
        public static void DumpSettings()
        {
            Log.Write("Two Factor Authentication Settings:", LogCat.Info);
            Log.Write(string.Format("  Algorithm: {0}", Security.TwoFactorAlgorithm), LogCat.Info);
            Log.Write(string.Format("  Code Digit Length: {0}", Security.TwoFactorCodeDigitLength), LogCat.Info);
            Log.Write(string.Format("  Period Length (seconds): {0}", Security.TwoFactorPeriodLength), LogCat.Info);
            Log.Write(string.Format("  Network Delay Previous (epochs): {0}", Security.TwoFactorNetworkDelayPrevious), LogCat.Info);
            Log.Write(string.Format("  Network Delay Future (epochs): {0}", Security.TwoFactorNetworkDelayFuture), LogCat.Info);
            Log.Write(string.Format("  Deny Duplicates: {0}", Security.TwoFactoryDenyDuplicates), LogCat.Info);
        }

        public static byte[] GenerateKey()
        {
            // 20 random bytes give a 160-bit secret, which Base32-encodes to 32 characters.
            return OtpNet.KeyGeneration.GenerateRandomKey(20);
        }

        /// <summary>
        /// The argument is read as a Security.TwoFactoryAlgorithmType value, so either the global
        /// setting or a per-user algorithm value can be passed in.
        /// </summary>
        private static OtpHashMode GetHashMode(int hashMode)
        {
            if ((Security.TwoFactoryAlgorithmType)hashMode == Security.TwoFactoryAlgorithmType.SHA1)
                return OtpHashMode.Sha1;
            else if ((Security.TwoFactoryAlgorithmType)hashMode == Security.TwoFactoryAlgorithmType.SHA256)
                return OtpHashMode.Sha256;
            else if ((Security.TwoFactoryAlgorithmType)hashMode == Security.TwoFactoryAlgorithmType.SHA512)
                return OtpHashMode.Sha512;

            // Any other value, including a per-user value passed from VerifyToken, ends here.
            Log.Write("Invalid TwoFactorAlgorithm configuration value, defaulting to SHA1.", LogCat.Warning);
            return OtpHashMode.Sha1;
        }

        public static string GetQRCodeProvisionUrl(string userIdentifier, byte[] key)
        {
            string identifier = Security.GoogleAuthenticationIdentifier;

            if (string.IsNullOrWhiteSpace(identifier))
                identifier = DEFAULT_IDENTIFIER;

            // The URI carries the global algorithm, digits and period, so the app generates codes
            // with these values; VerifyToken must resolve to the same values for that user.
            OtpHashMode hashMode = GetHashMode((int)Security.TwoFactorAlgorithm);

            OtpUriEx uriBuilder = new OtpNet.OtpUriEx(OtpType.Totp, key, userIdentifier, identifier, hashMode, Security.TwoFactorCodeDigitLength, Security.TwoFactorPeriodLength);

            return uriBuilder.ToString();
        }

        public static string GetManualCode(byte[] key)
        {
            // Adds a space after every full four-character group; a 20-byte key gives 32
            // characters, hence eight groups and a trailing space.
            return Regex.Replace(Base32Encoding.ToString(key), ".{4}", "$0 ");
        }

        public static bool VerifyToken(byte[] key, string token, long userId)
        {
            OtpHashMode hashMode = GetHashMode((int)Security.TwoFactorAlgorithm);
            int codeLength = Security.TwoFactorCodeDigitLength;
            int period = Security.TwoFactorPeriodLength;
            
            User userDBData = new User();

            if (!userDBData.LoadByID(userId))
            {
                Log.Write(string.Format("MFA: Could not load user data for user ID {0} to verify token.", userId), LogCat.Error);
                return false;
            }

            // A stored value of zero or less means no override, so the global setting stays; e.g.
            // global 6 digits with a stored 8 verifies 8-digit codes.
            if (userDBData.TwoFactorAlgorithm > 0)
                hashMode = GetHashMode(userDBData.TwoFactorAlgorithm);

            if (userDBData.TwofactorDigits > 0 && userDBData.TwofactorDigits != codeLength)
                codeLength = userDBData.TwofactorDigits;

            if (userDBData.TwoFactorPeriod > 0 && userDBData.TwoFactorPeriod != period)
                period = userDBData.TwoFactorPeriod;

            Totp totp = new Totp(key, period, hashMode, codeLength);

            // Receives the time step the code matched, which the duplicate check pairs with the
            // code.
            long matchedSlideNumber = 0L;
            bool isVerified = false;

            if (Security.TwoFactorNetworkDelayPrevious > 0 || Security.TwoFactorNetworkDelayFuture > 0)
            {
                if (Security.MFADebugModeEnabled)
                    Log.Write(string.Format("MFA: Verifying token with network delay settings. Previous: {0} epochs, Future: {1} epochs.", Security.TwoFactorNetworkDelayPrevious, Security.TwoFactorNetworkDelayFuture), LogCat.Info);

                // Accepts codes from up to the configured number of periods before and after the
                // current one; with a 30-second period and 1 each way, codes from the previous or
                // next step also pass.
                VerificationWindow window = new VerificationWindow(Security.TwoFactorNetworkDelayPrevious, Security.TwoFactorNetworkDelayFuture);

                isVerified = totp.VerifyTotp(token, out matchedSlideNumber, window);
            }
            else
            {
                if (Security.MFADebugModeEnabled)
                    Log.Write("MFA: Verifying token without a network delay.", LogCat.Info);

                isVerified = totp.VerifyTotp(token, out matchedSlideNumber);
            }

            if (!isVerified)
            {
                if (Security.MFADebugModeEnabled)
                    Log.Write("MFA: token could not be verified.", LogCat.Info);

                return false;
            }
            else
            {
                if (Security.TwoFactoryDenyDuplicates)
                {
                    if (Security.MFADebugModeEnabled)
                        Log.Write("MFA: duplicate token check is enabled.", LogCat.Info);

                    // Keying on code plus time step, e.g. 123456|42, lets the same digits recur in
                    // a later step without being refused.
                    string tokenString = token + "|" + matchedSlideNumber.ToString();

                    if (_tokenRegistry.TryGetValue(userId, out var tokens))
                    {
                        if (tokens.Contains(tokenString))
                        {
                            Log.Write("MFA: The specified 2FA token has already been used by this user account.", LogCat.Warning);
                            return false;
                        }
                        else
                        {
                            if (Security.MFADebugModeEnabled)
                                Log.Write("MFA: The specified 2FA token has not yet been used by this user account.", LogCat.Info);

                            tokens.Add(tokenString);
                        }
                    }
                    else
                    {
                        if (Security.MFADebugModeEnabled)
                            Log.Write("MFA: New 2FA token for this user account.", LogCat.Info);

                        // The first accepted code creates the user's list with a five-minute
                        // TimeSpan; later codes are appended to that same list without a new
                        // TimeSpan.
                        _tokenRegistry.Add(userId, new List<string>(), new TimeSpan(0, 5, 0));

                        _tokenRegistry[userId].Add(tokenString);
                    }
                }
            }

            return true;
        }
    }
}
