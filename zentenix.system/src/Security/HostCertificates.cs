/*
 * Finds unexpired certificates with private keys in the LocalMachine My, Root and TrustedPeople
 * stores, either all of them or those matching given host names. GetAllHostCertificates builds one
 * HostCertificates per distinct host: it strips an http or https prefix and classifies the name as
 * an IP address or a DNS name. Each scan then matches the subject CN, or else the DNS or IP lines
 * of the certificate extensions, against Hostname. Matches are accumulated in Certificates through
 * AddCertificate, and a host is returned only if at least one certificate was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using zentenix.log;

namespace zentenix.system.Security
{
    public class HostCertificates
    {
        public class HostCertificateInfo
        {
            public X509Certificate2 Certificate { get; set; }
            public string SubjectCN { get; set; }
            public StoreName Store { get; set; }
        }

        public enum HostTypeValue
        {
            Unmatched,
            IPAddress,
            DNSName
        }

        public string Hostname { get; set; }
        /// <summary>
        /// Defaults to IPAddress, so a caller that sets only Hostname before scanning gets
        /// IP-address matching of extension lines.
        /// </summary>
        public HostTypeValue HostType { get; set; } = HostTypeValue.IPAddress;
        public List<HostCertificateInfo> Certificates { get; set; }

        public static List<HostCertificates> GetAllHostCertificates(List<string> hostNames, bool checkSubjectHostname)
        {
            var results = new List<HostCertificates>();
            if (hostNames == null || hostNames.Count == 0 || !checkSubjectHostname)
            {
                var hostCerts = new HostCertificates();
                hostCerts.HostType = HostTypeValue.Unmatched;
                hostCerts.GetServerPrivateKeysFromStore(false);
                if (hostCerts.Certificates.Count > 0)
                    results.Add(hostCerts);
            }
            else
            {
                hostNames = hostNames.Distinct().ToList();
                foreach (var hostName in hostNames)
                {
                    var hostCerts = new HostCertificates();
                    hostCerts.Hostname = hostName;
                    if (hostCerts.Hostname.StartsWith("https://"))
                    {
                        hostCerts.Hostname = hostCerts.Hostname.Substring(8);
                    }
                    else if (hostCerts.Hostname.StartsWith("http://"))
                    {
                        hostCerts.Hostname = hostCerts.Hostname.Substring(7);
                    }
                    if (IPAddress.TryParse(hostCerts.Hostname, out var _))
                    {
                        hostCerts.HostType = HostTypeValue.IPAddress;
                    }
                    else
                    {
                        hostCerts.HostType = HostTypeValue.DNSName;
                    }
                    hostCerts.GetServerPrivateKeysFromStore(true);
                    if (hostCerts.Certificates.Count > 0)
                        results.Add(hostCerts);
                }
            }
            return results;
        }

        /// <summary>
        /// Skips an entry whose certificate is the very same object instance in the same store.
        /// Equal certificates held in different objects are still added.
        /// </summary>
        private void AddCertificate(X509Certificate2 certificate, string subjectName, StoreName storeName)
        {
            if (Certificates == null)
            {
                Certificates = new List<HostCertificateInfo>();
            }
            else
            {
                foreach (var cert in Certificates)
                {
                    if (object.ReferenceEquals(cert.Certificate, certificate) && cert.Store == storeName)
                        return;
                }
            }
            Certificates.Add(new HostCertificateInfo
            {
                Certificate = certificate,
                SubjectCN = subjectName,
                Store = storeName
            });
        }

        /// <summary>
        /// Retrieves the server private key from the store.
        /// </summary>
        /// <param name="checkSubjectHostname">True to check subject name against hostname. False to return any certificate.</param>
        public void GetServerPrivateKeysFromStore(bool checkSubjectHostname)
        {
            // Scans My, Root and TrustedPeople in that order and appends to any existing list, so
            // repeated calls keep earlier results. Hostname must be set when matching is
            // requested.
            if (checkSubjectHostname && string.IsNullOrWhiteSpace(Hostname))
            {
                throw new NullReferenceException("Hostname must be defined before scanning for certificates.");
            }
            GetServerPrivateKeysFromStore(StoreName.My, checkSubjectHostname);
            GetServerPrivateKeysFromStore(StoreName.Root, checkSubjectHostname);
            GetServerPrivateKeysFromStore(StoreName.TrustedPeople, checkSubjectHostname);
        }

        private void GetServerPrivateKeysFromStore(StoreName storeName, bool checkSubjectHostname)
        {
            // Opens the store without creating it; a missing store throws, which is logged below,
            // and the scan of the other stores continues.
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.OpenExistingOnly);
                if (Certificates == null)
                {
                    Certificates = new List<HostCertificateInfo>();
                }
                foreach (var certificate in store.Certificates)
                {
                    // Skips certificates not yet valid or already expired by local time, and those
                    // without a private key.
                    if (certificate.NotBefore > DateTime.Now || certificate.NotAfter < DateTime.Now)
                        continue;
                    if (!certificate.HasPrivateKey)
                        continue;

                    // Takes the text after the last "cn=" component found scanning from the end.
                    // Example: "CN=server01, O=Unit" splits into "CN=server01" and " O=Unit",
                    // giving "server01". Without any cn= component, CN stays the full subject
                    // string.
                    string CN = certificate.Subject;
                    var parts = CN.Split(',');
                    if (parts.Length > 0)
                    {
                        for (int i = parts.Length - 1; i >= 0; i--)
                        {
                            int pos = parts[i].IndexOf("cn=", StringComparison.InvariantCultureIgnoreCase);
                            if (pos >= 0)
                            {
                                CN = parts[i].Substring(pos + 3);
                                break;
                            }
                        }
                    }
                    if (!checkSubjectHostname)
                    {
                        AddCertificate(certificate, CN, storeName);
                        continue;
                    }
                    // A CN equal to Hostname, ignoring case, is enough; the extensions are checked
                    // only when it differs.
                    if (string.Equals(CN, Hostname, StringComparison.InvariantCultureIgnoreCase))
                    {
                        AddCertificate(certificate, CN, storeName);
                        continue;
                    }
                    foreach (var extension in certificate.Extensions)
                    {
                        var asnData = new AsnEncodedData(extension.Oid, extension.RawData);
                        // Each extension is formatted as multi-line text, and lines starting with
                        // "DNS Name=" or "IP Address=" are compared, ignoring case, against
                        // Hostname, depending on HostType. An Unmatched host type therefore
                        // matches no line.
                        var lines = asnData.Format(true).Split('\n');
                        bool found = false;
                        foreach (var line in lines)
                        {
                            if (!string.IsNullOrWhiteSpace(line))
                            {
                                try
                                {
                                    if (HostType == HostTypeValue.DNSName && line.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var dnsEntry = line.Substring("DNS Name=".Length).Trim();
                                        if (string.IsNullOrWhiteSpace(dnsEntry))
                                            continue;
                                        if (string.Compare(dnsEntry, Hostname, true) == 0)
                                        {
                                            AddCertificate(certificate, CN, storeName);
                                            found = true;
                                            break;
                                        }
                                    }
                                    else if (HostType == HostTypeValue.IPAddress && line.StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var ipAddress = line.Substring("IP Address=".Length).Trim();
                                        if (string.IsNullOrWhiteSpace(ipAddress))
                                            continue;
                                        if (string.Compare(ipAddress, Hostname, true) == 0)
                                        {
                                            AddCertificate(certificate, CN, storeName);
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                catch (Exception) { }
                            }
                        }
                        // Once one line matched, the remaining extensions are skipped so the
                        // certificate is added only once.
                        if (found) break;
                    }
                }
            }
            catch (Exception x)
            {
                // Any store-level error is logged and swallowed; the finally block still closes
                // the store.
                Log.WriteException("Exception reading certificates.", x);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
