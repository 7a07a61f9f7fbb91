/*
 * Loads a legacy XML settings file into a process-wide static instance and moves its values into
 * the newer settings stores. LoadAndStatic deserialises the file, or builds defaults, and assigns
 * Global. CheckMigration then copies each section into static settings classes, which its log
 * messages describe as the database; after that it clears Global and renames the file.
 * TransitionToDB, which also reads Global, moves the cached Active Directory structure and the
 * configured users into database tables and reports progress through an optional callback. Backup,
 * Save and GetFileVersion are marked obsolete.
 */
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Xml;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Utilities;

namespace zentenix.lapsui.service.Config
{
    /// <summary>
    /// The contract name makes the XML root element "Config" instead of the class name; ReadObject
    /// in LoadAndStatic checks that root name.
    /// </summary>
    [DataContract(Name = "Config")]
    internal class ConfigurationFile
    {
        /// <summary>
        /// Not a data member, so it is never written to or read from the XML; LoadAndStatic sets it
        /// again after deserialising so that Backup and Save know where to write.
        /// </summary>
        private string _filename;
        private string _currentFileVersion;

        /// <summary>
        /// Shared state for the whole class: LoadAndStatic assigns it, UnLoad clears it, and
        /// CheckMigration and TransitionToDB read from it.
        /// </summary>
        public static ConfigurationFile Global { get; private set; }

        /// <summary>
        /// The initialiser only covers objects built with a constructor, because
        /// DataContractSerializer creates instances without running constructors or field
        /// initialisers; OnDeserialized covers the loaded case.
        /// </summary>
        [DataMember]
        public http.Config.WebHostConfig WebHost = new http.Config.WebHostConfig();

        [DataMember]
        public SiteSettings Site = new SiteSettings();

        /// <summary>
        /// The Email element may be missing from older files without causing an error;
        /// OnDeserialized then supplies an empty EmailSettings.
        /// </summary>
        [DataMember(IsRequired = false)]
        public EmailSettings Email = new EmailSettings();


        /// <summary>
        /// Leaves _filename null, so calling Save on an instance built this way throws.
        /// </summary>
        public ConfigurationFile()
        {
        }

        public ConfigurationFile(string filename)
        {
            this._filename = filename;
        }

        /// <summary>
        /// Runs after the serializer has filled the members. Sections missing from the XML would
        /// otherwise stay null, and the migration code dereferences Global.Site, Global.WebHost and
        /// Global.Email without checking.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            if (WebHost == null)
            {
                WebHost = new http.Config.WebHostConfig();
            }

            if (Site == null)
            {
                Site = new SiteSettings();
            }

            if (this.Email == null)
            {
                this.Email = new EmailSettings();
            }
        }

        /// <summary>
        /// Runs once per install, gated by MigrationStatusCode: while the code is below 1 it looks
        /// for config.xml in the configuration directory, copies every setting across, and then
        /// moves the file out of the way. The code is set to 1 whether or not a file was found, so
        /// later starts skip all of this.
        /// </summary>
        public static void CheckMigration()
        {
            try
            {
                if (MigrationStatus.MigrationStatusCode < 1)
                {
                    string fullPath = Path.Combine(Common.GetConfigurationDirectory(), "config.xml");
                    if (File.Exists(fullPath))
                    {
                        Log.Write("Loading legacy configuration file for migration to database...", LogCat.Log);

                        try
                        {
                            // Called only for its side effect of setting Global, which the rest of
                            // the method reads; the returned instance is ignored.
                            LoadAndStatic(fullPath);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception loading configuration file for migration of settings to the database.", ex);
                            // Returns before MigrationStatusCode is set, so the migration is
                            // attempted again on the next call.
                            return;
                        }

                        Log.Write("Migrating settings from the configuration file to the database...", LogCat.Log);

                        Log.Write("Migrating Active Directory settings.", LogCat.Log);
                        // Active Directory values are copied as they are, with no blank checks;
                        // zero or false values from an old file overwrite the current settings.
                        ActiveDirectory.UserFlags = Global.Site.UserFlags;
                        ActiveDirectory.GroupFlags = Global.Site.GroupFlags;
                        ActiveDirectory.ComputerFlags = Global.Site.ComputerFlags;
                        ActiveDirectory.ComputerADQueryMaximumResults = Global.Site.ComputerADQueryMaximumResults;
                        ActiveDirectory.ComputerADQueryTimeoutMins = Global.Site.ComputerADQueryTimeoutMins;
                        ActiveDirectory.EnableMultiForestAuthentication = Global.Site.EnableMultiForestAuthentication;
                        ActiveDirectory.LDAPPort = Global.Site.LDAPPort;
                        ActiveDirectory.MultipleDomainPreference = Global.Site.MultipleDomainPreference;
                        ActiveDirectory.UserADQueryMaximumResults = Global.Site.UserADQueryMaximumResults;
                        ActiveDirectory.UserADQueryTimeoutMins = Global.Site.UserADQueryTimeoutMins;
                        ActiveDirectory.LastUpdate = Global.Site.LastUpdate;
                        ActiveDirectory.UpdateFrequencyInSeconds = Global.Site.UpdateFrequencyInSeconds;
                        ActiveDirectory.UpdateOnServiceStart = Global.Site.UpdateOnServiceStart;
                        ActiveDirectory.GroupUpdateFrequencyInSeconds = Global.Site.GroupUpdateFrequencyInSeconds;
                        ActiveDirectory.GlobalAllowExpiryTime = Global.Site.GlobalAllowExpiryTime;
                        ActiveDirectory.MaximumExpiryDays = Global.Site.MaximumExpiryDays;
                        // Username and password are passed in their stored encrypted form, each
                        // paired with its AdditionalData value, instead of being decrypted here.
                        ActiveDirectory.SetLDAPCredentials(Global.Site.EncryptedLAPSUsername, Global.Site.AdditionalData1, Global.Site.EncryptedLAPSPassword, Global.Site.AdditionalData2);

                        Log.Write("Migrating Customisation settings.", LogCat.Log);
                        // The string customisations below overwrite the current value only when
                        // the file holds a non-blank value, so empty entries keep whatever is
                        // already set.
                        if (!String.IsNullOrWhiteSpace(Global.Site.HeaderTitle))
                        {
                            Customisation.ShortPageTitle = Global.Site.HeaderTitle;
                        }

                        if (!String.IsNullOrWhiteSpace(Global.Site.HeaderTitleLong))
                        {
                            Customisation.LongPageTitle = Global.Site.HeaderTitleLong;
                        }

                        if (!String.IsNullOrWhiteSpace(Global.Site.DateFormat))
                        {
                            Customisation.DateFormat = Global.Site.DateFormat;
                        }

                        if (!String.IsNullOrWhiteSpace(Global.Site.Language))
                        {
                            Customisation.Language = Global.Site.Language;
                        }

                        // A file that never stored LocalTime (null) turns local time on.
                        Customisation.LocalTime = Global.Site.LocalTime.HasValue ? Global.Site.LocalTime.Value : true;
                        // Blank values and any casing of "none" are all stored as the single
                        // uppercase value "NONE"; any other value is copied unchanged.
                        if (String.IsNullOrWhiteSpace(Global.Site.PhoneticAlphabetSet) || String.Compare(Global.Site.PhoneticAlphabetSet, "none", true) == 0)
                        {
                            Customisation.PhoneticAlphabetSet = "NONE";
                        }
                        else
                        {
                            Customisation.PhoneticAlphabetSet = Global.Site.PhoneticAlphabetSet;
                        }

                        Customisation.UseLargePasswordModal = Global.Site.UseLargePasswordModal;

                        Log.Write("Initialising phonetic alphabet settings.", LogCat.Log);
                        // The phonetic alphabet and language are applied right away from the
                        // values just stored, so they take effect in this run and not only after a
                        // restart.
                        Customisation.SetPhoneticAlphabet(Customisation.PhoneticAlphabetSet);

                        Log.Write("Initialising language settings.", LogCat.Log);
                        system.Localization.Language.SetSystemLanguageCode(Customisation.Language);

                        Log.Write("Migrating Email settings.", LogCat.Log);
                        // The cast maps by the enum's underlying number, so it relies on the old
                        // and new EmailServiceType members having the same numeric values;
                        // ConnectionEncryption below is converted the same way.
                        configuration.Email.Service = (configuration.Email.EmailServiceType)Global.Email.Service;
                        configuration.Email.WebsiteURL = Global.Email.WebsiteURL;
                        configuration.Email.FromEmail = Global.Email.FromEmail;
                        configuration.Email.FromName = Global.Email.FromName;

                        // The SMTP and pickup-directory sections are optional in the file; when
                        // one is null its settings are left untouched.
                        if (Global.Email.SMTP != null)
                        {
                            EmailSMTP.SMTPServer = Global.Email.SMTP.SMTPServer;
                            EmailSMTP.SMTPPort = Global.Email.SMTP.SMTPPort;
                            EmailSMTP.ConnectionEncryption = (EmailSMTP.EncryptionMethod)Global.Email.SMTP.ConnectionEncryption;
                            EmailSMTP.SetSMTPCredentials(Global.Email.SMTP.EncryptedSMTPUsername, Global.Email.SMTP.AdditionalData1, Global.Email.SMTP.EncryptedSMTPPassword, Global.Email.SMTP.AdditionalData2);
                        }
                        if (Global.Email.PickupDirectory != null)
                        {
                            EmailPUDF.PickupDirectoryFolder = Global.Email.PickupDirectory.PickupDirectoryFolder;
                        }

                        Log.Write("Migrating Log settings.", LogCat.Log);
                        LogSettings.LogLevel = Global.Site.LogLevel;
                        LogSettings.HistoryFileMaxAgeDays = Global.Site.HistoryFileMaxAgeDays;

                        Log.Write("Migrating Program Update settings.", LogCat.Log);
                        ProgramUpdate.UpdateCheckFrequencyDays = Global.Site.UpdateCheckFrequencyDays;
                        ProgramUpdate.LastUpdateCheckVersion = Global.Site.LastUpdateCheckVersion;

                        Log.Write("Migrating Security settings.", LogCat.Log);
                        Security.AuthorisationRequestMaxAgeMins = Global.Site.AuthorisationRequestMaxAgeMins;
                        Security.AutoResetAfterAccess = Global.Site.AutoResetAfterAccess;
                        Security.AutoResetAfterAccessSelfService = Global.Site.AutoResetAfterAccessSelfService;
                        Security.EnforceTwoFactorAuthentication = Global.Site.EnforceTwoFactorAuthentication;
                        Security.EnforceWIA = Global.Site.EnforceWIA;
                        if (!String.IsNullOrWhiteSpace(Global.Site.GoogleAuthenticationIdentifier))
                        {
                            Security.GoogleAuthenticationIdentifier = Global.Site.GoogleAuthenticationIdentifier;
                        }
                        Security.HideBreadcrumbsOnPermissionDenied = Global.Site.HideBreadcrumbsOnPermissionDenied;
                        Security.RequestAuthorisationExpiresAfterMins = Global.Site.RequestAuthorisationExpiresAfterMins;
                        Security.ViewHistoryRequiredForNotifications = Global.Site.ViewHistoryRequiredForNotifications;

                        Log.Write("Migrating User settings.", LogCat.Log);
                        // Only a non-blank cookie name replaces the current one.
                        if (!String.IsNullOrWhiteSpace(Global.WebHost.SessionCookieName))
                        {
                            UserSettings.SessionCookieName = Global.WebHost.SessionCookieName;
                        }

                        Log.Write("Migrating Web Host settings.", LogCat.Log);
                        configuration.WebHost.SemaphoreTimeout = Global.WebHost.SemaphoreTimeout;
                        configuration.WebHost.ThreadLimit = Global.WebHost.ThreadLimit;
                        configuration.WebHost.HTTPEnabled = Global.WebHost.HTTPEnabled;
                        configuration.WebHost.HTTPPort = Global.WebHost.HTTPPort;
                        configuration.WebHost.HTTPSEnabled = Global.WebHost.HTTPSEnabled;
                        configuration.WebHost.HTTPSPort = Global.WebHost.HTTPSPort;
                        configuration.WebHost.HostIPAddress = Global.WebHost.HostIPAddress;
                        // The input-size limits come from the Site section of the old file, even
                        // though they are stored with the web host settings.
                        configuration.WebHost.MaxInputStreamSizeBytes = Global.Site.MaxInputStreamSizeBytes;
                        configuration.WebHost.MaxInputVarsPerRequest = Global.Site.MaxInputVarsPerRequest;

                        Log.Write("Finished migrating settings from the configuration file to the database. The configuration file will be ignored from now on.", LogCat.Log);

                        // Clears the static instance, so anything that reads Global afterwards,
                        // such as the user step of TransitionToDB, finds nothing unless
                        // LoadAndStatic runs again.
                        Global.UnLoad();

                        try
                        {
                            // The file is renamed, not deleted, so its contents remain on disk. An
                            // earlier renamed copy is removed first because File.Move throws when
                            // the destination already exists.
                            string destination = fullPath + ".304";
                            if (File.Exists(destination))
                            { 
                                File.Delete(destination);
                            }
                            File.Move(fullPath, destination);
                        }
                        catch (Exception ex)
                        {
                            // A failed rename is only logged; MigrationStatusCode is still set
                            // below, so the file stays in place but is not migrated again.
                            Log.WriteException("Exception removing legacy configuration file.", ex);
                        }
                    }

                    // Also reached when no config.xml exists, which marks fresh installs as
                    // migrated.
                    MigrationStatus.MigrationStatusCode = 1;
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one in the setting copies above, leaves
                // MigrationStatusCode unchanged, so the migration is retried on the next call.
                Log.WriteException("Settings migration exception.", ex);
            }
        }

        /// <summary>
        /// Every path that does not throw assigns Global and returns a non-null instance: the
        /// file's contents, or defaults when the file is missing, unreadable or deserialises to
        /// null. Only a blank filename throws, because that check is outside the try block.
        /// </summary>
        public static ConfigurationFile LoadAndStatic(string filename, bool resaveOnChanges = true)
        {
            if (String.IsNullOrWhiteSpace(filename))
            {
                // Thrown before the try block, so the caller receives this exception rather than a
                // default instance.
                throw new NullReferenceException("Configuration filename cannot be empty.");
            }

            if (!File.Exists(filename))
            {
                // Defaults are only held in memory; nothing is written to disk here.
                Log.Write("Config file doesn't exist - initialising defaults.", LogCat.Output);
                ConfigurationFile newGlobal = new ConfigurationFile(filename);
                Global = newGlobal;
                return newGlobal;
            }

            try
            {
                // Load the configuration file:
                ConfigurationFile config = null;
                // FileShare.ReadWrite lets the file be read while another handle has it open for
                // writing.
                using (FileStream reader = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (XmlDictionaryReader xmlReader = XmlDictionaryReader.CreateTextReader(reader, new XmlDictionaryReaderQuotas()))
                {
                    DataContractSerializer ser = new DataContractSerializer(typeof(ConfigurationFile));

                    // Passing true makes the serializer check that the root element matches the
                    // data contract name and namespace; a mismatch throws and is handled by the
                    // catch below, which builds defaults.
                    config = (ConfigurationFile)ser.ReadObject(xmlReader, true);
                    if (config != null)
                    {
                        // Restored by hand because _filename is not part of the contract.
                        config._filename = filename;
                    }
                }

                if (config == null)
                {
                    Log.Write("Failed to load config file - reinitialising it.", LogCat.Warning);
                    config = new ConfigurationFile(filename);
                }

                Global = config;
                return config;
            }
            catch (Exception ex)
            {
                // Parse or I/O errors are logged, and a default instance that keeps the filename
                // replaces Global, so callers continue with default values.
                Log.WriteException("Exception loading configuration.", ex);
                ConfigurationFile newGlobal = new ConfigurationFile(filename);
                Global = newGlobal;
                return newGlobal;
            }
        }

        /// <summary>
        /// Although this is an instance method, it clears the shared static reference whichever
        /// instance it is called on.
        /// </summary>
        public void UnLoad()
        {
            Global = null;
        }

        /// <summary>
        /// Keeps up to five rotating copies named file.001 to file.005, with .001 the newest. The
        /// loop runs from 5 down to 1 so that each move goes to a slot already emptied: .005 is
        /// deleted, then .004 moves to .005, and so on down to .001 moving to .002. This frees .001
        /// for the copy of the current file.
        /// </summary>
        [Obsolete]
        public void Backup()
        {
            // A file that has never been saved needs no backup.
            if (!File.Exists(_filename))
            {
                return;
            }

            try
            {
                for (int i = 5; i >= 1; i--)
                {
                    string sourceFile = _filename + "." + i.ToString("000");
                    if (File.Exists(sourceFile))
                    {
                        if (i == 5)
                        {
                            File.Delete(sourceFile);
                        }
                        else
                        {
                            File.Move(sourceFile, _filename + "." + (i + 1).ToString("000"));
                        }
                    }
                }
                // Copy without overwrite succeeds because the rotation has just moved any existing
                // .001 away; if an earlier step failed, the exception is logged and no backup is
                // made.
                File.Copy(_filename, _filename + ".001");
            }
            catch (Exception ex)
            {
                // Backup errors are logged and not rethrown, so Save still writes the file even
                // when rotation fails.
                Log.WriteException("Exception backing up config file.", ex);
            }                
        }

        /// <summary>
        /// Writes this instance back to _filename as tab-indented XML, after an optional backup
        /// rotation. When the write fails with the error code that the code treats as a locked
        /// file, it waits one second and makes a single further attempt.
        /// </summary>
        [Obsolete]
        public void Save(bool createBackupFile = true, bool tryAgainIfLocked = true)
        {
            // A blank filename throws outside the try block, so the caller sees it; instances
            // built with the parameterless constructor end up here.
            if (String.IsNullOrWhiteSpace(_filename))
            {
                throw new NullReferenceException("Configuration filename cannot be empty.");
            }

            if (createBackupFile)
            {
                Backup();
            }

            try
            {
                // Save the configuration file:
                XmlWriterSettings ws = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "\t",
                    CloseOutput = true
                };

                // FileMode.Create truncates an existing file, so a failure partway through
                // serialisation can leave the file incomplete; the backup taken above is the
                // earlier copy.
                using (FileStream writer = new FileStream(_filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, ws))
                {
                    DataContractSerializer serializer = new DataContractSerializer(typeof(ConfigurationFile));

                    serializer.WriteObject(xmlWriter, this);
                }
            }
            catch (Exception ex)
            {
                // Only this HResult, which the log text reports as the file being locked, leads to
                // a retry; every other exception is just logged.
                if (ex.HResult == -2147024864)
                {
                    if (tryAgainIfLocked)
                    {
                        Log.Write("File already locked when attempting to save configuration file. Waiting 1 second and then retrying...", LogCat.Warning);
                        // The event is never set, so WaitOne simply blocks for the full 1000 ms
                        // timeout and acts as a sleep.
                        ManualResetEvent waitEvent = new ManualResetEvent(false);
                        waitEvent.WaitOne(1000);
                        // The retry turns off both the backup, which has already been done, and
                        // further retries, so at most two write attempts are made.
                        Save(false, false);
                    }
                    else
                    {
                        Log.Write("File already locked when attempting to save configuration file. Waiting and retrying failed.", LogCat.Error);
                    }
                }
                else
                {
                    Log.WriteException("Exception saving configuration.", ex);
                }
            }
        }

        [Obsolete]
        public string GetFileVersion()
        {
            if (!String.IsNullOrWhiteSpace(this._currentFileVersion))
            {
                return this._currentFileVersion;
            }

            try
            {
                // Location is the path of the assembly on disk; FileVersionInfo reads the version
                // resource from that file.
                string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                this._currentFileVersion = FileVersionInfo.GetVersionInfo(location).ProductVersion;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting assembly version.", ex);
                this._currentFileVersion = "0.0.0.0";
            }

            return this._currentFileVersion;
        }


        /// <summary>
        /// Moves the Active Directory container structure into the database unless the Containers
        /// transition is already recorded as complete. It uses the cache file when it can be read;
        /// otherwise it scans the directory live. Only the cache path updates the completion status
        /// and can return false.
        /// </summary>
        private static bool transitionADStructureToDB(string adStructureCacheFile, Utilities.DatabaseEx.DatabaseUpgradeEventHandler eventHandler = null)
        {
            if (!db.LAPSDB.DatabaseConfig.TransitionStatus.GetCompletedStatus(db.LAPSDB.DatabaseConfig.TransitionStatus.TransitionItem.Containers))
            {
                Log.Write("Transition AD Structure Cache...", LogCat.Log);
                postEvent(eventHandler, 1, "Initiating Active Directory structure transition...");

                // A null result means the cache file could not be read, which leads to the live
                // scan below.
                DirectoryStructure directoryStructure = DirectoryStructure.Load(adStructureCacheFile);
                if (directoryStructure == null)
                {
                    Log.Write("Failed to read AD structure cache. Attempting to perform an immediate scan.", LogCat.Warning);
                    // A default CancellationToken can never be cancelled, so the scan and update
                    // run to the end.
                    CancellationToken cancel = new CancellationToken();

                    activedirectory.Containers.DomainContainer rootContainer = activedirectory.Containers.DomainContainer.GetActiveDirectoryStructure(new activedirectory.DomainQueryConfig(), cancel);
                    if (rootContainer == null)
                    {
                        // These throws are not caught here; TransitionToDB catches them, logs them
                        // and returns false.
                        throw new NullReferenceException("Failed to get root Active Directory object.");
                    }

                    if (String.IsNullOrWhiteSpace(rootContainer.Name))
                    {
                        throw new NullReferenceException("Root container is unnamed.");
                    }

                    if (String.IsNullOrWhiteSpace(rootContainer.GUID))
                    {
                        throw new NullReferenceException("Failed to read root container GUID.");
                    }

                    // After the live update the method goes on to return true without posting a
                    // completion message or marking the Containers item complete, so the check
                    // above will run again next time.
                    db.LAPSDB.ActiveDirectory.ADContainerUpdateNT.UpdateStructure(rootContainer, cancel);
                }
                else
                {
                    // The callback is passed on so the insert can report its own progress between
                    // the 1 and 15 posted around it.
                    if (directoryStructure.Root.InsertIntoDatabase(eventHandler))
                    {
                        Log.Write("Finished transitioning AD Structure Cache.", LogCat.Log);
                        postEvent(eventHandler, 15, "Finished transitioning Active Directory structure into the database.");
                        directoryStructure = null;
                        // Recorded only after a successful insert, so a failed insert is attempted
                        // again on the next transition.
                        db.LAPSDB.DatabaseConfig.TransitionStatus.UpdateStatus(db.LAPSDB.DatabaseConfig.TransitionStatus.TransitionItem.Containers, true);
                        return true;
                    }
                    else
                    {
                        Log.Write("Failed to transition AD Structure Cache into database.", LogCat.Critical);
                        postEvent(eventHandler, 100, "Active Directory structure transition failed.");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Grants Administrator permission on each listed container GUID. A failed link is logged
        /// and the loop continues, so one bad GUID does not stop the others; the result is false if
        /// any link failed and true for an empty array.
        /// </summary>
        private static bool transitionUserAllowedGuids(long userId, string[] allowedGuids)
        {
            bool anyFailed = false;
            foreach (string guid in allowedGuids)
            {
                if (!db.LAPSDB.Links.UserContainer.LinkByGUID(userId, guid, db.LAPSDB.Links.ContainerPermission.Administrator))
                {
                    Log.Write("Failed to link user {0} to container with GUID {1}.", LogCat.Warning, userId, guid);
                    anyFailed = true;
                }
            }
            return !anyFailed;
        }

        /// <summary>
        /// Builds an enabled rate-limit row for the user with the given type, converts the unit
        /// through UnitToDBRateUnit, and returns the result of Insert.
        /// </summary>
        private static bool transitionUserRateLimit(long userId, RateLimit rateLimit, db.LAPSDB.UserSettings.RateLimit.RateLimitType type)
        {
            var dbRateLimit = new db.LAPSDB.UserSettings.RateLimit();
            dbRateLimit.Enabled = true;
            dbRateLimit.UserID = userId;
            dbRateLimit.Type = type;
            dbRateLimit.MaxRequests = rateLimit.MaxRequests;
            dbRateLimit.PerValue = rateLimit.PerValue;
            dbRateLimit.PerUnit = rateLimit.UnitToDBRateUnit();

            return dbRateLimit.Insert();
        }

        /// <summary>
        /// Inserts one self-service row per computer. Failures are logged and skipped, and the
        /// caller gets no result.
        /// </summary>
        private static void transitionSelfServiceComputers(long userId, SelfServiceComputer[] computers)
        {
            foreach (SelfServiceComputer c in computers)
            {
                var selfService = new db.LAPSDB.UserSettings.SelfService()
                {
                    UserID = userId,
                    Hostname = c.Name,
                    GUID = c.GUID,
                    ContainerDistinguishedName = c.ContainerDistinguishedName
                };
                if (!selfService.Insert())
                {
                    Log.Write("Failed to add Self Service Computer {0} to user {1}.", LogCat.Warning, c.Name, userId);
                }
            }
        }

        /// <summary>
        /// Converts one configured user or group into an unsaved TransitionUser record, or returns
        /// null when the record cannot be completed. The domain is resolved first because the
        /// Distinguished Name lookup needs it. Flags are ORed onto a starting value of SearchPrior;
        /// for example, a group with Administrator set ends up as SearchPrior | IsGroup |
        /// IsAdministrator.
        /// </summary>
        private static db.LAPSDB.ActiveDirectory.TransitionUser transitionUser(SiteUser user)
        {
            Log.Write("Transition user {0} to database.", LogCat.Output, user.DistinguishedName);

            // Convert user in config to database record:
            var dbUser = new db.LAPSDB.ActiveDirectory.TransitionUser();
            dbUser.Username = user.Username;
            dbUser.DistinguishedName = user.DistinguishedName;
            dbUser.Domain = user.Domain;
            dbUser.Email = user.EmailAddress;
            dbUser.GUID = user.GUID;
            dbUser.Settings = db.LAPSDB.ActiveDirectory.User.UserSetting.SearchPrior;

            if (String.IsNullOrWhiteSpace(dbUser.Domain))
            {
                Log.Write("Config file predates storing domain information. Attempting to use default domain for user {0}.", LogCat.Warning, dbUser.Username);
                // The default domain depends on MultipleDomainPreference, a value that
                // CheckMigration copies from the file, so the result can depend on whether
                // migration has already run.
                dbUser.Domain = activedirectory.DomainHelper.GetDefaultDomainName(configuration.ActiveDirectory.MultipleDomainPreference);
                if (String.IsNullOrWhiteSpace(dbUser.Domain))
                {
                    Log.Write("Failed to get default domain for user {0}. User will not be transitioned.", LogCat.Error, dbUser.Username);
                    // A null return makes transitionUsersToDatabase leave this user out and carry
                    // on with the rest.
                    return null;
                }
                else
                {
                    Log.Write("User {0}'s domain was set to {1}.", LogCat.Log, dbUser.Username, dbUser.Domain);
                }
            }

            if (string.IsNullOrWhiteSpace(dbUser.DistinguishedName))
            {
                Log.Write("Config file predates storing user Distinguished Name. Attempting to find from Active Directory for user {0}.", LogCat.Warning, dbUser.Username);

                // Groups and users are looked up through different directory queries, so IsGroup
                // has to be decided before the lookup.
                if (user.IsGroup)
                {
                    dbUser.DistinguishedName = activedirectory.Groups.DomainGroup.GetGroupDistinguishedName(dbUser.Domain, dbUser.Username, configuration.ActiveDirectory.DomainGroupQueryConfig(true));
                }
                else
                {
                    dbUser.DistinguishedName = activedirectory.Users.DomainUser.GetUserDistinguishedName(dbUser.Domain, dbUser.Username, configuration.ActiveDirectory.DomainUserQueryConfig(true));
                }

                if (String.IsNullOrWhiteSpace(dbUser.DistinguishedName))
                {
                    Log.Write("Failed to get Distinguished Name for user {0}. User will not be transitioned.", LogCat.Error, dbUser.Username);
                    return null;
                }
                else
                {
                    Log.Write("User {0}'s Distinguished Name was set to {1}.", LogCat.Log, dbUser.Username, dbUser.DistinguishedName);
                }
            }

            if (user.IsGroup)
            {
                dbUser.Settings |= db.LAPSDB.ActiveDirectory.User.UserSetting.IsGroup;
            }

            if (user.Administrator)
            {
                dbUser.Settings |= db.LAPSDB.ActiveDirectory.User.UserSetting.IsAdministrator;
            }

            if (user.ViewHistory)
            {
                dbUser.Settings |= db.LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory;
            }

            // An empty array is treated like null and leaves AllowedGuids unset.
            if (user.AllowedGuids != null && user.AllowedGuids.Length > 0)
            {
                dbUser.AllowedGuids = user.AllowedGuids.ToList();
            }

            // Only enabled limits are carried over; a disabled or missing limit leaves
            // ReadRateLimit unset.
            if (user.RequestRateLimit != null && user.RequestRateLimit.Enabled)
            {
                dbUser.ReadRateLimit = new db.LAPSDB.UserSettings.RateLimit();
                dbUser.ReadRateLimit.Enabled = true;
                dbUser.ReadRateLimit.Type = db.LAPSDB.UserSettings.RateLimit.RateLimitType.PasswordRequest;
                dbUser.ReadRateLimit.MaxRequests = user.RequestRateLimit.MaxRequests;
                // Maps units by name. A value outside these three cases leaves PerUnit at the
                // default value of the new RateLimit object.
                switch (user.RequestRateLimit.PerUnit)
                {
                    case RateLimit.RateLimitUnit.Minutes: dbUser.ReadRateLimit.PerUnit = db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minutes; break;
                    case RateLimit.RateLimitUnit.Hours: dbUser.ReadRateLimit.PerUnit = db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Hours; break;
                    case RateLimit.RateLimitUnit.Days: dbUser.ReadRateLimit.PerUnit = db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Days; break;
                }
                dbUser.ReadRateLimit.PerValue = user.RequestRateLimit.PerValue;
            }

            if (user.ResetRateLimit != null && user.ResetRateLimit.Enabled)
            {
                dbUser.ResetRateLimit = new db.LAPSDB.UserSettings.RateLimit();
                dbUser.ResetRateLimit.Enabled = true;
                dbUser.ResetRateLimit.Type = db.LAPSDB.UserSettings.RateLimit.RateLimitType.PasswordReset;
                dbUser.ResetRateLimit.MaxRequests = user.ResetRateLimit.MaxRequests;
                // Same unit mapping as for the read limit above.
                switch (user.ResetRateLimit.PerUnit)
                {
                    case RateLimit.RateLimitUnit.Minutes: dbUser.ResetRateLimit.PerUnit = db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Minutes; break;
                    case RateLimit.RateLimitUnit.Hours: dbUser.ResetRateLimit.PerUnit = db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Hours; break;
                    case RateLimit.RateLimitUnit.Days: dbUser.ResetRateLimit.PerUnit = db.LAPSDB.UserSettings.RateLimit.RateLimitUnit.Days; break;
                }
                dbUser.ResetRateLimit.PerValue = user.ResetRateLimit.PerValue;
            }

            // These SelfService entries are held on the record in memory with no UserID set;
            // unlike transitionSelfServiceComputers, nothing is inserted here.
            if (user.SelfServiceComputers != null && user.SelfServiceComputers.Length > 0)
            {
                var list = new List<db.LAPSDB.UserSettings.SelfService>();
                foreach (var computer in user.SelfServiceComputers)
                {
                    var el = new db.LAPSDB.UserSettings.SelfService();
                    el.Hostname = computer.Name;
                    el.GUID = computer.GUID;
                    el.ContainerDistinguishedName = computer.ContainerDistinguishedName;
                    list.Add(el);

                }
                dbUser.SelfServiceComputers = list;
            }

            return dbUser;
        }

        /// <summary>
        /// Allows a null callback, so every caller can report progress without its own null check.
        /// The progress values passed in this file range from 1 to 100.
        /// </summary>
        private static void postEvent(Utilities.DatabaseEx.DatabaseUpgradeEventHandler eventHandler, int progress, string message)
        {
            if (eventHandler != null)
            { 
                eventHandler.Invoke(progress, message);
            }
        }

        /// <summary>
        /// Builds TransitionUser records for every configured user and inserts them in one batch.
        /// The Users item is marked complete only when the list is empty or at least one user was
        /// inserted. A nothing-to-do state, or an item already marked complete, counts as success.
        /// </summary>
        private static bool transitionUsersToDatabase(Utilities.DatabaseEx.DatabaseUpgradeEventHandler eventHandler = null)
        {
            // Transition users if any exist:
            if (Global == null || Global.Site == null || Global.Site.Users == null)
            {
                return true; // Nothing to do
            }

            postEvent(eventHandler, 50, "Initiating user database transition...");

            // Once the Users item is marked complete, later calls return true without touching the
            // database.
            if (!db.LAPSDB.DatabaseConfig.TransitionStatus.GetCompletedStatus(db.LAPSDB.DatabaseConfig.TransitionStatus.TransitionItem.Users))
            {
                IReadOnlyList<SiteUser> users = Global.Site.Users;
                // An empty list is recorded as complete so it is not checked again.
                if (users == null || users.Count == 0)
                {
                    postEvent(eventHandler, 100, "There are no explicitly defined users or groups to migrate.");
                    db.LAPSDB.DatabaseConfig.TransitionStatus.UpdateStatus(db.LAPSDB.DatabaseConfig.TransitionStatus.TransitionItem.Users, true);
                    return true;
                }

                var transitionedUsers = new List<db.LAPSDB.ActiveDirectory.TransitionUser>();
                postEvent(eventHandler, 55, "Transitioning " + users.Count.ToString() + " explicit users (group members will be enumerated later).");
                foreach (var user in users)
                {
                    // Users that return null are left out. For example, with three configured
                    // users of whom one has no resolvable Distinguished Name, two records reach
                    // the batch insert.
                    var newUser = transitionUser(user);
                    if (newUser != null)
                    {
                        transitionedUsers.Add(newUser);
                    }
                }

                // Insert the users in the database
                int result = db.LAPSDB.ActiveDirectory.TransitionUser.InsertTransitionUsers(transitionedUsers);
                // Zero inserted rows, including the case where every user was skipped, returns
                // false without marking completion, so the step runs again next time.
                if (result == 0)
                {
                    postEvent(eventHandler, 100, "No users were imported into the database!");
                    return false;
                }

                postEvent(eventHandler, 90, result.ToString() + " users were imported into the database.");

                db.LAPSDB.DatabaseConfig.TransitionStatus.UpdateStatus(db.LAPSDB.DatabaseConfig.TransitionStatus.TransitionItem.Users, true);
                return true;
            }

            return true;
        }

        /// <summary>
        /// Runs the structure step and then the user step, each in its own try block, and stops at
        /// the first failure, so users are not attempted when the structure step fails. The user
        /// step reads Global, so LoadAndStatic has to be called first and not followed by
        /// CheckMigration's UnLoad. Without a loaded Global the user step is skipped and the method
        /// can still return true.
        /// </summary>
        public static bool TransitionToDB(string adStructureCacheFile, Utilities.DatabaseEx.DatabaseUpgradeEventHandler eventHandler = null)
        {
            Log.Write("Checking if configuration transition is needed...", LogCat.Log);

            try
            { 
                if (!String.IsNullOrWhiteSpace(adStructureCacheFile) && File.Exists(adStructureCacheFile)) // If specified, but missing, then it has been transitioned already
                { 
                    if (!transitionADStructureToDB(adStructureCacheFile, eventHandler))
                    {
                        Log.Write("Failed to transition AD structure to database.", LogCat.Warning);
                        postEvent(eventHandler, 5, "Failed to transition the Active Directory structure information into the database.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception transitioning Active Directory structure to database.", ex);
                postEvent(eventHandler, 10, "An error occurred when transitioning the Active Directory structure information into the database.");
                return false;
            }

            try
            { 
                // The check repeats the guard in transitionUsersToDatabase but also requires a
                // non-empty array, so the 50% progress message is posted only when there are users
                // to move.
                if (Global != null && Global.Site != null && Global.Site.Users != null && Global.Site.Users.Length > 0)
                { 
                    if (!transitionUsersToDatabase(eventHandler))
                    {
                        Log.Write("Failed to transition users to database.", LogCat.Warning);
                        postEvent(eventHandler, 55, "Failed to transition user information into the database.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception transitioning user data to database.", ex);
                // Exceptions from the user step report 100, while a false return reports 55;
                // callers receive false in both cases.
                postEvent(eventHandler, 100, "An error occurred when transitioning user information into the database.");
                return false;
            }

            Log.Write("Configuration transition completed.", LogCat.Log);
            postEvent(eventHandler, 100, "Database transition completed.");
            return true;
        }
    }
}
