/*
 * Runs an HttpListener-based web server. Start picks binding addresses from configuration or DNS,
 * registers HTTP, HTTPS and port-specific HTTPS prefixes, installs a per-request authentication
 * selector, and launches a long-running request manager task. That task blocks on GetContext and
 * hands each request to its own task. The request task waits on a semaphore sized by ThreadLimit,
 * adds security headers, redirects plain HTTP when HTTPS is active, resolves or creates the
 * session cookie, and runs a freshly created IRequestHandler. Stop cancels the manager's token,
 * stops the listener and releases the semaphore. EnforceWIA can only be changed before Start
 * completes, and port-specific handlers get listener prefixes only if they are added before Start.
 */
using zentenix.http.Config;
using zentenix.http.Http;
using zentenix.http.Request;
using zentenix.http.Response;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace zentenix.http
{
    public class WebHost
    {
        /// <summary>
        /// Minutes used as the session cookie timeout in setupSession. A value of 0 gives cookies
        /// no timeout.
        /// </summary>
        public static uint SessionTimeoutMinutes = 30;
        public static uint SessionTimeoutCleanupAllowanceMinutes = 10;

        /// <summary>
        /// Loopback forms excluded from discovered addresses, compared against IPAddress.ToString
        /// text.
        /// </summary>
        private static readonly string[] IgnoredIPAddressList = new string[] { "127.0.0.1", "::1", "[::1]" };

        /// <summary>
        /// Set true only at the end of a successful Start and false again in Stop. EnforceWIA
        /// checks it.
        /// </summary>
        private bool Started = false;

        private bool HTTPListenerActive { get; set; }
        /// <summary>
        /// When true, requests arriving without TLS on the main ports get a 301 to the HTTPS port
        /// instead of reaching a handler.
        /// </summary>
        private bool HTTPSListenerActive { get; set; }
        /// <summary>
        /// Cache for isRunningAsSystem; it stays null until the first query.
        /// </summary>
        private bool? _isRunningAsSystem = null;
        /// <summary>
        /// Created in Start with ThreadLimit free slots. Each request task holds one slot while it
        /// is handled.
        /// </summary>
        private Semaphore _requestThreadSemaphore;
        private HttpListener _listener;
        private Task _requestManager;
        /// <summary>
        /// Cancelled by Stop. Both the accept loop and per-request error handling read it.
        /// </summary>
        private CancellationTokenSource _cancellationToken;
        private WebHostConfig Configuration;
        /// <summary>
        /// Instantiated through Activator for each request on the main ports, so it needs a public
        /// parameterless constructor and must implement IRequestHandler.
        /// </summary>
        private Type RequestHandlerType;
        /// <summary>
        /// Maps a local port to the handler type for requests arriving on it. Ports equal to
        /// HTTPPort or HTTPSPort are skipped both when binding and when routing.
        /// </summary>
        private Dictionary<int, Type> PortSpecificRequestHandlerTypes = new Dictionary<int, Type>();
        /// <summary>
        /// When true, every request is asked for Windows authentication regardless of its session.
        /// </summary>
        private bool _enforceWIA = false;
        /// <summary>
        /// True only when no binding address survived selection and Start fell back to the "*"
        /// prefix.
        /// </summary>
        public bool UsingWildcard { get; private set; }

        /// <summary>
        /// Only stores the configuration and handler type; nothing is bound until Start.
        /// </summary>
        public WebHost(WebHostConfig config, Type requestHandlerType)
        {
            this.Configuration = config;
            this.RequestHandlerType = requestHandlerType;
        }

        /// <summary>
        /// Adds or replaces the handler for a port. Prefixes are built from this map only during
        /// Start, so a port added afterwards gets routing but no listener binding.
        /// </summary>
        public void AddPortSpecificHandler(int port, Type requestHandlerType)
        {
            if (PortSpecificRequestHandlerTypes.ContainsKey(port))
            {
                PortSpecificRequestHandlerTypes[port] = requestHandlerType;
            }
            else
            {
                PortSpecificRequestHandlerTypes.Add(port, requestHandlerType);
            }
        }

        /// <summary>
        /// Throws once Start has completed. The value is read for each request by enableWIA and
        /// copied onto reused sessions by setupSession.
        /// </summary>
        public void EnforceWIA(bool value)
        {
            if (Started)
            {
                throw new InvalidOperationException("Cannot change enforce WIA value after web host has started.");
            }
            _enforceWIA = value;
        }

        /// <summary>
        /// Tries resolution methods in order: 0 resolves Dns.GetHostName, 1 resolves
        /// Environment.MachineName, and any higher number logs and returns null. An entry with no
        /// addresses falls through to the next method, so if both come back empty the result is
        /// null from method 2. An exception ends the chain at once and returns null without trying
        /// the next method.
        /// </summary>
        private static IPHostEntry getHostEntry(int method = 0)
        {
            try
            {
                IPHostEntry ipEntry = null;
                switch (method)
                {
                    case 0:
                        ipEntry = Dns.GetHostEntry(Dns.GetHostName());
                        break;
                    case 1:
                        ipEntry = Dns.GetHostEntry(Environment.MachineName);
                        break;
                    default:
                        Log.Write("Failed to get host entry for IP address enumeration.", (LogCat)6);
                        return null;
                }
                if (ipEntry == null || ipEntry.AddressList == null || ipEntry.AddressList.Length == 0)
                {
                    return getHostEntry(method + 1);
                }
                return ipEntry;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting host entry for IP address enumeration (method " + method + ").", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the resolved entry's HostName, or null when no entry with addresses was found.
        /// </summary>
        public static string GetHostName()
        {
            var entry = getHostEntry(0);
            if (entry == null || entry.AddressList == null || entry.AddressList.Length == 0)
            {
                Log.Write("No host entry could be found. Check the Administrator's guide for information on how to configure this manually.", (LogCat)6);
                return null;
            }
            return entry.HostName;
        }

        /// <summary>
        /// Builds URL-ready address strings: IPv4 is kept as is, and IPv6 is wrapped in brackets,
        /// so fe80::1 becomes [fe80::1]. Loopback entries are skipped and other address families
        /// are dropped. On failure it returns an empty list, never null.
        /// </summary>
        public static IReadOnlyList<string> GetHostIPAddresses()
        {
            List<string> ipList = new List<string>();
            IPHostEntry hostEntry = getHostEntry(0);

            if (hostEntry == null || hostEntry.AddressList == null || hostEntry.AddressList.Length == 0)
            {
                Log.Write("No host entry could be found. Check the Administrator's guide for information on how to configure this manually.", (LogCat)6);
                return new List<string>();
            }

            if (hostEntry.AddressList == null || hostEntry.AddressList.Length == 0)
            {
                Log.Write("No IP addresses could be found. Check the Administrator's guide for information on how to configure this manually.", (LogCat)5);
                return ipList;
            }

            foreach (IPAddress ip in hostEntry.AddressList)
            {
                //we need to ignore this IP address
                if (IgnoredIPAddressList.Contains(ip.ToString()))
                {
                    continue;
                }

                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ipList.Add(ip.ToString());
                }
                else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ipList.Add(String.Format("[{0}]", ip.ToString()));
                }
            }
            return ipList;
        }

        private void addPrefix(HttpListenerPrefixCollection prefixes, string newPrefix)
        {
            if (Configuration.HTTPEnabled)
            {
                Log.Write("Listening to unencrypted requests on http://{0}:{1}/", (LogCat)2, new object[]
                {
                    newPrefix,
                    Configuration.HTTPPort
                });
                prefixes.Add(string.Format("http://{0}:{1}/", newPrefix, Configuration.HTTPPort));
                this.HTTPListenerActive = true;
            }
            if (Configuration.HTTPSEnabled)
            {
                Log.Write("Listening to encrypted requests on https://{0}:{1}/", (LogCat)2, new object[]
                {
                    newPrefix,
                    Configuration.HTTPSPort
                });
                prefixes.Add(string.Format("https://{0}:{1}/", newPrefix, Configuration.HTTPSPort));
                this.HTTPSListenerActive = true;
            }
            if (PortSpecificRequestHandlerTypes != null && PortSpecificRequestHandlerTypes.Count > 0)
            {
                foreach (KeyValuePair<int, Type> kvp in PortSpecificRequestHandlerTypes)
                {
                    // Port-specific handlers are always bound as HTTPS. A port that clashes with a
                    // main port is logged and left out.
                    if (kvp.Key == Configuration.HTTPPort || kvp.Key == Configuration.HTTPSPort)
                    {
                        Log.Write("Ignoring Port Specific Handler because port {0} is already in use for either HTTP or HTTPS connections.", (LogCat)5, new object[] { kvp.Key });
                    }
                    else
                    {
                        Log.Write("Listening to additional encrypted requests on https://{0}:{1}/", (LogCat)2, new object[] { newPrefix, kvp.Key });
                        prefixes.Add(string.Format("https://{0}:{1}/", newPrefix, kvp.Key));
                    }
                }
            }
        }

        private List<string> validateHostIPAddresses(List<string> bindingAddresses)
        {
            List<string> outAddressList = new List<string>();
            IReadOnlyList<string> availableAddresses = WebHost.GetHostIPAddresses();
            foreach (string uncheckedIP in bindingAddresses)
            {
                if (String.Compare(uncheckedIP, "0.0.0.0", true) == 0)
                {
                    Log.Write("Found the wildcard IP address {0} in the host.config, wildcard addresses are subject to security vulnerabilities so this address will be ignored.", (LogCat)2, uncheckedIP);
                    continue;
                }

                IPAddress ipResult;
                bool isValidIP = IPAddress.TryParse(uncheckedIP, out ipResult);

                //it's just a host name, not an IP address
                if (!isValidIP)
                {
                    outAddressList.Add(uncheckedIP);
                    continue;
                }

                //the system is configured to just use the first available IP address (no settings saved)
                if (String.IsNullOrWhiteSpace(Configuration.HostIPAddress))
                {
                    //see if that IP matches any of the IP addresses associated with the server
                    if (availableAddresses.Contains(uncheckedIP))
                    {
                        outAddressList.Add(uncheckedIP);
                    }
                    else
                    {
                        Log.Write("Found IP address {0} in the host.config, but this does not match any of the discoverable IP addresses on the server. Ignoring it.", (LogCat)5, uncheckedIP);
                    }
                    continue;
                }

                //the system has been configured to use a specific IP address so use that
                if (Configuration.HostIPAddress == uncheckedIP)
                {
                    outAddressList.Add(uncheckedIP);
                }
                else
                {
                    Log.Write("Found IP address {0} in the host.config, but this does not match the IP address configured in the system settings ({1}). Ignoring it.", (LogCat)5, uncheckedIP, Configuration.HostIPAddress);
                }
            }
            return outAddressList;
        }

        /// <summary>
        /// Order matters here. The semaphore and prefixes are set up before the listener starts,
        /// and the request manager starts only once the listener is up. Started is set last, so a
        /// Start that throws leaves the host marked as not started.
        /// </summary>
        public void Start()
        {
            Log.Write("Launching Web Server with {0} threads.", (LogCat)2, Configuration.ThreadLimit);

            if (!HttpListener.IsSupported)
            {
                Log.Write("Error: Windows XP SP2, Server 2003 or later is required.", (LogCat)7);
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
            }

            //set the transport security protocol for connections initiated by the server.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            //set maximum thread limit (this enforces the server thread limit)
            _requestThreadSemaphore = new Semaphore(Configuration.ThreadLimit, Configuration.ThreadLimit);

            _listener = new HttpListener();
            // A non-empty configured list wins and passes through validateHostIPAddresses.
            // Otherwise the candidates are the DNS host name plus either every discovered IP or
            // the single configured HostIPAddress, and these are not validated.
            List<String> bindingAddressCandidates = Configuration.HostAddressList;

            //no predefined host addresses provided, so this will build the list based on what's available
            if (bindingAddressCandidates == null || bindingAddressCandidates.Count == 0)
            {
                bindingAddressCandidates = new List<string>();

                string hostname = WebHost.GetHostName();
                if (!String.IsNullOrWhiteSpace(hostname))
                {
                    bindingAddressCandidates.Add(hostname);
                }

                //we have no configured host IP address
                if (String.IsNullOrWhiteSpace(Configuration.HostIPAddress))
                {
                    IReadOnlyList<string> availablehostIPs = GetHostIPAddresses();
                    bindingAddressCandidates.AddRange(availablehostIPs);
                }
                else //we have a configured ip address, add that
                {
                    // Added as given, without checking that the server actually owns this address.
                    bindingAddressCandidates.Add(Configuration.HostIPAddress);
                }
            }
            else
            {
                bindingAddressCandidates = validateHostIPAddresses(bindingAddressCandidates);
            }

            //enforce distinctiveness because we might have IP address specified in the host.config that duplicate one already added from the host.config or systems settings
            bindingAddressCandidates = bindingAddressCandidates.Distinct().ToList();

            //if we STILL don't have any configured host/IP addresses, this means none were discovered or defined
            //in the configuration (host.config or site preferences).  
            if (bindingAddressCandidates == null || bindingAddressCandidates.Count == 0)
            {
                Log.Write("No host or IP addresses could be found on this server. Using a wildcard instead - WARNING: this may create a security vulnerability.", (LogCat)7);
                // "*" binds the configured ports for any host name; UsingWildcard records that
                // this happened.
                bindingAddressCandidates.Add("*");
                UsingWildcard = true;
            }

            // Each address receives the same set of ports from addPrefix.
            foreach (string bindingIP in bindingAddressCandidates)
            {
                addPrefix(_listener.Prefixes, bindingIP);
            }

            // The selector runs for each incoming request before its context is returned, so the
            // session lookup in enableWIA happens ahead of any handler code.
            _listener.AuthenticationSchemeSelectorDelegate = GetClientAuthenticationScheme;
            // Client disconnects during response writes then do not raise exceptions into handler
            // code.
            _listener.IgnoreWriteExceptions = true;
            try
            {
                _listener.Start();
            }
            catch (HttpListenerException hlx)
            {
                Log.WriteException("Exception launching web server.", hlx);
                throw;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception launching web server.", ex);
                throw;
            }

            // Runs after the listener has started, so the loop's first IsListening check passes.
            startRequestManager();

            this.Started = true;
        }

        /// <summary>
        /// Does nothing unless Start completed. Cancelling first makes the accept loop exit once
        /// its blocked GetContext call fails, which stopping the listener causes. Started becomes
        /// false only when a listener exists.
        /// </summary>
        public void Stop()
        {
            if (!this.Started)
            {
                return;
            }
            if (_cancellationToken != null && !_cancellationToken.IsCancellationRequested)
            {
                _cancellationToken.Cancel();
            }
            if (_listener != null)
            {
                // Close the listener
                _listener.Stop();

                //force-release all threads locked in the semaphore.
                if (_requestThreadSemaphore != null)
                {
                    try
                    {
                        // Frees waiting request tasks. Release throws if the count would exceed
                        // ThreadLimit, and that exception is swallowed.
                        _requestThreadSemaphore.Release(Configuration.ThreadLimit);
                    }
                    catch (Exception) { }
                }

                //we might need to wait for threads to close
                while (_listener.IsListening)
                {
                    //give threads some time to close
                    using (var resetWaitHandle = new ManualResetEventSlim(false))
                    {
                        // Polls every 200 ms until the listener no longer reports listening.
                        resetWaitHandle.Wait(200);
                    }
                }

                //we can stop referencing this object now
                _listener = null;

                //let the rest of the system know that we have shut down the web host
                this.Started = false;
            }
        }

        /// <summary>
        /// Decides for each request whether Windows authentication is requested: always when
        /// enforced, otherwise only when an unexpired session cookie maps to a session with
        /// UseIntegratedAuthentication set. Lookup errors are logged and count as no.
        /// </summary>
        private bool enableWIA(HttpListenerRequest request)
        {
            //if the user requested, force WIA for all requests without checking anything else
            if (_enforceWIA)
            {
                return true;
            }

            try
            {
                //let's test to see if we have a valid session for this request
                if (request.Cookies != null && request.Cookies[Configuration.SessionCookieName] != null && !request.Cookies[Configuration.SessionCookieName].Expired)
                {
                    UserSession us = null;
                    // GetSession's return value is ignored; only the out session is inspected.
                    SessionManager.GetSession(request.Cookies[Configuration.SessionCookieName].Value, request, out us);

                    if (us != null && us.UseIntegratedAuthentication)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception checking user session for WIA.", ex);
            }

            //all other conditions fail. No WIA
            return false;
        }

        /// <summary>
        /// Maps the WIA decision to a scheme: IntegratedWindowsAuthentication when the process runs
        /// as the system account, Ntlm otherwise, and Anonymous when WIA is off.
        /// </summary>
        private AuthenticationSchemes GetClientAuthenticationScheme(HttpListenerRequest request)
        {
            if (enableWIA(request))
            {
                if (isRunningAsSystem())
                {
                    return AuthenticationSchemes.IntegratedWindowsAuthentication;
                }
                return AuthenticationSchemes.Ntlm;
            }
            return AuthenticationSchemes.Anonymous;
        }

        /// <summary>
        /// Queries the current Windows identity once and caches the answer in _isRunningAsSystem,
        /// which later calls return. The false stored first is what stays cached if GetCurrent
        /// throws.
        /// </summary>
        private bool isRunningAsSystem()
        {
            if (_isRunningAsSystem != null) return (bool)_isRunningAsSystem;

            _isRunningAsSystem = false;
            using (var identity = WindowsIdentity.GetCurrent())
            {
                _isRunningAsSystem = identity.IsSystem;
            }
            return (bool)_isRunningAsSystem;
        }

        /// <summary>
        /// True only while a listener exists and reports listening, so it is false after Stop.
        /// </summary>
        public bool IsListening()
        {
            return _listener != null && _listener.IsListening;
        }

        /// <summary>
        /// Creates a new token source and a LongRunning TaskFactory on the current scheduler. That
        /// one factory, and so one token, launches both the accept loop and every per-request task.
        /// </summary>
        private void startRequestManager()
        {
            // A request manager that is still running is reused. After Stop a new one starts, and
            // the UnhandledException handler is attached only once.
            if (_requestManager != null && _cancellationToken != null && !_cancellationToken.IsCancellationRequested) return;

            _cancellationToken = new CancellationTokenSource();
            CancellationToken managerToken = _cancellationToken.Token;

            var currentScheduler = TaskScheduler.Current;

            TaskFactory taskFactory = new TaskFactory(_cancellationToken.Token,
                                         TaskCreationOptions.LongRunning,
                                         TaskContinuationOptions.None,
                                         currentScheduler);

            // The token is passed to StartNew as well, so a token cancelled before the task starts
            // keeps it from running.
            _requestManager = taskFactory.StartNew(() =>
            {
                Log.Write("Request Manager launched...", (LogCat)2);

                //record any unhandled exceptions (should only be reported during debug mode)
                AppDomain.CurrentDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                // Counts consecutive passes that find the listener stopped. Pass 1 only warns,
                // pass 2 tries one restart, and pass 3 ends the loop. Any pass that finds it
                // listening resets the count to 0.
                int checkPass = 0;

                //keep listening until canceled.
                while (!managerToken.IsCancellationRequested)
                {
                    if (!_listener.IsListening)
                    {
                        Log.Write("Warning: the server is not listening for web requests.", (LogCat)5);
                        checkPass++;
                        if (checkPass == 2)
                        {
                            //it's not listening for some reason.
                            try
                            {
                                _listener.Start();
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException("Exception attempting to re-start HTTP listener.", ex);
                                // A failed restart ends the manager task, after which no further
                                // requests are accepted.
                                return;
                            }
                        }
                        else if (checkPass > 2)
                        {
                            Log.Write("HTTP listener could not be re-started.", (LogCat)6);
                            return;
                        }
                    }
                    else
                    {
                        checkPass = 0;
                    }

                    //listening looks good, we'll wait for the next available connection.
                    try
                    {
                        // Blocks until a request arrives. After Stop it throws; the catch blocks
                        // below absorb that before the loop checks the token again.
                        HttpListenerContext context = _listener.GetContext();

                        //start a new task to handle the next available request
                        taskFactory.StartNew((ctx) =>
                        {
                            // Each request runs on its own task from the accept loop's factory,
                            // with the context passed as task state. The semaphore wait happens
                            // inside this task, so at most ThreadLimit requests are handled at
                            // once while others wait up to SemaphoreTimeout.
                            try
                            {

                                HttpListenerContext currentContext = (HttpListenerContext)ctx;

                                // Logged before the slot wait, so requests that later time out are
                                // still recorded.
                                Log.Write("Request received from {0} on port {1} for {2}.", (LogCat)1, SessionManager.GetClientIPAddress(currentContext.Request), currentContext.Request.LocalEndPoint.Port, currentContext.Request.RawUrl);

                                //wait until the thread capacity is freed up.
                                if (!_requestThreadSemaphore.WaitOne(Configuration.SemaphoreTimeout))
                                {
                                    //let the client know we are not available right now
                                    Log.Write("Timed out waiting for a thread to process an http request.", (LogCat)5);
                                    // No slot was acquired here, so this path answers 408 without
                                    // calling Release.
                                    currentContext.Response.StatusCode = 408;
                                    currentContext.Response.StatusDescription = "Request Timed Out";

                                    //close the response and the output stream
                                    currentContext.Response.OutputStream.Close();
                                    currentContext.Response.Close();
                                    return;
                                }

                                // From here a slot is held. The finally block closes the response
                                // and releases the slot on every path, including the early returns
                                // for 403, 301 and 307.
                                try
                                {
                                    //we're open for business!

                                    //set the client handling environment for the requested processed
                                    addStandardHeaders(currentContext, currentContext.Request.IsSecureConnection);

                                    // Routing uses the local port the request arrived on. The main
                                    // HTTP and HTTPS ports always go to RequestHandlerType, even
                                    // if a port-specific handler is registered for them.
                                    int port = currentContext.Request.LocalEndPoint.Port;

                                    //see if we need to send this to a local request handler.
                                    //Special request handlers are used for things like OAuth2
                                    //access tokens.
                                    if (PortSpecificRequestHandlerTypes.ContainsKey(port) && port != Configuration.HTTPPort && port != Configuration.HTTPSPort)
                                    {
                                        Log.Write("Specific request handler request encountered on port {0}.", LogCat.Debug, port);

                                        //check to make sure the request is over a secure connection
                                        if (!currentContext.Request.IsSecureConnection)
                                        {
                                            Log.Write("Port {0} requires a secure connection. Rejecting this request.", LogCat.Error, port);
                                            currentContext.Response.StatusCode = 403;
                                            currentContext.Response.StatusDescription = "403 Forbidden";
                                            // Returning here passes through the finally, which
                                            // closes the response carrying this 403.
                                            return;
                                        }

                                        //we have a port specific handler here.
                                        var portSpecificRequestHandler = (IRequestHandler)Activator.CreateInstance(PortSpecificRequestHandlerTypes[port]);
                                        portSpecificRequestHandler.Initialize(currentContext);

                                        //check for an existing session, or create a new one
                                        UserSession portRequestsession = setupSession(currentContext.Request, portSpecificRequestHandler);
                                        portSpecificRequestHandler.SetUserSession(portRequestsession);

                                        //add support for request redirection.
                                        try
                                        {
                                            // A RedirectException becomes a 307 with its
                                            // RedirectUri as Location.
                                            portSpecificRequestHandler.HandleRequest();
                                        }
                                        catch (RedirectException rx)
                                        {
                                            currentContext.Response.AppendHeader("Location", rx.RedirectUri);

                                            // this 'Temporary Redirect' uses the POST method in the redirect, without changing the method to GET
                                            currentContext.Response.StatusCode = 307;
                                            currentContext.Response.StatusDescription = "307 Temporary Redirect";
                                            return;
                                        }
                                        return;
                                    }

                                    //do not allow unencrypted connections if the policies don't allow it.
                                    if (!currentContext.Request.IsSecureConnection && HTTPSListenerActive)
                                    {
                                        string requestedURL = currentContext.Request.Url.AbsoluteUri;

                                        Regex r = new Regex(@"^(http://)?((([)([0-9a-fA-F:%]+)(]))|([^/:]+))(([:])?([0-9]+)?)", RegexOptions.IgnoreCase);
                                        string newUrl = r.Replace(requestedURL, "https://$2:" + Configuration.HTTPSPort.ToString());

                                        Log.Write("Redirecting request {0} to {1}.", LogCat.Debug, requestedURL, newUrl);

                                        currentContext.Response.AppendHeader("Location", newUrl);
                                        // A 301, unlike the 307 used for handler redirects, lets
                                        // clients repeat a POST as a GET.
                                        currentContext.Response.StatusCode = 301;
                                        currentContext.Response.StatusDescription = "301 Moved Permanently";
                                        return;
                                    }

                                    // A new handler instance per request, so handler fields are
                                    // never shared between requests.
                                    var requestHandler = (IRequestHandler)Activator.CreateInstance(RequestHandlerType);
                                    requestHandler.Initialize(currentContext);

                                    //check for an existing session, or create a new one
                                    UserSession requestsession = setupSession(currentContext.Request, requestHandler);
                                    requestHandler.SetUserSession(requestsession);

                                    //add support for request redirection.
                                    try
                                    {
                                        // Handles RedirectException the same way as the
                                        // port-specific path.
                                        requestHandler.HandleRequest();
                                    }
                                    catch (RedirectException rx)
                                    {
                                        currentContext.Response.AppendHeader("Location", rx.RedirectUri);

                                        // this 'Temporary Redirect' uses the POST method in the redirect, without changing the method to GET
                                        currentContext.Response.StatusCode = 307;
                                        currentContext.Response.StatusDescription = "307 Temporary Redirect";
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    //make sure this is a valid exception. ignore ones thrown by the cancelation
                                    if (!_cancellationToken.IsCancellationRequested)
                                    {
                                        Log.WriteException("Exception handling http request.", ex);

                                        //inform the client of the internal server error.
                                        currentContext.Response.StatusCode = 500;
                                        currentContext.Response.StatusDescription = "500 Internal Server Error";
                                    }
                                    else
                                    {
                                        Log.WriteDebugException("Exception during web host thread cancellation.", ex);
                                    }
                                }
                                finally
                                {
                                    //close the response and the output stream
                                    currentContext.Response.OutputStream.Close();
                                    currentContext.Response.Close();

                                    //increment the connection counter so it can process another request
                                    _requestThreadSemaphore.Release();
                                }
                            }
                            catch (Exception sem_ex)
                            {
                                // Catches failures outside the slot-holding block, such as in the
                                // first log call or the 408 path. No slot is released here.
                                Log.WriteException("Exception in http request handler.", sem_ex);
                            }
                        }, context);
                    }
                    catch (AggregateException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Any other exception from GetContext or from queuing the request task is
                        // logged at debug level. The loop then moves to its next pass and checks
                        // the token and listener state again.
                        Log.WriteDebugException("Unhandled exception in web host worker thread.", ex);
                    }
                }

                Log.Write("Closing request manager.", (LogCat)1);
            }, _cancellationToken.Token);
        }

        /// <summary>
        /// Logs any exception that reaches the AppDomain unhandled; the request manager subscribes
        /// it when it launches.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.WriteException("Unhandled exception in WebHost.", (Exception)e.ExceptionObject);
        }

        /// <summary>
        /// Runs before routing, so the 403, 301 and 307 responses carry these headers too.
        /// </summary>
        private void addStandardHeaders(HttpListenerContext context, bool isSecureConnection)
        {
            //prevents the site from being framed by other sites
            context.Response.AppendHeader("X-Frame-Options", "DENY");

            //prevents reflective cross-site attacks, too loose a policy can actually make things worse
            context.Response.AppendHeader("X-XSS-Protection", "1; mode=block");

            //prevents browsers from sniffing a different content type than the one declared
            context.Response.AppendHeader("X-Content-Type-Options", "nosniff");

            // A max-age of 31536000 seconds is 365 days. The header is sent only on TLS
            // connections while HTTPS is enabled.
            if (Configuration.HTTPSEnabled && isSecureConnection)
            {
                //forces browsers to secure connections for all future visits to this site.
                context.Response.AppendHeader("Strict-Transport-Security", "max-age=31536000; includeSubDomains");
            }

            //a secure referrer policy
            context.Response.AppendHeader("Referrer-Policy", "strict-origin-when-cross-origin");

            //disable high-level permissions
            context.Response.AppendHeader("Feature-Policy", "autoplay 'none'; camera 'none'; encrypted-media 'none'; fullscreen 'none'; geolocation 'none'; microphone 'none'; midi 'none'; payment 'none'; vr 'none';");

            // Blocks every source by default. Scripts, connections, images and frames may come
            // only from this origin, with data: images also allowed, while styles and fonts may
            // also come from the Google Fonts hosts. Framing by any page is refused.
            context.Response.AppendHeader("Content-Security-Policy", "default-src 'none'; base-uri 'none'; script-src 'self'; connect-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline' https://fonts.googleapis.com; font-src 'self' https://fonts.gstatic.com; frame-src 'self'; frame-ancestors 'none'; block-all-mixed-content; ");
        }

        /// <summary>
        /// Reuses the session named by the session cookie when the cookie is present, unexpired,
        /// non-blank and known to SessionManager; otherwise it starts a new session. Both paths
        /// send the cookie again with the session timeout. With SessionTimeoutMinutes 30 the
        /// timeout is a 30-minute TimeSpan; with 0 it is null.
        /// </summary>
        private UserSession setupSession(HttpListenerRequest request, IRequestHandler handler)
        {
            UserSession activeSession = null;
            TimeSpan? sessionTimeout = null;

            //a setting of zero essentially means 'do not time out things'
            if (SessionTimeoutMinutes > 0)
            {
                sessionTimeout = new TimeSpan(0, Convert.ToInt32(SessionTimeoutMinutes), 0);
            }

            //see if we have a session id
            if (request.Cookies != null)
            {
                if (request.Cookies[Configuration.SessionCookieName] != null)
                {
                    if (request.Cookies[Configuration.SessionCookieName].Expired)
                    {
                        Log.Write("Session cookie expired.", (LogCat)1);
                    }
                    else
                    {
                        var sessionid = request.Cookies[Configuration.SessionCookieName].Value;
                        if (String.IsNullOrWhiteSpace(sessionid))
                        {
                            Log.Write("Invalid session ID.", (LogCat)1);
                        }
                        else
                        {
                            SessionManager.GetSession(sessionid, request, out activeSession);

                            //we have an active session
                            if (activeSession != null)
                            {
                                //save the cookie to send out with the response headers
                                handler.SetCookie(Configuration.SessionCookieName, sessionid, false, sessionTimeout, activeSession.IsFirefoxMobile);

                                //make sure the user session has the most current information needed to determine if it's forced to use WIA.
                                activeSession.IntegratedAuthenticationForced = _enforceWIA;

                                return activeSession;
                            }
                            // Reached when the cookie held a non-blank id that SessionManager
                            // could not resolve; control falls through to create a new session.
                            Log.Write("Failed to load session.", (LogCat)1);
                        }
                    }
                }
                else
                {
                    Log.Write("Session cookie not found.", (LogCat)1);
                }
            }
            else
            {
                Log.Write("Cookies not yet initialized or empty.", (LogCat)1);
            }

            //we don't have an active existing session, so create a new session for this user
            Log.Write("Generating new session.", (LogCat)1);
            string newSessionID = null;
            // StartSession supplies both the new session and its id through out parameters.
            SessionManager.StartSession(request, out activeSession, out newSessionID);

            //save the cookie to send out with the response headers
            handler.SetCookie(Configuration.SessionCookieName, newSessionID, false, sessionTimeout, activeSession.IsFirefoxMobile);

            return activeSession;
        }

        /// <summary>
        /// Writes the request's URL, accept types, protocol version, remote endpoint, user agent,
        /// languages and referrer to the log at category 0. Each optional field is written only
        /// when it is present.
        /// </summary>
        private void DumpRequest(HttpListenerRequest request)
        {
            Log.Write("Dump Request {0}", (LogCat)0, request.RawUrl);
            if (request.AcceptTypes != null)
            {
                Log.Write("  Request Types: {0}", (LogCat)0, string.Join(", ", request.AcceptTypes));
            }
            if (request.ProtocolVersion != (Version)null)
            {
                Log.Write("  Protocol Version: {0}", (LogCat)0, request.ProtocolVersion.ToString());
            }
            if (request.RemoteEndPoint != (IPEndPoint)null)
            {
                Log.Write("  Remote Endpoint: {0}:{1} ({2})", (LogCat)0, request.RemoteEndPoint.Address.ToString(), request.RemoteEndPoint.Port, request.RemoteEndPoint.AddressFamily.ToString());
            }
            Log.Write("  User Agent: {0}", (LogCat)0, request.UserAgent);
            if (request.UserLanguages != null)
            {
                Log.Write("  User Languages: {0}", (LogCat)0, string.Join(", ", request.UserLanguages));
            }
            if (request.UrlReferrer != (Uri)null)
            {
                Log.Write("  Url Referrer: {0}", (LogCat)0, request.UrlReferrer.ToString());
            }
        }
    }
}
