// Stand-in for the Windows directory client (what Mono lacks or leaves unimplemented): the shared
// plumbing of the System.DirectoryServices* stand-in types in this assembly. Opens and binds LDAP
// connections through Mono's Novell.Directory.Ldap, reads the rootDSE, searches with controls and
// turns attribute bytes into the value types Windows' client hands out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using Novell.Directory.Ldap;

namespace stubs.directoryservices
{
    internal sealed class LdapSession : IDisposable
    {
        public const int LdapPort = 389;
        public const int GlobalCatalogPort = 3268;
        public const string DefaultServer = "localhost";

        public LdapConnection Connection { get; private set; }
        public string Server { get; private set; }
        public int Port { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }

        private LdapEntry rootDse;

        /// <summary>
        /// Server for a serverless path: the DNS name held in the DN's DC= parts when it resolves,
        /// else this machine.
        /// </summary>
        public static string ServerFor(string server, string distinguishedName)
        {
            if (!string.IsNullOrWhiteSpace(server))
            {
                return server;
            }
            string dnsName = DnsNameFromDN(distinguishedName);
            if (!string.IsNullOrEmpty(dnsName) && Resolves(dnsName))
            {
                return dnsName;
            }
            // A serverless path on Windows finds a domain controller of the machine's domain
            // through the DC locator; here it falls back to this machine's name when the DC= parts
            // of the DN do not resolve.
            return DefaultServer;
        }

        public static bool Resolves(string host)
        {
            try
            {
                return Dns.GetHostAddresses(host).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string DnsNameFromDN(string distinguishedName)
        {
            if (string.IsNullOrEmpty(distinguishedName))
            {
                return null;
            }
            var parts = SplitDN(distinguishedName)
                .Where(p => p.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(3));
            string name = string.Join(".", parts);
            return name.Length == 0 ? null : name;
        }

        public static string DNFromDnsName(string dnsName)
        {
            return string.Join(",", dnsName.Trim('.').Split('.').Select(p => "DC=" + p));
        }

        /// <summary>Splits a DN into its RDNs, keeping escaped commas.</summary>
        public static List<string> SplitDN(string distinguishedName)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < distinguishedName.Length; i++)
            {
                char c = distinguishedName[i];
                if (c == '\\' && i + 1 < distinguishedName.Length)
                {
                    sb.Append(c).Append(distinguishedName[++i]);
                }
                else if (c == ',')
                {
                    parts.Add(sb.ToString().Trim());
                    sb.Clear();
                }
                else
                {
                    sb.Append(c);
                }
            }
            if (sb.Length > 0)
            {
                parts.Add(sb.ToString().Trim());
            }
            return parts;
        }

        public static string ParentDN(string distinguishedName)
        {
            var parts = SplitDN(distinguishedName ?? "");
            return parts.Count <= 1 ? "" : string.Join(",", parts.Skip(1));
        }

        public static string EscapeFilterValue(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string EscapeFilterBytes(byte[] value)
        {
            return string.Concat(value.Select(b => "\\" + b.ToString("x2")));
        }

        public static LdapSession Open(string server, int port, string user, string password)
        {
            return Open(server, port, user, password, false);
        }

        /// <summary>
        /// Connects and binds simply. Credentials serve this connection only; no credentials binds as
        /// the process' own account, as Windows does: the one LDAP_USER and LDAP_PASSWORD name, else
        /// anonymous. A name with an empty password is refused (an LDAP unauthenticated bind would
        /// otherwise pass).
        /// </summary>
        public static LdapSession Open(string server, int port, string user, string password, bool ssl)
        {
            bool explicitCredentials = !string.IsNullOrEmpty(user);
            // Windows binds without explicit credentials using the process' logon token through
            // Negotiate (Kerberos or NTLM). Here the account is read from the LDAP_USER and
            // LDAP_PASSWORD environment variables and sent as a version 3 simple bind. When
            // neither variable is set, no bind is made and the connection stays anonymous.
            if (!explicitCredentials)
            {
                user = Environment.GetEnvironmentVariable("LDAP_USER");
                password = Environment.GetEnvironmentVariable("LDAP_PASSWORD");
            }
            var session = new LdapSession
            {
                Server = string.IsNullOrWhiteSpace(server) ? DefaultServer : server,
                Port = port <= 0 ? (ssl ? 636 : LdapPort) : port,
                UserName = user,
                Password = password
            };
            var connection = new LdapConnection();
            // Novell's finalizer disconnects while the reader thread may still run, and its race with
            // that thread throws on the finalizer thread, which ends the process. The session closes
            // the connection instead, in Dispose or in its own finalizer.
            GC.SuppressFinalize(connection);
            try
            {
                connection.SecureSocketLayer = ssl;
                connection.Connect(session.Server, session.Port);
                ReaderStream.Guard(connection);
                session.Connection = connection;
                if (!string.IsNullOrEmpty(user))
                {
                    if (string.IsNullOrEmpty(password))
                    {
                        throw new LdapException("Invalid Credentials", LdapException.INVALID_CREDENTIALS, "A password is required.");
                    }
                    connection.Bind(3, session.BindName(user), password);
                }
            }
            catch (Exception)
            {
                try { connection.Disconnect(); } catch (Exception) { }
                throw;
            }
            return session;
        }

        /// <summary>
        /// Simple bind name: a DN or user@realm stands as given; DOMAIN\user and a plain name become
        /// user@realm of the connected directory.
        /// </summary>
        public string BindName(string user)
        {
            if (user.Contains("=") || user.Contains("@"))
            {
                return user;
            }
            int slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                user = user.Substring(slash + 1);
            }
            string realm = DnsNameFromDN(RootDseValue("defaultNamingContext"));
            return string.IsNullOrEmpty(realm) ? user : user + "@" + realm;
        }

        public LdapEntry RootDse
        {
            get
            {
                if (rootDse == null)
                {
                    rootDse = Connection.Read("", new[] { "*", "+" });
                }
                return rootDse;
            }
        }

        public string RootDseValue(string name)
        {
            LdapAttribute attribute = RootDse.getAttribute(name);
            return attribute == null ? null : attribute.StringValue;
        }

        public string DefaultNamingContext => RootDseValue("defaultNamingContext");
        public string ConfigurationNamingContext => RootDseValue("configurationNamingContext");
        public string SchemaNamingContext => RootDseValue("schemaNamingContext");
        public string RootDomainNamingContext => RootDseValue("rootDomainNamingContext");

        public sealed class Result
        {
            public List<LdapEntry> Entries = new List<LdapEntry>();
            public List<string> References = new List<string>();
            public LdapControl[] Controls = new LdapControl[0];
            public int ResultCode;
            public string ErrorMessage;
            public string MatchedDN;
        }

        /// <summary>
        /// One search (one page). Continuation references are collected, not chased; an error
        /// result keeps the entries received before it.
        /// </summary>
        public Result Search(string baseDn, int scope, string filter, string[] attributes, IEnumerable<LdapControl> controls, int sizeLimit, int timeLimitSeconds)
        {
            var result = new Result();
            var constraints = new LdapSearchConstraints
            {
                BatchSize = 0,
                ReferralFollowing = false,
                MaxResults = sizeLimit,
                ServerTimeLimit = timeLimitSeconds
            };
            LdapControl[] controlArray = controls == null ? new LdapControl[0] : controls.ToArray();
            if (controlArray.Length > 0)
            {
                constraints.setControls(controlArray);
            }
            if (attributes != null && attributes.Length == 0)
            {
                attributes = null;
            }
            LdapSearchResults results = Connection.Search(baseDn ?? "", scope, string.IsNullOrWhiteSpace(filter) ? "(objectClass=*)" : filter, attributes, false, constraints);
            while (results.hasMore())
            {
                try
                {
                    result.Entries.Add(results.next());
                }
                catch (LdapReferralException rex)
                {
                    string[] urls = rex.getReferrals();
                    if (urls != null)
                    {
                        result.References.AddRange(urls);
                    }
                }
                catch (LdapException lex)
                {
                    result.ResultCode = lex.ResultCode;
                    result.ErrorMessage = lex.LdapErrorMessage ?? lex.Message;
                    result.MatchedDN = lex.MatchedDN;
                    break;
                }
            }
            result.Controls = results.ResponseControls ?? new LdapControl[0];
            if (sizeLimit > 0 && result.Entries.Count > sizeLimit)
            {
                result.Entries.RemoveRange(sizeLimit, result.Entries.Count - sizeLimit);
                result.ResultCode = LdapException.SIZE_LIMIT_EXCEEDED;
                result.ErrorMessage = "Size Limit Exceeded";
            }
            return result;
        }

        /// <summary>Searches through every page with the paged results control.</summary>
        public Result SearchAllPages(string baseDn, int scope, string filter, string[] attributes, IEnumerable<LdapControl> controls, int pageSize, int sizeLimit, int timeLimitSeconds)
        {
            Result all = null;
            byte[] cookie = new byte[0];
            do
            {
                var pageControls = new List<LdapControl>(controls ?? new LdapControl[0]);
                pageControls.Add(Controls.PagedRequest(pageSize, cookie));
                Result page = Search(baseDn, scope, filter, attributes, pageControls, sizeLimit, timeLimitSeconds);
                if (all == null)
                {
                    all = page;
                }
                else
                {
                    all.Entries.AddRange(page.Entries);
                    all.References.AddRange(page.References);
                    all.ResultCode = page.ResultCode;
                    all.ErrorMessage = page.ErrorMessage;
                    all.Controls = page.Controls;
                }
                cookie = null;
                foreach (LdapControl control in page.Controls)
                {
                    if (control.ID == Controls.PagedOid)
                    {
                        Controls.ReadPagedResponse(Bytes.FromSbytes(control.getValue()), out int _, out cookie);
                    }
                }
                if (page.ResultCode != 0 || (sizeLimit > 0 && all.Entries.Count >= sizeLimit))
                {
                    break;
                }
            }
            while (cookie != null && cookie.Length > 0);
            return all;
        }

        public LdapEntry ReadEntry(string dn, string[] attributes)
        {
            Result result = Search(dn, LdapConnection.SCOPE_BASE, "(objectClass=*)", attributes, null, 0, 0);
            if (result.ResultCode != 0)
            {
                throw new LdapException(result.ErrorMessage, result.ResultCode, result.ErrorMessage, result.MatchedDN);
            }
            return result.Entries.FirstOrDefault();
        }

        // Connections close one at a time: Mono 6.8 sometimes aborts the process when several
        // Novell reader threads are torn down at once (seen with impsscsv's parallel lookups).
        private static readonly object disconnectLock = new object();

        /// <summary>A session its owner leaves to the collector closes as Dispose does, as on Windows.</summary>
        ~LdapSession()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (Connection != null)
            {
                lock (disconnectLock) { ReaderStream.StopReader(Connection); try { Connection.Disconnect(); } catch (Exception) { } }
                Connection = null;
            }
        }
    }

    /// <summary>
    /// Novell's reader thread ends quietly on an IOException, but not on the ObjectDisposedException
    /// Mono's NetworkStream throws when Disconnect closes the stream between two reads: that one
    /// ends the process (seen in the service when a worker's lookup closed its connection). The
    /// connection's input stream is wrapped so the reader sees it as the IOException of a closed
    /// connection and stops.
    /// </summary>
    internal sealed class ReaderStream : System.IO.Stream
    {
        private static readonly System.Reflection.FieldInfo connectionField = typeof(LdapConnection).GetField("conn", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private readonly System.IO.Stream inner;

        private ReaderStream(System.IO.Stream inner) { this.inner = inner; }

        public static void Guard(LdapConnection connection)
        {
            object conn = connectionField?.GetValue(connection);
            var input = conn?.GetType().GetField("in_Renamed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (input?.GetValue(conn) is System.IO.Stream stream && !(stream is ReaderStream))
            {
                input.SetValue(conn, new ReaderStream(stream));
            }
        }

        /// <summary>
        /// Disconnect aborts a reader thread that still runs, and Mono 6.8 at times fails that abort
        /// with an assertion that ends the process. Shutting the socket first lets the reader meet the
        /// end of the stream and stop by itself, so Disconnect finds the connection already closed.
        /// </summary>
        public static void StopReader(LdapConnection connection)
        {
            object conn = connectionField?.GetValue(connection);
            if (conn == null)
            {
                return;
            }
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var reader = conn.GetType().GetField("reader", flags)?.GetValue(conn) as System.Threading.Thread;
            var socket = conn.GetType().GetField("sock", flags)?.GetValue(conn) as System.Net.Sockets.Socket
                ?? (conn.GetType().GetField("socket", flags)?.GetValue(conn) as System.Net.Sockets.TcpClient)?.Client;
            if (reader == null || socket == null)
            {
                return;
            }
            try { socket.Shutdown(System.Net.Sockets.SocketShutdown.Both); }
            catch (Exception) { return; }
            reader.Join(5000);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            try { return inner.Read(buffer, offset, count); }
            catch (ObjectDisposedException ex) { throw new System.IO.IOException("The connection was closed.", ex); }
        }

        public override int ReadByte()
        {
            try { return inner.ReadByte(); }
            catch (ObjectDisposedException ex) { throw new System.IO.IOException("The connection was closed.", ex); }
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    internal static class Bytes
    {
        public static byte[] FromSbytes(sbyte[] value)
        {
            if (value == null)
            {
                return null;
            }
            var bytes = new byte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }

        public static sbyte[] ToSbytes(byte[] value)
        {
            var bytes = new sbyte[value.Length];
            Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
            return bytes;
        }

        public static List<byte[]> Values(LdapAttribute attribute)
        {
            var values = new List<byte[]>();
            sbyte[][] array = attribute.ByteValueArray;
            if (array != null)
            {
                foreach (sbyte[] v in array)
                {
                    values.Add(FromSbytes(v));
                }
            }
            return values;
        }
    }

    /// <summary>
    /// Value types as Windows' client gives them. The syntax is known from a list of the attribute
    /// names the project reads (and their usual companions); any other value is text when it is
    /// valid UTF-8, else bytes.
    /// </summary>
    internal static class LdapValues
    {
        private static readonly HashSet<string> Binary = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "objectGUID", "objectSid", "sIDHistory", "tokenGroups", "tokenGroupsGlobalAndUniversal", "tokenGroupsNoGCAcceptable",
            "nTSecurityDescriptor", "schemaIDGUID", "attributeSecurityGUID", "invocationId", "securityIdentifier",
            "msLAPS-EncryptedPassword", "msLAPS-EncryptedPasswordHistory", "msLAPS-EncryptedDSRMPassword", "msLAPS-EncryptedDSRMPasswordHistory",
            "msFVE-RecoveryGuid", "msFVE-VolumeGuid", "msFVE-KeyPackage", "userCertificate", "thumbnailPhoto", "jpegPhoto", "logonHours",
            "msDS-GenerationId", "msDS-AllowedToActOnBehalfOfOtherIdentity"
        };

        private static readonly HashSet<string> LargeInteger = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ms-Mcs-AdmPwdExpirationTime", "msLAPS-PasswordExpirationTime", "pwdLastSet", "lastLogon", "lastLogonTimestamp", "lastLogoff",
            "accountExpires", "badPasswordTime", "lockoutTime", "uSNChanged", "uSNCreated", "maxPwdAge", "minPwdAge", "lockoutDuration",
            "lockOutObservationWindow", "forceLogoff", "creationTime", "msDS-LastSuccessfulInteractiveLogonTime", "msDS-UserPasswordExpiryTimeComputed"
        };

        private static readonly HashSet<string> Integer = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "userAccountControl", "primaryGroupID", "sAMAccountType", "groupType", "instanceType", "systemFlags", "msDS-Behavior-Version",
            "trustDirection", "trustType", "trustAttributes", "logonCount", "badPwdCount", "countryCode", "codePage", "adminCount",
            "msDS-SupportedEncryptionTypes", "nTMixedDomain", "minPwdLength", "pwdProperties", "pwdHistoryLength", "lockoutThreshold",
            "searchFlags", "oMSyntax", "rangeLower", "rangeUpper", "msDS-User-Account-Control-Computed", "msDS-ManagedPasswordInterval"
        };

        private static readonly HashSet<string> Boolean = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "isCriticalSystemObject", "showInAdvancedViewOnly", "isDeleted", "isSingleValued", "isMemberOfPartialAttributeSet", "isRecycled"
        };

        private static readonly HashSet<string> Time = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "whenChanged", "whenCreated", "dSCorePropagationData", "msTSExpireDate"
        };

        public static bool IsBinary(string name) => Binary.Contains(name);

        /// <summary>Typed value as DirectoryEntry and DirectorySearcher give it.</summary>
        public static object Typed(string name, byte[] value)
        {
            // Windows types each value from the schema it reads. Here an integer, large-integer,
            // boolean or time attribute that is missing from the lists above comes back as a
            // string, where DirectorySearcher would give an int, long, bool or DateTime.
            if (Binary.Contains(name))
            {
                return value;
            }
            string text = Text(value);
            if (text == null)
            {
                return value;
            }
            // DirectorySearcher gives a large integer as a long, like this code. Windows'
            // DirectoryEntry instead gives a COM object that implements IADsLargeInteger, with
            // HighPart and LowPart, so code that expects that object gets a long here.
            if (LargeInteger.Contains(name) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
            {
                return l;
            }
            if (Integer.Contains(name) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i))
            {
                return i;
            }
            if (Integer.Contains(name) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long u))
            {
                return unchecked((int)u);
            }
            if (Boolean.Contains(name))
            {
                return string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
            }
            if (Time.Contains(name) && TryParseGeneralizedTime(text, out DateTime time))
            {
                return time;
            }
            return text;
        }

        /// <summary>Value as System.DirectoryServices.Protocols gives it: text, else bytes.</summary>
        public static object Raw(string name, byte[] value)
        {
            // The Protocols DirectoryAttribute indexer returns a string whenever the bytes decode
            // as UTF-8, even for objectGUID or objectSid. This code returns bytes for every name
            // in the binary list, so a GUID whose bytes are valid UTF-8 is a byte array here but
            // may be a string on Windows.
            if (Binary.Contains(name))
            {
                return value;
            }
            return (object)Text(value) ?? value;
        }

        public static string Text(byte[] value)
        {
            try
            {
                return new UTF8Encoding(false, true).GetString(value);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static bool TryParseGeneralizedTime(string text, out DateTime time)
        {
            string[] formats = { "yyyyMMddHHmmss.0Z", "yyyyMMddHHmmss.fZ", "yyyyMMddHHmmss.fffZ", "yyyyMMddHHmmssZ", "yyyyMMddHHmmss.0z" };
            if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                return true;
            }
            return false;
        }

        /// <summary>A value to write, as LDAP bytes.</summary>
        public static byte[] ToBytes(object value)
        {
            switch (value)
            {
                case null: return new byte[0];
                case byte[] bytes: return bytes;
                case string s: return Encoding.UTF8.GetBytes(s);
                case bool b: return Encoding.UTF8.GetBytes(b ? "TRUE" : "FALSE");
                case DateTime d: return Encoding.UTF8.GetBytes(d.ToUniversalTime().ToString("yyyyMMddHHmmss.0Z", CultureInfo.InvariantCulture));
                case Guid g: return g.ToByteArray();
                case IFormattable f: return Encoding.UTF8.GetBytes(f.ToString(null, CultureInfo.InvariantCulture));
                default: return Encoding.UTF8.GetBytes(value.ToString());
            }
        }

        public static LdapAttribute ToAttribute(string name, IEnumerable<object> values)
        {
            var attribute = new LdapAttribute(name);
            foreach (object value in values)
            {
                if (value != null)
                {
                    attribute.addValue(Bytes.ToSbytes(ToBytes(value)));
                }
            }
            return attribute;
        }
    }

    /// <summary>BER for the controls Novell has no class for (paged results) and the responses.</summary>
    internal static class Controls
    {
        public const string PagedOid = "1.2.840.113556.1.4.319";
        public const string SortOid = "1.2.840.113556.1.4.473";
        public const string SortResponseOid = "1.2.840.113556.1.4.474";
        public const string VlvOid = "2.16.840.1.113730.3.4.9";
        public const string VlvResponseOid = "2.16.840.1.113730.3.4.10";
        public const string SecurityDescriptorFlagsOid = "1.2.840.113556.1.4.801";

        public static LdapControl PagedRequest(int pageSize, byte[] cookie)
        {
            var body = new List<byte>();
            body.AddRange(Integer(pageSize));
            body.AddRange(Tlv(0x04, cookie ?? new byte[0]));
            return new LdapControl(PagedOid, false, Bytes.ToSbytes(Tlv(0x30, body.ToArray())));
        }

        public static LdapControl SecurityDescriptorFlags(int flags)
        {
            return new LdapControl(SecurityDescriptorFlagsOid, true, Bytes.ToSbytes(Tlv(0x30, Integer(flags))));
        }

        public static LdapControl Vlv(int beforeCount, int afterCount, int offset, int contentCount, byte[] target, byte[] context)
        {
            var body = new List<byte>();
            body.AddRange(Integer(beforeCount));
            body.AddRange(Integer(afterCount));
            if (target != null)
            {
                body.AddRange(Tlv(0x81, target));
            }
            else
            {
                var byOffset = new List<byte>();
                byOffset.AddRange(Integer(offset));
                byOffset.AddRange(Integer(contentCount));
                body.AddRange(Tlv(0xA0, byOffset.ToArray()));
            }
            if (context != null && context.Length > 0)
            {
                body.AddRange(Tlv(0x04, context));
            }
            return new LdapControl(VlvOid, true, Bytes.ToSbytes(Tlv(0x30, body.ToArray())));
        }

        public static LdapControl Sort(IEnumerable<Tuple<string, string, bool>> keys)
        {
            var list = new List<byte>();
            foreach (var key in keys)
            {
                var k = new List<byte>();
                k.AddRange(Tlv(0x04, Encoding.UTF8.GetBytes(key.Item1)));
                if (!string.IsNullOrEmpty(key.Item2))
                {
                    k.AddRange(Tlv(0x80, Encoding.UTF8.GetBytes(key.Item2)));
                }
                if (key.Item3)
                {
                    k.AddRange(Tlv(0x81, new byte[] { 0xFF }));
                }
                list.AddRange(Tlv(0x30, k.ToArray()));
            }
            return new LdapControl(SortOid, false, Bytes.ToSbytes(Tlv(0x30, list.ToArray())));
        }

        public static void ReadPagedResponse(byte[] value, out int size, out byte[] cookie)
        {
            var items = ReadSequence(value);
            size = items.Count > 0 ? (int)ToInteger(items[0].Item2) : 0;
            cookie = items.Count > 1 ? items[1].Item2 : new byte[0];
        }

        public static void ReadVlvResponse(byte[] value, out int targetPosition, out int contentCount, out int result, out byte[] context)
        {
            var items = ReadSequence(value);
            targetPosition = items.Count > 0 ? (int)ToInteger(items[0].Item2) : 0;
            contentCount = items.Count > 1 ? (int)ToInteger(items[1].Item2) : 0;
            result = items.Count > 2 ? (int)ToInteger(items[2].Item2) : 0;
            context = items.Count > 3 ? items[3].Item2 : null;
        }

        public static void ReadSortResponse(byte[] value, out int result, out string attribute)
        {
            var items = ReadSequence(value);
            result = items.Count > 0 ? (int)ToInteger(items[0].Item2) : 0;
            attribute = items.Count > 1 ? Encoding.UTF8.GetString(items[1].Item2) : null;
        }

        public static byte[] Tlv(int tag, byte[] content)
        {
            var result = new List<byte> { (byte)tag };
            int length = content.Length;
            if (length < 0x80)
            {
                result.Add((byte)length);
            }
            else
            {
                var lengthBytes = new List<byte>();
                while (length > 0)
                {
                    lengthBytes.Insert(0, (byte)(length & 0xFF));
                    length >>= 8;
                }
                result.Add((byte)(0x80 | lengthBytes.Count));
                result.AddRange(lengthBytes);
            }
            result.AddRange(content);
            return result.ToArray();
        }

        public static byte[] Integer(long value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)(value & 0xFF));
                value >>= 8;
            }
            while (value != 0 && value != -1);
            if (value == 0 && (bytes[0] & 0x80) != 0)
            {
                bytes.Insert(0, 0);
            }
            if (value == -1 && (bytes[0] & 0x80) == 0)
            {
                bytes.Insert(0, 0xFF);
            }
            return Tlv(0x02, bytes.ToArray());
        }

        public static long ToInteger(byte[] content)
        {
            long value = content.Length > 0 && (content[0] & 0x80) != 0 ? -1 : 0;
            foreach (byte b in content)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>The (tag, content) items inside the outer SEQUENCE.</summary>
        public static List<Tuple<int, byte[]>> ReadSequence(byte[] value)
        {
            var items = new List<Tuple<int, byte[]>>();
            if (value == null || value.Length < 2)
            {
                return items;
            }
            int position = 0;
            ReadTlv(value, ref position, out int _, out int contentStart, out int contentLength);
            position = contentStart;
            while (position < contentStart + contentLength)
            {
                ReadTlv(value, ref position, out int tag, out int start, out int length);
                var content = new byte[length];
                Array.Copy(value, start, content, 0, length);
                items.Add(Tuple.Create(tag, content));
                position = start + length;
            }
            return items;
        }

        private static void ReadTlv(byte[] data, ref int position, out int tag, out int contentStart, out int contentLength)
        {
            tag = data[position++];
            int length = data[position++];
            if ((length & 0x80) != 0)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[position++];
                }
            }
            contentStart = position;
            contentLength = length;
        }
    }
}
