/*
 * Turns a data contract object into an encrypted byte array and back, so both sides need the same
 * password and the same type T. SerializeAndEncrypt writes the object as XML into memory and
 * encrypts those bytes; DecryptAndDeserialize reverses the same steps in the opposite order.
 */
using System.IO;
using System.Runtime.Serialization;

using zentenix.system.Security;

namespace zentenix.lapsui.remote.common
{
    /// <summary>
    /// Data contract serialization inside an AES container keyed by a password (AESLib derives the key and adds the HMAC).
    /// </summary>
    public static class Serialization
    {
        public static byte[] SerializeAndEncrypt<T>(T data, string password)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(memoryStream, data);

                return AESLib.Encrypt(memoryStream.ToArray(), Encryption.StringToBytes(password), true);
            }
        }

        public static T DecryptAndDeserialize<T>(byte[] data, string password)
        {
            byte[] decrypted = AESLib.Decrypt(data, Encryption.StringToBytes(password), true);

            // A null result means the data failed decryption or verification; throwing here means
            // the serializer is never handed null.
            if (decrypted == null)
            {
                throw new InvalidDataException("Data could not be decrypted or verified.");
            }

            using (MemoryStream memoryStream = new MemoryStream(decrypted))
            {
                return (T)new DataContractSerializer(typeof(T)).ReadObject(memoryStream);
            }
        }
    }
}
