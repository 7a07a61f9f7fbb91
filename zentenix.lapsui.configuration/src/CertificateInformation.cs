/*
 * Describes where a certificate comes from (a file path, or a store entry matched by subject or
 * thumbprint) and carries an optional password in protected form. The class converts itself to XML
 * and back with DataContractSerializer. Serialize embeds the exported certificate bytes when no
 * private key is held. Deserialize then rebuilds the live certificate from the password, the
 * embedded bytes or the identifier, in that order of preference. LoadAsPrivateKey and
 * LoadAsPublicKey choose the file or store loader from CertificateIdentifierType, and both put
 * their result in Certificate. SetPassword writes the protected password and ReadPassword reads it
 * back.
 */
using zentenix.log;
using zentenix.system.Security;
using zentenix.system.Data;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace zentenix.lapsui.configuration
{
    [DataContract]
    public class CertificateInformation : IDisposable
    {
        /// <summary>
        /// Selects how CertificateIdentifier is read: as a whole subject string or a thumbprint to
        /// match in the store, or as a file path.
        /// </summary>
        public enum CertificateIdentifierTypes
        {
            Subject,
            Thumbprint,
            Filename
        }

        [DataMember]
        public string CertificateIdentifier { get; set; }

        [DataMember]
        public CertificateIdentifierTypes CertificateIdentifierType { get; set; } = CertificateIdentifierTypes.Thumbprint;

        /// <summary>
        /// Holds the packed output of SetPassword, not the plain text, and its serialized element
        /// is named p. A null value makes Deserialize load only the public certificate.
        /// </summary>
        [DataMember(Name = "p")]
        public byte[] CertificatePassword { get; set; }

        /// <summary>
        /// Filled by Serialize when Certificate has no private key, so the XML carries the
        /// certificate itself and Deserialize can rebuild it without the file or store.
        /// </summary>
        [DataMember]
        public byte[] PublicKeyData { get; set; }

        /// <summary>
        /// Has no DataMember attribute, so it is never written to or read from the XML; Deserialize
        /// and the Load methods fill it.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        [DataMember]
        public StoreLocation CertificateStoreLocation { get; set; } = StoreLocation.LocalMachine;

        [DataMember]
        public StoreName CertificateStoreName { get; set; } = StoreName.Root;

        public CertificateInformation()
        {
        }

        /// <summary>
        /// Copies the settings of a deserialized instance into this one. If deserialization fails
        /// and returns null, every property keeps its default, and a blank string throws from
        /// Deserialize.
        /// </summary>
        public CertificateInformation(string serializedData)
        {
            using (CertificateInformation cin = Deserialize(serializedData))
            {
                if (cin == null)
                {
                    return;
                }

                CertificateIdentifierType = cin.CertificateIdentifierType;
                CertificateIdentifier = cin.CertificateIdentifier;
                CertificatePassword = cin.CertificatePassword;
                CertificateStoreLocation = cin.CertificateStoreLocation;
                CertificateStoreName = cin.CertificateStoreName;
                Certificate = cin.Certificate;
                // Hands the certificate over to this instance, so disposing the temporary copy at
                // the end of the using block leaves it intact.
                cin.Certificate = null;
            }
        }

        /// <summary>
        /// Clears the identifier and the protected password and disposes the loaded certificate.
        /// </summary>
        public void Dispose()
        {
            CertificateIdentifier = null;
            CertificatePassword = null;
            Certificate?.Dispose();
        }

        public override string ToString()
        {
            return Serialize(this);
        }

        public static string Serialize(CertificateInformation obj)
        {
            if (obj == null)
            {
                return null;
            }

            // A certificate that holds a private key is not embedded here; on deserialization it
            // is loaded again from the identifier and password.
            if (obj.Certificate != null && !obj.Certificate.HasPrivateKey)
            {
                // This writes to the object passed in, so the exported bytes stay on it after the
                // call.
                obj.PublicKeyData = obj.Certificate.Export(X509ContentType.SerializedCert);
            }

            try
            {
                using (MemoryStream ms = new MemoryStream())
                using (StreamReader sr = new StreamReader(ms))
                {
                    new DataContractSerializer(typeof(CertificateInformation)).WriteObject(ms, obj);
                    // Rewinds the stream after writing so the reader returns the whole XML
                    // document.
                    ms.Position = 0;
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception serializing certificate information.", ex);
                return null;
            }
        }

        public static CertificateInformation Deserialize(string xml)
        {
            // Blank input throws before the try block, so this exception reaches the caller
            // instead of being logged and turned into null.
            if (string.IsNullOrWhiteSpace(xml))
            {
                throw new ArgumentNullException(nameof(xml));
            }

            try
            {
                using (Stream ms = new MemoryStream())
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(xml);
                    ms.Write(buffer, 0, buffer.Length);
                    ms.Position = 0;
                    CertificateInformation cin = (CertificateInformation)new DataContractSerializer(typeof(CertificateInformation)).ReadObject(ms);

                    // if not a local certificate, load certificate from identifier information
                    if (cin.Certificate == null)
                    {
                        // A stored password means a private key is wanted, so the certificate
                        // comes from file or store. Without one, embedded bytes are preferred over
                        // looking the identifier up again.
                        if (cin.CertificatePassword == null)
                        {
                            if (cin.PublicKeyData != null)
                            {
                                cin.Certificate = new X509Certificate2(cin.PublicKeyData);
                            }
                            else
                            {
                                cin.Certificate = cin.LoadAsPublicKey();
                            }
                        }
                        else
                        {
                            cin.Certificate = cin.LoadAsPrivateKey();
                        }
                    }

                    return cin;
                }
            }
            catch (Exception ex)
            {
                // Any failure in parsing or in loading the certificate ends here, and the caller
                // receives null.
                Log.WriteException("Exception deserializing certificate information.", ex);
                return null;
            }
        }

        /// <summary>
        /// Unpacks the two parts written by SetPassword, the protected bytes at index 0 and the
        /// salt at index 1, and unprotects them back into the string. Returns null when no password
        /// is set.
        /// </summary>
        public string ReadPassword()
        {
            if (CertificatePassword == null)
            {
                return null;
            }

            IndexedBinaryObject ibo = new IndexedBinaryObject();
            ibo.UnPack(CertificatePassword);
            return Encryption.BytesToString(Encryption.UnProtect(ibo.GetDataAtIndex(0), ibo.GetDataAtIndex(1), true));
        }

        /// <summary>
        /// A null, empty or whitespace password leaves CertificatePassword null, which Deserialize
        /// treats as no password, so only the public certificate is loaded.
        /// </summary>
        public void SetPassword(string password)
        {
            CertificatePassword = null;

            if (string.IsNullOrWhiteSpace(password))
            {
                return;
            }

            byte[] data = Encryption.Protect(Encryption.StringToBytes(password), out byte[] salt, 16, true);
            IndexedBinaryObject ibo = new IndexedBinaryObject();
            // The index layout must match ReadPassword, which reads the data from 0 and the salt
            // from 1.
            ibo.AddDataAtIndex(0, data);
            ibo.AddDataAtIndex(1, salt);
            CertificatePassword = ibo.Pack();
            data = null;
            salt = null;
        }

        /// <summary>
        /// Reads the password, then loads from file when the identifier type is Filename and
        /// otherwise from the store by subject or thumbprint. The result, possibly null, replaces
        /// Certificate.
        /// </summary>
        public X509Certificate2 LoadAsPrivateKey()
        {
            string password = ReadPassword();
            if (CertificateIdentifierType == CertificateIdentifierTypes.Filename)
            {
                Certificate = LoadCertificateFromFile(password);
            }
            else
            {
                Certificate = LoadCertificateFromStore(password);
            }

            return Certificate;
        }

        /// <summary>
        /// Uses the same choice of loader as LoadAsPrivateKey but passes no password, so a store
        /// match is returned as is and a file is opened without one.
        /// </summary>
        public X509Certificate2 LoadAsPublicKey()
        {
            if (CertificateIdentifierType == CertificateIdentifierTypes.Filename)
            {
                Certificate = LoadCertificateFromFile(null);
            }
            else
            {
                Certificate = LoadCertificateFromStore(null);
            }

            return Certificate;
        }

        /// <summary>
        /// Scans the configured store opened read-only and returns the first certificate whose
        /// thumbprint or whole subject (for example CN=host) equals the identifier, ignoring case,
        /// and whose validity dates include the present time. A blank identifier throws. Returns
        /// null after logging when nothing matches.
        /// </summary>
        private X509Certificate2 LoadCertificateFromStore(string certificatePassword)
        {
            if (string.IsNullOrWhiteSpace(CertificateIdentifier))
            {
                throw new NullReferenceException("CertificateIdentifier cannot be null.");
            }

            using (X509Store store = new X509Store(CertificateStoreName, CertificateStoreLocation))
            {
                try
                {
                    store.Open(OpenFlags.ReadOnly);
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        bool found = false;
                        if (CertificateIdentifierType == CertificateIdentifierTypes.Thumbprint &&
                            string.Compare(cert.Thumbprint, CertificateIdentifier, true) == 0)
                        {
                            found = true;
                        }
                        else if (CertificateIdentifierType == CertificateIdentifierTypes.Subject &&
                            string.Compare(cert.Subject, CertificateIdentifier, true) == 0)
                        {
                            found = true;
                        }

                        if (found)
                        {
                            // Validity is checked against local time; a matching certificate
                            // outside its dates is skipped and the search goes on for another.
                            if (cert.NotBefore > DateTime.Now)
                            {
                                Log.Write($"Certificate with thumbprint {cert.Thumbprint} is invalid as it is not valid until {cert.NotBefore:yyyy-MM-dd HH:mm:ss}.", LogCat.Warning);
                                continue;
                            }
                            else if (cert.NotAfter < DateTime.Now)
                            {
                                Log.Write($"Certificate with thumbprint {cert.Thumbprint} is invalid as it expired on {cert.NotAfter:yyyy-MM-dd HH:mm:ss}.", LogCat.Warning);
                                continue;
                            }
                            else if (string.IsNullOrWhiteSpace(certificatePassword))
                            {
                                return cert;
                            }
                            else
                            {
                                // Example: type Thumbprint with a stored password; the match is
                                // exported as PFX under that password, then loaded from those
                                // bytes as a new Exportable instance instead of the store's own
                                // object.
                                return new X509Certificate2(cert.Export(X509ContentType.Pfx, certificatePassword), certificatePassword, X509KeyStorageFlags.Exportable);
                            }
                        }
                    }

                    Log.Write($"Certificate identified by {CertificateIdentifierType} {CertificateIdentifier} not found in store {CertificateStoreName}.", LogCat.Warning);
                    return null;
                }
                finally
                {
                    store.Close();
                }
            }
        }

        /// <summary>
        /// Treats CertificateIdentifier as a file path; a missing file or any error while opening
        /// it yields null, and errors are logged with the path. With a password, the opened
        /// certificate is exported to PFX and reloaded as exportable, as the store loader does.
        /// </summary>
        private X509Certificate2 LoadCertificateFromFile(string certificatePassword)
        {
            try
            {
                if (!File.Exists(CertificateIdentifier))
                {
                    return null;
                }

                X509Certificate2 cert = new X509Certificate2(CertificateIdentifier, certificatePassword);
                if (cert == null)
                {
                    return null;
                }

                if (string.IsNullOrWhiteSpace(certificatePassword))
                {
                    return cert;
                }
                else
                {
                    return new X509Certificate2(cert.Export(X509ContentType.Pfx, certificatePassword), certificatePassword, X509KeyStorageFlags.Exportable);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception opening certificate '{0}'.", ex, CertificateIdentifier);
                return null;
            }
        }
    }
}
