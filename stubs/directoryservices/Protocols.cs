// Stand-in for System.DirectoryServices.Protocols (Mono's copy throws NotImplementedException):
// LdapConnection with search and modify requests and the paged, sort and VLV controls, over
// Novell.Directory.Ldap. Only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using stubs.directoryservices;
using NL = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public enum AuthType
    {
        Anonymous = 0,
        Basic = 1,
        Negotiate = 2,
        Ntlm = 3,
        Digest = 4,
        Sicily = 5,
        Dpa = 6,
        Msn = 7,
        External = 8,
        Kerberos = 9
    }

    public enum ResultCode
    {
        Success = 0,
        OperationsError = 1,
        ProtocolError = 2,
        TimeLimitExceeded = 3,
        SizeLimitExceeded = 4,
        CompareFalse = 5,
        CompareTrue = 6,
        AuthMethodNotSupported = 7,
        StrongAuthRequired = 8,
        ReferralV2 = 9,
        Referral = 10,
        AdminLimitExceeded = 11,
        UnavailableCriticalExtension = 12,
        ConfidentialityRequired = 13,
        SaslBindInProgress = 14,
        NoSuchAttribute = 16,
        UndefinedAttributeType = 17,
        InappropriateMatching = 18,
        ConstraintViolation = 19,
        AttributeOrValueExists = 20,
        InvalidAttributeSyntax = 21,
        NoSuchObject = 32,
        AliasProblem = 33,
        InvalidDNSyntax = 34,
        AliasDereferencingProblem = 36,
        InappropriateAuthentication = 48,
        InsufficientAccessRights = 50,
        Busy = 51,
        Unavailable = 52,
        UnwillingToPerform = 53,
        LoopDetect = 54,
        SortControlMissing = 60,
        OffsetRangeError = 61,
        NamingViolation = 64,
        ObjectClassViolation = 65,
        NotAllowedOnNonLeaf = 66,
        NotAllowedOnRdn = 67,
        EntryAlreadyExists = 68,
        ObjectClassModificationsProhibited = 69,
        ResultsTooLarge = 70,
        AffectsMultipleDsas = 71,
        VirtualListViewError = 76,
        Other = 80
    }

    [Flags]
    public enum ReferralChasingOptions
    {
        None = 0,
        Subordinate = 32,
        External = 64,
        All = 96
    }

    [Flags]
    public enum LocatorFlags : long
    {
        None = 0,
        ForceRediscovery = 1,
        DirectoryServicesRequired = 16,
        DirectoryServicesPreferred = 32,
        GCRequired = 64,
        PdcRequired = 128,
        IPRequired = 512,
        KdcRequired = 1024,
        TimeServerRequired = 2048,
        WriteableRequired = 4096,
        GoodTimeServerPreferred = 8192,
        AvoidSelf = 16384,
        OnlyLdapNeeded = 32768,
        IsFlatName = 65536,
        IsDnsName = 131072,
        ReturnDnsName = 1073741824,
        ReturnFlatName = 2147483648
    }

    public enum DirectoryAttributeOperation
    {
        Add = 0,
        Delete = 1,
        Replace = 2
    }

    public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

    public class DirectoryException : Exception
    {
        public DirectoryException() { }
        public DirectoryException(string message) : base(message) { }
        public DirectoryException(string message, Exception inner) : base(message, inner) { }
    }

    public class DirectoryOperationException : DirectoryException
    {
        public DirectoryOperationException(DirectoryResponse response, string message) : base(message)
        {
            Response = response;
        }

        public DirectoryResponse Response { get; }
    }

    public class LdapException : DirectoryException
    {
        public LdapException(int errorCode, string message, string serverErrorMessage) : base(message)
        {
            ErrorCode = errorCode;
            ServerErrorMessage = serverErrorMessage;
        }

        public int ErrorCode { get; }
        public string ServerErrorMessage { get; }
    }

    public class LdapDirectoryIdentifier
    {
        /// <summary>No server means the domain of this machine (its directory on localhost).</summary>
        public LdapDirectoryIdentifier(string server) : this(server, LdapSession.LdapPort) { }

        public LdapDirectoryIdentifier(string server, int portNumber)
        {
            Servers = string.IsNullOrWhiteSpace(server) ? new string[0] : new[] { server };
            PortNumber = portNumber;
        }

        public string[] Servers { get; }
        public int PortNumber { get; }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public ReferralChasingOptions ReferralChasing { get; set; } = ReferralChasingOptions.All;
        public bool SecureSocketLayer { get; set; }
        public bool Signing { get; set; }
        public bool Sealing { get; set; }
        public LocatorFlags LocatorFlag { get; set; }
        public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
    }

    /// <summary>A connection to one directory server; binds simply with the credential given.</summary>
    public class LdapConnection : IDisposable
    {
        private NetworkCredential credential;
        private LdapSession session;

        public LdapConnection(string server) : this(new LdapDirectoryIdentifier(server), null, AuthType.Negotiate) { }
        public LdapConnection(LdapDirectoryIdentifier identifier) : this(identifier, null, AuthType.Negotiate) { }
        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential) : this(identifier, credential, AuthType.Negotiate) { }

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            Directory = identifier;
            this.credential = credential;
            AuthType = authType;
        }

        public LdapDirectoryIdentifier Directory { get; }
        /// <summary>
        /// AuthType is stored but Bind never passes it to the session, so the chosen mechanism has
        /// no effect in this stub. The real class binds with the mechanism it names.
        /// </summary>
        public AuthType AuthType { get; set; }
        /// <summary>
        /// Of these options only SecureSocketLayer reaches the session in this stub;
        /// ProtocolVersion, ReferralChasing, Signing, Sealing, LocatorFlag and
        /// VerifyServerCertificate are stored but never read. The real class applies them to the
        /// connection.
        /// </summary>
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
        public bool AutoBind { get; set; } = true;

        public NetworkCredential Credential
        {
            set { credential = value; }
        }

        public void Bind()
        {
            Bind(credential);
        }

        public void Bind(NetworkCredential newCredential)
        {
            credential = newCredential;
            session?.Dispose();
            session = null;
            string server = Directory.Servers.Length > 0 ? Directory.Servers[0] : LdapSession.DefaultServer;
            string user = null;
            if (credential != null && !string.IsNullOrEmpty(credential.UserName))
            {
                user = string.IsNullOrEmpty(credential.Domain) || credential.UserName.Contains("@") || credential.UserName.Contains("\\") || credential.UserName.Contains("=")
                    ? credential.UserName
                    : credential.Domain + "\\" + credential.UserName;
            }
            try
            {
                session = LdapSession.Open(server, Directory.PortNumber, user, credential?.Password, SessionOptions.SecureSocketLayer);
            }
            catch (NL.LdapException ex)
            {
                throw new LdapException(ex.ResultCode == NL.LdapException.CONNECT_ERROR ? 81 : ex.ResultCode, ex.ResultCode == NL.LdapException.CONNECT_ERROR ? "The LDAP server is unavailable." : ex.Message, ex.LdapErrorMessage);
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            return SendRequest(request, Timeout);
        }

        public DirectoryResponse SendRequest(DirectoryRequest request, TimeSpan requestTimeout)
        {
            // AutoBind is never read: a request on an unbound connection always binds here, even
            // when AutoBind is false. The real class binds automatically only when AutoBind is
            // true.
            if (session == null)
            {
                Bind();
            }
            DirectoryResponse response;
            try
            {
                response = request.Send(session, requestTimeout);
            }
            catch (NL.LdapException ex)
            {
                if (ex.ResultCode == NL.LdapException.CONNECT_ERROR || ex.ResultCode == NL.LdapException.SERVER_DOWN)
                {
                    throw new LdapException(81, "The LDAP server is unavailable.", ex.LdapErrorMessage);
                }
                response = request.ErrorResponse(ex);
            }
            if (response.ResultCode != ResultCode.Success && response.ResultCode != ResultCode.CompareTrue && response.ResultCode != ResultCode.CompareFalse
                && response.ResultCode != ResultCode.Referral && response.ResultCode != ResultCode.ReferralV2)
            {
                throw new DirectoryOperationException(response, response.ErrorMessage ?? response.ResultCode.ToString());
            }
            return response;
        }

        public void Dispose()
        {
            session?.Dispose();
            session = null;
        }
    }

    public class DirectoryControl
    {
        private readonly byte[] value;

        public DirectoryControl(string type, byte[] value, bool isCritical, bool serverSide)
        {
            Type = type;
            this.value = value;
            IsCritical = isCritical;
            ServerSide = serverSide;
        }

        public string Type { get; }
        public bool IsCritical { get; set; }
        public bool ServerSide { get; set; }

        public virtual byte[] GetValue() => value;

        internal virtual NL.LdapControl ToLdap()
        {
            return new NL.LdapControl(Type, IsCritical, Bytes.ToSbytes(GetValue() ?? new byte[0]));
        }

        internal static DirectoryControl FromLdap(NL.LdapControl control)
        {
            byte[] value = Bytes.FromSbytes(control.getValue()) ?? new byte[0];
            switch (control.ID)
            {
                case Controls.PagedOid:
                    Controls.ReadPagedResponse(value, out int size, out byte[] cookie);
                    return new PageResultResponseControl(size, cookie, control.Critical, value);
                case Controls.VlvResponseOid:
                    Controls.ReadVlvResponse(value, out int position, out int count, out int result, out byte[] context);
                    return new VlvResponseControl(position, count, context, (ResultCode)result, control.Critical, value);
                case Controls.SortResponseOid:
                    Controls.ReadSortResponse(value, out int sortResult, out string attribute);
                    return new SortResponseControl((ResultCode)sortResult, attribute, control.Critical, value);
                default:
                    return new DirectoryControl(control.ID, value, control.Critical, true);
            }
        }
    }

    public class DirectoryControlCollection : CollectionBase
    {
        public DirectoryControl this[int index] => (DirectoryControl)InnerList[index];
        public int Add(DirectoryControl control) => InnerList.Add(control);
        public bool Contains(DirectoryControl value) => InnerList.Contains(value);
        public void Remove(DirectoryControl value) => InnerList.Remove(value);
    }

    public class PageResultRequestControl : DirectoryControl
    {
        public PageResultRequestControl() : this(512) { }

        public PageResultRequestControl(int pageSize) : base(Controls.PagedOid, null, true, true)
        {
            PageSize = pageSize;
        }

        public PageResultRequestControl(byte[] cookie) : this(512)
        {
            Cookie = cookie;
        }

        public int PageSize { get; set; }
        public byte[] Cookie { get; set; } = new byte[0];

        internal override NL.LdapControl ToLdap() => Controls.PagedRequest(PageSize, Cookie);
    }

    public class PageResultResponseControl : DirectoryControl
    {
        internal PageResultResponseControl(int count, byte[] cookie, bool critical, byte[] value) : base(Controls.PagedOid, value, critical, true)
        {
            TotalCount = count;
            Cookie = cookie;
        }

        public byte[] Cookie { get; }
        public int TotalCount { get; }
    }

    public class SortKey
    {
        public SortKey() { }

        public SortKey(string attributeName, string matchingRule, bool reverseOrder)
        {
            AttributeName = attributeName;
            MatchingRule = matchingRule;
            ReverseOrder = reverseOrder;
        }

        public string AttributeName { get; set; }
        public string MatchingRule { get; set; }
        public bool ReverseOrder { get; set; }
    }

    public class SortRequestControl : DirectoryControl
    {
        public SortRequestControl(params SortKey[] sortKeys) : base(Controls.SortOid, null, true, true)
        {
            SortKeys = sortKeys;
        }

        public SortRequestControl(string attributeName, bool reverseOrder) : this(attributeName, null, reverseOrder) { }

        public SortRequestControl(string attributeName, string matchingRule, bool reverseOrder) : this(new SortKey(attributeName, matchingRule, reverseOrder)) { }

        public SortKey[] SortKeys { get; set; }

        internal override NL.LdapControl ToLdap()
        {
            NL.LdapControl control = Controls.Sort(SortKeys.Select(k => Tuple.Create(k.AttributeName, k.MatchingRule, k.ReverseOrder)));
            return new NL.LdapControl(control.ID, IsCritical, control.getValue());
        }
    }

    public class SortResponseControl : DirectoryControl
    {
        internal SortResponseControl(ResultCode result, string attributeName, bool critical, byte[] value) : base(Controls.SortResponseOid, value, critical, true)
        {
            Result = result;
            AttributeName = attributeName;
        }

        public ResultCode Result { get; }
        public string AttributeName { get; }
    }

    public class VlvRequestControl : DirectoryControl
    {
        public VlvRequestControl() : base(Controls.VlvOid, null, true, true) { }

        public VlvRequestControl(int beforeCount, int afterCount, int offset) : this()
        {
            BeforeCount = beforeCount;
            AfterCount = afterCount;
            Offset = offset;
        }

        public VlvRequestControl(int beforeCount, int afterCount, string target) : this()
        {
            BeforeCount = beforeCount;
            AfterCount = afterCount;
            Target = target == null ? null : Encoding.UTF8.GetBytes(target);
        }

        public VlvRequestControl(int beforeCount, int afterCount, byte[] target) : this()
        {
            BeforeCount = beforeCount;
            AfterCount = afterCount;
            Target = target;
        }

        public int BeforeCount { get; set; }
        public int AfterCount { get; set; }
        public int Offset { get; set; }
        public int EstimateCount { get; set; }
        public byte[] Target { get; set; }
        public byte[] ContextId { get; set; }

        internal override NL.LdapControl ToLdap() => Controls.Vlv(BeforeCount, AfterCount, Offset, EstimateCount, Target, ContextId);
    }

    public class VlvResponseControl : DirectoryControl
    {
        internal VlvResponseControl(int targetPosition, int count, byte[] context, ResultCode result, bool critical, byte[] value) : base(Controls.VlvResponseOid, value, critical, true)
        {
            TargetPosition = targetPosition;
            ContentCount = count;
            ContextId = context;
            Result = result;
        }

        public int TargetPosition { get; }
        public int ContentCount { get; }
        public byte[] ContextId { get; }
        public ResultCode Result { get; }
    }

    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
        public string RequestId { get; set; }

        internal abstract DirectoryResponse Send(LdapSession session, TimeSpan timeout);
        internal abstract DirectoryResponse ErrorResponse(NL.LdapException ex);

        internal NL.LdapConstraints Constraints(NL.LdapConstraints constraints, TimeSpan timeout)
        {
            constraints.ReferralFollowing = false;
            constraints.TimeLimit = timeout.TotalMilliseconds > 0 && timeout.TotalMilliseconds < int.MaxValue ? (int)timeout.TotalMilliseconds : 0;
            var controls = Controls.Cast<DirectoryControl>().Select(c => c.ToLdap()).ToArray();
            if (controls.Length > 0)
            {
                constraints.setControls(controls);
            }
            return constraints;
        }
    }

    public abstract class DirectoryResponse
    {
        internal DirectoryResponse(string dn, DirectoryControl[] controls, ResultCode result, string message, Uri[] referral)
        {
            MatchedDN = dn;
            Controls = controls ?? new DirectoryControl[0];
            ResultCode = result;
            ErrorMessage = message;
            Referral = referral ?? new Uri[0];
        }

        public virtual DirectoryControl[] Controls { get; }
        public virtual string ErrorMessage { get; }
        public virtual string MatchedDN { get; }
        public virtual Uri[] Referral { get; }
        public virtual ResultCode ResultCode { get; }
        public string RequestId { get; internal set; }

        internal static Uri[] Uris(IEnumerable<string> urls)
        {
            var list = new List<Uri>();
            foreach (string url in urls ?? new string[0])
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    list.Add(uri);
                }
            }
            return list.ToArray();
        }
    }

    public class SearchRequest : DirectoryRequest
    {
        public SearchRequest() { }

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            if (attributeList != null)
            {
                Attributes.AddRange(attributeList);
            }
        }

        public string DistinguishedName { get; set; }
        public object Filter { get; set; }
        public SearchScope Scope { get; set; } = SearchScope.Subtree;
        public StringCollection Attributes { get; } = new StringCollection();
        public int SizeLimit { get; set; }
        public TimeSpan TimeLimit { get; set; }
        public bool TypesOnly { get; set; }

        internal override DirectoryResponse Send(LdapSession session, TimeSpan timeout)
        {
            var controls = Controls.Cast<DirectoryControl>().Select(c => c.ToLdap()).ToArray();
            // The requestTimeout handed to Send and the TypesOnly flag are both ignored in this
            // stub; only TimeLimit, in whole seconds, limits the search. The real class waits no
            // longer than the request timeout and asks for attribute types only when TypesOnly is
            // set.
            LdapSession.Result result = session.Search(DistinguishedName ?? "", (int)Scope, Filter as string, Attributes.Count == 0 ? null : Attributes.Cast<string>().ToArray(), controls, SizeLimit, (int)TimeLimit.TotalSeconds);
            // Continuation references are turned into Referral URIs, so References is always empty
            // in this stub. The real class lists them in References.
            return new SearchResponse(result.Entries.Select(e => new SearchResultEntry(e)).ToList(), result.Controls.Select(DirectoryControl.FromLdap).ToArray(),
                (ResultCode)result.ResultCode, result.ErrorMessage, result.MatchedDN, DirectoryResponse.Uris(result.References));
        }

        internal override DirectoryResponse ErrorResponse(NL.LdapException ex)
        {
            return new SearchResponse(new List<SearchResultEntry>(), null, (ResultCode)ex.ResultCode, ex.LdapErrorMessage ?? ex.Message, ex.MatchedDN, null);
        }
    }

    public class SearchResponse : DirectoryResponse
    {
        internal SearchResponse(List<SearchResultEntry> entries, DirectoryControl[] controls, ResultCode result, string message, string matchedDN, Uri[] referral)
            : base(matchedDN, controls, result, message, referral)
        {
            Entries = new SearchResultEntryCollection(entries);
            References = new SearchResultReferenceCollection();
        }

        public SearchResultEntryCollection Entries { get; }
        public SearchResultReferenceCollection References { get; }
    }

    public class SearchResultReferenceCollection : ReadOnlyCollectionBase
    {
    }

    public class SearchResultEntryCollection : ReadOnlyCollectionBase
    {
        internal SearchResultEntryCollection(IEnumerable<SearchResultEntry> entries)
        {
            foreach (SearchResultEntry entry in entries)
            {
                InnerList.Add(entry);
            }
        }

        public SearchResultEntry this[int index] => (SearchResultEntry)InnerList[index];
        public bool Contains(SearchResultEntry value) => InnerList.Contains(value);
        public int IndexOf(SearchResultEntry value) => InnerList.IndexOf(value);
    }

    public class SearchResultEntry
    {
        internal SearchResultEntry(NL.LdapEntry entry)
        {
            DistinguishedName = entry.DN;
            Attributes = new SearchResultAttributeCollection();
            foreach (NL.LdapAttribute attribute in entry.getAttributeSet())
            {
                var directoryAttribute = new DirectoryAttribute { Name = attribute.Name };
                foreach (byte[] value in Bytes.Values(attribute))
                {
                    directoryAttribute.AddRaw(value);
                }
                Attributes.Add(attribute.Name, directoryAttribute);
            }
        }

        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; }
        /// <summary>
        /// Entry controls are always an empty array in this stub. The real class carries the
        /// controls the server sent with each entry.
        /// </summary>
        public DirectoryControl[] Controls { get; } = new DirectoryControl[0];
    }

    public class SearchResultAttributeCollection : DictionaryBase
    {
        internal SearchResultAttributeCollection() { }

        public DirectoryAttribute this[string attributeName] => (DirectoryAttribute)InnerHashtable[attributeName.ToLowerInvariant()];
        public ICollection AttributeNames => Dictionary.Values.Cast<DirectoryAttribute>().Select(a => a.Name).ToList();
        public ICollection Values => Dictionary.Values;
        public bool Contains(string attributeName) => Dictionary.Contains(attributeName.ToLowerInvariant());

        internal void Add(string name, DirectoryAttribute value) => Dictionary.Add(name.ToLowerInvariant(), value);

        public void CopyTo(DirectoryAttribute[] array, int index) => Dictionary.Values.CopyTo(array, index);
    }

    /// <summary>
    /// An attribute's values: each is text when the attribute is not binary and the bytes are valid
    /// UTF-8, else bytes.
    /// </summary>
    public class DirectoryAttribute : CollectionBase
    {
        private string name = "";

        public DirectoryAttribute() { }

        public DirectoryAttribute(string name, string value) : this(name, (object)value) { }
        public DirectoryAttribute(string name, byte[] value) : this(name, (object)value) { }

        public DirectoryAttribute(string name, params object[] values)
        {
            Name = name;
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public string Name
        {
            get { return name; }
            set { name = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        public object this[int index]
        {
            get { return LdapValues.Raw(Name, (byte[])InnerList[index]); }
            set { InnerList[index] = LdapValues.ToBytes(value); }
        }

        public int Add(string value) => InnerList.Add(LdapValues.ToBytes(value));
        public int Add(byte[] value) => InnerList.Add(value);
        public int Add(Uri value) => InnerList.Add(LdapValues.ToBytes(value.ToString()));
        internal int Add(object value) => InnerList.Add(LdapValues.ToBytes(value));
        internal void AddRaw(byte[] value) => InnerList.Add(value);

        public void AddRange(object[] values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType == typeof(byte[]))
            {
                return InnerList.Cast<byte[]>().Select(v => (object)v).ToArray();
            }
            if (valuesType == typeof(string))
            {
                // Invalid UTF-8 bytes become replacement characters here, because Encoding.UTF8
                // does not throw. The real class decodes with error detection and throws on such
                // bytes.
                return InnerList.Cast<byte[]>().Select(v => (object)Encoding.UTF8.GetString(v)).ToArray();
            }
            throw new ArgumentException("The value type must be string or byte[].", nameof(valuesType));
        }

        internal IEnumerable<object> RawValues => InnerList.Cast<object>();

        protected override void OnValidate(object value)
        {
            if (!(value is byte[]))
            {
                throw new ArgumentException("A value must be a string, a byte array or a Uri.");
            }
        }
    }

    public class DirectoryAttributeModification : DirectoryAttribute
    {
        public DirectoryAttributeOperation Operation { get; set; } = DirectoryAttributeOperation.Replace;
    }

    public class DirectoryAttributeModificationCollection : CollectionBase
    {
        public DirectoryAttributeModification this[int index] => (DirectoryAttributeModification)InnerList[index];
        public int Add(DirectoryAttributeModification attribute) => InnerList.Add(attribute);
        public void AddRange(DirectoryAttributeModification[] attributes) => InnerList.AddRange(attributes);
    }

    public class ModifyRequest : DirectoryRequest
    {
        public ModifyRequest() { }

        public ModifyRequest(string distinguishedName, params DirectoryAttributeModification[] modifications)
        {
            DistinguishedName = distinguishedName;
            Modifications.AddRange(modifications);
        }

        public ModifyRequest(string distinguishedName, DirectoryAttributeOperation operation, string attributeName, params object[] values)
        {
            DistinguishedName = distinguishedName;
            var modification = new DirectoryAttributeModification { Name = attributeName, Operation = operation };
            modification.AddRange(values ?? new object[0]);
            Modifications.Add(modification);
        }

        public string DistinguishedName { get; set; }
        public DirectoryAttributeModificationCollection Modifications { get; } = new DirectoryAttributeModificationCollection();

        internal override DirectoryResponse Send(LdapSession session, TimeSpan timeout)
        {
            var modifications = Modifications.Cast<DirectoryAttributeModification>().Select(m =>
                new NL.LdapModification((int)m.Operation, LdapValues.ToAttribute(m.Name, m.RawValues))).ToArray();
            var constraints = Constraints(new NL.LdapConstraints(), timeout);
            session.Connection.Modify(DistinguishedName, modifications, constraints);
            // On success this stub reports the request's own DN as MatchedDN and returns no
            // response controls. The real class returns the matched DN and the controls the server
            // sent.
            return new ModifyResponse(DistinguishedName, null, ResultCode.Success, null, null);
        }

        internal override DirectoryResponse ErrorResponse(NL.LdapException ex)
        {
            string[] referrals = ex is NL.LdapReferralException rex ? rex.getReferrals() : null;
            return new ModifyResponse(ex.MatchedDN, null, (ResultCode)ex.ResultCode, ex.LdapErrorMessage ?? ex.Message, DirectoryResponse.Uris(referrals));
        }
    }

    public class ModifyResponse : DirectoryResponse
    {
        internal ModifyResponse(string dn, DirectoryControl[] controls, ResultCode result, string message, Uri[] referral) : base(dn, controls, result, message, referral) { }
    }
}
