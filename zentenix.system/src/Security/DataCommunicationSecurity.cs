/*
 * Checks RSA signatures against the public key of an embedded X.509 certificate. ReadPublicKey
 * turns the PEM-style constant into raw certificate bytes. VerifyHashSignature loads those bytes
 * as a certificate, rejects it once its expiry has passed, then verifies the signature with SHA256
 * or SHA512. Every failure path, exceptions included, is logged and returns false.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using zentenix.log;

namespace zentenix.system.Security
{
    public static class DataCommunicationSecurity
    {
        // PUBLIC KEY - Used to verify signatures
        private const string PUBLIC_KEY = "-----BEGIN CERTIFICATE-----MIIEFDCCAvygAwIBAgIJANdDI1UF3gVIMA0GCSqGSIb3DQEBCwUAMIGeMQswCQYDVQQGEwJHQjEOMAwGA1UECAwFRGV2b24xETAPBgNVBAcMCFBseW1vdXRoMRswGQYDVQQKDBJJbnQ2NCBTb2Z0d2FyZSBMdGQxEjAQBgNVBAsMCUxpY2Vuc2luZzERMA8GA1UEAwwIT1ZFUkxBUFMxKDAmBgkqhkiG9w0BCQEWGXN1cHBvcnRAaW50NjRzb2Z0d2FyZS5jb20wHhcNMTkxMDIwMTQyOTQzWhcNMzkxMDE1MTQyOTQzWjCBnjELMAkGA1UEBhMCR0IxDjAMBgNVBAgMBURldm9uMREwDwYDVQQHDAhQbHltb3V0aDEbMBkGA1UECgwSSW50NjQgU29mdHdhcmUgTHRkMRIwEAYDVQQLDAlMaWNlbnNpbmcxETAPBgNVBAMMCE9WRVJMQVBTMSgwJgYJKoZIhvcNAQkBFhlzdXBwb3J0QGludDY0c29mdHdhcmUuY29tMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAylo3jHQpctThrckH+OSTNxD936tqtgciwQvOVNf412U/zjeLJrQASBGgRYJsBgfzrocvG26a6iRHK2dutfv4/kinPEBsh0MikFa+hZj6ETvBC8xFQ0sqSpdHv7PjFi5Yv2YL3YiirMUMXvu18en9fnm6IyebnHBeKbJBdLivBlPdDaC4kfIbdOMLMWZ96LKMprUsQo/nkdmbJ8ns9lt0FdipVgSW5eXhzVkKeUxd9nHq5QXs3+Fbdg+dXb2na3qZv5eIJvohA7y2+pSpTTOEpxWogGJo3pmbwNPiRvnGX7pv4uRI8dEGdG5oqEwQVyjHA8de9JQp6W0oo/WvOF4zNQIDAQABo1MwUTAdBgNVHQ4EFgQUe9N3Pvf/0Du/Fks+Jhzf+BpvE1swHwYDVR0jBBgwFoAUe9N3Pvf/0Du/Fks+Jhzf+BpvE1swDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOCAQEAUipYCwqGR9TFd4lgB+f+rp/SyYEaMf5bAkrnLBP/fBoVJRq5pDpjU/DSwURe7nSO9ZrWxYMtY3GGRq6F7TN30qF2ljJsq0EsYSBKHN12V0SRLqAUIbmUwgokQomCK55StykLi9IQNfhAA7HrDEgSibASzRX/TW4kzvC6tgjXBOawnOqveWLcCXYhtYvSPGStnc1gLMh2TDh8YWxK7MmQxCIrpFfGVOK0iX+zuTEpRYxkEQlsxcx6eEIOJhy9EG/eCVrcNyrhfBpv44Z2vW9zk4ut1amFe8KElkvzxpCrVmdiZOfIwJ3GLaZv/x4QkZ0/DRqS6fF5VFX1fd6y497lww==-----END CERTIFICATE-----";

        public static byte[] ReadPublicKey()
        {
            // Removing the certificate and public-key markers and any CRLFs leaves bare Base64,
            // which decodes to the certificate bytes that X509Certificate2 loads.
            string base64 = PUBLIC_KEY.Replace("-----BEGIN CERTIFICATE-----", "")
                                      .Replace("-----END CERTIFICATE-----", "")
                                      .Replace("-----BEGIN PUBLIC KEY-----", "")
                                      .Replace("-----END PUBLIC KEY-----", "")
                                      .Replace("\r\n", "");
            return System.Convert.FromBase64String(base64);
        }

        /// <summary>
        /// The enum names are passed to CryptoConfig as strings, so they must stay names it
        /// recognizes.
        /// </summary>
        public enum HashingAlgorithm { SHA256, SHA512 }

        public static bool VerifyHashSignature(byte[] hash, byte[] signature, HashingAlgorithm alg=HashingAlgorithm.SHA256)
        {          
            try
            {
                using (var cert = new X509Certificate2(ReadPublicKey()))
                {
                    // NotAfter is reported in local time, so it is converted to UTC before being
                    // compared with UtcNow.
                    DateTime expiresDate = cert.NotAfter;

                    if (expiresDate.ToUniversalTime() < DateTime.UtcNow)
                    {
                        Log.Write("Public Key has expired.", LogCat.Error);
                        return false;
                    }

                    // If the key isn't an RSACryptoServiceProvider, the cast throws, and the outer
                    // catch returns false.
                    using (var rsa = (RSACryptoServiceProvider)cert.PublicKey.Key)
                    {
                        if (rsa == null)
                        {
                            Log.Write("Failed to create crypto service provider which is required to verify your license.", LogCat.Error);
                            return false;
                        }
                        else
                        {
                            string sAlg = alg.ToString();
                            // The enum name doubles as the CryptoConfig name, so
                            // HashingAlgorithm.SHA256 maps to the SHA-256 object identifier.
                            string oid = CryptoConfig.MapNameToOID(sAlg);
                            Log.Write($"Verifying hash of {hash.Length} bytes using {sAlg} ({oid}).");
                            // VerifyData hashes its first argument with the named algorithm before
                            // checking, so the signature must have been made over these bytes as
                            // data, not as a finished digest.
                            bool retVal = rsa.VerifyData(hash, oid, signature);

                            if (retVal)
                            {
                                Log.Write("Hash signature verified.", LogCat.Success);
                            }
                            else
                            {
                                Log.Write("Could not verify hash signature.", LogCat.Error);
                            }

                            return retVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception verifying hash signature.", ex);
                return false;
            }
        }
    }
}
