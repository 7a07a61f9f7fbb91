using zentenix.system.Data;
using zentenix.system.Security;
using System;
using System.Runtime.Serialization;

namespace zentenix.lapsui.remote.client.DataPackages
{
    [DataContract(Namespace = "", Name = "EDPP")]
    internal class EncryptedDataPackagePayload
    {
        [DataMember(EmitDefaultValue = true, IsRequired = true, Name = "Data")]
        public byte[] EncryptedData { get; set; }

        /// <summary>
        /// Signs the plaintext, then AES-encrypts the packed data and signature together. The
        /// readers expect data at index 0 and the signature at index 1.
        /// </summary>
        public void SetAESEncryptedData(string value, byte[] sharedSecret, string localPrivateKey)
        {
            var valueBytes = Encryption.StringToBytes(value);

            // Pack the data and signature into an IndexedBinaryObject in order to serialize the two byte arrays.
            var packableData = new IndexedBinaryObject();
            packableData.AddDataAtIndex(0, valueBytes); // Data

            // Sign the data with the local private key.
            var signature = PublicKeyInfrastructure.SignMessage(valueBytes, localPrivateKey);

            // Pack the signature.
            packableData.AddDataAtIndex(1, signature); // Signature

            byte[] dataToEncrypt = packableData.Pack();
            EncryptedData = AESLib.Encrypt(dataToEncrypt, sharedSecret, true);

        }

        /// <summary>
        /// Encrypts first and signs the ciphertext, leaving the pair unencrypted. The order differs
        /// from the AES path, and the readers verify what each setter signed.
        /// </summary>
        public void SetPublicKeyEncryptedData(byte[] byteValue, string remotePublicKey, string localPrivateKey)
        {
            // Encrypt the data.
            var encryptedData = PublicKeyInfrastructure.EncryptKey(byteValue, remotePublicKey);

            // Sign the encrypted data with the local private key.
            var signature = PublicKeyInfrastructure.SignMessage(encryptedData, localPrivateKey);

            // Pack the data and signature into an IndexedBinaryObject in order to serialize the two byte arrays.
            var packableData = new IndexedBinaryObject();
            packableData.AddDataAtIndex(0, encryptedData); // Data
            packableData.AddDataAtIndex(1, signature); // Signature

            EncryptedData = packableData.Pack();
        }

        public string GetAESEncryptedData(byte[] sharedSecret, string remotePublicKey)
        {
            var packableData = new IndexedBinaryObject();

            // Decryption must succeed before the packed pair can be read.
            var rawDecryptedData = AESLib.Decrypt(this.EncryptedData, sharedSecret, true);
            packableData.UnPack(rawDecryptedData);

            // Verify the digital signature using the public key.
            if (!string.IsNullOrWhiteSpace(remotePublicKey))
            {
                if (!PublicKeyInfrastructure.VerifySignature(packableData.GetDataAtIndex(0), packableData.GetDataAtIndex(1), remotePublicKey))
                {
                    throw new System.InvalidOperationException("Data could not be verified.");
                }
            }

            // Must use the string conversion paired with Encryption.StringToBytes in the setter.
            return packableData.GetDataAtIndex(0).BytesToString();
        }

        public byte[] GetPublicKeyEncryptedData(string remotePublicKey, string localPrivateKey)
        {
            var packableData = new IndexedBinaryObject();
            packableData.UnPack(EncryptedData);

            // Decryption happens before verification, so a decryption failure surfaces first.
            var data = PublicKeyInfrastructure.DecryptKey(packableData.GetDataAtIndex(0), localPrivateKey);

            // Verify the digital signature using the public key.
            if (!string.IsNullOrWhiteSpace(remotePublicKey))
            {
                // Verifies against the ciphertext at index 0, matching what
                // SetPublicKeyEncryptedData signed.
                if (!PublicKeyInfrastructure.VerifySignature(packableData.GetDataAtIndex(0), packableData.GetDataAtIndex(1), remotePublicKey))
                {
                    throw new System.InvalidOperationException("Data could not be verified.");
                }
            }

            return data;
        }
    }
}
