using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ITfoxtec.Identity.Saml2;
using ITfoxtec.Identity.Saml2.Http;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using System.Collections.Generic;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.log;
using System.Linq;
using System.Security.Authentication;
using System.Collections.Specialized;
using Microsoft.IdentityModel.Tokens.Saml2; // the WIF Saml2 types of ITfoxtec's netstandard2.1 build

namespace zentenix.lapsui.service.WebRequestHandler.Login
{
    /// <summary>
    /// SAML IdP Response
    /// </summary>
    internal static class SAMLHandler
    {
        #region "Support Functions"

        /// <summary>
        /// Throws a log entry if SAML Debug mode is enabled
        /// </summary>
        /// <param name="message">Message</param>
        internal static void SAMLDebug(string message)
        {
            // When debug mode is off nothing is written, so every SAMLDebug call is a no-op apart
            // from the cost of building its message.
            if (SAML.DebugModeEnabled)
                zentenix.log.Log.Write(message, LogCat.SAML);
        }

        /// <summary>
        /// Throws a log entry if SAML Debug mode is enabled
        /// </summary>
        /// <param name="message">Message</param>
        /// <param name="args">Format arguments</param>
        internal static void SAMLDebug(string message, params object[] args)
        {
            // string.Format runs even when debug mode is off, so a message containing stray braces
            // throws FormatException whether or not anything would be logged.
            SAMLDebug(string.Format(message, args));
        }
        #endregion

        #region "IdP Metadata"

        /// <summary>
        /// Gets the SAML Metadata from a remote HTTP(S) URL (with the ".well-known" URL added to the end)
        /// </summary>
        /// 
        /// <param name="metaDataAddress">Address of the metadata URL (do not include ".well-known" part)</param>
        /// <param name="idp">IdentityProvider object to update - if null, a new instance is created.</param>
        public static void RetrieveIdPSAMLMetaData(string metaDataAddress, IdentityProvider idp)
        {
            SAMLDebug("Retrieving metadata from " + metaDataAddress + "...");
            using (var httpClient = new HttpClient())
            {
                // The fetch runs on the thread pool and is waited on synchronously through Result
                // further down. A fault is rethrown from the continuation, so the caller sees it
                // wrapped in AggregateException.
                var metaData = Task.Run(async () =>
                {
                    var idPMetadata = await httpClient.GetAsync(metaDataAddress);
                    var entityDescriptor = new EntityDescriptor();
                    // Any status other than 200, including redirects and 204, is treated as a
                    // failure before the body is read.
                    if (idPMetadata.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception(string.Format("Error, Status Code OK expected. StatusCode={0}. IdPMetadataUrl='{1}'.", idPMetadata.StatusCode, metaDataAddress));
                    }

                    var xmlString = await idPMetadata.Content.ReadAsStringAsync();
                    entityDescriptor = entityDescriptor.ReadIdPSsoDescriptor(xmlString);
                    return (xmlString, entityDescriptor);
                }).ContinueWith((t) =>
                {
                    if (t.IsFaulted)
                        throw t.Exception;
                    else
                        return t.Result;
                });
                SAMLDebug("Retrieved metadata from " + metaDataAddress);

                if (idp == null)
                    idp = new IdentityProvider();
                // Reading Result blocks until the download and parse finish; the XML and its
                // parsed descriptor are stored together so they stay consistent.
                idp.SetEntityDescriptor(metaData.Result.entityDescriptor, metaData.Result.xmlString);
                // LastUpdated is in UTC.
                idp.LastUpdated = DateTime.UtcNow;
                idp.MetaDataUri = metaDataAddress;
                idp.FromMetadata = true;
            }
        }
        #endregion

        #region "Server Metadata"
        public static string GenerateServerSAMLMetaData()
        {
            var config = SAML.GetMetadataConfig();
            // The same certificate is advertised for both signing and encryption. ValidUntil is a
            // count of days from generation.
            EntityDescriptor entityDescriptor = new EntityDescriptor(config, true)
            {
                ValidUntil = 365,
                SPSsoDescriptor = new SPSsoDescriptor()
                {
                    WantAssertionsSigned = true,
                    AuthnRequestsSigned = true,
                    SigningCertificates = new X509Certificate2[] { config.SigningCertificate },
                    EncryptionCertificates = new X509Certificate2[] { config.SigningCertificate },
                    SingleLogoutServices = new SingleLogoutService[]
                    {
                        new SingleLogoutService()
                        {
                            // All locations are resolved relative to ReturnUriAsUri, so a base
                            // without a trailing slash has its last path segment replaced. The
                            // query-only "?logout=1" keeps the base path and replaces only the
                            // query.
                            Binding = ProtocolBindings.HttpRedirect,
                            Location = new Uri(SAML.ReturnUriAsUri, "?logout=1"),
                            ResponseLocation = new Uri(SAML.ReturnUriAsUri, "saml-logout.html")
                        },
                        new SingleLogoutService()
                        {
                            Binding = ProtocolBindings.HttpPost,
                            Location = new Uri(SAML.ReturnUriAsUri, "?logout=1"),
                            ResponseLocation = new Uri(SAML.ReturnUriAsUri, "saml-logout.html")
                        }
                    },
                    NameIDFormats = new Uri[] { NameIdentifierFormats.X509SubjectName },
                    AssertionConsumerServices = new AssertionConsumerService[]
                    {
                        new AssertionConsumerService()
                        {
                            // The redirect-binding consumer is the default; the POST consumer is
                            // listed as the alternative at a different page.
                            Binding = ProtocolBindings.HttpRedirect,
                            IsDefault = true,
                            Location = new Uri(SAML.ReturnUriAsUri, "saml-get.html")
                        },
                        new AssertionConsumerService()
                        {
                            Binding = ProtocolBindings.HttpPost,
                            IsDefault = false,
                            Location = new Uri(SAML.ReturnUriAsUri, "saml-post.html")
                        }
                    },
                    AttributeConsumingServices = new AttributeConsumingService[]
                    {
                        new AttributeConsumingService()
                        {
                            ServiceNames = GetAttributeConsumingServiceNames(),
                            RequestedAttributes = CreateRequestedAttributes()
                        }
                    }
                }
            };

            return new Saml2Metadata(entityDescriptor).CreateMetadata().ToXml();
        }


        static IEnumerable<LocalizedNameType> GetAttributeConsumingServiceNames()
        {
            yield return new LocalizedNameType("OVERLAPS", "en");
        }

        static IEnumerable<RequestedAttribute> CreateRequestedAttributes()
        {
            // The single requested attribute is marked as required, using the URI name format.
            yield return new RequestedAttribute("urn:oid:1.3.6.1.4.1.5923.1.1.1.6", true, "urn:oasis:names:tc:SAML:2.0:attrname-format:uri");
        }

        #endregion

        #region "SAML AuthN Request"

        /// <summary>
        /// SAML User Identification details
        /// </summary>
        public class SAMLUserIdentifierCollection
        {
            /// <summary>
            /// Indicates if a login is a success or failure
            /// </summary>
            public bool UserLoggedIn { get; set; } = false;

            /// <summary>
            /// Contains the username returned from the IdP login
            /// </summary>
            public string Username { get; set; } = "";

            /// <summary>
            /// Contains the name ID returned from the IdP login
            /// </summary>
            public string NameID { get; set; } = "";

            /// <summary>
            /// Contains the object ID from the IdP login
            /// </summary>
            public string ObjectID { get; set; } = "";

            /// <summary>
            /// Contains the InResponseTo value from the IdP login
            /// </summary>
            public string InResponseTo { get; set; } = "";

            /// <summary>
            /// Contains the Issuer value from the IdP login
            /// </summary>
            public string Issuer { get; set; } = null;
        }

        /// <summary>
        /// Verifies that an assertion has not been used more than once.
        /// </summary>
        /// <param name="assertionId">Assertion Id</param>
        private static void SAMLAssertionReplayAttackCheck(string assertionId)
        {
            if (SAML.HasAssertionBeenUsed(assertionId))
                throw new AuthenticationException("SAML Authn Assertion has already been used.");
            else
                SAML.AddAssertionToCache(assertionId);
        }

        /// <summary>
        /// Represents an AuthnRequest
        /// </summary>
        public class AuthnRequestData
        {
            /// <summary>
            /// AuthnRequest ID
            /// </summary>
            public string Id { get; set; }

            /// <summary>
            /// AuthnRequest value
            /// </summary>
            public string Value { get; set; }
        }

        /// <summary>
        /// Returns an HTTP GET SAML Redirect
        /// </summary>
        /// <param name="idpId">IdP ID (null = default)</param>
        /// <param name="email">optional user email</param>
        /// <returns>HTTP GET Data</returns>
        public static AuthnRequestData GetSAMLRedirectURL(string idpId = null, string email = null)
        {
            // Login requests pass false for the fourth argument, while logout requests pass true.
            var config = SAML.GetRedirectRequestConfig(idpId, null, false, out var selectedIdP);

            var binding = new Saml2AuthnRequest(config);

            //if email is included, use it, otherwise don't request a subject
            if (!string.IsNullOrWhiteSpace(email))
                binding.Subject = new Subject { NameID = new NameID { Format = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress", ID = email } };

            binding.Version = SAML.Version;
            binding.ForceAuthn = SAML.ForceAuthn;

            // A requested context is only sent when verification is on and the IdP has classes.
            // This is the same condition processSAMLResponse later uses to demand a class match.
            if (SAML.VerifyAuthnContext)
                if (selectedIdP.AuthnContextClasses != null && selectedIdP.AuthnContextClasses.Count > 0)
                {
                    binding.RequestedAuthnContext = new RequestedAuthnContext();
                    // This cast relies on the configured comparison value lining up with the
                    // library's AuthnContextComparisonTypes enum values.
                    binding.RequestedAuthnContext.Comparison = (AuthnContextComparisonTypes)selectedIdP.AuthnContextClassComparisonType;
                    binding.RequestedAuthnContext.AuthnContextClassRef = selectedIdP.AuthnContextClasses;
                }

            // The request ID is captured so the caller can keep it and compare it with the
            // InResponseTo value returned after login.
            var ret = new AuthnRequestData() { Id = binding.IdAsString };

            Saml2RedirectBinding httpBinding = new Saml2RedirectBinding();
            // Bind signs and encodes the request, so RedirectLocation and XmlDocument are only
            // available after this call.
            httpBinding.Bind(binding);

            SAMLDebug("--------BEGIN SAML AUTHN REDIRECT---------");
            SAMLDebug(httpBinding.RedirectLocation.ToString());
            SAMLDebug(httpBinding.XmlDocument.OuterXml);
            SAMLDebug("--------END SAML AUTHN REDIRECT---------");

            ret.Value = httpBinding.RedirectLocation.ToString();

            return ret;
        }

        /// <summary>
        /// Returns a SAML POST Authn Request Data (XmlDocument)
        /// </summary>
        /// <param name="idPId">IdP ID (null = default)</param>
        /// <param name="email">optional user email</param>
        /// <returns>AuthnRequestData</returns>
        public static AuthnRequestData GetSAMLPOSTXml(string idPId, string email)
        {
            Saml2Configuration config = null;
            IdentityProvider selectedIdP = null;
            try
            {
                config = SAML.GetPOSTRequestConfig(idPId, email, false, out selectedIdP);
            }
            catch (NullReferenceException nrEx)
            {
                Log.WriteException("Failed to get IdP configuration for SAML POST operation.", nrEx);
            }

            // A NullReferenceException while fetching configuration is logged and swallowed here,
            // so config and selectedIdP may still be null from this point on.
            var binding = new Saml2AuthnRequest(config);

            //if email is included, use it, otherwise don't request a subject
            if (!string.IsNullOrWhiteSpace(email))
                binding.Subject = new Subject { NameID = new NameID { Format = "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress", ID = email } };

            binding.Version = SAML.Version;
            binding.ForceAuthn = SAML.ForceAuthn;

            if (SAML.VerifyAuthnContext)
                if (selectedIdP.AuthnContextClasses != null && selectedIdP.AuthnContextClasses.Count > 0)
                {
                    binding.RequestedAuthnContext = new RequestedAuthnContext();
                    binding.RequestedAuthnContext.Comparison = (AuthnContextComparisonTypes)selectedIdP.AuthnContextClassComparisonType;
                    binding.RequestedAuthnContext.AuthnContextClassRef = selectedIdP.AuthnContextClasses;
                }

            var ret = new AuthnRequestData();

            ret.Id = binding.IdAsString;

            Saml2PostBinding httpBinding = new Saml2PostBinding();
            // After Bind, XmlDocument holds the signed request; its OuterXml is what the caller
            // posts.
            httpBinding.Bind(binding);

            SAMLDebug("--------BEGIN SAML AUTHN POST---------", LogCat.SAML);
            SAMLDebug(httpBinding.XmlDocument.OuterXml, LogCat.SAML);
            SAMLDebug("--------END SAML AUTHN POST---------", LogCat.SAML);

            ret.Value = httpBinding.XmlDocument.OuterXml;

            return ret;
        }
        #endregion

        #region "SAML AuthN Response"
        private static SAMLUserIdentifierCollection processSAMLResponse(Saml2AuthnResponse saml2AuthnResponse, IdentityProvider selectedIdP)
        {
            SAMLUserIdentifierCollection ret = new SAMLUserIdentifierCollection();
            //User ClaimsIdentity
            var claimsIdentity = saml2AuthnResponse.ClaimsIdentity;

            // These three checks run before any assertion inspection and throw instead of
            // returning a collection with UserLoggedIn false.
            if (claimsIdentity == null)
                throw new AuthenticationException("No Claims Identity created from SAML2 Response.");

            //If user not authenticated, return IdP failure message
            if (!claimsIdentity.IsAuthenticated)
                throw new AuthenticationException("SAML2 Response does not indicate a successful login.");

            //If the username/id from the SAML response is empty, return IdP failure message
            if (saml2AuthnResponse.NameId == null)
                throw new AuthenticationException("No NameId contained in SAML2 Response.");

            // Without a token or assertion there are no statements to check the context against,
            // so the login passes only when context verification is off.
            if (saml2AuthnResponse.Saml2SecurityToken != null && saml2AuthnResponse.Saml2SecurityToken.Assertion != null)
            {
                if (saml2AuthnResponse.Saml2SecurityToken.Assertion.Statements != null)
                {
                    SAMLDebug("Assertion Statements: " + saml2AuthnResponse.Saml2SecurityToken.Assertion.Statements.Count);
                    // True when context verification is off or the IdP lists no classes. In that
                    // case no class match is required, and only an "unspecified" class under
                    // RejectAuthnUnspecifiedContext can still reject the login.
                    bool acceptNonSpecifiedAuthn = !SAML.VerifyAuthnContext || selectedIdP.AuthnContextClasses == null || selectedIdP.AuthnContextClasses.Count == 0;
                    bool authnContextRefClassMatch = false;
                    bool unspecifiedUsed = false;

                    foreach (var statement in saml2AuthnResponse.Saml2SecurityToken.Assertion.Statements)
                    {
                        if (statement == null)
                            continue;

                        if (statement is Saml2AttributeStatement)
                        {
                            Saml2AttributeStatement attrStmt = (Saml2AttributeStatement)statement;
                            if (attrStmt != null && attrStmt.Attributes != null && attrStmt.Attributes.Count > 0)
                            {
                                foreach (var attribute in attrStmt.Attributes)
                                {
                                    // The first attribute whose name ends with "objectid" takes
                                    // this branch, and the break stops scanning the rest of this
                                    // statement. A name ending in "objectidentifier" does not end
                                    // in "objectid", so it falls to the next branch instead. A
                                    // later attribute statement can still overwrite ObjectID.
                                    if (!string.IsNullOrWhiteSpace(attribute.Name) &&
                                        attribute.Name.EndsWith("objectid", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        foreach (var va in attribute.Values)
                                        {
                                            // Only the first non-blank value is kept. If every
                                            // value is blank, ObjectID keeps its previous value,
                                            // which is empty unless an earlier statement set it.
                                            if (!string.IsNullOrWhiteSpace(va))
                                            {
                                                ret.ObjectID = va;
                                                break;
                                            }
                                        }
                                        if (string.IsNullOrWhiteSpace(ret.ObjectID))
                                            SAMLDebug("Object ID (from objectid): Null");
                                        else
                                        {
                                            SAMLDebug("Object ID (from objectid): " + ret.ObjectID);
                                        }

                                        break;
                                    }
                                    else if (!string.IsNullOrWhiteSpace(attribute.Name) &&
                                            attribute.Name.EndsWith("objectidentifier", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        foreach (var va in attribute.Values)
                                        {
                                            if (!string.IsNullOrWhiteSpace(va))
                                            {
                                                ret.ObjectID = va;
                                                break;
                                            }
                                        }
                                        if (string.IsNullOrWhiteSpace(ret.ObjectID))
                                            SAMLDebug("Object ID (from objectidentifier): Null");
                                        else
                                        {
                                            SAMLDebug("Object ID (from objectidentifier): " + ret.ObjectID);
                                        }

                                        break;
                                    }
                                }
                            }
                        }
                        else if (statement is Saml2AuthenticationStatement)
                        {
                            Saml2AuthenticationStatement authStmt = (Saml2AuthenticationStatement)statement;

                            if (authStmt.AuthenticationContext != null)
                                if (authStmt.AuthenticationContext.ClassReference != null)
                                {
                                    SAMLDebug("Authentication Class Reference: " + authStmt.AuthenticationContext.ClassReference.ToString());

                                    //If Authn Contexts are required and the class reference returned from the IdP is in the list of contexts, verification passes.
                                    if (!acceptNonSpecifiedAuthn)
                                        if (selectedIdP.AuthnContextClasses.Contains(authStmt.AuthenticationContext.ClassReference.ToString(), StringComparer.OrdinalIgnoreCase))
                                        {
                                            //Flag that the match was verified.
                                            authnContextRefClassMatch = true;
                                            SAMLDebug("The class reference was matched to a valid context class from the SAML settings.");
                                        }

                                    //If the Authn context was set to "unspecified", set an optional allowance bool so we can throw a final error if not configured later in this function.
                                    if (string.Equals(zentenix.lapsui.configuration.SAMLEntities.AuthnContextClassesRef.Classes["Unspecified"], authStmt.AuthenticationContext.ClassReference.ToString(), StringComparison.OrdinalIgnoreCase))
                                    {
                                        //Flag that unspecified was found.
                                        unspecifiedUsed = true;
                                        SAMLDebug("An \"unspecified\" class reference was found in the SAML response's authentication statements.");
                                    }
                                }
                        }
                    }

                    // Reached whenever no configured class matched, including every time
                    // acceptNonSpecifiedAuthn is true, because the match flag is only set when
                    // classes are required. An "unspecified" class with rejection enabled throws
                    // first; otherwise it throws only if classes were required. Example: with
                    // classes configured and "unspecified" returned but rejection disabled, the
                    // second branch still throws because no class matched.
                    if (!authnContextRefClassMatch)
                        if (unspecifiedUsed && SAML.RejectAuthnUnspecifiedContext)
                            throw new AuthenticationException("Authentication successful, but the IdP return \"unspecified\" for an Authn Context for verification, so the login has been rejected.");
                        else if (!acceptNonSpecifiedAuthn)
                            throw new AuthenticationException("Authentication successful, but the IdP did not specify an Authn Context for verification, so the login has been rejected.");
                }
                else
                {
                    SAMLDebug("saml2AuthnResponse.Saml2SecurityToken.Assertion.Statements: NULL");
                    // An assertion with no statements cannot show an authentication context, so it
                    // is rejected whenever verification is on, even if the IdP lists no classes.
                    if (SAML.VerifyAuthnContext)
                        throw new AuthenticationException("Authentication successful, but the IdP did not specify any assertion statements for verification, so the login has been rejected.");
                }
            }
            else
            {
                SAMLDebug("saml2AuthnResponse.Saml2SecurityToken: " + (saml2AuthnResponse.Saml2SecurityToken == null ? "NULL" : "Not Null"));
                SAMLDebug("saml2AuthnResponse.Saml2SecurityToken.Assertion: " + (saml2AuthnResponse.Saml2SecurityToken?.Assertion == null ? "NULL" : "Not Null"));
                if (SAML.VerifyAuthnContext)
                    throw new AuthenticationException("Authentication successful, but the IdP did not specify any assertions for verification, so the login has been rejected.");
            }

            // The replay check runs only after every status, signature and context check has
            // passed, so a rejected response never enters the assertion cache. It keys on the
            // assertion ID (the response ID only when no assertion is present), so the first use
            // of an ID is recorded and any later response carrying the same ID throws.
            SAMLAssertionReplayAttackCheck(saml2AuthnResponse.Saml2SecurityToken?.Assertion?.Id?.Value ?? saml2AuthnResponse.IdAsString);

            ret.UserLoggedIn = true;
            ret.Username = claimsIdentity.Name;
            // NameId was checked for null above, so reading Value here cannot throw for a missing
            // NameId.
            ret.NameID = saml2AuthnResponse.NameId.Value;
            ret.InResponseTo = saml2AuthnResponse.InResponseToAsString;
            ret.Issuer = saml2AuthnResponse.Issuer;

            return ret;
        }

        /// <summary>
        /// Process an IdP's SAML HTTP GET response
        /// </summary>
        /// <param name="queryUrl">the query URL (cannot be null or empty)</param>
        /// <param name="queryString">query name value collection from the response</param>
        /// <param name="idpId">the ID of the IdP from which the response is received</param>
        /// <param name="samlIdentifier">Collection of SAML identifiers to return</param>
        public static void ProcessSAMLRedirectResponse(string queryUrl, NameValueCollection queryString, string idpId, out SAMLHandler.SAMLUserIdentifierCollection samlIdentifier)
        {
            // The out value is assigned first, so the early return hands back a collection with
            // UserLoggedIn false rather than throwing.
            samlIdentifier = new SAMLUserIdentifierCollection();

            if (string.IsNullOrWhiteSpace(queryUrl))
                return;

            //Start the SAML validation
            SAMLDebug("SAML AUTHN REDIRECT RESPONSE received from IdP with ID " + idpId + ".");

            Saml2Configuration config = null;
            IdentityProvider selectedIdP = null;
            try
            {
                config = SAML.GetRedirectResponseConfig(idpId, null, out selectedIdP);
            }
            catch (NullReferenceException nrEx)
            {
                Log.WriteException("Failed to get IdP configuration for SAML Redirect operation.", nrEx);
            }

            //Get the bindings for the request
            var httpRequest = new HttpRequest();
            // The raw query text and the parsed collection are both set, because the binding reads
            // the message from one and checks the signature against the other.
            httpRequest.QueryString = queryUrl;

            //Read the SAML response and bind the data to the http request

            var saml2AuthnResponse = new Saml2AuthnResponse(config);

            httpRequest.Method = "GET"; //required for the saml ITfoxtec binding function
            httpRequest.Query = queryString; //required for the signature validation to matchup

            Saml2RedirectBinding httpBinding = new Saml2RedirectBinding();
            // ReadSamlResponse only parses the message, so Status is available here before any
            // signature check.
            httpBinding.ReadSamlResponse(httpRequest, saml2AuthnResponse);

            // A non-success status throws before Unbind, so the error reports the IdP's status
            // instead of a signature failure on an error message.
            if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
                throw new AuthenticationException($"SAML GET Response status: {saml2AuthnResponse.Status}");
                         
            //Validate the response (signature, etc.)
            httpBinding.Unbind(httpRequest, saml2AuthnResponse);

            //Show debug the XML if debug enabled
            SAMLDebug("--------BEGIN SAML AUTHN REDIRECT RESPONSE---------");
            // XmlDocument is only logged after Unbind has validated the response.
            SAMLDebug(httpBinding.XmlDocument.OuterXml);
            SAMLDebug("--------END SAML AUTHN REDIRECT RESPONSE---------");

            //return the user logged in status, name, objectid and nameid
            samlIdentifier = processSAMLResponse(saml2AuthnResponse, selectedIdP);
        }

        /// <summary>
        /// Process an IdP's SAML HTTP POST response
        /// </summary>
        /// <param name="queryUrl">the query URL (cannot be null or empty)</param>
        /// <param name="queryString">query name value collection from the response</param>
        /// <param name="idpId">the ID of the IdP from which the response is received</param>
        /// <param name="samlIdentifier">Collection of SAML identifiers to return</param>
        public static void ProcessSAMLPOSTResponse(string queryUrl, NameValueCollection queryString, string idpId, out SAMLHandler.SAMLUserIdentifierCollection samlIdentifier)
        {
            samlIdentifier = new SAMLUserIdentifierCollection();

            if (string.IsNullOrWhiteSpace(queryUrl))
                return;

            //Start the SAML validation
            SAMLDebug("SAML AUTHN POST RESPONSE received from IdP with ID " + idpId + ".");

            // Unlike the redirect path, a configuration failure here is not caught and propagates
            // to the caller.
            Saml2Configuration config = SAML.GetPOSTResponseConfig(idpId, out IdentityProvider selectedIdP);

            //Get the bindings for the request
            var httpRequest = new HttpRequest();
            httpRequest.QueryString = queryUrl;

            var saml2AuthnResponse = new Saml2AuthnResponse(config);

            //Read the SAML response and bind the data to the http request
            httpRequest.Method = "POST"; //required for the saml ITfoxtec binding function
            // POST responses arrive as form fields, so the collection goes into Form rather than
            // Query.
            httpRequest.Form = queryString; //required for the signature validation to matchup

            Saml2PostBinding httpBinding = new Saml2PostBinding();
            // The response is read from the form before the status check, matching the redirect
            // flow's order.
            httpBinding.ReadSamlResponse(httpRequest, saml2AuthnResponse);

            if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
                throw new AuthenticationException($"SAML POST Response status: {saml2AuthnResponse.Status}");

            //Validate the response (signature, etc.)
            httpBinding.Unbind(httpRequest, saml2AuthnResponse);

            //Show debug the XML if debug enabled
            SAMLDebug("--------BEGIN SAML POST RESPONSE---------");
            SAMLDebug(httpBinding.XmlDocument.OuterXml);
            SAMLDebug("--------END SAML POST RESPONSE---------");

            //return the user logged in status, name, objectid and nameid
            samlIdentifier = processSAMLResponse(saml2AuthnResponse, selectedIdP);
        }

        #endregion

        #region "SAML Logout Requests"

        /// <summary>
        /// Processes a logout request redirect message
        /// </summary>
        /// <param name="idpId">IdP ID</param>
        /// <param name="nameId">Name ID</param>
        /// <returns>URL to direct the user to.</returns>
        public static string GetSAMLLogoutURLForRedirect(string idpId, string nameId)
        {
            // Whitespace-only input is also rejected, even though the exception type names only
            // null.
            if (string.IsNullOrWhiteSpace(nameId))
                throw new ArgumentNullException("nameId");

            Saml2Configuration config = null;
            try
            {
                // Passing true selects logout configuration, and a configuration failure returns
                // null instead of a URL.
                config = SAML.GetRedirectRequestConfig(idpId, null, true, out var selectedIdp);
            }
            catch (NullReferenceException nrEx)
            {
                Log.WriteException("Failed to get IdP configuration for SAML Logout Redirect operation.",nrEx);
                return null;
            }

            // The issuer is the portal's return URI, and the instant is UTC.
            var binding = new Saml2LogoutRequest(config)
            {
                Issuer = SAML.ReturnUri,
                IssueInstant = DateTime.UtcNow,
                Version = SAML.Version,
                NameId = new Saml2NameIdentifier(nameId)
            };

            Saml2RedirectBinding httpBinding = new Saml2RedirectBinding();
            // Bind signs and encodes the request; RedirectLocation then carries it in the query
            // string.
            httpBinding.Bind(binding);

            SAMLDebug("--------BEGIN SAML LOGOUT REDIRECT---------");
            SAMLDebug(httpBinding.RedirectLocation.ToString());
            SAMLDebug(httpBinding.XmlDocument.OuterXml);
            SAMLDebug("--------END SAML LOGOUT REDIRECT---------");

            return httpBinding.RedirectLocation.ToString();
        }

        /// <summary>
        /// Processes a logout request POST message
        /// </summary>
        /// <param name="idpId">IdP ID</param>
        /// <param name="nameId">Name ID</param>
        /// <returns>XML to be transmitted.</returns>
        public static string GetSAMLLogoutXmlForPOST(string idpId, string nameId)
        {
            if (string.IsNullOrWhiteSpace(nameId))
                throw new ArgumentNullException("nameId");

            Saml2Configuration config = null;
            try
            {
                // As in the redirect variant, a configuration failure is logged and null is
                // returned.
                config = SAML.GetPOSTRequestConfig(idpId, null, true, out var selectedIdp);
            }
            catch (NullReferenceException nrEx)
            {
                Log.WriteException("Failed to get IdP configuration for SAML Logout POST operation.", nrEx);
                return null;
            }

            var binding = new Saml2LogoutRequest(config)
            {
                Issuer = SAML.ReturnUri,
                IssueInstant = DateTime.UtcNow,
                Version = SAML.Version,
                NameId = new Saml2NameIdentifier(nameId)
            };

            Saml2PostBinding httpBinding = new Saml2PostBinding();
            // After Bind, XmlDocument holds the signed logout request for posting.
            httpBinding.Bind(binding);

            SAMLDebug("--------BEGIN SAML LOGOUT POST---------");
            SAMLDebug(httpBinding.XmlDocument.OuterXml);
            SAMLDebug("--------END SAML LOGOUT POST---------");

            return httpBinding.XmlDocument.OuterXml;
        }

        /// <summary>
        /// Processes a logout request response
        /// </summary>
        /// <param name="queryString">query response</param>
        /// <param name="usePost">post or redirect</param>
        /// <param name="idpId">IdP ID</param>
        /// <returns>true if success, false if error with not query data, exception if errors occur</returns>
        public static bool ProcessSAMLLogoutResponse(string queryUrl, NameValueCollection queryString, bool usePost, string idpId)
        {
            // A blank query returns false instead of throwing; every other failure throws.
            if (string.IsNullOrWhiteSpace(queryUrl))
                return false;

            // Both bindings take their configuration from GetRedirectResponseConfig.
            var config = SAML.GetRedirectResponseConfig(idpId, null, out var selectedIdP);

            //Get the bindings for the request
            var httpRequest = new HttpRequest();
            httpRequest.QueryString = queryUrl;

            var saml2AuthnResponse = new Saml2LogoutResponse(config);

            if (usePost)
            {
                httpRequest.Method = "POST"; //required for the saml ITfoxtec binding function
                httpRequest.Form = queryString; //required for the signature validation to matchup
                Saml2PostBinding httpBinding = new Saml2PostBinding();
                // The status is read before Unbind, so an IdP error is reported as a status
                // failure.
                httpBinding.ReadSamlResponse(httpRequest, saml2AuthnResponse);

                if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
                    throw new AuthenticationException($"SAML POST Logout Response status: {saml2AuthnResponse.Status}");

                //Validate the response (signature, etc.)
                httpBinding.Unbind(httpRequest, saml2AuthnResponse);

                //Show debug the XML if debug enabled
                SAMLDebug("--------BEGIN SAML LOGOUT POST REPONSE---------");
                SAMLDebug(httpBinding.XmlDocument.OuterXml);
                SAMLDebug("--------END SAML LOGOUT POST REPONSE---------");
            }
            else
            {
                httpRequest.Method = "GET"; //required for the saml ITfoxtec binding function
                httpRequest.Query = queryString; //required for the signature validation to matchup

                Saml2RedirectBinding httpBinding = new Saml2RedirectBinding();
                // The redirect branch reads and validates in the same order as the POST branch.
                httpBinding.ReadSamlResponse(httpRequest, saml2AuthnResponse);

                if (saml2AuthnResponse.Status != Saml2StatusCodes.Success)
                    throw new AuthenticationException($"SAML Redirect Logout Response status: {saml2AuthnResponse.Status}");

                //Validate the response (signature, etc.)
                httpBinding.Unbind(httpRequest, saml2AuthnResponse);

                //Show debug the XML if debug enabled
                SAMLDebug("--------BEGIN SAML LOGOUT REDIRECT REPONSE---------");
                SAMLDebug(httpBinding.XmlDocument.OuterXml);
                SAMLDebug("--------END SAML LOGOUT REDIRECT REPONSE---------");
            }
            // Reached only after the status check and Unbind have both succeeded.
            return true;
        }
        #endregion
    }
}
