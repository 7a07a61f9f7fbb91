/*
 * Exposes three of Encryption's byte and string conversions as extension methods, each handing its
 * argument unchanged to the Encryption method of the same name.
 */
namespace zentenix.system.Security
{
    /// <summary>
    /// The extension forms of Encryption's conversions.
    /// </summary>
    public static class EncryptionExtensions
    {
        public static string BytesToBase64String(this byte[] byteArray) => Encryption.BytesToBase64String(byteArray);
        public static string BytesToString(this byte[] bd) => Encryption.BytesToString(bd);
        public static byte[] StringToBytes(this string sd) => Encryption.StringToBytes(sd);
    }
}
