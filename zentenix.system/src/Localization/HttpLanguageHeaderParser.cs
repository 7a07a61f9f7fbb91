using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace zentenix.system.Localization
{
    /// <summary>
    /// Represents a parser for the HTTP Accept-Language request header.
    /// </summary>
    public class HttpLanguageHeaderParser
    {
        /// <summary>
        /// Represents a dictionary of default locales, where each key is a base language code, and each
        /// value is the corresponding language code with country and optional region.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultLocales =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "en", "en-GB" },
                { "es", "es-ES" },
                { "pt", "pt-PT" },
                { "zh", "zh-CN" },
                { "fr", "fr-FR" },
                { "de", "de-DE" },
                { "it", "it-IT" }
            };

        /// <summary>
        /// Parses the specified HTTP Accept-Language header.
        /// </summary>
        /// <param name="header">The header to parse.</param>
        private static List<string> Parse(string header)
        {
            // A null or blank header gives an empty list; the caller then falls back to "en-GB".
            if (string.IsNullOrWhiteSpace(header))
            {
                return new List<string>();
            }

            var languages = new List<LanguagePreference>();

            var parts = header.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                // Each comma-separated entry is a range followed by optional ";"-separated
                // parameters, for example "fr-CH;q=0.9".
                var components = parts[i].Trim().Split(';');
                var language = components[0].Trim();

                // Entries with invalid ranges are dropped silently, and their index still counts
                // toward Position.
                if (IsValidLanguageRange(language))
                {
                    double quality = 1.0;
                    bool isValid = true;

                    for (int j = 1; j < components.Length; j++)
                    {
                        var param = components[j].Trim();
                        if (param.StartsWith("q=", StringComparison.OrdinalIgnoreCase))
                        {
                            var qualityString = param.Substring(2).Trim();
                            // Only 0 to 1 with at most three decimals is accepted, for example
                            // "0.8" or "1.000"; "1.5" or "q=.5" invalidates the entry.
                            if (!Regex.IsMatch(qualityString, @"^(?:0(?:\.\d{0,3})?|1(?:\.0{0,3})?)$", RegexOptions.CultureInvariant))
                            {
                                isValid = false;
                                break;
                            }
                            quality = double.Parse(qualityString, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Unknown parameter: treat as invalid preference.
                            isValid = false;
                            break;
                        }
                    }

                    // q=0 means the language is not acceptable, so it is left out completely.
                    if (isValid && quality != 0.0)
                    {
                        languages.Add(new LanguagePreference { Language = language, Quality = quality, Position = i });
                    }
                }
            }

            // The sort is by quality descending, with header order breaking ties; OrderBy is
            // stable in any case.
            languages = languages
                .OrderByDescending(p => p.Quality)
                .ThenBy(p => p.Position)
                .ToList();

            // Precompute a mapping from base languages to matching region-specific entries 
            // (i.e. "en" -> "en-GB") in the order they should be considered.
            var baseToRegion = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var preference in languages)
            {
                var language = preference.Language;
                // Only the first, highest-ranked regional tag per base language is recorded; for
                // example "en-US;q=0.9, en-AU;q=0.8" maps "en" to "en-US".
                if (language != "*" && language.Contains('-'))
                {
                    var baseLanguage = language.Split('-')[0];
                    if (!baseToRegion.ContainsKey(baseLanguage))
                    {
                        baseToRegion[baseLanguage] = language;
                    }
                }
            }

            // Apply the precomputed mapping and any defaults.
            var replaced = new List<string>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var preference in languages)
            {
                var language = preference.Language;

                // A bare base tag takes the regional variant from the header if one exists,
                // otherwise the default table; for example "en, en-US" gives "en-US" in first
                // place.
                if (language != "*" && !language.Contains('-'))
                {
                    if (baseToRegion.TryGetValue(language, out var replacement))
                    {
                        language = replacement;
                    }
                    else if (DefaultLocales.TryGetValue(language, out var defaultLanguage))
                    {
                        language = defaultLanguage;
                    }
                }

                // Duplicates are compared case-insensitively, so a base tag resolved to a regional
                // one that is already listed collapses into a single entry.
                if (added.Add(language))
                {
                    replaced.Add(language);
                }
            }

            if (replaced.Count == 0)
            {
                replaced.Add("en-GB");
            }
            else if (replaced.Count == 1 && replaced[0] == "*")
            {
                replaced.Clear();
                replaced.Add("en-GB");
            }

            return replaced;
        }

        /// <summary>
        /// Represents an HTTP language preference, in with an associated language range identifier,
        /// a weight factor, and the position in which the preference appeared in the Accept-Language
        /// header.
        /// </summary>
        private sealed class LanguagePreference
        {
            /// <summary>
            /// Gets or sets the language range identifier.
            /// </summary>
            public string Language { get; set; }

            /// <summary>
            /// Gets or sets the quality value, which ranges from 0.0 (never accept this language) to
            /// 1.0 (most desirable, which is the default). A value of 0.0 excludes the language,
            /// unless an explicit preference allows it.
            /// </summary>
            public double Quality { get; set; }

            /// <summary>
            /// Gets or sets the ordered position in which the preference appeared in the
            /// Accept-Language header, used to break ties between languages with equal weight.
            /// </summary>
            public int Position { get; set; }
        }

        private static bool IsValidLanguageRange(string language)
        {
            // RFC 3066 language-range: "*" or one or more "-" separated subtags of alphanumerics.
            if (language == "*") return true;
            // The first subtag must be 1 to 8 letters and later subtags may contain digits, for
            // example "zh-Hant-TW" or "de-1996".
            return Regex.IsMatch(language, @"^[A-Za-z]{1,8}(?:-[A-Za-z0-9]{1,8})*$", RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Returns the locale code with the highest weight and highest priority from the
        /// specified Accept-Language request header, in the format "language-country", where
        /// "language" is a two-letter ISO 639-1 language code (https://en.wikipedia.org/wiki/ISO_639-1),
        /// and "country" is the country code as specified in ISO 3166-1 alpha-2, if provided (https://en.wikipedia.org/wiki/ISO_3166-1_alpha-2).
        /// </summary>
        /// <param name="languageHeader">The language header value from the request.</param>
        public static string GetHighestPriorityLanguageFromHeader(string languageHeader)
        {
            if (string.IsNullOrWhiteSpace(languageHeader))
                return "en-GB";

            var languages = Parse(languageHeader);
            if (languages.Count == 0)
                return "en-GB";

            foreach (var language in languages)
            {
                // The first candidate that the Language class reports as available wins; otherwise
                // the loop moves on to the next preference.
                var match = Language.GetAvailableLanguageCode(language);
                if (!string.IsNullOrWhiteSpace(match))
                    return match;
            }
            return "en-GB";
        }
    }
}
