using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace zentenix.lapsui.entra
{
    /// <summary>
    /// The discarded calls name a type from the Kiota HTTP client library and from the
    /// data-protection API, so the build keeps references to both assemblies. Nothing reads their
    /// results.
    /// </summary>
    internal class DummyReferences
    {
        public void DummyMethod()
        {
            _ = Microsoft.Kiota.Http.HttpClientLibrary.KiotaClientFactory.Create((System.Net.Http.HttpMessageHandler)null);
            _ = System.Security.Cryptography.ProtectedData.Protect(null, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }
    }

    /// <summary>
    /// Represents BitLocker Key item as returned by the MS Graph API.
    /// </summary>
    public class EntraBitlockerKeyItem
    {
        /// <summary>
        /// Gets or sets the Key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the CreatedDateTime.
        /// </summary>
        public DateTimeOffset? CreatedDateTime { get; set; }
    }

    /// <summary>
    /// Provides methods to manage cached BitLocker-enabled devices from Entra.
    /// </summary>
    public static class EntraDeviceCacheManager
    {
        /// <summary>
        /// Refreshes the self service cache for a user from Entra.
        /// </summary>
        /// <param name="userId">Local ID of the user to refresh the cache for.</param>
        /// <param name="userEntraIdentifier">Entra identifier of the user to refresh the cache for.</param>
        /// <param name="userSettings">Current LAPSUI user settings associated with the user.</param>
        /// <param name="onlyWindowsDevices">Only cache devices with Windows operating system.</param>
        public static List<EntraDeviceItem> RefreshSelfServiceCache(long userId, string userEntraIdentifier, db.LAPSDB.ActiveDirectory.User.UserSetting userSettings, bool onlyWindowsDevices)
        {
            List<EntraDeviceItem> rval = [];
            // The returned list merges the owned devices of every configured tenant. No tenants
            // means an empty list and no cache writes.
            foreach (db.LAPSDB.Entra.EntraTenant tenant in db.LAPSDB.Entra.EntraTenant.GetAllTenants())
            {
                // Each tenant gets its own try block, so a failing tenant is logged and skipped
                // while the remaining tenants are still queried and cached.
                try
                {
                    // GetOwnedDevices returns an empty list rather than null when Graph gives no
                    // response, so an empty tenant still reaches Refresh with no items.
                    List<EntraDeviceItem> devices = (EntraConnector.GetConnector<EntraDevicesConnector>(tenant.TID) as EntraDevicesConnector).GetOwnedDevices(userEntraIdentifier, onlyWindowsDevices);
                    if (devices != null && devices.Count > 0)
                    {
                        // Devices are added to the return value before the cache is written, so
                        // they are still returned when the cache refresh for this tenant throws.
                        rval.AddRange(devices);
                    }
                    List<db.LAPSDB.Entra.EntraSelfServiceCache> cacheItems = [];
                    // Every cache row written in one call for a tenant carries the same flags,
                    // because they come from the user's settings and not from the device.
                    db.LAPSDB.Entra.EntraSelfServiceCache.CacheFlags flags = db.LAPSDB.Entra.EntraSelfServiceCache.CacheFlags.OWNED;
                    // An explicit owner setting takes precedence: when both setting bits are
                    // present, only OWNED_EXPLICIT is added to OWNED, never OWNED_COMPUTERS.
                    if ((userSettings & db.LAPSDB.ActiveDirectory.User.UserSetting.DEVICES_OWNER_EXPLICIT) == db.LAPSDB.ActiveDirectory.User.UserSetting.DEVICES_OWNER_EXPLICIT)
                    {
                        flags |= db.LAPSDB.Entra.EntraSelfServiceCache.CacheFlags.OWNED_EXPLICIT;
                    }
                    else if ((userSettings & db.LAPSDB.ActiveDirectory.User.UserSetting.DEVICES_OWNER_COMPUTEROBJECTS) == db.LAPSDB.ActiveDirectory.User.UserSetting.DEVICES_OWNER_COMPUTEROBJECTS)
                    {
                        flags |= db.LAPSDB.Entra.EntraSelfServiceCache.CacheFlags.OWNED_COMPUTERS;
                    }
                    foreach (EntraDeviceItem deviceItem in devices)
                    {
                        cacheItems.Add(new db.LAPSDB.Entra.EntraSelfServiceCache()
                        {
                            UserID = userId,
                            TenantID = tenant.TID,
                            UniqueID = deviceItem.ID,
                            DeviceID = deviceItem.DeviceId,
                            DisplayName = deviceItem.DisplayName,
                            WhenRegistered = DateTime.UtcNow,
                            Flags = flags,
                        });
                    }
                    // The cache is replaced per user and tenant with the rows built above.
                    db.LAPSDB.Entra.EntraSelfServiceCache.Refresh(userId, tenant.TID, cacheItems, 50);
                }
                catch (Exception exSsc)
                {
                    log.Log.WriteException("Failed to retrieve owned devices from Entra for user " + userEntraIdentifier + " on tenant " + tenant.DisplayName + ".", exSsc);
                }
            }
            return rval;
        }
    }

    /// <summary>
    /// Represents a basic <see cref="EntraEntity"/> instance of type device.
    /// </summary>
    public class EntraDeviceItem : EntraEntity
    {
        /// <summary>
        /// Gets or sets the Device ID value associated with the device.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets the tenant ID associated with the device.
        /// </summary>
        public long TenantId { get; set; }

        /// <summary>
        /// Represents the setails of an <see cref="EntraDeviceItem"/> instance.
        /// </summary>
        public class EntraDeviceFullDetails : EntraDeviceItem
        {
            /// <summary>
            /// True if the account is enabled; otherwise, false.
            /// </summary>
            public bool? AccountEnabled { get; set; }

            /// <summary>
            /// Gets the date and time of the last sign-in of a user. Read-only.
            /// </summary>
            public DateTimeOffset? ApproximateLastSignInDateTime { get; set; }

            /// <summary>
            /// Reports device compliance expiration date and time for Exchange access on account-only devices.
            /// </summary>
            public DateTimeOffset? ComplianceExpirationDateTime { get; set; }

            /// <summary>
            /// Represents the <see href="https://learn.microsoft.com/en-us/graph/api/resources/device?view=graph-rest-1.0#category-values">Category of the device</see>.
            /// </summary>
            public string DeviceCategory { get; set; }

            /// <summary>
            /// Represents the <see cref="DeviceOwnershipValue">Ownership of the device</see>.
            /// </summary>
            public DeviceOwnershipValue DeviceOwnership { get; set; }

            /// <summary>
            /// Gets or sets the Enrollment Profile Name.
            /// </summary>
            public string EnrollmentProfileName { get; set; }

            /// <summary>
            /// Represents the <see cref="EnrollmentTypeValue">Enrollment type</see> of the device.
            /// </summary>
            public EnrollmentTypeValue EnrollmentType { get; set; }

            /// <summary>
            /// True if the account is compliant; otherwise, false.
            /// </summary>
            public bool? IsCompliant { get; set; }

            /// <summary>
            /// True if the account is managed; otherwise, false.
            /// </summary>
            public bool? IsManaged { get; set; }

            /// <summary>
            /// Represents the device manufacturer.
            /// </summary>
            public string Manufacturer { get; set; }

            /// <summary>
            /// Represents the <see cref="ManagementTypeValue">Management type</see> of the device.
            /// </summary>
            public ManagementTypeValue ManagementType { get; set; } = ManagementTypeValue.unknown;

            /// <summary>
            /// Gets or sets the App ID of the Mobile Device Management (MDM) app that is managing the device. Read-only.
            /// </summary>
            public string MdmAppId { get; set; }

            /// <summary>
            /// Represents the device model.
            /// </summary>
            public string Model { get; set; }

            /// <summary>
            /// Indicates whether this device object was synced from the on-premises directory.
            /// </summary>
            public bool? OnPremisesSyncEnabled { get; set; }

            /// <summary>
            /// Indicates the last time when the device was synchronized from the on-premises directory.
            /// </summary>
            public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }

            /// <summary>
            /// Represents the device operating system.
            /// </summary>
            public string OperatingSystem { get; set; }

            /// <summary>
            /// Gets or sets the OS Version.
            /// </summary>
            public string OperatingSystemVersion { get; set; }

            /// <summary>
            /// Gets date and time of when the device was registered.
            /// </summary>
            public DateTimeOffset? RegistrationDateTime { get; set; }

            /// <summary>
            /// Gets or sets the users which are registered owners of the device. Expanded by default on <see href="https://learn.microsoft.com/en-us/graph/api/resources/device?view=graph-rest-1.0">device objects</see>.
            /// </summary>
            public List<string> RegisteredOwners { get; set; } = [];

            /// <summary>
            /// Gets or sets the users which are registered users of the device. Expanded by default on <see href="https://learn.microsoft.com/en-us/graph/api/resources/device?view=graph-rest-1.0">device objects</see>.
            /// </summary>
            public List<string> RegisteredUsers { get; set; } = [];

            /// <summary>
            /// Dumps the details of the EntraDeviceFullDetails instance to the application log.
            /// </summary>
            public void Dump()
            {
                log.Log.Write("ID: " + this.ID);
                log.Log.Write("DeviceID: " + this.DeviceId);
                log.Log.Write("DisplayName: " + this.DisplayName);
                log.Log.Write("AccountEnabled: " + this.AccountEnabled);
                log.Log.Write("ApproximateLastSignInDateTime: " + this.ApproximateLastSignInDateTime);
                log.Log.Write("ComplianceExpirationDateTime: " + this.ComplianceExpirationDateTime);
                log.Log.Write("DeviceCategory: " + this.DeviceCategory);
                log.Log.Write("DeviceOwnership: " + this.DeviceOwnership);
                log.Log.Write("EnrollmentProfileName: " + this.EnrollmentProfileName);
                log.Log.Write("EnrollmentType: " + this.EnrollmentType);
                log.Log.Write("IsCompliant: " + this.IsCompliant);
                log.Log.Write("IsManaged: " + this.IsManaged);
                log.Log.Write("Manufacturer: " + this.Manufacturer);
                log.Log.Write("ManagementType: " + this.ManagementType);
                log.Log.Write("MdmAppId: " + this.MdmAppId);
                log.Log.Write("Model: " + this.Model);
                log.Log.Write("OnPremisesSyncEnabled: " + this.OnPremisesSyncEnabled);
                log.Log.Write("OnPremisesLastSyncDateTime: " + this.OnPremisesLastSyncDateTime);
                log.Log.Write("OperatingSystem: " + this.OperatingSystem);
                log.Log.Write("OperatingSystemVersion: " + this.OperatingSystemVersion);
                log.Log.Write("RegistrationDateTime: " + this.RegistrationDateTime);
                if (this.RegisteredOwners.Count > 0)
                {
                    log.Log.Write("RegisteredOwners: ");
                    foreach (string s in this.RegisteredOwners)
                    {
                        log.Log.Write("  " + s);
                    }
                }
                if (this.RegisteredUsers.Count > 0)
                {
                    log.Log.Write("RegisteredUsers: ");
                    foreach (string s in this.RegisteredUsers)
                    {
                        log.Log.Write("  " + s);
                    }
                }
            }

            /// <summary>
            /// Parses a Microsoft.Graph.Models.Device.
            /// </summary>
            /// <param name="deviceInfo">The Microsoft.Graph.Models.Device instance to parse</param>
            /// <param name="connector">EntraConnector instance used to parse user information.</param>
            public void Parse(Microsoft.Graph.Models.Device deviceInfo, EntraConnector connector)
            {
                this.ID = deviceInfo.Id;
                this.DeviceId = deviceInfo.DeviceId;
                this.DisplayName = deviceInfo.DisplayName;
                this.AccountEnabled = deviceInfo.AccountEnabled;
                this.ApproximateLastSignInDateTime = deviceInfo.ApproximateLastSignInDateTime;
                this.ComplianceExpirationDateTime = deviceInfo.ComplianceExpirationDateTime;
                this.DeviceCategory = deviceInfo.DeviceCategory;
                if (!string.IsNullOrWhiteSpace(deviceInfo.DeviceOwnership))
                {
                    try
                    {
                        // Blank ownership leaves the enum default, which is unknown because
                        // unknown is its first member, the same as a failed parse.
                        this.DeviceOwnership = (DeviceOwnershipValue)Enum.Parse(typeof(DeviceOwnershipValue), deviceInfo.DeviceOwnership, true);
                    }
                    catch (Exception)
                    {
                        log.Log.Write("Error parsing DeviceOwnership value " + deviceInfo.DeviceOwnership + ".", log.LogCat.WARNING);
                        this.DeviceOwnership = DeviceOwnershipValue.unknown;
                    }
                }
                this.EnrollmentProfileName = deviceInfo.EnrollmentProfileName;
                if (!string.IsNullOrWhiteSpace(deviceInfo.EnrollmentType))
                {
                    try
                    {
                        // EnrollmentTypeValue also starts with unknown, so both the blank case and
                        // the failure case end as unknown.
                        this.EnrollmentType = (EnrollmentTypeValue)Enum.Parse(typeof(EnrollmentTypeValue), deviceInfo.EnrollmentType, true);
                    }
                    catch (Exception)
                    {
                        log.Log.Write("Error parsing EnrollmentType value " + deviceInfo.EnrollmentType + ".", log.LogCat.WARNING);
                        this.EnrollmentType = EnrollmentTypeValue.unknown;
                    }
                }
                this.IsCompliant = deviceInfo.IsCompliant;
                this.IsManaged = deviceInfo.IsManaged;
                this.Manufacturer = deviceInfo.Manufacturer;
                if (!string.IsNullOrWhiteSpace(deviceInfo.ManagementType))
                {
                    try
                    {
                        // Parsing ignores case, so "IntuneClient" and "intuneClient" both match.
                        // An unrecognised text falls back to unknown with a warning, and a blank
                        // value leaves the property at its initial value.
                        this.ManagementType = (ManagementTypeValue)Enum.Parse(typeof(ManagementTypeValue), deviceInfo.ManagementType, true);
                    }
                    catch (Exception)
                    {
                        log.Log.Write("Error parsing ManagementType value " + deviceInfo.ManagementType + ".", log.LogCat.WARNING);
                        this.ManagementType = ManagementTypeValue.unknown;
                    }
                }
                this.MdmAppId = deviceInfo.MdmAppId;
                this.Model = deviceInfo.Model;
                this.OnPremisesSyncEnabled = deviceInfo.OnPremisesSyncEnabled;
                this.OnPremisesLastSyncDateTime = deviceInfo.OnPremisesLastSyncDateTime;
                this.OperatingSystem = deviceInfo.OperatingSystem;
                this.OperatingSystemVersion = deviceInfo.OperatingSystemVersion;
                this.RegistrationDateTime = deviceInfo.RegistrationDateTime;
                // One exception stops the rest of the owner list but keeps the entries already
                // added. Registered users are parsed in their own try block and are not affected.
                try
                {
                    // Each owner id costs a separate lookup through the connector. Owners with no
                    // email address are left out of the list.
                    if (deviceInfo.RegisteredOwners != null && deviceInfo.RegisteredOwners.Count > 0)
                    {
                        foreach (Microsoft.Graph.Models.DirectoryObject directoryObject in deviceInfo.RegisteredOwners)
                        {
                            (string displayName, string email) = connector.GetUserDisplaynameAndEmail(directoryObject.Id);
                            if (!string.IsNullOrWhiteSpace(email))
                            {
                                RegisteredOwners.Add(displayName + " (" + email + ")");
                            }
                        }
                    }
                }
                catch (Exception exROw)
                {
                    log.Log.WriteException("Exception parsing Registered Owners from Entra.", exROw);
                }
                try
                {
                    if (deviceInfo.RegisteredUsers != null && deviceInfo.RegisteredUsers.Count > 0)
                    {
                        foreach (Microsoft.Graph.Models.DirectoryObject directoryObject in deviceInfo.RegisteredUsers)
                        {
                            (string displayName, string email) = connector.GetUserDisplaynameAndEmail(directoryObject.Id);
                            if (!string.IsNullOrWhiteSpace(email))
                            {
                                RegisteredUsers.Add(displayName + " (" + email + ")");
                            }
                        }
                    }
                }
                catch (Exception exROs)
                {
                    log.Log.WriteException("Exception parsing Registered Users from Entra.", exROs);
                }
            }

            /// <summary>
            /// Represents possible values for <see cref="EntraDeviceFullDetails.DeviceOwnership"/>.
            /// </summary>
            public enum DeviceOwnershipValue
            {
                /// <summary>
                /// Unknown value.
                /// </summary>
                unknown,
                /// <summary>
                /// Device is owned by the company.
                /// </summary>
                company,
                /// <summary>
                /// Device is owned by the user.
                /// </summary>
                personal
            }

            /// <summary>
            /// Represents possible values for <see cref="EntraDeviceFullDetails.EnrollmentType"/>.
            /// </summary>
            public enum EnrollmentTypeValue
            {
                /// <summary>
                /// Unknown value.
                /// </summary>
                unknown,
                /// <summary>
                /// Device was enrolled by a user.
                /// </summary>
                userEnrollment,
                /// <summary>
                /// Device was deployed using device enrollment manager.
                /// </summary>
                deviceEnrollmentManager,
                /// <summary>
                /// Device was enrolled via a bulk enrollment.
                /// </summary>
                appleBulkWithUser,
                /// <summary>
                /// Device was bulk enrolled but not assigned to a user.
                /// </summary>
                appleBulkWithoutUser,
                /// <summary>
                /// Device was Azure AD joined.
                /// </summary>
                windowsAzureADJoin,
                /// <summary>
                /// Windows 10 device was bulk enrolled but not assigned to a user.
                /// </summary>
                windowsBulkUserless,
                /// <summary>
                /// Windows 10 device was auto enrolled.
                /// </summary>
                windowsAutoEnrollment,
                /// <summary>
                /// These members carry no summaries. The names must match the enrollment type text
                /// from Graph, ignoring case, for Parse to map them.
                /// </summary>
                windowsBulkAzureDomainJoin,
                windowsCoManagement,
                windowsAzureADJoinUsingDeviceAuth,
                appleUserEnrollment,
                appleUserEnrollmentWithServiceAccount,
            }

            /// <summary>
            /// Enum of valid management type values.
            /// </summary>
            public enum ManagementTypeValue
            {
                /// <summary>
                /// Exchange ActiveSync.
                /// </summary>
                eas,
                /// <summary>
                /// Mobile Device Management, such as Mobile Device Management for Office 365.
                /// </summary>
                mdm,
                /// <summary>
                /// EAS and MDM MDM is not always on.
                /// </summary>
                easMdm,
                /// <summary>
                /// Microsoft Intune.
                /// </summary>
                intuneClient,
                /// <summary>
                /// EAS and Intune.
                /// </summary>
                easIntuneClient,
                /// <summary>
                /// System Center Configuration Manager.
                /// </summary>
                configurationManagerClient,
                /// <summary>
                /// Intune and MDM.
                /// </summary>
                configurationManagerClientMdm,
                /// <summary>
                /// Intune, MDM, and EAS.
                /// </summary>
                configurationManagerClientMdmEas,
                /// <summary>
                /// Unknown.
                /// </summary>                
                unknown,
                /// <summary>
                /// Jamf.
                /// </summary>
                jamf,
                /// <summary>
                /// Google Cloud Desktop Policy Controller.
                /// </summary>
                googleCloudDevicePolicyController
            }
        }
    }

    /// <summary>
    /// Represents BitLocker credentials stored in Entra.
    /// </summary>
    public class EntraDeviceCredentials
    {
        /// <summary>
        /// Gets or sets the hostname of the device.
        /// </summary>
        public string Hostname { get; set; }

        /// <summary>
        /// Gets or sets the last backup date of the credentials found.
        /// </summary>
        public DateTime? LastBackupDateTime { get; set; }

        /// <summary>
        /// Gets or sets the date-time the values were retrieved from Entra.
        /// </summary>
        public DateTime? RefreshDateTime { get; set; }

        /// <summary>
        /// Gets or sets the list of Credentials stored for the device in Entra.
        /// </summary>
        public List<EntraDeviceCredentialsItem> Credentials { get; set; } = [];

        /// <summary>
        /// Sorts the Credentials by backup date.
        /// </summary>
        /// <param name="ascending">True to sort by ascending backup date; False to sort by descending backup date.</param>
        public void Sort(bool ascending = false)
        {
            // A null or empty list is left unchanged.
            if (this.Credentials == null || this.Credentials.Count == 0)
            {
                return;
            }
            if (ascending)
            {
                // OrderBy is stable, so credentials with equal backup times keep their relative
                // order. The property is replaced with a new list, not sorted in place.
                this.Credentials = [.. this.Credentials.OrderBy(c => c.BackupDateTime)];
            }
            else
            {
                this.Credentials = [.. this.Credentials.OrderByDescending(c => c.BackupDateTime)];
            }
        }
    }

    /// <summary>
    /// Represents a set of credentials stored in Entra.
    /// </summary>
    public class EntraDeviceCredentialsItem
    {
        /// <summary>
        /// Gets or sets the AccountName.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets a Base64 encoded set of credentials.
        /// </summary>
        public string Base64Password { get; set; }

        /// <summary>
        /// Gets or sets the Backup Date time.
        /// </summary>
        public DateTime BackupDateTime { get; set; }

        /// <summary>
        /// Reads the password in clear text from the Base64 Password encoded string.
        /// </summary>
        /// <param name="encoding">Encoding used for the decoded Base64 string. Default = UTF-8.</param>
        /// <returns>Decoded Password if succeeded; Null if failed.</returns>
        public string ReadPassword(string encoding = "utf-8")
        {
            // A blank value returns null without logging, which is the same result a failed decode
            // gives.
            if (string.IsNullOrWhiteSpace(this.Base64Password))
            {
                return null;
            }
            try
            {
                byte[] data = Convert.FromBase64String(this.Base64Password);
                // The encoding argument is a name passed to Encoding.GetEncoding. An unknown name
                // throws there and ends in the catch below, just like invalid Base64 does.
                return Encoding.GetEncoding(encoding).GetString(data);
            }
            catch (Exception ex)
            {
                // Only the exception is logged here, not the encoded value.
                log.Log.WriteException("Exception decoding Base64 password.", ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Provides connection support for Entra fetching devices.
    /// </summary>
    public class EntraDevicesConnector : EntraConnector
    {
        /// <summary>
        /// Initializes a new instance of the EntraDevicesConnector class with the specified graphUri, tenantId, clientId and secret.
        /// </summary>
        /// <param name="graphUri">Graph URI to the MS Graph API.</param>
        /// <param name="tenantId">Tenant ID of the Entra tenant.</param>
        /// <param name="clientId">Client ID of the app registration representing this program within the Entra tenant.</param>
        /// <param name="secret">Client Secret of the app registration representing this program within the Entra tenant.</param>
        public EntraDevicesConnector(string graphUri, string tenantId, string clientId, string secret) : base(graphUri, tenantId, clientId, secret)
        {
        }

        /// <summary>
        /// Initializes a new instance of the EntraDevicesConnector class with the specified graphUri, tenantId, clientId and privateKey parameters.
        /// </summary>
        /// <param name="graphUri">Graph URI to the MS Graph API.</param>
        /// <param name="tenantId">Tenant ID of the Entra tenant.</param>
        /// <param name="clientId">Client ID of the app registration representing this program within the Entra tenant.</param>
        /// <param name="privateKey">Private Key to use for certificate-based authentication on the app registration within the Entra tenant.</param>
        public EntraDevicesConnector(string graphUri, string tenantId, string clientId, System.Security.Cryptography.X509Certificates.X509Certificate2 privateKey) : base(graphUri, tenantId, clientId, privateKey)
        {
        }

        /// <summary>
        /// Gets the device matching the device ID specified.
        /// </summary>
        /// <param name="deviceId">Device ID to search for.</param>
        /// <returns>      
        /// If successful, the combined displayname and unique id representing an Entra object representing a device,
        /// null if no objects are found matching the <paramref name="deviceId"/> specified.
        /// </returns> 
        public EntraDeviceItem GetDevice(string deviceId)
        {
            log.Log.Write("GetDevice(" + deviceId + ")");
            // The async Graph call runs on the thread pool and is then waited on, which gives
            // callers a synchronous method. Exceptions from the call surface from Wait wrapped in
            // an AggregateException.
            Task<EntraDeviceItem> task = Task.Run(async () =>
            {
                Microsoft.Graph.Models.Device device = await this.GetDeviceAsync(deviceId);
                if (device != null)
                {
                    if (device.DeletedDateTime.HasValue)
                    {
                        // Only a deletion time already in the past counts as deleted. A device
                        // with a future DeletedDateTime is still returned.
                        if (device.DeletedDateTime.Value < DateTime.UtcNow)
                        {
                            //Object is recycled/deleted, return null.
                            return null;
                        }
                    }
                    // Objects whose OData type differs from ODATA_TYPE_DEVICE give null, the same
                    // as a device that is not found.
                    if (string.Equals(device.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return new EntraDeviceItem()
                        {
                            ID = device.Id,
                            DeviceId = device.DeviceId,
                            DisplayName = device.DisplayName
                        };
                    }
                    return null;
                }
                return null;
            });
            task.Wait();
            if (task.Result == null)
            {
                return null;
            }
            return task.Result;
        }

        /// <summary>
        /// Gets all details for a device that match the search term specified.
        /// </summary>
        /// <param name="deviceId">Device ID to search for.</param>
        /// <returns>      
        /// If successful, the combined displayname and unique id representing an Entra object representing a device,
        /// null if no objects are found matching the <paramref name="deviceId"/> specified.
        /// </returns> 
        public EntraDeviceItem.EntraDeviceFullDetails GetDeviceFullDetails(string deviceId)
        {
            log.Log.Write("GetDeviceFullDetails(" + deviceId + ")");
            // This has the same deleted and type filtering as GetDevice, but the result is the
            // fully parsed device, including owner and user lookups.
            Task<EntraDeviceItem.EntraDeviceFullDetails> task = Task.Run(async () =>
            {
                Microsoft.Graph.Models.Device device = await this.GetDeviceFullDetailsAsync(deviceId);
                if (device != null)
                {
                    if (device.DeletedDateTime.HasValue)
                    {
                        if (device.DeletedDateTime.Value < DateTime.UtcNow)
                        {
                            //Object is recycled/deleted, return null.
                            return null;
                        }
                    }
                    if (string.Equals(device.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        EntraDeviceItem.EntraDeviceFullDetails rval = new EntraDeviceItem.EntraDeviceFullDetails();
                        rval.Parse(device, this);
                        return rval;
                    }
                    return null;
                }
                return null;
            });
            task.Wait();
            if (task.Result == null)
            {
                return null;
            }
            return task.Result;
        }

        /// <summary>
        /// Searches for devices asynchronously.
        /// </summary>
        /// <param name="displayName">Text to search for.</param>
        /// <param name="limit">Limit of results to fetch. Up to a max of 999.</param>
        /// <param name="nextPageUrl">URL to the next page of results for continuation purposes.</param>
        /// <returns>Returns a Microsoft.Graph.Models.DeviceCollectionResponse instance.</returns>
        internal async Task<Microsoft.Graph.Models.DeviceCollectionResponse> SearchDeviceAsync(string displayName, int limit = 100, string nextPageUrl = null)
        {
            // A blank search text gives null instead of a query that would match every device.
            // SearchDevice then returns an empty list.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                return null;
            }
            Microsoft.Graph.GraphServiceClient graphServiceClient = this.GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            // The search text is escaped before it is placed inside the quoted startswith filter,
            // so a quote in the text cannot end the string literal early.
            displayName = this.EscapeFilter(displayName);
            if (string.IsNullOrWhiteSpace(nextPageUrl))
            {
                return await graphServiceClient.Devices.GetAsync(config =>
                {
                    config.QueryParameters.Select = ["displayName", "id", "DeviceId"];
                    config.QueryParameters.Filter = "startswith(displayName, '" + displayName + "')";
                    config.QueryParameters.Top = limit;
                    // Graph requires the eventual consistency header for advanced directory
                    // queries. The header is sent on every page.
                    config.Headers.Add("ConsistencyLevel", "eventual");
                });
            }
            else
            {
                // Continuation requests go to the next-page link but apply the same select, filter
                // and page size again.
                return await graphServiceClient.Devices.WithUrl(nextPageUrl).GetAsync(config =>
                {
                    config.QueryParameters.Select = ["displayName", "id", "DeviceId"];
                    config.QueryParameters.Filter = "startswith(displayName, '" + displayName + "')";
                    config.QueryParameters.Top = limit;
                    config.Headers.Add("ConsistencyLevel", "eventual");
                });
            }
        }

        /// <summary>
        /// Searches for devices that match the search term specified.
        /// </summary>
        /// <param name="searchTerm">Text to search for.</param>
        /// <returns>      
        /// If successful, a list of objects combining the displayname and unique id representing an Entra object representing a device,
        /// an empty list if no objects are found matching the searchTerm specified.
        /// </returns> 
        public List<EntraDeviceItem> SearchDevice(string searchTerm)
        {
            log.Log.Write("SearchDevice(" + searchTerm + ")");
            Task<List<EntraDeviceItem>> task = Task.Run(async () =>
            {
                List<EntraDeviceItem> results = [];
                Microsoft.Graph.Models.DeviceCollectionResponse response = await this.SearchDeviceAsync(searchTerm, 100);
                results.AddRange(DeviceCollectionToList(response));
                // Pages are followed until Graph stops returning a next link, so the result holds
                // every match, 100 per request. For example, 250 matches take three requests.
                while (response != null && !string.IsNullOrWhiteSpace(response.OdataNextLink))
                {
                    response = await this.SearchDeviceAsync(searchTerm, 100, response.OdataNextLink);
                    results.AddRange(DeviceCollectionToList(response));
                }
                return results;
            });
            task.Wait();
            if (task.Result == null)
            {
                return [];
            }
            return task.Result;
        }

        /// <summary>
        /// Gets a list of owned devices for a user asynchronously.
        /// </summary>
        /// <param name="userId">User's ID to get the list of owned devices for.</param>
        /// <param name="onlyWindowsDevices">True to only get windows devices.</param>
        /// <param name="limit">Current limit of results; used for continuation purposes and only worked with nextPageUrl != null.</param>
        /// <param name="nextPageUrl">URL to the next page of results for continuation purposes.</param>
        /// <returns>Returns a Microsoft.Graph.Models.DeviceCollectionResponse instance.</returns>
        internal async Task<Microsoft.Graph.Models.DeviceCollectionResponse> GetOwnedDevicesAsync(string userId, bool onlyWindowsDevices, int limit = 100, string nextPageUrl = null)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return null;
            }
            Microsoft.Graph.GraphServiceClient graphServiceClient = this.GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            if (string.IsNullOrWhiteSpace(nextPageUrl))
            {
                return await graphServiceClient.Users[userId].OwnedDevices.GraphDevice.GetAsync(config =>
                {
                    config.QueryParameters.Select = ["displayName", "id", "deviceId"];
                    if (onlyWindowsDevices)
                    {
                        // The value is sent in double quotes as Graph $search expects, and $search
                        // works only together with the ConsistencyLevel header set below.
                        config.QueryParameters.Search = "\"operatingSystem:Windows\"";
                    }
                    config.QueryParameters.Top = limit;
                    // Results come sorted by display name, and each page of 100 continues that
                    // order.
                    config.QueryParameters.Orderby = ["displayName asc"];
                    config.Headers.Add("ConsistencyLevel", "eventual");
                });
            }
            else
            {
                return await graphServiceClient.Users[userId].OwnedDevices.GraphDevice.WithUrl(nextPageUrl).GetAsync(config =>
                {
                    config.QueryParameters.Select = ["displayName", "id", "deviceId"];
                    if (onlyWindowsDevices)
                    {
                        config.QueryParameters.Search = "\"operatingSystem:Windows\"";
                    }
                    config.QueryParameters.Top = limit;
                    config.QueryParameters.Orderby = ["displayName asc"];
                    config.Headers.Add("ConsistencyLevel", "eventual");
                });
            }
        }

        /// <summary>
        /// Gets the list of owned devices for a user.
        /// </summary>
        /// <param name="userId">User's ID to get the list of owned devices for.</param>
        /// <param name="onlyWindowsDevices">True to return only windows workstation and server devices.</param>
        /// <returns>      
        /// If successful, a list of objects combining the displayname and unique id representing an Entra object representing a device,
        /// an empty list if object not found or an error occurs.
        /// </returns> 
        public List<EntraDeviceItem> GetOwnedDevices(string userId, bool onlyWindowsDevices)
        {
            log.Log.Write("GetOwnedDevices(" + userId + ")");
            Task<List<EntraDeviceItem>> task = Task.Run(async () =>
            {
                List<EntraDeviceItem> results = [];
                Microsoft.Graph.Models.DeviceCollectionResponse response = await this.GetOwnedDevicesAsync(userId, onlyWindowsDevices, 100);
                results.AddRange(DeviceCollectionToList(response));
                // This follows paging the same way as SearchDevice. A blank user id returns null
                // on the first call, which ends as an empty list.
                while (response != null && !string.IsNullOrWhiteSpace(response.OdataNextLink))
                {
                    response = await this.GetOwnedDevicesAsync(userId, onlyWindowsDevices, 100, response.OdataNextLink);
                    results.AddRange(DeviceCollectionToList(response));
                }
                return results;
            });
            task.Wait();
            if (task.Result == null)
            {
                return [];
            }
            return task.Result;
        }

        /// <summary>
        /// Converts a Microsoft.Graph.Models.DeviceCollectionResponse to a List of EntraDeviceItems.
        /// </summary>
        /// <param name="response">Response collection to convert to a list.</param>
        /// <returns>Returns a list of <see cref="EntraDeviceItem"/> instances.</returns>
        private List<EntraDeviceItem> DeviceCollectionToList(Microsoft.Graph.Models.DeviceCollectionResponse response)
        {
            List<EntraDeviceItem> rval = [];
            if (response != null && response.Value != null && response.Value.Count > 0)
            {
                foreach (Microsoft.Graph.Models.Device device in response.Value)
                {
                    // Devices already deleted are skipped instead of ending the conversion, so the
                    // rest of the page is still returned.
                    if (device.DeletedDateTime.HasValue)
                    {
                        if (device.DeletedDateTime.Value < DateTime.UtcNow)
                        {
                            //Object is recycled/deleted, skip.
                            continue;
                        }
                    }
                    // Only entries of the device OData type are kept. A null or empty response
                    // gives an empty list, never null.
                    if (string.Equals(device.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        rval.Add(new EntraDeviceItem()
                        {
                            ID = device.Id,
                            DeviceId = device.DeviceId,
                            DisplayName = device.DisplayName
                        });
                    }
                }
            }
            return rval;
        }

        /// <summary>
        /// Converts a Microsoft.Graph.Models.DirectoryObjectCollectionResponse to a List of EntraDeviceItems.
        /// </summary>
        /// <param name="response">Response collection to convert to a list.</param>
        /// <returns>Returns a list of <see cref="EntraDeviceItem"/> instances.</returns>
        private List<EntraDeviceItem> DirectoryObjectCollectionToList(Microsoft.Graph.Models.DirectoryObjectCollectionResponse response)
        {
            List<EntraDeviceItem> rval = [];
            if (response != null && response.Value != null && response.Value.Count > 0)
            {
                // The loop variable casts each directory object to Device, so the list is expected
                // to hold device objects only.
                foreach (Microsoft.Graph.Models.Device device in response.Value)
                {
                    if (device.DeletedDateTime.HasValue)
                    {
                        if (device.DeletedDateTime.Value < DateTime.UtcNow)
                        {
                            //Object is recycled/deleted, skip.
                            continue;
                        }
                    }
                    if (string.Equals(device.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                    {
                        rval.Add(new EntraDeviceItem()
                        {
                            ID = device.Id,
                            DeviceId = device.DeviceId,
                            DisplayName = device.DisplayName
                        });
                    }
                }
            }
            return rval;
        }
    }

    /// <summary>
    /// Represents a generic entra entity.
    /// </summary>
    public class EntraEntity
    {
        /// <summary>
        /// Gets or sets the unique ID.
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// Gets or sets the display name to show for the entity.
        /// </summary>
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// Represents a generic Entra group entity.
    /// </summary>
    public class EntraGroupItem : EntraEntity
    {
    }
}
