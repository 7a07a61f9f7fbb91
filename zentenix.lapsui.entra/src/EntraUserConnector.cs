/*
 * Looks up Entra users through the Microsoft Graph SDK and converts them into EntraUserItem
 * objects. Each public method blocks while a private async Graph call runs on the thread pool,
 * then returns that call's result. CountUsers stores its count in the inherited
 * TotalOperationCount, and GetUsers uses that value as the denominator for progress reports while
 * it follows OData next links page by page. A missing client or a null count comes back as -1 or
 * null, and GetUserAsync and GetUsersAsync also log and swallow Graph exceptions.
 */
using System;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using zentenix.log;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.lapsui.entra
{
    public class EntraUserConnector : EntraConnector
    {
        /// <summary>
        /// Both constructors pass their credentials straight to EntraConnector: one takes a client
        /// secret, the other a certificate.
        /// </summary>
        public EntraUserConnector(string graphUri, string tenantId, string clientId, string secret) : base(graphUri, tenantId, clientId, secret)
        {
        }

        public EntraUserConnector(string graphUri, string tenantId, string clientId, X509Certificate2 privateKey) : base(graphUri, tenantId, clientId, privateKey)
        {
        }

        /// <summary>
        /// Asks Graph for the /users count, optionally narrowed by an OData filter. It returns -1
        /// when no client is available or the count comes back null, and it does not catch
        /// exceptions from the call.
        /// </summary>
        private async Task<int> CountUsersAsync(string filter = null)
        {
            Log.Write("Counting Entra Users.", LogCat.DEBUG);
            GraphServiceClient client = GetGraphServiceClient(false);

            if (client == null)
            {
                Log.Write("Failed to connect to Entra.", LogCat.WARNING);

                return -1;
            }

            var computerCount = await client.Users.Count.GetAsync((requestConfiguration) =>
            {
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    requestConfiguration.QueryParameters.Filter = filter;
                }
                // The ConsistencyLevel: eventual header is what Graph expects for $count queries
                // on directory objects, so the figure may lag recent changes.
                requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
            });

            if (computerCount == null)
            {
                Log.Write("User count operation returned null.", LogCat.WARNING);
                return -1;
            }

            return (int)computerCount;
        }

        /// <summary>
        /// Runs CountUsersAsync on the thread pool and waits for it, then caches the result in
        /// TotalOperationCount before returning it, so -1 is stored on failure as well. An
        /// exception thrown by the task surfaces from Wait as an AggregateException.
        /// </summary>
        public int CountUsers(string filter = null)
        {
            var countDevices = Task.Run(async () => {
                int countedDevices = await CountUsersAsync(filter);

                if (countedDevices < 0)
                {
                    return -1;
                }

                return countedDevices;
            });
            countDevices.Wait();
            this.TotalOperationCount = countDevices.Result;

            return this.TotalOperationCount;
        }

        /// <summary>
        /// Finds at most one user whose mail or onPremisesUserPrincipalName equals the address,
        /// fetching only displayName, id and userPrincipalName. It returns null when no client is
        /// available or when an exception is caught and logged.
        /// </summary>
        private async Task<UserCollectionResponse> GetUserAsync(string emailAddress)
        {
            GraphServiceClient client = GetGraphServiceClient(false);

            if (client == null)
            {
               return null;
            }

            // The address is passed through EscapeFilter before it is embedded between single
            // quotes in the filter.
            string escapedAddress = EscapeFilter(emailAddress);

            try
            {
                var result = await client.Users.GetAsync((requestConfiguration) =>
                {
                    requestConfiguration.QueryParameters.Filter = $"mail eq '{escapedAddress}' or onPremisesUserPrincipalName eq '{escapedAddress}'";
                    requestConfiguration.QueryParameters.Select = new string[] { "displayName", "id", "userPrincipalName" };
                    // Top 1 with ordering by displayName means that when several users match, the
                    // one first in displayName order is returned.
                    requestConfiguration.QueryParameters.Top = 1;
                    requestConfiguration.QueryParameters.Orderby = new string[] { "displayName" };
                    requestConfiguration.QueryParameters.Count = false;
                });
     
                return result;
            }
            catch (Exception e)
            {
                Log.WriteException("Exception getting Entra User.", e);
            }
            
            return null;
        }

        /// <summary>
        /// Looks up a user by email address and blocks until done. It returns null when nothing
        /// matches, when the request fails, or when the user has a DeletedDateTime in the past.
        /// </summary>
        public EntraUserItem GetUser(string emailAddress)
        {
            var getTask = Task.Run(async () =>
            {
                Log.Write($"Getting user {emailAddress} from Entra", LogCat.DEBUG);
                UserCollectionResponse response = await GetUserAsync(emailAddress);
                if (response != null && response.Value != null && response.Value.Count > 0)
                {
                    Log.Write($"Found {response.Value.Count} users.", LogCat.DEBUG);
                    // A user whose DeletedDateTime is earlier than now is treated as not found.
                    if (response.Value[0].DeletedDateTime.HasValue)
                    {
                        if (response.Value[0].DeletedDateTime.Value < DateTime.UtcNow)
                        {
                            return null;
                        }
                    }

                    Log.Write($"Found User '{response.Value[0].DisplayName}' ({response.Value[0].Id})", LogCat.DEBUG);

                    return new EntraUserItem
                    {
                        ID = response.Value[0].Id,
                        UserPrincipalName = response.Value[0].UserPrincipalName,
                        DisplayName = response.Value[0].DisplayName
                    };
                }

                return null;
            });
            getTask.Wait();

            return getTask.Result;
        }

        /// <summary>
        /// Fetches one page of users, matching the filter as a prefix of displayName or mail. The
        /// first page is built from limit and filter; later pages request nextPageUrl directly,
        /// with the same options applied again.
        /// </summary>
        private async Task<UserCollectionResponse> GetUsersAsync(int limit = 100, string filter = null, string nextPageUrl = null)
        {
            GraphServiceClient client = GetGraphServiceClient(false);

            if (client == null)
            {
                return null;
            }

            // The escaped text goes inside the quoted startswith literals below.
            filter = EscapeFilter(filter);

            try
            {
                if (string.IsNullOrWhiteSpace(nextPageUrl))
                {
                    return await client.Users.GetAsync((requestConfiguration) =>
                    {

                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            requestConfiguration.QueryParameters.Filter = $"startswith(displayName, '{filter}') or startswith(mail, '{filter}')";
                        }
                        requestConfiguration.QueryParameters.Select = new string[] { "displayName", "id", "userPrincipalName" };
                        requestConfiguration.QueryParameters.Top = limit;
                        requestConfiguration.QueryParameters.Orderby = new string[] { "displayName" };
                        // Requests a total count alongside the page and sends the
                        // eventual-consistency header with it.
                        requestConfiguration.QueryParameters.Count = true;
                        requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                    });
                }
                else
                {
                    // WithUrl makes the server-supplied next link the request address, and the
                    // query options are configured again on top of it.
                    return await client.Users.WithUrl(nextPageUrl).GetAsync((requestConfiguration) =>
                    {
                        if (!string.IsNullOrWhiteSpace(filter))
                        {
                            requestConfiguration.QueryParameters.Filter = $"startswith(displayName, '{filter}') or startswith(mail, '{filter}')";
                        }
                        requestConfiguration.QueryParameters.Select = new string[] { "displayName", "id", "userPrincipalName" };
                        requestConfiguration.QueryParameters.Top = limit;
                        requestConfiguration.QueryParameters.Orderby = new string[] { "displayName" };
                        requestConfiguration.QueryParameters.Count = true;
                        requestConfiguration.Headers.Add("ConsistencyLevel", "eventual");
                    });
                }


            }
            catch (Exception e)
            {
                Log.WriteException("Exception getting Entra Users.", e);
            }

            return null;
        }

        /// <summary>
        /// Returns every user matching the optional prefix filter, following next links until none
        /// remain and reporting progress along the way. It returns null only when the initial count
        /// fails.
        /// </summary>
        public IReadOnlyList<EntraUserItem> GetUsers(string filter = null, int pageLimit = 20)
        {
            // The count is taken without the filter, so with a filter the per-page ratio stays
            // below 1 until the final report.
            this.TotalOperationCount = CountUsers();
            if (this.TotalOperationCount < 0)
            {
                return null;
            }

            int usersRetrieved = 0;

            var getTask = Task.Run(async () =>
            {
                List<EntraUserItem> results = new List<EntraUserItem>();

                bool morePages = true;
                string nextDataLink = null;
                while (morePages)
                {
                    Log.Write($"Getting next page of users (page size: {pageLimit}, is first page: {string.IsNullOrWhiteSpace(nextDataLink)}", LogCat.DEBUG);
                    UserCollectionResponse response = await GetUsersAsync(pageLimit, filter, nextDataLink);
                    if (response != null && response.Value != null)
                    {
                        Log.Write($"Found {response.Value.Count} users in this page.", LogCat.DEBUG);
                        foreach (User user in response.Value)
                        {
                            if (user.DeletedDateTime.HasValue)
                            {
                                if (user.DeletedDateTime.Value < DateTime.UtcNow)
                                {
                                    continue;
                                }
                            }

                            Log.Write($"Found User '{user.DisplayName}' ({user.Id})", LogCat.DEBUG);

                            results.Add(new EntraUserItem
                            {
                                ID = user.Id,
                                UserPrincipalName = user.UserPrincipalName,
                                DisplayName = user.DisplayName
                            });
                        }
                        // Every user returned in the page is counted, including any skipped as
                        // deleted, so progress tracks pages fetched. Example: a total of 50 with
                        // page size 20 reports 0.4, then 0.8, then 1.0.
                        usersRetrieved += response.Value.Count;
                        ReportProgressIfSet((double)usersRetrieved / (double)this.TotalOperationCount);
                    }

                    // A null response ends the loop, and the users collected so far are still
                    // returned.
                    if (response == null || string.IsNullOrWhiteSpace(response.OdataNextLink))
                    {
                        morePages = false;
                    }
                    else
                    {
                        nextDataLink = response.OdataNextLink;
                    }
                }

                // Forces a final report of 1 in case the per-page ratios never reached it.
                ReportProgressIfSet(1);
                return results;
            });
            getTask.Wait();

            return getTask.Result;
        }
    }
}
