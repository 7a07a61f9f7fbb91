// Stand-in for System.DirectoryServices.AccountManagement (absent from Mono): principal contexts,
// users, groups and computers found by identity or by example, group membership (tokenGroups,
// recursive members) and the extension attributes, over the DirectoryEntry/DirectorySearcher
// stand-ins in this assembly. Only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using Novell.Directory.Ldap;
using stubs.directoryservices;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// Answers account-management calls from an LDAP directory. PrincipalContext splits
    /// "server[:port]" and binds once in its constructor through LdapSession to learn the default
    /// naming context and connected host; it turns bind failures into PrincipalServerDownException
    /// or PrincipalOperationException. Lookups join the principal type's class filter with an
    /// identity filter and search under the context's container, or the domain DN when there is
    /// none. Create picks the concrete principal class from objectClass when a base type was asked
    /// for. Values set on a principal hide the loaded entry's values, and PrincipalSearcher ANDs
    /// those set values into its filter.
    /// </summary>
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        SimpleBind = 2,
        SecureSocketLayer = 4,
        Signing = 8,
        Sealing = 16,
        ServerBind = 32
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DirectoryObjectClassAttribute : Attribute
    {
        public DirectoryObjectClassAttribute(string objectClass)
        {
            ObjectClass = objectClass;
        }

        public string ObjectClass { get; }
        public ContextType? Context { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class DirectoryRdnPrefixAttribute : Attribute
    {
        public DirectoryRdnPrefixAttribute(string rdnPrefix)
        {
            RdnPrefix = rdnPrefix;
        }

        public string RdnPrefix { get; }
        public ContextType? Context { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class DirectoryPropertyAttribute : Attribute
    {
        public DirectoryPropertyAttribute(string schemaAttributeName)
        {
            SchemaAttributeName = schemaAttributeName;
        }

        public string SchemaAttributeName { get; }
        public ContextType? Context { get; set; }
    }

    public class PrincipalException : Exception
    {
        public PrincipalException() { }
        public PrincipalException(string message) : base(message) { }
        public PrincipalException(string message, Exception inner) : base(message, inner) { }
    }

    public class PrincipalOperationException : PrincipalException
    {
        public PrincipalOperationException(string message) : base(message) { }
        public PrincipalOperationException(string message, Exception inner) : base(message, inner) { }
    }

    public class MultipleMatchesException : PrincipalException
    {
        public MultipleMatchesException(string message) : base(message) { }
    }

    public class PrincipalServerDownException : PrincipalException
    {
        public PrincipalServerDownException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A domain to find principals in: "server[:port]" (default this machine's domain), optional container DN.</summary>
    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) : this(contextType, null, null, ContextOptions.Negotiate, null, null) { }
        public PrincipalContext(ContextType contextType, string name) : this(contextType, name, null, ContextOptions.Negotiate, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string container) : this(contextType, name, container, ContextOptions.Negotiate, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options) : this(contextType, name, container, options, null, null) { }
        public PrincipalContext(ContextType contextType, string name, string userName, string password) : this(contextType, name, null, ContextOptions.Negotiate, userName, password) { }
        public PrincipalContext(ContextType contextType, string name, string container, string userName, string password) : this(contextType, name, container, ContextOptions.Negotiate, userName, password) { }

        /// <summary>
        /// The context type is only stored, so a Machine context is looked up over LDAP like a
        /// Domain one; the real class serves Machine contexts from the local computer's account
        /// store.
        /// </summary>
        public PrincipalContext(ContextType contextType, string name, string container, ContextOptions options, string userName, string password)
        {
            ContextType = contextType;
            Name = name;
            Container = container;
            Options = options;
            UserName = userName;
            Password = password;
            string server = name;
            Port = LdapSession.LdapPort;
            if (!string.IsNullOrEmpty(server) && server.Contains(":") && int.TryParse(server.Substring(server.LastIndexOf(':') + 1), out int port))
            {
                Port = port;
                server = server.Substring(0, server.LastIndexOf(':'));
            }
            Server = LdapSession.ServerFor(server, container);
            try
            {
                using (LdapSession session = LdapSession.Open(Server, Port, userName, password))
                {
                    DomainDN = session.DefaultNamingContext;
                    ConnectedServer = session.RootDseValue("dnsHostName") ?? Server;
                }
            }
            catch (LdapException ex) when (ex.ResultCode == LdapException.CONNECT_ERROR || ex.ResultCode == LdapException.SERVER_DOWN)
            {
                throw new PrincipalServerDownException("The server could not be contacted.", ex);
            }
            catch (LdapException ex)
            {
                throw new PrincipalOperationException(ex.Message, ex);
            }
        }

        internal string Server { get; }
        internal int Port { get; }
        internal string Password { get; }
        internal string DomainDN { get; }

        public ContextType ContextType { get; }
        public string Name { get; }
        public string Container { get; }
        public ContextOptions Options { get; }
        public string UserName { get; }
        public string ConnectedServer { get; }

        internal DirectoryEntry Entry(string distinguishedName)
        {
            return new DirectoryEntry("LDAP://" + Server + (Port == LdapSession.LdapPort ? "" : ":" + Port) + "/" + distinguishedName, UserName, Password);
        }

        internal DirectoryEntry SearchRoot => Entry(string.IsNullOrEmpty(Container) ? DomainDN : Container);

        /// <summary>A simple bind with the name (DOMAIN\user, user@realm or plain) and password.</summary>
        public bool ValidateCredentials(string userName, string password)
        {
            return ValidateCredentials(userName, password, Options);
        }

        /// <summary>
        /// The options argument is not used here, and the bind is made with only server, port, name
        /// and password; the real method binds according to the options, such as Negotiate or
        /// SimpleBind.
        /// </summary>
        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
            {
                return false;
            }
            try
            {
                using (LdapSession.Open(Server, Port, userName, password))
                {
                    return true;
                }
            }
            catch (LdapException ex) when (ex.ResultCode == LdapException.INVALID_CREDENTIALS)
            {
                return false;
            }
            catch (LdapException ex)
            {
                throw new PrincipalOperationException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Does nothing in this stub, since the constructor's session is already closed by its
        /// using block; the real class releases its resources here.
        /// </summary>
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        private DirectoryEntry entry;
        private readonly Dictionary<string, object[]> set = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);

        public PrincipalContext Context { get; private set; }
        public ContextType ContextType => Context.ContextType;

        protected Principal() { }

        internal void Init(PrincipalContext context, DirectoryEntry loaded)
        {
            Context = context;
            entry = loaded;
        }

        internal void InitNew(PrincipalContext context)
        {
            Context = context;
        }

        internal bool IsNew => entry == null;

        internal object[] Values(string attribute)
        {
            if (set.TryGetValue(attribute, out object[] values))
            {
                return values;
            }
            if (entry == null || !entry.Properties.Contains(attribute))
            {
                return new object[0];
            }
            return entry.Properties[attribute].Cast<object>().ToArray();
        }

        internal object Value(string attribute) => Values(attribute).FirstOrDefault();

        internal string Text(string attribute) => Value(attribute) as string;

        internal void Set(string attribute, object value)
        {
            set[attribute] = value == null ? new object[0] : value is object[] many ? many : new[] { value };
        }

        internal IEnumerable<KeyValuePair<string, object[]>> SetValues => set;

        public string Name { get => Text("name"); set => Set("name", value); }
        public string SamAccountName { get => Text("sAMAccountName"); set => Set("sAMAccountName", value); }
        public string DisplayName { get => Text("displayName"); set => Set("displayName", value); }
        public string Description { get => Text("description"); set => Set("description", value); }
        public string UserPrincipalName { get => Text("userPrincipalName"); set => Set("userPrincipalName", value); }
        public string DistinguishedName => entry == null ? null : Text("distinguishedName");
        public string StructuralObjectClass => entry == null ? null : entry.SchemaClassName;

        public Guid? Guid => Value("objectGUID") is byte[] bytes && bytes.Length == 16 ? new Guid(bytes) : (Guid?)null;

        public SecurityIdentifier Sid => Value("objectSid") is byte[] bytes ? new SecurityIdentifier(bytes, 0) : null;

        public object GetUnderlyingObject()
        {
            if (entry == null)
            {
                throw new InvalidOperationException("The principal has not been persisted.");
            }
            return entry;
        }

        public Type GetUnderlyingObjectType() => typeof(DirectoryEntry);

        protected object[] ExtensionGet(string attribute) => Values(attribute);

        protected void ExtensionSet(string attribute, object value) => Set(attribute, value);

        /// <summary>The groups this principal is directly a member of (memberOf).</summary>
        public PrincipalSearchResult<Principal> GetGroups()
        {
            var groups = new List<Principal>();
            foreach (object dn in Values("memberOf"))
            {
                Principal group = Find(Context, typeof(GroupPrincipal), "(distinguishedName=" + LdapSession.EscapeFilterValue((string)dn) + ")");
                if (group != null)
                {
                    groups.Add(group);
                }
            }
            return new PrincipalSearchResult<Principal>(groups);
        }

        public static Principal FindByIdentity(PrincipalContext context, string identityValue) => FindByIdentityWithType(context, typeof(Principal), identityValue);

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) => FindByIdentityWithType(context, typeof(Principal), identityType, identityValue);

        /// <summary>Tries the identity as each kind in turn, as Windows does for an untyped identity.</summary>
        protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, string identityValue)
        {
            string filter = "(|" + string.Concat(Enum.GetValues(typeof(IdentityType)).Cast<IdentityType>()
                .Select(t => IdentityFilter(t, identityValue)).Where(f => f != null)) + ")";
            return Find(context, principalType, filter);
        }

        protected static Principal FindByIdentityWithType(PrincipalContext context, Type principalType, IdentityType identityType, string identityValue)
        {
            string filter = IdentityFilter(identityType, identityValue);
            if (filter == null)
            {
                throw new FormatException(string.Format("The identity '{0}' is not a valid {1}.", identityValue, identityType));
            }
            return Find(context, principalType, filter);
        }

        private static string IdentityFilter(IdentityType identityType, string identityValue)
        {
            switch (identityType)
            {
                case IdentityType.SamAccountName:
                    int slash = identityValue.IndexOf('\\');
                    return "(sAMAccountName=" + LdapSession.EscapeFilterValue(slash >= 0 ? identityValue.Substring(slash + 1) : identityValue) + ")";
                case IdentityType.Name:
                    return "(name=" + LdapSession.EscapeFilterValue(identityValue) + ")";
                case IdentityType.UserPrincipalName:
                    return "(userPrincipalName=" + LdapSession.EscapeFilterValue(identityValue) + ")";
                case IdentityType.DistinguishedName:
                    return "(distinguishedName=" + LdapSession.EscapeFilterValue(identityValue) + ")";
                case IdentityType.Sid:
                    try
                    {
                        var sid = new SecurityIdentifier(identityValue);
                        var bytes = new byte[sid.BinaryLength];
                        sid.GetBinaryForm(bytes, 0);
                        return "(objectSid=" + LdapSession.EscapeFilterBytes(bytes) + ")";
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                case IdentityType.Guid:
                    return System.Guid.TryParse(identityValue, out Guid guid) ? "(objectGUID=" + LdapSession.EscapeFilterBytes(guid.ToByteArray()) + ")" : null;
                default:
                    return null;
            }
        }

        internal static Principal Find(PrincipalContext context, Type principalType, string identityFilter)
        {
            using (var searcher = new DirectorySearcher(context.SearchRoot, "(&" + ClassFilter(principalType) + identityFilter + ")"))
            {
                searcher.SizeLimit = 2;
                SearchResultCollection results = searcher.FindAll();
                if (results.Count > 1)
                {
                    throw new MultipleMatchesException("Multiple principals contain a matching Identity.");
                }
                return results.Count == 0 ? null : Create(context, principalType, results[0].GetLoadedDirectoryEntry());
            }
        }

        /// <summary>The object class the type stands for: its [DirectoryObjectClass], else its base's.</summary>
        internal static string ClassFilter(Type principalType)
        {
            for (Type type = principalType; type != null; type = type.BaseType)
            {
                var attribute = type.GetCustomAttributes(typeof(DirectoryObjectClassAttribute), false).Cast<DirectoryObjectClassAttribute>().FirstOrDefault();
                if (attribute != null)
                {
                    return "(objectClass=" + attribute.ObjectClass + ")";
                }
                if (type == typeof(ComputerPrincipal))
                {
                    return "(objectClass=computer)";
                }
                if (type == typeof(UserPrincipal))
                {
                    return "(&(objectCategory=person)(objectClass=user))";
                }
                if (type == typeof(GroupPrincipal))
                {
                    return "(objectClass=group)";
                }
            }
            return "(|(objectClass=user)(objectClass=group))";
        }

        /// <summary>A principal of the requested type, or for the base types the one the object class names.</summary>
        internal static Principal Create(PrincipalContext context, Type principalType, DirectoryEntry loaded)
        {
            Type type = principalType;
            if (type == typeof(Principal) || type == typeof(AuthenticablePrincipal))
            {
                var classes = loaded.Properties["objectClass"].Cast<object>().Select(o => o.ToString()).ToList();
                type = classes.Contains("computer", StringComparer.OrdinalIgnoreCase) ? typeof(ComputerPrincipal)
                    : classes.Contains("group", StringComparer.OrdinalIgnoreCase) ? typeof(GroupPrincipal) : typeof(UserPrincipal);
            }
            Principal principal = (Principal)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { context }, null);
            principal.Init(context, loaded);
            return principal;
        }

        public override string ToString() => Name;

        public void Dispose()
        {
            entry?.Dispose();
        }
    }

    public class AuthenticablePrincipal : Principal
    {
        protected internal AuthenticablePrincipal(PrincipalContext context)
        {
            InitNew(context);
        }

        public bool? Enabled
        {
            get
            {
                if (IsNew)
                {
                    return null;
                }
                return !(Value("userAccountControl") is int control) || (control & 2) == 0;
            }
        }

        public DateTime? AccountLockoutTime => FileTime("lockoutTime");
        public DateTime? LastLogon => FileTime("lastLogonTimestamp") ?? FileTime("lastLogon");
        public DateTime? LastPasswordSet => FileTime("pwdLastSet");
        public DateTime? AccountExpirationDate => FileTime("accountExpires");
        public int BadLogonCount => Value("badPwdCount") is int count ? count : 0;

        private DateTime? FileTime(string attribute)
        {
            object value = Value(attribute);
            long ticks = value is long l ? l : value is string s && long.TryParse(s, out long p) ? p : 0;
            if (ticks <= 0 || ticks == long.MaxValue)
            {
                return null;
            }
            return DateTime.FromFileTimeUtc(ticks);
        }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context) : base(context) { }

        public string EmailAddress { get => Text("mail"); set => Set("mail", value); }
        public string GivenName { get => Text("givenName"); set => Set("givenName", value); }
        public string Surname { get => Text("sn"); set => Set("sn", value); }

        public static new UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (UserPrincipal)FindByIdentityWithType(context, typeof(UserPrincipal), identityValue);
        }

        public static new UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (UserPrincipal)FindByIdentityWithType(context, typeof(UserPrincipal), identityType, identityValue);
        }

        /// <summary>Security groups the user belongs to, nested included (the tokenGroups SIDs).</summary>
        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            var entry = (DirectoryEntry)GetUnderlyingObject();
            entry.RefreshCache(new[] { "tokenGroups" });
            var groups = new List<Principal>();
            foreach (object sid in entry.Properties["tokenGroups"])
            {
                Principal group = Find(Context, typeof(GroupPrincipal), "(objectSid=" + LdapSession.EscapeFilterBytes((byte[])sid) + ")");
                if (group != null)
                {
                    groups.Add(group);
                }
            }
            return new PrincipalSearchResult<Principal>(groups);
        }
    }

    public class ComputerPrincipal : AuthenticablePrincipal
    {
        public ComputerPrincipal(PrincipalContext context) : base(context) { }

        public IList<string> ServicePrincipalNames => Values("servicePrincipalName").Cast<string>().ToList();

        public static new ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (ComputerPrincipal)FindByIdentityWithType(context, typeof(ComputerPrincipal), identityValue);
        }

        public static new ComputerPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (ComputerPrincipal)FindByIdentityWithType(context, typeof(ComputerPrincipal), identityType, identityValue);
        }
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context)
        {
            InitNew(context);
        }

        public GroupPrincipal(PrincipalContext context, string samAccountName) : this(context)
        {
            SamAccountName = samAccountName;
        }

        public bool? IsSecurityGroup => IsNew ? (bool?)null : Value("groupType") is int type && (type & unchecked((int)0x80000000)) != 0;

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (GroupPrincipal)FindByIdentityWithType(context, typeof(GroupPrincipal), identityValue);
        }

        public static new GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            return (GroupPrincipal)FindByIdentityWithType(context, typeof(GroupPrincipal), identityType, identityValue);
        }

        public PrincipalSearchResult<Principal> GetMembers() => GetMembers(false);

        /// <summary>The members; recursive gives the non-group members of nested groups instead of the groups.</summary>
        public PrincipalSearchResult<Principal> GetMembers(bool recursive)
        {
            var members = new List<Principal>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Collect(DistinguishedName, recursive, members, seen);
            return new PrincipalSearchResult<Principal>(members);
        }

        private void Collect(string groupDn, bool recursive, List<Principal> members, HashSet<string> seen)
        {
            using (var searcher = new DirectorySearcher(Context.SearchRoot, "(memberOf=" + LdapSession.EscapeFilterValue(groupDn) + ")"))
            {
                searcher.PageSize = 1000;
                foreach (SearchResult result in searcher.FindAll())
                {
                    string dn = (string)result.Properties["distinguishedName"][0];
                    if (!seen.Add(dn))
                    {
                        continue;
                    }
                    bool isGroup = result.Properties["objectClass"].Cast<object>().Any(c => string.Equals((string)c, "group", StringComparison.OrdinalIgnoreCase));
                    if (isGroup && recursive)
                    {
                        Collect(dn, true, members, seen);
                    }
                    else
                    {
                        members.Add(Create(Context, typeof(Principal), result.GetLoadedDirectoryEntry()));
                    }
                }
            }
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator() => results.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => results.GetEnumerator();

        public void Dispose()
        {
            foreach (T result in results)
            {
                (result as IDisposable)?.Dispose();
            }
        }
    }

    /// <summary>Query by example: the attributes set on the filter principal ('*' matches any text).</summary>
    public class PrincipalSearcher : IDisposable
    {
        private DirectorySearcher searcher;

        public PrincipalSearcher() { }

        public PrincipalSearcher(Principal queryFilter)
        {
            QueryFilter = queryFilter;
        }

        private Principal queryFilter;

        public Principal QueryFilter
        {
            get { return queryFilter; }
            set
            {
                queryFilter = value;
                searcher = null;
            }
        }

        public object GetUnderlyingSearcher()
        {
            if (searcher == null)
            {
                string filter = Principal.ClassFilter(QueryFilter.GetType()) + string.Concat(QueryFilter.SetValues.Where(v => v.Value.Length > 0)
                    .Select(v => "(" + v.Key + "=" + LdapSession.EscapeFilterValue(Convert.ToString(v.Value[0], System.Globalization.CultureInfo.InvariantCulture)) + ")"));
                searcher = new DirectorySearcher(QueryFilter.Context.SearchRoot, "(&" + filter + ")") { PageSize = 1000 };
            }
            return searcher;
        }

        public Type GetUnderlyingSearcherType() => typeof(DirectorySearcher);

        public PrincipalSearchResult<Principal> FindAll()
        {
            var found = ((DirectorySearcher)GetUnderlyingSearcher()).FindAll();
            return new PrincipalSearchResult<Principal>(found.Cast<SearchResult>().Select(r => Principal.Create(QueryFilter.Context, QueryFilter.GetType(), r.GetLoadedDirectoryEntry())).ToList());
        }

        public Principal FindOne() => FindAll().FirstOrDefault();

        public void Dispose() { }
    }
}
