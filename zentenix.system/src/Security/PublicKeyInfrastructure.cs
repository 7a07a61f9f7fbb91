/*
 * Provides RSA key work and certificate-store lookups, with keys passed around as PEM text.
 * GenerateKeyPair makes a BouncyCastle RSA pair and writes both halves through KeyToPem. Every
 * encrypt, decrypt, sign and verify call parses its PEM again through PemToPublicKey or
 * PemToPrivateKey, and the string overloads convert through the Encryption helpers and Base64. The
 * certificate helpers strip PEM armour down to Base64 to load an X509Certificate2. The store
 * methods search LocalMachine stores by subject or thumbprint, and adding a certificate also
 * copies its RSA key into the machine key store.
 */
using zentenix.system.ExtensionMethods;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace zentenix.system.Security
{
    public static class PublicKeyInfrastructure
    {
        /// <summary>
        /// Applies to keys from GenerateKeyPair: a 4096-bit modulus is 512 bytes, so EncryptKey can
        /// take at most 512 - 11 = 501 bytes of input with these keys.
        /// </summary>
        internal const int RSA_KEY_SIZE = 4096;

        public static void GenerateKeyPair(out string privateKey, out string publicKey)
        {
            privateKey = null;
            publicKey = null;

            // CryptoApiRandomGenerator draws from the platform's cryptographic random number
            // generator, so key material does not come from a predictable seed.
            KeyGenerationParameters keyGenerationParameters = new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), RSA_KEY_SIZE);
            RsaKeyPairGenerator rsaKeyPairGenerator = new RsaKeyPairGenerator();
            rsaKeyPairGenerator.Init(keyGenerationParameters);

            AsymmetricCipherKeyPair keyPair = rsaKeyPairGenerator.GenerateKeyPair();

            privateKey = KeyToPem(keyPair.Private);
            publicKey = KeyToPem(keyPair.Public);
        }

        /// <summary>
        /// Reads the private PEM as a key pair and writes only its public half, so the result
        /// matches what GenerateKeyPair returned as publicKey.
        /// </summary>
        public static string NewPublicKey(string privateKey)
        {
            AsymmetricCipherKeyPair cipherKeyPair = PemToPrivateKey(privateKey);
            return KeyToPem(cipherKeyPair.Public);
        }

        /// <summary>
        /// PemWriter writes a private RSA key as an RSA PRIVATE KEY block and a public key as a
        /// PUBLIC KEY block. These are the forms the two PemTo methods read back.
        /// </summary>
        private static string KeyToPem(AsymmetricKeyParameter key)
        {
            using (var stringWriter = new StringWriter())
            {
                var pemWriter = new PemWriter(stringWriter);
                pemWriter.WriteObject(key);
                pemWriter.Writer.Flush();
                return stringWriter.ToString();
            }
        }

        /// <summary>
        /// ReadObject returns null when no PEM block is found. A private-key PEM yields a key pair,
        /// and the cast throws on it, so only public-key PEM belongs here.
        /// </summary>
        private static AsymmetricKeyParameter PemToPublicKey(string pem)
        {
            using (var stringReader = new StringReader(pem))
                return (AsymmetricKeyParameter)new PemReader(stringReader).ReadObject();
        }

        /// <summary>
        /// The cast requires a PEM that PemReader returns as a whole key pair, such as the RSA
        /// PRIVATE KEY block that KeyToPem writes.
        /// </summary>
        private static AsymmetricCipherKeyPair PemToPrivateKey(string pem)
        {
            using (var stringReader = new StringReader(pem))
                return (AsymmetricCipherKeyPair)new PemReader(stringReader).ReadObject();
        }

        /// <summary>
        /// Strips headers a PEM file.
        /// </summary>
        public static string StripPem(string pem)
        {
            // Removes only the PUBLIC KEY and CERTIFICATE armour lines, then every line break and
            // space. For example, BEGIN CERTIFICATE, CRLF, MIIB..., CRLF, END CERTIFICATE becomes
            // just MIIB.... Text that is already bare Base64 comes through unchanged.
            return pem.Replace("-----BEGIN PUBLIC KEY-----", string.Empty, false).Replace("-----BEGIN CERTIFICATE-----", string.Empty, false)
            .Replace("-----END PUBLIC KEY-----", string.Empty, false).Replace("-----END CERTIFICATE-----", string.Empty, false)
            .Replace("\n", string.Empty).Replace("\r", string.Empty).Replace(" ", string.Empty);
        }

        /// <summary>
        /// Converts a PEM (Public Key) String into a X509Certificate2 if possible.
        /// </summary>
        public static X509Certificate2 PemToX509Certificate(string pem)
        {
            // Any failure, such as invalid Base64 or bytes that are not a certificate, gives null
            // instead of an exception. A bare public key body therefore returns null here.
            try
            {
                pem = StripPem(pem);
                byte[] bytes = Convert.FromBase64String(pem);
                return new X509Certificate2(bytes);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns stripped PEM, thumbprint, and expiry date if pem is a valid public key.
        /// Note: Currently only valid if the pem has a valid X509 certificate.
        /// Returns false and sets out parameters to null if pem is invalid.
        /// </summary>
        public static bool VerifyPemAndExtractDetails(string pem, out string verifiedAndStrippedPem, out string thumbprint, out DateTime? expiryDate)
        {
            verifiedAndStrippedPem = null;
            thumbprint = null;
            expiryDate = null;

            try
            {
                // The stripped text is stripped again inside PemToX509Certificate, which changes
                // nothing, so the Base64 returned is exactly what was loaded.
                string stripped = StripPem(pem);
                X509Certificate2 cert = PemToX509Certificate(stripped);

                if (cert == null) return false;

                verifiedAndStrippedPem = stripped;
                thumbprint = cert.Thumbprint;
                expiryDate = cert.NotAfter;

                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Converts a X509Certificate2 to a PEM string.
        /// </summary>
        public static string X509Certificate2ToPem(X509Certificate2 cert, bool includeHeaderAndFooter = false)
        {
            if (cert == null)
                throw new ArgumentNullException("cert");
            // With headers, the Base64 is wrapped at 76 characters per line. Without them, it is
            // one line with no breaks, the same shape StripPem produces, so it loads back through
            // PemToX509Certificate.
            if (includeHeaderAndFooter)
            {
                var builder = new StringBuilder();
                builder.AppendLine("-----BEGIN CERTIFICATE-----");
                builder.AppendLine(Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
                builder.AppendLine("-----END CERTIFICATE-----");
                return builder.ToString();
            }
            else
            {
                return Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.None);
            }
        }

        /// <summary>
        /// Pairs with the string overload of DecryptKey, which reverses each step: Base64 back to
        /// bytes, then Encryption.BytesToString.
        /// </summary>
        public static string EncryptKey(string key, string publicKey)
        {
            return Encryption.BytesToBase64String(EncryptKey(Encryption.StringToBytes(key), publicKey));
        }

        public static byte[] EncryptKey(byte[] key, string publicKey)
        {
            // PKCS#1 v1.5 padding in a single ProcessBlock call. The whole input must fit in one
            // block of modulus length minus 11 bytes, and longer input throws.
            Pkcs1Encoding eng = new Pkcs1Encoding(new RsaEngine());
            AsymmetricKeyParameter publickeyp = PemToPublicKey(publicKey);
            eng.Init(true, publickeyp);
            return eng.ProcessBlock(key, 0, key.Length);
        }

        public static string DecryptKey(string base64EncryptedKey, string privateKey)
        {
            return Encryption.BytesToString(DecryptKey(Encryption.Base64StringToBytes(base64EncryptedKey), privateKey));
        }

        public static byte[] DecryptKey(byte[] encryptedKey, string privateKey)
        {
            Pkcs1Encoding eng = new Pkcs1Encoding(new RsaEngine());
            // A padding check that fails on decryption throws rather than returning bytes.
            AsymmetricCipherKeyPair ackp = PemToPrivateKey(privateKey);
            eng.Init(false, ackp.Private);
            return eng.ProcessBlock(encryptedKey, 0, encryptedKey.Length);
        }

        /// <summary>
        /// A verifier must turn the message into bytes with the same Encryption.StringToBytes; the
        /// string overload of VerifySignature does this.
        /// </summary>
        public static string SignMessage(string message, string privateKey)
        {
            return Encryption.BytesToBase64String(SignMessage(Encryption.StringToBytes(message), privateKey));
        }

        public static byte[] SignMessage(byte[] message, string privateKey)
        {
            return signMessageRSA(message, privateKey);
        }

        /// <summary>
        /// VerifySignature with params messages combines the parts the same way. The parts must
        /// therefore be given in the same order on both sides.
        /// </summary>
        public static byte[] SignMessages(string privateKey, params byte[][] messages)
        {
            return SignMessage(messages.CombineByteArrays(), privateKey);
        }

        private static byte[] signMessageRSA(byte[] message, string privateKey)
        {
            // Parsing the PEM first means a non-RSA private key fails at this cast before any
            // signing starts.
            RsaKeyParameters privkeyp = (RsaKeyParameters)PemToPrivateKey(privateKey).Private;
            // SHA-256 digest with a PKCS#1 v1.5 RSA signature, the same algorithm name that
            // VerifySignature uses.
            ISigner signer = SignerUtilities.GetSigner("SHA-256withRSA");
            signer.Init(true, privkeyp);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// Invalid Base64 in the signature, like any other failure, gives false instead of an
        /// exception.
        /// </summary>
        public static bool VerifySignature(string message, string base64Signature, string publicKey)
        {
            try
            {
                byte[] utf16Data = Encryption.StringToBytes(message);
                byte[] signatureData = Encryption.Base64StringToBytes(base64Signature);

                return VerifySignature(utf16Data, signatureData, publicKey);
            }
            catch(Exception) { return false; }
        }

        public static bool VerifySignature(byte[] messageBytes, byte[] signatureBytes, string publicKey)
        {
            try
            {
                ISigner signer = SignerUtilities.GetSigner("SHA-256withRSA");
                // A private-key PEM makes PemToPublicKey throw, and the catch turns that into
                // false, which is indistinguishable from a bad signature.
                signer.Init(false, PemToPublicKey(publicKey));
                signer.BlockUpdate(messageBytes, 0, messageBytes.Length);
                return signer.VerifySignature(signatureBytes);
            }
            catch (Exception) { return false; }
        }

        public static bool VerifySignature(byte[] signatureBytes, string publicKey, params byte[][] messages)
        {
            return VerifySignature(messages.CombineByteArrays(), signatureBytes, publicKey);
        }

        /// <summary>
        /// Iterates the Local Machine "Personal" and "Trusted Root Certification Authority" Certificate Stores to 
        /// find any certificate with a private key whose Subject matches the string URL of the server.
        /// </summary>
        public static IReadOnlyDictionary<string, List<X509Certificate2>> GetServerPrivateKeysFromStore(IReadOnlyList<string> serverAddresses)
        {
            // Keys are the addresses exactly as given. A repeated address makes Add throw
            // ArgumentException, and an address with no match maps to an empty list.
            Dictionary<string, List<X509Certificate2>> results = new Dictionary<string, List<X509Certificate2>>();
            
            foreach (string server in serverAddresses)
            {
                List<X509Certificate2> certs = new List<X509Certificate2>();

                certs.AddRange(GetServerPrivateKeysFromStore(server));

                results.Add(server, certs);
            }

            return results;
        }

        /// <summary>
        /// Iterates the Local Machine "Personal" and "Trusted Root Certification Authority" Certificate Stores to 
        /// find any certificate with a private key whose Subject matches the string URL of the server.
        /// </summary>
        public static IReadOnlyList<X509Certificate2> GetServerPrivateKeysFromStore(string serverAddress)
        {
            List<X509Certificate2> results = new List<X509Certificate2>();
            // Root is searched before My, so Root matches come first in the list. A certificate
            // present in both stores appears twice.
            results.AddRange(GetServerPrivateKeysFromStore(serverAddress, StoreName.Root));
            results.AddRange(GetServerPrivateKeysFromStore(serverAddress, StoreName.My));
            return results;
        }

        public static IReadOnlyList<X509Certificate2> GetServerPrivateKeysFromStore(string serverAddress, StoreName storeName)
        {
            X509Store localMachineStore = new X509Store(storeName, StoreLocation.LocalMachine);
            localMachineStore.Open(OpenFlags.ReadOnly);

            List<X509Certificate2> matched = new List<X509Certificate2>();

            foreach (X509Certificate2 cert in localMachineStore.Certificates)
            {
                // Subject is the full distinguished name, such as CN=host, O=Org. serverAddress
                // must equal that whole text, ignoring case; a bare host name does not match.
                if (cert.HasPrivateKey && string.Compare(cert.Subject, serverAddress, ignoreCase: true) == 0)
                {
                    matched.Add(cert);
                }
            }

            return matched;
        }

        /// <summary>
        /// Returns the first certificate whose thumbprint matches ignoring case, or null. With
        /// mustHaveAPrivateKey, a match that lacks a key is skipped rather than returned.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStore(string thumbprint, StoreName storeName, bool mustHaveAPrivateKey = true)
        {
            X509Store localMachineStore = new X509Store(storeName, StoreLocation.LocalMachine);
            localMachineStore.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 cert in localMachineStore.Certificates)
            {
                if(mustHaveAPrivateKey && !cert.HasPrivateKey)
                    continue;

                if (string.Equals(cert.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return cert;
                }
            }

            return null;
        }

        /// <summary>
        /// This is an iterator, so the store opens only when enumeration starts, and DateTime.Now
        /// is read again for each certificate. NotBefore and NotAfter are local times, which
        /// matches DateTime.Now.
        /// </summary>
        public static IEnumerable<X509Certificate2> GetAllCertificatesFromStore(StoreName storeName, bool mustHaveAPrivateKey = true, bool checkValidity = true)
        {
            X509Store localMachineStore = new X509Store(storeName, StoreLocation.LocalMachine);
            localMachineStore.Open(OpenFlags.ReadOnly);

            foreach (X509Certificate2 cert in localMachineStore.Certificates)
            {
                if (mustHaveAPrivateKey && !cert.HasPrivateKey)
                    continue;

                if(checkValidity && (cert.NotBefore > DateTime.Now || cert.NotAfter < DateTime.Now))
                    continue;

                yield return cert;
            }
        }

        public static bool AddCertificateToStore(X509Certificate2 certificate, StoreName storeName)
        {
            X509Store localMachineStore = new X509Store(storeName, StoreLocation.LocalMachine);
            localMachineStore.Open(OpenFlags.ReadWrite);

            // An existing thumbprint returns true at once, without adding the certificate or
            // copying its key again.
            foreach (X509Certificate2 cert in localMachineStore.Certificates)
            {
                if (string.Equals(cert.Thumbprint, certificate.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            try
            {
                localMachineStore.Add(certificate);
                // The key is copied only after Add succeeds. If the copy throws, the certificate
                // stays in the store while the method still logs and returns false.
                KeepPrivateKeyForLocalMachineStore(certificate);
                return true;
            }
            catch (Exception ex)
            {
                log.Log.WriteException($"Exception adding certificate with thumbprint {certificate.Thumbprint} to store {storeName}.", ex);
                return false;
            }
        }

        /// <summary>
        /// Mono's X509Store keeps only the certificate, and gives one read back the private key kept
        /// in the machine key store under the certificate's hash (of its signed part) in hex, so the
        /// key is kept there, as Windows keeps the key with a certificate added to a Local Computer store.
        /// </summary>
        public static void KeepPrivateKeyForLocalMachineStore(X509Certificate2 certificate)
        {
            // Only RSA keys are copied, and any other key leaves the machine key store untouched.
            // The container is named by the hex of the certificate's hash, which is where the
            // summary says Mono looks for the key.
            if (certificate.HasPrivateKey && certificate.PrivateKey is RSA rsa)
            {
                string container = Mono.Security.Cryptography.CryptoConvert.ToHex(new Mono.Security.X509.X509Certificate(certificate.RawData).Hash);
                using (var csp = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseMachineKeyStore }))
                {
                    csp.ImportParameters(rsa.ExportParameters(true));
                    // Setting PersistKeyInCsp before the using block disposes csp keeps the
                    // imported key in the container after disposal.
                    csp.PersistKeyInCsp = true;
                }
            }
        }
    }
}
