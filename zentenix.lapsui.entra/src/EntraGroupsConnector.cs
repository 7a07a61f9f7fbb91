/*
 * Lists Entra groups and the devices that are direct members of a group through Microsoft Graph.
 * Each private async method asks GetGraphServiceClient for a new client and sends one request,
 * returning null or -1 when no client can be built. Each public method runs that async work inside
 * Task.Run and blocks on Wait, so callers get plain synchronous results. GetGroups needs
 * TotalOperationCount set by CountGroups before it pages, because progress is reported as the
 * fraction of groups read so far. Device listings follow OdataNextLink page by page and read each
 * member device again by its ID.
 */
using Microsoft.Graph.Models;
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.Graph.Groups.Item.CheckMemberObjects;
using zentenix.log;
using zentenix.lapsui.configuration;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.lapsui.entra
{
    /// <summary>
    /// Each constructor passes its one credential to the base class. When the Graph client is
    /// built, a certificate takes precedence over a secret.
    /// </summary>
    public class EntraGroupsConnector : EntraConnector
    {
        /// <summary>
        /// Constructor. Specifies the graph uri, tenant ID, client ID and secret to use when connecting to Entra.
        /// This can be used to connect interactively with Entra using the specified ClientID.
        /// </summary>
        /// <param name="graphUri"></param>
        /// <param name="tenantId"></param>
        /// <param name="clientId"></param>
        /// <param name="secret"></param>
        public EntraGroupsConnector(string graphUri, string tenantId, string clientId, string secret) : base(graphUri, tenantId, clientId, secret) { }

        /// <summary>
        /// Constructor. Specifies the graph uri, tenant ID, client ID and client certificate (private key) to use when connecting to Entra.
        /// This should be used for unattended processing with Entra by using the private key stored in the device trust.
        /// </summary>
        /// <param name="graphUri"></param>
        /// <param name="tenantId"></param>
        /// <param name="clientId"></param>
        /// <param name="privateKey"></param>
        public EntraGroupsConnector(string graphUri, string tenantId, string clientId, X509Certificate2 privateKey) : base(graphUri, tenantId, clientId, privateKey) { }

        /// <summary>
        /// Returns -1 when no Graph client can be built or when the count comes back null, so a
        /// negative result always means failure. Exceptions from the request itself are not caught
        /// here.
        /// </summary>
        private async Task<int> CountGroupsAsync(string filter = null)
        {
            Log.Write("Counting Entra Groups.", LogCat.EntraInfo);

            Microsoft.Graph.GraphServiceClient graphClient = GetGraphServiceClient();

            if (graphClient == null)
            {
                Log.Write("Failed to connect to Entra.", LogCat.EntraError);

                return -1;
            }

            // The $count endpoint returns a bare number rather than a collection, so this needs
            // only a single request whatever the number of groups.
            int? totalCount = await graphClient
                    .Groups
                    .Count
                    .GetAsync((config) =>
                    {
                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            config.QueryParameters.Filter = filter;
                        }

                        // Graph accepts $count on directory objects only when the ConsistencyLevel
                        // eventual header is sent.
                        config.Headers.Add("ConsistencyLevel", "eventual");
                    });

            if (!totalCount.HasValue)
            {
                Log.Write("Group count operation returned null.", LogCat.EntraError);

                return -1;
            }

            return totalCount.Value;
        }

        /// <summary>
        /// This is a synchronous wrapper for the async operation to get the Entra Group count.
        /// </summary>
        /// <returns></returns>
        public Int32 CountGroups(string filter = null)
        {
            // Running on the thread pool means the awaits inside do not try to resume on the
            // caller's context, which the blocking Wait below would hold.
            var t = System.Threading.Tasks.Task.Run( async () =>
            {
                int count = await CountGroupsAsync(filter);

                // Any negative value from the async method is passed on as exactly -1.
                if (count < 0)
                {
                    return -1;
                }

                return count;
            });

            // Wait blocks the calling thread, and any exception from the task surfaces here
            // wrapped in an AggregateException.
            t.Wait();

            // Also set the TotalOperationCount property for reference.

            TotalOperationCount = t.Result;

            // Returning the property value keeps the return value and TotalOperationCount the
            // same.
            return TotalOperationCount;
        }

        /// <summary>
        /// Returns one page of groups with only id and displayName selected, or null when there is
        /// no client or the request throws. GetGroups treats that null as a failure of the whole
        /// listing.
        /// </summary>
        private async Task<GroupCollectionResponse> GetGroupsAsync(int limit = 100, string filter = null, string nextPageUrl = null)
        {
            Microsoft.Graph.GraphServiceClient graphClient = GetGraphServiceClient();

            if (graphClient == null)
            {
                return null;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(nextPageUrl))
                {
                    return await graphClient.Groups.GetAsync((config) =>
                    {
                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            config.QueryParameters.Filter = filter;
                        }

                        config.QueryParameters.Select = new string[] { "displayName", "id" };
                        config.QueryParameters.Top = limit;
                        config.QueryParameters.Orderby = new string[] { "displayName" };
                        // Requesting the count together with the ConsistencyLevel header makes
                        // this an advanced query, which Graph requires for combining $orderby with
                        // $filter on groups.
                        config.QueryParameters.Count = true;
                        config.Headers.Add("ConsistencyLevel", "eventual");
                    }); ;
                }
                else
                {

                    // Later pages start from the OdataNextLink of the previous response, with the
                    // same select, size, order and header options set as on the first request.
                    return await graphClient.Groups.WithUrl(nextPageUrl)
                        .GetAsync((config) =>
                    {
                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            config.QueryParameters.Filter = filter;
                        }

                        config.QueryParameters.Select = new string[] { "displayName", "id" };
                        config.QueryParameters.Top = limit;
                        config.QueryParameters.Orderby = new string[] { "displayName" };
                        config.QueryParameters.Count = true;
                        config.Headers.Add("ConsistencyLevel", "eventual");
                    });
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting Entra Groups.", ex);

                return null;
            }
        }

        /// <summary>
        /// This is a synchronous wrapper for the async operation to get Groups.
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="pageLimit"></param>
        /// <returns></returns>
        public IReadOnlyList<EntraGroupItem> GetGroups(string filter = null, int pageLimit = 20)
        {
            // This must be set prior to calling "ReportProgressIfSet".

            TotalOperationCount = CountGroups();

            // A failed count stops the listing before any page is requested, so progress never
            // divides by a failed result.
            if (TotalOperationCount < 0)
            {
                return null;
            }

            // Running total across pages for progress. It counts every item in each page,
            // including deleted groups that are skipped below.
            int groupsRetrieved = 0;

            var t = System.Threading.Tasks.Task.Run(async () =>
            {
                List<EntraGroupItem> results = new List<EntraGroupItem>();

                bool morePages = true;
                string nextDataLink = null;

                while (morePages)
                {
                    Log.Write($"Getting next page of groups (page size: {pageLimit}, is first page: {string.IsNullOrWhiteSpace(nextDataLink)}", LogCat.EntraInfo);

                    // The first call passes a null link and so requests the first page; later
                    // calls pass the link saved at the end of the previous pass.
                    GroupCollectionResponse groups = await GetGroupsAsync(pageLimit, filter, nextDataLink);

                    // A failed page discards the groups already collected and returns null rather
                    // than a partial list.
                    if (groups == null)
                    {
                        return null;
                    }

                    if (groups.Value != null)
                    {
                        Log.Write($"Found {groups.Value.Count} groups in this page.", LogCat.EntraInfo);

                        foreach (Group group in groups.Value)
                        {
                            // A group whose deletion time is already in the past is skipped. A
                            // group with no deletion time, or one set in the future, is kept.
                            if (group.DeletedDateTime.HasValue)
                            {
                                if (group.DeletedDateTime.Value < DateTime.UtcNow)
                                {
                                    continue;
                                }
                            }

                            Log.Write("Found Group '" + group.DisplayName + "' (" + group.Id + ")", LogCat.EntraInfo);

                            // NOTE: The DN for the group is not set here, since the Graph API does not return an equivalent value like the on-premises LDAP DN.
                            //       The AD Groups Connector supports this.

                            results.Add(new EntraGroupItem()
                            {
                                ID = group.Id,
                                DisplayName = group.DisplayName
                            });
                        }

                        groupsRetrieved += groups.Value.Count;

                        // Example: with TotalOperationCount 100 and pages of 20, the second page
                        // reports 40 / 100 = 0.4.
                        ReportProgressIfSet((double)groupsRetrieved / (double) TotalOperationCount);
                    }

                    // The loop ends only when a page carries no next link. Otherwise the link is
                    // kept for the next request.
                    if (string.IsNullOrWhiteSpace(groups.OdataNextLink))
                    {
                        morePages = false;
                    }
                    else
                    {
                        nextDataLink = groups.OdataNextLink;
                    }
                }

                // Sets progress to exactly 1 once all pages are read, whatever the last computed
                // fraction was.
                ReportProgressIfSet(1); // Hack to make sure the progress is set to 100% at the end - there are some issues with rounding errors and the progress bar may not be set to 100% otherwise.

                return results;
            });

            t.Wait();

            return t.Result;
        }

        /// <summary>
        /// Returns a single page. The caller gets the link for the next page through nextPageUrl
        /// and passes it back as nextPageUrlStart to continue, with a null link meaning the first
        /// page.
        /// </summary>
        public IReadOnlyList<EntraDeviceItem> GetGroupDevices(string groupId, string filter, bool onlyWindowsDevices, int limit, string nextPageUrlStart, out string nextPageUrl)
        {
            Log.Write($"GetGroupDevices({groupId}, {limit}, {nextPageUrlStart})", LogCat.EntraInfo);

            // An out parameter cannot be used inside a lambda, so the lambda writes the link to
            // this local and it is copied to nextPageUrl after the task ends.
            string npurl = null;
            nextPageUrl = null;

            var t = Task.Run(async () =>
            {
                List<EntraDeviceItem> results = new List<EntraDeviceItem>();

                // The "Transitive Members" query is limited to 20 per page regardless of what we specify, so using "Members" instead.

                DeviceCollectionResponse members = await GetGroupDevicesAsync(groupId, filter, onlyWindowsDevices, limit, nextPageUrlStart);

                if (members.Value != null)
                {
                    foreach (Device device in members.Value)
                    {
                        if (device.DeletedDateTime.HasValue)
                        {
                            if (device.DeletedDateTime.Value < DateTime.UtcNow)
                            {
                                continue;
                            }
                        }

                        // Only members whose OData type matches ODATA_TYPE_DEVICE are kept. Each
                        // one is fetched again with GetDeviceAsync, so a page of 100 devices costs
                        // 100 more Graph requests after the page request.
                        if (string.Equals(device.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                        {
                            Device member = await GetDeviceAsync(device.Id, null);

                            if (member != null)
                            {
                                results.Add(new EntraDeviceItem()
                                {
                                    ID = member.Id,
                                    DeviceId = member.DeviceId,
                                    DisplayName = member.DisplayName
                                });
                            }
                        }
                    }

                    // npurl stays null when there is no further page, which tells the caller the
                    // listing is complete.
                    if (!string.IsNullOrWhiteSpace(members.OdataNextLink))
                    {
                        npurl = members.OdataNextLink;
                    }
                }

                return results;
            });

            t.Wait();

            nextPageUrl = npurl;

            return t.Result;
        }

        /// <summary>
        /// Reads every page, 100 devices at a time, and returns the combined list. Each request is
        /// ordered by the server, but the final OrderBy sorts the whole list by DisplayName across
        /// page boundaries.
        /// </summary>
        public IReadOnlyList<EntraDeviceItem> GetGroupDevices(string groupId, string filter, bool onlyWindowsDevices)
        {
            var t = Task.Run(async () =>
            {
                List<EntraDeviceItem> results = new List<EntraDeviceItem>();

                bool morePages = true;
                string nextDataLink = null;

                // NOTE: The "Transitive Members" query is limited to 20 per page regardless of what we specify, so using "Members" (non-transitive) instead.

                while (morePages)
                {
                    // The first request has a null link. Later requests continue from the link
                    // saved in the previous pass.
                    DeviceCollectionResponse members = await GetGroupDevicesAsync(groupId, filter, onlyWindowsDevices, 100, nextDataLink);

                    if (members.Value != null)
                    {
                        foreach (Device device in members.Value)
                        {
                            if (device.DeletedDateTime.HasValue)
                            {
                                if (device.DeletedDateTime.Value < DateTime.UtcNow)
                                {
                                    continue;
                                }
                            }

                            if (string.Equals(device.OdataType, ODATA_TYPE_DEVICE, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Device member = await GetDeviceAsync(device.Id, null);

                                if (member != null)
                                {
                                    results.Add(new EntraDeviceItem()
                                    {
                                        ID = member.Id,
                                        DeviceId = member.DeviceId,
                                        DisplayName = member.DisplayName
                                    });                                    
                                }
                            }
                        }

                        // Paging stops when a page has no next link.
                        if (string.IsNullOrWhiteSpace(members.OdataNextLink))
                        {
                            morePages = false;
                        }
                        else
                        {
                            nextDataLink = members.OdataNextLink;
                        }
                    }
                }

                // Sort the results by display name.
                results = results.OrderBy(x => x.DisplayName).ToList();

                return results;
            });

            t.Wait();

            return t.Result;
        }

        public Boolean GroupContainsDevice(string groupId, string deviceId)
        {
            // Loads the group's full list of Windows device members with no name filter, then
            // scans it one item at a time. Each check therefore costs a full membership listing.
            var devices = GetGroupDevices(groupId, null, true);

            foreach (EntraDeviceItem member in devices)
            {
                // When UseDeviceIdForLocalCreds is set, only DeviceId is compared and ID is never
                // checked. Otherwise the directory object ID is compared. Both comparisons ignore
                // case.
                if (GlobalEntraSettings.UseDeviceIdForLocalCreds)
                {
                    if (!member.DeviceId.Equals(deviceId, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }

                    return true;
                }

                if (member.ID.Equals(deviceId, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Queries the device members of the group, with one page of up to limit items per call. It
        /// returns null when no client can be built.
        /// </summary>
        private async Task<DeviceCollectionResponse> GetGroupDevicesAsync(string groupId, string filter, bool onlyWindowsDevices, int limit = 100, string nextPageUrl = null)
        {
            Microsoft.Graph.GraphServiceClient graphClient = GetGraphServiceClient();

            if (graphClient == null)
            {
                return null;
            }

            // The filter goes through EscapeFilter before it is placed inside the quoted $search
            // expression.
            if (!string.IsNullOrWhiteSpace(filter))
            {
                filter = EscapeFilter(filter);
            }

            if (string.IsNullOrWhiteSpace(nextPageUrl))
            {
                return await graphClient.Groups[groupId].Members.GraphDevice.GetAsync((config) =>
                {

                    config.QueryParameters.Select = new string[] { "displayName", "id", "deviceId" };
                    config.QueryParameters.Top = limit;
                    config.QueryParameters.Orderby = new string[] { "displayName asc" };

                    // No filter with onlyWindowsDevices searches operatingSystem:Windows. Any
                    // filter searches displayName whatever onlyWindowsDevices is. No filter
                    // without onlyWindowsDevices sends no search. Example: if EscapeFilter returns
                    // PC01, the search is displayName:PC01 in double quotes.
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        if (onlyWindowsDevices)
                        {
                            config.QueryParameters.Search = "\"operatingSystem:Windows\"";
                        }
                    }
                    else if (onlyWindowsDevices)
                    {
                        config.QueryParameters.Search = "\"displayName:" + filter + "\"";
                    }
                    else
                    {
                        config.QueryParameters.Search = "\"displayName:" + filter + "\"";
                    }

                    // Graph accepts $search on directory objects only with the ConsistencyLevel
                    // eventual header.
                    config.Headers.Add("ConsistencyLevel", "eventual");
                });
            }
            else
            {
                // Continues from a saved OdataNextLink, with the same select, size, order, search
                // and header options as the first request.
                return await graphClient.Groups[groupId].Members.GraphDevice.WithUrl(nextPageUrl)
                    .GetAsync((config) =>
                    {

                        config.QueryParameters.Select = new string[] { "displayName", "id", "deviceId" };
                        config.QueryParameters.Top = limit;
                        config.QueryParameters.Orderby = new string[] { "displayName asc" };

                        if (string.IsNullOrWhiteSpace(filter))
                        {
                            if (onlyWindowsDevices)
                            {
                                config.QueryParameters.Search = "\"operatingSystem:Windows\"";
                            }
                        }
                        else if (onlyWindowsDevices)
                        {
                            config.QueryParameters.Search = "\"displayName:" + filter + "\"";
                        }
                        else
                        {
                            config.QueryParameters.Search = "\"displayName:" + filter + "\"";
                        }

                        config.Headers.Add("ConsistencyLevel", "eventual");
                    });
            }                      
        }

        /// <summary>
        /// Checks whether the group contains the device using the group's check member objects action.
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        [Obsolete("Doesn't work - come back to this later")]
        private async Task<Boolean> GroupContainsDeviceAsync(string groupId, string deviceId)
        {
            // Returns false when no Graph client can be built, the same value as for a device that
            // is not a member.
            Microsoft.Graph.GraphServiceClient graphClient = GetGraphServiceClient();

            if (graphClient == null)
            {
                return false;
            }

            CheckMemberObjectsPostRequestBody requestBody = new CheckMemberObjectsPostRequestBody
            {
                Ids = new List<string> { deviceId },
            };

            // Posts the device ID to the group's checkMemberObjects action. The response lists the
            // submitted IDs that the service matched.
            var results = await graphClient.Groups[groupId].CheckMemberObjects.PostAsCheckMemberObjectsPostResponseAsync(requestBody);

            List<string> groupIds = results.Value;

            // The device counts as a member only if its own ID comes back in the response list.
            return groupIds.Contains(deviceId);
        }
    }
}
