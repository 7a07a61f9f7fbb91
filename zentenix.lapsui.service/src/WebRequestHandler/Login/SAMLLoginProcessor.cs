using zentenix.http;
using zentenix.http.Http;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.lapsui.entra;
using zentenix.lapsui.service.Ajax.Settings.SAML;
using zentenix.lapsui.service.Pages;
using zentenix.system.Data;
using zentenix.system.ExtensionMethods;
using System;
using System.Net;

namespace zentenix.lapsui.service.WebRequestHandler.Login
{
    class SAMLLoginProcessor : RequestProcessorBase
    {
        /// <summary>
        /// *SHOULD* store a lookup of session signatures and IdP IDs, for closed operating mode, 
        /// where the dynamic IdP selector is used to encode the IdP into the URL, which may get
        /// lost by the IdP. This cache is searched for the session signature, if found then the
        /// IdP will be set from there. Entries expire after 5 minutes or so, to allow for the
        /// session to time out if not authenticated. This is needed because not all IdPs will
        /// return the same URL that was used for the request, so we can't rely on the signature,
        /// but a session cookie should still be available.
        /// </summary>
        private static TimedDictionary<int, string> _idpSigCache = new TimedDictionary<int, string>(new TimeSpan(0, 5, 0));
        private static TimedDictionary<int, string> _requestIdCache = new TimedDictionary<int, string>(new TimeSpan(0, 5, 0));
        public string ResponseUsername { get; private set; }
        public string ResponseNameId { get; private set; }
        public string ResponseObjectId { get; private set; }

        public SAMLLoginProcessor(UserSession session, RequestData requestData) : base(session, requestData)
        { 
        }

        private bool ProcessRequestForAuthnToken(string requestedURL)
        {
            try
            {
                /// We need to determine the Idp and if it supports direct/redirect binding.
                /// If it doesn't, then we construct the login page dynamically using the information
                /// about that Idp from the metadata and present that page to the user, which will auto-submit
                /// the Authn request to the Idp.
                string dynamicIdpEmail = null;
                bool directBinding = true;
                if (RequestData.ContainsKey("idpmode"))
                {
                    /// A dynamic Idp selection option was used meaning that the user chose a specific IdP before logging in,
                    /// either by selecting an IdP (from a list or by email) in which cause we'll have an idpid, or by selecting
                    /// the direct login option in which case the URL will match a pre-configured Idp.
                    /// The error in this case on failed lookup of an Idp by ID or email would indicate tampering with the HTML
                    /// code prior to form submission.
                    IdPSelectionMethodValue selectionMethod = RequestData.GetEnumFromInt<IdPSelectionMethodValue>("idpmode", IdPSelectionMethodValue.DirectLink);
                    if (selectionMethod == IdPSelectionMethodValue.ListSelection)
                    {
                        string selectedIdpId = RequestData.GetString("idpid", null, PostDataType.POST, FilterType.None, FilterFlags.None);
                        IdentityProvider selectedIdp = SAML.GetIdentityProvider(selectedIdpId, null);
                        if (selectedIdp != null)
                        {
                            Session.AuthenticationIdPID = selectedIdp.ID;
                            directBinding = selectedIdp.SupportsHttpRedirectForLogin();
                        }
                    }
                    else if (selectionMethod == IdPSelectionMethodValue.EmailAddress)
                    {
                        dynamicIdpEmail = RequestData.GetString("idpemail", null, PostDataType.POST, FilterType.AlphaNumericExtended, FilterFlags.None);
                        IdentityProvider selectedIdp = SAML.GetIdentityProvider(email: dynamicIdpEmail);
                        if (selectedIdp != null)
                        {
                            Session.AuthenticationIdPID = selectedIdp.ID;
                            directBinding = selectedIdp.SupportsHttpRedirectForLogin();
                        }
                    }
                }
                else
                {
                    /// In a straight SAML page load we just have to use the default Idp, which we retrieve next...
                    /// If there is an issue with this it's the server's problem, not the user's, as the users can't
                    /// influence the configuration of the SAML service in the registry....
                    IdentityProvider defaultIdP = SAML.GetIdentityProvider();
                    if (defaultIdP != null)
                    {
                        Session.AuthenticationIdPID = defaultIdP.ID;
                        directBinding = defaultIdP.SupportsHttpRedirectForLogin();
                    }
                }

                if (!String.IsNullOrWhiteSpace(Session.AuthenticationIdPID))
                {
                    _idpSigCache.TryAdd(Session.UserSignature, Session.AuthenticationIdPID);
                }

                if (directBinding)
                {
                    /// For HTTP-Redirect binding we need to generate the URL for the SAML login form,
                    /// based on the information in the SAML configuration for the selected Idp...
                    SAMLHandler.AuthnRequestData request = SAMLHandler.GetSAMLRedirectURL(Session.AuthenticationIdPID, dynamicIdpEmail);
                    if (request != null && !String.IsNullOrWhiteSpace(request.Value))
                    {
                        _requestIdCache.TryAdd(Session.UserSignature, request.Id);
                        throw new RedirectException(request.Value);
                    }
                }
                else
                {
                    /// Someone may log in with an email that matches the internal domain, so that it identifies
                    /// that the IdP to use is the internal one, which doesn't support HTTP-Redirect binding.
                    /// We can't just remove the matching IdP, as this might cause an external user in a B2B
                    /// connection with such an address to be denied access...
                    /// 
                    /// So we need to return a page that contains the POST data with the Authn request, and which
                    /// auto-submits to the IdP.
                    HttpStatusCode = HttpStatusCode.OK;
                    HttpMessage = "OK";
                    SAMLPostPage page = new SAMLPostPage(Session.AuthenticationIdPID, dynamicIdpEmail, true);
                    page.DisableCSRFRequirement();
                    page.InitializeBuilder(Session, RequestData);
                    Content = page.Build();
                    _requestIdCache.TryAdd(Session.UserSignature, page.AuthnRequestId);
                    return true;
                }
            }
            catch (RedirectException)
            {
                throw;
            }
            catch (Exception ex)
            {
                zentenix.log.Log.WriteException("Exception getting SAML login url.", ex);
            }
            return false;
        }

        private void ProcessRequestForSAMLResponse(string requestedURL, string rawRequestURL)
        {
            /// This is the response from the IdP...
            zentenix.log.Log.Write("SAML response received, processing...");

            SAMLHandler.SAMLUserIdentifierCollection responseData = null;
            try
            {
                if (String.IsNullOrWhiteSpace(Session.AuthenticationIdPID) && _idpSigCache.ContainsKey(Session.UserSignature))
                {
                    Session.AuthenticationIdPID = _idpSigCache[Session.UserSignature];
                }

                if (String.Equals(requestedURL, "saml-get.html", StringComparison.OrdinalIgnoreCase))
                {
                    zentenix.log.Log.Write("Using the GET SAML response handler (Redirect).");
                    SAMLHandler.ProcessSAMLRedirectResponse(rawRequestURL, RequestData.GetToNameValueCollection(), Session.AuthenticationIdPID, out responseData);
                }
                else
                {
                    zentenix.log.Log.Write("Using the POST SAML response handler.");
                    SAMLHandler.ProcessSAMLPOSTResponse(rawRequestURL, RequestData.PostToNameValueCollection(), Session.AuthenticationIdPID, out responseData);
                }
            }
            catch (Exception ex)
            {
                zentenix.log.Log.WriteException("Exception in SAML login response processing.", ex);
                responseData = null;
            }

            if (responseData == null)
            {
                zentenix.log.Log.Write("SAML login response could not be processed.", zentenix.log.LogCat.FlatAppend);
                Session.Reset();
                throw new RedirectException("/");
            }
            else
            {
                if (responseData.UserLoggedIn)
                {
                    if (SAML.VerifyAuthnResponseMatchesRequestId)
                    {
                        /// Verify that the AuthnResponse is in response to the AuthnRequest by checking the 
                        /// Request Ids match.
                        if (_requestIdCache.ContainsKey(Session.UserSignature))
                        {
                            if (!String.Equals(_requestIdCache[Session.UserSignature], responseData.InResponseTo, StringComparison.OrdinalIgnoreCase))
                            {
                                zentenix.log.Log.Write("SAML login rejected because the Authn Response was in response to a Request with a different ID to the last one created by user " + responseData.Username + ".", zentenix.log.LogCat.FlatAppend);
                                /// A Request ID is associated with the session via the signature
                                /// cache. If this doesn't match, reject the request to login.
                                Session.Reset();
                                throw new RedirectException("/");
                            }
                        }
                        else
                        {
                            /// We failed to verify the signature on the user's session, and we don't have
                            /// an entry for their signature. This could be because the signature changed,
                            /// which is caused by the network address changing (so the user changing networks
                            /// and having a new IP would be required to logon again, but authentication
                            /// will be preserved if they stay on the new network), or because the IdP did not
                            /// return to the URL that was used for the request. In that case we look for the
                            /// request ID among all pending requests.
                            zentenix.log.Log.Write("An Authn Response was received but the user's signature could not be verified and so the response could not be matched to a request.", zentenix.log.LogCat.FlatAppend);
                            bool retry = false;
                            foreach (var val in _requestIdCache)
                            {
                                if (String.Equals(val.Value, responseData.InResponseTo, StringComparison.OrdinalIgnoreCase))
                                {
                                    retry = true;
                                    break;
                                }
                            }

                            if (retry)
                            {
                                zentenix.log.Log.Write("A matching AuthnRequest ID was found, so this is likely due to a signature mis-match.", zentenix.log.LogCat.Error);
                            }
                            else
                            {
                                zentenix.log.Log.Write("No matching AuthnRequest ID was found, so this request must be rejected.", zentenix.log.LogCat.FlatAppend);
                                Session.Reset();
                                throw new RedirectException("/");
                            }
                        }
                    }

                    zentenix.log.Log.Write("Received valid SAML response from issuer " + responseData.Issuer + ".");
                    ResponseUsername = responseData.Username;
                    ResponseNameId = responseData.NameID;
                    ResponseObjectId = null;
                    if (responseData.Issuer.StartsWith("https://sts.windows.net", StringComparison.InvariantCultureIgnoreCase))
                    {
                        zentenix.log.Log.Write("Issuer is an Entra IdP, so recording the user's Object ID for future use: " + responseData.ObjectID);
                        ResponseObjectId = responseData.ObjectID;
                    }
                    zentenix.log.Log.Write("SAML login attempt was successfully processed by the IdP for user " + ResponseUsername + ".");
                    // Allow password portal processing to complete.
                    return;
                }
                // Else we actually failed...
                zentenix.log.Log.Write("SAML login attempt was unsuccessful.", zentenix.log.LogCat.FlatAppend);
                Session.Reset();
                throw new RedirectException("/");
            }
        }

        public override RequestHandlerStatus ProcessRequest(string requestedURL, string rawRequestURL)
        {
            HttpStatusCode = HttpStatusCode.OK;
            HttpMessage = "OK";
            MimeType = "text/html";
            Content = String.Empty;
            if (String.Equals(requestedURL, "saml-idp-select-modal.html", StringComparison.OrdinalIgnoreCase))
            {
                /// This is the URL of the service that builds the HTML for the
                /// IdP selection modal. This generation is done by a service because
                /// it's complicated so we need to build the HTML dynamically - 
                /// specifcally for admins of tenants with a large Idp menu.
                SAMLSelectIdPModal ajax = new SAMLSelectIdPModal();
                ajax.InitializeBuilder(Session, RequestData);
                ajax.DisableCSRFRequirement();
                HttpStatusCode = ajax.StatusCode;
                HttpMessage = ajax.StatusMessage;
                Content = ajax.Build();

                return RequestHandlerStatus.RequestHandled;
            }
            else if (String.Equals(requestedURL, "saml-idp-email-modal.html", StringComparison.OrdinalIgnoreCase))
            {
                SAMLEnterEmailModal ajax = new SAMLEnterEmailModal();
                ajax.InitializeBuilder(Session, RequestData);
                ajax.DisableCSRFRequirement();
                HttpStatusCode = ajax.StatusCode;
                HttpMessage = ajax.StatusMessage;
                Content = ajax.Build();

                return RequestHandlerStatus.RequestHandled;
            }
            else if (RequestData.ContainsKey("saml"))
            {
                /// This indicates a request to login with SAML.
                if (ProcessRequestForAuthnToken(requestedURL))
                {
                    return RequestHandlerStatus.RequestHandled;
                }
                else
                {
                    zentenix.log.Log.Write("Exception occurred, stopping authentication process.", zentenix.log.LogCat.Warn);
                    return RequestHandlerStatus.RequestHandled;
                }
            }
            else if (String.Equals(requestedURL, "saml-get.html", StringComparison.OrdinalIgnoreCase) 
                || String.Equals(requestedURL, "saml-post.html", StringComparison.OrdinalIgnoreCase)
                || RequestData.ContainsKey("SAMLResponse"))
            {
                ProcessRequestForSAMLResponse(requestedURL, rawRequestURL);
                return RequestHandlerStatus.RequestHandled;
            }

            if (configuration.SAML.OperatingMode == SAML.SAMLOperatingMode.Closed)
            {
                if (ProcessRequestForAuthnToken(requestedURL))
                {
                    return RequestHandlerStatus.RequestHandled;
                }
                else
                {
                    zentenix.log.Log.Write("Exception occurred, stopping authentication process.", zentenix.log.LogCat.Warn);
                    return RequestHandlerStatus.RequestHandled;
                }
            }

            /// Always return Not Handled to continue processing the request...
            return RequestHandlerStatus.RequestNotHandled;
        }
    }
}
