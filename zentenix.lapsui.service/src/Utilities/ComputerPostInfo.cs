using zentenix.http.Http;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Text;

namespace zentenix.lapsui.service.Utilities
{
    /// <summary>
    /// This class simply holds data about the request to retrieve a password
    /// from the computer. In normal operation a request will have three form
    /// values or URL Get request arguments, these are 'container', 'computer'
    /// and 'hostname'. The form can be used to generate the QR code for easy
    /// retrieval on the computer being managed, which will submit a form with
    /// the container, computer and hostname prepopulated but which then needs
    /// to be submitted; clicking on the QR code itself will send a Get request
    /// with the three parameters encoded in the URL, simplifying the process.
    /// </summary>
    class ComputerPostInfo
    {
        private const int MAX_AGE_IN_SECONDS = 300;
        public readonly string UniqueId;
        public ContainerPermission UserContainerPermission;
        public string Hostname { get; set; }
        public string ContainerIdentifier { get; set; }
        public string ComputerGUID { get; set; }
        public long TenantID { get; set; }
        public DateTime DateCreated { get; set; } = DateTime.UtcNow;
        public long UserID { get; set; } = -1;
        public UserPasswordStatus UPStatus { get; set; }
        public RequestFlags Mode { get; set; } = RequestFlags.ContainerGUID_ComputerGUID;

        /// <summary>
        /// *Only* present when using user mode for password retrieval.
        /// </summary>
        public int HasAuthorisationResponses { get; set; } = -1;

        /// <summary>
        /// *Only* present when using user mode for password retrieval.
        /// </summary>
        public long AuthorisationRequestID { get; set; } = -1;

        public ComputerPostInfo(long userid, string uniqueId = null)
        {
            if (String.IsNullOrWhiteSpace(uniqueId))
            {
                UniqueId = StringHelpers.RandomBase64String(32);
            }
            else
            {
                UniqueId = uniqueId;
            }
            UserID = userid;
        }

        public bool Validate()
        {
            if (String.IsNullOrWhiteSpace(ComputerGUID))
            {
                return false;
            }
            if ((Mode & RequestFlags.ComputerGUIDOnly) != RequestFlags.ComputerGUIDOnly)
            {
                /// At the moment we do not require the container name as we
                /// don't sort the container memberships. We do need either
                /// the DN of the Container OR the GUID of the computer object.
                /// For speed we only accept and require the GUID....
                if (String.IsNullOrWhiteSpace(ContainerIdentifier))
                {
                    return false;
                }
            }
            if (String.IsNullOrWhiteSpace(Hostname))
            {
                return false;
            }
            return true;
        }

        public bool HasExpired()
        {
            return (DateTime.UtcNow - DateCreated).TotalSeconds > MAX_AGE_IN_SECONDS;
        }

        public override string ToString()
        {
            return $"ComputerPostInfo:\nUID: {UniqueId}\nCreated: {DateCreated.ToLongTimeString()}\n" +
                $"UserId: {UserID}\n" +
                $"Hostname: {Hostname}\nContainer: {ContainerIdentifier}\n" +
                $"Computer: {ComputerGUID}\n" +
                $"Tenant: {TenantID}\n" +
                $"Mode: {Mode} ({RequestFlagsToString()})\n" +
                $"UPStatus: {UPStatus}\n" +
                $"HasAuthResponses: {HasAuthorisationResponses}\n" +
                $"RequestID: {AuthorisationRequestID}\n" +
                $"UserContainerPermissions: {(long)UserContainerPermission}";
        }

        public string RequestFlagsToString()
        {
            List<string> values = new List<string>();
            if ((Mode & RequestFlags.ComputerGUIDOnly) == RequestFlags.ComputerGUIDOnly)
            {
                values.Add("ComputerGUIDOnly");
            }
            if ((Mode & RequestFlags.ContainerDN_ComputerGUID) == RequestFlags.ContainerDN_ComputerGUID)
            {
                values.Add("ContainerDN_ComputerGUID");
            }
            if ((Mode & RequestFlags.ContainerGUID_ComputerGUID) == RequestFlags.ContainerGUID_ComputerGUID)
            {
                values.Add("ContainerGUID_ComputerGUID");
            }
            if ((Mode & RequestFlags.Entra) == RequestFlags.Entra)
            {
                values.Add("Entra");
            }
            if ((Mode & RequestFlags.ManagedBy) == RequestFlags.ManagedBy)
            {
                values.Add("ManagedBy");
            }
            if ((Mode & RequestFlags.PasswordResetRequest) == RequestFlags.PasswordResetRequest)
            {
                values.Add("PasswordResetRequest");
            }
            if ((Mode & RequestFlags.SelfServiceRequest) == RequestFlags.SelfServiceRequest)
            {
                values.Add("SelfServiceRequest");
            }
            return String.Join(",", values);
        }


        /// <summary>
        /// *WARNING: Security Risk!*
        /// 
        /// This is a manual serializer - we do not trust the security no matter how we sign the blob.
        /// The simple fact is that by the time the content reaches this object it's been through the
        /// request handler and that has filtered the returned HTML string. We can change the form to
        /// use a text-area or some other type of object instead of a text-field and just JSON serialise,
        /// this then doesn't get HTML filtered. So, believing we'll never trust the code, we have to
        /// implement manual serialisation of the object.
        /// 
        /// It's a (very simple, maybe) object so that's viable, and a really fast and crappy implementation
        /// here is a simple as possible (for simple objects) serialiser...
        /// 
        /// </summary>
        /// <returns></returns>
        public string Serialize()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            values.Add("userid", UserID.ToString());

            if (!String.IsNullOrWhiteSpace(Hostname))
            {
                values.Add("hostname", Hostname);
            }

            if (!String.IsNullOrWhiteSpace(ContainerIdentifier))
            {
                values.Add("container", ContainerIdentifier);
            }

            if (!String.IsNullOrWhiteSpace(ComputerGUID))
            {
                values.Add("computer", ComputerGUID);
            }

            values.Add("mode", ((int)Mode).ToString());

            if (TenantID > 0)
            {
                values.Add("tenant", TenantID.ToString());
            }

            if (UPStatus != UserPasswordStatus.NotSpecified)
            {
                values.Add("upstatus", ((int)UPStatus).ToString());
            }

            if (HasAuthorisationResponses >= 0)
            {
                values.Add("hasauthresponses", HasAuthorisationResponses.ToString());
            }

            if (AuthorisationRequestID >= 0)
            {
                values.Add("requestid", AuthorisationRequestID.ToString());
            }

            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (KeyValuePair<string, string> item in values)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append("&");
                }
                sb.AppendFormat("{0}={1}", item.Key.URLEncode(), item.Value.URLEncode());
            }

            return sb.ToString().HTMLEncode(false);
        }

        /// <summary>
        /// Same security fence applies as at the top of this class and to the Serialize method here.
        /// 
        /// Deserialize is called after the request handler has cleaned any request strings so 
        /// it's assumed that we have already been hacked in code and so we shouldn't make things
        /// too complicated here. If we're not encoding the content with a normal encoding method 
        /// then we can throw away this method and just JSON serialise the objects being passed.
        /// 
        /// </summary>
        /// <param name="serializedData"></param>
        /// <returns></returns>
        public static ComputerPostInfo Deserialize(string serializedData)
        {
            /// The data is HTML encoded on both ends of this request to prevent
            /// any malicious filtering that may break the intended data.... we
            /// have to decode this first, to ensure that data coming in is not dodgy ready
            /// to rebuild an object here.
            string str = serializedData.HTMLDecode();

            /// We can initialize the user-id to any negative number as that is handled but
            /// the rest of the class to always return -1 if requested
            ComputerPostInfo rv = new ComputerPostInfo(-1);
            string[] paramData = str.Split('&');
            foreach (string pair in paramData)
            {
                string[] keyValue = pair.Split('=');
                if (keyValue.Length == 2)
                {
                    string key = System.Net.WebUtility.UrlDecode(keyValue[0]);
                    string value = System.Net.WebUtility.UrlDecode(keyValue[1]);
                    switch (key)
                    {
                        case "userid":
                            rv.UserID = long.Parse(value);
                            break;

                        case "hostname":
                            rv.Hostname = value;
                            break;

                        case "container":
                            rv.ContainerIdentifier = value;
                            break;

                        case "computer":
                            rv.ComputerGUID = value;
                            break;

                        case "mode":
                            rv.Mode = (RequestFlags)Enum.Parse(typeof(RequestFlags), value);
                            break;

                        case "tenant":
                            rv.TenantID = long.Parse(value);
                            break;

                        case "upstatus":
                            rv.UPStatus = (UserPasswordStatus)Enum.Parse(typeof(UserPasswordStatus), value);
                            break;

                        case "hasauthresponses":
                            rv.HasAuthorisationResponses = int.Parse(value);
                            break;

                        case "requestid":
                            rv.AuthorisationRequestID = long.Parse(value);
                            break;

                        default:
                            break;
                    }
                }
            }
            return rv;
        }

        public enum RequestFlags
        {
            ContainerGUID_ComputerGUID = 0b0001,
            ContainerDN_ComputerGUID = 0b0010,
            ComputerGUIDOnly = 0b0100,
            Entra = 0b1000,
            SelfServiceRequest = 0b1_0000,
            ManagedBy = 0b10_0000,
            PasswordResetRequest = 0b100_0000,
            AzureLAPS = Entra, MSLAPS = Entra, LoadEntra = Entra | ContainerGUID_ComputerGUID, PostedGUID_FromTenantID = Entra, ComputerGUID = ComputerGUIDOnly, ContainerGUID = ContainerGUID_ComputerGUID, SelfServiceList = SelfServiceRequest, PrefetchedPassword = ManagedBy // zentenix.lapsui.service Ajax spellings
        }

        public enum UserPasswordStatus
        {
            NotSpecified = 0,
            PermissionDenied = 1,
            AccessGranted = 2,
            AuthorisationRequired = 3,
            AuthorisationPending = 4,
            AuthorisationDenied = 5,
            JustificationRequired = 6,
            RateLimitExceeded = 7,
            Error = 100
        }
    }

    /// <summary>
    /// A simple cache for computer objects (which may not all be computers but may be containers,
    /// or in Entra they may be users/user devices. 
    /// *THIS MUST NOT BE USED FOR ANY SECURITY INFORMATION!*
    /// </summary>
    static class ComputerPostInfoCache
    {
        const int CLEANUP_EVERY_X_MINUTES = 10;
        private static Dictionary<string, ComputerPostInfo> cache = new Dictionary<string, ComputerPostInfo>();
        private static DateTime LastCleanup = DateTime.UtcNow;

        public static void LogContents(bool full)
        {
            foreach (KeyValuePair<string, ComputerPostInfo> pair in cache)
            {
            }
        }

        public static ComputerPostInfo GetById(string uniqueId)
        {
            Cleanup();

            if (!cache.ContainsKey(uniqueId))
            {
                return null;
            }

            ComputerPostInfo cpi = cache[uniqueId];
            if (cpi.HasExpired())
            {
                cache.Remove(uniqueId);
                return null;
            }
            if (!cpi.Validate())
            {
                return null;
            }
            return cpi;
        }

        public static ComputerPostInfo GetByPostId(RequestData requestData, ComputerPostInfo.UserPasswordStatus expectedStatus, long userId, bool newOnNotFound = false)
        {
            List<ComputerPostInfo> results = GetByPostIds(requestData, expectedStatus, userId, newOnNotFound);
            if (results == null || results.Count == 0)
            {
                return null;
            }
            return results[0];
        }

        public static List<ComputerPostInfo> GetByPostIds(RequestData requestData, ComputerPostInfo.UserPasswordStatus expectedStatus, long userId, bool newOnNotFound = false)
        {
            List<ComputerPostInfo> rv = new List<ComputerPostInfo>();
            string[] requestIds = requestData.GetArray("request");
            foreach (string requestId in requestIds)
            {
                if (!String.IsNullOrWhiteSpace(requestId) && requestId.Length <= 60)
                {
                    ComputerPostInfo cpi = GetById(requestId);
                    if (cpi == null)
                    {
                        if (newOnNotFound)
                        {
                            cpi = New(userId, requestId);
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else if (userId != cpi.UserID || (expectedStatus != ComputerPostInfo.UserPasswordStatus.NotSpecified && cpi.UPStatus != expectedStatus))
                    {
                        /// We could pass through an authorized request, it's probably more secure to reject invalid requests
                        /// through the ajax than ignore them and return them in the collection, but this is a security layer,
                        /// I don't want to accidentally leak information from here. Also for expectedStatus of undefined we
                        /// assume that the user has been handled, so no check needed, in which case we can stand down the security
                        /// here, since the request has been completed....
                        continue;
                    }

                    /// Some changes to the request from the client... 
                    /// The paging information, for now is removed, until the feature is implemented, this doesn't
                    /// have any security implications.
                    if ((cpi.Mode & ComputerPostInfo.RequestFlags.ComputerGUIDOnly) == ComputerPostInfo.RequestFlags.ComputerGUIDOnly)
                    {
                        cpi.ContainerIdentifier = "";
                    }
                    else if ((cpi.Mode & ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID) == ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID)
                    {
                        /// The distinguished name can be converted to a container GUID here...
                        cpi.ContainerIdentifier = zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainer.GetContainerGUIDFromDistinguishedName(cpi.ContainerIdentifier);
                        cpi.Mode &= ~ComputerPostInfo.RequestFlags.ContainerDN_ComputerGUID;
                        cpi.Mode |= ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;
                    }

                    if (cpi.Validate())
                    {
                        rv.Add(cpi);
                    }
                }
            }
            if (rv.Count == 0)
            {
                LogContents(true);
            }
            return rv;
        }

        public static ComputerPostInfo New(long userid, string uniqueId = null)
        {
            ComputerPostInfo rv = new ComputerPostInfo(userid, uniqueId);
            cache[rv.UniqueId] = rv;

            Cleanup();
            return rv;
        }

        private static void Cleanup()
        {
            if ((DateTime.UtcNow - LastCleanup).TotalMinutes < CLEANUP_EVERY_X_MINUTES)
            {
                return;
            }
            if (cache.Count == 0)
            {
                return;
            }
            LastCleanup = DateTime.UtcNow;

            List<string> removeUids = new List<string>();
            foreach (KeyValuePair<string, ComputerPostInfo> pair in cache)
            {
                if (pair.Value.HasExpired())
                {
                    removeUids.Add(pair.Key);
                }
            }

            foreach (string uid in removeUids)
            {
                cache.Remove(uid);
            }
        }
    }
}
