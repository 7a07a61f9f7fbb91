/*
 * Produces random numbers and strings from the cryptographic generator in
 * System.Security.Cryptography. RandomDouble feeds RandomInteger, which feeds RandomString.
 */
using System;
using System.Security.Cryptography;

namespace zentenix.http.Security
{
    public static class RandomGenerator
    {
        /// <summary>
        /// The result is at least minValue and below maxValue, because RandomDouble is below 1;
        /// equal bounds return minValue. For example, (0, 10) with a draw of 0.37 gives floor(3.7)
        /// = 3.
        /// </summary>
        public static int RandomInteger(int minValue = int.MinValue, int maxValue = int.MaxValue)
        {
            if (minValue > maxValue)
            {
                throw new ArgumentOutOfRangeException();
            }

            return (int)Math.Floor(minValue + (maxValue - (double)minValue) * RandomDouble());
        }

        public static double RandomDouble()
        {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] tmp = new byte[4];
                rng.GetBytes(tmp);

                // Dividing a random 32-bit value by 2^32 gives a number in [0, 1).
                return BitConverter.ToUInt32(tmp, 0) / (1.0 + uint.MaxValue);
            }
        }

        public static string RandomString(int minLength, int maxLength, string validCharacters = null)
        {
            if (validCharacters == null || validCharacters.Length == 0)
            {
                validCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!£$%^&*(){}[]:@~;'#<>?,.|";
            }

            // Lengths below 1 become 1, and swapped bounds are reordered. When the bounds differ,
            // the length comes from RandomInteger, so it is at least minLength and below
            // maxLength; for example, (8, 12) yields 8 to 11 characters.
            if (minLength <= 0)
            {
                minLength = 1;
            }

            if (maxLength <= 0)
            {
                maxLength = 1;
            }

            if (minLength > maxLength)
            {
                int tmp = minLength;
                minLength = maxLength;
                maxLength = tmp;
            }

            int length = 0;
            if (minLength == maxLength)
            {
                length = minLength;
            }
            else
            {
                length = RandomInteger(minLength, maxLength);
            }

            string rVal = "";
            for (int i = 0; i < length; i++)
            {
                // Each index falls between 0 and Length - 1, so any character of the set can be
                // picked.
                rVal += validCharacters[RandomInteger(0, validCharacters.Length)];
            }

            return rVal;
        }
    }
}
