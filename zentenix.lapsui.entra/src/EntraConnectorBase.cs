using Microsoft.Graph;
using Microsoft.Identity.Client;
using Azure.Core;
using Azure.Identity;
using System.Security.Cryptography.X509Certificates;
using zentenix.system.ExtensionMethods;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http;
using System.Collections.Generic;
using zentenix.log;

namespace zentenix.lapsui.entra
{
    /// <summary>
    /// Base class for connecting to Azure Entra using the Microsoft Graph API.
    /// </summary>
    public abstract class EntraConnectorBase
    {
        /// <summary>
        /// Specifies the Azure tenant ID to use when connecting to Entra.
        /// </summary>
        public string TenantID { get; private set; }

        /// <summary>
        /// Specifies the Azure client ID to use when connecting to Entra.
        /// </summary>
        public string ClientID { get; private set; }

        /// <summary>
        /// Specifies the secret (password) to use when connecting to Entra.
        /// </summary>
        public string Secret { get; private set; }

        /// <summary>
        /// Specifies the client certificate to use when connecting to Entra.
        /// </summary>
        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// Specifies the URI to use when connecting to the Microsoft Graph API.
        /// </summary>
        public string GraphURI { get; private set; } = "https://graph.microsoft.com/.default";

        /// <summary>
        /// Gets/sets the address of the web proxy if used, including the protocol and port (e.g. http://proxyserver:3128).
        /// </summary>
        public string WebProxyAddress { get; set; }

        /// <summary>
        /// Gets/sets the username to use with the web proxy (if used - can be null).
        /// Supports SPN or UPN formats (e.g. DOMAIN\username or username@domain).
        /// </summary>
        public string WebProxyUsername { get; set; }

        /// <summary>
        /// Gets/sets the password to use with the web proxy (if used).
        /// </summary>
        public string WebProxyPassword { get; set; }

        /// <summary>
        /// Gets/sets whether to bypass web proxy on local requests.
        /// </summary>
        public bool BypassWebProxyOnLocal { get; set; } = true;

        public List<string> AdditionalScopes { get; set; } = new List<string>();

        /// <summary>
        /// Sets only the shared connection values. Neither a secret nor a certificate is set here,
        /// so GetGraphServiceClient returns null until one is supplied by a setter or another
        /// constructor.
        /// </summary>
        public EntraConnectorBase(string graphUri, string tenantId, string clientId)
        {
            GraphURI = graphUri;
            TenantID = tenantId;
            ClientID = clientId;
        }

        public EntraConnectorBase(string graphUri, string tenantId, string clientId, string secret)
            : this(graphUri, tenantId, clientId)
        {
            Secret = secret;
        }

        /// <summary>
        /// The certificate must carry a private key for client certificate authentication. When
        /// both a certificate and a secret are set, the certificate wins.
        /// </summary>
        public EntraConnectorBase(string graphUri, string tenantId, string clientId, X509Certificate2 privateKey)
            : this(graphUri, tenantId, clientId)
        {
            Certificate = privateKey;
        }

        /// <summary>
        /// Can replace the secret after construction. The value is read each time
        /// GetGraphServiceClient builds a new client.
        /// </summary>
        public void SetSecretValue(string secret)
        {
            Secret = secret;
        }

        /// <summary>
        /// Setting a non-null certificate here takes precedence over any secret already configured.
        /// </summary>
        public void SetClientCertificate(X509Certificate2 certificate)
        {
            Certificate = certificate;
        }

        /// <summary>
        /// Acquires an access token for the client using the configured tenant ID, client ID and secret.
        /// </summary>
        /// <param name="scopes"></param>
        /// <returns></returns>
        [Obsolete("Turns out this wasn't needed.")]
        protected async Task<AuthenticationResult> GetAccessToken(string[] scopes)
        {
            // Builds a new confidential client application on every call, so no token cache is
            // shared between calls.
            return await ConfidentialClientApplicationBuilder.Create(ClientID)
                            .WithTenantId(TenantID)
                            .WithClientSecret(Secret)
                            .Build()
                            .AcquireTokenForClient(scopes)
                            .ExecuteAsync();
        }

        /// <summary>
        /// Gets a Microsoft Graph API client using the configured tenant ID, client ID and secret or client certificate.
        /// </summary>
        /// <param name="useAlternateScopes"></param>
        /// <returns></returns>
        protected GraphServiceClient GetGraphServiceClient(bool useAlternateScopes = false)
        {
            // Determine the scopes to use
            List<string> scopes = new List<string>();

            // The additional scopes replace the default scope rather than adding to it. An empty
            // or null list falls back to GraphURI.
            if (useAlternateScopes && AdditionalScopes != null && AdditionalScopes.Count > 0)
            {
                Log.Write("Using alternate scopes to connect to Entra: {0}", LogCat.EntraInfo, string.Join(",", AdditionalScopes));
                scopes.AddRange(AdditionalScopes);
            }
            else
            {
                Log.Write("Using default scope to connect to Entra: {0}", LogCat.EntraInfo, GraphURI);
                scopes.Add(GraphURI);
            }

            // Every failure below is logged and turned into a null return, so callers must check
            // for null instead of catching exceptions.
            try
            {
                // Setup the request adapter options
                GraphClientOptions options = new GraphClientOptions();
                // Stays null when no proxy address is set, so GraphClientFactory uses its default
                // HTTP handling.
                IWebProxy proxy = null;

                // Setup the web proxy if applicable
                if (!string.IsNullOrWhiteSpace(WebProxyAddress))
                {
                    Log.Write("Using Web Proxy to connect to Entra: {0}", LogCat.EntraInfo, WebProxyAddress);

                    proxy = new WebProxy(WebProxyAddress, BypassWebProxyOnLocal);
                    // The explicit credentials are used only when both the username and the
                    // password are present. Otherwise the process's default credentials are sent
                    // to the proxy.
                    if (string.IsNullOrWhiteSpace(WebProxyUsername) || string.IsNullOrWhiteSpace(WebProxyPassword))
                    {
                        (proxy as WebProxy).Credentials = CredentialCache.DefaultCredentials;
                        (proxy as WebProxy).UseDefaultCredentials = true;
                    }
                    else
                    {
                        WebProxyUsername.SplitUsername(out string domain, out string username);
                        (proxy as WebProxy).Credentials = new NetworkCredential(username, WebProxyPassword, domain);
                        (proxy as WebProxy).UseDefaultCredentials = false;
                    }
                }

                // Setup the client credentials options
                ClientCertificateCredentialOptions options1 = new ClientCertificateCredentialOptions
                {
                    AuthorityHost = AzureAuthorityHosts.AzurePublicCloud,
                };

                // Setup the Microsoft Graph API HTTP client with proxy info as needed
                HttpClient httpClient = GraphClientFactory.Create(options, "v1.0", "Global", proxy, null);

                // Create the GraphServiceClient with the available credentials and scopes.

                GraphServiceClient graphClient = null;

                // Certificate authentication is checked first and has priority over the secret.
                if (Certificate != null)
                {
                    ClientCertificateCredential clientCredential = new ClientCertificateCredential(TenantID, ClientID, Certificate, options1);

                    graphClient = new GraphServiceClient(httpClient, clientCredential, scopes, null);
                }
                else if (!string.IsNullOrWhiteSpace(Secret))
                {
                    ClientSecretCredential secret = new ClientSecretCredential(TenantID, ClientID, Secret, options1);

                    graphClient = new GraphServiceClient(httpClient, secret, scopes, null);
                }
                else
                {
                    Log.Write(
                        "Failed to connect to Microsoft Graph API using Tenant ID " + TenantID + " and Client ID " + ClientID + ". No client certificate or secret value was defined.",
                        LogCat.EntraError);

                    return null;
                }


                // Kept as a guard for the case where neither branch above produced a client.
                if (graphClient == null)
                {
                    Log.Write(
                        "Failed to connect to Microsoft Graph API using Tenant ID " + TenantID + " and Client ID " + ClientID + ". No error returned.",
                        LogCat.EntraError);

                    return null;
                }

                return graphClient;
            }
            catch (Exception ex)
            {
                Log.WriteException(
                    "Failed to connect to Microsoft Graph API using Tenant ID " + TenantID + " and Client ID " + ClientID + ".",
                    ex);

                return null;
            }
        }
    }
}
