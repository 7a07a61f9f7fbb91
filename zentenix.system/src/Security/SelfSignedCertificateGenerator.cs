/*
 * Builds an X.509 v3 certificate with BouncyCastle and returns it as an X509Certificate2 that
 * carries its RSA private key. The public GenerateSelfSignedCertificate makes a fresh RSA pair
 * through GenerateIssuerKey and passes it to the private overload. That overload uses the same
 * pair as both subject key and signing key, sets a random serial, names, optional subject
 * alternative names and a validity window, signs with SHA-256 and RSA, then attaches the private
 * key through an RSACryptoServiceProvider. Each stage reports plain text to ProgressReport
 * subscribers.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using zentenix.system.ExtensionMethods;

namespace zentenix.system.Security
{
    public class SelfSignedCertificateGenerator
    {
        public delegate void ProgressReportHandler(string message);
        /// <summary>
        /// Raised on the calling thread while generation runs, once for each stage message.
        /// </summary>
        public event ProgressReportHandler ProgressReport;

        private void ReportProgress(string message)
        {
            // With no subscribers, the messages are simply dropped.
            if (ProgressReport != null)
                ProgressReport(message);
        }

        /// <summary>
        /// The message is a string.Format template, so literal braces in it must be doubled or
        /// Format throws.
        /// </summary>
        private void ReportProgress(string message, params object[] p)
        {
            ReportProgress(string.Format(message, p));
        }

        /// <summary>
        /// keyStrength is the RSA modulus size in bits. A larger size makes this step slower.
        /// </summary>
        public AsymmetricCipherKeyPair GenerateIssuerKey(int keyStrength)
        {
            ReportProgress("Generating an Issuer Key (this may take some time)...");

            var keyGenerationParameters = new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), keyStrength);
            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenerationParameters);
            var keyPair = keyPairGenerator.GenerateKeyPair();

            ReportProgress("Issuer Key generated.");

            return keyPair;
        }

        /// <summary>
        /// Builds a certificate with a newly generated key pair of keyStrength bits, 2048 by
        /// default, valid for certLifetimeMonths months, 24 by default. It returns a certificate
        /// that reports a private key.
        /// </summary>
        public X509Certificate2 GenerateSelfSignedCertificate(
            string commonName,
            string organization,
            string country,
            string issuerCommonName,
            string[] subjectAltNames,
            int keyStrength = 2048,
            int certLifetimeMonths = 24)
        {
            AsymmetricCipherKeyPair issuerkeyPair = GenerateIssuerKey(keyStrength);
            X509Certificate2 certificate = GenerateSelfSignedCertificate(commonName,
                organization,
                country,
                issuerCommonName,
                subjectAltNames,
                issuerkeyPair,
                keyStrength,
                certLifetimeMonths);
            // Under Mono about one RSA key in twenty does not stay with the certificate, here or when read
            // back from a store (Mono hands BoringSSL the key with a number led by a needless zero byte, which
            // it refuses): then a new key is made.
            return certificate.HasPrivateKey ? certificate : GenerateSelfSignedCertificate(commonName, organization, country, issuerCommonName, subjectAltNames, keyStrength, certLifetimeMonths);
        }

        /// <summary>
        /// CN is always set. O and C are added only when non-blank, in the order CN, O, C. For
        /// example, host, empty and US give CN=host,C=US.
        /// </summary>
        private X509Name GetX509Name(string commonName, string organization, string countryCode)
        {
            List<DerObjectIdentifier> attrs = new List<DerObjectIdentifier>();
            attrs.Add(X509Name.CN);
            if(!string.IsNullOrWhiteSpace(organization))
                attrs.Add(X509Name.O);
            if(!string.IsNullOrWhiteSpace(countryCode))
                attrs.Add(X509Name.C);

            var dict = new Dictionary<DerObjectIdentifier, string>();
            dict[X509Name.CN] = commonName;
            if(!string.IsNullOrWhiteSpace(organization))
                dict[X509Name.O] = organization;
            if(!string.IsNullOrWhiteSpace(countryCode))
                dict[X509Name.C] = countryCode;

            return new X509Name(attrs, dict);
        }

        private X509Certificate2 GenerateSelfSignedCertificate(string commonName,
            string organization,
            string country,
            string issuerCommonName,
            string[] subjectAltNames,
            AsymmetricCipherKeyPair issuerKey,
            int keyStrength = 2048,
            int certLifetimeMonths = 24)
        {
            ReportProgress("Generating Random Numbers...");
            SecureRandom random = new SecureRandom(new CryptoApiRandomGenerator());

            ReportProgress("Setting up Certificate Generator...");
            X509V3CertificateGenerator certificateGenerator = new X509V3CertificateGenerator();
            // The same pair both signs the certificate and supplies its public key, so the
            // certificate verifies against its own key.
            ISignatureFactory signatureFactory = new Asn1SignatureFactory(PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString(), issuerKey.Private, random);
            certificateGenerator.SetPublicKey(issuerKey.Public);

            //The Serial Number for the Certificate
            BigInteger serialNumber = BigIntegers.CreateRandomInRange(BigInteger.One, BigInteger.ValueOf(Int64.MaxValue), random);
            // The serial is drawn from 1 to Int64.MaxValue, so it is always positive and fits in
            // eight bytes.
            certificateGenerator.SetSerialNumber(serialNumber);

            //Issuer and Subject Name
            X509Name issuerDN = GetX509Name(issuerCommonName, organization, country);
            // The issuer and subject names share organization and country; only the common name
            // differs.
            X509Name subjectDN = GetX509Name(commonName, organization, country);

            ReportProgress("Issuer Distinguished Name: {0}", issuerDN.ToString());
            ReportProgress("Subject Distinguished Name: {0}", subjectDN.ToString());

            certificateGenerator.SetIssuerDN(issuerDN);
            certificateGenerator.SetSubjectDN(subjectDN);

            // A null or empty array adds no SAN extension. When present, the extension is marked
            // non-critical.
            if(subjectAltNames != null && subjectAltNames.Length > 0)
            {
                List<GeneralName> sanNames = new List<GeneralName>();
                foreach (var sanName in subjectAltNames)
                {
                    // Entries that IsIPAddress accepts become IP address entries, and every other
                    // entry is written as a DNS name.
                    if (sanName.IsIPAddress())
                    {
                        ReportProgress("Adding IP Address to SAN list: {0}", sanName);
                        sanNames.Add(new GeneralName(GeneralName.IPAddress, sanName));
                    }
                    else
                    {
                        ReportProgress("Adding DNS Address to SAN list: {0}", sanName);
                        sanNames.Add(new GeneralName(GeneralName.DnsName, sanName));
                    }
                }
                GeneralNames subjectAltName = new GeneralNames(sanNames.ToArray());
                certificateGenerator.AddExtension(X509Extensions.SubjectAlternativeName, false, subjectAltName);
            }
            //Valid For
            DateTime notBefore = DateTime.UtcNow.Date;
            // notBefore is midnight UTC of the current day, so the certificate is valid from the
            // start of today. AddMonths clamps the end date: day 31 plus one month lands on the
            // last day of a shorter month.
            DateTime notAfter = notBefore.AddMonths(certLifetimeMonths);

            certificateGenerator.SetNotBefore(notBefore);
            certificateGenerator.SetNotAfter(notAfter);

            // Because of .Date, the times printed are always 00:00:00.
            ReportProgress("Certificate Start Date: {0} {1:HH:mm:ss}", notBefore.ToShortDateString(), notBefore);
            ReportProgress("Certificate End Date:   {0} {1:HH:mm:ss}", notAfter.ToShortDateString(), notAfter);

            ReportProgress("Generating Certificate...");
            //Generating Certificate
            var issuerKeyPair = issuerKey;
            var newCert = certificateGenerator.Generate(signatureFactory);
            ReportProgress("Finished Generating Certificate. Prepping for use...");

            //Merge Into X509Certificate2
            var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(DotNetUtilities.ToX509Certificate(newCert).Export(System.Security.Cryptography.X509Certificates.X509ContentType.Cert));

            // The cast needs RsaPrivateCrtKeyParameters, which RsaKeyPairGenerator produces. Any
            // other key kind gives null here.
            var rsa = DotNetUtilities.ToRSA(issuerKeyPair.Private as RsaPrivateCrtKeyParameters);
            // A new GUID names the key container, so each certificate's key gets its own container
            // and does not overwrite another. The machine key store flag is not set here.
            var rsaCsp = new RSACryptoServiceProvider(new CspParameters()
            {
                KeyContainerName = Guid.NewGuid().ToString()
            });

            rsaCsp.ImportParameters(rsa.ExportParameters(includePrivateParameters: true));

            // CopyWithPrivateKey returns a new certificate, and the caller checks HasPrivateKey on
            // this returned instance.
            x509 = x509.CopyWithPrivateKey(rsaCsp);

            return x509;
        }
    }
}
