/*
 * Holds the licence in force as static state shared by all callers and loaded once under a lock.
 * Reading CurrentLicence or LicenceStatus triggers Load, which reads the version 4 licence file,
 * verifies it and records the outcome. CacheLicence can put a licence in place instead, and once
 * either has run the file is not read again.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using zentenix.lapsui.configuration;
using zentenix.log;

namespace zentenix.lapsui.service.Config.Licencing
{
    /// <summary>
    /// The licence in force, read from the configuration folder when first asked for. A licence is
    /// taken only when its signature verifies against the licensing public key; otherwise the
    /// status says why there is none.
    /// </summary>
    public abstract class LicenceBase
    {
        public enum LICENSE_RESULT
        {
            Valid,
            NoFileFound,
            NoValidFileFound,
            /// <summary>
            /// An alias of NoFileFound with the same value, so comparisons treat the two as one
            /// result.
            /// </summary>
            NoLicenseFiles = NoFileFound
        }

        private static readonly object _licenceLock = new object();
        private static bool _loaded = false;
        private static LicenceBase _currentLicence = null;
        /// <summary>
        /// This value only means something after Load or CacheLicence has run, and both properties
        /// run Load before returning it.
        /// </summary>
        private static LICENSE_RESULT _licenceStatus = LICENSE_RESULT.NoFileFound;

        [JsonPropertyName("customer-reference")]
        public string CustomerReference { get; set; }

        [JsonPropertyName("install-key")]
        public string InstallKey { get; set; }

        public static LicenceBase CurrentLicence
        {
            get
            {
                Load();
                return _currentLicence;
            }
        }

        public static LICENSE_RESULT LicenceStatus
        {
            get
            {
                Load();
                return _licenceStatus;
            }
        }

        /// <summary>
        /// Takes a licence whose signature has been verified.
        /// </summary>
        public static void CacheLicence(LicenceBase licence)
        {
            lock (_licenceLock)
            {
                // Setting the loaded flag stops a later Load from replacing this licence with the
                // file's contents.
                _loaded = true;
                _currentLicence = licence;
                _licenceStatus = LICENSE_RESULT.Valid;
            }
        }

        private static void Load()
        {
            lock (_licenceLock)
            {
                if (_loaded)
                {
                    return;
                }
                // The flag is set before reading, so a missing or invalid file is reported once
                // and not retried on every property read.
                _loaded = true;

                string licenceFile = Path.Combine(Common.GetConfigurationDirectory(), Licence4.LICENCE_FILENAME);
                if (!File.Exists(licenceFile))
                {
                    Log.Write("No licence file found.", LogCat.Warning);
                    _licenceStatus = LICENSE_RESULT.NoFileFound;
                    return;
                }

                try
                {
                    using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(licenceFile)))
                    {
                        Licence4 licence = new Licence4();
                        // The out argument replaces the empty licence with the one read from the
                        // file, and that licence is then verified. A failed read short-circuits
                        // the signature check.
                        if (licence.ReadLicenceFileData(document.RootElement, out licence) && licence.VerifyLicenceHash(licence))
                        {
                            _currentLicence = licence;
                            _licenceStatus = LICENSE_RESULT.Valid;
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception reading licence file.", ex);
                }

                Log.Write("The licence file is not valid.", LogCat.Warning);
                // Reached after a failed read, a failed signature check or any exception, and the
                // current licence stays null.
                _licenceStatus = LICENSE_RESULT.NoValidFileFound;
            }
        }
    }
}
