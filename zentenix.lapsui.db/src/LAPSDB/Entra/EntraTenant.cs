/*
 * Stores Entra tenant registrations in the SQLite EntraTenant table and links each one to a
 * virtual ADContainer row. That row's Name serves as the tenant's display name, and its DN has the
 * form DC={tenantId},DC=Entra. CreateTable builds the current schema, and UpdateTable adds columns
 * step by step to older tables. The static Add methods insert the container first and then the
 * tenant row that references it, while GetById and GetAllTenants join the two tables back into
 * EntraTenant objects and Update writes an object back and renames its container. Client secrets
 * and proxy passwords pass through Encryption.Protect on write and Encryption.UnProtect on read,
 * so instances hold the unprotected values.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.log;
using zentenix.system;
using zentenix.system.Security;

namespace zentenix.lapsui.db.LAPSDB.Entra
{
    /// <summary>
    /// Implements IDatabaseTable, where CreateTable gives the current schema and UpdateTable
    /// migrates older ones. An instance is one tenant row plus its container's Name. TID stays -1
    /// until the object is loaded from the database. ProxyUsername and ProxyPassword have private
    /// setters, so only the loaders fill them and only Update clears them; changing the stored
    /// credentials goes through SetProxyCredentials.
    /// </summary>
    [DatabaseAttr(6,2)]
    public class EntraTenant : IDatabaseTable
    {
        #region Variables
        /// <summary>
        /// Graph scope used when no Graph URI is supplied; the Add methods and Update substitute it
        /// for a blank value.
        /// </summary>
        public const string DEFAULT_GRAPH_URI = "https://graph.microsoft.com/.default";        
        /// <summary>
        /// Stored values for CertificateStore. GetPrivateKey compares them with the case-sensitive
        /// == operator and maps them to StoreName.My and StoreName.Root.
        /// </summary>
        public const string STORENAME_MY = "MY";
        public const string STORENAME_ROOT = "ROOT";
        /// <summary>
        /// Marker password. SetProxyCredentials treats a password equal to this exact string
        /// (ordinal comparison) as a request to keep the stored password, and then updates only the
        /// username.
        /// </summary>
        public const string PROXY_PASSWORD_PLACEHOLDER = "==OVERLAPSEntraWebProxyPasswordPlaceholder==";
        /// <summary>
        /// Serves as the column default in CreateTable and UpdateTable and as the fallback whenever
        /// a page size below 1 is supplied.
        /// </summary>
        public const int DEFAULT_GROUP_PAGE_SIZE = 20;
        #endregion
        #region Properties - Appliction/Tenant Admin
        /// <summary>
        /// -1 marks an object that was not loaded from the database; Update returns false for any
        /// TID of 0 or less.
        /// </summary>
        public long TID { get; set; } = -1;
        /// <summary>
        /// ContainerID of the virtual ADContainer created for this tenant. DeleteTenant removes a
        /// tenant by deleting this container.
        /// </summary>
        public long VirtualContainerID { get; set; }
        /// <summary>
        /// Written to the EntraGraphUri column; Update and the Add methods replace a blank value
        /// with DEFAULT_GRAPH_URI.
        /// </summary>
        public string EntraGraphUri { get; set; } = DEFAULT_GRAPH_URI;
        /// <summary>
        /// Not a column of EntraTenant. The loaders fill it from the joined ADContainer.Name, and
        /// Update writes it back to the container when it differs.
        /// </summary>
        public string DisplayName { get; set; }        
        /// <summary>
        /// Tenant GUID string. It is the lookup key of GetById(string) and is embedded in the
        /// container's DN and GUID.
        /// </summary>
        public string TenantID { get; set; }       
        public string ClientID { get; set; }        
        /// <summary>
        /// A non-blank value makes the tenant certificate-based: Update then clears SecretValue,
        /// and GetPrivateKey looks up this thumbprint.
        /// </summary>
        public string CertificateThumbprint { get; set; }
        /// <summary>
        /// Expected to be STORENAME_MY, STORENAME_ROOT or null. GetAllTenants does not load it.
        /// </summary>
        public string CertificateStore { get; set; }
        /// <summary>
        /// Held unprotected in memory; only the Encryption.Protect output is written to the
        /// SecretValue column. Update writes it only when no certificate thumbprint is set.
        /// </summary>
        public string SecretValue { get; set; }
        /// <summary>
        /// Stored as an integer. New objects start with DisableNewGroupsByDefault set.
        /// </summary>
        public TenantFlags Settings { get; set; } = TenantFlags.DisableNewGroupsByDefault;
        /// <summary>
        /// DateTime.MinValue makes IsGroupRefreshDue return true on the first check. The value is
        /// compared against DateTime.UtcNow.
        /// </summary>
        public DateTime LastGroupRefresh { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Minutes between group refreshes; Update raises any value below 10 to 10.
        /// </summary>
        public long GroupRefreshIntervalMins { get; set; } = 240;
        #region Filtering
        /// <summary>
        /// Stored as given and nullable; this class does not interpret it.
        /// </summary>
        public string GroupFilter { get; set; }
        /// <summary>
        /// Values below 1 are replaced by DEFAULT_GROUP_PAGE_SIZE on insert and in Update.
        /// </summary>
        public int GroupPageSize { get; set; } = DEFAULT_GROUP_PAGE_SIZE;
        #endregion
        #region WebProxy Properties
        /// <summary>
        /// URI string for the web proxy to use for Graph API communications.
        /// </summary>
        public string WebProxyAddress { get; set; }
        /// <summary>
        /// When true, the web proxy is not used for web requests to local destinations.
        /// </summary>
        public bool BypassProxyOnLocal { get; set; }
        /// <summary>
        /// The username to access the web proxy.
        /// </summary>
        public string ProxyUsername { get; private set; }
        /// <summary>
        /// The password to acces the web proxy.
        /// </summary>
        public string ProxyPassword { get; private set; }
        #endregion
        #endregion

        /// <summary>
        /// Creates the full current schema in one batch, so a new database needs no UpdateTable
        /// call. CertificateThumbprint, CertificateStore and SecretValue are nullable because a
        /// tenant uses either a certificate or a secret. The foreign key declares ON DELETE CASCADE
        /// from ADContainer, and DeleteTenant deletes only the container. The second statement adds
        /// the TenantID index that GetById(string) filters on.
        /// </summary>
        public void CreateTable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText = @"CREATE TABLE IF NOT EXISTS EntraTenant (TID INTEGER PRIMARY KEY AUTOINCREMENT, VirtualContainerID INTEGER NOT NULL, " +
                    "EntraGraphUri VARCHAR(1000) NOT NULL, " +
                    "TenantID VARCHAR(1000) NOT NULL, " +
                    "ClientID VARCHAR(1000) NOT NULL, " +
                    "CertificateThumbprint VARCHAR(1000) NULL, " +
                    "CertificateStore VARCHAR(1000) NULL, " +
                    "SecretValue VARCHAR(1000) NULL, " +
                    "GroupFilter VARCHAR(1000) NULL, " +                   
                    "Settings INTEGER NOT NULL, " +
                    "LastGroupRefresh DATETIME NULL, " +
                    "GroupRefreshIntervalMins INTEGER, " +
                    "WebProxyAddress VARCHAR(1000) NULL, " +
                    "BypassProxyOnLocal INTEGER NOT NULL DEFAULT(0), " +
                    "ProxyUsername VARCHAR(2000) NULL, " +
                    "ProxyPassword VARCHAR(2000) NULL, " +
                    $"GroupPageSize INTEGER NOT NULL DEFAULT({DEFAULT_GROUP_PAGE_SIZE}), " +
                    "FOREIGN KEY (VirtualContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE ); " +
                    "CREATE INDEX idx_entra_tenantid ON EntraTenant(TenantID); ";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each block is a separate if with no else, so a table at version N receives every column
        /// added after N, in version order. For example, currentVersion 3 runs the version 4, 5 and
        /// 6 blocks. Each block runs its own ALTER TABLE statements on the caller's connection.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // added certificate store in version 2
            if (currentVersion < 2)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // Existing rows receive NULL, which GetPrivateKey handles by searching both
                    // the Root and the My store.
                    command.CommandText = @"ALTER TABLE EntraTenant ADD CertificateStore VARCHAR(1000) NULL";
                    command.ExecuteNonQuery();
                }
            }
            // add GroupFilter in version 3
            if (currentVersion < 3)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // Existing rows receive a NULL filter.
                    command.CommandText = @"ALTER TABLE EntraTenant ADD GroupFilter VARCHAR(1000) NULL";
                    command.ExecuteNonQuery();
                }
            }
            // add GroupPageSize in version 4
            if (currentVersion < 4)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // SQLite accepts a new NOT NULL column only when a non-null default is given.
                    // That default also fills GroupPageSize for every existing row.
                    command.CommandText = $"ALTER TABLE EntraTenant ADD GroupPageSize INTEGER NOT NULL DEFAULT({DEFAULT_GROUP_PAGE_SIZE})";
                    command.ExecuteNonQuery();
                }
            }
            // add WebProxyAddress and BypassProxyOnLocal in version 5
            if (currentVersion < 5)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // The two columns are added by separate statements that reuse one command,
                    // because SQLite's ALTER TABLE ADD adds one column at a time.
                    command.CommandText = @"ALTER TABLE EntraTenant ADD WebProxyAddress VARCHAR(1000) NULL";
                    command.ExecuteNonQuery();
                    // Existing rows get 0, which the loaders read back as false.
                    command.CommandText = @"ALTER TABLE EntraTenant ADD BypassProxyOnLocal INTEGER NOT NULL DEFAULT(0)";
                    command.ExecuteNonQuery();
                }
            }
            // add ProxyUsername and ProxyPassword in version 6
            if (currentVersion < 6)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // The username and password are stored separately from WebProxyAddress, and
                    // the loaders keep them only when both are non-blank.
                    command.CommandText = @"ALTER TABLE EntraTenant ADD ProxyUsername VARCHAR(2000) NULL";
                    command.ExecuteNonQuery();
                    command.CommandText = @"ALTER TABLE EntraTenant ADD ProxyPassword VARCHAR(2000) NULL";
                    command.ExecuteNonQuery();
                }
            }
        }

        #region Helper functions
        /// <summary>
        /// <para>Check next group refresh according to interval</para>
        /// </summary>
        /// <returns>True if refresh is due, else false</returns>
        public bool IsGroupRefreshDue()
        {
            // Returns true only when the current UTC time is strictly later than LastGroupRefresh
            // plus the interval. Example: a last refresh at 08:00 UTC with the default 240 minutes
            // gives 12:00 UTC, so the result is false at exactly 12:00 and true at 12:01. An unset
            // LastGroupRefresh (MinValue) is due immediately.
            if (LastGroupRefresh + TimeSpan.FromMinutes(GroupRefreshIntervalMins) < DateTime.UtcNow)
            {
                return true;
            }
            return false;
        }
        #endregion
        #region Static functions - Create
        /// <summary>
        /// <para>Add a new tenant with a client secret for app authentication.</para>
        /// </summary>
        /// <param name="tenantId">GUID string for tenant ID</param>
        /// <param name="graphUrl">Graph resource URL (e.g. https://graph.microsoft.com/.default)</param>
        /// <param name="clientId">App client ID</param>
        /// <param name="secretValue">Secret value to use for authentication</param>
        /// <param name="displayName">Display name for virtual container</param>
        /// <param name="settings">Settings flags</param>
        /// <param name="groupRefreshInterval">Group refresh interval (minutes)</param>
        /// <param name="groupFilter">Custom group filter expression</param>
        /// <param name="groupPageSize">Page size for querying for groups</param>
        /// <param name="proxy">Web proxy address</param>
        /// <returns>Database ID of new tenant entry or -1 for error</returns>
        public static long AddTenantWithSecret(string tenantId, string graphUrl, string clientId, string secretValue, string displayName, TenantFlags settings, int groupRefreshInterval, string groupFilter, int groupPageSize, string proxy)
        {
            // Rejects a duplicate tenant GUID before anything is written, by throwing instead of
            // returning -1. The check uses GetById(string), which only finds tenant rows that have
            // a matching container.
            if (GetById(tenantId) != null)
            {
                throw new ArgumentException("A tenant with that GUID already exists.");
            }

            // A blank Graph URI and a page size below 1 fall back to the class defaults; for
            // example, a page size of 0 becomes 20.
            if (String.IsNullOrWhiteSpace(graphUrl))
            {
                graphUrl = DEFAULT_GRAPH_URI;
            }

            if (groupPageSize < 1)
            {
                groupPageSize = DEFAULT_GROUP_PAGE_SIZE;
            }

            // create a virtual container for this tenant's groups
            var group = new ADContainer();
            // The container holds the display name. The tenant row stores no name of its own, so
            // the loaders read it back through the join.
            group.Name = displayName;
            group.ContainerType = ADContainer.ContainerTypeValue.Virtual;
            // set the GUID and DN as will be stored for a real AD OU
            group.DistinguishedName = $"DC={tenantId},DC=Entra";
            group.GUID = tenantId;
            group.State = ADContainer.ContainerState.Normal;
            // The container is inserted first because its generated ContainerID is needed as the
            // VirtualContainerID foreign key. If Insert returns false, nothing else is written and
            // -1 is returned.
            if (group.Insert())
            {
                long newContainerID = group.ContainerID;
                using (var connection = DatabaseSettings.GetConnection())
                {
                    using (var command = new SQLiteCommand(connection))
                    {
                        // BypassProxyOnLocal takes its column default 0, and CertificateStore and
                        // the proxy credentials stay NULL. These are set afterwards through Update
                        // or SetProxyCredentials.
                        command.CommandText = "INSERT INTO EntraTenant (VirtualContainerID, EntraGraphUri, TenantID, ClientID, CertificateThumbprint, SecretValue, Settings, GroupRefreshIntervalMins, GroupFilter, GroupPageSize, WebProxyAddress) VALUES ($vcid, $guri, $tenantid, $clientid, NULL, $secret, $settings, $refresh, $filter, $gpsize, $proxy)";

                        // Only the Protect output reaches the database; GetById reverses it with
                        // UnProtect.
                        string secretEnc = Encryption.Protect(secretValue);

                        command.Parameters.AddWithValue("$vcid", newContainerID);
                        command.Parameters.AddWithValue("$guri", graphUrl);
                        command.Parameters.AddWithValue("$tenantid", tenantId);
                        command.Parameters.AddWithValue("$clientid", clientId);
                        command.Parameters.AddWithValue("$secret", secretEnc);
                        // The flags are stored as their integer value, which matches the
                        // (TenantFlags) cast in the loaders.
                        command.Parameters.AddWithValue("$settings", (int)settings);
                        command.Parameters.AddWithValue("$refresh", groupRefreshInterval);
                        command.Parameters.AddWithValue("$filter", groupFilter);
                        command.Parameters.AddWithValue("$gpsize", groupPageSize);
                        command.Parameters.AddWithValue("$proxy", proxy);

                        // ExecuteNonQuery returns the number of affected rows, so 0 means the
                        // INSERT added nothing.
                        if (command.ExecuteNonQuery() > 0)
                        {
                            // LastInsertRowId is read on the same connection that ran the INSERT,
                            // so it is the new TID.
                            return connection.LastInsertRowId;
                        }
                        // entry could not be inserted because tenant exists, delete the AD entry
                        group.Delete();
                        return -1;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// <para>Add a new tenant with a certificate for app authentication.</para>
        /// </summary>
        /// <param name="tenantId">GUID string for tenant ID</param>
        /// <param name="graphUrl">Graph resource URL (e.g. https://graph.microsoft.com/.default)</param>
        /// <param name="clientId">App client ID</param>
        /// <param name="thumbPrint">Certificate thumbprint matching PFX certificate in Machine certificate store (Personal)</param>
        /// <param name="storeName">Name of the store where the certificate is to be found (MY or ROOT)</param>
        /// <param name="displayName">Display name for virtual container</param>
        /// <param name="settings">Settings flags</param>
        /// <param name="groupRefreshInterval">Group refresh interval (minutes)</param>
        /// <param name="groupFilter">Custom group filter expression</param>
        /// <param name="groupPageSize">Page size for querying for groups</param>
        /// <param name="proxy">Web proxy address</param>
        /// <returns>Database ID of new tenant entry or -1 for error</returns>
        public static long AddTenantWithCertificate(string tenantId, string graphUrl, string clientId, string thumbPrint, string storeName, string displayName, TenantFlags settings, int groupRefreshInterval, string groupFilter, int groupPageSize, string proxy)
        {
            // Uses the same duplicate rule and the same defaults as AddTenantWithSecret.
            if (GetById(tenantId) != null)
            {
                throw new ArgumentException("A tenant with that GUID already exists.");
            }

            if (String.IsNullOrWhiteSpace(graphUrl))
            {
                graphUrl = DEFAULT_GRAPH_URI;
            }

            if (groupPageSize < 1)
            {
                groupPageSize = DEFAULT_GROUP_PAGE_SIZE;
            }

            // create a virtual container for this tenant's groups
            var group = new ADContainer();
            group.Name = displayName;
            group.ContainerType = ADContainer.ContainerTypeValue.Virtual;
            // set the GUID and DN as will be stored for a real AD OU
            group.DistinguishedName = $"DC={tenantId},DC=Entra";
            group.GUID = tenantId;
            group.State = ADContainer.ContainerState.Normal;
            // Uses the same two-step insert: the container first for its ID, then the tenant row.
            // The container is deleted again if no tenant row is inserted.
            if(group.Insert())
            {
                long newContainerID = group.ContainerID;
                using (var connection = DatabaseSettings.GetConnection())
                {
                    using (var command = new SQLiteCommand(connection))
                    {
                        // The certificate variant writes the thumbprint and store and an explicit
                        // NULL secret. The store value is written as given, and GetPrivateKey
                        // resolves only MY, ROOT or null.
                        command.CommandText = "INSERT INTO EntraTenant (VirtualContainerID, EntraGraphUri, TenantID, ClientID, CertificateThumbprint, CertificateStore, SecretValue, Settings, GroupRefreshIntervalMins, GroupFilter, GroupPageSize, WebProxyAddress ) VALUES ($vcid, $guri, $tenantid, $clientid, $thumbprint, $store, NULL, $settings, $refresh, $filter, $gpsize, $proxy)";

                        command.Parameters.AddWithValue("$vcid", newContainerID);
                        command.Parameters.AddWithValue("$guri", graphUrl);
                        command.Parameters.AddWithValue("$tenantid", tenantId);
                        command.Parameters.AddWithValue("$clientid", clientId);
                        command.Parameters.AddWithValue("$thumbprint", thumbPrint);
                        command.Parameters.AddWithValue("$store", storeName);
                        command.Parameters.AddWithValue("$settings", settings);
                        command.Parameters.AddWithValue("$refresh", groupRefreshInterval);
                        command.Parameters.AddWithValue("$filter", groupFilter);
                        command.Parameters.AddWithValue("$gpsize", groupPageSize);
                        command.Parameters.AddWithValue("$proxy", proxy);

                        if (command.ExecuteNonQuery() > 0)
                        {
                            return connection.LastInsertRowId;
                        }
                        // entry could not be inserted because tenant exists, delete the AD entry
                        group.Delete();
                        return -1;
                    }
                }
            }
            return -1;
        }
        #endregion
        #region Instance functions - Update
        /// <summary>
        /// Writes every editable column of an existing row from this object and then updates the
        /// container's display data. Returns false when TID is unset or no row has that TID. The
        /// result of the container update does not affect the return value.
        /// </summary>
        public bool Update()
        {
            if (this.TID <= 0)
            {
                return false;
            }

            // Tenant Client Secret or Certificate settings
            string secretEnc = null;
            // A blank display name or Graph URI is replaced by a default before saving, and the
            // object keeps the replacement values.
            if (String.IsNullOrWhiteSpace(this.DisplayName))
            {
                this.DisplayName = "Microsoft Entra";
            }
            if (String.IsNullOrWhiteSpace(this.EntraGraphUri))
            {
                this.EntraGraphUri = DEFAULT_GRAPH_URI;
            }
            // A thumbprint wins over a secret. With a thumbprint, the secret is cleared. Otherwise
            // a non-blank secret clears the thumbprint and store and is protected for storage. If
            // both are blank, secretEnc stays null and the SecretValue column is written as NULL.
            if (!String.IsNullOrWhiteSpace(CertificateThumbprint))
            {
                SecretValue = null;
            }
            else if (!String.IsNullOrWhiteSpace(SecretValue))
            {
                CertificateThumbprint = null;
                CertificateStore = null;
                secretEnc = Encryption.Protect(SecretValue);
            }
            // Example: an interval of 5 becomes 10, and 240 stays 240.
            if (GroupRefreshIntervalMins < 10)
            {
                GroupRefreshIntervalMins = 10;
            }
            if (GroupPageSize < 1)
            {
                GroupPageSize = DEFAULT_GROUP_PAGE_SIZE;
            }

            string proxypassEnc = null;
            // Proxy credentials are kept only as a pair. A blank username or password clears both;
            // otherwise the password held since GetById is protected again and rewritten.
            if (string.IsNullOrWhiteSpace(ProxyUsername) || string.IsNullOrWhiteSpace(ProxyPassword))
            {
                ProxyUsername = null;
                ProxyPassword = null;
            }
            else
            {
                proxypassEnc = Encryption.Protect(ProxyPassword);
            }

            using(var connection = DatabaseSettings.GetConnection())
            {
                using(var command = new SQLiteCommand(connection))
                {
                    // update entry
                    command.CommandText = "UPDATE EntraTenant SET EntraGraphUri = $entra, TenantID = $tenantid, ClientID = $clientid, CertificateThumbprint = $thumbprint, CertificateStore = $store, SecretValue = $secret, Settings = $settings, GroupRefreshIntervalMins = $grouprefresh, GroupFilter = $filter, GroupPageSize = $gpsize, WebProxyAddress = $proxy, BypassProxyOnLocal = $bypass, ProxyUsername = $proxyun, ProxyPassword = $proxypw WHERE TID = $tid";
                    // Parameters are bound by name, so the order of these calls does not matter.
                    command.Parameters.AddWithValue("$tid", TID);
                    command.Parameters.AddWithValue("$entra", this.EntraGraphUri);
                    command.Parameters.AddWithValue("$tenantid", this.TenantID);
                    command.Parameters.AddWithValue("$clientid", this.ClientID);
                    command.Parameters.AddWithValue("$thumbprint", this.CertificateThumbprint);
                    command.Parameters.AddWithValue("$store", this.CertificateStore);
                    command.Parameters.AddWithValue("$secret", secretEnc);
                    command.Parameters.AddWithValue("$settings", this.Settings);
                    command.Parameters.AddWithValue("$grouprefresh", this.GroupRefreshIntervalMins);
                    command.Parameters.AddWithValue("$filter", this.GroupFilter);
                    command.Parameters.AddWithValue("$gpsize", this.GroupPageSize);
                    command.Parameters.AddWithValue("$proxy", this.WebProxyAddress);                    
                    // The boolean is stored as a 0/1 integer, the form that SafeGetBoolean reads
                    // back.
                    command.Parameters.AddWithValue("$bypass", this.BypassProxyOnLocal ? 1 : 0);
                    command.Parameters.AddWithValue("$proxyun", this.ProxyUsername);                    
                    command.Parameters.AddWithValue("$proxypw", proxypassEnc);

                    // Zero affected rows means no row has this TID, and the container is then left
                    // untouched.
                    if (command.ExecuteNonQuery() > 0)
                    {

                        // update display name of virtual container
                        var group = new ADContainer();
                        // The container is updated only when its Name differs. DN and GUID are
                        // then rebuilt from the current TenantID, so a change to TenantID alone
                        // does not reach the container.
                        if(group.LoadByID(this.VirtualContainerID, false, false))
                        {
                            if(group.Name != this.DisplayName)
                            {
                                group.Name = DisplayName;
                                group.DistinguishedName = $"DC={this.TenantID},DC=Entra";
                                group.GUID = TenantID;
                                group.Update();
                            }
                        }
                        return true;
                    }
                    return false;
                }
            }            
        }
        #endregion
        #region Static functions - Get
        /// <summary>
        /// <para>Get a tenant by tenant ID</para>
        /// </summary>
        /// <param name="tenantId">GUID of tenant to retrieve</param>
        /// <returns>EntraTenant object or null if tenant does not exist</returns>
        public static EntraTenant GetById(string tenantId)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // The inner join means a tenant row without a matching ADContainer row is not
                    // returned. The column order here fixes the reader indexes below, so adding a
                    // column shifts every index after it.
                    command.CommandText = "SELECT TID, EntraGraphUri, VirtualContainerID, TenantID, ClientID, CertificateThumbprint, CertificateStore, SecretValue, Settings, GroupRefreshIntervalMins, LastGroupRefresh, Name, GroupFilter, GroupPageSize, WebProxyAddress, BypassProxyOnLocal, ProxyUsername, ProxyPassword FROM EntraTenant JOIN ADContainer ON ADContainer.ContainerID = EntraTenant.VirtualContainerID WHERE TenantID = $tenantId ";

                    command.Parameters.AddWithValue("$tenantId", tenantId);

                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first matching row is read; when no row matches, the method
                        // returns null.
                        if(!reader.Read())
                        {
                            return null;
                        }

                        // SecretValue first receives the raw column text and is replaced below
                        // when that text is non-blank.
                        var tenant = new EntraTenant()
                        {
                            TID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            EntraGraphUri = DatabaseHelpers.SafeGetString(reader, 1),
                            VirtualContainerID = DatabaseHelpers.SafeGetInt64(reader, 2),                            
                            TenantID = DatabaseHelpers.SafeGetString(reader, 3),
                            ClientID = DatabaseHelpers.SafeGetString(reader, 4),
                            CertificateThumbprint = DatabaseHelpers.SafeGetString(reader, 5),
                            CertificateStore = DatabaseHelpers.SafeGetString(reader, 6),
                            SecretValue = DatabaseHelpers.SafeGetString(reader, 7),
                            Settings = (TenantFlags)DatabaseHelpers.SafeGetInt64(reader, 8),
                            GroupRefreshIntervalMins = DatabaseHelpers.SafeGetInt64(reader, 9),
                            LastGroupRefresh = DatabaseHelpers.SafeGetDateTimeNN(reader, 10),
                            DisplayName = DatabaseHelpers.SafeGetString(reader, 11),
                            GroupFilter = DatabaseHelpers.SafeGetString(reader, 12),
                            GroupPageSize = DatabaseHelpers.SafeGetInt32(reader, 13),
                            WebProxyAddress = DatabaseHelpers.SafeGetString(reader, 14),
                            BypassProxyOnLocal = DatabaseHelpers.SafeGetBoolean(reader, 15)
                        };

                        // decrypt client secret
                        string encSecret = DatabaseHelpers.SafeGetString(reader, 7);
                        // UnProtect is not wrapped in try/catch here, so any exception it throws
                        // leaves GetById. Proxy password failures are handled differently below.
                        if(!string.IsNullOrWhiteSpace(encSecret))
                        {
                            tenant.SecretValue = Encryption.UnProtect(encSecret);
                        }

                        // decrypt web proxy username and password
                        string proxyun = DatabaseHelpers.SafeGetString(reader, 16);
                        string proxypw = DatabaseHelpers.SafeGetString(reader, 17);
                        // Credentials are loaded only as a pair, which matches how Update and
                        // SetProxyCredentials store them.
                        if (!string.IsNullOrWhiteSpace(proxyun) && !string.IsNullOrWhiteSpace(proxypw))
                        {
                            tenant.ProxyUsername = proxyun;
                            try
                            {
                                tenant.ProxyPassword = Encryption.UnProtect(proxypw);
                            }
                            catch (Exception e)
                            {
                                // A proxy password that cannot be unprotected is logged and both
                                // credential fields are cleared, so the tenant still loads,
                                // without proxy credentials.
                                Log.WriteException("Failed to decrypt Entra Web Proxy Password.", e);
                                tenant.ProxyUsername = null;
                                tenant.ProxyPassword = null;
                            }
                        }

                        return tenant;
                    }
                }
            }
        }

        /// <summary>
        /// <para>Get a tenant by numeric ID</para>
        /// </summary>
        /// <param name="tenantId">Database ID of tenant to retrieve</param>
        /// <returns>EntraTenant object or null if tenant does not exist</returns>
        public static EntraTenant GetById(long tenantId)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // Same query and column indexes as the GUID overload, filtered by TID instead.
                    command.CommandText = "SELECT TID, EntraGraphUri, VirtualContainerID, TenantID, ClientID, CertificateThumbprint, CertificateStore, SecretValue, Settings, GroupRefreshIntervalMins, LastGroupRefresh, Name, GroupFilter, GroupPageSize, WebProxyAddress, BypassProxyOnLocal, ProxyUsername, ProxyPassword FROM EntraTenant JOIN ADContainer ON ADContainer.ContainerID = EntraTenant.VirtualContainerID WHERE TID = $tenantId ";

                    command.Parameters.AddWithValue("$tenantId", tenantId);

                    using (var reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }

                        // Unlike the GUID overload, SecretValue is not taken from the raw column.
                        // It stays null unless the stored value is non-blank and is unprotected
                        // below.
                        var tenant = new EntraTenant()
                        {
                            TID = DatabaseHelpers.SafeGetInt64(reader, 0),
                            EntraGraphUri = DatabaseHelpers.SafeGetString(reader, 1),
                            VirtualContainerID = DatabaseHelpers.SafeGetInt64(reader, 2),
                            TenantID = DatabaseHelpers.SafeGetString(reader, 3),
                            ClientID = DatabaseHelpers.SafeGetString(reader, 4),
                            CertificateThumbprint = DatabaseHelpers.SafeGetString(reader, 5),
                            CertificateStore = DatabaseHelpers.SafeGetString(reader, 6),
                            Settings = (TenantFlags)DatabaseHelpers.SafeGetInt64(reader, 8),
                            GroupRefreshIntervalMins = DatabaseHelpers.SafeGetInt64(reader, 9),
                            LastGroupRefresh = DatabaseHelpers.SafeGetDateTimeNN(reader, 10),
                            DisplayName = DatabaseHelpers.SafeGetString(reader, 11),
                            GroupFilter = DatabaseHelpers.SafeGetString(reader, 12),
                            GroupPageSize = DatabaseHelpers.SafeGetInt32(reader, 13),
                            WebProxyAddress = DatabaseHelpers.SafeGetString(reader, 14),
                            BypassProxyOnLocal = DatabaseHelpers.SafeGetBoolean(reader, 15)
                        };

                        // decrypt client secret
                        string encSecret = DatabaseHelpers.SafeGetString(reader, 7);
                        if (!string.IsNullOrWhiteSpace(encSecret))
                        {
                            tenant.SecretValue = Encryption.UnProtect(encSecret);
                        }

                        // decrypt web proxy username and password
                        string proxyun = DatabaseHelpers.SafeGetString(reader, 16);
                        string proxypw = DatabaseHelpers.SafeGetString(reader, 17);
                        // Same pair rule and decrypt-failure handling as the GUID overload.
                        if (!string.IsNullOrWhiteSpace(proxyun) && !string.IsNullOrWhiteSpace(proxypw))
                        {
                            tenant.ProxyUsername = proxyun;
                            try
                            {
                                tenant.ProxyPassword = Encryption.UnProtect(proxypw);
                            }
                            catch (Exception e)
                            {
                                Log.WriteException("Failed to decrypt Entra Web Proxy Password.", e);
                                tenant.ProxyUsername = null;
                                tenant.ProxyPassword = null;
                            }
                        }

                        return tenant;
                    }
                }
            }
        }

        /// <summary>
        /// <para>Get a virtual container id by tenant database ID</para>
        /// </summary>
        /// <param name="tenantDbId">Database ID of tenant</param>
        /// <returns>ContainerID of virtual container</returns>
        public static long GetVirtualContainerIdById(long tenantDbId)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT VirtualContainerID FROM EntraTenant WHERE TID = $tenantId ";

                    command.Parameters.AddWithValue("$tenantId", tenantDbId);

                    // ExecuteScalar returns null when no row matches, and unboxing null to long
                    // throws, so callers must pass an existing TID.
                    return (long)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// <para>Get a tenant database id by its correspnding virtual container ID</para>
        /// </summary>
        /// <param name="tenantVcId">Database ID of virtual container</param>
        /// <returns>Tenant database ID</returns>
        public static long GetIdByVirtualContainerId(long tenantVcId)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT TID FROM EntraTenant WHERE VirtualContainerID = $tenantId ";

                    command.Parameters.AddWithValue("$tenantId", tenantVcId);

                    // As in GetVirtualContainerIdById, a container ID with no tenant row makes the
                    // cast throw.
                    return (long)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// <para>Get a list of all tenants</para>
        /// </summary>
        /// <returns>List of tenants (may be an empty list)</returns>
        public static IReadOnlyList<EntraTenant> GetAllTenants()
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // A lighter query: CertificateStore, SecretValue and the proxy credentials are
                    // not selected, so the returned objects leave them null, and GetById is needed
                    // for a full tenant. Rows are sorted by the container Name, which is the
                    // display name.
                    command.CommandText = "SELECT TID, EntraGraphUri, VirtualContainerID, TenantID, ClientID, CertificateThumbprint, Settings, GroupRefreshIntervalMins, LastGroupRefresh, Name, GroupFilter, GroupPageSize, WebProxyAddress, BypassProxyOnLocal FROM EntraTenant JOIN ADContainer ON ADContainer.ContainerID = EntraTenant.VirtualContainerID ORDER BY Name ASC";

                    using (var reader = command.ExecuteReader())
                    {
                        // An empty table yields an empty list, not null.
                        var tenants = new List<EntraTenant>();
                        while (reader.Read())
                        {
                            tenants.Add(new EntraTenant()
                            {
                                TID = DatabaseHelpers.SafeGetInt64(reader, 0),
                                EntraGraphUri = DatabaseHelpers.SafeGetString(reader, 1),
                                VirtualContainerID = DatabaseHelpers.SafeGetInt64(reader, 2),
                                TenantID = DatabaseHelpers.SafeGetString(reader, 3),
                                ClientID = DatabaseHelpers.SafeGetString(reader, 4),
                                CertificateThumbprint = DatabaseHelpers.SafeGetString(reader, 5),
                                Settings = (TenantFlags)DatabaseHelpers.SafeGetInt64(reader, 6),
                                GroupRefreshIntervalMins = DatabaseHelpers.SafeGetInt64(reader, 7),
                                LastGroupRefresh = DatabaseHelpers.SafeGetDateTimeNN(reader, 8),
                                DisplayName = DatabaseHelpers.SafeGetString(reader, 9),
                                GroupFilter = DatabaseHelpers.SafeGetString(reader, 10),
                                GroupPageSize = DatabaseHelpers.SafeGetInt32(reader, 11),
                                WebProxyAddress = DatabaseHelpers.SafeGetString(reader, 12),
                                BypassProxyOnLocal = DatabaseHelpers.SafeGetBoolean(reader, 13)
                            });
                        }

                        return tenants;
                    }
                }
            }
        }

        /// <summary>
        /// Count how many tenants exist
        /// </summary>
        /// <returns>Number of tenants</returns>
        public static long CountTenants()
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT COUNT(TID) FROM EntraTenant";

                    // SQLite returns COUNT as a 64-bit integer, so the cast to long matches; an
                    // empty table gives 0.
                    return (long)command.ExecuteScalar();
                }
            }
        }
        #endregion
        #region Static functions - Delete
        /// <summary>
        /// Delete a tenant
        /// </summary>
        /// <param name="tenantId">GUID string of tenant ID of tenant to delete</param>
        /// <returns>True is successful</returns>
        public static bool DeleteTenant(string tenantId)
        {
            // A missing tenant counts as success. No DELETE is issued on EntraTenant here: only
            // the container is deleted, and the schema's ON DELETE CASCADE on VirtualContainerID
            // links the tenant row to it. The result of group.Delete is not checked, so the method
            // returns true on every path.
            var tenant = GetById(tenantId);
            if(tenant == null)
            {
                return true;
            }

            // Only ContainerID is set on the ADContainer before Delete is called.
            var group = new ADContainer();
            group.ContainerID = tenant.VirtualContainerID;
            group.Delete();
            return true;
        }

        /// <summary>
        /// Delete tenant
        /// </summary>
        /// <param name="tenantDbId">Database ID of tenant to delete.</param>
        /// <returns>True</returns>
        public static bool DeleteTenant(long tenantDbId)
        {
            // Same steps as the string overload, looked up by TID.
            var tenant = GetById(tenantDbId);
            if (tenant == null)
            {
                return true;
            }

            var group = new ADContainer();
            group.ContainerID = tenant.VirtualContainerID;
            group.Delete();
            return true;
        }
        #endregion
        #region Helper functions
        /// <summary>
        /// <para>Retrieve the application authentication certificate</para>
        /// </summary>
        /// <returns>X509Certificate2 with application private key or null if no valid certificate is associated with this tenant entry</returns>
        public X509Certificate2 GetPrivateKey()
        {
            // Secret-based tenants have no thumbprint and get null right away.
            if(String.IsNullOrWhiteSpace(CertificateThumbprint))
            {
                return null;
            }

            X509Certificate2 certObj = null;

            // retrieve machine store info if not set. For compatibility reason with existing installations, try the TrustedRoot store first
            if (this.CertificateStore == null)
            {
                // A null store means both stores are tried, Root first and then My, and the first
                // certificate found wins.
                certObj = PublicKeyInfrastructure.GetCertificateFromStore(this.CertificateThumbprint, StoreName.Root, true);
                if (certObj == null)
                {
                    Log.Write($"An Entra application private key with the thumbprint {CertificateThumbprint} could not be found in the Trusted Root certificate store, trying the Personal store instead.", LogCat.Warning);
                    certObj = PublicKeyInfrastructure.GetCertificateFromStore(this.CertificateThumbprint, StoreName.My, true);
                }
            }
            else if (this.CertificateStore == STORENAME_MY)
            {
                // Explicit store names must match exactly. Any other value, such as "my" or an
                // empty string, skips the lookup and reaches the null check below.
                certObj = PublicKeyInfrastructure.GetCertificateFromStore(this.CertificateThumbprint, StoreName.My, true);
            }
            else if (this.CertificateStore == STORENAME_ROOT)
            {
                certObj = PublicKeyInfrastructure.GetCertificateFromStore(this.CertificateThumbprint, StoreName.Root, true);
            }
            
            // When the null-store path fails in both stores, two warnings are logged: the Root one
            // above and this one.
            if(certObj == null)
            {
                Log.Write($"An Entra application private key with the thumbprint {CertificateThumbprint} could not be found in the certificate store.", LogCat.Warning);

            }
            return certObj;
        }

        /// <summary>
        /// Generate the DN for a tenant, optionally using a group or a group and device
        /// </summary>
        /// <param name="tenantId">Tenant GUID string (e.g. 12345678-1234-1234-1234-1234567890AB)</param>
        /// <param name="groupId">Optional: Group GUID string (e.g. 12345678-1234-1234-1234-1234567890AB)</param>
        /// <param name="deviceId">Optional (needs groupid): Device GUID string (e.g. 12345678-1234-1234-1234-1234567890AB)</param>
        /// <returns>Distinguished Name [DN] string</returns>
        public static string CreateEntraElementDistinguishedName(string tenantId, string groupId = null, string deviceId = null)
        {
            // A device needs a group: a deviceId without a groupId yields only the tenant DN.
            // Example with tenant T, group G and device D: "CN=D,OU=G,DC=T,DC=Entra". With only T
            // and G: "OU=G,DC=T,DC=Entra". The tenant-only form matches the container DN set by
            // the Add methods and Update.
            if (!String.IsNullOrWhiteSpace(deviceId) && !String.IsNullOrWhiteSpace(groupId))
            {
                return $"CN={deviceId},OU={groupId},DC={tenantId},DC=Entra";
            }
            else if (!String.IsNullOrWhiteSpace(groupId))
            {
                return $"OU={groupId},DC={tenantId},DC=Entra";
            }
            else
            {
                return $"DC={tenantId},DC=Entra";
            }
        }

        /// <summary>
        /// <para>Set the web proxy username for the given tenant</para>
        /// </summary>
        /// <param name="tenantDbId">Database ID of tenant</param>
        /// <param name="username">Username as a string or null for anonymous</param>
        /// <returns>True if operation successful</returns>
        public static bool SetProxyUsername(long tenantDbId, string username)
        {
            // A blank username is stored as NULL.
            if (String.IsNullOrWhiteSpace(username))
            {
                username = null;
            }

            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // Only the username changes and the stored ProxyPassword is left as it is,
                    // which the placeholder path of SetProxyCredentials relies on.
                    command.CommandText = "UPDATE EntraTenant SET ProxyUsername = $proxyun WHERE TID = $tid";
                    command.Parameters.AddWithValue("$tid", tenantDbId);
                    command.Parameters.AddWithValue("$proxyun", username);

                    // False means no row has this TID.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// <para>Set the web proxy credentials for the given tenant</para>
        /// </summary>
        /// <param name="tenantDbId">Database ID of tenant</param>
        /// <param name="username">Username as a string or null for anonymous</param>
        /// <param name="password">Password as a string or null for an anonymous</param>
        /// <returns>True if operation successful</returns>
        public static bool SetProxyCredentials(long tenantDbId, string username, string password)
        {
            // Examples: ("u", "") and ("", "p") both clear the pair to NULL. ("u",
            // PROXY_PASSWORD_PLACEHOLDER) updates only the username and keeps the stored password.
            // ("u", "p") stores u together with the Protect output of p.
            string proxypwEnc = null;
            if (String.IsNullOrWhiteSpace(username) || String.IsNullOrWhiteSpace(password))
            {
                username = null;
                password = null;                
            }
            else
            {
                // The placeholder check runs only after both values are non-blank and compares
                // ordinally, so a case variant of the marker is protected and stored as a real
                // password.
                if (String.Equals(password, PROXY_PASSWORD_PLACEHOLDER, StringComparison.Ordinal))
                {
                    return EntraTenant.SetProxyUsername(tenantDbId, username);
                }

                proxypwEnc = Encryption.Protect(password);
            }

            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "UPDATE EntraTenant SET ProxyUsername = $proxyun, ProxyPassword = $proxypw WHERE TID = $tid";
                    command.Parameters.AddWithValue("$tid", tenantDbId);
                    command.Parameters.AddWithValue("$proxyun", username);
                    command.Parameters.AddWithValue("$proxypw", proxypwEnc);

                    if (command.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }
        #endregion
        #region Enums
        /// <summary>
        /// The values are integers stored in the Settings column. DisableGroups and UseCache are
        /// extra names for the same values 2 and 1, so they compare equal to the original members.
        /// </summary>
        public enum TenantFlags
        {
            None = 0,
            EnableDeviceCache = 1,
            DisableNewGroupsByDefault = 2,
            DisableGroups = DisableNewGroupsByDefault, UseCache = EnableDeviceCache, // zentenix.lapsui.service's spellings
        }
        #endregion
    }
}
