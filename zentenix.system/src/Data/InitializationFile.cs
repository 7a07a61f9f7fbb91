using zentenix.log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace zentenix.system.Data
{
    public class InitializationFile
    {
        // Stores the INI file sections.
        private Dictionary<string, InitializationFileSection> Sections { get; set; } = new Dictionary<string, InitializationFileSection>();
        
        #region GetValues

        /// <summary>
        /// Tests if the named section exists.
        /// </summary>
        /// <param name="section">Section name.</param>
        /// <returns>True if the section exists; otherwise false.</returns>
        public bool SectionExists(string section)
        {
            return Sections.ContainsKey(section);
        }

        /// <summary>
        /// Get the named section.
        /// </summary>
        /// <param name="section">Section name.</param>
        /// <returns>The section object if the section exists;
        /// null if the section doesn't exist.</returns>
        public InitializationFileSection GetSection(string section)
        {
            if (SectionExists(section))
            {
                return Sections[section];
            }

            return null;
        }

        /// <summary>
        /// Gets a value for a key in the specified section.
        /// </summary>
        /// <param name="section">Section name.</param>
        /// <param name="key">Value key.</param>
        /// <returns>Value for specified key.</returns>
        public string GetValue(string section, string key)
        {
            if (!SectionExists(section))
            {
                // A missing section throws, but a missing key inside a section returns null.
                throw new KeyNotFoundException(string.Format("The section {0} does not exist in this INI data.", section));
            }

            return Sections[section].GetValue(key);
        }

        #endregion

        #region AddValues

        /// <summary>
        /// Adds a section to the INI file.
        /// </summary>
        /// <param name="name">Section name.</param>
        /// <returns>The section added.</returns>
        public InitializationFileSection AddSection(string name)
        {
            // Names are trimmed, so surrounding spaces never create a separate section.
            if ((name == null) || (name.Trim().Length == 0)) // Section name shoud not be empty.
            {
                throw new ArgumentNullException("name");
            }

            name = name.Trim();

            if (Sections.ContainsKey(name))
            {
                // An existing section is returned as is, so a repeated header in a file adds to
                // the same section.
                return Sections[name];
            }

            var newSection = new InitializationFileSection();
            Sections.Add(name, newSection);

            return newSection;
        }

        /// <summary>
        /// Adds a key value pair to the specified section.
        /// </summary>
        /// <param name="section">Section name.</param>
        /// <param name="key">Key name.</param>
        /// <param name="value">Key value.</param>
        /// <param name="overwrite">True to overwrite value if a key with the same name exists.</param>
        public void AddValue(string section, string key, string value, bool overwrite = true)
        {
            if (string.IsNullOrWhiteSpace(section))
            {
                throw new ArgumentNullException("section");
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentNullException("key");
            }

            // The section is created when it does not exist yet.
            AddSection(section).AddValue(key, value, overwrite);
        }

        #endregion

        #region File Methods

        /// <summary>
        /// Loads an INI file into memory.
        /// </summary>
        /// <param name="filename">Filename.</param>
        public void Load(string filename)
        {
            // Full load, clear all previous data.
            if (Sections.Count > 0)
            {
                // Existing data is cleared before the read, so a failed load leaves the file
                // empty.
                Sections.Clear();
            }

            try
            {
                var dataString = File.ReadAllText(filename, Encoding.UTF8);
                FromString(dataString);
            }
            catch (Exception ex)
            {
                // Read and parse errors are logged and passed on, so the caller knows the data is
                // empty or partial.
                Log.WriteException("Exception reading INI File {0}.", ex, new object[] { filename });
                throw;
            }
        }

        /// <summary>
        /// Saves the current INI representatoin to a text file.
        /// </summary>
        /// <param name="filename">Filename.</param>
        public void Save(string filename)
        {
            try
            {
                var dataString = ToString();
                File.WriteAllText(filename, dataString, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Write errors are logged and passed on, so the caller knows nothing was saved.
                Log.WriteException("Exception writing INI File {0}.", ex, new object[] { filename });
                throw;
            }
        }

        #endregion

        #region Parsing Methods

        /// <summary>
        /// Loads an INI file from a string.
        /// </summary>
        /// <param name="data">INI file as a string.</param>
        public void FromString(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return;
            }

            // CRLF, bare LF and bare CR all separate lines, whatever the platform newline is.
            var entries = data.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
            InitializationFileSection currentSection = null;

            foreach (var entry in entries)
            {
                if (string.IsNullOrWhiteSpace(entry))
                {
                    continue;
                }

                if (entry.Trim().StartsWith("[", StringComparison.OrdinalIgnoreCase))
                {
                    // Section
                    var sectionName = entry.Trim(new char[] { ' ', '[', ']' });
                    // The trim takes off spaces and every bracket from both ends, so "[ a ]" names
                    // section "a".
                    currentSection = AddSection(sectionName);
                }
                else
                {
                    // Only '#' marks a comment; ';' lines are parsed as key value pairs and throw
                    // when they have no '='.
                    if (entry.Trim().StartsWith("#", StringComparison.OrdinalIgnoreCase))
                    {
                        // Commented line, skipped.
                    }
                    else
                    {
                        // key value pair.
                        if (currentSection != null)
                        {
                            // A line without '=' throws ArgumentException, which aborts the rest
                            // of the parse.
                            currentSection.AddValue(entry, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Outputs a representation of the data as a string.
        /// </summary>
        /// <returns>INI file as a string.</returns>
        public override string ToString()
        {
            var dataString = new List<string>();
            bool firstRun = true;

            foreach (var section in Sections)
            {
                if (!firstRun)
                {
                    // A blank line separates sections after the first.
                    dataString.Add("");
                }
                firstRun = false;

                dataString.Add("[" + section.Key + "]");
                // An empty section adds an empty string, which shows up as an extra blank line.
                dataString.Add(section.Value.ToString());
            }

            return string.Join(Environment.NewLine, dataString);
        }

        #endregion
    }
}
