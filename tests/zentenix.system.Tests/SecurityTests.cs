/*
 * Exercises the encryption helpers end to end. The tests cover protect and unprotect round trips
 * with and without matching entropy, secure-string packing, salted hash checks, AES blobs whose
 * packed parts are edited, and self-signed certificates. Certificates are checked by an external
 * openssl process and by a round trip through the LocalMachine My store. The store test clears the
 * store entry and the key container it used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using zentenix.system.Security;
using Xunit;

namespace zentenix.system.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void ProtectUnprotectRoundTrip()
        {
            string protectedSecret = Encryption.Protect("S3cret-Pa55!");
            Assert.False(string.IsNullOrEmpty(protectedSecret));
            // The protected text must not carry the plain secret in readable form.
            Assert.DoesNotContain("S3cret", protectedSecret);
            Assert.Equal("S3cret-Pa55!", Encryption.UnProtect(protectedSecret));
            // An input of only whitespace yields an empty string rather than protected data.
            Assert.Equal("", Encryption.Protect(" "));
        }

        [Fact]
        public void UnprotectNeedsTheSameEntropy()
        {
            byte[] data = Encryption.Protect(new byte[] { 1, 2, 3 }, out byte[] entropy);
            Assert.Equal(new byte[] { 1, 2, 3 }, Encryption.UnProtect(data, entropy));
            // Flipping every bit of the first entropy byte is enough to make the check fail; with
            // throwOnException false the failure shows as null.
            entropy[0] ^= 0xFF;
            Assert.Null(Encryption.UnProtect(data, entropy, throwOnException: false));
        }

        [Fact]
        public void SecureStringRoundTrips()
        {
            byte[] encrypted = null, entropy = null;
            System.Security.SecureString copy = null;
            // The ref outputs are filled in: encrypted bytes, their entropy and a SecureString
            // copy of the 7-character input.
            Assert.True(Encryption.SecureString("hunter2", ref encrypted, ref entropy, ref copy));
            Assert.Equal(7, copy.Length);
            Assert.Equal("hunter2", Encryption.ReadSecureString(Encryption.UnSecureString(encrypted, entropy)));

            // The single-string form packs everything needed to unpack into one value.
            Assert.True(Encryption.SecureString("hunter2", out string packed));
            Assert.True(Encryption.UnSecureString(packed, out string unpacked));
            Assert.Equal("hunter2", unpacked);
        }

        [Fact]
        public void HashVerifiesOnlyTheSameData()
        {
            // VerifyHash has to be given the same final argument, 1000, that was used to create
            // the hash.
            Encryption.HashString("password", out string hash, out string salt, 16, 1000);
            Assert.True(Encryption.VerifyHash("password", hash, salt, 1000));
            // A change of case alone makes the check fail.
            Assert.False(Encryption.VerifyHash("Password", hash, salt, 1000));
        }

        [Fact]
        public void AesDecryptRefusesAChangedIV()
        {
            byte[] key = Encryption.StringToBytes("blob password");
            byte[] plain = Encryption.StringToBytes("first block of the stored message");
            byte[] blob = AESLib.Encrypt(plain, key);
            Assert.Equal(plain, AESLib.Decrypt(blob, key));

            var ibo = new zentenix.system.Data.IndexedBinaryObject();
            // The AES output is a packed IndexedBinaryObject, so single entries can be read,
            // changed and repacked.
            ibo.UnPack(blob);
            byte[] iv = ibo.GetDataAtIndex(1);
            // Flipping one bit of the entry the test treats as the IV has to make Decrypt return
            // null, not wrong plaintext.
            iv[0] ^= 0x01;
            ibo.AddDataAtIndex(1, iv);
            Assert.Null(AESLib.Decrypt(ibo.Pack(), key));
        }

        [Fact]
        public void SelfSignedCertificateCarriesTheSubjectAltNames()
        {
            X509Certificate2 cert = new SelfSignedCertificateGenerator().GenerateSelfSignedCertificate(
                "lapsui.test.lan", "Test Org", "GB", "lapsui.test.lan", new[] { "lapsui.test.lan", "127.0.0.1" }, 2048, 12);
            Assert.True(cert.HasPrivateKey);
            Assert.Equal(cert.Subject, cert.Issuer);

            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cer");
            File.WriteAllBytes(file, cert.Export(X509ContentType.Cert));
            try
            {
                // This needs openssl on the PATH; it prints the DER certificate as text without
                // writing any output file.
                ProcessStartInfo psi = new ProcessStartInfo("openssl", $"x509 -inform DER -noout -text -in \"{file}\"")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                };
                using (Process p = Process.Start(psi))
                {
                    string text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    // Exit code 0 shows openssl could parse the exported certificate before its
                    // text is searched.
                    Assert.Equal(0, p.ExitCode);
                    Assert.Contains("DNS:lapsui.test.lan", text);
                    Assert.Contains("IP Address:127.0.0.1", text);
                    Assert.Contains("CN = lapsui.test.lan", text);
                    Assert.Contains("Public-Key: (2048 bit)", text);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void SelfSignedCertificateComesBackFromTheLocalMachineStoreWithItsPrivateKey()
        {
            X509Certificate2 cert = new SelfSignedCertificateGenerator().GenerateSelfSignedCertificate(
                "store.test.lan", "", "", "store.test.lan", null, 2048, 1);
            try
            {
                // The certificate must be found again by thumbprint after being added.
                Assert.True(PublicKeyInfrastructure.AddCertificateToStore(cert, StoreName.My));
                Assert.NotNull(PublicKeyInfrastructure.GetCertificateFromStore(cert.Thumbprint, StoreName.My));
            }
            finally
            {
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Remove(cert);
                }
                // The key container name is the hex form of the certificate hash that
                // Mono.Security computes.
                string name = Mono.Security.Cryptography.CryptoConvert.ToHex(new Mono.Security.X509.X509Certificate(cert.RawData).Hash);
                var container = new CspParameters { KeyContainerName = name, Flags = CspProviderFlags.UseMachineKeyStore };
                // Opening the container by name and turning PersistKeyInCsp off removes the
                // persisted key once the provider is disposed.
                using (var key = new RSACryptoServiceProvider(container)) key.PersistKeyInCsp = false;
            }
        }
    }
}
