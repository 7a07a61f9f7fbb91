namespace OtpNet
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Represents the Key URI format. https://code.google.com/p/google-authenticator/wiki/KeyUriFormat
    /// </summary>
    public class OtpUri
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OtpUri"/> class.
        /// </summary>
        /// <param name="schema">The schema, TOTP or HOTP.</param>
        /// <param name="secret">The secret.</param>
        /// <param name="user">The username.</param>
        /// <param name="issuer">Optional issuer, or the service.</param>
        /// <param name="algorithm">The OTP hash algorithm.</param>
        /// <param name="digits">The number of digits of the OTP.</param>
        /// <param name="period">(Optional) The period, if the schema is TOTP.</param>
        /// <param name="counter">(Optional) The counter, if the schema is HOTP.</param>
        public OtpUri(OtpType schema, string secret, string user, string issuer = null, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, long counter = 0)
        {
            if (secret == null)
            {
                throw new ArgumentNullException(nameof(secret));
            }

            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // Zero digits passes this check; only negative counts are rejected.
            if (digits < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(digits));
            }

            Type = schema;
            Secret = secret;
            User = user;
            Issuer = issuer;
            Algorithm = algorithm;
            Digits = digits;
            // Only the field matching the schema is set; the other stays 0 and is never written to
            // the URI.
            switch (Type)
            {
                case OtpType.Totp:
                    Period = period;
                    break;
                case OtpType.Hotp:
                    Counter = counter;
                    break;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OtpUri"/> class.
        /// </summary>
        /// <param name="schema">The schema, TOTP or HOTP.</param>
        /// <param name="secret">The secret.</param>
        /// <param name="user">The username.</param>
        /// <param name="issuer">Optional issuer, or the service.</param>
        /// <param name="algorithm">The OTP hash algorithm.</param>
        /// <param name="digits">The number of digits of the OTP.</param>
        /// <param name="period">(Optional) The period, if the schema is TOTP.</param>
        /// <param name="counter">(Optional) The counter, if the schema is HOTP.</param>
        public OtpUri(OtpType schema, byte[] secret, string user, string issuer = null, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, long counter = 0)
            : this(schema, Base32Encoding.ToString(secret), user, issuer, algorithm, digits, period, counter)
        {
        }

        /// <summary>
        /// Gets the schema.
        /// </summary>
        /// <value>TOTP or HOTP.</value>
        public OtpType Type { get; private set; }

        /// <summary>
        /// Gets the secret.
        /// </summary>
        public string Secret { get; private set; }

        /// <summary>
        /// Gets the username.
        /// </summary>
        public string User { get; private set; }

        /// <summary>
        /// Gets the issuer, or service.
        /// </summary>
        public string Issuer { get; private set; }

        /// <summary>
        /// Gets the OTP hash algorithm.
        /// </summary>
        public OtpHashMode Algorithm { get; private set; }

        /// <summary>
        /// Gets the number of digits.
        /// </summary>
        public int Digits { get; private set; }

        /// <summary>
        /// Gets the period, if the schema is TOTP.
        /// </summary>
        public int Period { get; private set; }

        /// <summary>
        /// Gets the counter, if the schema is HOTP.
        /// </summary>
        public long Counter { get; private set; }

        /// <summary>
        /// The URI as a <see cref="Uri"/>.
        /// </summary>
        /// <returns>The URI as an <see cref="Uri"/>.</returns>
        public Uri ToUri()
        {
            // ToString is virtual, so a subclass's extra parameters also end up in the Uri.
            return new Uri(this.ToString());
        }

        /// <summary>
        /// The URI as a string.
        /// </summary>
        /// <returns>The URI as a string.</returns>
        public override string ToString()
        {
            // secret, algorithm and digits are always added, so the loop below always leaves a
            // trailing '&' to remove.
            var parameters = new Dictionary<string, string>
            {
                { "secret", this.Secret.TrimEnd('=') }, // 'secret' should not contain padding characters.
            };
            // Issuer goes both into the label prefix and into the query; whitespace-only issuers
            // are left out of both.
            if (!string.IsNullOrWhiteSpace(Issuer))
            {
                parameters.Add("issuer", Uri.EscapeDataString(Issuer));
            }

            // Enum names are upper-cased, e.g. Sha1 becomes SHA1.
            parameters.Add("algorithm", this.Algorithm.ToString().ToUpper());
            parameters.Add("digits", this.Digits.ToString());
            switch (this.Type)
            {
                case OtpType.Totp:
                    parameters.Add("period", this.Period.ToString());
                    break;
                case OtpType.Hotp:
                    parameters.Add("counter", this.Counter.ToString());
                    break;
            }

            var sb = new StringBuilder("otpauth://");
            sb.Append(this.Type.ToString().ToLowerInvariant());
            sb.Append("/");
            if (!string.IsNullOrWhiteSpace(Issuer))
            {
                sb.Append(Uri.EscapeDataString(Issuer));
                sb.Append(":");
            }

            // User is escaped, but the secret above is not, since a Base32 string without padding
            // needs no escaping.
            sb.Append(Uri.EscapeDataString(User));
            sb.Append("?");
            foreach (var p in parameters)
            {
                sb.Append(p.Key);
                sb.Append("=");
                sb.Append(p.Value);
                sb.Append("&");
            }

            // Drops the final '&' added by the loop.
            sb.Remove(sb.Length - 1, 1);
            return sb.ToString();
        }
    }
}
