using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.system.Data
{
    public class InitializationFileSection
    {
        //Store a section's content.
        private Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Tests if value exists.
        /// </summary>
        /// <param name="key">Key name.</param>
        /// <returns>True if key name is found; otherwise false.</returns>
        public bool ValueExists(string key)
        {
            return Values.ContainsKey(key);
        }

        /// <summary>
        /// Gets the value for a key.
        /// </summary>
        /// <param name="key">Key name.</param>
        /// <returns>Value found for key name; null if not found.</returns>
        public string GetValue(string key)
        {
            if (!ValueExists(key))
            {
                return null;
            }

            return Values[key];
        }

        /// <summary>
        /// Adds a new key value to the section.
        /// </summary>
        /// <param name="key">Key name.</param>
        /// <param name="value">Key value.</param>
        /// <param name="overwrite">True to overwrite old value; false to keep old value.</param>
        public void AddValue(string key, string value, bool overwrite = true)
        {
            // Blank keys throw; a null value is stored as an empty string.
            if (key == null || string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }

            if (value == null)
            {
                value = "";
            }

            // Keys and values are trimmed, so "a = b " is stored as "a" with value "b".
            key = key.Trim();
            value = value.Trim();

            if (Values.ContainsKey(key))
            {
                // Overwrite stored value.
                if (overwrite)
                {
                    Values[key] = value;
                }

                return;
            }

            Values.Add(key, value);
        }

        /// <summary>
        /// Add a key value pair from a string. String should be in format
        /// of 'key=value'.
        /// </summary>
        /// <param name="keyValuePair">Key value pair in format 'key=value'.</param>
        /// <param name="overwrite">True to overwrite old value; false to keep old value.</param>
        public void AddValue(string keyValuePair, bool overwrite = true)
        {
            if (string.IsNullOrWhiteSpace(keyValuePair))
            {
                return;
            }

            if (!keyValuePair.Contains("="))
            {
                throw new ArgumentException(string.Format("Invalid key value pair: {0}.", keyValuePair));
            }

            keyValuePair = keyValuePair.Trim();
            // Splitting at most twice keeps later '=' signs inside the value: "a=b=c" gives key
            // "a" and value "b=c".
            var kv = keyValuePair.Split(new char[] { '=' }, 2);

            // Because '=' is known to be present, this branch does not run; "a=" reaches the
            // two-part branch with an empty value.
            if (kv.Length == 1)
            {
                // Empty value.
                AddValue(kv[0], "", overwrite);
                return;
            }

            if (kv.Length == 2)
            {
                // Key Value.
                AddValue(kv[0], kv[1], overwrite);
            }
        }

        /// <summary>
        /// Returns a representation of this section as a string.
        /// </summary>
        /// <returns>Section representation as a string.</returns>
        public override string ToString()
        {
            var output = new List<string>();
            
            foreach (var item in Values)
            {
                output.Add(string.Format("{0}={1}", item.Key, item.Value));
            }

            return string.Join(Environment.NewLine, output);
        }
    }
}
