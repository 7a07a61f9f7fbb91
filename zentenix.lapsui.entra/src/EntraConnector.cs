/*
 * Wraps Microsoft Graph calls for one Entra tenant and exposes them to callers as blocking
 * methods. GetConnector builds a connector from a stored tenant record, choosing certificate or
 * secret authentication and copying proxy settings and extra scopes onto it. Each public method
 * runs an async body on the thread pool, waits on it, and passes the result back as simple item
 * types such as device, administrative unit, credential and BitLocker key records. The async
 * helpers share one pattern: get the Graph client from the base class, return null or zero when
 * there is none, and otherwise send a request with a fixed property selection. A static
 * application version, set once by the first constructor that finds it blank, goes into the custom
 * headers on the BitLocker requests.
 */
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.log;
using Microsoft.Graph;
using Microsoft.Graph.Users.Item;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Graph.Models;
using System.Linq;
using Microsoft.Graph.Users;
using Microsoft.Graph.Devices;
using Microsoft.Graph.Devices.Item;
using Microsoft.Graph.Devices.Item.RegisteredUsers;
using Microsoft.Graph.DirectoryNamespace.AdministrativeUnits;
using Microsoft.Graph.DirectoryNamespace.AdministrativeUnits.Item.Members;
using Microsoft.Graph.DirectoryNamespace.DeviceLocalCredentials.Item;
using Microsoft.Graph.InformationProtection.Bitlocker.RecoveryKeys;
using Microsoft.Graph.InformationProtection.Bitlocker.RecoveryKeys.Item;
using zentenix.system;

namespace zentenix.lapsui.entra
{
    /// <summary>
    /// Adds directory, device, local credential and BitLocker queries to the base connector, which
    /// supplies the Graph client, credentials and proxy settings.
    /// </summary>
    public class EntraConnector : EntraConnectorBase
    {
        /// <summary>
        /// An event raised when there is an update as to the progress of a bulk operation.
        /// </summary>
        /// <param name="progress"></param>
        public delegate void ReportProgressEvent(double progress);
        /// <summary>
        /// An event raised when the operation progresses.
        /// </summary>
        public event ReportProgressEvent ReportProgress;
        /// <summary>
        /// Starts at -1; the setter is protected, so only this class or a derived one can change
        /// it.
        /// </summary>
        public int TotalOperationCount { get; protected set; } = -1; 


        /// <summary>
        /// OData type names; the member listing below compares OdataType to the device name
        /// ignoring case, so "#microsoft.graph.Device" would match as well.
        /// </summary>
        protected const string ODATA_TYPE_DIRECTORYOBJECT = "#microsoft.graph.directoryObject";
        protected const string ODATA_TYPE_DEVICE = "#microsoft.graph.device";
        protected const string ODATA_TYPE_USER = "#microsoft.graph.user";
        protected const string ODATA_TYPE_ADMINISTRATIVE_UNIT = "#microsoft.graph.administrativeunit";


        /// <summary>
        /// Both constructors hand authentication to the base class and then fill the shared static
        /// version if it is still blank, so the first connector built in a process fixes the
        /// version for all later ones.
        /// </summary>
        public EntraConnector(string graphUri, string tenantId, string clientId, string secret) : base(graphUri,tenantId,clientId,secret)
        {
            if (String.IsNullOrWhiteSpace(ApplicationVersion))
            {
                SetApplicationVersion();
            }
        }

        /// <summary>
        /// Certificate form of the constructor; GetConnector reaches it through Activator when the
        /// tenant has a certificate thumbprint.
        /// </summary>
        public EntraConnector(string graphUri, string tenantId, string clientId, System.Security.Cryptography.X509Certificates.X509Certificate2 privateKey) : base(graphUri, tenantId, clientId, privateKey)
        {
            if (String.IsNullOrWhiteSpace(ApplicationVersion))
            {
                SetApplicationVersion();
            }
        }

        /// <summary>
        /// This controls various query options
        /// </summary>
        public bool LocalCredentialsExplicitPropertyList = false;
        /// <summary>
        /// When set, the local credentials query asks Graph to expand the credentials collection;
        /// it takes precedence over the explicit variant below because the two are checked with
        /// else-if.
        /// </summary>
        public bool LocalCredentialsExpand = false;
        /// <summary>
        /// Used only when LocalCredentialsExpand is false; it expands credentials but limits them
        /// to account name, backup time and password.
        /// </summary>
        public bool LocalCredentialsExpandExplicit = false;

        /// <summary>
        /// The version of the running application, sent with requests.
        /// </summary>
        protected static string ApplicationVersion;



        /// <summary>
        /// Escapes double-quote and escape characters.
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        protected string EscapeSearch(string search)
        {
            // Backslashes are doubled before quotes are escaped; reversing the order would double
            // the backslash added for each quote. Example: a"b\c becomes a\"b\\c.
            return search.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Escapes single-quote characters.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        protected string EscapeFilter(string filter)
        {
            // OData string literals escape a single quote by doubling it, so O'Brien becomes
            // O''Brien and cannot close the quoted value early.
            return filter.Replace("'", "''");
        }

        /// <summary>
        /// Report progress if an event handler is set.
        /// </summary>
        /// <param name="progress"></param>
        protected void ReportProgressIfSet(double progress)
        {
            // Does nothing when no handler is attached, so bulk operations can report progress
            // without checking for listeners.
            if (ReportProgress != null)
            {
                ReportProgress(progress);
            }
        }

        /// <summary>
        /// Sets the application version from the entry assembly, falling back to "1.0".
        /// </summary>
        private static void SetApplicationVersion()
        {
            // The fallback is set before the try so every path, including the early return and any
            // exception, ends with a usable value.
            string version = "1.0";
            try
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                if (entryAssembly == null)
                {
                    // Leaves early when there is no entry assembly; the finally block still runs
                    // and stores "1.0".
                    return;
                }
                version = entryAssembly.GetName().Version.ToString();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception retrieving application version. \"1.0\" will be used.", ex);
            }
            finally
            {
                // Runs on every path, so ApplicationVersion is never left blank after this call; a
                // null Version causes an exception that is logged and also ends at "1.0".
                ApplicationVersion = version;
            }
        }


        #region Public methods

        /// <summary>
        /// Builds a connector of type T from a stored tenant, or returns null after logging a
        /// warning when the ID is negative, the tenant is missing, or the tenant has neither a
        /// certificate thumbprint nor a secret. Activator picks T's constructor by the types of the
        /// arguments, so T needs constructors with the same signatures as this class.
        /// </summary>
        public static EntraConnector GetConnector<T>(long tenantDbId) where T : EntraConnector
        {
            // Get the tenant.
            if (tenantDbId < 0) { Log.Write("Unable to get connector for Entra Tenant: invalid ID.", LogCat.Warning); return null; }
            zentenix.lapsui.db.LAPSDB.Entra.EntraTenant tenant = EntraTenant.GetById(tenantDbId);
            if (tenant == null) { Log.Write($"Unable to get connector for Entra Tenant with DBID {tenantDbId}: Tenant not found.", LogCat.Warning); return null; }
            // Create the connector...
            T result = default(T);
            // A certificate thumbprint wins over a secret; a tenant that has both always
            // authenticates with the certificate.
            if (!String.IsNullOrWhiteSpace(tenant.CertificateThumbprint))
            {
                // The fourth argument is the certificate returned by GetPrivateKey, which selects
                // the X509Certificate2 constructor.
                result = (T)Activator.CreateInstance(typeof(T), tenant.EntraGraphUri, tenant.TenantID, tenant.ClientID, tenant.GetPrivateKey());
            }
            else if (!String.IsNullOrWhiteSpace(tenant.SecretValue))
            {
                result = (T)Activator.CreateInstance(typeof(T), tenant.EntraGraphUri, tenant.TenantID, tenant.ClientID, tenant.SecretValue);
            }
            else
            {
                Log.Write($"No valid authentication configuration for the tenant {tenant.DisplayName}.", LogCat.Warning);
                return null;
            }
            // Populate webproxy information
            if (result != null)
            {
                // Proxy settings are copied only after a connector exists; the base class holds
                // them for later requests.
                result.WebProxyAddress = tenant.WebProxyAddress;
                result.BypassWebProxyOnLocal = tenant.BypassProxyOnLocal;
                result.WebProxyUsername = tenant.ProxyUsername;
                result.WebProxyPassword = tenant.ProxyPassword;
                // Global extra scopes are appended to the connector's own list, and a null or
                // empty array adds nothing.
                if (zentenix.lapsui.configuration.GlobalEntraSettings.AdditionalScopes != null && zentenix.lapsui.configuration.GlobalEntraSettings.AdditionalScopes.Length > 0)
                {
                    result.AdditionalScopes.AddRange(zentenix.lapsui.configuration.GlobalEntraSettings.AdditionalScopes);
                }
            }
            // Return
            return result;
        }


        /// <summary>
        /// Gets the Display Name and e-mail address for the user with the provided ID.
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public (string displayName, string email) GetUserDisplaynameAndEmail(string userId)
        {
            Log.Write($"GetUser({userId})", LogCat.Debug);
            // Runs the async body on the thread pool and blocks on it, so awaits inside do not
            // need the caller's synchronization context; a failure in the body surfaces from Wait
            // as an AggregateException.
            Task<(string displayName, string email)> task = Task.Run(async () =>
            {
                User result = await GetUserAsync(userId);
                // A user whose deletion time is already past is treated as not found and gives
                // (null, null), the same as a missing user.
                if (result != null && result.DeletedDateTime.HasValue)
                {
                    if (result.DeletedDateTime.Value < DateTime.UtcNow)
                    {
                        return (null, null);
                    }

                }
                // Returns the display name and the Mail property; either can be null when the user
                // has no value for it.
                return result != null ? (result.DisplayName, result.Mail) : (null, null);
            });
            // Blocks the calling thread until the Graph request completes.
            task.Wait();
            return task.Result;
        }



        /// <summary>
        /// Returns every administrative unit in the tenant by following next links 100 units at a
        /// time, leaving out units whose deletion time is already past.
        /// </summary>
        public IReadOnlyList<EntraGroupItem> GetAdministrativeUnits()
        {
            var mytask = Task.Run(async () =>
            {
                List<EntraGroupItem> results = new List<EntraGroupItem>();
                bool morePages = true;
                string? nextDataLink = null;
                while (morePages)
                {
                    // The first call passes no link, so the helper builds the query; later calls
                    // pass the next link, which already carries the page size and selection.
                    AdministrativeUnitCollectionResponse? intResult = await GetAdminUnitsAsync(100, nextDataLink);
                    if (intResult.Value != null)
                    {
                        foreach (AdministrativeUnit group in intResult.Value)
                        {
                            // Only a deletion time earlier than the current UTC time excludes an
                            // entry; a missing or future time keeps it.
                            if (group.DeletedDateTime.HasValue)
                            {
                                if (group.DeletedDateTime.Value < DateTime.UtcNow)
                                {
                                    continue;
                                }
                            }
                            results.Add(new EntraGroupItem() { ID = group.Id, DisplayName = group.DisplayName });
                        }
                    }
                    // Paging: If there is a nextLink, more data.
                    if (string.IsNullOrWhiteSpace(intResult.OdataNextLink))
                    {
                        // A blank next link means the last page has been read and the loop ends.
                        morePages = false;
                    }
                    else
                    {
                        // Stores the link for the next pass; the loop keeps running until Graph
                        // returns a page with no next link.
                        nextDataLink = intResult.OdataNextLink;
                    }
                }
                return results;
            });
            mytask.Wait();
            return mytask.Result;
        }

        /// <summary>
        /// Reads one page of an administrative unit's members and returns only those that are
        /// devices, with the link for the following page in nextPageUrl, which is null when there
        /// are no more pages. Each device costs a further request, so a page of 100 members can
        /// mean up to 101 Graph calls, and the returned list can be shorter than the page.
        /// </summary>
        public IReadOnlyList<EntraDeviceItem> GetAdministrativeUnitDevices(string adminUnitId, int limit, string? nextPageUrlStart, out string? nextPageUrl)
        {
            // An out parameter cannot be captured in a lambda, so the lambda writes to this local
            // and the value is copied to nextPageUrl after the wait.
            string? npurl = null;
            nextPageUrl = null;
            var mytask = Task.Run(async () =>
            {
                List<EntraDeviceItem> results = new List<EntraDeviceItem>();
                // The page size passed here is fixed at 100; nextPageUrlStart is null for the
                // first page and the earlier returned link for later ones.
                DirectoryObjectCollectionResponse? adminUnitMembers = await GetAdminUnitMembersAsync(adminUnitId, 100, nextPageUrlStart);
                if (adminUnitMembers.Value != null)
                {
                    foreach (DirectoryObject directoryObject in adminUnitMembers.Value)
                    {
                        if (directoryObject.DeletedDateTime.HasValue)
                        {
                            if (directoryObject.DeletedDateTime.Value < DateTime.UtcNow)
                            {
                                continue;
                            }
                        }
                        // Check for the object being a device (as is the case with Entra joined devices), there's no display name in this instance.
                        if (String.Equals(directoryObject.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase)) 
                        {
                            // So we need to go and fetch the device to get its display name.
                            Device? deviceResult = await GetDeviceAsync(directoryObject.Id);
                            // A device lookup that returns null is skipped, so that member is
                            // dropped from the page.
                            if (deviceResult != null)
                            {
                                results.Add(new EntraDeviceItem() { ID = deviceResult.Id, DisplayName = deviceResult.DisplayName });
                            }
                        }
                    }
                    // Paging: If there is a nextLink, more data.
                    if (!String.IsNullOrWhiteSpace(adminUnitMembers.OdataNextLink))
                    {
                        // Left null when Graph gives no next link, which tells the caller this was
                        // the last page.
                        npurl = adminUnitMembers.OdataNextLink;
                    }
                }
                return results;
            });
            mytask.Wait();
            // Assigned only after Wait returns, when the lambda has finished writing npurl.
            nextPageUrl = npurl;
            return mytask.Result;
        }

        /// <summary>
        /// Collects the device members of an administrative unit across all pages, fetching each
        /// device to read its display name; users and other member types are skipped.
        /// </summary>
        public IReadOnlyList<EntraDeviceItem> GetAdministrativeUnitDevices(string adminUnitId)
        {
            var mytask = Task.Run(async () =>
            {
                List<EntraDeviceItem> results = new List<EntraDeviceItem>();
                bool morePages = true;
                string? nextDataLink = null;
                while (morePages)
                {
                    // Members are requested 100 at a time; later passes reuse the next link from
                    // the previous response.
                    DirectoryObjectCollectionResponse? adminUnitMembers = await GetAdminUnitMembersAsync(adminUnitId, 100, nextDataLink);
                    if (adminUnitMembers.Value != null)
                    {
                        foreach (DirectoryObject directoryObject in adminUnitMembers.Value)
                        {
                            if (directoryObject.DeletedDateTime.HasValue)
                            {
                                if (directoryObject.DeletedDateTime.Value < DateTime.UtcNow)
                                {
                                    continue;
                                }
                            }
                            // Check for the object being a device (as is the case with Entra joined devices)
                            if (String.Equals(directoryObject.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                            {
                                // So we need to go and fetch the device to get its display name.
                                Device? deviceResult = await GetDeviceAsync(directoryObject.Id);
                                if (deviceResult != null)
                                {
                                    results.Add(new EntraDeviceItem() { ID = deviceResult.Id, DisplayName = deviceResult.DisplayName });
                                }
                            }
                        }
                        // Paging: If there is a nextLink, more data.
                        if (string.IsNullOrWhiteSpace(adminUnitMembers.OdataNextLink))
                        {
                            // The paging decision sits inside the null check on Value, so it is
                            // made only for pages that have a member list.
                            morePages = false;
                        }
                        else
                        {
                            // The next pass requests this link and appends its devices to the same
                            // results list.
                            nextDataLink = adminUnitMembers.OdataNextLink;
                        }
                    }
                }
                return results;
            });
            mytask.Wait();
            return mytask.Result;
        }


        /// <summary>
        /// Gets the local credentials.
        /// </summary>
        /// <param name="id">This is the object ID from entra.</param>
        /// <param name="deviceId">This is the device ID from entra. The device represented by this ID is also used to resolve the hostname of the device.</param>
        /// <returns></returns>
        public EntraDeviceCredentials GetDeviceCredentials(string id, string deviceId)
        {
            // Chooses the identifier used to find the device: the object ID by default, or the
            // device ID when UseDeviceIdForLocalCreds is set in the global settings.
            string? useId = id;
            // Whichever identifier is chosen indexes the devices collection; the credential lookup
            // below always uses the DeviceId property of the device that is found.
            if (zentenix.lapsui.configuration.GlobalEntraSettings.UseDeviceIdForLocalCreds)
            {
                useId = deviceId;
            }
            Task<EntraDeviceCredentials> task = Task.Run(async () =>
            {
                EntraDeviceCredentials result = new EntraDeviceCredentials();
                // Get the device, we need this for the hostname.
                Device? entraDevice;
                try
                {
                    // Returns null for the whole call when the device cannot be found or the
                    // request throws, so the caller gets no result rather than one without a
                    // hostname.
                    entraDevice = await GetDeviceAsync(useId);
                    if (entraDevice == null)
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception getting Entra Device " + useId + ".", ex);
                    return null;
                }
                // The hostname is set before credentials are read, so a credential failure still
                // returns a result that names the device.
                result.Hostname = entraDevice.DisplayName;
                Log.Write("Matched device with ID " + useId + " to hostname " + result.Hostname + " (Id: " + entraDevice.Id + ", deviceId: " + entraDevice.DeviceId + ").", LogCat.Debug);
                try
                {
                    DateTime? nullDateTime = null;
                    // Local credentials are keyed by the device's DeviceId, not its object ID,
                    // which is why the device is fetched first.
                    DeviceLocalCredentialInfo? credentials = await GetDeviceLocalCredentialsAsync(entraDevice.DeviceId);
                    if (credentials != null)
                    {
                        // Graph's offsets are turned into UTC DateTime values; a missing value
                        // stays null instead of becoming a default date.
                        result.LastBackupDateTime = credentials.LastBackupDateTime.HasValue ? credentials.LastBackupDateTime.Value.UtcDateTime : nullDateTime;
                        result.RefreshDateTime = credentials.RefreshDateTime.HasValue ? credentials.RefreshDateTime.Value.UtcDateTime : nullDateTime;
                        Log.Write("Last Backup Date Time: {0}", LogCat.Debug, result.LastBackupDateTime.HasValue ? result.LastBackupDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "Null");
                        Log.Write("Refresh Date Time: {0}", LogCat.Debug, result.RefreshDateTime.HasValue ? result.RefreshDateTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "Null");
                        if (credentials.Credentials != null && credentials.Credentials.Count > 0)
                        {
                            Log.Write($"Found {credentials.Credentials.Count} Local Credentials for this device.", LogCat.Debug);
                            foreach (DeviceLocalCredential credential in credentials.Credentials)
                            {
                                // Each returned credential becomes one item; a missing backup time
                                // becomes DateTime.MinValue, and the password is kept in the
                                // Base64 form Graph returns.
                                EntraDeviceCredentialsItem item = new EntraDeviceCredentialsItem()
                                {
                                    AccountName = credential.AccountName,
                                    BackupDateTime = credential.BackupDateTime.HasValue ? credential.BackupDateTime.Value.UtcDateTime : DateTime.MinValue,
                                    Base64Password = credential.PasswordBase64
                                };
                                result.Credentials.Add(item);
                            }
                        }
                        else
                        {
                            Log.Write("Found 0 Local Credentials for this device.", LogCat.Debug);
                        }
                    }
                    else
                    {
                        Log.Write("Failed to read local credentials for the device " + entraDevice.DeviceId + ". Entra returned no results.", LogCat.Warning);
                    }
                }
                catch (Exception ex)
                {
                    // Credential errors are logged without rethrowing, so the caller still gets
                    // the hostname with an empty credential list.
                    Log.Write("Exception getting credentials for Entra Device " + deviceId + ". The message returned was: " + ex.Message, LogCat.Error);
                }
                // Called on every path that gets here, including when no credentials were found or
                // reading them threw.
                result.Sort(false);
                return result;
            });
            task.Wait();
            return task.Result;
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Returns only the display name, object ID and device ID, the three fields the listing and
        /// credential lookups read. When a URL is given, WithUrl sends the request there instead of
        /// to the path built from deviceId.
        /// </summary>
        protected async Task<Device?> GetDeviceAsync(string deviceId, string? nextPageUrl = null)
        {
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            // No URL means the request path is built from deviceId.
            if (String.IsNullOrWhiteSpace(nextPageUrl))
            {
                return await graphServiceClient.Devices[deviceId].GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "id", "DeviceId" };
                });
            }
            else
            {
                // The select is still applied on this path, so the same three fields come back.
                return await graphServiceClient.Devices[deviceId].WithUrl(nextPageUrl).GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "id", "DeviceId" };
                });
            }
        }

        /// <summary>
        /// Unlike GetDeviceAsync there is no property selection, so Graph returns its default
        /// device properties, and registeredUsers is expanded into the response.
        /// </summary>
        internal async Task<Device?> GetDeviceFullDetailsAsync(string deviceId, string? nextPageUrl = null)
        {
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            if (String.IsNullOrWhiteSpace(nextPageUrl))
            {
                // Expanding registeredUsers returns the users with the device in one request
                // instead of a separate call.
                return await graphServiceClient.Devices[deviceId].GetAsync((config) =>
                {
                    config.QueryParameters.Expand = new string[] { "registeredUsers" };
                });
            }
            else
            {
                return await graphServiceClient.Devices[deviceId].WithUrl(nextPageUrl).GetAsync((config) =>
                {
                    config.QueryParameters.Expand = new string[] { "registeredUsers" };
                });
            }
        }

        /// <summary>
        /// Gets a user.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="nextPageUrl"></param>
        /// <returns></returns>
        internal async Task<User?> GetUserAsync(string userId, string? nextPageUrl = null)
        {
            // A null client from the base class gives null, which callers treat the same as a
            // missing user.
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            if (String.IsNullOrWhiteSpace(nextPageUrl))
            {
                // Only displayName and mail are requested, the two values
                // GetUserDisplaynameAndEmail reads.
                return await graphServiceClient.Users[userId].GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "mail" };
                });
            }
            else
            {
                return await graphServiceClient.Users[userId].WithUrl(nextPageUrl).GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "mail" };
                });
            }
        }

        /// <summary>
        /// Reads the local credential record for one device ID; the three public flags decide the
        /// select and expand options on both request paths, and the path that uses a URL adds "(P)"
        /// to its debug messages.
        /// </summary>
        internal async Task<DeviceLocalCredentialInfo?> GetDeviceLocalCredentialsAsync(string deviceId, string? nextPageUrl = null)
        {
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            if (String.IsNullOrWhiteSpace(nextPageUrl))
            {
                return await graphServiceClient.Directory.DeviceLocalCredentials[deviceId].GetAsync((config) =>
                {
                    // The explicit list is independent of the expand flags and can be combined
                    // with either of them.
                    if (LocalCredentialsExplicitPropertyList) { Log.Write("GetDeviceLocalCredentials - Using an explicit property list in the query.", LogCat.Debug); config.QueryParameters.Select = new string[] { "lastBackupDateTime", "refreshDateTime", "credentials" }; }
                    // Expand and ExpandExplicit both write Expand, so the else-if makes
                    // LocalCredentialsExpand win when both are set.
                    if (LocalCredentialsExpand) { Log.Write("GetDeviceLocalCredentials - Expanding the credentials attribute.", LogCat.Debug); config.QueryParameters.Expand = new string[] { "credentials" }; }
                    else if (LocalCredentialsExpandExplicit) { Log.Write("GetDeviceLocalCredentials - Expanding the credentials attribute using an explicit list of attributes.", LogCat.Debug); config.QueryParameters.Expand = new string[] { "credentials($select=accountName,backupDateTime,passwordBase64)" }; }
                });
            }
            else
            {
                return await graphServiceClient.Directory.DeviceLocalCredentials[deviceId].WithUrl(nextPageUrl).GetAsync((config) =>
                {
                    if (LocalCredentialsExplicitPropertyList) { Log.Write("GetDeviceLocalCredentials (P) - Using an explicit property list in the query.", LogCat.Debug); config.QueryParameters.Select = new string[] { "lastBackupDateTime", "refreshDateTime", "credentials" }; }
                    if (LocalCredentialsExpand) { Log.Write("GetDeviceLocalCredentials (P) - Expanding the credentials attribute.", LogCat.Debug); config.QueryParameters.Expand = new string[] { "credentials" }; }
                    else if (LocalCredentialsExpandExplicit) { Log.Write("GetDeviceLocalCredentials (P) - Expanding the credentials attribute using an explicit list of attributes.", LogCat.Debug); config.QueryParameters.Expand = new string[] { "credentials($select=accountName,backupDateTime,passwordBase64)" }; }
                });
            }
        }

        /// <summary>
        /// Fetches one page of administrative units with only ID and display name; limit becomes
        /// the $top page size.
        /// </summary>
        internal async Task<AdministrativeUnitCollectionResponse?> GetAdminUnitsAsync(int limit = 100, string? nextPageUrl = null)
        {
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            if (String.IsNullOrWhiteSpace(nextPageUrl))
            {
                return await graphServiceClient.Directory.AdministrativeUnits.GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "id" };
                    // With the default limit of 100, Graph returns at most 100 units per page and
                    // a next link when there are more.
                    config.QueryParameters.Top = limit;
                });
            }
            else
            {
                return await graphServiceClient.Directory.AdministrativeUnits.WithUrl(nextPageUrl).GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "id" };
                    config.QueryParameters.Top = limit;
                });
            }
        }

        /// <summary>
        /// Fetches one page of members of the given administrative unit, with only ID and display
        /// name selected and limit as the page size.
        /// </summary>
        internal async Task<DirectoryObjectCollectionResponse?> GetAdminUnitMembersAsync(string adminUnitId, int limit = 100, string? nextPageUrl = null)
        {
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            if (String.IsNullOrWhiteSpace(nextPageUrl))
            {
                // The member list can contain users, devices and other directory objects; callers
                // tell them apart by OdataType.
                return await graphServiceClient.Directory.AdministrativeUnits[adminUnitId].Members.GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "id" };
                    config.QueryParameters.Top = limit;
                });
            }
            else
            {
                return await graphServiceClient.Directory.AdministrativeUnits[adminUnitId].Members.WithUrl(nextPageUrl).GetAsync((config) =>
                {
                    config.QueryParameters.Select = new string[] { "displayName", "id" };
                    config.QueryParameters.Top = limit;
                });
            }
        }

        #endregion

        /// <summary>
        /// Counts the BitLocker keys recorded for deviceId; the id argument is not used. The count
        /// comes from CountBitlockerKeysAsync, which gives 0 on any failure, so 0 can mean no keys
        /// or a failed request.
        /// </summary>
        public int CountBitlockerKeys(string id, string deviceId)
        {
            // Copied to a local and captured by the lambda that runs the count.
            string useId = deviceId;
            Task<int> task = Task.Run(async () =>
            {
                return await CountBitlockerKeysAsync(useId);
            });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Gets the Bitlocker keys.
        /// </summary>
        /// <param name="id">This is the object ID from entra.</param>
        /// <param name="deviceId">This is the device ID from entra.</param>
        /// <returns></returns>
        public List<EntraBitlockerKeyItem> GetBitlockerKeys(string id, string deviceId, int limit = 5)
        {
            // Keys are searched by deviceId; the id argument is not used.
            string useId = deviceId;
            Task<List<EntraBitlockerKeyItem>> task = Task.Run(async () =>
            {
                List<EntraBitlockerKeyItem> results = new List<EntraBitlockerKeyItem>();
                // Call to get the bitlocker Id's
                BitlockerRecoveryKeyCollectionResponse? bitlockerKeys = await GetBitlockerKeyIdsAsync(useId, limit);
                // A null response, which the helper returns on errors or when there is no client,
                // produces an empty list.
                if (bitlockerKeys != null && bitlockerKeys.Value != null)
                {
                    Log.Write($"Found {bitlockerKeys.Value.Count} bitlocker keys for this device.", LogCat.Debug);
                    foreach (BitlockerRecoveryKey thisKey in bitlockerKeys.Value)
                    {
                        // Now we need to individually call for the actual bitlocker key.
                        BitlockerRecoveryKey key = await GetBitlockerKeyAsync(thisKey.Id);
                        // A key that could not be fetched, for example because of permissions, is
                        // logged and skipped instead of failing the whole list.
                        if (key == null)
                        {
                            Log.Write($"Bitlocker key {thisKey.Id} returned null.", LogCat.Debug);
                            continue;
                        }
                        // An entry whose key value is blank is skipped as well, so the list holds
                        // only usable keys.
                        if (String.IsNullOrWhiteSpace(key.Key))
                        {
                            Log.Write($"Bitlocker key {thisKey.Id} returned an empty Bitlocker key.", LogCat.Debug);
                            continue;
                        }
                        // The creation time comes from the list response because the single-key
                        // request selects only the key. The list is ordered newest first, so with
                        // limit 5 a device with 7 keys yields at most its 5 newest.
                        results.Add(new EntraBitlockerKeyItem() { Key = key.Key, CreatedDateTime = thisKey.CreatedDateTime });
                    }
                }
                return results;
            });
            task.Wait();
            return task.Result;
        }


        /// <summary>
        /// Counts the number of Bitlocker keys stored for a device in Entra.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        private async Task<int> CountBitlockerKeysAsync(string deviceId)
        {
            // A missing client gives a count of 0, the same as a device with no keys.
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return 0;
            }
            try
            {
                // Sends one filtered request and counts the entries in that response; no next link
                // is followed.
                BitlockerRecoveryKeyCollectionResponse? result = await graphServiceClient.InformationProtection.Bitlocker.RecoveryKeys.GetAsync((requestConfiguration) =>
               {
                   // The device ID is put inside a quoted OData literal after escaping single
                   // quotes, and a null ID becomes an empty literal.
                   requestConfiguration.QueryParameters.Filter = $"deviceId eq '{EscapeFilter(deviceId ?? string.Empty)}'";
                   // Add our custom headers
                   requestConfiguration.Headers.Add("User-Agent", new string[] { $"OVERLAPS/{ApplicationVersion}" });
                   requestConfiguration.Headers.Add("ocp-client-name", new string[] { "OVERLAPS" });
                   requestConfiguration.Headers.Add("ocp-client-version", new string[] { ApplicationVersion });
               });
                // A null response, a null list and an empty list all count as 0.
                if (result == null || result.Value == null || result.Value.Count == 0) { return 0; }
                return result.Value.Count;
            }
            catch (Exception ex)
            {
                // Any exception also gives 0, so callers cannot tell a failed request from a
                // device without keys.
                Log.WriteException($"Exception counting bitlocker keys for device with ID {deviceId}. If not a permissions issue then this device may just not have any stored keys.", ex);
                return 0;
            }
        }

        /// <summary>
        /// Gets the Id's of the bitlocker keys stored for a device in Entra.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        private async Task<BitlockerRecoveryKeyCollectionResponse?> GetBitlockerKeyIdsAsync(string deviceId, int limit = 5)
        {
            // Returns null when there is no client or the request throws, and GetBitlockerKeys
            // turns that into an empty list.
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                return null;
            }
            try
            {
                // Lists the keys for one device; only their IDs and creation times are used later,
                // and each key value is fetched with its own request.
                return await graphServiceClient.InformationProtection.Bitlocker.RecoveryKeys.GetAsync((requestConfiguration) =>
                {
                    // Same escaped deviceId filter as the count request, so both match the same
                    // set of keys.
                    requestConfiguration.QueryParameters.Filter = $"deviceId eq '{EscapeFilter(deviceId ?? string.Empty)}'";
                    requestConfiguration.QueryParameters.Select = new string[] { "key", "createdDateTime" };
                    // Newest first, so the $top limit below keeps the most recent keys.
                    requestConfiguration.QueryParameters.Orderby = new string[] { "createdDateTime desc" };
                    // Caps the number of keys listed and therefore the number of single-key
                    // requests in GetBitlockerKeys.
                    requestConfiguration.QueryParameters.Top = limit;
                    // Add our custom headers
                    requestConfiguration.Headers.Add("User-Agent", new string[] { $"OVERLAPS/{ApplicationVersion}" });
                    requestConfiguration.Headers.Add("ocp-client-name", new string[] { "OVERLAPS" });
                    requestConfiguration.Headers.Add("ocp-client-version", new string[] { ApplicationVersion });
                });
            }
            catch (Exception ex)
            {
                Log.WriteException($"Exception getting bitlocker keys for device with ID {deviceId}. If not a permissions issue then this device may just not have any stored keys.", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the bitlocker key associated with the provided Id.
        /// </summary>
        /// <param name="keyId"></param>
        /// <returns></returns>
        private async Task<BitlockerRecoveryKey?> GetBitlockerKeyAsync(string keyId)
        {
            // Unlike the other helpers, this one logs a warning when there is no client before
            // returning null.
            GraphServiceClient graphServiceClient = GetGraphServiceClient();
            if (graphServiceClient == null)
            {
                Log.Write("Failed to connect to Entra service client.", LogCat.Warning);
                return null;
            }
            try
            {
                // Indexes the recovery keys collection by key ID to address one key.
                BitlockerRecoveryKeyItemRequestBuilder request = graphServiceClient.InformationProtection.Bitlocker.RecoveryKeys[keyId];
                return await request.GetAsync((requestConfiguration) =>
                {
                    // Only the key property is requested, so the creation time has to come from
                    // the earlier list response.
                    requestConfiguration.QueryParameters.Select = new string[] { "key" };
                    // Add our custom headers
                    requestConfiguration.Headers.Add("User-Agent", new string[] { $"OVERLAPS/{ApplicationVersion}" });
                    requestConfiguration.Headers.Add("ocp-client-name", new string[] { "OVERLAPS" });
                    requestConfiguration.Headers.Add("ocp-client-version", new string[] { ApplicationVersion });
                });
            }
            catch (Exception ex)
            {
                Log.WriteException($"Exception getting bitlocker key with ID {keyId}. If not a permissions issue then this device may just not have any stored keys.", ex);
                return null;
            }
        }
    }
}
