using System;
using System.Text;

namespace zentenix.activedirectory.LDAP {
	/// <summary>
	/// Represents an LDAP path element
	/// </summary>
	public class LdapPathItem : IEquatable<LdapPathItem>
    {
        /// <summary>
        /// Item name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Path prefix
        /// </summary>
        public DistinguishedNameElementPrefix Prefix { get; set; } = DistinguishedNameElementPrefix.Undefined;

        /// <summary>
        /// Create an empty path item
        /// </summary>
        public LdapPathItem()
        {
        }

        /// <summary>
        /// Create a path item
        /// </summary>
        /// <param name="prefix">Item prefix</param>
        /// <param name="name">Item name</param>
        public LdapPathItem(DistinguishedNameElementPrefix prefix, string name)
        {
            this.Prefix = prefix;
            this.Name = name;
        }

        /// <summary>
        /// Check whether two object instances are equal
        /// </summary>
        /// <param name="pathItem1">Path item 1</param>
        /// <param name="pathItem2">Path item 2</param>
        /// <returns>True if equal</returns>
        public static bool operator ==(LdapPathItem pathItem1, LdapPathItem pathItem2)
        {
            // If both are null, return true.
            if (pathItem1 is null && pathItem2 is null)
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (pathItem1 is null || pathItem2 is null)
            {
                return false;
            }

            return pathItem1.Equals(pathItem2);
        }

        /// <summary>
        /// Check whether two object instances are not equal
        /// </summary>
        /// <param name="pathItem1">Path item 1</param>
        /// <param name="pathItem2">Path item 2</param>
        /// <returns>True if not equal</returns>
        public static bool operator !=(LdapPathItem pathItem1, LdapPathItem pathItem2)
        {
            // If both are null, return false.
            if (pathItem1 is null && pathItem2 is null)
            {
                return false;
            }

            // If one is null, but not both, return true.
            if (pathItem1 is null || pathItem2 is null)
            {
                return true;
            }

            return !pathItem1.Equals(pathItem2);
        }

        /// <summary>
        /// Check whether object is equal to this instance
        /// </summary>
        /// <param name="obj">Object to compare with</param>
        /// <returns>True if equal</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (!(obj is LdapPathItem item))
            {
                return false;
            }

            return Equals(item);
        }

        /// <summary>
        /// Check whether object is equal to this instance
        /// </summary>
        /// <param name="other">Object to compare with</param>
        /// <returns>True if equal</returns>
        public bool Equals(LdapPathItem other)
        {
            if (other is null)
            {
                return false;
            }

            // Names compare case-insensitively, and GetHashCode ignores name case as well.
            return (Prefix == other.Prefix) && (String.Compare(Name, other.Name, true) == 0);
        }

        /// <summary>
        /// Get hash code for object
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            return Tuple.Create((int)this.Prefix, this.Name == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(this.Name)).GetHashCode();
        }

        /// <summary>
        /// Return string representation of path item
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// Return string representation of path item
        /// </summary>
        /// <returns>String representation</returns>
        public string ToString(bool escaped)
        {
            // An item with an unrecognised prefix writes as empty text, and collection ToString
            // then skips it.
            if (Prefix == DistinguishedNameElementPrefix.Undefined)
            {
                return "";
            }

            // The enum name is written as the prefix, so it stays upper case, e.g. "OU=Sales".
            return String.Format("{0}={1}", Prefix, escaped ? EscapeDistinguishedNameString(Name) : Name);
        }

        /// <summary>
        /// Set the prefix from a string
        /// </summary>
        /// <param name="prefix">Prefix to set</param>
        public void SetPrefix(string prefix)
        {
            // Resetting first means an unknown or blank prefix always leaves Undefined instead of
            // the old value.
            Prefix = DistinguishedNameElementPrefix.Undefined;

            if (String.IsNullOrWhiteSpace(prefix))
            {
                return;
            }

            prefix = prefix.Trim().ToUpperInvariant();

            switch (prefix)
            {
                case "CN":
                    Prefix = DistinguishedNameElementPrefix.CN;
                    break;
                case "L":
                    Prefix = DistinguishedNameElementPrefix.L;
                    break;
                case "ST":
                    Prefix = DistinguishedNameElementPrefix.ST;
                    break;
                case "O":
                    Prefix = DistinguishedNameElementPrefix.O;
                    break;
                case "OU":
                    Prefix = DistinguishedNameElementPrefix.OU;
                    break;
                case "C":
                    Prefix = DistinguishedNameElementPrefix.C;
                    break;
                case "STREET":
                    Prefix = DistinguishedNameElementPrefix.STREET;
                    break;
                case "DC":
                    Prefix = DistinguishedNameElementPrefix.DC;
                    break;
                case "UID":
                    Prefix = DistinguishedNameElementPrefix.UID;
                    break;
            }
        }

        /// <summary>
        /// Check whether the DistinguishedName is prefixed with a prefix denoting a relative path item
        /// </summary>
        /// <param name="value">String to check</param>
        /// <returns>True if item is prefixed</returns>
        public static bool IsPrefixed(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
			{
                return false;
			}

            // The Undefined member is also checked, so a value starting with "Undefined=" counts
            // as prefixed.
            foreach (DistinguishedNameElementPrefix pre in Enum.GetValues(typeof(DistinguishedNameElementPrefix)))
            {
                if (value.StartsWith($"{pre.ToString()}=", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parse a path item
        /// </summary>
        /// <param name="path">Path string</param>
        /// <param name="index">Parsing index</param>
        /// <returns>Parsed path item</returns>
        public static LdapPathItem Parse(string path, ref int index)
        {
            LdapPathItem item = new LdapPathItem();

            StringBuilder part = new StringBuilder();

            int length = path.Length;

            SkipSpaces(path, ref index);

            while ((index < length) && (path[index] != '='))
            {
                part.Append(path[index]);
                index++;
            }

            // Text with no '=' ends the parse: index is left at the end and an empty item is
            // returned, which the collection still adds.
            if (index == length)
            {
                // No assignment - end of parsing
                return new LdapPathItem();
            }

            // Prefix finished
            item.SetPrefix(part.ToString());
            part.Length = 0;

            // Path
            // Skip the equal char
            index++;

            // A name ends only at a comma followed by a known prefix, so "CN=Smith, John,OU=x"
            // keeps "Smith, John" as one name.
            while ((index < length) && (!IsBreakPoint(path, index, length) ))
            {
                part.Append(path[index]);
                index++;
            }

            item.Name = part.ToString();

            // Skip the comma
            if (index < length)
            {
                // Steps over the comma that ended the name; at the end of input there is nothing
                // to skip.
                index++;
            }

            // Just in case of a space
            SkipSpaces(path, ref index);

            return item;
        }

        private static bool IsBreakPoint(string path, int index, int max)
        {
            if (index >= max)
			{
                // End of path
                return true;
			}

            // These need no leading space; a comma followed by a space and then a prefix is not a
            // break point.
            string[] breaks = { ",cn=", ",l=", ",st=", ",o=", ",ou=", ",c=", ",street=", ",dc=", ",uid=" };

            if (path[index] == ',')
            {
                // Check to see if a prefix exists after a comma
                foreach (string element in breaks)
                {
                    // Check whether we're at a break - but not if at total end of path
                    if ((index + element.Length < max) && (String.Compare(path.Substring(index, element.Length), element, true) == 0))
                        return true;
                }
            }

            // If we got here, no break point encountered
            return false;
        }

        private static void SkipSpaces(string path, ref int index)
        {
            while ((index < path.Length) && Char.IsWhiteSpace(path[index]))
            {
                index++;
            }
        }

        /// <summary>
        /// Escape path item
        /// </summary>
        public void Escape()
        {
            if (String.IsNullOrWhiteSpace(Name))
            {
                return;
            }

            Name = EscapeDistinguishedNameString(Name);
        }

        /// <summary>
        /// Escape a distinguished name
        /// </summary>
        /// <param name="name">Name to escape</param>
        /// <returns>Escaped name</returns>
        public static string EscapeDistinguishedNameString(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            StringBuilder path = new StringBuilder(name);

            // The backslash is replaced first so the backslashes added by the later replacements
            // are not escaped a second time.
            string res = path.Replace("\\", "\\5C")
                             .Replace(",", "\\2C")
                             .Replace("#", "\\23")
                             .Replace("+", "\\2B")
                             .Replace("<", "\\3C")
                             .Replace(">", "\\3E")
                             .Replace("=", "\\3D")
                             .Replace(";", "\\3B")
                             .Replace("\"", "\\22")
                             .Replace("/", "\\2F")
                             .Replace("\n", "\\0D")
                             // Note that space should only be handled at start and end of name
                             .ToString();

            // Only one leading and one trailing space are escaped; inner spaces stay literal.
            if (res.StartsWith(" "))
            {
                res = @"\20" + res.Substring(1);
            }

            if (res.EndsWith(" "))
            {
                res = res.Substring(0, res.Length - 1) + @"\20";
            }

            return res;
        }

        /// <summary>
        /// Unescape a distinguished name
        /// </summary>
        /// <param name="name">Path to unescape</param>
        /// <returns>Unescaped path</returns>
        public static string UnescapeDistinguishedNameString(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            StringBuilder path = new StringBuilder(name.Length);

            // Hex escapes such as "\2C" become their character; any other backslash is dropped.
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] != '\\')
                {
                    path.Append(name[i]);
                }
                else if ((i + 2 < name.Length) && Uri.IsHexDigit(name[i + 1]) && Uri.IsHexDigit(name[i + 2]))
                {
                    path.Append((char)Convert.ToInt32(name.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else if (i + 1 < name.Length)
                {
                    path.Append(name[i + 1]);
                    i++;
                }
            }

            return path.ToString();
        }
    }

}
