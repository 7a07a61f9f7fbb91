using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.activedirectory.LDAP {
	/// <summary>
	/// Collection of LDAP directory paths
	/// </summary>
	public class LdapPathItemCollection : List<LdapPathItem>
    {
        /// <summary>
        /// Check whether two object instances are equal
        /// </summary>
        /// <param name="collection1">Collection 1</param>
        /// <param name="collection2">Collection 2</param>
        /// <returns>True if equal</returns>
        public static bool operator ==(LdapPathItemCollection collection1, LdapPathItemCollection collection2)
        {
            // If both are null, return true.
            if (collection1 is null && collection2 is null)
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (collection1 is null || collection2 is null)
            {
                return false;
            }

            return collection1.Equals(collection2);
        }

        /// <summary>
        /// Check whether two object instances are not equal
        /// </summary>
        /// <param name="collection1">Collection 1</param>
        /// <param name="collection2">Collection 2</param>
        /// <returns>True if not equal</returns>
        public static bool operator !=(LdapPathItemCollection collection1, LdapPathItemCollection collection2)
        {
            // If both are null, return false.
            if (collection1 is null && collection2 is null)
            {
                return false;
            }

            // If one is null, but not both, return true.
            if (collection1 is null || collection2 is null)
            {
                return true;
            }

            return !collection1.Equals(collection2);
        }

        /// <summary>
        /// Check whether object is equal to this instance
        /// </summary>
        /// <param name="other">Object to compare with</param>
        /// <returns>True if equal</returns>
        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            if (!(other is LdapPathItemCollection item))
            {
                return false;
            }

            // Equality is ordered: the same items in a different order are not equal.
            if (item.Count != Count)
            {
                return false;
            }

            for (int i = 0; i < Count; i++)
            {
                if (!this[i].Equals(item[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Generate hash code for object
        /// </summary>
        /// <returns>Hash code</returns>
        public override int GetHashCode()
        {
            if (Count == 0)
            {
                return 0;
            }

            int hash = this[0].GetHashCode();
            for (int i = 1; i < Count; i++)
            {
                // XOR is independent of order, so reordered paths hash the same even though Equals
                // calls them unequal; two identical items cancel out.
                hash ^= this[i].GetHashCode();
            }

            return hash;
        }

        /// <summary>
        /// String representation of object
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// String representation of object
        /// </summary>
        /// <returns>String representation</returns>
        public string ToString(bool escaped)
        {
            if (Count == 0)
            {
                return "";
            }

            StringBuilder path = new StringBuilder();

            // Despite its name, "first" becomes true once the first item is written, and commas
            // are added before every item after it.
            bool first = false;
            foreach (LdapPathItem element in this)
            {
                string item = element.ToString(escaped);
                if (!String.IsNullOrWhiteSpace(item))
                {
                    if (first)
                    {
                        path.Append(",");
                    }
                    else
                    {
                        first = true;
                    }

                    path.Append(item);
                }
            }

            return path.ToString();
        }

        /// <summary>
        /// Convert list to string/value pair enumerable, typically to parse into an object from Json
        /// </summary>
        /// <param name="escapeComma">Whether to escape commas</param>
        /// <returns>Enumerable string/value pair</returns>
        public IEnumerable<KeyValuePair<string, string>> ToKeyList(bool escapeComma = true)
        {
            if (Count == 0)
            {
                // An empty collection gives null, not an empty sequence, so callers must check for
                // null.
                return null;
            }

            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();

            foreach (LdapPathItem item in this)
            {
                // Clone string
                string value = String.Copy(item.Name);
                if (escapeComma)
                {
                    value = value.Replace(",", "\\,");
                }
                // The key is the lowercase enum name, e.g. "ou"; an unrecognised prefix becomes
                // "undefined".
                list.Add(new KeyValuePair<string, string>(item.Prefix.ToString().ToLowerInvariant(), value));
            }

            return list;
        }

        /// <summary>
        /// Create an empty path collection
        /// </summary>
        public LdapPathItemCollection() 
            : base()
        {
        }

        /// <summary>
        /// Create a path collection from a path element collection
        /// </summary>
        public LdapPathItemCollection(List<LdapPathItem> items)
            : base()
        {
            this.AddRange(items);
        }

        /// <summary>
        /// Parse a list of path elements
        /// </summary>
        /// <param name="path">Path to parse</param>
        public void Parse(string path)
        {
            int index = 0;

            // Items are replaced, not appended, on each parse.
            Clear();

            while (index < path.Length)
            {
                // Each call advances index past one item, so the loop ends; text without '=' adds
                // one empty item and stops.
                Add(LdapPathItem.Parse(path, ref index));
            }
        }

        /// <summary>
        /// Try to get a domain name from the Distinguished Name
        /// </summary>
        /// <returns>Domain name in FQDN form such as "example.com"</returns>
        /// <exception cref="NullReferenceException">Thrown if path has a zero length</exception>
        public string GetDomain()
        {
            if (Count == 0)
            {
                // An empty path throws, while a path with no DC items returns an empty string.
                throw new NullReferenceException("Zero length path.");
            }

            StringBuilder sb = new StringBuilder();
            foreach (LdapPathItem item in this)
            {
                if (item.Prefix == DistinguishedNameElementPrefix.DC)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(".");
                    }
                    sb.Append(item.Name);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Escape path
        /// </summary>
        public void EscapePath()
        {
            if (Count == 0)
            {
                // no action
                return;
            }

            foreach (LdapPathItem item in this)
            {
                // Names are escaped in place, so calling this twice escapes the backslashes added
                // the first time.
                item.Escape();
            }
        }

        /// <summary>
        /// Get the parent path from the path
        /// </summary>
        /// <returns>LDAP path containing the parent elements, or null if there is no parent</returns>
        public LdapPathItemCollection GetParent()
        {
            // If only one directory path element, return null
            if (Count <= 1)
            {
                return null;
            }

            // Remove the first element in the list to obtain the parent's path
            return new LdapPathItemCollection(this.GetRange(1, this.Count-1));
        }

        /// <summary>
        /// Convert to a path string in the form of "DC/OU"
        /// </summary>
        /// <param name="includeCommonNameElements">Whether to include CN elements or not</param>
        /// <returns>Path as a string</returns>
        public string ToPath(bool includeCommonNameElements)
        {
            if (Count == 0)
            {
                return "";
            }

            StringBuilder path = new StringBuilder();

            // Domain first
            for (int i = 0; i < Count; i++)
            {
                if (this[i].Prefix == DistinguishedNameElementPrefix.DC)
                {
                    if (path.Length > 0)
                    {
                        path.Append(".");
                    }
                    path.Append(this[i].Name);
                }
            }

            // Now in reverse so we use OUs and ignore CNs
            for (int i = Count - 1; i >= 0; i--)
            {
                if (this[i].Prefix == DistinguishedNameElementPrefix.OU)
                {
                    if (path.Length > 0)
                    {
                        path.Append("/");
                    }
                    path.Append(this[i].Name);
                }
                else if (includeCommonNameElements && (this[i].Prefix == DistinguishedNameElementPrefix.Undefined))
                {
                    if (path.Length > 0)
                    {
                        path.Append("/");
                    }
                    path.Append(this[i].Name);
                }
            }

            return path.ToString();
        }
    }
}
