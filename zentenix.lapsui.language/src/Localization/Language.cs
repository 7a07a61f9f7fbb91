using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using zentenix.lapsui.language.Resources;

namespace zentenix.system.Localization
{
    /// <summary>
    /// Reads the interface strings of one language from the Strings resource. The neutral
    /// resource is British English; a language without its own resource reads the neutral one,
    /// and an unknown key returns the key itself.
    /// </summary>
    public class Language
    {
        private const string DefaultLanguage = "en-GB";

        /// <summary>
        /// Languages the interface may be shown in; only those with a resource present are offered.
        /// </summary>
        private static readonly string[] KnownLanguages = { "en-GB", "en-US", "de-DE", "es-ES", "fr-FR", "it-IT", "pt-PT", "zh-CN" };

        private static string _systemLanguageCode = null;

        private CultureInfo _culture;

        public string CurrentLanguage { get; private set; }

        public class LanguageInfo
        {
            public string Code { get; set; }
            public string Name { get; set; }
        }

        public Language(string code)
        {
            SetLanguage(code);
        }

        /// <summary>
        /// An unavailable code selects the default language.
        /// </summary>
        public void SetLanguage(string code)
        {
            string match = GetAvailableLanguageCode(code);
            CurrentLanguage = string.IsNullOrWhiteSpace(match) ? DefaultLanguage : match;
            _culture = new CultureInfo(CurrentLanguage);
        }

        public string GetString(string key)
        {
            if (string.IsNullOrEmpty(key)) return key;
            string value = Strings.ResourceManager.GetString(key, _culture);
            return value ?? key;
        }

        public static string GetSystemString(string key)
        {
            return GetSystemLanguage().GetString(key);
        }

        public static Language GetSystemLanguage()
        {
            return new Language(GetSystemLanguageCode());
        }

        public static string GetSystemLanguageCode()
        {
            if (_systemLanguageCode == null)
                _systemLanguageCode = GetFirstLanguageFromTwoLetterName(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName);
            return _systemLanguageCode;
        }

        public static string GetCurrentSystemLanguage()
        {
            return GetSystemLanguageCode();
        }

        public static void SetSystemLanguageCode(string code)
        {
            string match = GetAvailableLanguageCode(code);
            _systemLanguageCode = string.IsNullOrWhiteSpace(match) ? DefaultLanguage : match;
        }

        /// <summary>
        /// Returns the first available language of the two-letter ISO name, or the default
        /// language when there is none.
        /// </summary>
        public static string GetFirstLanguageFromTwoLetterName(string twoLetterName)
        {
            LanguageInfo first = AvailableLanguages().FirstOrDefault(x => x.Code.StartsWith(twoLetterName + "-", StringComparison.OrdinalIgnoreCase));
            return first == null ? DefaultLanguage : first.Code;
        }

        /// <summary>
        /// Returns the available language code matching the code given (ignoring case), or an
        /// empty string when it is not available.
        /// </summary>
        public static string GetAvailableLanguageCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return string.Empty;
            LanguageInfo match = AvailableLanguages().FirstOrDefault(x => string.Equals(x.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
            return match == null ? string.Empty : match.Code;
        }

        /// <summary>
        /// The default language (the neutral resource) and every known language that has a
        /// resource of its own.
        /// </summary>
        public static IReadOnlyList<LanguageInfo> AvailableLanguages()
        {
            List<LanguageInfo> languages = new List<LanguageInfo>();
            foreach (string code in KnownLanguages)
            {
                CultureInfo culture = new CultureInfo(code);
                if (code == DefaultLanguage || Strings.ResourceManager.GetResourceSet(culture, true, false) != null)
                    languages.Add(new LanguageInfo() { Code = code, Name = culture.NativeName });
            }
            return languages;
        }
    }

    /// <summary>
    /// An error whose message is a language string, read in the language of whoever shows it.
    /// </summary>
    public class LanguageException : Exception
    {
        public string Key { get; private set; }
        public object[] Arguments { get; private set; }

        public LanguageException(string key, params object[] arguments) : base(Language.GetSystemString(key))
        {
            Key = key;
            Arguments = arguments;
        }

        /// <summary>
        /// Reads the string through the page's builder (anything with GetLanguageString(key)),
        /// so that it is in the session's language, and formats it with the arguments.
        /// </summary>
        public string GetLanguageString(dynamic builder)
        {
            string text = builder.GetLanguageString(Key);
            return (Arguments == null || Arguments.Length == 0) ? text : string.Format(text, Arguments);
        }
    }
}
