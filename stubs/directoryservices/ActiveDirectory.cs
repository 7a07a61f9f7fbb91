// Stand-in for System.DirectoryServices.ActiveDirectory (Mono's copy throws
// NotImplementedException): forest, domains, domain controllers, trusts, schema and site, answered
// from the directory itself (rootDSE, CN=Partitions crossRef objects, CN=Sites server objects,
// trustedDomain objects, the schema partition). This machine's domain is the directory it serves
// or reaches on localhost. Only the members the project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Novell.Directory.Ldap;
using stubs.directoryservices;

namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// Answers Active Directory topology calls with LDAP reads of the directory itself.
    /// DirectoryContext.Open binds to the named server, or LdapSession.DefaultServer when no name
    /// is given. Lookup.Failure maps errors to ActiveDirectoryObjectNotFoundException for an
    /// unreachable server and to ActiveDirectoryOperationException otherwise, with an HResult.
    /// Domains come from crossRef objects under CN=Partitions. Controllers come from nTDSDSA
    /// objects under CN=Sites and their parent server objects, and trusts from trustedDomain
    /// objects classed by trustAttributes and trustType. Forest, Domain and DomainController keep
    /// their DirectoryContext and open a new session for each query.
    /// </summary>
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1,
        DirectoryServer = 2,
        ConfigurationSet = 3,
        ApplicationPartition = 4
    }

    public enum TrustType
    {
        TreeRoot = 0,
        ParentChild = 1,
        CrossLink = 2,
        External = 3,
        Forest = 4,
        Kerberos = 5,
        Unknown = 6
    }

    public enum TrustDirection
    {
        Inbound = 1,
        Outbound = 2,
        Bidirectional = 3
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException() { }
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
        public ActiveDirectoryObjectNotFoundException(string message, Exception inner) : base(message, inner) { }
        public ActiveDirectoryObjectNotFoundException(string message, Type type, string name) : base(message)
        {
            Type = type;
            Name = name;
        }

        internal ActiveDirectoryObjectNotFoundException(string message, Type type, string name, int hresult) : this(message, type, name)
        {
            HResult = hresult;
        }

        public Type Type { get; }
        public string Name { get; }
    }

    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException() { }
        public ActiveDirectoryOperationException(string message) : base(message) { }
        public ActiveDirectoryOperationException(string message, Exception inner) : base(message, inner) { }
        public ActiveDirectoryOperationException(string message, Exception inner, int errorCode) : base(message, inner)
        {
            ErrorCode = errorCode;
            HResult = errorCode;
        }

        public int ErrorCode { get; }
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType) : this(contextType, null, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string name) : this(contextType, name, null, null) { }
        public DirectoryContext(DirectoryContextType contextType, string username, string password) : this(contextType, null, username, password) { }

        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            ContextType = contextType;
            Name = name;
            UserName = username;
            Password = password;
        }

        public DirectoryContextType ContextType { get; }
        public string Name { get; }
        public string UserName { get; }
        internal string Password { get; }

        /// <summary>Binds to the server the context names (a domain resolves to its DCs by DNS).</summary>
        internal LdapSession Open(int port = LdapSession.LdapPort)
        {
            string server = string.IsNullOrWhiteSpace(Name) ? LdapSession.DefaultServer : Name;
            try
            {
                LdapSession session = LdapSession.Open(server, port, UserName, Password);
                return session;
            }
            catch (LdapException ex)
            {
                throw Lookup.Failure(ex, Name);
            }
        }

        internal DirectoryContext For(DirectoryContextType type, string name) => new DirectoryContext(type, name, UserName, Password);
    }

    internal static class Lookup
    {
        public static Exception Failure(LdapException ex, string name)
        {
            if (ex.ResultCode == LdapException.CONNECT_ERROR || ex.ResultCode == LdapException.SERVER_DOWN)
            {
                return new ActiveDirectoryObjectNotFoundException(string.Format("The specified domain or server '{0}' could not be contacted.", name ?? "localhost"), typeof(Domain), name, unchecked((int)0x8007203A));
            }
            return new ActiveDirectoryOperationException(ex.Message, ex, ex.ResultCode == LdapException.INVALID_CREDENTIALS ? unchecked((int)0x8007052E) : unchecked((int)(0x80072000 + ex.ResultCode)));
        }

        public static List<LdapEntry> Search(DirectoryContext context, Func<LdapSession, string> baseDn, int scope, string filter, params string[] attributes)
        {
            using (LdapSession session = context.Open())
            {
                try
                {
                    LdapSession.Result result = session.SearchAllPages(baseDn(session), scope, filter, attributes, null, 1000, 0, 0);
                    return result.Entries;
                }
                catch (LdapException ex)
                {
                    throw Failure(ex, context.Name);
                }
            }
        }

        public static string Value(LdapEntry entry, string name) => entry.getAttribute(name)?.StringValue;

        /// <summary>The crossRef objects of the forest's domains.</summary>
        public static List<LdapEntry> DomainCrossRefs(DirectoryContext context)
        {
            return Search(context, s => "CN=Partitions," + s.ConfigurationNamingContext, LdapConnection.SCOPE_ONE,
                "(&(objectClass=crossRef)(systemFlags:1.2.840.113556.1.4.803:=2))", "dnsRoot", "nCName", "nETBIOSName");
        }

        /// <summary>trustedDomain objects held in a domain's CN=System container.</summary>
        public static TrustRelationshipInformationCollection Trusts(DirectoryContext context, string sourceName, string domainDn, bool forestOnly)
        {
            var trusts = new TrustRelationshipInformationCollection();
            foreach (LdapEntry entry in Search(context, s => "CN=System," + (domainDn ?? s.DefaultNamingContext), LdapConnection.SCOPE_ONE,
                "(objectClass=trustedDomain)", "trustPartner", "trustDirection", "trustType", "trustAttributes"))
            {
                int.TryParse(Value(entry, "trustAttributes"), out int attributes);
                int.TryParse(Value(entry, "trustType"), out int type);
                int.TryParse(Value(entry, "trustDirection"), out int direction);
                string target = Value(entry, "trustPartner");
                TrustType trustType;
                if ((attributes & 0x8) != 0)
                {
                    trustType = TrustType.Forest;
                }
                else if ((attributes & 0x20) != 0)
                {
                    trustType = target.EndsWith("." + sourceName, StringComparison.OrdinalIgnoreCase) || sourceName.EndsWith("." + target, StringComparison.OrdinalIgnoreCase)
                        ? TrustType.ParentChild : TrustType.TreeRoot;
                }
                else if (type == 3)
                {
                    trustType = TrustType.Kerberos;
                }
                else
                {
                    trustType = TrustType.External;
                }
                if (forestOnly && trustType != TrustType.Forest)
                {
                    continue;
                }
                trusts.Add(new TrustRelationshipInformation(sourceName, target, trustType, (TrustDirection)direction));
            }
            return trusts;
        }
    }

    public class Forest : IDisposable
    {
        private readonly DirectoryContext context;

        private Forest(DirectoryContext context, string name)
        {
            this.context = context;
            Name = name;
        }

        public string Name { get; }

        public static Forest GetCurrentForest() => GetForest(new DirectoryContext(DirectoryContextType.Forest));

        /// <summary>
        /// The context type is not checked here; the real method accepts only Forest or
        /// DirectoryServer contexts and throws ArgumentException for any other.
        /// </summary>
        public static Forest GetForest(DirectoryContext context)
        {
            using (LdapSession session = context.Open())
            {
                try
                {
                    return new Forest(context, LdapSession.DnsNameFromDN(session.RootDomainNamingContext));
                }
                catch (LdapException ex)
                {
                    throw Lookup.Failure(ex, context.Name);
                }
            }
        }

        public Domain RootDomain => Domain.GetDomain(context.For(DirectoryContextType.Domain, Name));

        public DomainCollection Domains
        {
            get
            {
                var domains = new DomainCollection();
                foreach (LdapEntry crossRef in Lookup.DomainCrossRefs(context).OrderBy(e => Lookup.Value(e, "dnsRoot").Length))
                {
                    domains.Add(new Domain(context.For(DirectoryContextType.Domain, Lookup.Value(crossRef, "dnsRoot")), Lookup.Value(crossRef, "dnsRoot"), Lookup.Value(crossRef, "nCName")));
                }
                return domains;
            }
        }

        public GlobalCatalogCollection GlobalCatalogs
        {
            get
            {
                var catalogs = new GlobalCatalogCollection();
                foreach (DomainController dc in DomainController.Find(context, null).Where(d => d.IsGlobalCatalog()))
                {
                    catalogs.Add(new GlobalCatalog(dc));
                }
                return catalogs;
            }
        }

        public GlobalCatalog FindGlobalCatalog()
        {
            GlobalCatalog gc = GlobalCatalogs.Cast<GlobalCatalog>().FirstOrDefault();
            if (gc == null)
            {
                throw new ActiveDirectoryObjectNotFoundException("A global catalog server could not be found in the forest.", typeof(GlobalCatalog), null);
            }
            return gc;
        }

        public GlobalCatalog FindGlobalCatalog(string siteName)
        {
            GlobalCatalog gc = GlobalCatalogs.Cast<GlobalCatalog>().FirstOrDefault(g => string.Equals(g.SiteName, siteName, StringComparison.OrdinalIgnoreCase));
            if (gc == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(string.Format("A global catalog server could not be found in site '{0}'.", siteName), typeof(GlobalCatalog), null);
            }
            return gc;
        }

        /// <summary>The forest trusts (held by the forest root domain).</summary>
        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            return Lookup.Trusts(context, Name, LdapSession.DNFromDnsName(Name), true);
        }

        public ActiveDirectorySchema Schema => ActiveDirectorySchema.GetSchema(context);

        public override string ToString() => Name;

        public void Dispose() { }
    }

    public class Domain : IDisposable
    {
        private readonly DirectoryContext context;
        private readonly string distinguishedName;

        internal Domain(DirectoryContext context, string name, string distinguishedName)
        {
            this.context = context;
            Name = name;
            this.distinguishedName = distinguishedName;
        }

        public string Name { get; }

        /// <summary>The domain this machine belongs to: the one its local directory serves.</summary>
        public static Domain GetComputerDomain()
        {
            try
            {
                return GetDomain(new DirectoryContext(DirectoryContextType.Domain));
            }
            catch (ActiveDirectoryObjectNotFoundException ex)
            {
                throw new ActiveDirectoryObjectNotFoundException("The local computer is not joined to a domain or the domain cannot be contacted.", ex);
            }
        }

        /// <summary>
        /// Returns the computer's domain in this stub; the real GetCurrentDomain gives the domain
        /// of the current user's credentials, which can differ from the computer's domain.
        /// </summary>
        public static Domain GetCurrentDomain() => GetComputerDomain();

        /// <summary>
        /// The context type is not checked here; the real method accepts only Domain or
        /// DirectoryServer contexts and throws ArgumentException for any other.
        /// </summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            using (LdapSession session = context.Open())
            {
                try
                {
                    string dn = session.DefaultNamingContext;
                    if (dn == null)
                    {
                        throw new ActiveDirectoryObjectNotFoundException(string.Format("The domain '{0}' could not be found.", context.Name), typeof(Domain), context.Name);
                    }
                    string name = LdapSession.DnsNameFromDN(dn);
                    return new Domain(context.ContextType == DirectoryContextType.Domain && !string.IsNullOrWhiteSpace(context.Name) ? context : context.For(DirectoryContextType.Domain, name), name, dn);
                }
                catch (LdapException ex)
                {
                    throw Lookup.Failure(ex, context.Name);
                }
            }
        }

        public Forest Forest => Forest.GetForest(context.For(DirectoryContextType.Forest, Name));

        public Domain Parent
        {
            get
            {
                int dot = Name.IndexOf('.');
                string parentName = dot < 0 ? null : Name.Substring(dot + 1);
                LdapEntry crossRef = Lookup.DomainCrossRefs(context).FirstOrDefault(e => string.Equals(Lookup.Value(e, "dnsRoot"), parentName, StringComparison.OrdinalIgnoreCase));
                return crossRef == null ? null : new Domain(context.For(DirectoryContextType.Domain, parentName), parentName, Lookup.Value(crossRef, "nCName"));
            }
        }

        public DomainCollection Children
        {
            get
            {
                var children = new DomainCollection();
                foreach (LdapEntry crossRef in Lookup.DomainCrossRefs(context))
                {
                    string child = Lookup.Value(crossRef, "dnsRoot");
                    if (child.EndsWith("." + Name, StringComparison.OrdinalIgnoreCase) && child.Substring(0, child.Length - Name.Length - 1).IndexOf('.') < 0)
                    {
                        children.Add(new Domain(context.For(DirectoryContextType.Domain, child), child, Lookup.Value(crossRef, "nCName")));
                    }
                }
                return children;
            }
        }

        public DomainControllerCollection DomainControllers
        {
            get
            {
                var controllers = new DomainControllerCollection();
                foreach (DomainController dc in DomainController.Find(context, distinguishedName))
                {
                    controllers.Add(dc);
                }
                return controllers;
            }
        }

        public DomainController FindDomainController()
        {
            DomainController dc = DomainController.Find(context, distinguishedName).FirstOrDefault();
            if (dc == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(string.Format("A domain controller for '{0}' could not be found.", Name), typeof(DomainController), Name);
            }
            return dc;
        }

        public DomainController FindDomainController(string siteName)
        {
            DomainController dc = DomainController.Find(context, distinguishedName).FirstOrDefault(d => string.Equals(d.SiteName, siteName, StringComparison.OrdinalIgnoreCase));
            if (dc == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(string.Format("A domain controller for '{0}' could not be found in site '{1}'.", Name, siteName), typeof(DomainController), Name);
            }
            return dc;
        }

        public TrustRelationshipInformationCollection GetAllTrustRelationships()
        {
            return Lookup.Trusts(context, Name, distinguishedName, false);
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + Name + "/" + distinguishedName, context.UserName, context.Password);
        }

        public override string ToString() => Name;

        public void Dispose() { }
    }

    public class DomainController : IDisposable
    {
        private readonly DirectoryContext context;

        internal DomainController(DirectoryContext context, string name, string siteName, string domainName, bool globalCatalog)
        {
            this.context = context;
            Name = name;
            SiteName = siteName;
            DomainName = domainName;
            isGlobalCatalog = globalCatalog;
        }

        private readonly bool isGlobalCatalog;
        internal readonly string DomainName;

        public string Name { get; }
        public string SiteName { get; }

        public string IPAddress
        {
            get
            {
                try
                {
                    return Dns.GetHostAddresses(Name).FirstOrDefault()?.ToString();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public Domain Domain => Domain.GetDomain(context.For(DirectoryContextType.Domain, DomainName));
        public Forest Forest => Forest.GetForest(context.For(DirectoryContextType.Forest, DomainName));

        public bool IsGlobalCatalog() => isGlobalCatalog;

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + Name + "/" + LdapSession.DNFromDnsName(DomainName), context.UserName, context.Password);
        }

        /// <summary>
        /// The DCs of a domain (or of the forest when no domain DN): nTDSDSA objects under CN=Sites
        /// holding the domain, named by their server object's dNSHostName.
        /// </summary>
        internal static List<DomainController> Find(DirectoryContext context, string domainDn)
        {
            var controllers = new List<DomainController>();
            using (LdapSession session = context.Open())
            {
                try
                {
                    string sites = "CN=Sites," + session.ConfigurationNamingContext;
                    string filter = domainDn == null ? "(objectClass=nTDSDSA)"
                        : "(&(objectClass=nTDSDSA)(|(msDS-HasDomainNCs=" + LdapSession.EscapeFilterValue(domainDn) + ")(hasMasterNCs=" + LdapSession.EscapeFilterValue(domainDn) + ")))";
                    foreach (LdapEntry dsa in session.SearchAllPages(sites, LdapConnection.SCOPE_SUB, filter, new[] { "options", "msDS-HasDomainNCs" }, null, 1000, 0, 0).Entries)
                    {
                        string serverDn = LdapSession.ParentDN(dsa.DN);
                        LdapEntry server = session.ReadEntry(serverDn, new[] { "dNSHostName" });
                        string hostName = server == null ? null : Lookup.Value(server, "dNSHostName");
                        if (string.IsNullOrEmpty(hostName))
                        {
                            continue;
                        }
                        var parts = LdapSession.SplitDN(serverDn);
                        string site = parts.Count > 2 ? parts[2].Substring(parts[2].IndexOf('=') + 1) : null;
                        int.TryParse(Lookup.Value(dsa, "options"), out int options);
                        string domain = LdapSession.DnsNameFromDN(domainDn ?? Lookup.Value(dsa, "msDS-HasDomainNCs") ?? session.DefaultNamingContext);
                        controllers.Add(new DomainController(context.For(DirectoryContextType.DirectoryServer, hostName), hostName, site, domain, (options & 1) != 0));
                    }
                }
                catch (LdapException ex)
                {
                    throw Lookup.Failure(ex, context.Name);
                }
            }
            return controllers;
        }

        public override string ToString() => Name;

        public void Dispose() { }
    }

    public class GlobalCatalog : DomainController
    {
        internal GlobalCatalog(DomainController dc) : base(new DirectoryContext(DirectoryContextType.DirectoryServer, dc.Name), dc.Name, dc.SiteName, dc.DomainName, true) { }
    }

    public class ActiveDirectorySite : IDisposable
    {
        private ActiveDirectorySite(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The site of this machine's domain controller (its server object's site).</summary>
        public static ActiveDirectorySite GetComputerSite()
        {
            var context = new DirectoryContext(DirectoryContextType.Domain);
            using (LdapSession session = context.Open())
            {
                try
                {
                    var parts = LdapSession.SplitDN(session.RootDseValue("serverName") ?? "");
                    if (parts.Count < 3)
                    {
                        throw new ActiveDirectoryObjectNotFoundException("The computer's site could not be found.", typeof(ActiveDirectorySite), null);
                    }
                    return new ActiveDirectorySite(parts[2].Substring(parts[2].IndexOf('=') + 1));
                }
                catch (LdapException ex)
                {
                    throw Lookup.Failure(ex, context.Name);
                }
            }
        }

        public override string ToString() => Name;

        public void Dispose() { }
    }

    public class TrustRelationshipInformation
    {
        internal TrustRelationshipInformation(string sourceName, string targetName, TrustType trustType, TrustDirection trustDirection)
        {
            SourceName = sourceName;
            TargetName = targetName;
            TrustType = trustType;
            TrustDirection = trustDirection;
        }

        public string SourceName { get; }
        public string TargetName { get; }
        public TrustType TrustType { get; }
        public TrustDirection TrustDirection { get; }
    }

    public class TrustRelationshipInformationCollection : ReadOnlyCollectionBase
    {
        internal void Add(TrustRelationshipInformation trust) => InnerList.Add(trust);
        public TrustRelationshipInformation this[int index] => (TrustRelationshipInformation)InnerList[index];
    }

    public class DomainCollection : ReadOnlyCollectionBase
    {
        internal void Add(Domain domain) => InnerList.Add(domain);
        public Domain this[int index] => (Domain)InnerList[index];
    }

    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        internal void Add(DomainController dc) => InnerList.Add(dc);
        public DomainController this[int index] => (DomainController)InnerList[index];
    }

    public class GlobalCatalogCollection : ReadOnlyCollectionBase
    {
        internal void Add(GlobalCatalog gc) => InnerList.Add(gc);
        public GlobalCatalog this[int index] => (GlobalCatalog)InnerList[index];
    }

    public class ActiveDirectorySchema : IDisposable
    {
        private readonly DirectoryContext context;

        private ActiveDirectorySchema(DirectoryContext context)
        {
            this.context = context;
        }

        public static ActiveDirectorySchema GetCurrentSchema() => GetSchema(new DirectoryContext(DirectoryContextType.Forest));

        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            using (context.Open())
            {
                return new ActiveDirectorySchema(context);
            }
        }

        public ActiveDirectorySchemaProperty FindProperty(string ldapDisplayName)
        {
            LdapEntry entry = Lookup.Search(context, s => s.SchemaNamingContext, LdapConnection.SCOPE_ONE,
                "(&(objectClass=attributeSchema)(lDAPDisplayName=" + LdapSession.EscapeFilterValue(ldapDisplayName) + "))", "lDAPDisplayName", "schemaIDGUID", "attributeID", "cn").FirstOrDefault();
            if (entry == null)
            {
                throw new ActiveDirectoryObjectNotFoundException(string.Format("The property '{0}' was not found in the schema.", ldapDisplayName), typeof(ActiveDirectorySchemaProperty), ldapDisplayName);
            }
            return new ActiveDirectorySchemaProperty(Lookup.Value(entry, "lDAPDisplayName"), Lookup.Value(entry, "cn"), Lookup.Value(entry, "attributeID"),
                new Guid(Bytes.FromSbytes(entry.getAttribute("schemaIDGUID").ByteValue)));
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            using (LdapSession session = context.Open())
            {
                string server = string.IsNullOrWhiteSpace(context.Name) ? LdapSession.DefaultServer : context.Name;
                return new DirectoryEntry("LDAP://" + server + "/" + session.SchemaNamingContext, context.UserName, context.Password);
            }
        }

        public void Dispose() { }
    }

    public class ActiveDirectorySchemaProperty : IDisposable
    {
        internal ActiveDirectorySchemaProperty(string name, string commonName, string oid, Guid schemaGuid)
        {
            Name = name;
            CommonName = commonName;
            Oid = oid;
            SchemaGuid = schemaGuid;
        }

        public string Name { get; }
        public string CommonName { get; }
        public string Oid { get; }
        public Guid SchemaGuid { get; }

        public override string ToString() => Name;

        public void Dispose() { }
    }
}
