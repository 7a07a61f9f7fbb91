/*
 * In-memory store of one-time passwords awaiting use, keyed by their Base64 text. A password is
 * redeemed at most once, because ValidateOTP removes a known entry whether it is valid or expired.
 * The events let a listener mirror additions and removals.
 */
using System;
using System.Collections.Concurrent;

using zentenix.system.Security;

namespace zentenix.lapsui.remote.common
{
    public static class OTPCache
    {
        public const int OTP_EXPIRY_TIME_MINS = 120;

        static readonly ConcurrentDictionary<string, OTPInfo> _otpCache = new ConcurrentDictionary<string, OTPInfo>();

        public delegate void OTPAddedEventHandler(byte[] otp, DateTime expiry);
        public static event OTPAddedEventHandler OTPAdded;

        public delegate void OTPRemovedEventHandler(byte[] otp);
        public static event OTPRemovedEventHandler OTPRemoved;

        public static void AddOTP(byte[] otp, DateTime expiryUTC)
        {
            // TryAdd ignores a password already present and keeps its first expiry, but the
            // OTPAdded event still fires.
            _otpCache.TryAdd(Encryption.BytesToBase64String(otp), new OTPInfo() { OTP = otp, OTPExpiry = expiryUTC });

            OTPAdded?.Invoke(otp, expiryUTC);
        }

        public static OTPValidationResult ValidateOTP(byte[] otp)
        {
            string key = Encryption.BytesToBase64String(otp);

            if (_otpCache.ContainsKey(key))
            {
                // If another thread removes the same key between the check and here, this caller
                // gets Unrecognised, so concurrent use of one password validates at most once.
                if (!_otpCache.TryRemove(key, out OTPInfo info))
                {
                    return OTPValidationResult.Unrecognised;
                }

                // Compared against UtcNow, so AddOTP must be given a UTC time. An entry expiring
                // at 12:00 UTC and checked at 12:01 UTC is Expired.
                if (info.OTPExpiry < DateTime.UtcNow)
                {
                    OTPRemoved?.Invoke(info.OTP);

                    return OTPValidationResult.Expired;
                }

                OTPRemoved?.Invoke(info.OTP);

                return OTPValidationResult.Validated;
            }

            return OTPValidationResult.Unrecognised;
        }

        private class OTPInfo
        {
            public byte[] OTP { get; set; }
            public DateTime OTPExpiry { get; set; }
        }

        public enum OTPValidationResult
        {
            Unrecognised,
            Expired,
            Validated,
            BadSource
        }
    }
}
