using System;
using System.Text;

namespace zentenix.activedirectory.LDAP {
	/// <summary>
	/// Represents a full LDAP Path consisting of protocol, domain and directory path
	/// </summary>
	public class LdapPath : IEquatable<LdapPath>
    {
        /// <summary>
        /// Indicator which path elements were parsed from a parsed path.
        /// </summary>
        public LdapPath.ParsedPropertyValues ParsedProperties { get; private set; }

        /// <summary>
        /// Protocol used by LDAP path
        /// </summary>
        public LdapProtocol Protocol { get; set; } = LdapProtocol.LDAP;

        /// <summary>
        /// Domain or Server
        /// </summary>
        public string DomainOrServer { get; set; } = null;

        /// <summary>
        /// Port for LDAP Path
        /// </summary>
        public Int32 Port { get; set; } = (Int32)StandardLdapPorts.LDAP;

        /// <summary>
        /// LDAP Directory Path
        /// </summary>
        public LdapPathItemCollection Path { get; set; } = new LdapPathItemCollection();

        /// <summary>
        /// Whether a path pointing to the Root DSE node is specified
        /// </summary>
        public bool RootDSE { get; private set; } = false;

		/// <summary>
		/// Indicates whether the object was initialised with a non-null value
		/// </summary>
		public bool Initialised { get; private set; } = false;

		/// <summary>
		/// Override the default Equals implementation
		/// </summary>
		/// <param name="obj">Object to compare against</param>
		/// <returns>True if equal</returns>
		public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Only LdapPath instances compare further; any other type is unequal even if its text
            // matches.
            if (!(obj is LdapPath item))
            {
                return false;
            }

            return Equals(item);
        }

        /// <summary>
        /// Checking whether the two object instances are equal
        /// </summary>
        /// <param name="other">Object to compare against</param>
        /// <returns>True if equal</returns>
        public bool Equals(LdapPath other)
        {
            if (other is null)
            {
                return false;
            }

            if (Protocol != other.Protocol)
            {
                return false;
            }

            // Server names compare case-insensitively, so "DC1" and "dc1" match; two null servers
            // also compare as equal.
            if (String.Compare(DomainOrServer, other.DomainOrServer, true) != 0)
            {
                return false;
            }

            if (Port != other.Port)
            {
                return false;
            }

            // This uses the collection's overloaded != operator, which compares items in order and
            // ignores case in names.
            if (Path != other.Path)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checking whether the two object instances are equal
        /// </summary>
        /// <param name="pathA">Object to compare against</param>
        /// <param name="pathB">Object to compare against</param>
        /// <returns>True if equal</returns>
        public static bool operator ==(LdapPath pathA, LdapPath pathB)
        {
            if (pathA is null && pathB is null)
            {
                return true;
            }

            // One is null, but not both
            if (pathA is null || pathB is null)
            {
                return false;
            }

            return pathA.Equals(pathB);
        }

        /// <summary>
        /// Checking whether the two object instances are not equal
        /// </summary>
        /// <param name="pathA">Object to compare against</param>
        /// <param name="pathB">Object to compare against</param>
        /// <returns>True if not equal</returns>
        public static bool operator !=(LdapPath pathA, LdapPath pathB)
        {
            if (pathA is null && pathB is null)
            {
                return false;
            }

            // One is null, but not both
            if (pathA is null || pathB is null)
            {
                return true;
            }

            return !pathA.Equals(pathB);
        }

        /// <summary>
        /// Override the default GetHasCode implementation
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            // Hashes the server in upper case, as Equals ignores case, so paths differing only in
            // server case hash alike.
            return Tuple.Create(Protocol, DomainOrServer?.ToUpperInvariant(), Port, Path).GetHashCode();
        }

        /// <summary>
        /// Create a new empty LDAP path
        /// </summary>
        public LdapPath()
        {
            this.Initialised = false;
        }

        /// <summary>
        /// Create a new LDAP Path by parsing a string
        /// </summary>
        /// <param name="path">Path to parse</param>
        /// <param name="options">Parsing options</param>
        /// <exception cref="ArgumentException">The LDAP path is invalid or malformed</exception>
        public LdapPath(string path, LdapParseFlag options = LdapParseFlag.None)
        {
            // Parse either returns true or throws, so the throw here is only reached if Parse is
            // later changed to return false.
            if (!Parse(path, options))
            {
                throw new ArgumentException($"Invalid path: {path}");
            }
        }

        /// <summary>
        /// Create a new LDAP Path
        /// </summary>
        /// <param name="protocol">The LDAP protocol</param>
        /// <param name="server">IP or FQDN for server or domain to connect to</param>
        /// <param name="port">Port number to connect to</param>
        /// <param name="pathItems">Comma separated list of directory path items</param>
        public LdapPath(LdapProtocol protocol, string server, int port, params LdapPathItem[] pathItems)
        {
            Protocol = protocol;
            DomainOrServer = server;
            Port = port;
            // A null params array (passing null explicitly) leaves Path empty rather than
            // throwing.
            if (pathItems != null)
            {
                if (pathItems.Length > 0)
                {
                    foreach (LdapPathItem item in pathItems)
                    {
                        Path.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Return a string representation of the LDAP path
        /// </summary>
        /// <returns>String representation of LDAP path</returns>
        public override string ToString()
        {
            // Any protocol other than GlobalCatalog is written as "LDAP".
            string protocol = "LDAP";
            if (Protocol == LdapProtocol.GlobalCatalog)
            {
                protocol = "GC";
            }

            if (String.IsNullOrWhiteSpace(DomainOrServer))
            {
                return String.Format("{0}://{1}", protocol, Path.ToString());
            }
            else
            {
                return String.Format("{0}://{1}:{2}/{3}", protocol, DomainOrServer, Port, Path.ToString());
            }
        }

        /// <summary>
        /// Return a string representation of the LDAP path, based on the format options - note that for size related formats only the protocol"protocol" and/or domain are ignored, but RootDSE are appended where applicable.  This is to enable partial path references to be constructed.
        /// </summary>
        /// <param name="format">Ldap format options</param>
        /// <param name="escapeDistinguishedName">Whether to escape DistinguishedName</param>
        /// <returns>LDAP path string</returns>
        public string ToString(LdapFormatOptions format, bool escapeDistinguishedName = false)
        {
            // Default format is protocol and domain
            if ((format & LdapFormatOptions.Default) == 0)
            {
                // A format with none of the Default bits set is replaced wholesale, so extra flags
                // such as OnlyParsedValues are lost in that case.
                format = LdapFormatOptions.Default;
            }

            StringBuilder sb = new StringBuilder();

            bool domainOrServerAdded = false;

            // With OnlyParsedValues, a part is written only if Parse found it in the input, not if
            // it came from a default or was set afterwards.
            bool onlyParsedValues = (format & LdapFormatOptions.OnlyParsedValues) == LdapFormatOptions.OnlyParsedValues;

            // Protocol
            if ((format & LdapFormatOptions.Protocol) == LdapFormatOptions.Protocol)
			{
                if (!onlyParsedValues || ((ParsedProperties & ParsedPropertyValues.Protocol) == ParsedPropertyValues.Protocol))
				{
                    switch (Protocol)
                    {
                        case LdapProtocol.LDAP:
                            sb.Append("LDAP://");
                            break;
                        case LdapProtocol.GlobalCatalog:
                            sb.Append("GC://");
                            break;
                    }
                }
            }

            if ((format & LdapFormatOptions.Domain) == LdapFormatOptions.Domain)
            {
                if (!string.IsNullOrWhiteSpace(DomainOrServer))
                {
                    if (!onlyParsedValues || ((ParsedProperties & ParsedPropertyValues.DomainOrServer) == ParsedPropertyValues.DomainOrServer))
                    {
                        sb.Append(DomainOrServer);
                        // The port is written only alongside the server; asking for Port without
                        // Domain writes nothing for it.
                        if ((format & LdapFormatOptions.Port) == LdapFormatOptions.Port)
                        {
                            if (!onlyParsedValues || ((ParsedProperties & ParsedPropertyValues.Port) == ParsedPropertyValues.Port))
                            {
                                // port appended to domain
                                sb.AppendFormat(":{0}", Port);
                            }
                        }
                        // The trailing slash separates server from path; it is trimmed below when
                        // no path follows, so "srv:389/" becomes "srv:389".
                        sb.Append("/");

                        domainOrServerAdded = true;
                    }
                }
            }

            if ((format & LdapFormatOptions.DistinguishedName) == LdapFormatOptions.DistinguishedName)
            {
                if (!onlyParsedValues || ((ParsedProperties & ParsedPropertyValues.Path) == ParsedPropertyValues.Path))
				{
                    sb.Append(Path.ToString(escapeDistinguishedName));
                }
            }

            string path = sb.ToString();
            if (domainOrServerAdded)
            {
                if (path.EndsWith("/"))
                {
                    path = path.Substring(0, path.Length - 1);
                }
            }

            // RootDSE is appended whatever format was requested, so partial formats still keep the
            // RootDSE marker.
            if (RootDSE)
            {
                path += "/RootDSE";
            }

            return path;
        }

        /// <summary>
        /// Set the port to standard LDAP port
        /// </summary>
        /// <param name="port">New port</param>
        public void SetPort(StandardLdapPorts port)
        {
            this.Port = (int)port;
        }

        /// <summary>
        /// Set the protocol u;dating the port by default
        /// </summary>
        /// <param name="protocol">Required protocol</param>
        /// <param name="updatePort">Whether to update port</param>
        public void SetProtocol(LdapProtocol protocol, bool updatePort = true)
        {
            // Leaving the port untouched when the protocol is unchanged avoids remapping a port
            // the caller already chose.
            if (Protocol == protocol)
            {
                // Nothing to change
                return;
            }

            Protocol = protocol;
            if (updatePort)
            {
                // Only the four standard ports are swapped; a custom port such as 1389 is kept as
                // it is.
                if (protocol == LdapProtocol.LDAP)
                {
                    // Going from GC to LDAP
                    if (Port == (int)StandardLdapPorts.GlobalCatalog)
                    {
                        Port = (int)StandardLdapPorts.LDAP;
                    }
                    else if (Port == (int)StandardLdapPorts.GlobalCatalogSsl)
                    {
                        Port = (int)StandardLdapPorts.LdapSsl;
                    }
                }
                else
                {
                    // Going from LDAP to Global Catalog
                    if (Port == (int)StandardLdapPorts.LDAP)
                    {
                        Port = (int)StandardLdapPorts.GlobalCatalog;
                    }
                    else if (Port == (int)StandardLdapPorts.LdapSsl)
                    {
                        Port = (int)StandardLdapPorts.GlobalCatalogSsl;
                    }
                }
            }
        }

        private string PreparePath(string path, LdapParseFlag options = LdapParseFlag.None)
        {
            StringBuilder sb = new StringBuilder(path);

            // Hex escapes of separators are rewritten as backslash-character escapes before those
            // are handled, and "\5C" comes first, so "\5C2C" becomes "\2C" and then "\,".
            sb = sb.Replace("\\5C", "\\")
                   .Replace("\\2C", "\\,")
                   .Replace("\\23", "\\#")
                   .Replace("\\2B", "\\+")
                   .Replace("\\3C", "\\<")
                   .Replace("\\3E", "\\>")
                   .Replace("\\3D", "\\=")
                   .Replace("\\3B", "\\;")
                   .Replace("\\22", "\\\"")
                   .Replace("\\2F", "\\/")
                   .Replace("\\20", " ")
                   .Replace("\\0D", "\n")
                   .Replace("\\\\", "\\")                   
                   .Replace("=\\ ", "= ")
                   .Replace("\\ ,", " ,");

            // Without MaintainEscapeCharacters, escaped separators become plain characters, so a
            // name holding "\," can later be split at that comma.
            if ((options & LdapParseFlag.MaintainEscapeCharacters) != LdapParseFlag.MaintainEscapeCharacters)
			{
                sb = sb.Replace("\\*", "*")
                       .Replace("\\,", ",")
                       .Replace("\\#", "#")
                       .Replace("\\+", "+")
                       .Replace("\\<", "<")
                       .Replace("\\>", ">")
                       .Replace("\\=", "=")
                       .Replace("\\;", ";")
                       .Replace("\\\"", "\"")
                       .Replace("\\/", "/");
            }
            
            return sb.ToString().Trim('/');
        }

        /// <summary>
        /// Parse a path
        /// </summary>
        /// <exception cref="System.ArgumentException">Thrown if path is invalid</exception>
        /// <returns>True if path is valid or non-existent</returns>
        public bool Parse(string path, LdapParseFlag options = LdapParseFlag.None)
        {
            // An empty or whitespace input leaves every property at its current value and still
            // counts as initialised.
            if (String.IsNullOrWhiteSpace(path))
			{
                // Nothing to do...
                Initialised = true;
                return true;
            }

            try
            {
                // Parsed flags are reset on each call, but RootDSE, Protocol and Port are not, so
                // reusing an instance can carry over values from an earlier parse.
                this.ParsedProperties = ParsedPropertyValues.None;

                string localpath = PreparePath(path, options);

                // Protocol matching ignores case; without a known prefix the current Protocol is
                // kept and not flagged as parsed.
                if (localpath.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                {
                    localpath = localpath.Substring(7);
                    Protocol = LdapProtocol.LDAP;
                    this.ParsedProperties |= ParsedPropertyValues.Protocol;
                }
                else if (localpath.StartsWith("GC://", StringComparison.OrdinalIgnoreCase))
                {
                    localpath = localpath.Substring(5);
                    Protocol = LdapProtocol.GlobalCatalog;
                    this.ParsedProperties |= ParsedPropertyValues.Protocol;
                }

                if (localpath.EndsWith("RootDSE", StringComparison.OrdinalIgnoreCase))
                {
                    RootDSE = true;
                    localpath = localpath.Substring(0, localpath.Length - 7);
                }

                localpath = localpath.Trim('/');

                int slashIndex = localpath.IndexOf('/');
                // Without a slash, an '=' decides between a relative distinguished name and a bare
                // server such as "srv:636".
                if (slashIndex < 0)
                {
                    // No prefix
                    if (localpath.Contains("="))
                    {
                        // No server or domain - case where one is omitted as a relative path
                        DomainOrServer = null;
                        Path.Parse(localpath);
                    }
                    else
                    {
                        // No path - in which case this is a server or domain
                        DomainOrServer = localpath;
                        this.ParsedProperties |= ParsedPropertyValues.DomainOrServer;
                        Path.Clear();
                    }
                }
                else
                {
                    // Ok, this is not a prefix, but could be a CN containing a / - so test for it
                    if (LdapPathItem.IsPrefixed(localpath))
                    {
                        // Need to check whether the server was omitted
                        Path.Parse(localpath);
                    }
                    else
                    {
                        // We have a prefix or command name so process it
                        string dom = localpath.Substring(0, slashIndex);
                        string remainder = localpath.Substring(slashIndex + 1);

                        DomainOrServer = dom;
                        Path.Parse(remainder);

                        this.ParsedProperties |= ParsedPropertyValues.DomainOrServer;
                    }
                }

                // Split domain or server into domain or server and port
                if (!string.IsNullOrWhiteSpace(DomainOrServer))
				{
                    int colonIndex = DomainOrServer.IndexOf(":");
                    // A colon at index 0 is not treated as a port separator, and a port that is
                    // not numeric is discarded along with the colon.
                    if (colonIndex > 0)
					{
                        string domain = DomainOrServer.Substring(0, colonIndex);
                        string portString = DomainOrServer.Substring(colonIndex + 1);

                        DomainOrServer = domain;
                        if (int.TryParse(portString, out int port))
                        {
                            this.Port = port;

                            this.ParsedProperties |= ParsedPropertyValues.Port;
                        }
                    }
                }

                if (Path.Count > 0)
                {
                    this.ParsedProperties |= ParsedPropertyValues.Path;

                    // Replacing the server with the DC parts, e.g. "DC=example,DC=com" gives
                    // "example.com", happens after the port split, so a parsed port is kept.
                    if ((options & LdapParseFlag.ReplaceDomainFromDistinguishedName) == LdapParseFlag.ReplaceDomainFromDistinguishedName)
                    {
                        string newdomain = Path.GetDomain();
                        if (!string.IsNullOrWhiteSpace(newdomain))
                        {
                            DomainOrServer = newdomain;
                        }
                    }
                }

                Initialised = true;

                return true;
            }
            catch (Exception ex)
            {
                // Any failure while parsing, including ones from Path.Parse, is rethrown as
                // ArgumentException with the input attached.
                throw new ArgumentException($"Exception parsing LDAP path: {path}", ex);
            }
        }

        /// <summary>
        /// Parse an LDAP path and return a directory path and domain in string format
        /// </summary>
        /// <param name="distinguishedName">Distinguished Name to parse</param>
        /// <param name="escaped">Whether to escape the returned path</param>
        /// <returns>Directory path and domain if enclosed in LDAP pathand otherwise as submitted</returns>
        public static string ParseAndFormatDistinguishedName(string distinguishedName, bool escaped = true)
        {
            // Parse AD path
            LdapPath path = new LdapPath(distinguishedName);

            // Only the directory part is returned; protocol, server and port are dropped.
            return path.Path.ToString(escaped);
        }

        /// <summary>
        /// Indicator which path elements are included in the object
        /// </summary>
        [Flags]
        public enum ParsedPropertyValues
		{
            /// <summary>
            /// No value was parsed
            /// </summary>
            None = 0,

            /// <summary>
            /// Protocol was parsed
            /// </summary>
            Protocol = 1,

            /// <summary>
            /// Server was parsed
            /// </summary>
            DomainOrServer = 2,

            /// <summary>
            /// Port was parsed
            /// </summary>
            Port = 4,

            /// <summary>
            /// Directory path was parsed
            /// </summary>
            Path = 8
		}
    }
}
