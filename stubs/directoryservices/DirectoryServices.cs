// Stand-in for System.DirectoryServices (Mono's copy returns every value as text and lacks Guid and
// ObjectSecurity): DirectoryEntry, DirectorySearcher and their collections over LDAP through
// Novell.Directory.Ldap. Only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Novell.Directory.Ldap;
using stubs.directoryservices;

namespace System.DirectoryServices
{
    /// <summary>
    /// Imitates the System.DirectoryServices classes on top of Novell's LDAP client. A
    /// DirectoryEntry parses its ADSI path into server, port and DN, opens an LdapSession on first
    /// use, and loads the object's attributes into a PropertyCollection. CommitChanges writes the
    /// changed values back as replacements. DirectorySearcher runs one search, paged or not, from a
    /// root entry and wraps each hit as a SearchResult. LDAP failures surface as
    /// DirectoryServicesCOMException, carrying Win32-style HRESULTs.
    /// </summary>
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        Encryption = 2,
        SecureSocketsLayer = 2,
        ReadonlyServer = 4,
        Anonymous = 16,
        FastBind = 32,
        Signing = 64,
        Sealing = 128,
        Delegation = 256,
        ServerBind = 512
    }

    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public enum ReferralChasingOption
    {
        None = 0,
        Subordinate = 32,
        External = 64,
        All = 96
    }

    [Flags]
    public enum ActiveDirectoryRights
    {
        CreateChild = 1,
        DeleteChild = 2,
        ListChildren = 4,
        Self = 8,
        ReadProperty = 16,
        WriteProperty = 32,
        DeleteTree = 64,
        ListObject = 128,
        ExtendedRight = 256,
        Delete = 65536,
        ReadControl = 131072,
        GenericExecute = 131076,
        GenericWrite = 131112,
        GenericRead = 131220,
        WriteDacl = 262144,
        WriteOwner = 524288,
        GenericAll = 983551,
        Synchronize = 1048576,
        AccessSystemSecurity = 16777216
    }

    public class DirectoryServicesCOMException : COMException
    {
        public DirectoryServicesCOMException() { }
        public DirectoryServicesCOMException(string message) : base(message) { }
        public DirectoryServicesCOMException(string message, Exception inner) : base(message, inner) { }
        internal DirectoryServicesCOMException(string message, int hresult, int extendedError, string extendedErrorMessage) : base(message, hresult)
        {
            ExtendedError = extendedError;
            ExtendedErrorMessage = extendedErrorMessage;
        }

        public int ExtendedError { get; }
        public string ExtendedErrorMessage { get; }

        /// <summary>An LDAP failure as ADSI reports it (HRESULT of the matching Win32 error).</summary>
        internal static Exception From(Exception ex)
        {
            if (!(ex is LdapException lex))
            {
                return ex;
            }
            int hresult;
            string message;
            switch (lex.ResultCode)
            {
                case LdapException.INVALID_CREDENTIALS:
                    hresult = unchecked((int)0x8007052E); message = "The user name or password is incorrect."; break;
                case LdapException.NO_SUCH_OBJECT:
                    hresult = unchecked((int)0x80072030); message = "There is no such object on the server."; break;
                case LdapException.CONNECT_ERROR:
                case LdapException.SERVER_DOWN:
                case LdapException.UNAVAILABLE:
                    hresult = unchecked((int)0x8007203A); message = "The server is not operational."; break;
                case LdapException.INSUFFICIENT_ACCESS_RIGHTS:
                    hresult = unchecked((int)0x80070005); message = "Access is denied."; break;
                case LdapException.NO_SUCH_ATTRIBUTE:
                    hresult = unchecked((int)0x8007200A); message = "The specified directory service attribute or value does not exist."; break;
                case LdapException.UNDEFINED_ATTRIBUTE_TYPE:
                    hresult = unchecked((int)0x8007200C); message = "The attribute syntax specified to the directory service is invalid."; break;
                case LdapException.CONSTRAINT_VIOLATION:
                    hresult = unchecked((int)0x8007202F); message = "A constraint violation occurred."; break;
                case LdapException.OPERATIONS_ERROR:
                    hresult = unchecked((int)0x80072020); message = "An operations error occurred."; break;
                default:
                    hresult = unchecked((int)(0x80072000 + lex.ResultCode)); message = lex.Message; break;
            }
            return new DirectoryServicesCOMException(message, hresult, lex.ResultCode, lex.LdapErrorMessage);
        }
    }

    public class DirectoryEntryConfiguration
    {
        /// <summary>
        /// Referral and PageSize are only stored here, and nothing in this stub reads them; the
        /// real configuration object passes them to the provider.
        /// </summary>
        public ReferralChasingOption Referral { get; set; } = ReferralChasingOption.External;
        public int PageSize { get; set; }
    }

    /// <summary>An object in the directory, named by an ADSI path (LDAP://server/DN, LDAP://DN, GC://...).</summary>
    public class DirectoryEntry : IDisposable
    {
        private string path = "";
        private LdapSession session;
        private PropertyCollection properties;
        private string distinguishedName;

        internal string Server;
        internal string ServerText;
        internal int Port;
        internal bool ServerInPath;
        internal bool GlobalCatalog;
        internal bool IsRootDse;

        public DirectoryEntry() { }

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        public DirectoryEntry(string path, string username, string password) : this(path)
        {
            Username = username;
            Password = password;
        }

        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType) : this(path, username, password)
        {
            AuthenticationType = authenticationType;
        }

        internal DirectoryEntry(DirectoryEntry like, string distinguishedName, LdapEntry loaded = null)
        {
            Username = like.Username;
            Password = like.Password;
            AuthenticationType = like.AuthenticationType;
            Server = like.Server;
            ServerText = like.ServerText;
            Port = like.Port;
            ServerInPath = like.ServerInPath;
            GlobalCatalog = like.GlobalCatalog;
            this.distinguishedName = distinguishedName;
            path = MakePath(distinguishedName);
            if (loaded != null)
            {
                properties = new PropertyCollection(this);
                properties.Load(loaded);
            }
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public AuthenticationTypes AuthenticationType { get; set; } = AuthenticationTypes.Secure;
        public DirectoryEntryConfiguration Options { get; } = new DirectoryEntryConfiguration();

        public string Path
        {
            get { return path; }
            set
            {
                path = value ?? "";
                Parse(path);
                Close();
                properties = null;
            }
        }

        private void Parse(string adsPath)
        {
            string rest = adsPath;
            GlobalCatalog = false;
            if (rest.StartsWith("GC://", StringComparison.OrdinalIgnoreCase))
            {
                GlobalCatalog = true;
                rest = rest.Substring(5);
            }
            else if (rest.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
            {
                rest = rest.Substring(7);
            }
            string server = null;
            int slash = rest.IndexOf('/');
            string head = slash >= 0 ? rest.Substring(0, slash) : rest;
            if (!head.Contains("=") && !string.Equals(head, "RootDSE", StringComparison.OrdinalIgnoreCase) && head.Length > 0)
            {
                server = head;
                rest = slash >= 0 ? rest.Substring(slash + 1) : "";
            }
            rest = rest.Replace("\\/", "/");
            IsRootDse = string.Equals(rest, "RootDSE", StringComparison.OrdinalIgnoreCase);
            distinguishedName = IsRootDse ? "" : (rest.Length == 0 && !GlobalCatalog ? null : rest);
            Port = GlobalCatalog ? LdapSession.GlobalCatalogPort : LdapSession.LdapPort;
            if (server != null && server.Contains(":") && int.TryParse(server.Substring(server.LastIndexOf(':') + 1), out int port))
            {
                Port = port;
                server = server.Substring(0, server.LastIndexOf(':'));
            }
            ServerInPath = server != null;
            ServerText = ServerInPath ? head : null;
            Server = LdapSession.ServerFor(server, distinguishedName);
        }

        internal string MakePath(string dn)
        {
            string prefix = GlobalCatalog ? "GC://" : "LDAP://";
            if (ServerInPath)
            {
                prefix += ServerText + "/";
            }
            return prefix + (dn ?? "").Replace("/", "\\/");
        }

        internal LdapSession Session
        {
            get
            {
                if (session == null)
                {
                    try
                    {
                        // SSL is used here only when the SecureSocketsLayer flag is set and the
                        // port is 636, so the flag with the default port gives a plain connection;
                        // ADSI with that flag moves to port 636 by itself.
                        session = LdapSession.Open(Server, Port, Username, Password, (AuthenticationType & AuthenticationTypes.SecureSocketsLayer) != 0 && Port == 636);
                    }
                    catch (Exception ex)
                    {
                        throw DirectoryServicesCOMException.From(ex);
                    }
                }
                return session;
            }
        }

        /// <summary>The DN; a path naming no object means the domain's own root.</summary>
        internal string DistinguishedName
        {
            get
            {
                if (distinguishedName == null)
                {
                    try
                    {
                        distinguishedName = Session.DefaultNamingContext ?? "";
                    }
                    catch (LdapException ex)
                    {
                        throw DirectoryServicesCOMException.From(ex);
                    }
                }
                return distinguishedName;
            }
        }

        public PropertyCollection Properties
        {
            get
            {
                if (properties == null)
                {
                    var collection = new PropertyCollection(this);
                    collection.Load(Read(IsRootDse ? new[] { "*", "+" } : null));
                    properties = collection;
                }
                return properties;
            }
        }

        internal LdapEntry Read(string[] attributes)
        {
            try
            {
                LdapEntry entry = Session.ReadEntry(DistinguishedName, attributes);
                if (entry == null)
                {
                    throw new LdapException("No Such Object", LdapException.NO_SUCH_OBJECT, DistinguishedName);
                }
                return entry;
            }
            catch (LdapException ex)
            {
                throw DirectoryServicesCOMException.From(ex);
            }
        }

        public void RefreshCache()
        {
            properties = null;
            var unused = Properties;
        }

        public void RefreshCache(string[] propertyNames)
        {
            LdapEntry entry = Read(propertyNames);
            var loaded = Properties;
            foreach (string name in propertyNames)
            {
                loaded.Set(name, entry.getAttribute(name));
            }
        }

        public string Name
        {
            get
            {
                if (IsRootDse)
                {
                    return "";
                }
                // As ADSI does, reading the name binds to the object and loads it.
                var loaded = Properties;
                string dn = DistinguishedName;
                var parts = LdapSession.SplitDN(dn);
                return parts.Count == 0 ? "" : parts[0];
            }
        }

        public Guid Guid
        {
            get
            {
                object value = Properties.Contains("objectGUID") ? Properties["objectGUID"].Value : null;
                return value is byte[] bytes && bytes.Length == 16 ? new Guid(bytes) : Guid.Empty;
            }
        }

        public string NativeGuid => Guid.ToString("N");

        public string SchemaClassName
        {
            get
            {
                if (IsRootDse)
                {
                    return "";
                }
                PropertyValueCollection classes = Properties["objectClass"];
                return classes.Count == 0 ? "" : classes[classes.Count - 1] as string;
            }
        }

        public DirectoryEntry Parent => new DirectoryEntry(this, LdapSession.ParentDN(DistinguishedName));

        public DirectoryEntries Children => new DirectoryEntries(this);

        /// <summary>The object's security descriptor (owner, group and DACL).</summary>
        public ActiveDirectorySecurity ObjectSecurity
        {
            get
            {
                try
                {
                    LdapSession.Result result = Session.Search(DistinguishedName, LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "nTSecurityDescriptor" }, new[] { Controls.SecurityDescriptorFlags(7) }, 0, 0);
                    LdapAttribute attribute = result.Entries.FirstOrDefault()?.getAttribute("nTSecurityDescriptor");
                    if (result.ResultCode != 0 || attribute == null)
                    {
                        throw new LdapException(result.ErrorMessage, result.ResultCode == 0 ? LdapException.INSUFFICIENT_ACCESS_RIGHTS : result.ResultCode, result.ErrorMessage);
                    }
                    return new ActiveDirectorySecurity(Bytes.FromSbytes(attribute.ByteValue), this);
                }
                catch (LdapException ex)
                {
                    throw DirectoryServicesCOMException.From(ex);
                }
            }
        }

        /// <summary>Writes the changed properties (each replaced by its values).</summary>
        public void CommitChanges()
        {
            if (properties == null)
            {
                return;
            }
            var modifications = properties.Changed().Select(p => new LdapModification(LdapModification.REPLACE, LdapValues.ToAttribute(p.PropertyName, p.Cast<object>()))).ToArray();
            if (modifications.Length == 0)
            {
                return;
            }
            try
            {
                Session.Connection.Modify(DistinguishedName, modifications);
            }
            catch (LdapException ex)
            {
                throw DirectoryServicesCOMException.From(ex);
            }
            properties.ClearChanged();
        }

        public static bool Exists(string path)
        {
            using (var entry = new DirectoryEntry(path))
            {
                try
                {
                    return entry.Properties != null;
                }
                catch (DirectoryServicesCOMException ex) when (ex.ExtendedError == LdapException.NO_SUCH_OBJECT)
                {
                    return false;
                }
            }
        }

        public void Close()
        {
            if (session != null)
            {
                session.Dispose();
                session = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Find(string name)
        {
            return Find(name, null);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            // Without a class name, this Find only builds the child's path and binds nothing, so a
            // missing child shows up only when its properties are first read; the real Find binds
            // at once and throws if the object does not exist.
            var child = new DirectoryEntry(parent, name + "," + parent.DistinguishedName);
            if (schemaClassName != null && !string.Equals(child.SchemaClassName, schemaClassName, StringComparison.OrdinalIgnoreCase))
            {
                throw new DirectoryServicesCOMException("There is no such object on the server.", unchecked((int)0x80072030), LdapException.NO_SUCH_OBJECT, null);
            }
            return child;
        }

        public IEnumerator GetEnumerator()
        {
            LdapSession.Result result;
            try
            {
                result = parent.Session.SearchAllPages(parent.DistinguishedName, LdapConnection.SCOPE_ONE, "(objectClass=*)", null, null, 1000, 0, 0);
            }
            catch (LdapException ex)
            {
                throw DirectoryServicesCOMException.From(ex);
            }
            return result.Entries.Select(e => new DirectoryEntry(parent, e.DN, e)).GetEnumerator();
        }
    }

    /// <summary>The properties of a DirectoryEntry, keyed by attribute name (any case).</summary>
    public class PropertyCollection : IDictionary
    {
        private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        internal void Load(LdapEntry loaded)
        {
            values.Clear();
            foreach (LdapAttribute attribute in loaded.getAttributeSet())
            {
                Set(attribute.Name, attribute);
            }
            if (!entry.IsRootDse && !values.ContainsKey("distinguishedName"))
            {
                values["distinguishedName"] = new PropertyValueCollection("distinguishedName", new object[] { loaded.DN });
            }
        }

        internal void Set(string name, LdapAttribute attribute)
        {
            if (attribute == null)
            {
                values.Remove(name);
                return;
            }
            values[attribute.Name] = new PropertyValueCollection(attribute.Name, Bytes.Values(attribute).Select(v => LdapValues.Typed(attribute.Name, v)));
        }

        internal IEnumerable<PropertyValueCollection> Changed() => values.Values.Where(v => v.Changed).ToList();

        internal void ClearChanged()
        {
            foreach (PropertyValueCollection value in values.Values)
            {
                value.Changed = false;
            }
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                if (!values.TryGetValue(propertyName, out PropertyValueCollection collection))
                {
                    collection = new PropertyValueCollection(propertyName, new object[0]);
                    values[propertyName] = collection;
                }
                return collection;
            }
        }

        public bool Contains(string propertyName) => values.TryGetValue(propertyName, out PropertyValueCollection c) && c.Count > 0;

        public int Count => values.Values.Count(v => v.Count > 0);

        public ICollection PropertyNames => values.Where(v => v.Value.Count > 0).Select(v => v.Key).ToList();

        public ICollection Values => values.Values.Where(v => v.Count > 0).ToList();

        object IDictionary.this[object key] { get => this[(string)key]; set => throw new NotSupportedException(); }
        ICollection IDictionary.Keys => PropertyNames;
        bool IDictionary.IsReadOnly => true;
        bool IDictionary.IsFixedSize => true;
        bool IDictionary.Contains(object key) => Contains((string)key);
        void IDictionary.Add(object key, object value) => throw new NotSupportedException();
        void IDictionary.Clear() => throw new NotSupportedException();
        void IDictionary.Remove(object key) => throw new NotSupportedException();
        IDictionaryEnumerator IDictionary.GetEnumerator() => values.Where(v => v.Value.Count > 0).ToDictionary(v => v.Key, v => v.Value).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Values.GetEnumerator();
        object ICollection.SyncRoot => this;
        bool ICollection.IsSynchronized => false;
        void ICollection.CopyTo(Array array, int index) => ((ICollection)Values).CopyTo(array, index);
    }

    public class PropertyValueCollection : CollectionBase
    {
        internal bool Changed;

        internal PropertyValueCollection(string propertyName, IEnumerable<object> initial)
        {
            PropertyName = propertyName;
            foreach (object value in initial)
            {
                InnerList.Add(value);
            }
        }

        public string PropertyName { get; }

        public object this[int index]
        {
            get { return InnerList[index]; }
            set { InnerList[index] = value; Changed = true; }
        }

        /// <summary>Null when empty, the value when single, else an array of the values.</summary>
        public object Value
        {
            get
            {
                if (Count == 0)
                {
                    return null;
                }
                return Count == 1 ? InnerList[0] : InnerList.ToArray();
            }
            set
            {
                InnerList.Clear();
                if (value is object[] many)
                {
                    InnerList.AddRange(many);
                }
                else if (value != null)
                {
                    InnerList.Add(value);
                }
                Changed = true;
            }
        }

        public int Add(object value)
        {
            Changed = true;
            return InnerList.Add(value);
        }

        public void AddRange(object[] value)
        {
            InnerList.AddRange(value);
            Changed = true;
        }

        public bool Contains(object value) => InnerList.Contains(value);

        public int IndexOf(object value) => InnerList.IndexOf(value);

        public void Remove(object value)
        {
            InnerList.Remove(value);
            Changed = true;
        }

        protected override void OnClearComplete()
        {
            Changed = true;
        }
    }

    /// <summary>Searches below a DirectoryEntry.</summary>
    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher() : this(null, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot) : this(searchRoot, null, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter) : this(searchRoot, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad) : this(searchRoot, filter, propertiesToLoad, SearchScope.Subtree) { }
        public DirectorySearcher(string filter) : this(null, filter, null, SearchScope.Subtree) { }
        public DirectorySearcher(string filter, string[] propertiesToLoad) : this(null, filter, propertiesToLoad, SearchScope.Subtree) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            SearchRoot = searchRoot;
            Filter = filter;
            if (propertiesToLoad != null)
            {
                PropertiesToLoad.AddRange(propertiesToLoad);
            }
            SearchScope = scope;
        }

        public DirectoryEntry SearchRoot { get; set; }

        private string filter = "(objectClass=*)";

        public string Filter
        {
            get { return filter; }
            set { filter = string.IsNullOrWhiteSpace(value) ? "(objectClass=*)" : value; }
        }

        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public SearchScope SearchScope { get; set; }
        public int PageSize { get; set; }
        public int SizeLimit { get; set; }
        public TimeSpan ServerTimeLimit { get; set; } = TimeSpan.FromSeconds(-1);
        /// <summary>
        /// ClientTimeout, ReferralChasing and CacheResults are kept on the searcher, but Find never
        /// reads them, whereas the real searcher applies them to the search it runs.
        /// </summary>
        public TimeSpan ClientTimeout { get; set; } = TimeSpan.FromSeconds(-1);
        public ReferralChasingOption ReferralChasing { get; set; } = ReferralChasingOption.External;
        public bool CacheResults { get; set; } = true;

        public SearchResult FindOne()
        {
            using (SearchResultCollection results = Find(1))
            {
                return results.Count == 0 ? null : results[0];
            }
        }

        public SearchResultCollection FindAll()
        {
            return Find(SizeLimit);
        }

        private SearchResultCollection Find(int sizeLimit)
        {
            DirectoryEntry root = SearchRoot ?? new DirectoryEntry();
            string[] attributes = PropertiesToLoad.Count == 0 ? null : PropertiesToLoad.Cast<string>().Concat(new[] { "distinguishedName" }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            int timeLimit = ServerTimeLimit.TotalSeconds > 0 ? (int)ServerTimeLimit.TotalSeconds : 0;
            LdapSession.Result result;
            try
            {
                result = PageSize > 0
                    ? root.Session.SearchAllPages(root.DistinguishedName, (int)SearchScope, Filter, attributes, null, PageSize, sizeLimit, timeLimit)
                    : root.Session.Search(root.DistinguishedName, (int)SearchScope, Filter, attributes, null, sizeLimit, timeLimit);
            }
            catch (LdapException ex)
            {
                throw DirectoryServicesCOMException.From(ex);
            }
            finally
            {
                if (SearchRoot == null)
                {
                    root.Close();
                }
            }
            switch (result.ResultCode)
            {
                case 0:
                case LdapException.SIZE_LIMIT_EXCEEDED:
                case LdapException.TIME_LIMIT_EXCEEDED:
                case LdapException.ADMIN_LIMIT_EXCEEDED:
                case LdapException.REFERRAL:
                    break;
                default:
                    throw DirectoryServicesCOMException.From(new LdapException(result.ErrorMessage, result.ResultCode, result.ErrorMessage, result.MatchedDN));
            }
            return new SearchResultCollection(result.Entries.Select(e => new SearchResult(root, e)).ToList(), PropertiesToLoad.Cast<string>().ToArray());
        }

        public void Dispose() { }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results, string[] propertiesLoaded)
        {
            this.results = results;
            PropertiesLoaded = propertiesLoaded;
        }

        public int Count => results.Count;
        public SearchResult this[int index] => results[index];
        public string[] PropertiesLoaded { get; }
        public IEnumerator GetEnumerator() => results.GetEnumerator();
        public bool Contains(SearchResult result) => results.Contains(result);
        public void Dispose() { }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry root;
        private readonly string distinguishedName;
        private readonly LdapEntry entry;

        internal SearchResult(DirectoryEntry root, LdapEntry entry)
        {
            this.root = root;
            this.entry = entry;
            distinguishedName = entry.DN;
            Path = root.MakePath(entry.DN);
            Properties = new ResultPropertyCollection(entry, Path);
        }

        public string Path { get; }
        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(root, distinguishedName);
        }

        /// <summary>The entry with the properties this search loaded already in its cache.</summary>
        internal DirectoryEntry GetLoadedDirectoryEntry()
        {
            return new DirectoryEntry(root, distinguishedName, entry);
        }
    }

    public class ResultPropertyCollection : IEnumerable
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> values = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection(LdapEntry entry, string path)
        {
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                values[attribute.Name] = new ResultPropertyValueCollection(Bytes.Values(attribute).Select(v => LdapValues.Typed(attribute.Name, v)));
            }
            values["adspath"] = new ResultPropertyValueCollection(new object[] { path });
        }

        public ResultPropertyValueCollection this[string name] => values.TryGetValue(name, out ResultPropertyValueCollection v) ? v : new ResultPropertyValueCollection(new object[0]);
        public bool Contains(string propertyName) => values.ContainsKey(propertyName);
        public int Count => values.Count;
        public ICollection PropertyNames => values.Keys.Select(k => k.ToLowerInvariant()).ToList();
        public ICollection Values => values.Values.ToList();
        public IEnumerator GetEnumerator() => values.Values.GetEnumerator();
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(IEnumerable<object> values)
        {
            foreach (object value in values)
            {
                InnerList.Add(value);
            }
        }

        public object this[int index] => InnerList[index];
        public bool Contains(object value) => InnerList.Contains(value);
        public int IndexOf(object value) => InnerList.IndexOf(value);
        public void CopyTo(object[] values, int index) => InnerList.CopyTo(values, index);
    }

    public sealed class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type, Guid objectType, Guid inheritedObjectType, bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags)
            : base(identity, (int)adRights, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type)
        {
        }

        public ActiveDirectoryRights ActiveDirectoryRights => (ActiveDirectoryRights)AccessMask;
    }

    /// <summary>
    /// A security descriptor read from nTSecurityDescriptor. SIDs of the directory's own accounts
    /// are named from the directory (DOMAIN\sAMAccountName), since this machine can't map them.
    /// </summary>
    public class ActiveDirectorySecurity
    {
        private readonly RawSecurityDescriptor descriptor;
        private readonly DirectoryEntry entry;
        private readonly Dictionary<string, string> names = new Dictionary<string, string>();

        internal ActiveDirectorySecurity(byte[] binaryForm, DirectoryEntry entry)
        {
            descriptor = new RawSecurityDescriptor(binaryForm, 0);
            this.entry = entry;
        }

        public IdentityReference GetOwner(Type targetType)
        {
            // An owner that can't be named comes back as the SID itself, because Translate falls
            // back to it; the real GetOwner asked for NTAccount throws IdentityNotMappedException
            // instead.
            return descriptor.Owner == null ? null : Translate(descriptor.Owner, targetType);
        }

        public AuthorizationRuleCollection GetAccessRules(bool includeExplicit, bool includeInherited, Type targetType)
        {
            var rules = new AuthorizationRuleCollection();
            if (descriptor.DiscretionaryAcl == null)
            {
                return rules;
            }
            foreach (GenericAce ace in descriptor.DiscretionaryAcl)
            {
                bool inherited = (ace.AceFlags & AceFlags.Inherited) != 0;
                if ((inherited && !includeInherited) || (!inherited && !includeExplicit))
                {
                    continue;
                }
                if (ace is ObjectAce objectAce)
                {
                    rules.AddRule(new ActiveDirectoryAccessRule(Translate(objectAce.SecurityIdentifier, targetType), (ActiveDirectoryRights)objectAce.AccessMask,
                        objectAce.AceQualifier == AceQualifier.AccessDenied ? AccessControlType.Deny : AccessControlType.Allow,
                        (objectAce.ObjectAceFlags & ObjectAceFlags.ObjectAceTypePresent) != 0 ? objectAce.ObjectAceType : Guid.Empty,
                        (objectAce.ObjectAceFlags & ObjectAceFlags.InheritedObjectAceTypePresent) != 0 ? objectAce.InheritedObjectAceType : Guid.Empty,
                        inherited, objectAce.InheritanceFlags, objectAce.PropagationFlags));
                }
                else if (ace is CommonAce commonAce)
                {
                    rules.AddRule(new ActiveDirectoryAccessRule(Translate(commonAce.SecurityIdentifier, targetType), (ActiveDirectoryRights)commonAce.AccessMask,
                        commonAce.AceQualifier == AceQualifier.AccessDenied ? AccessControlType.Deny : AccessControlType.Allow,
                        Guid.Empty, Guid.Empty, inherited, commonAce.InheritanceFlags, commonAce.PropagationFlags));
                }
            }
            return rules;
        }

        private IdentityReference Translate(SecurityIdentifier sid, Type targetType)
        {
            if (targetType != typeof(NTAccount))
            {
                return sid;
            }
            string key = sid.Value;
            if (!names.TryGetValue(key, out string name))
            {
                name = null;
                try
                {
                    byte[] binary = new byte[sid.BinaryLength];
                    sid.GetBinaryForm(binary, 0);
                    LdapSession session = entry.Session;
                    string domainDn = session.DefaultNamingContext;
                    LdapSession.Result found = session.Search(domainDn, LdapConnection.SCOPE_SUB, "(objectSid=" + LdapSession.EscapeFilterBytes(binary) + ")", new[] { "sAMAccountName" }, null, 1, 0);
                    LdapAttribute account = found.Entries.FirstOrDefault()?.getAttribute("sAMAccountName");
                    if (account != null)
                    {
                        LdapSession.Result crossRef = session.Search("CN=Partitions," + session.ConfigurationNamingContext, LdapConnection.SCOPE_ONE, "(&(objectClass=crossRef)(nCName=" + LdapSession.EscapeFilterValue(domainDn) + "))", new[] { "nETBIOSName" }, null, 1, 0);
                        string netbios = crossRef.Entries.FirstOrDefault()?.getAttribute("nETBIOSName")?.StringValue;
                        name = (netbios ?? "") + "\\" + account.StringValue;
                    }
                }
                catch (Exception)
                {
                }
                if (name == null)
                {
                    try
                    {
                        name = sid.Translate(typeof(NTAccount)).Value;
                    }
                    catch (Exception)
                    {
                    }
                }
                names[key] = name;
            }
            return name == null ? (IdentityReference)sid : new NTAccount(name);
        }
    }
}
