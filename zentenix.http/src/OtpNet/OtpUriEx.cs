namespace OtpNet
{
    using System;

    /// <summary>
    /// Represents the Key URI format. https://code.google.com/p/google-authenticator/wiki/KeyUriFormat
    /// </summary>
    public class OtpUriEx : OtpUri
    {
        /// <summary>
        /// Gets the file location or URI to association logo.
        /// </summary>
        public string Image { get; private set; }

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
        public OtpUriEx(OtpType schema, byte[] secret, string user, string issuer = null, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, long counter = 0)
            : base(schema, secret, user, issuer, algorithm, digits, period, counter)
        {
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
        public OtpUriEx(OtpType schema, string secret, string user, string issuer = null, OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, long counter = 0)
            : base(schema, secret, user, issuer, algorithm, digits, period, counter)
        {
        }

        /// <summary>
        /// Sets the location or URL of the association logo.
        /// </summary>
        /// <param name="imageUri">URL of the logo or location to the file.</param>
        public void SetImage(string imageUri)
        {
            // Null or whitespace here means no image parameter is emitted.
            this.Image = imageUri;
        }

        /// <summary>
        /// The URI as a string.
        /// </summary>
        /// <returns>The URI as a string.</returns>
        public override string ToString()
        {
            // The base string never ends in '&', so the image is joined with a leading '&'.
            var value = base.ToString();
            if (!string.IsNullOrWhiteSpace(this.Image))
            {
                // The image location is escaped so slashes and colons in a path or URL do not
                // break the query.
                value += "&image=" + Uri.EscapeDataString(this.Image);
            }

            return value;
        }
    }
}
