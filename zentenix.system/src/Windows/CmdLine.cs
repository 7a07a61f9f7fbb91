/*
 * Declares named command-line parameters, matches them against an argument array, and exposes each
 * one as a CmdParam holding its values. Callers register options with AddParam, AddArray or
 * AddSwitch, then call Parse, then read the results through the indexer. Parse fills only
 * parameters that are already registered. Keys match case-insensitively during parsing, while
 * indexer lookups use the exact registered key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.system.Windows
{
    public class CmdLine
    {
        public class CmdParam
        {
            public string Key;
            public string AltKey;
            public List<string> Values;
            public bool IsSet;
            public bool IsSwitch;
            public bool AllowMultiple;
            public bool LowerCaseValue;

            /// <summary>
            /// Returns the first stored value or null, so for arrays the later values can only be
            /// reached through Values.
            /// </summary>
            public string Value
            {
                get
                {
                    if (Values == null || Values.Count == 0)
                    {
                        return null;
                    }
                    else
                    {
                        return Values[0];
                    }
                }
            }

            /// <summary>
            /// The default is stored before any initializer runs, so LowerCaseValue and
            /// AllowMultiple are still false when it is added. An AddArray default therefore stays
            /// as the first entry, and parsed values are appended after it.
            /// </summary>
            public CmdParam(string defaultValue=null)
            {
                if (!String.IsNullOrWhiteSpace(defaultValue))
                {
                    SetValue(defaultValue);
                }
            }

            public void SetValue(string value)
            {
                // Blank values are ignored, so Values stays null until a real value arrives.
                if (String.IsNullOrWhiteSpace(value))
                {
                    return;
                }

                if (Values == null)
                {
                    Values = new List<string>();
                }

                if (LowerCaseValue)
                {
                    value = value.ToLowerInvariant();
                }

                // A single-value parameter overwrites index 0, so when an option is repeated the
                // last one wins: "-n a -n b" yields "b".
                if (AllowMultiple || Values.Count == 0)
                {
                    Values.Add(value);
                }
                else
                {
                    Values[0] = value;
                }
            }
        }

        #region Public Members

        /// <summary>
        /// An unknown key gets a fresh unset parameter that isn't stored, so lookups don't throw
        /// and its Value is null.
        /// </summary>
        public CmdParam this[string key] => Parameters.ContainsKey(key) ? Parameters[key] : new CmdParam { Key = key, IsSet = false };
        public int Count => Parameters.Count;
        /// <summary>
        /// Counts only parameters found in the parsed arguments, so a default value alone doesn't
        /// make a parameter set.
        /// </summary>
        public int CountSet => Parameters.Where((KeyValuePair<string, CmdParam> p) => p.Value.IsSet).ToList().Count;

        public void Dump()
        {
            if (Parameters.Count == 0)
            {
                Console.WriteLine("No Parameters");
            }
            else
            {
                foreach (KeyValuePair<string, CmdParam> kvp in Parameters)
                {
                    string s = kvp.Key + " | " + (kvp.Value.IsSet ? "SET" : "NOT SET") + " | ";
                    if (kvp.Value.Values != null && kvp.Value.Values.Count > 0)
                    {
                        s += string.Join(", ", kvp.Value.Values);
                    }

                    Console.WriteLine(s);
                }
            }
        }

        public void AddParam(string key, string defaultValue = null, string altKey = null)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }

            if (Parameters.ContainsKey(key))
            {
                // Re-registering keeps the existing values and the AllowMultiple flag but replaces
                // AltKey, clearing it when none is given.
                Parameters[key].AltKey = altKey;
                Parameters[key].IsSwitch = false;
            }
            else
            {
                Parameters.Add(key, new CmdParam(defaultValue) { Key = key, AltKey = altKey, IsSet = false, IsSwitch = false });
            }
        }

        public void AddArray(string key, string defaultValue = null, string altKey = null)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }

            if (Parameters.ContainsKey(key))
            {
                Parameters[key].AltKey = altKey;
                Parameters[key].IsSwitch = false;
                Parameters[key].AllowMultiple = true;
            }
            else
            {
                Parameters.Add(key, new CmdParam(defaultValue) { Key = key, AltKey = altKey, IsSet = false, IsSwitch = false, AllowMultiple = true });
            }
        }

        public void AddSwitch(string key, string altKey = null)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }

            if (Parameters.ContainsKey(key))
            {
                Parameters[key].AltKey = altKey;
                Parameters[key].IsSwitch = true;
            }
            else
            {
                // A switch starts at "0" and Parse replaces that with "1", so after parsing Value
                // reads "1" if the switch appeared and "0" otherwise.
                Parameters.Add(key, new CmdParam("0") { Key = key, AltKey = altKey, IsSet = false, IsSwitch = true, AllowMultiple = false });
            }
        }

        public void Parse(string[] args)
        {
            // Nothing is reset first, so a second Parse call adds to the earlier results.
            if (args == null || args.Length == 0)
            {
                return;
            }

            // Each registered parameter scans the whole argument array, so an option given several
            // times is matched every time and its values keep argument order.
            foreach (KeyValuePair<string, CmdParam> kvp in Parameters)
            {
                if (kvp.Value != null)
                {
                    for (int loop = 0; loop < args.Length; loop++)
                    {
                        if (String.Compare(args[loop], kvp.Key, true) == 0 ||
                           (!String.IsNullOrWhiteSpace(kvp.Value.AltKey) && string.Compare(args[loop], kvp.Value.AltKey, true) == 0))
                        {
                            if (kvp.Value.IsSwitch)
                            {
                                kvp.Value.SetValue("1");
                                kvp.Value.IsSet = true;
                            }
                            else
                            {
                                // The next argument becomes the value even if it is itself an
                                // option: with "-a -b", -a gets "-b". A key that is the last
                                // argument, or is followed by a blank one, stays unset.
                                if (loop < (args.Length - 1))
                                {
                                    if (!String.IsNullOrWhiteSpace(args[loop + 1]))
                                    {
                                        kvp.Value.SetValue(args[loop + 1]);
                                        kvp.Value.IsSet = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public static void OutputCopyright(int startYear)
        {
            // Prints a single year when the start year is the current year, and otherwise a range
            // from the start year to the current one.
            if (DateTime.Now.Year == startYear)
            {
                Console.WriteLine($"Copyright ©{startYear} Northwind Tools.");
            }
            else
            {
                Console.WriteLine($"Copyright ©{startYear}-{DateTime.Now.Year} Northwind Tools.");
            }
        }

        #endregion

        #region Protected Members

        /// <summary>
        /// Protected so derived classes can register or inspect parameters directly, and dictionary
        /// keys here compare case-sensitively.
        /// </summary>
        protected Dictionary<string, CmdParam> Parameters = new Dictionary<string, CmdParam>();

        #endregion
    }
}
