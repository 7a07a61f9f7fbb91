using System;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.http.Security
{
    /// <summary>
    /// Represents a class that handles loading certificates from disk onto machines.
    /// </summary>
    public class CertificateStore
    {
        /// <summary>
        /// Loads the certificate from the specified file.
        /// </summary>
        /// <param name="filename">Filename of the certificate to import.</param>
        /// <param name="password">Password of the certificate to import.</param>
        public X509Certificate2 LoadCertificate(string filename, string password)
        {
            // MachineKeySet with PersistKeySet stores the private key in the machine key store so
            // that it survives and stays usable once the certificate is added to a LocalMachine
            // store.
            var certificate = new X509Certificate2(filename, password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
            return certificate;
        }

        /// <summary>
        /// Checks to see if a password is required to import the certificate.
        /// </summary>
        /// <param name="filename">The certificate to check.</param>
        /// <returns>Returns true if a password is required otherwise, returns false. </returns>
        public bool IsPasswordRequiredForCertificate(string filename)
        {
            try
            {
                // Loading with a null password is used as the probe; success means no password is
                // needed.
                LoadCertificate(filename, null);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Detection depends on the invalid password error code (ERROR_INVALID_PASSWORD), or
                // the exception message containing "password"; any other load failure, such as a
                // missing file, reports false.
                if (ex.HResult == unchecked((int)0x80070056) || ex.Message.Contains("password")) { return true; }
            }

            return false;
        }

        /// <summary>
        /// Adds a certificate to the local computer personal store.
        /// </summary>
        /// <param name="certificate">Certificate to import.</param>
        /// <param name="reimportIfFound">If true, certificate deleted and reimported if one exists with the same thumbprint, if false, throws exception</param>
        /// <exception cref="ArgumentException">Thrown if a certificate already exists with the same thumbprint and 'reimportIfFound' value is false.</exception>
        public void AddToLocalComputerPersonalStore(X509Certificate2 certificate, bool reimportIfFound = true)
        {
            AddToLocalComputerStore(certificate, StoreName.My, reimportIfFound);
        }

        /// <summary>
        /// Adds a certificate to the local computer root store.
        /// </summary>
        /// <param name="certificate">Certificate to import.</param>
        /// <param name="reimportIfFound">If true, certificate deleted and reimported if one exists with the same thumbprint, if false, throws exception</param>
        /// <exception cref="ArgumentException">Thrown if a certificate already exists with the same thumbprint and 'reimportIfFound' value is false.</exception>
        public void AddToLocalComputerRootStore(X509Certificate2 certificate, bool reimportIfFound = true)
        {
            AddToLocalComputerStore(certificate, StoreName.Root, reimportIfFound);
        }

        /// <summary>
        /// Adds a certificate to the local computer store specified.
        /// </summary>
        /// <param name="certificate">Certificate to add.</param>
        /// <param name="certificateStore">Certificate store to add certificate to.</param>
        /// <param name="reimportIfFound">If true, certificate deleted and reimported if one exists with the same thumbprint, if false, throws exception</param>
        /// <exception cref="ArgumentException">Thrown if a certificate already exists with the same thumbprint and 'reimportIfFound' value is false.</exception>
        public void AddToLocalComputerStore(X509Certificate2 certificate, StoreName certificateStore, bool reimportIfFound = true)
        {
            using (var store = new X509Store(certificateStore, StoreLocation.LocalMachine))
            {
                try
                {
                    store.Open(OpenFlags.ReadWrite);

                    // check to see is certificate already exists and remove reimport it if so
                    // (on a copy: Mono's store.Certificates is the store's own list, which Remove changes)
                    var enumerator = new X509Certificate2Collection(store.Certificates).GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var cert = enumerator.Current;
                        if (string.Compare(cert.Thumbprint, certificate.Thumbprint, true) == 0)
                        {
                            if (reimportIfFound)
                            {
                                store.Remove(cert);
                            }
                            else
                            {
                                // This ArgumentException is rethrown as is, while every other
                                // failure is wrapped, so callers can tell "already installed"
                                // apart from store errors.
                                throw new ArgumentException("The specified certificate is already installed.");
                            }
                        }
                    }

                    // When reimport is on, the removal and this add are separate store changes, so
                    // a failed add leaves the old certificate removed.
                    store.Add(certificate);

                    // Mono's X509Store keeps only the certificate; its private key is kept where
                    // Mono's store looks for it, as Windows keeps the key with an imported certificate.
                    zentenix.system.Security.PublicKeyInfrastructure.KeepPrivateKeyForLocalMachineStore(certificate);
                }
                catch (ArgumentException) { throw; }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Failed to load certificate.", ex);
                }
                finally
                {
                    store.Close();
                }
            }
        }

        /// <summary>
        /// Checks to see if there's a certificate installed with the specified thumbprint.
        /// </summary>
        /// <param name="thumbPrint">Thumbprint to look for in certificate store.</param>
        /// <returns>Returns true if a certificate is found with the matching thumbprint or false if not.</returns>
        /// <exception cref="InvalidOperationException">Thrown if the certificate store cannot be read.</exception>
        public bool CertificateExistsInStore(string thumbPrint)
        {
            // Only the LocalMachine personal store is searched; certificates in Root or other
            // stores are not found.
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                try
                {
                    // The store is opened read-write even though it is only read, so the check
                    // needs write access to the store.
                    store.Open(OpenFlags.ReadWrite);

                    // check to see if certificate already exists
                    var enumerator = store.Certificates.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        if (string.Compare(enumerator.Current.Thumbprint, thumbPrint, true) == 0)
                        {
                            return true;
                        }
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Failed to read certificate store.", ex);
                }
                finally
                {
                    store.Close();
                }
            }
        }
    }
}
