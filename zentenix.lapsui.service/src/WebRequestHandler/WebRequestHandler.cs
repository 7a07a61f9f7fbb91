/*
 * Routes each incoming HTTP request through an ordered chain of steps, each returning Handled once
 * it has written a response or Unhandled to pass control on, so the first Handled result ends the
 * request. The SAML metadata document and files in public folders are served before any session
 * check. Everything else goes through logout, login (rate limiting, SAML, then username/password),
 * the second-factor check and a final not-logged-in guard before a dynamic resource is built for
 * the logged-in user. Redirects are raised as RedirectException and always leave the handler to
 * its caller. The cached host URL and the login rate limiter are static, so every request shares
 * them.
 */
using System;
using System.Net;

using zentenix.resourcemanager;

using zentenix.http;
using zentenix.http.DResource;
using zentenix.http.Http;

using zentenix.log;

using zentenix.system.Localization;

using zentenix.lapsui.configuration;
using WebHost = zentenix.lapsui.configuration.WebHost;

using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;

using zentenix.lapsui.service.WebRequestHandler.Login;
using zentenix.lapsui.service.Pages;
using zentenix.lapsui.service.Pages.Errors;
using zentenix.lapsui.service.API;
using zentenix.lapsui.service.JSON.Profile;
using zentenix.lapsui.service.JSON.Login;


namespace zentenix.lapsui.service.WebRequestHandler
{
    /// <summary>
    /// The Request Handler for the LAPS.Public HTTP Host.
    /// </summary>
    internal class WebRequestHandler : RequestHandler
    {
        /// <summary>
        /// The order of the steps matters. Logout comes before login so a signed-in user's logout
        /// is acted on. Login comes before the second-factor check so a session that has just
        /// logged in is checked for a pending second factor. The not-logged-in guard comes after
        /// both, so it only stops sessions that neither step signed in.
        /// </summary>
        public override void HandleRequest()
        {
            base.HandleRequest();

            #region Initialisation

            // These settings are filled from this server's own host name when left blank. Because
            // HostURL caches its value for the life of the process, that value becomes the issuer,
            // return address and e-mail link for everyone after.
            if (string.IsNullOrWhiteSpace(SAML.Issuer))
            {
                SAML.Issuer = HostURL();
            }

            if (string.IsNullOrWhiteSpace(SAML.ReturnUri))
            {
                SAML.ReturnUri = HostURL();
            }

            if (string.IsNullOrWhiteSpace(configuration.Email.WebsiteURL))
            {
                configuration.Email.WebsiteURL = HostURL();
            }

            #endregion

            #region Check known pre-auth URLs

            // Pre-auth URLs are checked first so the SAML metadata document can be fetched with no
            // session at all.
            RequestHandlerStatus status = handleKnownPreAuthURLs();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            #endregion

            #region Check non-authenticated files

            // An unknown folder gets a 404 here. A public file that fails to load is only logged
            // and returns Unhandled, so that request carries on into the authenticated chain
            // below.
            status = handleNonAuthenticatedFiles();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            #endregion

            #region Pass through OVERLAPS UI for all other files

            // Reaching here means requiresAuth classed the URL as Authenticated, or a public file
            // could not be loaded.
            Log.Write("Requested resource ({0}) requires authentication.", LogCat.Info, RequestedURL);

            RequestData.Dump();

            Session.Dump();

            // checkLicence returns Unhandled, so control passes on to the logout step.
            status = checkLicence();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            // Logout is checked before login, so a request carrying a logout key is acted on even
            // when the session is still logged in.
            status = handleLogout();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            // Unhandled comes back both when the session was already logged in and after a
            // successful login that should go on to the requested page.
            status = handleLogin();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            // While a second factor is still required, only the second-factor endpoints and page
            // can be reached, even by a session already marked logged in.
            status = handleTwoFactorAuthentication();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            // This is the last guard. Any session still not logged in gets the
            // failed-authorisation response instead of the resource.
            status = catchNotLoggedIn();
            if (status == RequestHandlerStatus.Handled)
            {
                return;
            }

            // Only the WebApp realm is served here (false). The result is not read because every
            // path through serveAuthenticatedResource writes a response.
            serveAuthenticatedResource(false);

            #endregion
        }


        #region HostURL

        private string HostURL()
        {
            lock (_requestLockObject)
            {
                if (!string.IsNullOrWhiteSpace(_hostUrl))
                {
                    return _hostUrl;
                }

                // The scheme comes from the connection this first request arrived on, so an http
                // request seen first fixes "http" for all later callers.
                string scheme = ListenerContext.Request.IsSecureConnection ? "https" : "http";
                // The name the listener binds to; the address the request came in on when it has none.
                string domain = zentenix.http.WebHost.GetHostName() ?? ListenerContext.Request.LocalEndPoint.Address.ToString();
                int port = ListenerContext.Request.LocalEndPoint.Port;

                string strPort = "";
                // The port is kept only when it is not the scheme's default: 443 for https, 80 for
                // http.
                if ((ListenerContext.Request.IsSecureConnection && (port != 443)) || (!ListenerContext.Request.IsSecureConnection && (port != 80)))
                {
                    strPort = string.Format(":{0}", port);
                }

                _hostUrl = scheme + "://" + domain + strPort;

                return _hostUrl;
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every handler instance. It guards _hostUrl.
        /// </summary>
        private static object _requestLockObject = new object();

        /// <summary>
        /// Null until the first HostURL call. Nothing in this class clears it afterwards.
        /// </summary>
        private static string _hostUrl = null;

        #endregion


        #region handleKnownPreAuthURLs

        /// <summary>
        /// Only one URL is matched, case-insensitively, so "SAML-Metadata.xml" matches too. When
        /// metadata may not be shown, the URL falls through; requiresAuth classes it as
        /// Authenticated because it has no slash and is not favicon.ico.
        /// </summary>
        private RequestHandlerStatus handleKnownPreAuthURLs()
        {
            if (SAML.CanShowMetadata() && string.Compare(RequestedURL, "saml-metadata.xml", true) == 0)
            {
                WriteTextResponse(System.Net.HttpStatusCode.OK, "OK", "text/xml", SAMLHandler.GenerateServerSAMLMetaData());
                return RequestHandlerStatus.Handled;
            }

            return RequestHandlerStatus.Unhandled;
        }

        #endregion

        #region handleAPIRequests

        private RequestHandlerStatus handleAPIRequests()
        {
            return RequestHandlerStatus.Unhandled;
        }

        #endregion


        #region handleNonAuthenticatedFiles

        /// <summary>
        /// Uses requiresAuth to split URLs three ways. Unknown folders get a 404 page, public
        /// folders are served from embedded resources without a session, and Authenticated URLs
        /// return Unhandled for the login chain.
        /// </summary>
        private RequestHandlerStatus handleNonAuthenticatedFiles()
        {
            RequiresAuthResult res = requiresAuth(RequestedURL);
            if (res == RequiresAuthResult.Unknown)
            {
                // Unknown means the first path segment is not a recognised folder. For example,
                // "docs/a.html" gets this 404 whether or not the user is logged in.
                Error404 errPage = new Error404(RequestedURL);
                errPage.InitializeBuilder(this.Session, this.RequestData);
                WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                return RequestHandlerStatus.Handled;
            }
            else if (res == RequiresAuthResult.Unauthenticated)
            {
                try
                {
                    // TransferType decides whether the resource is loaded as text or as bytes.
                    // MimeType is sent as it stands in both cases.
                    if (TransferType == ContentTransferType.TextBased)
                    {
                        WriteTextResponse(System.Net.HttpStatusCode.OK, "OK", MimeType, ResourceManager.LoadTextResource(RequestedURL));
                    }
                    else
                    {
                        WriteBinaryResponse(System.Net.HttpStatusCode.OK, "OK", MimeType, ResourceManager.LoadBinaryResource(RequestedURL));
                    }
                    return RequestHandlerStatus.Handled;
                }
                catch (System.IO.FileNotFoundException ex) { Log.WriteException("File not found: {0}.", ex, RequestedURL); }
                catch (Exception ex) { Log.WriteException("Exception loading resource: {0}.", ex, RequestedURL); }
            }

            // Reached for Authenticated URLs and for public files whose load threw. In both cases
            // the caller goes on to the authentication steps.
            return RequestHandlerStatus.Unhandled;
        }

        #endregion

        #region checkLicence

        private RequestHandlerStatus checkLicence()
        {
            return RequestHandlerStatus.Unhandled;
        }

        #endregion

        #region handleLogout

        /// <summary>
        /// Two separate cases are handled. The first is a SAML logout response arriving at
        /// saml-logout.html from the identity provider. The second is a local logout triggered by a
        /// logout key on any URL, which may start SAML single logout first.
        /// </summary>
        private RequestHandlerStatus handleLogout()
        {
            #region Handle SAML logout response

            // This only applies to sessions that signed in through SAML. The identity provider ID
            // is read from the session, which is why the session is reset only after processing.
            if ((SAML.OperatingMode != SAML.SAMLOperatingMode.Disabled) &&
                (Session.AuthenticationMethod == AuthenticationMethodTypes.SAML) &&
                (string.Equals(RequestedURL, "saml-logout.html", StringComparison.OrdinalIgnoreCase))
                )
            {
                // This is a response from the IdP to our logout request.
                // It might contain a logout response, which we should check (signed) so we need the 
                // saml session to be valid still.

                bool handled = false;
                try
                {
                    // The query string is checked before the form body. The boolean argument tells
                    // the processor which binding carried the response: false for query, true for
                    // post.
                    if (RequestData.ContainsKey(@"SAMLResponse", Request.PostDataType.Get))
                    {
                        handled = SAMLHandler.ProcessSAMLLogoutResponse(ListenerContext.Request.RawUrl, RequestData.GetToNameValueCollection(), false, Session.AuthenticationIdPID);
                    }
                    else if (RequestData.ContainsKey(@"SAMLResponse", Request.PostDataType.Post))
                    {
                        handled = SAMLHandler.ProcessSAMLLogoutResponse(ListenerContext.Request.RawUrl, RequestData.PostToNameValueCollection(), true, Session.AuthenticationIdPID);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in SAML logout response processing.", ex);
                }

                // The local session is cleared whether the response was validated, rejected or
                // threw.
                Session.LoggedIn = false;
                Session.Reset();

                if (handled)
                {
                    // Only a successfully processed response redirects to the root. Otherwise the
                    // method goes on to the local logout check with an already-reset session.
                    throw new RedirectException("/");
                }
                else
                {
                    // Unless the request also carries a logout key, it returns Unhandled below and
                    // handleLogin sees an empty session.
                    Log.Write("Failed to log user {0} out using SAML. They will still be logged out of OVERLAPS, but will be able to re-authenticate.", LogCat.Security, Session.Username);
                }
            }

            #endregion

            #region Handle local logout

            // Any URL with a logout key in the request data triggers this, for example
            // "/?logout=1", which handleLogin itself redirects to.
            if (RequestData.ContainsKey(@"logout") && (Session != null))
            {
                Log.Write("Logging user out of {0}.", LogCat.Login, RequestedURL.ToLowerInvariant());

                // A history entry is written only when the session has a username, so logging out
                // a session that never signed in records nothing.
                if (!string.IsNullOrWhiteSpace(Session.Username))
                {
                    Log.Write("User '{0}' logged out.", LogCat.UserName, Session.FullUsername);

                    HistoryLog.Insert(HistoryAction.Logout, Session.UserID, Language.GetSystemString("historyLog_Event_User_Logout"));
                }

                #region SAML logout request

                // Single logout is attempted only when SAML is on, the session came through SAML,
                // and single logout is enabled in settings.
                if ((SAML.OperatingMode != SAML.SAMLOperatingMode.Disabled) &&
                   (Session.AuthenticationMethod == AuthenticationMethodTypes.SAML) &&
                   SAML.SingleLogoutEnabled
                   )
                {
                    // The name ID saved at SAML login is read before anything resets the session,
                    // because the logout request needs it.
                    string nameId = Session.GetSessionProperty<string>("nameid");

                    try
                    {
                        var idp = SAML.GetIdentityProvider(Session.AuthenticationIdPID);
                        if ((idp != null) && idp.SupportsSingleSignOut())
                        {
                            // The redirect binding is preferred. If it yields no URL, the code
                            // falls through to the POST page below.
                            if (idp.SupportsHttpRedirectForLogout())
                            {
                                string url = SAMLHandler.GetSAMLLogoutURLForRedirect(Session.AuthenticationIdPID, nameId);
                                if (!string.IsNullOrWhiteSpace(url))
                                {
                                    throw new RedirectException(url);
                                }
                            }

                            // On this path the method returns Handled without clearing the local
                            // session. The session is reset later, when the identity provider's
                            // response reaches saml-logout.html.
                            var samlPost = new SAMLPostPage(Session.AuthenticationIdPID, nameId, false);

                            samlPost.DisableCSRFRequirement();

                            samlPost.InitializeBuilder(this.Session, this.RequestData);
                            WriteTextResponse(samlPost.StatusCode, samlPost.StatusMessage, "text/html", samlPost.Build());

                            return RequestHandlerStatus.Handled;
                        }
                    }
                    catch (RedirectException)
                    {
                        // RedirectException is rethrown so the general catch below does not
                        // swallow it. It is how redirects leave this handler.
                        throw;
                    }
                    catch (Exception e)
                    {
                        // After any other failure, execution falls through to clearing the local
                        // session, so the user is still logged out locally.
                        Log.WriteException("Exception getting SAML logout url.", e);
                    }
                }

                #endregion

                #region Clear local session

                Session.LoggedIn = false;
                Session.Reset();

                // A request for an .html page gets the logout page with a 401 status. Anything
                // else, including an empty URL, is redirected to index.html.
                if (RequestedURL.ToLowerInvariant().EndsWith(@".html"))
                {
                    UserLogout logoutPg = new UserLogout();
                    logoutPg.InitializeBuilder(this.Session, this.RequestData);
                    logoutPg.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                    logoutPg.StatusMessage = @"Unauthorized";

                    WriteTextResponse(logoutPg.StatusCode, logoutPg.StatusMessage, "text/html", logoutPg.Build());
                }
                else
                {
                    ListenerContext.Response.Redirect("index.html");
                }

                return RequestHandlerStatus.Handled;

                #endregion
            }

            #endregion

            return RequestHandlerStatus.Unhandled;
        }

        #endregion


        #region handleFailedAuthorisationResult

        /// <summary>
        /// Picks one of three response forms. "process-login.json" gets JSON with Result false and
        /// the message. Other AJAX requests get a 401 error page. Every other request gets the
        /// login page. Only the JSON form carries the message.
        /// </summary>
        private void handleFailedAuthorisationResult(string message)
        {
            if (RequestedURL == "process-login.json")
            {
                ProcessLogin loginResult = new ProcessLogin();
                loginResult.InitializeBuilder(this.Session, this.RequestData);
                loginResult.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                loginResult.Result = false;
                loginResult.Message = message;
                loginResult.DisableCSRFRequirement();

                string respToSend = loginResult.Build();

                WriteTextResponse(loginResult.StatusCode, loginResult.StatusMessage, "application/json", respToSend);
                return;
            }

            // The message is not shown from this point on; both the 401 page and the login page
            // are built without it.
            if (AJAXRequest)
            {
                Error401 errPage = new Error401(RequestedURL);
                errPage.InitializeBuilder(this.Session, this.RequestData);

                WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                return;
            }

            // The status code and message come from the login page itself rather than being set
            // here.
            UserLogin userLoginPg = new UserLogin();
            userLoginPg.InitializeBuilder(this.Session, this.RequestData);

            string content = userLoginPg.Build();

            WriteTextResponse(userLoginPg.StatusCode, userLoginPg.StatusMessage, "text/html", content);
            return;
        }

        #endregion

        #region handleExceptionDuringLoginProcess

        /// <summary>
        /// Sends a 500 page that carries the given message. Callers return Handled straight after.
        /// </summary>
        private void handleExceptionDuringLoginProcess(string message)
        {
            Error500 errPage = new Error500(RequestedURL);
            errPage.ErrorMessage = message;
            errPage.InitializeBuilder(this.Session, this.RequestData);

            WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
            return;
        }

        #endregion


        #region handleLogin

        /// <summary>
        /// Runs only for sessions not yet logged in. It applies the rate limit, the WIA switch,
        /// SAML processing, and then username/password login. A successful login returns Unhandled
        /// so the chain continues. A SAML login whose user is not known and not handled otherwise
        /// writes the SAML processor's own response.
        /// </summary>
        private RequestHandlerStatus handleLogin()
        {
            User userObj = null;

            if (Session.LoggedIn)
            {
                return RequestHandlerStatus.Unhandled;
            }

            #region Check rate limiter

            // A limit of zero or less turns rate limiting off. Every request that reaches here
            // while not logged in is passed to AllowRequest, not only login submissions.
            if (WebHost.LoginRateLimitMaxRequests > 0)
            {
                // The limiter is built on first use from the settings of that moment. Later
                // changes to the limits do not affect the instance already stored.
                if (_rateLimiter == null)
                {
                    Log.Write(string.Format(@"Enabling Login Rate Limiter (max {0} requests in {1} minutes)", WebHost.LoginRateLimitMaxRequests, WebHost.LoginRateLimitTimeLimitMins), LogCat.Info);
                    _rateLimiter = new LoginRateLimiter(WebHost.LoginRateLimitMaxRequests, WebHost.LoginRateLimitTimeLimitMins);
                }

                string clientIp = ClientIPAddress();
                if (!_rateLimiter.AllowRequest(clientIp))
                {
                    handleFailedAuthorisationResult(Language.GetSystemString("login_Failed_RateLimit"));
                    return RequestHandlerStatus.Handled;
                }
            }

            #endregion

            #region WIA Switch

            // "wia" and "no-wia" reset the session, set the integrated-authentication flag, and
            // redirect back to the requested URL so the next request starts with the new setting.
            if (RequestData.ContainsKey("wia"))
            {
                Log.Write("Enabling WIA.", LogCat.Login);

                Session.Reset();
                Session.UseIntegratedAuthentication = true;

                ListenerContext.Response.Redirect(RequestedURL);
                return RequestHandlerStatus.Handled;
            }

            if (RequestData.ContainsKey("no-wia"))
            {
                Log.Write("Disabling WIA.", LogCat.Login);

                Session.Reset();
                Session.UseIntegratedAuthentication = false;

                ListenerContext.Response.Redirect(RequestedURL);
                return RequestHandlerStatus.Handled;
            }

            #endregion

            #region Attempt to handle login with SAML

            // Runs in both Optional and Required modes. Password login below is reached only when
            // SAML did not handle the request and the mode is not Required.
            if (SAML.OperatingMode != SAML.SAMLOperatingMode.Disabled)
            {
                SAMLLoginProcessor processor = new SAMLLoginProcessor(Session, RequestData);

                try
                {
                    // Handled means the processor produced a response. When it also yields both a
                    // username and a name ID, the request was a login assertion from an identity
                    // provider.
                    var processResult = processor.ProcessRequest(RequestedURL, ListenerContext.Request.RawUrl);

                    if (processResult == RequestHandlerStatus.Handled)
                    {
                        #region Valid response sent to client

                        if (!string.IsNullOrWhiteSpace(processor.ResponseUsername) &&
                            !string.IsNullOrWhiteSpace(processor.ResponseNameId))
                        {
                            // This is an attempt to login to OVERLAPS using a SAML response from an identity provider.

                            try
                            {
                                User userInfo;
                                // Only a user found here is logged in. An unknown user falls out
                                // of this block, and the processor's own response is written
                                // below.
                                if (LoginHandler.UserIsExplicitOrImplicit(null, processor.ResponseUsername, AuthenticationMethodTypes.SAML, out userInfo))
                                {
                                    User.RegisterLogin(userInfo.UserID, ClientIPAddress());

                                    // The object ID from the assertion is saved only when the user
                                    // has none yet, so an existing value is never overwritten.
                                    if (!string.IsNullOrWhiteSpace(processor.ResponseObjectId) && string.IsNullOrWhiteSpace(userInfo.ObjectID))
                                    {
                                        Log.Write(@"Recording user's ObjectID for future use: " + processor.ResponseObjectId);
                                        userInfo.ObjectID = processor.ResponseObjectId;
                                        userInfo.UpdateObjectId();
                                    }

                                    // The method and name ID are stored in the session so a later
                                    // logout can find the identity provider and build the
                                    // single-logout request.
                                    this.Session.AuthenticationMethod = AuthenticationMethodTypes.SAML;
                                    this.Session.SetSessionProperty(@"nameid", processor.ResponseNameId);

                                    InitSessionSettingsPostLogin(userInfo);

                                    Log.Write("User '{0}' logged in.", LogCat.UserName, userInfo.Username);

                                    HistoryLog.Insert(HistoryAction.Login, Session.UserID, Language.GetSystemString("historyLog_Event_User_Login"));

                                    // Returning Unhandled lets the new session continue to the
                                    // second-factor check and the requested resource.
                                    return RequestHandlerStatus.Unhandled;    // Continue with processing...
                                }
                                else
                                {
                                    // Authenticated OK but not recognised... going to not support just-in-time user 
                                    // creation at the moment as it devolves the authenticated user privileges up to 
                                    // the SAML identity provider... Also, they'll still need to be added to the
                                    // OVERLAPS groups, so no easy way about it...
                                    //
                                    // Some deployments may have a small number of LAPS superusers and everyone else
                                    // is plain OVERLAPS user.
                                }
                            }
                            catch (UnauthorizedAccessException)
                            {
                                // The identity provider authenticated the user but access was
                                // refused. The session is marked as SAML with the name ID so that
                                // the "/?logout=1" redirect can start single logout with that
                                // provider.
                                Session.AuthenticationMethod = AuthenticationMethodTypes.SAML;
                                Session.SetSessionProperty(@"nameid", processor.ResponseNameId);

                                // Redirect to add logout with the correct SAML and user settings.
                                throw new RedirectException(@"/?logout=1");
                            }
                        }

                        // This covers responses such as a redirect to the identity provider, and
                        // the case where the assertion's user was not recognised. The content is
                        // written as the processor produced it.
                        WriteTextResponse(processor.HttpStatusCode, processor.HttpMessage, processor.MimeType, processor.Content);
                        return RequestHandlerStatus.Handled;

                        #endregion
                    }
                }
                catch (RedirectException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    // Any other SAML exception clears the session and sends the generic failure
                    // response.
                    Log.WriteException(@"Exception processing SAML request.", e);
                    Session.Reset();

                    handleFailedAuthorisationResult(Language.GetSystemString("login_Failed_Generic"));
                    return RequestHandlerStatus.Handled;
                }

                // In Required mode a request SAML did not handle is sent to start a SAML login, so
                // username/password login is never reached.
                if (SAML.OperatingMode == SAML.SAMLOperatingMode.Required)
                {
                    // Redirect to a SAML login request, we're required...
                    Session.Reset();
                    throw new RedirectException("/?saml=1");
                }
            }

            #endregion

            #region Handle username/password login

            try
            {
                AuthenticationMethodTypes authMethod;

                // A false result means the credentials were rejected. userObj may still be set in
                // that case, and only then is the session reset.
                if (LoginHandler.ProcessLogin(ListenerContext, RequestData, out userObj, out authMethod))
                {
                    User.RegisterLogin(userObj.UserID, ClientIPAddress());
                    this.Session.AuthenticationMethod = authMethod;
                    InitSessionSettingsPostLogin(userObj);

                    Log.Write("User '{0}' logged in.", LogCat.UserName, userObj.Username);

                    HistoryLog.Insert(HistoryAction.Login, Session.UserID, Language.GetSystemString("historyLog_Event_User_Login"));

                    // The JSON login endpoint gets a JSON success result at once instead of going
                    // on to a page.
                    if (RequestedURL == "process-login.json")
                    {
                        ProcessLogin loginResult = new ProcessLogin();
                        loginResult.InitializeBuilder(this.Session, this.RequestData);
                        loginResult.Result = true;
                        loginResult.DisableCSRFRequirement();

                        string respToSend = loginResult.Build();

                        WriteTextResponse(loginResult.StatusCode, loginResult.StatusMessage, "application/json", respToSend);
                        return RequestHandlerStatus.Handled;
                    }

                    return RequestHandlerStatus.Unhandled;  // Continue with processing...
                }
                else
                {
                    if (userObj != null)
                    {
                        Log.Write("Login failed for user '{0}'.", LogCat.Login, userObj.Username);
                        Session.Reset();
                    }

                    // Whether or not a user was found, the session is marked logged out before the
                    // failure response is sent.
                    Session.LoggedIn = false;

                    handleFailedAuthorisationResult(Language.GetSystemString("login_Failed_Generic"));
                    return RequestHandlerStatus.Handled;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // A refused domain user gets a session reset and the "unauthorised" message. Any
                // other exception below gets a 500 page and no session reset.
                if (string.IsNullOrWhiteSpace(ex.Message))
                    Log.Write(@"Unauthorised Exception handling login request. The specified Domain user might not be a named OVERLAPS user.", LogCat.Security);
                else
                    Log.Write(@"Unauthorised Exception handling login request. The specified Domain user might not be a named OVERLAPS user: {0}", LogCat.Security, ex.Message);

                Session.Reset();
                handleFailedAuthorisationResult(Language.GetSystemString("login_Failed_Unauthorised"));
                return RequestHandlerStatus.Handled;
            }
            catch (Exception e)
            {
                Log.WriteException(@"Exception handling login request.", e);

                handleExceptionDuringLoginProcess(Language.GetSystemString("login_Failed_Exception"));
                return RequestHandlerStatus.Handled;
            }

            #endregion
        }

        #region InitSessionSettingsPostLogin

        /// <summary>
        /// Copies the user's identity and settings into the session and marks it logged in. The
        /// language changes only when the user has a language code; otherwise the session keeps its
        /// current language.
        /// </summary>
        private void InitSessionSettingsPostLogin(User userObj)
        {
            Session.LoggedIn = true;
            Session.UserID = userObj.UserID;
            Session.Username = userObj.Username;
            Session.Domain = userObj.Domain;
            Session.UserDistinguishedName = userObj.DistinguishedName;
            Session.EmailAddress = userObj.Email;
            Session.UserGUID = userObj.GUID;
            Session.IsUsingKerberos = IsKerberos;
            Session.SetSessionProperty(@"settings", userObj.Settings);

            if (!string.IsNullOrWhiteSpace(userObj.LanguageCode))
            {
                Session.Language.SetLanguage(userObj.LanguageCode);
            }
        }

        #endregion

        #endregion

        #region catchNotLoggedIn

        /// <summary>
        /// A session that is still not logged in is reset and sent the "login required" response.
        /// For a JSON login call, that is the JSON failure result.
        /// </summary>
        private RequestHandlerStatus catchNotLoggedIn()
        {
            if (!Session.LoggedIn)
            {
                Log.Write("User not logged in.", LogCat.Login);
                Session.Reset();

                handleFailedAuthorisationResult(Language.GetSystemString("login_Required"));
                return RequestHandlerStatus.Handled;
            }

            return RequestHandlerStatus.Unhandled;
        }

        #endregion

        #region handleTwoFactorAuthentication

        /// <summary>
        /// While a second factor is required, only the progress, pre-login enable and cancel
        /// endpoints get through. Everything else gets a 401 "MFA Required" page for AJAX requests,
        /// or the second-factor page for ordinary ones.
        /// </summary>
        private RequestHandlerStatus handleTwoFactorAuthentication()
        {
            if (LoginHandler.IsTwoFactorRequired(Session))
            {
                if (RequestedURL == "process-tfa.json")
                {
                    ProgressTFA progResp = new ProgressTFA();
                    progResp.InitializeBuilder(this.Session, this.RequestData);
                    string respToSend = progResp.Build();

                    WriteTextResponse(progResp.StatusCode, progResp.StatusMessage, "application/json", respToSend);
                    return RequestHandlerStatus.Handled;
                }

                if (RequestedURL == "tfa-enable-pl.json")
                {
                    EnableTwoFactorAuthPreLogin progResp = new EnableTwoFactorAuthPreLogin();
                    progResp.InitializeBuilder(this.Session, this.RequestData);
                    string respToSend = progResp.Build();

                    WriteTextResponse(progResp.StatusCode, progResp.StatusMessage, "application/json", respToSend);
                    return RequestHandlerStatus.Handled;
                }

                // Cancel is allowed only when the session property "tfa-first-attempt" is 1. It
                // reads as 0 when the property is absent, so a missing value blocks cancelling.
                if (RequestedURL == "tfa-cancel.json" && Session.GetSessionProperty<int>("tfa-first-attempt", 0) == 1)
                {
                    CancelTwoFactor progResp = new CancelTwoFactor();
                    progResp.InitializeBuilder(this.Session, this.RequestData);
                    string respToSend = progResp.Build();

                    WriteTextResponse(progResp.StatusCode, progResp.StatusMessage, "application/json", respToSend);
                    return RequestHandlerStatus.Handled;
                }

                if (AJAXRequest)
                {
                    Error401 errPage = new Error401(RequestedURL);
                    errPage.StatusMessage = "MFA Required";
                    errPage.InitializeBuilder(this.Session, this.RequestData);

                    string respToSend = errPage.Build();

                    WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", respToSend);
                    return RequestHandlerStatus.Handled;
                }

                TwoFactorPage pg = new TwoFactorPage();
                pg.InitializeBuilder(this.Session, this.RequestData);

                string content = pg.Build();

                WriteTextResponse(pg.StatusCode, pg.StatusMessage, "text/html", content);
                return RequestHandlerStatus.Handled;
            }

            return RequestHandlerStatus.Unhandled;
        }

        #endregion

        #region serveAuthenticatedResource

        /// <summary>
        /// Looks up the resource by URL in the realm chosen by the flag, builds a new instance of
        /// its type, and writes its output. Every path writes a response, so it always returns
        /// Handled.
        /// </summary>
        private RequestHandlerStatus serveAuthenticatedResource(bool isAPIRequest)
        {
            ResourceManager.DynResource dynRes = null;

            if (isAPIRequest)
            {
                dynRes = ResourceManager.GetDynamicResource(RequestedURL, ResourceManager.ResourceRealm.API);
            }
            else
            {
                dynRes = ResourceManager.GetDynamicResource(RequestedURL, ResourceManager.ResourceRealm.WebApp);
            }

            // An unknown resource gets a JSON not-found response in the API realm and an HTML 404
            // page otherwise.
            if (dynRes == null)
            {
                Log.Write(@"Resource not found: {0}", LogCat.Critical, RequestedURL);

                if (isAPIRequest)
                {
                    APIResourceNotFound resNotFound = new APIResourceNotFound();
                    resNotFound.InitializeBuilder(this.Session, this.RequestData);
                    WriteTextResponse(resNotFound.StatusCode, resNotFound.StatusMessage, "application/json", resNotFound.Build());
                }
                else
                {
                    Error404 errPage = new Error404(RequestedURL);
                    errPage.InitializeBuilder(this.Session, this.RequestData);
                    WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                }

                return RequestHandlerStatus.Handled;
            }

            // HTML is the default content type. Json and WebApp resource types are sent as JSON; a
            // UserPage, for example, stays text/html.
            string mtType = @"text/html";
            if (dynRes.ResourceType == ResourceManager.DynResType.Json)
                mtType = @"application/json";

            // The following are LAPS.Public JSON resources (not the API)
            if (dynRes.ResourceType == ResourceManager.DynResType.WebApp)
                mtType = @"application/json";

            try
            {
                // A fresh instance is created for each request. A null result is turned into a
                // NullReferenceException so it reaches the 500 handling below.
                DynamicResource resource = (DynamicResource)Activator.CreateInstance(dynRes.ObjectType);
                if (resource == null)
                {
                    Log.Write("Failed to load resource for {0}", LogCat.Critical, RequestedURL);
                    throw new NullReferenceException();
                }

                resource.InitializeBuilder(this.Session, this.RequestData);
                // Request headers are handed over after InitializeBuilder and before Build, so the
                // resource can read them while building.
                resource.SetRequestHeaders(ListenerContext.Request.Headers);

                string content = resource.Build();
                WriteTextResponse(resource.StatusCode, resource.StatusMessage, mtType, content);

                return RequestHandlerStatus.Handled;
            }
            catch (TerminateSessionException ex)
            {
                // On this exception the session cookie is overwritten with an empty value, ending
                // the browser's session. User and admin pages get an HTML 401 page; other types
                // get a plain-text 401.
                Log.Write(@"Permission denied to resource {0} for user {1}. {2}. Clearing session.", LogCat.Security, RequestedURL, Session.Username, ex.Message);
                SetCookie(UserSettings.SessionCookieName, @"", true, null, false);

                if (dynRes.ResourceType == ResourceManager.DynResType.UserPage || dynRes.ResourceType == ResourceManager.DynResType.AdminPage)
                {
                    Error401 errPage = new Error401(RequestedURL);
                    errPage.InitializeBuilder(this.Session, this.RequestData);

                    WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                }
                else
                {
                    WriteTextResponse(System.Net.HttpStatusCode.Unauthorized, "Unauthorized", "text/plain", "Unauthorized");
                }

                return RequestHandlerStatus.Handled;
            }
            catch (UnauthorizedAccessException ex)
            {
                // The responses are the same as above, but the session cookie is left in place.
                Log.Write(@"Permission denied to resource {0} for user {1}. The reason given was: {2}", LogCat.Security, RequestedURL, Session.Username, ex.Message);
                Log.WriteException("Permission denied.", ex);

                if (dynRes.ResourceType == ResourceManager.DynResType.UserPage || dynRes.ResourceType == ResourceManager.DynResType.AdminPage)
                {
                    Error401 errPage = new Error401(RequestedURL);
                    errPage.InitializeBuilder(this.Session, this.RequestData);

                    WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                }
                else
                {
                    WriteTextResponse(System.Net.HttpStatusCode.Unauthorized, "Unauthorized", "text/plain", "Unauthorized");
                }

                return RequestHandlerStatus.Handled;
            }
            catch (NullReferenceException e)
            {
                // User and admin pages get a 500 page showing the exception message. Other types
                // get plain text with no detail.
                Log.WriteException(@"Insufficient information provided for resource {0} for user {1}.", e, RequestedURL, Session.Username);

                if (dynRes.ResourceType == ResourceManager.DynResType.UserPage || dynRes.ResourceType == ResourceManager.DynResType.AdminPage)
                {
                    Error500 errPage = new Error500(RequestedURL);
                    errPage.ErrorMessage = e.Message;
                    errPage.InitializeBuilder(this.Session, this.RequestData);

                    WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                }
                else
                {
                    WriteTextResponse(System.Net.HttpStatusCode.InternalServerError, "Internal Server Error", "text/plain", "Internal Server Error");
                }

                return RequestHandlerStatus.Handled;
            }
            catch (Exception ex)
            {
                // Any other failure is answered like the null case: a 500 page with the message
                // for pages, plain text otherwise.
                Log.WriteException(@"Exception loading resource.", ex);

                if (dynRes.ResourceType == ResourceManager.DynResType.UserPage || dynRes.ResourceType == ResourceManager.DynResType.AdminPage)
                {
                    Error500 errPage = new Error500(RequestedURL);
                    errPage.ErrorMessage = ex.Message;
                    errPage.InitializeBuilder(this.Session, this.RequestData);

                    WriteTextResponse(errPage.StatusCode, errPage.StatusMessage, "text/html", errPage.Build());
                }
                else
                {
                    WriteTextResponse(System.Net.HttpStatusCode.InternalServerError, "Internal Server Error", "text/plain", "Internal Server Error");
                }

                return RequestHandlerStatus.Handled;
            }
        }

        #endregion

        #region requiresAuth

        /// <summary>
        /// Classes a URL by its first path segment. "" gives Authenticated, "index.html"
        /// Authenticated, "favicon.ico" Unauthenticated, "CSS/site.css" Unauthenticated, "saml/x"
        /// Authenticated, "/x" Authenticated (empty folder), and "docs/a" Unknown. Folder names are
        /// compared case-insensitively.
        /// </summary>
        private RequiresAuthResult requiresAuth(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return RequiresAuthResult.Authenticated;
            }

            if (!url.Contains(@"/"))
            {
                if (string.Compare(url, @"favicon.ico", true) == 0)
                {
                    return RequiresAuthResult.Unauthenticated;
                }

                return RequiresAuthResult.Authenticated;
            }

            // The folder is the text before the first slash, so "js/lib/app.js" gives "js".
            string folder = url.Substring(0, url.IndexOf('/'));
            if (string.IsNullOrWhiteSpace(folder))
            {
                return RequiresAuthResult.Authenticated;
            }

            switch (folder.ToLower())
            {
                case @"css": return RequiresAuthResult.Unauthenticated;
                case @"fonts": return RequiresAuthResult.Unauthenticated;
                case @"img": return RequiresAuthResult.Unauthenticated;
                case @"js": return RequiresAuthResult.Unauthenticated;
                case @"saml": return RequiresAuthResult.Authenticated;
                default: return RequiresAuthResult.Unknown;
            }
        }

        #endregion

        #region LoginRateLimiter

        /// <summary>
        /// Static, so one limiter and its counts are shared by all requests. handleLogin creates it
        /// on first use.
        /// </summary>
        private static LoginRateLimiter _rateLimiter = null;

        #endregion
    }
}
