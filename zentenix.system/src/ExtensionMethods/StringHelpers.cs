using System;
using System.Net.Http;
using System.Security.Cryptography;
using zentenix.system.Security;

namespace zentenix.system.ExtensionMethods
{
    public static class StringHelpers
    {
        /// <summary>
        /// Tests if any string is null, zero length, or whitespace.
        /// </summary>
        /// <param name="strings">Strings to test.</param>
        /// <returns>True if any string is null,
        /// zero length, or whitespace; otherwise false.</returns>
        public static bool AnyStringIsNullOrWhitespace(params string[] strings)
        {
            // An empty array throws just as null does, so a call with no arguments never returns
            // true or false.
            if ((strings == null) || (strings.Length == 0))
            {
                throw new ArgumentNullException(nameof(strings));
            }

            foreach (string s in strings)
            {
                // Returns on the first blank string; later entries are not examined.
                if (string.IsNullOrWhiteSpace(s))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests if all strings are null, zero length, or whitespace.
        /// </summary>
        /// <param name="strings">Strings to test.</param>
        /// <returns>True if all strings are null,
        /// zero length, or whitespace; otherwise false.</returns>
        public static bool AllStringsAreNullOrWhitespace(params string[] strings)
        {
            // An empty array throws here as well, rather than being treated as vacuously
            // all-blank.
            if ((strings == null) || (strings.Length == 0))
            {
                throw new ArgumentNullException(nameof(strings));
            }

            foreach (string s in strings)
            {
                // The first non-blank string ends the scan with false.
                if (!string.IsNullOrWhiteSpace(s))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Create a random Base 64 string of a specified
        /// number of characters.
        /// </summary>
        /// <param name="length">Length of the Base 64 encoded string.</param>
        /// <returns>Random Base 64 encoded string.</returns>
        public static string RandomBase64String(int length)
        {
            if (length <= 0)
            {
                throw new ArgumentOutOfRangeException("length", "Length must be greater than zero.");
            }

            // The argument is passed to GenerateSalt as a byte count, so the encoded result is
            // about four thirds of it, rounded up to a multiple of four: a length of 16 gives 24
            // characters.
            return Convert.ToBase64String(Encryption.GenerateSalt(length));
        }
    }
}
