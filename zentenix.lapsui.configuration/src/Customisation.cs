using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Each setting is cached in a static field on first read and written through to the shared
    /// settings database on every set. Reads after the first come from the cache, so changes made
    /// to the database by another process are not seen until the cached value is reset.
    /// </summary>
    public static class Customisation
    {
        #region Private fields
        private static StringConfigProperty _shortTitle = new StringConfigProperty("OVERLAPS Pro");
        private static StringConfigProperty _longTitle = new StringConfigProperty("OVERLAPS Pro for Microsoft LAPS");
        /// <summary>
        /// The default date format follows the culture of the thread that first touches this class,
        /// so it can differ between servers and between cultures.
        /// </summary>
        private static StringConfigProperty _dateFormat = new StringConfigProperty(GetSystemDateFormat());
        private static BooleanConfigProperty _localTime = new BooleanConfigProperty(true);
        private static StringConfigProperty _phoneticAlphabetSet = new StringConfigProperty("NATO");
        /// <summary>
        /// The default language is taken from the system when the class is loaded, not when the
        /// database is created.
        /// </summary>
        private static StringConfigProperty _language = new StringConfigProperty(zentenix.system.Localization.Language.GetSystemLanguageCode());
        private static BooleanConfigProperty _useLargePasswordModal = new BooleanConfigProperty(false);
        private static StringConfigProperty _customMessagePasswordModal = new StringConfigProperty(null);
        private static BooleanConfigProperty _showCurrentPasswordInModalHistory = new BooleanConfigProperty(false);
        #endregion

        #region Public properties

        /// <summary>
        /// Indicates whether the current password will be shown in the history modal or not. Stored in global db.
        /// </summary>
        public static bool ShowCurrentPasswordInModalHistory
        {
            get
            {
                // Lazy load: the database is read only while the cached field has no value, and
                // the field default is passed as the fallback.
                if(!_showCurrentPasswordInModalHistory.HasValue)
                {
                    _showCurrentPasswordInModalHistory.Value = lapsui.db.common.Settings.SystemSettings.GetBoolean("Customisation", "ShowCurrentPasswordInModalHistory", _showCurrentPasswordInModalHistory.DefaultValue);
                }

                return _showCurrentPasswordInModalHistory.Value;
            }
            set
            {
                _showCurrentPasswordInModalHistory.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "ShowCurrentPasswordInModalHistory", _showCurrentPasswordInModalHistory.Value);
            }
        }

        /// <summary>
        /// Short website title.
        /// </summary>
        public static string ShortPageTitle
        {
            get
            {
                if (!_shortTitle.HasValue)
                {
                    // The title is cached raw and encoded on every read, so the setter and the
                    // database hold unencoded text.
                    _shortTitle.Value = lapsui.db.common.Settings.SystemSettings.GetString("Customisation", "Title", _shortTitle.DefaultValue);
                }

                // HTML-encoded because the title is written into page markup.
                return zentenix.system.ExtensionMethods.StringExtensions.HTMLEncode(_shortTitle.Value, false);
            }
            set
            {
                _shortTitle.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "Title", _shortTitle.Value);
            }
        }

        /// <summary>
        /// Long website title.
        /// </summary>
        public static string LongPageTitle
        {
            get
            {
                if (!_longTitle.HasValue)
                {
                    _longTitle.Value = lapsui.db.common.Settings.SystemSettings.GetString("Customisation", "LongTitle", _longTitle.DefaultValue);
                }

                return zentenix.system.ExtensionMethods.StringExtensions.HTMLEncode(_longTitle.Value, false);
            }
            set
            {
                _longTitle.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "LongTitle", _longTitle.Value);
            }
        }

        /// <summary>
        /// Specifies the date format to use for viewing modified and expiry dates.
        /// </summary>
        public static string DateFormat
        {
            get
            {
                if (!_dateFormat.HasValue)
                {
                    _dateFormat.Value = lapsui.db.common.Settings.SystemSettings.GetString("Customisation", "DateFormat", _dateFormat.DefaultValue);
                    // A stored format that no longer round-trips falls back to the current
                    // culture's short date pattern. The fallback stays in the cache only and is
                    // not written back to the database.
                    if (!IsValidDateFormat(_dateFormat.Value))
                    {
                        // not a valid date format, revert to default for this system
                        _dateFormat.Value = GetSystemDateFormat();
                    }
                }

                return _dateFormat.Value;
            }
            set
            {
                _dateFormat.Value = value;
                // An invalid format is replaced before saving, so the database never receives a
                // format that fails IsValidDateFormat.
                if (!IsValidDateFormat(_dateFormat.Value))
                {
                    // not a valid date format, revert to default for this system
                    _dateFormat.Value = GetSystemDateFormat();
                }

                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "DateFormat", _dateFormat.Value);
            }
        }

        /// <summary>
        /// Specifies whether to use the server's local time (true) or UTC (false).
        /// </summary>
        public static bool LocalTime
        {
            get
            {
                if (!_localTime.HasValue)
                {
                    _localTime.Value = lapsui.db.common.Settings.SystemSettings.GetBoolean("Customisation", "UseLocalServerTime", _localTime.DefaultValue);
                }

                return _localTime.Value;
            }
            set
            {
                _localTime.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "UseLocalServerTime", _localTime.Value);
            }
        }

        /// <summary>
        /// Alias of LocalTime that shares the same cache and database key.
        /// </summary>
        public static bool IsLocalTime
        {
            get
            {
                return LocalTime;
            }
        }

        /// <summary>
        /// Set name of phonetic alphabet.
        /// </summary>
        public static string PhoneticAlphabetSet
        {
            get
            {
                if (!_phoneticAlphabetSet.HasValue)
                {
                    // Reading this property does not reload PhoneticAlphabet; call
                    // ReloadPhoneticAlphabet after a change.
                    _phoneticAlphabetSet.Value = lapsui.db.common.Settings.SystemSettings.GetString("Customisation", "PhoneticAlphabetSet", _phoneticAlphabetSet.DefaultValue);
                }

                return _phoneticAlphabetSet.Value;
            }
            set
            {
                _phoneticAlphabetSet.Value = value;
                // Saves the name only; the dictionary keeps its old contents until
                // ReloadPhoneticAlphabet runs.
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "PhoneticAlphabetSet", _phoneticAlphabetSet.Value);
            }
        }


        /// <summary>
        /// Specifies the system language.
        /// </summary>
        public static string Language
        {
            get
            {
                if (!_language.HasValue)
                {
                    _language.Value = lapsui.db.common.Settings.SystemSettings.GetString("Customisation", "SystemLanguage", _language.DefaultValue);
                }

                return _language.Value;
            }
            set
            {
                _language.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "SystemLanguage", _language.Value);
            }
        }

        /// <summary>
        /// Specifies whether or not to use the large password modal that positions the code displayer
        /// outside the modal rather than in it.
        /// </summary>
        public static bool UseLargePasswordModal
        {
            get
            {
                if (!_useLargePasswordModal.HasValue)
                {
                    _useLargePasswordModal.Value = lapsui.db.common.Settings.SystemSettings.GetBoolean("Customisation", "LargePasswordModal", _useLargePasswordModal.DefaultValue);
                }

                return _useLargePasswordModal.Value;
            }
            set
            {
                _useLargePasswordModal.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "LargePasswordModal", _useLargePasswordModal.Value);
            }
        }

        /// <summary>
        /// Specifies a custom message to display on the LAPS password modal. Set to null for no custom message.
        /// </summary>
        public static string CustomMessagePasswordModal
        {
            get
            {
                if (!_customMessagePasswordModal.HasValue)
                {
                    _customMessagePasswordModal.Value = lapsui.db.common.Settings.SystemSettings.GetString("Customisation", "CustomMessagePasswordModal", _customMessagePasswordModal.DefaultValue);
                }

                // Null, which is the default, means no custom message; the value is encoded on
                // every read for display in the modal.
                return zentenix.system.ExtensionMethods.StringExtensions.HTMLEncode(_customMessagePasswordModal.Value, false);
            }
            set
            {
                _customMessagePasswordModal.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Customisation", "CustomMessagePasswordModal", _customMessagePasswordModal.Value);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Applies defaults on DB creation.
        /// </summary>
        public static void SetDefaults()
        {
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "Title", _shortTitle.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "LongTitle", _longTitle.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "DateFormat", _dateFormat.DefaultValue);
            // Written as literals rather than field defaults, so these must be kept in step with
            // _localTime and _useLargePasswordModal by hand.
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "UseLocalServerTime", true);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "PhoneticAlphabetSet", _phoneticAlphabetSet.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "SystemLanguage", _language.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "LargePasswordModal", false);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "CustomMessagePasswordModal", _customMessagePasswordModal.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Customisation", "ShowCurrentPasswordInModalHistory", _showCurrentPasswordInModalHistory.DefaultValue);
        }

        /// <summary>
        /// Applies any updates in version updates.
        /// </summary>
        /// <param name="newVersion">Version number of new database - update from previous version.</param>
        public static void ApplyUpdates(int newVersion)
        {
            // nothing here
        }

        /// <summary>
        /// Gets the system date format.
        /// </summary>
        /// <returns>The system date format.</returns>
        private static string GetSystemDateFormat()
        {
            return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
        }

        /// <summary>
        /// Gets a list of built-in date formats.
        /// </summary>
        /// <returns>List of built-in date formats.</returns>
        public static string[] GetBuiltInDateFormats()
        {
            return new string[] { "dd/MM/yy", "dd/MM/yyyy", "MM/dd/yy", "MM/dd/yyyy", "yyyy-MM-dd" };
        }

        /// <summary>
        /// Sets the phonetic alphabet name and reloads the phonetic alphabet from txt file.
        /// </summary>
        /// <param name="setName">Name of character set to load.</param>
        public static void SetPhoneticAlphabet(string setName)
        {
            // Sets the cache only and does not write to the database, unlike the
            // PhoneticAlphabetSet setter.
            _phoneticAlphabetSet.Value = setName;
            ReloadPhoneticAlphabet();
        }

        /// <summary>
        /// Reloads the phonetic alphabet from text file. If the folder or file cannot be found or the file is empty,
        /// the set is switched to NONE and no phonetic alphabet is used.
        /// </summary>
        public static void ReloadPhoneticAlphabet()
        {
            var alphabetFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", "PasswordAlphabets");

            // A missing or blank set name falls back to NATO before the file lookup.
            if(!_phoneticAlphabetSet.HasValue || string.IsNullOrWhiteSpace(_phoneticAlphabetSet.Value))
            {
                _phoneticAlphabetSet.Value = "NATO";
            }

            // "none" in any letter case turns off the phonetic display.
            if (string.Compare(_phoneticAlphabetSet.Value, "none", true) == 0)
            {
                PhoneticAlphabet = null;
                return;
            }

            if(!Directory.Exists(alphabetFolder))
            {
                // On any load failure the cached set becomes NONE, so later reloads skip the file
                // lookup until a set is chosen again. The database value is left as it was.
                _phoneticAlphabetSet.Value = "NONE";
                PhoneticAlphabet = null;
                log.Log.Write("Phonetic language folder not found: {0}", log.LogCat.Debug, alphabetFolder);
                return;
            }

            // update phonetic alphabet
            var alphabetFile = Path.Combine(alphabetFolder, string.Format("{0}.txt", _phoneticAlphabetSet.Value));
            if (!File.Exists(alphabetFile))
            {
                _phoneticAlphabetSet.Value = "NONE";
                PhoneticAlphabet = null;
                log.Log.Write("Phonetic language file not found: {0}", log.LogCat.Debug, alphabetFile);
                return;
            }

            // load alphabet text file
            string alphabetData = null;
            using (TextReader txFile = new StreamReader(alphabetFile))
            {
                alphabetData = txFile.ReadToEnd();
            }
            if (string.IsNullOrWhiteSpace(alphabetData))
            {
                _phoneticAlphabetSet.Value = "NONE";
                PhoneticAlphabet = null;
                log.Log.Write("Phonetic language file could not be loaded because it is empty: {0}", log.LogCat.Debug, alphabetFile);
                return;
            }

            // CRLF, bare LF and bare CR all separate lines, whatever the platform newline is.
            string[] lines = alphabetData.Split(new string[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

            Dictionary<char, string> newPhoneticAlphabet = new Dictionary<char, string>();
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Each line must be exactly "character<TAB>word"; lines with any other number
                    // of tab-separated fields are ignored.
                    var values = line.Split(new char[] { '\t' });
                    if (values != null && values.Length == 2)
                    {
                        // Only the first character of the key field is used, lowercased. An empty
                        // key field throws here.
                        char key = values[0].ToLowerInvariant()[0];
                        string value = values[1].ToLowerInvariant().Trim().HTMLEncode(false);
                        // The first entry for a key wins; later duplicates, including the same
                        // letter in a different case, are dropped.
                        if (!newPhoneticAlphabet.ContainsKey(key))
                        {
                            newPhoneticAlphabet.Add(key, value);
                        }
                    }
                }
            }
            // The whole dictionary is swapped in one assignment, so readers see either the old map
            // or the new one, never a partly built one.
            PhoneticAlphabet = newPhoneticAlphabet;
            return;
        }

        /// <summary>
        /// Gets a list of phonetic alphabets defined in the lang/PasswordAlphabets directory.
        /// </summary>
        /// <returns>List of phonetic alphabets.</returns>
        public static IReadOnlyList<string> GetPhoneticAlphabetList()
        {
            var alphabetFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Lang", "PasswordAlphabets");
            if (!Directory.Exists(alphabetFolder)) return new List<string>();

            // File names without .txt are the names accepted by SetPhoneticAlphabet.
            string[] files = Directory.GetFiles(alphabetFolder, "*.txt", SearchOption.TopDirectoryOnly);
            if (files == null || files.Length == 0) return new List<string>();

            return files.Select(Path.GetFileNameWithoutExtension).ToList();
        }

        /// <summary>
        /// Checks that date format string is valid.
        /// </summary>
        /// <param name="dateFormat">Format to test.</param>
        /// <returns>true if format is valid, false otherwise.</returns>
        public static bool IsValidDateFormat(string dateFormat)
        {
            try
            {
                // Round-trip test: the current time is formatted and then parsed back with the
                // current culture. A null or empty format uses the general pattern and may still
                // pass. Formats that drop fields, such as "dd/MM", can still parse. Any exception
                // marks the format invalid.
                DateTime.ParseExact(DateTime.Now.ToString(dateFormat, CultureInfo.CurrentCulture), dateFormat, CultureInfo.CurrentCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Phonetic Alphabet access

        /// <summary>
        /// Dictionary of alphabet allowed characters to phonetic alphabetic. HTML encoded.
        /// </summary>
        public static Dictionary<char, string> PhoneticAlphabet = null;
        #endregion
    }
}
